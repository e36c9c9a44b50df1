using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WeldaDor.Monitoring;

/// <summary>
/// Second opinion on what the main scanner signed off as clean.
///
/// DISCORD INTEGRITY
///   The genuine discord_desktop_core/index.js is a single require of core.asar.
///   Anything else there is reported, and flagged as a token stealer when it talks
///   to a webhook or reaches for the token over http.
///
/// STEALER AND RAT FAMILIES
///   Files in the usual hiding spots are matched against the string tables known
///   stealer and RAT builds carry, and independently against the things stealers
///   do: reading the Discord token store, reading browser login data, posting to
///   a webhook, hooking the keyboard, watching the foreground window, injecting
///   code and grabbing the screen.
///
/// PROGRAMS THAT PHONE HOME
///   Unsigned programs running from a risky location that hold an established
///   connection on a port other than 53, 80 or 443.
/// </summary>
public static class ThreatHunter
{
    private static readonly string Local   = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string Home    = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static readonly string[] Binaries = [".exe", ".scr", ".pif", ".dll", ".com"];
    private static readonly string[] ScriptExts = [".py", ".pyw", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".bat", ".cmd", ".hta", ".wsf"];
    // The paths in a Run command that end in one of those: the program (quoted or not), then each quoted or plain argument.
    private static readonly string AnyExt = "(?:" + string.Join("|", Binaries.Concat(ScriptExts).Select(Regex.Escape)) + ")";
    /// <summary>
    /// Example: "C:\Apps\x.exe" --run "D:\t\a.ps1" gives both paths; an argument without an
    /// extension gives nothing.
    /// </summary>
    private static readonly Regex RunPath = new($@"^\s*""?(?<p>[^""]+?{AnyExt})(?=[""\s,]|$)|""(?<p>[^""]+?{AnyExt})""|(?<=\s)(?<p>[^""\s]+?{AnyExt})(?=[\s,]|$)", RegexOptions.IgnoreCase);

    // What a Discord webhook URL looks like.
    private static readonly string[] Webhook =
        ["discord.com/api/webhooks", "discordapp.com/api/webhooks",
         "ptb.discord.com/api/webhooks", "canary.discord.com/api/webhooks"];

    // Signature strings the stealer/RAT family build tools compile in.
    private static readonly string[] RatFamilies =
    [
        // RATs
        "AsyncRAT", "DcRat", "DCRat", "QuasarRAT", "Quasar.Client", "njRAT",
        "NanoCore", "Remcos", "VenomRAT", "XWorm", "DarkComet", "WarzoneRAT",
        "LimeRAT", "PlasmaRAT", "SpyNote", "Pandora hVNC",
        // Stealers
        "RedLine Stealer", "LummaC2", "Lumma Stealer", "Vidar Stealer",
        "Raccoon Stealer", "BlankGrabber", "Blank Grabber", "Luna Grabber",
        "LunaGrabber", "Empyrean", "Creal Stealer", "PySilon", "Hazard Token Grabber",
        "W4SP", "Wasp Stealer",
    ];

    // One alternation over all of them, anchored so "DcRat" can't match inside
    // an unrelated word.
    private static readonly Regex FamilyPattern = new(
        @"(?<![A-Za-z0-9])(" + string.Join("|", RatFamilies.Select(Regex.Escape)) + @")(?![A-Za-z0-9])",
        RegexOptions.Compiled);
    private static readonly string[] TokenStore = ["Local Storage\\leveldb", "Local Storage/leveldb", @"dQw4w9WgXcQ"];
    private static readonly string[] BrowserLoot = ["Login Data", "encrypted_key", "Local State", "Cookies", "Web Data"];
    private static readonly string[] BinaryKeyHook = ["SetWindowsHookExA", "SetWindowsHookExW"];
    private static readonly string[] BinaryKeyPoll = ["GetAsyncKeyState", "GetRawInputData"];
    private static readonly string[] ScriptKeyHooks = ["pynput", "keyboard.on_press", "keyboard.hook(", "GetAsyncKeyState", "SetWindowsHookEx"];
    private static readonly string[] WindowSpy = ["GetForegroundWindow", "GetWindowTextA", "GetWindowTextW", "GetWindowText"];
    private static readonly string[] Exfil = ["InternetOpenA", "InternetOpenW", "HttpSendRequest", "WSAStartup", "smtp.", "SmtpClient", "api.telegram.org", "/api/webhooks", "requests.post", "Invoke-WebRequest", "System.Net.Sockets", "socket.connect"];
    private static readonly string[] RemoteControl = ["CreateRemoteThread", "WriteProcessMemory", "VirtualAllocEx", "NtUnmapViewOfSection"];
    private static readonly string[] ScreenGrab = ["BitBlt", "CopyFromScreen", "capCreateCaptureWindow", "PrintWindow", "ImageGrab.grab"];

    /// <summary>
    /// 40L &lt;&lt; 20 is 41,943,040 bytes (40 MiB); ReadText loads the whole file, so this caps
    /// memory per file.
    /// </summary>
    const long MaxBytes = 40L << 20;

    public static IEnumerable<Scanner.Hit> DiscordIntegrity()
    {
        foreach (var name in new[] { "Discord", "DiscordCanary", "DiscordPTB", "DiscordDevelopment" })
        {
            var root = Path.Combine(Local, name);
            if (!Directory.Exists(root)) continue;

            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(root, "index.js", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 5, IgnoreInaccessible = true }); }
            catch { continue; }

            foreach (var f in files.Where(f => f.Contains("discord_desktop_core", StringComparison.OrdinalIgnoreCase)))
            {
                string text;
                // C# allows no yield return inside a try that has a catch, so reading is wrapped
                // on its own and the hit is yielded outside it.
                try { text = File.ReadAllText(f); } catch { continue; }

                // The genuine one is module.exports=require('./core.asar').
                var norm = text.Trim().Replace(" ", "").Replace("\"", "'");
                // Spaces are dropped and double quotes become single, so require("./core.asar")
                // with spacing still matches; line breaks inside the text do not.
                if (norm is "module.exports=require('./core.asar');" or "module.exports=require('./core.asar')") continue;

                // Only one of "token", "webContents" or "executeJavaScript" is needed, together
                // with "http" anywhere in the file.
                var stealer = Has(text, Webhook) || (Has(text, ["token", "webContents", "executeJavaScript"]) && text.Contains("http", StringComparison.OrdinalIgnoreCase));
                yield return new Scanner.Hit(Scanner.Id(f), "bad",
                    stealer ? "Discord token stealer injected into Discord" : "Discord has been modified",
                    f,
                    stealer
                        ? "Something rewrote Discord's startup file to send your login token to someone else every time Discord opens. Quarantine this file, reinstall Discord, then change your Discord password (that logs out every stolen session)."
                        : "Discord's startup file isn't the original. Client mods like BetterDiscord do this, but so do token stealers. If you didn't install a mod, quarantine it and reinstall Discord.",
                    "Token stealer");
            }
        }
    }

    // ── Full-disk malware hunt ─────────────────────────────────────────────
    public static List<Scanner.Hit> Hunt(Action<string> step, Action<int> filesChecked)
    {
        var hits = new List<Scanner.Hit>();
        // Run-key and Startup-folder paths are collected once here and passed in, so InspectFile
        // doesn't rebuild them for every file.
        var startup = StartupPaths();

        step("Hunting for token stealers, keyloggers and RATs…");
        var roots = new (string Path, int Depth)[]
        {
            (Roaming, 3),
            (Path.Combine(Local, "Temp"), 3),
            (Path.GetTempPath(), 3),
            (Path.Combine(Home, "Downloads"), 2),
            (Path.Combine(Home, "Desktop"), 2),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 2),
            (@"C:\Users\Public", 3),
            (Environment.GetFolderPath(Environment.SpecialFolder.Startup), 1),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), 1),
            (Path.Combine(Local, "Microsoft", "Windows"), 1),
        };

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int n = 0;
        foreach (var (root, depth) in roots)
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> files;
            // AttributesToSkip None overrides the default of skipping hidden and system files, so
            // files hidden that way are still read.
            try { files = Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = depth > 0, MaxRecursionDepth = depth, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }); }
            catch { continue; }

            foreach (var path in files)
            {
                // The roots overlap (Local\Temp is usually the temp path, and the Startup folder
                // sits under Roaming), so each file is inspected once; the comparison ignores
                // case.
                if (!seen.Add(path)) continue;
                // Progress is reported every 300 files, and the final count is sent after the
                // loop.
                if (++n % 300 == 0) filesChecked(n);

                Scanner.Hit? h = null;
                try { h = InspectFile(path, startup); } catch { continue; }
                if (h is not null) hits.Add(h);
            }
        }
        filesChecked(n);

        step("Checking for programs secretly connected to the internet…");
        hits.AddRange(PhoningHome(startup));
        return hits;
    }

    /// <summary>Returns a hit if the file carries any of the toolkits we look for. Two independent ways
    /// in: a string table (family), or behaviour (what stealers, keyloggers and RATs do).</summary>
    public static Scanner.Hit? InspectFile(string path, HashSet<string>? startup = null)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var binary = Binaries.Contains(ext);
        var script = ScriptExts.Contains(ext);
        if (!binary && !script) return null;

        var info = new FileInfo(path);
        if (info.Length < 64 || info.Length > MaxBytes) return null;
        // Our own files carry every string we look for.
        if (path.Contains("\\ChromaGuard\\", StringComparison.OrdinalIgnoreCase)) return null;
        // Runtime extraction folders, node_modules, bundles and Electron app folders are skipped.
        if (path.Contains("\\Temp\\.net\\",     StringComparison.OrdinalIgnoreCase)
         || path.Contains("\\node_modules\\",   StringComparison.OrdinalIgnoreCase)
         || path.Contains("\\bundles\\",        StringComparison.OrdinalIgnoreCase)
         || path.Contains("\\resources\\app",   StringComparison.OrdinalIgnoreCase)) return null;
        // Uninstallers embed the installer's script, which is full of Run keys and sockets.
        if (Path.GetFileName(path).StartsWith("unins", StringComparison.OrdinalIgnoreCase) && binary) return null;
        // Large js files are skipped; binaries get the behavioural check in full.
        if ((ext is ".js" or ".jse") && info.Length > 512 * 1024) return null;
        // Signed and chain-valid binaries are left alone.
        if (binary && Signature.Check(path).Status == SignatureStatus.Signed) return null;

        var text = ReadText(path, binary);
        // Being launched at logon raises several of the verdicts below from "warn" to "bad".
        var atStartup = (startup ?? StartupPaths()).Contains(path);
        var file = Path.GetFileName(path);

        // ── 1. It says who it is. ──
        var sig = FamilyPattern.Match(text);
        var family = sig.Success ? sig.Value : null;
        // A family fingerprint wins outright, before any behaviour check runs.
        if (family is not null)
            return new Scanner.Hit(Scanner.Id(path), "bad", "Known malware: " + family, path,
                $"\"{file}\" contains the fingerprint of {family}, a well-known remote-access trojan or info stealer. Quarantine it, then change your important passwords from another device.",
                Category(family));

        // ── 2. It does it. ──
        var webhook = Has(text, Webhook);
        var tokenChase = Has(text, TokenStore) && text.Contains("discord", StringComparison.OrdinalIgnoreCase);
        // Counts how many of the five names appear, not how often; three distinct ones are needed.
        var browserLoot = Count(text, BrowserLoot) >= 3;

        // The token check comes before the password-stealer check, so a file that does both is
        // reported as a token stealer.
        if (tokenChase || (webhook && browserLoot))
        {
            var what = webhook ? "and sends it to a Discord webhook" : "where your token is kept";
            return new Scanner.Hit(Scanner.Id(path), "bad", "Discord token stealer", path,
                $"\"{file}\" reads Discord's saved login {what}. Quarantine it and change your Discord password straight away.",
                "Token stealer");
        }
        if (browserLoot && Has(text, Exfil))
            return new Scanner.Hit(Scanner.Id(path), atStartup ? "bad" : "warn", "Password stealer", path,
                $"\"{file}\" reads your browser's saved passwords and cookies and can send them over the internet. Not something normal software does.",
                "Stealer");

        // A DLL that got past the stealer checks above is only reported for a webhook, never as a
        // keylogger or RAT.
        if (ext == ".dll")
        {
            // A DLL is only reported for a webhook.
            if (!webhook) return null;
            return new Scanner.Hit(Scanner.Id(path), "warn", "Sends data to a Discord webhook", path,
                $"\"{file}\" posts data to a Discord webhook. Bots do this harmlessly, but so do stealers. Only keep it if you know what it is.",
                "Token stealer");
        }

        // A binary needs both a hook API and a polling API; a script needs any one hook name.
        var hooks = script ? Has(text, ScriptKeyHooks) : (Has(text, BinaryKeyHook) && Has(text, BinaryKeyPoll));
        var window = Has(text, WindowSpy);
        var net = Has(text, Exfil) || webhook;

        // Binaries also need a window-title API to count as a keylogger; scripts don't.
        if (hooks && net && (window || script))
            return new Scanner.Hit(Scanner.Id(path), atStartup ? "bad" : "warn", "Possible keylogger", path,
                $"\"{file}\" records keystrokes{(window ? ", tracks which window you're typing in," : "")} and can send data over the internet{(atStartup ? ", and it starts with Windows" : "")}. Unless it's a macro or overlay tool you installed, quarantine it.",
                "Keylogger");

        var rat = Has(text, RemoteControl) && Has(text, ScreenGrab) && net;
        if (rat)
            return new Scanner.Hit(Scanner.Id(path), atStartup ? "bad" : "warn", "Possible remote-access trojan", path,
                $"\"{file}\" can inject code into other programs, capture your screen and talk to the internet{(atStartup ? ", and it starts with Windows" : "")}. That's the toolkit of a RAT.",
                "RAT");

        // ── 3. One strong tell on its own is enough to show. ──
        if (webhook)
            return new Scanner.Hit(Scanner.Id(path), "warn", "Sends data to a Discord webhook", path,
                $"\"{file}\" posts data to a Discord webhook. Bots do this harmlessly, but so do stealers. Only keep it if you know what it is.",
                "Token stealer");

        return null;
    }

    /// <summary>Unsigned programs running from a risky location that hold an established connection
    /// on a port other than 53, 80 or 443.</summary>
    private static IEnumerable<Scanner.Hit> PhoningHome(HashSet<string> startup)
    {
        // Connections are grouped by PID first inside the try, so the yields below sit outside it.
        var owners = new Dictionary<int, List<string>>();
        try
        {
            var psi = new ProcessStartInfo("netstat.exe", "-ano -p tcp") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            using var p = Process.Start(psi)!;
            foreach (var line in p.StandardOutput.ReadToEnd().Split('\n'))
            {
                var c = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // netstat -ano lines split into protocol, local, remote, state and PID; headers
                // and other states drop out here.
                if (c.Length < 5 || c[0] != "TCP" || c[3] != "ESTABLISHED") continue;
                var remote = c[2];
                if (remote.StartsWith("127.") || remote.StartsWith("[::1]") || remote.StartsWith("192.168.") || remote.StartsWith("10.")) continue;
                if (!int.TryParse(c[4], out var pid)) continue;

                // DNS and web traffic are ignored.
                var ri = remote.LastIndexOf(':');
                // The last colon splits the port, so bracketed IPv6 remotes parse too; an
                // unparsable port becomes 0 and is kept.
                var port = ri >= 0 && int.TryParse(remote[(ri + 1)..], out var rp) ? rp : 0;
                if (port is 53 or 80 or 443) continue;

                if (!owners.TryGetValue(pid, out var list)) owners[pid] = list = [];
                list.Add(remote);
            }
        }
        catch { yield break; }

        foreach (var (pid, remotes) in owners)
        {
            string? path = null;
            // MainModule can throw for processes this one can't open; those end up with a null
            // path and are skipped.
            try { using var proc = Process.GetProcessById(pid); path = proc.MainModule?.FileName; } catch { }
            if (path is null || !Scanner.InRisky(path)) continue;
            if (Signature.Check(path).Status == SignatureStatus.Signed) continue;

            var onStartup = startup.Contains(path);
            yield return new Scanner.Hit(Scanner.Id(path), onStartup ? "bad" : "warn", "Unsigned program connected to the internet", path,
                $"Running from a hiding spot with no publisher signature, and connected to {string.Join(", ", remotes.Distinct().Take(3))} on an unusual port{(onStartup ? ". It also starts with Windows" : "")}. That's how remote-access trojans stay in touch.",
                "RAT");
        }
    }

    private static HashSet<string> StartupPaths()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void FromKey(RegistryKey root, string sub)
        {
            try
            {
                using var k = root.OpenSubKey(sub);
                if (k is null) return;
                foreach (var name in k.GetValueNames())
                {
                    var cmd = Environment.ExpandEnvironmentVariables(k.GetValue(name)?.ToString() ?? "");
                    // Variables are expanded first so entries written with %AppData% compare equal
                    // to the full paths the hunt enumerates.
                    foreach (Match m in RunPath.Matches(cmd)) set.Add(m.Groups["p"].Value);
                }
            }
            catch { }
        }
        FromKey(Registry.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\Run");
        FromKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run");
        FromKey(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run");
        foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) })
            try { foreach (var f in Directory.GetFiles(dir)) set.Add(f); } catch { }
        return set;
    }

    private static string ReadText(string path, bool binary)
    {
        var raw = File.ReadAllBytes(path);
        var ansi = Encoding.Latin1.GetString(raw);
        if (!binary) return ansi;

        // PE files are full of UTF-16 API names. Latin1 over whole file misses those.
        var wide = new StringBuilder(raw.Length / 4);
        // Every other byte from an even offset: "A\0P\0I\0" becomes "API"; any pair that isn't
        // printable ASCII with a zero high byte becomes a space.
        for (int i = 0; i + 1 < raw.Length; i += 2)
        {
            var lo = raw[i]; var hi = raw[i + 1];
            wide.Append(hi == 0 && lo is >= (byte)' ' and < 127 ? (char)lo : ' ');
        }
        // Both views are searched as one string, so a needle can match in either.
        return ansi + '\n' + wide;
    }

    /// <summary>
    /// Case-insensitive substring tests; an empty needle would match everything.
    /// </summary>
    private static bool Has(string text, string[] any) => any.Any(s => text.Contains(s, StringComparison.OrdinalIgnoreCase));
    private static int Count(string text, string[] any) => any.Count(s => text.Contains(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Names containing "grab" or "steal" are stealers; everything else falls to "RAT".
    /// </summary>
    private static string Category(string family) => family.Contains("grab", StringComparison.OrdinalIgnoreCase) || family.Contains("steal", StringComparison.OrdinalIgnoreCase) || family is "RedLine" or "Raccoon" or "PySilon" or "LummaC2" or "Vidar" or "Empyrean" or "W4SP" ? "Stealer" : "RAT";
}
