using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using static ChromaGuard.Tests.AppHost;

namespace ChromaGuard.Tests;

/// <summary>The live monitor's jobs through the program as its users start it: headless, in Free mode.</summary>
public class MonitorTests
{
    [Fact]
    public async Task LimitedModeStreamsUdpOpenOnEveryInterfaceItsNotesAndHistory()
    {
        await using var app = await AppHost.StartFreeAsync();
        using var any = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        using var loopback = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int anyPort = ((IPEndPoint)any.Client.LocalEndPoint!).Port, loopPort = ((IPEndPoint)loopback.Client.LocalEndPoint!).Port;

        var snap = await app.StreamUntilAsync(m => Snapshot(m) && Items(m, "listening").Any(l => l.GetProperty("port").GetInt32() == anyPort));
        var mine = Items(snap, "listening").Single(l => l.GetProperty("port").GetInt32() == anyPort);
        Assert.Equal("UDP", Text(mine, "proto"));
        Assert.Equal("0.0.0.0", Text(mine, "address"));
        Assert.Equal(Environment.ProcessId, mine.GetProperty("pid").GetInt32());
        Assert.DoesNotContain(Items(snap, "listening"), l => l.GetProperty("port").GetInt32() == loopPort);   // not open to the network

        // Root here runs the admin path, whose Windows trace can't start; otherwise the not-admin path.
        var admin = Environment.IsPrivilegedProcess;
        Assert.StartsWith(admin ? "Couldn't start Windows network tracing (" : "Not running as administrator", Text(snap, "modeNote"));
        Assert.StartsWith(admin ? "Who's in your game" : "Packet capture needs administrator rights", Text(snap.GetProperty("capture"), "note"));
        Assert.Equal(JsonValueKind.Null, snap.GetProperty("hotkey").ValueKind);
        Assert.StartsWith("Couldn't claim Ctrl+Alt+L", Text(snap, "hotkeyError"));

        var history = await app.JsonAsync("api/history");
        Assert.Contains(Items(history, "timeline"), p => p.GetProperty("t").GetInt64() == snap.GetProperty("time").GetInt64());
        Assert.Empty(Items(history, "markers"));
    }

    [Fact]
    public async Task PinnedGameShowsOnTheStreamUntilClearedAndAutoTurnsDetectionBackOn()
    {
        await using var app = await AppHost.StartFreeAsync();
        var me = Environment.ProcessId;
        Assert.Equal(HttpStatusCode.NoContent, (await app.PostAsync($"api/game/{me}")).StatusCode);
        var pinned = await app.StreamUntilAsync(m => Snapshot(m) && m.GetProperty("game").ValueKind == JsonValueKind.Object);
        var game = pinned.GetProperty("game");
        Assert.Equal(me, game.GetProperty("pid").GetInt32());
        Assert.Equal(Path.GetFileName(Environment.ProcessPath), Text(game, "name"));
        Assert.False(game.GetProperty("auto").GetBoolean());
        Assert.Contains(Items(pinned, "alerts"), a => Text(a, "message") == $"Now watching {Text(game, "name")} as your game.");

        await app.PostAsync("api/game/clear");
        var cleared = await app.StreamUntilAsync(m => Snapshot(m) && m.GetProperty("game").ValueKind == JsonValueKind.Null);
        Assert.False(cleared.GetProperty("gameAuto").GetBoolean());
        await app.PostAsync("api/game/auto");
        await app.StreamUntilAsync(m => Snapshot(m) && m.GetProperty("gameAuto").GetBoolean());

        var games = await app.JsonAsync("api/tools/games");   // no launcher libraries on this machine
        Assert.Empty(Items(games, "games"));
        Assert.False(games.GetProperty("autoGame").GetBoolean());
    }

    [Fact]
    public async Task PreferencesAreSavedAndBadNamesValuesAndIdsRefused()
    {
        await using var app = await AppHost.StartFreeAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await app.PostAsync("api/settings/geo/true")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.PostAsync("api/settings/volume/true")).StatusCode);
        await app.StreamUntilAsync(m => Snapshot(m) && m.GetProperty("settings").GetProperty("geoLookup").GetBoolean());
        var file = Directory.GetFiles(app.Home, "settings.json", SearchOption.AllDirectories).Single();
        Assert.True(JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("geoLookup").GetBoolean());

        await app.PostAsync("api/look", new { theme = "light", accent = "purple", language = "de" });
        await app.PostAsync("api/look", new { theme = "neon" });   // not a theme: ignored, the rest left alone
        var look = await app.JsonAsync("api/look");
        Assert.Equal("light|purple|de", $"{Text(look, "theme")}|{Text(look, "accent")}|{Text(look, "language")}");

        var longest = new string('k', 40);
        foreach (var (id, done) in new[] { ("2fa-steam", true), (longest, true), ("2fa-steam", false) })
            Assert.Equal(HttpStatusCode.NoContent, (await app.PostAsync("api/accounts/checklist", new { id, done })).StatusCode);
        foreach (var bad in new[] { "", longest + "k" })
            Assert.Equal(HttpStatusCode.BadRequest, (await app.PostAsync("api/accounts/checklist", new { id = bad, done = true })).StatusCode);
        Assert.Equal([longest], (await app.JsonAsync("api/accounts/checklist")).EnumerateArray().Select(x => x.GetString()));
    }

    [Fact]
    public async Task PacketLossFollowsThePingTargets()
    {
        await using var app = await AppHost.StartFreeAsync();
        JsonElement[] targets = [];
        for (var i = 0; i < 100; i++)
        {
            targets = Items(await app.JsonAsync("api/tools/loss"), "targets");
            if (targets[1].GetProperty("samples").GetInt32() >= 3) break;
            await Task.Delay(200);
        }
        Assert.Equal(["Router", "Internet (1.1.1.1)", "Game server"], targets.Select(t => Text(t, "name")));
        Assert.Equal("127.0.0.1", Text(targets[1], "target"));   // CHROMA_PING_TARGET, as AppHost sets it
        Assert.True(targets[1].GetProperty("samples").GetInt32() >= 3);
        Assert.Equal(0, targets[1].GetProperty("lossPct").GetDouble());
        Assert.Equal(JsonValueKind.Null, targets[2].GetProperty("target").ValueKind);   // no game, no server
    }
}

/// <summary>A session's lifetime (its own class, so its 20 s run overlaps the other tests).</summary>
public class SessionLifetimeTests
{
    [Fact]
    public async Task KeptSessionLeavesSummaryAndHistoryMarkedLagIncludedShortUnkeptOneLeavesNothing()
    {
        await using var app = await AppHost.StartFreeAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await app.PostAsync("api/logs/keep/true")).StatusCode);
        var logs = await app.JsonAsync("api/logs");
        var kept = Text(logs, "folder")!;
        Assert.Equal(app.Logs, Path.GetDirectoryName(kept));
        Assert.True(logs.GetProperty("keep").GetBoolean());
        var names = Items(logs, "files").Select(f => Text(f, "name")).ToList();
        Assert.Subset(names.ToHashSet(), new HashSet<string?> { "connections.csv", "events.csv", "flows.csv", "timeline.csv", "traffic.csv" });
        Assert.DoesNotContain(".keep", names);
        Assert.Equal(HttpStatusCode.NoContent, (await app.PostAsync("api/open-logs")).StatusCode);   // stubs/bin/explorer.exe

        Task<HttpResponseMessage>? posted = null;   // marked once the stream is subscribed
        var mark = await app.StreamUntilAsync(m =>
        {
            if (posted is null && Snapshot(m)) posted = app.PostAsync("api/mark");
            return m.TryGetProperty("mark", out _);
        });
        Assert.Equal(HttpStatusCode.NoContent, (await posted!).StatusCode);
        Assert.Equal("dashboard", Text(mark.GetProperty("mark"), "source"));
        var snap = await app.StreamUntilAsync(m => Snapshot(m) && m.GetProperty("markers").GetArrayLength() == 1
            && m.GetProperty("uptime").GetInt64() >= 20, 45);
        Assert.Contains(Items(snap, "alerts"), a => Text(a, "category") == "marker"
            && Text(a, "message")!.StartsWith("Lag marked (dashboard): "));
        Assert.Equal(0, await app.QuitAsync());
        var summary = File.ReadAllText(Path.Combine(kept, "summary.txt"));
        Assert.StartsWith("Chroma Guard session summary", summary);
        Assert.Contains("Lag marked (dashboard)", summary);
        Assert.Contains("Lag marked (dashboard)", File.ReadAllText(Path.Combine(kept, "events.csv")));

        // Next launch: an older unkept session goes at start, the kept one stays, the 20 s run is in history.
        var stale = Directory.CreateDirectory(Path.Combine(app.Logs, "2000-01-01_00-00-00")).FullName;
        await app.LaunchAsync();
        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(kept));
        var record = Assert.Single((await app.JsonAsync("api/game-history")).EnumerateArray());
        Assert.Equal("No game detected", Text(record, "game"));
        Assert.True(record.GetProperty("durationSec").GetInt64() >= 20);
        Assert.Equal(1, record.GetProperty("lagMarks").GetInt32());

        var second = Text(await app.JsonAsync("api/logs"), "folder")!;
        Assert.Equal(0, await app.QuitAsync());
        Assert.False(Directory.Exists(second));   // not kept: deleted on exit
        var history = Directory.GetFiles(app.Home, "game-history.json", SearchOption.AllDirectories).Single();
        Assert.Single(JsonDocument.Parse(File.ReadAllText(history)).RootElement.EnumerateArray());   // a launch-and-close isn't a session
    }
}
