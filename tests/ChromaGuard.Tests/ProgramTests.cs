using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using static ChromaGuard.Tests.AppHost;

namespace ChromaGuard.Tests;

public class ProgramTests
{
    [Fact]
    public async Task StartsUnlicensedThenFreeModeStreamsThisMachinesListeners()
    {
        await using var app = await AppHost.StartAsync();
        var card = await app.JsonAsync("api/license");
        Assert.Equal("unlicensed", card.GetProperty("state").GetString());
        Assert.False(card.GetProperty("free").GetBoolean());

        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var free = await app.PostJsonAsync("api/license/free");
            Assert.True(free.GetProperty("free").GetBoolean());

            var snap = await app.StreamUntilAsync(m => Snapshot(m) && m.GetProperty("listening").EnumerateArray()
                .Any(l => l.GetProperty("port").GetInt32() == port));
            var mine = snap.GetProperty("listening").EnumerateArray().First(l => l.GetProperty("port").GetInt32() == port);
            Assert.Equal("TCP", mine.GetProperty("proto").GetString());
            Assert.Equal(Environment.ProcessId, mine.GetProperty("pid").GetInt32());
            Assert.Equal("limited", snap.GetProperty("mode").GetString());
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task AnUnreadableLicenceFileOnlyAsksForTheKeyAgain()
    {
        await using var app = new AppHost();
        var store = Directory.CreateDirectory(Path.Combine(app.Home, ".local", "share", "ChromaGuard")).FullName;
        File.WriteAllBytes(Path.Combine(store, "license.dat"), [1, 2, 3]);
        await app.LaunchAsync();
        Assert.Equal("unlicensed", Text(await app.JsonAsync("api/license"), "state"));
    }

    [Fact]
    public async Task ControlsNeedTheDashboardHeader()
    {
        await using var app = await AppHost.StartAsync();
        var bare = await app.Http.PostAsync("api/mark", null);
        Assert.Equal(HttpStatusCode.Forbidden, bare.StatusCode);
    }

    [Fact]
    public async Task FreeModeIsRememberedAcrossARestart()
    {
        await using var app = await AppHost.StartAsync();
        await app.PostAsync("api/license/free");
        Assert.Equal(0, await app.QuitAsync());
        await app.LaunchAsync();
        Assert.True((await app.JsonAsync("api/license")).GetProperty("free").GetBoolean());
        var saved = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(app.Home, "settings.json", SearchOption.AllDirectories).Single()));
        Assert.True(saved.RootElement.GetProperty("freeMode").GetBoolean());
    }
}
