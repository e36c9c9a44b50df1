using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using WeldaDor.Licensing;

namespace WeldaDor.Monitoring;

// Keeps Chroma Guard itself up to date. Every copy checks the site for a new
// build, verifies it against the published hash and installs it on its own.
public sealed class Updater : IDisposable
{
    static string Site => Environment.GetEnvironmentVariable("CHROMA_UPDATE_URL") ?? "https://updates.example";

    static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    static Updater() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("ChromaGuard-Updater/2");

    readonly Version _current;
    readonly System.Threading.Timer _timer;

    public Updater(string currentVersion)
    {
        _current = Version.TryParse(currentVersion, out var v) ? v : new Version(0, 0, 0);

        // Look shortly after start-up, then every ten minutes.
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10));
    }

    public event Action? Changed;

    public string? Latest { get; private set; }
    public string? Notes { get; private set; }
    public string? Sha256 { get; private set; }
    public bool Required { get; private set; }
    public string? Error { get; private set; }
    public bool Available => Latest is not null && Version.TryParse(Latest, out var v) && v != _current;

    // The display state, separate from "is there one", so a failed download can
    // be retried from the UI.
    public string State { get; private set; } = "idle";

    // Whether a new build can be installed right now. Injected so this doesn't
    // depend on the rest of the app.
    public Func<bool> Idle { get; set; } = () => true;

    // When "Keep Chroma Guard up to date" is switched off, an update is found
    // and shown, but only installed once the developer clicks Update.
    public Func<bool> AutoInstall { get; set; } = () => true;

    public Action Exit { get; set; } = () => { };

    // The state the UI should show: the version on offer, and where it is in
    // getting there.
    public object View() => new
    {
        current = _current.ToString(3),
        latest = Latest,
        available = Available,
        state = Available && State == "idle" ? "available" : State,
        error = Error,
        notes = Notes,
        required = Required,
    };

    // Looks for a new build, and installs it if it's something we can't refuse.
    public async Task CheckAsync()
    {
        try
        {
            var version = await Http.GetStringAsync($"{Site}/version.json");
            using var doc = JsonDocument.Parse(version);
            var root = doc.RootElement;

            Latest   = root.GetProperty("version").GetString();
            Sha256   = root.GetProperty("sha256").GetString();
            Notes    = root.TryGetProperty("notes", out var n) ? n.GetString() : null;
            Required = root.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.True;

            Integrity.CheckAgainst(Latest, Sha256, _current.ToString(3));

            if (!Available)
            {
                return;
            }

            Changed?.Invoke();

            // A build staged by StartUpdate.cmd starts up from elsewhere that
            // cmd has to swap into place, so it leaves the installing to the
            // copy that's still running rather than roaming the disk itself.
            var staged = (Environment.ProcessPath ?? "")
                .Contains(@"\ChromaWeb\staged\", StringComparison.OrdinalIgnoreCase);

            if ((Required || AutoInstall()) && !staged && State != "downloading" && Idle())
            {
                Scanner.Notify("Chroma Guard is updating", $"Installing version {Latest}. It'll restart by itself in a moment.");
                await InstallAsync(Exit);
            }
        }
        catch
        {
            // No network, or the site is down. Try again later.
        }
    }

    // The patch notes from the site, or nothing if they can't be fetched.
    public static async Task<string> PatchNotesAsync()
    {
        try
        {
            return await Http.GetStringAsync($"{Site}/patch-notes.md");
        }
        catch
        {
            return "";
        }
    }

    // Downloads the new build, checks it against the published hash and hands
    // over to a script that swaps it in. Returns an error message if that can't
    // be done, or null once the hand-over is underway.
    // `exit` closes Chroma Guard so the script can replace it.
    public async Task<string?> InstallAsync(Action exit)
    {
        if (!Available || Sha256 is null)
        {
            return "There's no update to install.";
        }

        var exe = Environment.ProcessPath;
        if (exe is null || !Path.GetFileName(exe).Equals("ChromaGuard.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Running straight from Visual Studio, or a build staged by
            // StartUpdate.cmd: there's nothing to update in place.
            return "Updates only work from the installed ChromaGuard.exe.";
        }

        State = "downloading";
        Error = null;
        Changed?.Invoke();

        var temp = Path.Combine(Path.GetTempPath(), $"ChromaGuard-{Latest}.exe");

        try
        {
            await using (var s = await Http.GetStreamAsync(Site + "/download"))
            await using (var f = File.Create(temp))
            {
                await s.CopyToAsync(f);
            }

            // Check it's the build the developer published before swapping it in.
            string hash;
            await using (var f = File.OpenRead(temp))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(f));
            }

            if (!hash.Equals(Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temp);
                return Fail("The download didn't match the official file, so it wasn't installed. Try again later.");
            }

            // Chroma Guard can't replace its own running file, so a small batch
            // script waits for it to close, moves the file over, and starts it
            // back up.
            var updater = Path.Combine(Path.GetTempPath(), "ChromaGuard-update.cmd");

            File.WriteAllText(updater,
                "@echo off\r\n" +
                $"for /l %%i in (1,1,30) do (tasklist /fi \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" >nul && timeout /t 1 /nobreak >nul)\r\n" +
                $"move /y \"{exe}\" \"{exe}.old\" >nul\r\n" +
                $"move /y \"{temp}\" \"{exe}\" >nul || move /y \"{exe}.old\" \"{exe}\" >nul\r\n" +
                $"start \"\" \"{exe}\"\r\n" +
                $"del \"{exe}.old\" >nul 2>&1\r\n" +
                "del \"%~f0\"\r\n");

            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{updater}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            });

            Report.LogEvent("update", Latest ?? "");
            exit();

            return null;
        }
        catch (Exception ex)
        {
            return Fail($"The update couldn't be downloaded: {ex.Message}");
        }
    }

    string Fail(string why)
    {
        State = "error";
        Error = why;
        Changed?.Invoke();
        return why;
    }

    public void Dispose() => _timer.Dispose();
}
