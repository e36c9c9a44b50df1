using System.Net;
using System.Text;
using System.Text.Json;

namespace ChromaGuard.Tests;

public class LicenceTests
{
    /// <summary>A licence server on loopback that says "ok, Pro" without the signature the app's key needs.</summary>
    static (HttpListener Server, string Url) ForgingServer()
    {
        var url = $"http://127.0.0.1:{AppHost.FreePort()}/";
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                var nonce = JsonDocument.Parse(ctx.Request.InputStream).RootElement.GetProperty("nonce").GetString();
                var answer = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    status = "ok", ok = true, nonce, checkSeconds = 60, graceSeconds = 86400,
                    license = new { id = 1, discordId = "1", tier = "pro", seats = 1 },
                });
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                { payload = Convert.ToBase64String(answer), sig = Convert.ToBase64String(new byte[64]) }));
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return (server, url);
    }

    [Fact]
    public async Task AnUnsignedOkNeverUnlocksAndTheCardSaysWhy()
    {
        var (server, url) = ForgingServer();
        try
        {
            await using var app = await AppHost.StartAsync("--license-server", url);
            var card = await app.PostJsonAsync("api/license/activate", new { key = "CG-FORGED" });
            Assert.Equal("unlicensed", card.GetProperty("state").GetString());
            Assert.Equal("tampered", card.GetProperty("reason").GetString());
            Assert.Equal("free", card.GetProperty("tier").GetString());

            Assert.Equal("pro", (await app.PostJsonAsync("api/tools/regions")).GetProperty("need").GetString());
        }
        finally { server.Stop(); }
    }

    [Fact]
    public async Task WithNoServerActivationAndBuyingSayTheyCouldNotReachIt()
    {
        await using var app = await AppHost.StartAsync();
        var card = await app.PostJsonAsync("api/license/activate", new { key = "CG-ANY" });
        Assert.Equal("offline", card.GetProperty("reason").GetString());
        Assert.True(card.GetProperty("offline").GetBoolean());

        var buy = await app.PostJsonAsync("api/buy", new { tier = "pro", period = "month" });
        Assert.False(buy.GetProperty("opened").GetBoolean());
        Assert.Equal("Couldn't reach the Chroma server.", buy.GetProperty("error").GetString());
    }
}
