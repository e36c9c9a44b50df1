using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using WeldaDor.Monitoring;
using static ChromaGuard.Tests.AppHost;

namespace ChromaGuard.Tests;

/// <summary>The Tools tab: game mode, boost, network tests, reports, Wi-Fi, app blocker, replays.</summary>
public class ToolsTests
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    static readonly string State = Directory.CreateTempSubdirectory("cg-stubs").FullName;

    // stubs/bin first on PATH (for the classes called here too), their state in a temp folder; pings,
    // speed and service status on loopback.
    static ToolsTests()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(AppHost.Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("CHROMA_STUBS_STATE", State);
        Environment.SetEnvironmentVariable("CHROMA_PING_TARGET", "127.0.0.1");
        Environment.SetEnvironmentVariable("CHROMA_STATUS_URL", StubServices.Url);
    }

    static JsonElement J(object o) => JsonSerializer.SerializeToElement(o, Web);
    static double D(JsonElement e, string name) => e.GetProperty(name).GetDouble();

    static Task<string> ActivePlan() =>
        Process.Start(new ProcessStartInfo("powercfg.exe", "/getactivescheme") { RedirectStandardOutput = true })!.StandardOutput.ReadToEndAsync();

    // The program's activity log and game history, written before it starts.
    static void Plant(string home, Report.Entry[] entries, params GameSession[] sessions)
    {
        var dir = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "ChromaGuard")).FullName;
        File.WriteAllText(Path.Combine(dir, "activity.json"), JsonSerializer.Serialize(entries, Web));
        File.WriteAllText(Path.Combine(dir, "game-history.json"), JsonSerializer.Serialize(sessions, Web));
    }

    static long DaysAgo(double d) => DateTimeOffset.UtcNow.AddDays(-d).ToUnixTimeMilliseconds();
    static Report.Entry Speed(double daysAgo, double down) => new(DaysAgo(daysAgo), "speed", "", down, down / 5, down / 4 + 5);
    static GameSession Session(string game, double daysAgo, long secs, double? gameAvg, double? gamePeak, int marks) =>
        new(game, DateTime.Now.AddDays(-daysAgo), DateTime.Now.AddDays(-daysAgo).AddSeconds(secs), secs,
            5, 9, 20, 60, gameAvg, gamePeak, marks, 0, "ok", "");

    [Fact]
    public async Task GameModeSwitchesToHighPerformanceAndPutsThePlanBackWhenOffAndOnExit()
    {
        await using var app = await AppHost.StartFreeAsync();
        Assert.True((await app.PostJsonAsync("api/tools/gamemode/true")).GetProperty("on").GetBoolean());
        Assert.Contains("(High performance)", await ActivePlan());
        Assert.Equal("Balanced", Text(await app.PostJsonAsync("api/tools/gamemode/false"), "plan"));
        Assert.Contains("(Balanced)", await ActivePlan());
        await app.PostJsonAsync("api/tools/gamemode/true");
        Assert.Equal(0, await app.QuitAsync());
        Assert.Contains("(Balanced)", await ActivePlan());
    }

    [Fact]
    public async Task TwoSpeedTestsAndAPlanMakeTheHistoryAndTheIspReport()
    {
        await using var app = await AppHost.StartFreeAsync();
        (await app.PostAsync("api/tools/isp", new { down = 1, up = 1 })).EnsureSuccessStatusCode();
        var runs = new[] { await app.PostJsonAsync("api/tools/speed"), await app.PostJsonAsync("api/tools/speed") };
        Assert.All(runs, r => Assert.True(D(r, "download") > 0 && D(r, "upload") > 0 && D(r, "ping") is >= 0 and < 50));
        var down = runs.Select(r => D(r, "download")).ToList();
        var history = await app.JsonAsync("api/tools/speed/history");  // newest first
        Assert.Equal(down.AsEnumerable().Reverse(), history.EnumerateArray().Select(h => D(h, "download")));
        var isp = await app.JsonAsync("api/report/isp");
        Assert.Equal(2, D(isp, "samples"));
        Assert.Equal(Math.Round(down.Average(), 1), D(isp, "download"), 1);
        Assert.Equal("You're getting the speed you pay for.", Text(isp, "verdict"));
    }

    [Fact]
    public async Task BufferbloatGradesLoopbackAPlusAndLeavesItsStageForThePage()
    {
        await using var app = await AppHost.StartFreeAsync();
        var r = await app.PostJsonAsync("api/tools/bloat");
        Assert.Equal("A+", Text(r, "letter"));  // loopback never queues
        Assert.StartsWith("Your connection stays responsive", Text(r, "verdict"));
        Assert.Equal("Measuring ping while your connection is busy…", Text(await app.JsonAsync("api/tools/state"), "speedStage"));
    }

    [Fact]
    public async Task DnsBenchTimesALocalResolverAndSaysWhenNoneAnswers()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.43"), 53));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var q = await udp.ReceiveAsync();
                q.Buffer[2] |= 0x80;  // the query, answered
                await udp.SendAsync(q.Buffer, q.RemoteEndPoint);
            }
        });
        Environment.SetEnvironmentVariable("CHROMA_DNS_SERVERS", "127.0.0.43");
        await using (var app = await AppHost.StartFreeAsync())
        {
            var r = await app.PostJsonAsync("api/tools/dns");
            var row = Assert.Single(r.GetProperty("results").EnumerateArray());
            Assert.True(D(row, "fails") == 0 && D(row, "ms") >= 0);
            Assert.StartsWith("127.0.0.43 (127.0.0.43) answered fastest.", Text(r, "advice"));
        }
        Environment.SetEnvironmentVariable("CHROMA_DNS_SERVERS", "127.0.0.44");  // nothing listens there
        var none = J(await DnsBench.RunAsync());
        Assert.Equal(10, D(none.GetProperty("results")[0], "fails"));
        Assert.Equal("No DNS server answered. Check your internet connection.", Text(none, "advice"));
    }

    [Fact]
    public async Task GatedToolsAnswerTheGateOnFree()
    {
        await using var app = await AppHost.StartFreeAsync();
        JsonElement[] answers =
        [
            await app.JsonAsync("api/tools/blocked"), await app.JsonAsync("api/tools/replays"),
            await app.PostJsonAsync("api/tools/block", new { path = "/bin/ls", block = true }), await app.PostJsonAsync("api/tools/wifi"),
            await app.PostJsonAsync("api/tools/route", new { value = "127.0.0.1" }), await app.PostJsonAsync("api/tools/boost/true"),
        ];
        Assert.All(answers, a => Assert.Equal("This needs Chroma Guard Pro.", Text(a, "error")));
    }

    [Fact]
    public async Task RegionPingTimesEachRegionsConnectAndNamesTheClosest()
    {
        var regions = new TcpListener(IPAddress.Parse("127.0.0.44"), 443);   // every region's host, as CHROMA_REGION_HOST says
        regions.Start();
        Environment.SetEnvironmentVariable("CHROMA_REGION_HOST", "127.0.0.44");
        try
        {
            var r = J(await RegionPing.RunAsync());
            Assert.All(r.GetProperty("results").EnumerateArray(), x => Assert.True(D(x, "ms") >= 0));
            Assert.NotNull(Text(r, "best"));
            regions.Stop();
            var none = J(await RegionPing.RunAsync());
            Assert.All(none.GetProperty("results").EnumerateArray(), x => Assert.Equal(JsonValueKind.Null, x.GetProperty("ms").ValueKind));
            Assert.Null(Text(none, "best"));
        }
        finally { regions.Stop(); Environment.SetEnvironmentVariable("CHROMA_REGION_HOST", null); }
    }

    [Fact]
    public async Task RouteTraceReachesLoopbackInOneHealthyHopAndAsksForATarget()
    {
        var r = J(await RouteTrace.RunAsync(" 127.0.0.1 "));
        var hop = Assert.Single(r.GetProperty("hops").EnumerateArray());
        Assert.Equal(("127.0.0.1", "Your router"), (Text(hop, "ip"), Text(hop, "note")));
        Assert.Equal("No single hop adds much delay. The route looks healthy.", Text(r, "summary"));
        Assert.Equal("Enter an address or website.", Text(J(await RouteTrace.RunAsync("  ")), "error"));
    }

    [Fact]
    public async Task IspVerdictFollowsThePlanThresholds()
    {
        await using var app = await AppHost.StartFreeAsync(home => Plant(home, [Speed(1, 50), Speed(2, 100), Speed(31, 1)]));
        async Task<JsonElement> With(double plan)
        {
            (await app.PostAsync("api/tools/isp", new { down = plan, up = 10 })).EnsureSuccessStatusCode();
            return await app.JsonAsync("api/report/isp");
        }
        Assert.StartsWith("Enter the speed you pay for", Text(await With(0), "verdict"));
        var good = await With(80);  // average 75: at least 90%
        Assert.Equal((2, 75), (D(good, "samples"), D(good, "download")));
        Assert.Equal("You're getting the speed you pay for.", Text(good, "verdict"));
        var bit = await With(100);  // at least 70%
        Assert.StartsWith("You're getting a bit less", Text(bit, "verdict"));
        Assert.Equal((1, 75), (D(bit, "below"), D(bit, "devicePercent")));  // 50 is under 80% of 100
        Assert.StartsWith("You're getting much less", Text(await With(120), "verdict"));
    }

    [Fact]
    public async Task WeeklyReportSumsTheLastSevenDays()
    {
        await using var app = await AppHost.StartFreeAsync(home => Plant(home,
            [
                new(DaysAgo(1), "scan", "quick", 100, 1, 2), new(DaysAgo(2), "scan", "deep", 50, 0, 1), new(DaysAgo(8), "scan", "deep", 9, 9, 9),
                new(DaysAgo(1), "quarantine", "x.exe"), new(DaysAgo(3), "gamemode", "on"), Speed(1, 50), Speed(2, 100),
            ],
            Session("Valorant", 1, 3600, 40, 120, 2), Session("Valorant", 2, 1800, null, null, 1), Session("Fortnite", 10, 7200, 1, 1, 5)));
        var w = await app.JsonAsync("api/report/weekly");
        Assert.Equal("""{"count":2,"filesChecked":150,"threatsFixed":1,"warnings":3}""", w.GetProperty("scans").GetRawText());
        Assert.Equal((1, 1), (D(w, "removals"), D(w, "optimizations")));
        Assert.Equal("""{"samples":2,"download":75,"upload":15,"ping":23.8}""", w.GetProperty("network").GetRawText());
        var g = w.GetProperty("gaming");
        Assert.Equal((2, 1.5, 30, 120, 3), (D(g, "sessions"), D(g, "hours"), D(g, "internetAvg"), D(g, "worstPeak"), D(g, "lagMarks")));
        Assert.Equal("""[{"game":"Valorant","count":2,"hours":1.5}]""", g.GetProperty("topGames").GetRawText());
    }

    [Fact]
    public async Task AppBlockerRuleRoundTripsThroughTheFirewall()
    {
        var exe = Path.Combine(State, "some game.exe");
        File.WriteAllText(exe, "");
        Assert.Null(await AppBlocker.SetAsync(exe, true));
        Assert.Null(await AppBlocker.SetAsync(exe, true));  // already blocked: no second rule
        Assert.Equal(new AppBlocker.Blocked("some game.exe", exe), Assert.Single(AppBlocker.List()));
        Assert.Null(await AppBlocker.SetAsync(exe, false));
        Assert.Empty(AppBlocker.List());
        Assert.Equal("No rules match the specified criteria.", await AppBlocker.SetAsync(exe, false));
        Assert.Equal("Choose a program first.", await AppBlocker.SetAsync(" ", true));
        Assert.Equal("That program wasn't found.", await AppBlocker.SetAsync(exe + ".gone", true));
    }

    [Fact]
    public async Task WifiScanReadsNetshAndPicksTheClearest24GhzChannel()
    {
        async Task<JsonElement> Scan(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(State, "wlan-networks.tsv"), lines);
            return J(await WifiScan.RunAsync());
        }
        var r = await Scan("Home\taa:01\t90\t1\tWPA2-Personal", "Home\taa:02\t60\t36\tWPA2-Personal",
            "Next door\tbb:01\t70\t6\tWPA3-Personal", "\tcc:01\t30\t4\t");
        var nets = r.GetProperty("networks").EnumerateArray().ToList();
        Assert.Equal(["aa:01", "bb:01", "aa:02", "cc:01"], nets.Select(n => Text(n, "bssid")));
        Assert.Equal(("Home", "5 GHz", 36, "WPA2-Personal"), (Text(nets[2], "ssid"), Text(nets[2], "band"), D(nets[2], "channel"), Text(nets[2], "auth")));
        Assert.Equal(("(hidden)", "Open"), (Text(nets[3], "ssid"), Text(nets[3], "auth")));
        Assert.Equal(4, r.GetProperty("channels").GetArrayLength());
        Assert.StartsWith("On 2.4 GHz, channel 11 is the least crowded (0 of 3 networks overlap it).", Text(r, "advice"));
        Assert.StartsWith("Every network in range is on 5 or 6 GHz", Text(await Scan("Home\taa:02\t60\t36\tWPA2"), "advice"));
        Assert.Equal("No Wi-Fi networks in range.", Text(await Scan(), "advice"));
    }

    [Fact]
    public void PriorityBoostRaisesTheGameLowersHogsAndPutsThemBack()
    {
        var hogExe = Path.Combine(State, "OneDrive");
        File.Copy("/bin/sleep", hogExe, true);
        using var game = Process.Start("sleep", "60");
        using var hog = Process.Start(hogExe, "60");
        (ProcessPriorityClass, ProcessPriorityClass) Now() { game.Refresh(); hog.Refresh(); return (game.PriorityClass, hog.PriorityClass); }
        try
        {
            var boost = new PriorityBoost { On = true };
            boost.Tick(game.Id);
            Assert.Equal((ProcessPriorityClass.High, ProcessPriorityClass.BelowNormal), Now());
            boost.On = false;
            boost.Tick(game.Id);  // switched off on the guard loop
            Assert.Equal((ProcessPriorityClass.Normal, ProcessPriorityClass.Normal), Now());
            boost.On = true;
            boost.Tick(game.Id);
            boost.Restore();  // on exit
            Assert.Equal((ProcessPriorityClass.Normal, ProcessPriorityClass.Normal), Now());
        }
        finally { game.Kill(); hog.Kill(); }
    }

    [Fact]
    public async Task LagReplaysShowTheHistoryAroundEachMarker()
    {
        var root = Directory.CreateTempSubdirectory("cg-replay").FullName;
        var log = new SessionLog(root);
        using var catalog = new ProcessCatalog();
        var monitor = new TrafficMonitor(catalog, new LatencyProbe(), log, new Hub(), new AlertLog());
        var replays = new LagReplays(monitor);
        monitor.Start(false);
        await Task.Delay(3000);
        Assert.Empty(replays.List());
        monitor.MarkLag("test");
        await Task.Delay(3500);
        monitor.Dispose();
        log.Dispose();
        Directory.Delete(root, true);
        var replay = J(Assert.Single(replays.List()));
        var at = replay.GetProperty("at").GetInt64();
        var times = replay.GetProperty("points").EnumerateArray().Select(p => p.GetProperty("t").GetInt64()).ToList();
        Assert.True(times.Min() < at && times.Max() > at && times.All(t => t >= at - 30 && t <= at + 10));
    }

    [Fact]
    public async Task HealthAndServiceStatusAnswerFromThisPc()
    {
        await using var app = await AppHost.StartFreeAsync();
        await Task.Delay(2500);  // two samples for CPU
        var h = await app.JsonAsync("api/tools/health");
        Assert.True(D(h, "cpu") is >= 0 and <= 100 && D(h, "ramTotal") >= D(h, "ramUsed"));
        Assert.NotEmpty(h.GetProperty("disks").EnumerateArray());
        var s = await app.JsonAsync("api/tools/status");
        Assert.All(s.GetProperty("services").EnumerateArray(), x => Assert.Contains(Text(x, "state"), new[] { "up", "slow" }));
        Assert.Equal("Every service answered.", Text(s, "summary"));
    }
}
