using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WeldaDor.Monitoring;

namespace ChromaGuard.Tests;

public class ProtectionTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("cg-prot").FullName;   // inside Temp, not Temp itself
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The app's data (quarantine, activity log) and the browsers' profiles live in the user's
    /// app-data folders, read once into statics: point them at temp folders before any test code runs,
    /// so no in-process test touches the real ones.</summary>
    [ModuleInitializer]
    internal static void TempAppData()
    {
        var root = Directory.CreateTempSubdirectory("cg-test-appdata").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder(root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder(root, "config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
    }

    static string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts)).FullName;
    static string Plant(string dir, string name, string text = "x") { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }
    static async Task<string?> Error(Task<HttpResponseMessage> post) =>
        JsonDocument.Parse(await (await post).Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString();

    [Fact]
    public async Task ProtectionTabAnswersItsCouldntCheckPathsAndGatedCallsTheGate()
    {
        await using var app = await AppHost.StartFreeAsync();
        Assert.Equal("unknown", (await app.JsonAsync("api/protection")).GetProperty("verdict").GetString());
        var checks = (await app.JsonAsync("api/protection/checks")).EnumerateArray().ToList();
        Assert.Equal(["firewall", "defender", "uac", "updates", "rdp", "smb1"], checks.Select(c => c.GetProperty("id").GetString()));
        Assert.All(checks, c =>
        {
            Assert.Equal("unknown", c.GetProperty("severity").GetString());
            Assert.StartsWith("Couldn't read", c.GetProperty("why").GetString());
        });

        Assert.Equal(0, (await app.JsonAsync("api/protection/startup")).GetArrayLength());
        Assert.StartsWith("Couldn't change it", await Error(app.PostAsync("api/protection/startup", new { where = "user", name = "Updater", enabled = false })));
        Assert.Equal("That isn't a startup location.", await Error(app.PostAsync("api/protection/startup", new { where = "elsewhere", name = "Updater", enabled = true })));

        foreach (var gated in new[] { "api/protection/browsers", "api/protection/processes" })
            Assert.Equal("This needs Chroma Guard Plus.", (await app.JsonAsync(gated)).GetProperty("error").GetString());
        Assert.False((await app.JsonAsync("api/protection/watch")).GetProperty("watching").GetBoolean());
        Assert.Equal("This needs Chroma Guard Plus.", await Error(app.PostAsync("api/protection/watch/true")));
    }

    [Fact]
    public async Task QuickScanFindsAPlantedDisguisedProgramThenQuarantineRestoreAndDeleteForever()
    {
        var bait = "";
        await using var app = await AppHost.StartFreeAsync(home => bait = Plant(Folder(home, "Downloads"), "invoice.pdf.exe", "MZ"));

        Assert.Equal("This needs Chroma Guard Plus.", await Error(app.PostAsync("api/scanner/start/deep")));
        Assert.Null(await Error(app.PostAsync("api/scanner/start/quick")));
        var view = await app.JsonAsync("api/scanner");
        for (var i = 0; i < 300 && view.GetProperty("state").GetString() == "running"; i++)
        { await Task.Delay(200); view = await app.JsonAsync("api/scanner"); }
        Assert.Equal("done", view.GetProperty("state").GetString());
        var hit = view.GetProperty("hits").EnumerateArray().Single(h => h.GetProperty("path").GetString() == bait);
        Assert.Equal("bad", hit.GetProperty("severity").GetString());
        Assert.Equal("Disguise", hit.GetProperty("category").GetString());

        async Task<string> Quarantine()
        {
            Assert.Null(await Error(app.PostAsync("api/scanner/quarantine", new { path = bait })));
            Assert.False(File.Exists(bait));
            var item = (await app.JsonAsync("api/scanner")).GetProperty("quarantine").EnumerateArray().Single();
            Assert.Equal(bait, item.GetProperty("originalPath").GetString());
            return item.GetProperty("id").GetString()!;
        }
        Assert.Null(await Error(app.PostAsync($"api/scanner/restore/{await Quarantine()}")));
        Assert.Equal("MZ", File.ReadAllText(bait));
        Assert.Null(await Error(app.PostAsync($"api/scanner/delete/{await Quarantine()}")));
        Assert.Equal(0, (await app.JsonAsync("api/scanner")).GetProperty("quarantine").GetArrayLength());
        Assert.False(File.Exists(bait));
        Assert.Empty(Directory.GetFiles(Path.Combine(app.Home, ".local", "share", "ChromaGuard", "Quarantine"), "*.quarantined"));
    }

    [Fact]
    public async Task FolderWatchAlertsOnANewRiskyFileInTempAndLogsIt()
    {
        var alerts = new AlertLog();
        using var watch = new FolderWatch(alerts);
        watch.Start();
        Assert.True(watch.Running);
        var name = $"holiday-{Guid.NewGuid():N}.jpg.scr";
        var bait = Plant(Path.GetTempPath(), name);
        try
        {
            for (var i = 0; i < 100 && !alerts.Recent(50).Any(a => a.Message.Contains(name)); i++) await Task.Delay(100);
            Assert.Equal("bad", Assert.Single(alerts.Recent(50), a => a.Message.Contains($"\"{name}\"")).Severity);
            Assert.Contains(Report.Recent("watch", 10), e => e.Detail == name);   // the weekly report's "malicious" count
            watch.Stop();
            Assert.False(watch.Running);
        }
        finally { File.Delete(bait); }
    }

    [Fact]
    public void InspectFlagsDisguisesStartupScriptsAndHiddenOrTempProgramsOnly()
    {
        Assert.Null(Scanner.Inspect(Plant(_dir, "invoice.pdf"), false));
        Assert.Equal("Disguise", Scanner.Inspect(Plant(_dir, "invoice.pdf  .exe"), false)?.Category);
        Assert.Equal("Disguise", Scanner.Inspect(Plant(_dir, "holiday\u202Egnp.scr"), false)?.Category);

        var script = Plant(_dir, "update.bat");
        Assert.Equal("Persistence", Scanner.Inspect(script, startup: true)?.Category);
        Assert.Null(Scanner.Inspect(script, startup: false));

        Assert.Equal("Hidden program", Scanner.Inspect(Plant(_dir, ".helper.exe"), false)?.Title);
        Assert.Equal("New unsigned program in Temp", Scanner.Inspect(Plant(_dir, "helper.exe"), false)?.Title);
    }

    [Fact]
    public void QuarantineIndexSurvivesConflictsUnknownIdsAndCorruption()
    {
        var scanner = new Scanner();
        var file = Plant(_dir, "tool.exe", "first");
        Assert.Equal("That file isn't there any more.", scanner.Quarantine(file + ".gone"));
        Assert.Null(scanner.Quarantine(file));
        var id = JsonSerializer.SerializeToElement(Scanner.QuarantineList().Single()).GetProperty("id").GetString()!;

        File.WriteAllText(file, "second");
        Assert.Equal("A file with that name is already back in its folder.", scanner.Restore(id));
        Assert.Equal("second", File.ReadAllText(file));
        File.Delete(file);
        Assert.Null(scanner.Restore(id));
        Assert.Equal("first", File.ReadAllText(file));
        Assert.Equal("That item isn't in quarantine.", scanner.Restore(id));
        Assert.Equal("That item isn't in quarantine.", scanner.DeleteForever(id));

        Assert.Null(scanner.Quarantine(file));
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChromaGuard", "Quarantine");
        File.WriteAllText(Path.Combine(dir, "index.json"), "{not json");
        Assert.Empty(Scanner.QuarantineList());
    }

    [Fact]
    public void BrowserCheckJudgesExtensionsByWhereTheyCameFromAndWhatTheyMayDo()
    {
        var exts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default", "Extensions");
        string Chrome(string id, string manifest) => Plant(Folder(exts, id, "1.0_0"), "manifest.json", manifest);
        const string store = "\"update_url\":\"https://clients2.google.com/service/update2/crx\"";
        var coupon = Chrome("coupon", """{"name":"__MSG_appName__","default_locale":"en","permissions":["cookies"],"host_permissions":["<all_urls>"]}""");
        Plant(Folder(Path.GetDirectoryName(coupon)!, "_locales", "en"), "messages.json", """{"APPNAME":{"message":"Coupon Helper"}}""");
        Chrome("blocker", "{\"name\":\"Blocker\"," + store + ",\"permissions\":[\"webRequest\",\"<all_urls>\"]}");
        Chrome("notes", "{\"name\":\"Notes\"," + store + ",\"permissions\":[\"storage\"],\"content_scripts\":[{\"matches\":[\"<all_urls>\"]}]}");
        Plant(Folder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles", "x.default"), "extensions.json", """
            {"addons":[
              {"id":"dark@x","type":"extension","location":"app-profile","signedState":2,"defaultLocale":{"name":"Dark"},"userPermissions":{"permissions":["storage"],"origins":[]}},
              {"id":"raw@x","type":"extension","location":"app-profile","signedState":0,"defaultLocale":{"name":"Raw"},"userPermissions":{"permissions":[],"origins":[]}},
              {"id":"shot@mozilla.org","type":"extension","location":"app-builtin"}]}
            """);

        var scan = JsonSerializer.SerializeToElement(BrowserCheck.Scan());
        var risky = scan.GetProperty("risky").EnumerateArray()
            .ToDictionary(f => f.GetProperty("Name").GetString()!, f => f.GetProperty("Severity").GetString());
        Assert.Equal(new Dictionary<string, string?> { ["Coupon Helper (Chrome)"] = "bad", ["Blocker (Chrome)"] = "warn", ["Raw (Firefox)"] = "warn" }, risky);
        var counts = scan.GetProperty("browsers").EnumerateArray().ToDictionary(b => b.GetProperty("browser").GetString()!, b => b.GetProperty("extensions").GetInt32());
        Assert.Equal((3, 2, 0), (counts["Chrome"], counts["Firefox"], counts["Edge"]));
    }

    [Fact]
    public void SuspiciousProcessesNameDisguisedAndUnsignedProgramsRunningFromHidingSpots()
    {
        var disguised = Path.Combine(_dir, "song.mp3.exe");
        var plain = Path.Combine(_dir, "helper");
        File.Copy("/bin/sleep", disguised, true);
        File.Copy("/bin/sleep", plain, true);
        using var a = Process.Start(disguised, "30");
        using var b = Process.Start(plain, "30");
        try
        {
            var found = new Protection().SuspiciousProcesses();
            Assert.Equal("bad", found.Single(f => f.Path == disguised).Severity);
            Assert.Equal("warn", found.Single(f => f.Path == plain).Severity);
        }
        finally { a.Kill(); b.Kill(); a.WaitForExit(); b.WaitForExit(); }
    }

    [Fact]
    public void OurAppTrustsNoProductFileNameThatOnlyForgesOurCompanyName()
    {
        var forged = Path.Combine(_dir, "AlmeTra.exe");
        var company = new CustomAttributeBuilder(typeof(AssemblyCompanyAttribute).GetConstructor([typeof(string)])!, ["Chroma Security"]);
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("AlmeTra"), typeof(object).Assembly, [company]);
        assembly.DefineDynamicModule("AlmeTra");
        assembly.Save(forged);
        Assert.Equal("Chroma Security", FileVersionInfo.GetVersionInfo(forged).CompanyName);
        Assert.False(OurApp.Is(forged));
    }
}
