namespace ChromaGuard.Tests;

public class DashboardTests
{
    [Fact]
    public async Task RootServesTheEmbeddedPage()
    {
        await using var app = await AppHost.StartAsync();
        var page = await app.Http.GetAsync("");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Equal(File.ReadAllText(Path.Combine(AppHost.Repo, "src", "wwwroot", "index.html")), await page.Content.ReadAsStringAsync());
    }
}
