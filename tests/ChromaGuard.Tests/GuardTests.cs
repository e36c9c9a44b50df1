using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using WeldaDor.Licensing;
using WeldaDor.Monitoring;
using static ChromaGuard.Tests.AppHost;

namespace ChromaGuard.Tests;

public class GuardTests : IDisposable
{
    /// The tripwire kills unsigned programs in Temp, machine-wide: the run gets a Temp of its own.
    internal static string OwnTemp = "";
    [ModuleInitializer]
    internal static void PrivateTemp()
    {
        Environment.SetEnvironmentVariable("TMPDIR", OwnTemp = Directory.CreateTempSubdirectory("cg-run").FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(OwnTemp, true); } catch (IOException) { } };
    }

    readonly string _dir = Directory.CreateTempSubdirectory("cg-guard").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    string Plant(string name, string text) { var p = Path.Combine(_dir, name); File.WriteAllText(p, text + "\n" + new string('#', 64)); return p; }

    [Fact]
    public async Task BreachEmailAndUpdateAreLookedUpOnTheServices()
    {
        _ = StubServices.Url;   // the program inherits CHROMA_ settings for it
        await using var app = await AppHost.StartFreeAsync();
        var hit = await app.PostJsonAsync("api/breach/email", new { value = "alex@example.com" });
        Assert.True(hit.GetProperty("found").GetBoolean());
        Assert.Equal(["LootShop", "PixelForum"], hit.GetProperty("breaches").EnumerateArray().Select(b => Text(b, "name")));

        var update = await app.PostJsonAsync("api/update/check");
        Assert.Equal(("1.0.1", "available"), (Text(update, "latest"), Text(update, "state")));
        Assert.Equal(File.ReadAllText(Path.Combine(StubServices.Data, "update", "patch-notes.md")), await app.Http.GetStringAsync("api/update/notes"));
    }

    [Fact]
    public async Task LinkCheckFollowsARedirectToALookalike()
    {
        var link = StubServices.Url.Replace("127.0.0.1", "localhost") + "/r?to=https://steamcomunity.com/gift";
        await using var app = await AppHost.StartFreeAsync();
        var r = await app.PostJsonAsync("api/links/check", new { value = link });
        Assert.Equal(("bad", 1, "steamcomunity.com"), (Text(r, "verdict"), r.GetProperty("redirects").GetInt32(), Text(r, "finalHost")));
        Assert.Contains(r.GetProperty("findings").EnumerateArray(), f => Text(f, "text")!.StartsWith("steamcomunity.com is a misspelling of Steamcommunity"));
    }

    [Fact]
    public async Task LinkRulesJudgeEachHostsTricks()
    {
        foreach (var (link, verdict, says) in new[]
        {
            ("help.steampowered.com", "ok", "Couldn't reach"),
            ("freesteampowered.com", "bad", "uses the Steampowered name with giveaway bait"),   // not under the root
            ("disc0rd-fan.net", "warn", "uses the Discord name but isn't official"),
            ("grabify.link/x", "bad", "is an IP logger"),
            ("http://127.0.0.1:9/", "bad", "bare IP address"),
            ("https://steamcommunity.com@evil.example/", "bad", "after an @ sign"),
        })
        {
            var r = Json(await ScamLinks.CheckAsync(link));
            Assert.True(verdict == Text(r, "verdict") && r.GetProperty("findings").EnumerateArray().Any(f => Text(f, "Text")!.Contains(says)), link);
        }
        Assert.Equal("That doesn't look like a web link.", Text(Json(await ScamLinks.CheckAsync("ftp://files.example/x")), "error"));
    }

    [Fact]
    public async Task GatedGuardControlsChangeNothing()
    {
        await using var app = await AppHost.StartFreeAsync();
        foreach (var (path, tier) in new[] { ("breach/password", "Plus"), ("mods/scan", "Plus"), ("guard/clipboard/false", "Plus"), ("guard/tripwire/true", "Plus"),
                     ("guard/phone/true", "Pro"), ("guard/phone/test", "Pro") })
            Assert.Equal($"This needs Chroma Guard {tier}.", Text(await app.PostJsonAsync("api/" + path, new { value = _dir }), "error"));
        var live = await app.JsonAsync("api/guard/live");
        var clip = live.GetProperty("clipboard");   // still on, held off by the gate
        Assert.Equal((true, false), (clip.GetProperty("on").GetBoolean(), clip.GetProperty("active").GetBoolean()));
        Assert.Equal(0, live.GetProperty("users").GetProperty("current").GetArrayLength());   // no consent store here
    }

    [Fact]
    public async Task CamMicStopClosesThatPathOnly()
    {
        await using var app = await AppHost.StartFreeAsync();
        Assert.True((await app.JsonAsync("api/tools/state")).GetProperty("cammic").GetProperty("on").GetBoolean());
        var exe = Path.Combine(_dir, "cam");
        async Task<string?> Stop() => Text(await app.PostJsonAsync("api/cammic/stop", new { value = exe }), "error");
        File.Copy("/bin/sleep", exe);
        Assert.Equal("It isn't running any more.", await Stop());
        using var other = Process.Start("/bin/sleep", "30");
        using var cam = Process.Start(exe, "30");
        try { Assert.True(await Stop() is null && cam.WaitForExit(5000) && !other.HasExited); }
        finally { cam.Kill(); other.Kill(); }
    }

    [Fact]
    public void ModScanJudgesArchiveCodeAndHandsScriptsOn()
    {
        void Jar(string name, string entry, string text)
        { using var z = ZipFile.Open(Path.Combine(_dir, name), ZipArchiveMode.Create); using var w = new StreamWriter(z.CreateEntry(entry).Open()); w.Write(text); }
        Jar("stealer.jar", "a/A.class", "discord.com/api/webhooks/1/x leveldb");
        Jar("loader.zip", "a/B.class", "Runtime.getRuntime().exec URLClassLoader");
        Jar("natives.jar", "x/helper.dll", "MZ Base64.getDecoder");
        Jar("runner.jar", "a/C.class", "ProcessBuilder powershell");          // runs commands, loads nothing
        Jar("assets.jar", "a/logo.png", "discord.com/api/webhooks leveldb");   // not code: not read
        Plant("hook.py", "requests.post('https://discord.com/api/webhooks/1/x')");

        var scan = Json(ModScanner.Scan($"\"{_dir}\""));
        Assert.Equal(6, scan.GetProperty("scanned").GetInt32());
        Assert.Equal(new Dictionary<string, string>
        {
            ["stealer.jar"] = "bad Stealer", ["loader.zip"] = "warn Loader", ["natives.jar"] = "warn Loader", ["hook.py"] = "warn Token stealer",
        }, scan.GetProperty("hits").EnumerateArray().ToDictionary(h => Path.GetFileName(Text(h, "Path"))!, h => Text(h, "Severity") + " " + Text(h, "Category")));
    }

    [Fact]
    public void HunterNamesFamiliesAndBehaviours()
    {
        foreach (var (name, text, found) in new[]
        {
            ("a.py", "BlankGrabber v3", "bad Known malware: BlankGrabber (Stealer)"),
            ("b.py", "LummaC2 build 4", "bad Known malware: LummaC2 (Stealer)"),
            ("c.ps1", "n = 'AsyncRAT'", "bad Known malware: AsyncRAT (RAT)"),
            ("d.py", "class AsyncRATool: pass", null),   // a family name inside a word isn't one
            ("e.js", "p = 'discord/Local Storage/leveldb'", "bad Discord token stealer (Token stealer)"),
            ("f.py", "'Login Data' 'Local State' 'Cookies' requests.post(u)", "warn Password stealer (Stealer)"),
            ("g.py", "from pynput import keyboard\nrequests.post(u, keys)", "warn Possible keylogger (Keylogger)"),
            ("h.txt", "BlankGrabber", null),
        })
        {
            var h = ThreatHunter.InspectFile(Plant(name, text), []);
            Assert.True(found == (h is null ? null : $"{h.Severity} {h.Title} ({h.Category})"), name);
        }
    }

    [Fact]
    public async Task ClipboardSwapIsCaughtAndUndone()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "No DISPLAY (xvfb-run)");
        const string mine = "bc1qar0srrr7xfkvy5l643lydnw9re59gtzzwf5mdq", theirs = "bc1q9vza2e8x573nczrlzms0wvx3gsqjx7vavgkx0l";
        var alerts = new AlertLog();
        using var guard = new ClipboardGuard(alerts) { Enabled = true };
        await Task.Delay(500);       // watching, as long before a copy in the app
        Clipboard.SetText(mine);
        await Task.Delay(700);       // taken
        Clipboard.SetText(theirs);   // a clipper's swap
        for (var i = 0; i < 50 && !(guard.Caught.Count > 0 && Clipboard.GetText() == mine); i++) await Task.Delay(100);
        var caught = Json(Assert.Single(guard.Caught));
        Assert.Equal(("Bitcoin", mine, theirs, mine), (Text(caught, "kind"), Text(caught, "from"), Text(caught, "to"), Clipboard.GetText()));
        var alert = Assert.Single(alerts.Recent(10));
        Assert.True(alert.Severity == "bad" && alert.Message.StartsWith("Clipboard hijack: the Bitcoin address you copied was swapped"));
        Assert.Contains("by xclip (", alert.Message);   // the swapper's process: the clipboard's owner
    }

    [Fact]
    public async Task PhoneAlertNeedsAnActiveKey()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        using var client = new LicenseClient($"http://{server.LocalEndpoint}");
        Assert.Equal("Phone alerts need an active key.", await client.NotifyAsync("Chroma Guard found 1 threat", "Open Chroma Guard."));
        Assert.False(server.Pending());   // nothing was sent
    }

    [Fact]
    public async Task InstalledCopyChecksHashes()
    {
        var exe = Path.Combine(_dir, "ChromaGuard.exe");   // this build, named as installed
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)));
        File.Move(Path.Combine(_dir, "ChromaGuard"), exe);
        var release = "";
        using var site = new HttpListener { Prefixes = { $"http://127.0.0.1:{AppHost.FreePort()}/" } };
        site.Start();
        _ = Task.Run(async () => { while (await site.GetContextAsync() is { } c)
            c.Response.Close(c.Request.Url!.AbsolutePath == "/version.json" ? System.Text.Encoding.UTF8.GetBytes(release) : [1, 2], false); });
        await using var app = await AppHost.StartFreeAsync(host: new AppHost { Exe = exe, Env = { ["CHROMA_UPDATE_URL"] = site.Prefixes.First().TrimEnd('/') } });
        var current = Text((await app.JsonAsync("api/update")).GetProperty("info"), "current");
        async Task<string?> Check(string? version, string sha, string field = "tampered")
        {
            release = JsonSerializer.Serialize(new { version, sha256 = sha });
            var view = await app.PostJsonAsync("api/update/check");
            return Text(field == "tampered" ? await app.JsonAsync("api/license") : view, field);
        }
        var zeros = new string('0', 64);
        Assert.Equal("This copy of Chroma Guard has been modified", await Check(current, zeros));
        Assert.Null(await Check(current, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe)))));

        const string refused = "The download didn't match the official file, so it wasn't installed. Try again later.";
        Assert.Equal(refused, await Check("9.9.9", zeros, "error"));   // kept up to date by default: installed at once
        await app.PostAsync("api/guard/autoupdate/false");
        Assert.False((await app.JsonAsync("api/update")).GetProperty("auto").GetBoolean());
        Assert.Equal(refused, Text(await app.PostJsonAsync("api/update/install"), "error"));
    }
}

[CollectionDefinition(nameof(Alone), DisableParallelization = true)]
public class Alone;

[Collection(nameof(Alone))]
public class TripwireTests
{
    [Fact]
    public async Task DecoyTouchedStopsTempProgramsAndRearms()
    {
        Assert.Equal(GuardTests.OwnTemp, Path.GetTempPath().TrimEnd('/'));   // kills stay within this run's Temp
        var root = Directory.CreateTempSubdirectory("cg-trip").FullName;
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string[] folders = ["DOCUMENTS", "DESKTOP", "PICTURES"];
        File.WriteAllLines(Path.Combine(root, "user-dirs.dirs"), folders.Select(f => $"XDG_{f}_DIR=\"{Directory.CreateDirectory(Path.Combine(root, f))}\""));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);   // the user's folders
        var decoys = folders.Select(f => Path.Combine(root, f, "~$chroma-guard-decoy.docx")).ToArray();
        File.Copy("/bin/sleep", Path.Combine(root, "encryptor"));
        using var fresh = Process.Start(Path.Combine(root, "encryptor"), "60");
        using var elsewhere = Process.Start("/bin/sleep", "60");
        var alerts = new AlertLog();
        using var wire = new RansomTripwire(alerts);
        try
        {
            wire.Arm();
            Assert.True(wire.Armed && decoys.All(File.Exists));
            File.Delete(decoys[1]);
            for (var i = 0; i < 50 && wire.Trips.Count == 0; i++) await Task.Delay(100);
            File.AppendAllText(decoys[0], "x");   // within the 5 s one trip covers
            Assert.Equal("Ransomware tripwire: a decoy file was deleted. Stopped: encryptor.", Assert.Single(alerts.Recent(10)).Message);
            Assert.True(fresh.WaitForExit(5000) && !elsewhere.HasExited);

            for (var i = 0; i < 80 && !decoys.All(File.Exists); i++) await Task.Delay(100);   // re-armed after 3 s
            await Task.Delay(300);
            Assert.True(wire.Armed && decoys.All(File.Exists) && wire.Trips.Count == 1);
            wire.Disarm();
            Assert.False(wire.Armed || decoys.Any(File.Exists));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            fresh.Kill(); elsewhere.Kill();
            Directory.Delete(root, true);
        }
    }
}
