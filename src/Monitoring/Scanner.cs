using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WeldaDor.Monitoring;

/// <summary>
/// On-demand malware scan. Nothing runs unless the person asks, and nothing is removed
/// unless they approve it. Quarantine moves a file into a protected folder and lets it
/// be restored — it is NOT a delete, because a scanner that destroys things on a false
/// positive is worse than no scanner at all.
/// </summary>
public sealed class Scanner
{
    public sealed record Hit(string Id, string Severity, string Title, string Path, string Why, string Category);

    public event Action? Changed;

    /// <summary>The app wires this to the notification bar. Static, so any caller — the UI
    /// or the background schedule — uses the same path.</summary>
    public static event Action<string, string>? Toast;
    public static void Notify(string title, string text) => Toast?.Invoke(title, text);

    private readonly object _gate = new();
    /// <summary>
    /// These state strings are compared as literals elsewhere, so renaming one means changing every
    /// comparison too.
    /// </summary>
    public string State { get; private set; } = "idle"; // idle | running | done | error
    public string Mode { get; private set; } = "quick";
    public string? Stage { get; private set; }
    public int FilesChecked { get; private set; }
    public long? Started { get; private set; }
    public long? Finished { get; private set; }
    public List<Hit> Hits { get; private set; } = [];
    public List<SecurityChecks.Check> Checks { get; private set; } = [];

    /// <summary>
    /// The lower-case member names are the keys the view is serialized with. Quarantine entries
    /// come from disk, not from this instance.
    /// </summary>
    public object View() => new { state = State, mode = Mode, stage = Stage, filesChecked = FilesChecked,
        started = Started, finished = Finished, hits = Hits, checks = Checks, quarantine = QuarantineList() };

    public string? Start(string mode)
    {
        lock (_gate)
        {
            if (State == "running") return "A scan is already running.";
            // The running check and the reset share one lock, so two Start calls arriving together
            // cannot both launch a scan.
            State = "running"; Mode = mode; Stage = "Starting…"; FilesChecked = 0; Started = Now(); Finished = null; Hits = []; Checks = [];
        }
        Changed?.Invoke();
        // Start returns at once. Null means the scan began, and a string is a message for the
        // person.
        _ = Task.Run(() => RunAsync(mode == "deep"));
        return null;
    }

    private async Task RunAsync(bool deep)
    {
        var hits = new List<Hit>();
        try
        {
            Step("Checking system settings…");
            Checks = await SecurityChecks.RunAllAsync();

            Step("Checking running programs…");
            hits.AddRange(RunningPrograms());

            Step("Checking what starts with Windows…");
            foreach (var dir in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            }) hits.AddRange(Sweep(dir, depth: 1, startup: true));

            var roots = new List<(string Path, int Depth, string Label)>
            {
                (Path.Combine(Home, "Downloads"), 3, "Downloads"),
            };
            // The quick scan deliberately stays small so it finishes in seconds — it is the "are
            // we currently infected" check. The deep scan widens to everywhere a program can hide
            // and sign itself in.
            if (deep)
            {
                roots.Add((Path.Combine(Home, "Desktop"), 3, "Desktop"));
                roots.Add((Path.Combine(Home, "Documents"), 2, "Documents"));
                roots.Add((Path.GetTempPath(), 3, "Temp"));
                roots.Add((Roaming, 3, "AppData"));
                roots.Add((Path.Combine(Local, "Temp"), 2, "Temp"));
                roots.Add((Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 2, "ProgramData"));
                roots.Add((@"C:\Users\Public", 3, "Public folder"));
            }

            foreach (var (path, depth, label) in roots)
            {
                Step($"Scanning {label}…");
                hits.AddRange(Sweep(path, depth, startup: false));
            }

            // Discord is checked separately from the wide sweep, because it is the most common
            // thing for malware to quietly edit — and this one check is fast.
            Step("Checking Discord hasn't been tampered with…");
            var discord = ThreatHunter.DiscordIntegrity().ToList();
            // The proper hunt reads a lot, so it belongs to the deep scan — a
            // quick scan should still come and go in moments.
            if (deep)
            {
                // The callback treats n as Hunt's own running total and adds it to what the sweeps
                // counted. Without the captured base, the counter would drop back to Hunt's count
                // alone.
                var before = FilesChecked;
                discord.AddRange(ThreatHunter.Hunt(Step,
                    n => { FilesChecked = before + n; Changed?.Invoke(); }));
            }
            // Putting these hits first matters for the grouping below: OrderBy is stable, so when
            // two hits for one path tie on severity, the earliest one in the list survives. The
            // final sort keeps first-seen order within each severity.
            hits.InsertRange(0, discord);

            // One path can come up more than once (e.g. a file in both Downloads and the root) — keep the worst, once.
            Hits = hits
                .GroupBy(h => h.Path, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(h => Rank(h.Severity)).First())
                .OrderBy(h => Rank(h.Severity)).ToList();
            State = "done"; Stage = null;
        }
        catch (Exception ex)
        {
            State = "error";
            Stage = "The scan stopped: " + ex.Message;
            // On failure the partial hits are kept as gathered, without being de-duplicated or
            // sorted.
            Hits = hits;
        }
        Finished = Now();
        Changed?.Invoke();

        // Everything until now depended on someone opening the app. This is the
        // part a user never does on their own — a record that shows whether
        // coverage exists, rather than taking it on trust.
        Report.LogScan(deep ? "deep" : "quick", FilesChecked,
            Hits.Count(h => h.Severity == "bad"), Hits.Count(h => h.Severity == "warn"));

        // Say it. A scan that finished quietly behind the app is the same as
        // one that never ran, as far as reassurance goes.
        var bad = Hits.Count(h => h.Severity == "bad")
            + Checks.Count(c => c.Severity == "bad");
        // These totals include the system settings checks as well as file hits, so they can differ
        // from the counts logged just above.
        var warn = Hits.Count(h => h.Severity == "warn")
            + Checks.Count(c => c.Severity == "warn");
        Toast?.Invoke(
            bad > 0 ? $"Chroma Guard found {bad} threat{(bad == 1 ? "" : "s")}"
                    : warn > 0 ? "Chroma Guard scan finished" : "Your PC looks clean",
            bad > 0
                ? "Open Chroma Guard → Protection to review and quarantine them."
                : warn > 0
                    ? $"{warn} thing{(warn == 1 ? "" : "s")} worth a look. {FilesChecked:N0} files checked."
                    : $"No threats found. {FilesChecked:N0} files checked.");
    }

    private void Step(string text)
    {
        Stage = text; Changed?.Invoke();
    }

    /// <summary>
    /// Walks a folder *without* following it underneath the quarantine folder we made
    /// ourselves, and without ever letting a bad file take the whole scan down.
    /// </summary>
    private IEnumerable<Hit> Sweep(string root, int depth, bool startup)
    {
        if (!Directory.Exists(root)) yield break;
        IEnumerable<string> files;
        try
        {
            // The enumeration is lazy, so this try only covers setting it up; folders that can't
            // be read later are skipped by IgnoreInaccessible. AttributesToSkip is cleared because
            // the default skips hidden and system files, and the hidden flag is one of the signals
            // Inspect relies on. Depth counts folder levels below root.
            files = Directory.EnumerateFiles(root, "*", new EnumerationOptions
            {
                RecurseSubdirectories = depth > 0,
                MaxRecursionDepth = depth,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None,
            });
        }
        catch { yield break; }

        var sinceUpdate = 0;
        foreach (var file in files)
        {
            // Files already moved into quarantine are neither counted nor reported again.
            if (file.StartsWith(QuarantineDir, StringComparison.OrdinalIgnoreCase)) continue;
            FilesChecked++; sinceUpdate++;
            // Raising Changed every 400 files keeps the UI current without an event per file. A
            // 1,000-file folder raises two events mid-sweep.
            if (sinceUpdate >= 400) { sinceUpdate = 0; Changed?.Invoke(); }
            Hit? hit = null;
            // A file that throws is still counted in FilesChecked but gives no hit.
            try { hit = Inspect(file, startup); } catch { /* one unreadable file is not a scan failure */ }
            if (hit is not null) yield return hit;
        }
    }

    internal static Hit? Inspect(string path, bool startup)
    {
        var name = Path.GetFileName(path);
        var lower = name.ToLowerInvariant();
        var ext = Path.GetExtension(lower);

        if (startup)
        {
            // Startup is where Windows puts programs that are meant to run when you sign in — so
            // junk files belong here and it is not worth listing them.
            if (lower == "desktop.ini" || ext is ".lnk") return null;
        }

        var isExe = Programs.Contains(ext);
        var isScript = Scripts.Contains(ext);
        if (!isExe && !isScript) return null;

        // ---- Disguise: a real program pretending to be a document. Near-zero false positives.
        var stem = Path.GetFileNameWithoutExtension(lower).TrimEnd();
        // Matches names like "invoice.pdf.exe", whose stem "invoice.pdf" ends in a document
        // extension. TrimEnd also catches padded names like "invoice.pdf   .exe". U+202E is the
        // right-to-left override, which makes the displayed name read backwards. This check runs
        // before any signature check, so even a signed program is flagged when it is named this
        // way.
        if (DocLike.Any(d => stem.EndsWith(d)) || name.Contains('\u202E'))
            return new Hit(Id(path), "bad", "Program disguised as a document", path,
                $"\"{name}\" looks like a file but is actually a program. A classic malware trick.", "Disguise");

        // ---- A script sitting in Startup will run every time the computer starts.
        if (startup && isScript)
            return new Hit(Id(path), "bad", "Script runs at sign-in", path,
                $"A script in your Startup folder runs automatically every time you sign in.", "Persistence");

        var info = new FileInfo(path);
        var hidden = info.Attributes.HasFlag(FileAttributes.Hidden)
            || info.Attributes.HasFlag(FileAttributes.System);
        // CreationTime is local time, so it is compared with DateTime.Now rather than UtcNow.
        var recent = DateTime.Now - info.CreationTime < TimeSpan.FromDays(7);
        var intemp = InTemp(path);

        // ---- A script dropped in Temp. (Not in Startup — that case is already handled above.)
        if (isScript)
        {
            // Only worth a warning when it arrived, *now, inside Temp itself* — an
            // application that ships its own script (Discord's gateway module, for
            // one, dumped straight in `%TEMP%`) is using Temp exactly as intended
            // every time it launches.
            if (!intemp || !recent || !Path.GetDirectoryName(path)!.TrimEnd('\\')
                .Equals(Path.GetTempPath().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return null;
            return new Hit(Id(path), "warn", "New script in Temp", path,
                "A script was dropped into your Temp folder this week. Installers do this, but so does malware.", "Location");
        }

        // ---- A program.
        var (status, _) = Signature.Check(path);
        // Signed programs never reach the location rules below.
        if (status == SignatureStatus.Signed) return null;

        if (status == SignatureStatus.Invalid && (hidden || intemp))
            return new Hit(Id(path), "bad", "Program with a forged signature", path,
                "Its signature doesn't check out and it's sitting somewhere malware likes. It may have been tampered with.", "Tampering");

        if (status == SignatureStatus.Invalid) return null; // broken signature, but nowhere suspicious

        // An unsigned hidden program is flagged whatever its age. Every rule after the age check
        // applies only to files created in the last 7 days.
        if (hidden) return new Hit(Id(path), "bad", "Hidden program", path,
            "An unsigned program marked as hidden. Normal software doesn't hide itself.", "Hiding");

        if (!recent) return null;

        if (intemp) return new Hit(Id(path), "bad", "New unsigned program in Temp", path,
            "An unsigned program appeared in your Temp folder this week. That's where malware droppers unpack themselves.", "Location");

        if (InRisky(path))
            return new Hit(Id(path), "warn", "New unsigned program in a hiding spot", path,
                $"Unsigned and added to {Where(path)} this week. Fine if you just installed something, otherwise worth a look.", "Location");

        // An internet download, unsigned and new. Not proof of anything — most
        // legitimate downloads aren't signed either — but a download-borne
        // infection is *how most malware arrives*, so a quick scan that never
        // looked at Downloads wasn't really watching the front door.
        if (File.Exists(path + ":Zone.Identifier"))
            return new Hit(Id(path), "warn", "New unsigned download", path,
                "Downloaded this week and not signed by any publisher. Only run it if you trust where it came from.", "Download");

        // Reached by recent, unsigned programs outside Temp and the risky folders that carry no
        // download mark.
        return null;
    }

    private static bool InTemp(string path)
    {
        var p = path.ToLowerInvariant();
        return p.StartsWith(Path.GetTempPath().ToLowerInvariant())
            || p.Contains(@"\appdata\local\temp\")
            || p.Contains(@"\windows\temp\");
    }

    /// <summary>What is running *right now* — the most direct answer to "is this already in place".</summary>
    private IEnumerable<Hit> RunningPrograms()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var sysNames = new[] { "svchost", "lsass", "csrss", "winlogon", "services", "smss", "wininit", "explorer", "dwm", "spoolsv", "taskhostw", "rundll32" };

        foreach (var p in Process.GetProcesses())
        {
            // The name is read before the finally disposes the process.
            string? exe = null; var name = p.ProcessName;
            try { exe = p.MainModule?.FileName; } catch { }
            finally { p.Dispose(); }
            // The same executable running as several processes is reported once. Processes whose
            // module path can't be read, such as protected system ones, are skipped entirely.
            if (exe is null || !seen.Add(exe)) continue;

            // The classic trick: a Windows name running from anywhere else.
            if (sysNames.Contains(name, StringComparer.OrdinalIgnoreCase) &&
                !exe.StartsWith(windows, StringComparison.OrdinalIgnoreCase))
            {
                yield return new Hit(Id(exe), "bad", "Impostor Windows process", exe,
                    $"\"{name}.exe\" is a Windows name, but the real one never runs from {Path.GetDirectoryName(exe)}.", "Disguise");
                continue;
            }

            if (InRisky(exe) && Signature.Check(exe).Status != SignatureStatus.Signed)
                yield return new Hit(Id(exe), "warn", "Unsigned program running from a hiding spot", exe,
                    $"Running right now from {Where(exe)} with no publisher signature.", "Running");
        }
    }

    // ------------------------------------------------------------------ quarantine

    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string QuarantineDir = Path.Combine(Local, "ChromaGuard", "Quarantine");
    private static readonly string[] Programs = [".exe", ".scr", ".pif"];
    private static readonly string[] Scripts = [".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta"];
    private static readonly string[] DocLike = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".txt", ".jpg", ".jpeg", ".png", ".gif", ".mp3", ".mp4", ".zip", ".rar"];

    private sealed record QItem(string Id, string Name, string Original, string Stored, long At);
    private static string IndexPath => Path.Combine(QuarantineDir, "index.json");

    private static List<QItem> LoadIndex()
    {
        try
        {
            // A missing index simply means nothing is quarantined yet.
            return !File.Exists(IndexPath)
                ? []
                : JsonSerializer.Deserialize<List<QItem>>(File.ReadAllText(IndexPath)) ?? [];
        }
        catch { return []; } // a corrupt index is the same, to the person, as an empty one — not a crash
    }

    private static void SaveIndex(List<QItem> list)
    {
        Directory.CreateDirectory(QuarantineDir);
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(list));
    }

    /// <summary>
    /// The index is read from disk on every call and listed newest first.
    /// </summary>
    public static List<object> QuarantineList() =>
        LoadIndex().OrderByDescending(q => q.At)
            .Select(q => (object)new { id = q.Id, name = q.Name, originalPath = q.Original, at = q.At }).ToList();

    /// <summary>
    /// Moved, not deleted — a false positive is reversible in one click.
    /// </summary>
    public string? Quarantine(string path)
    {
        if (!File.Exists(path)) return "That file isn't there any more.";
        try
        {
            // Windows won't let a file move while something is still using it —
            // which is exactly the state a real infection is in. End whatever is
            // running it first, then move on it. Without this the fix is worse
            // than useless: a detector that flags a live program and then shrugs.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (string.Equals(p.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
                    {
                        // This kills the whole process tree and waits up to three seconds. If the
                        // file is still locked after that, File.Move throws an IOException, which
                        // is returned as a message.
                        p.Kill(true); p.WaitForExit(3000);
                    }
                }
                catch { /* not ours, or gone already — fine */ }
                finally { p.Dispose(); }
            }

            Directory.CreateDirectory(QuarantineDir);
            // The stored name comes from a fresh GUID rather than the original name, so two
            // quarantined files with the same name never collide.
            var id = Guid.NewGuid().ToString("N")[..12];
            var stored = Path.Combine(QuarantineDir, id + ".quarantined");
            File.Move(path, stored);
            // A quarantined item must not be runnable from where it sits, which is
            // the whole point of putting it there.
            File.SetAttributes(stored, FileAttributes.ReadOnly);
            var list = LoadIndex();
            list.Add(new QItem(id, Path.GetFileName(path), path, stored, Now()));
            SaveIndex(list);
            Report.LogEvent("quarantine", Path.GetFileName(path));

            Hits = Hits.Where(h => !string.Equals(h.Path, path, StringComparison.OrdinalIgnoreCase)).ToList();
            Changed?.Invoke();
            return null;
        }
        catch (UnauthorizedAccessException) { return "Windows wouldn't let us move it. Run Chroma Guard as administrator and try again."; }
        catch (IOException ex) { return "Couldn't move it: " + ex.Message; }
    }

    public string? Restore(string id)
    {
        var list = LoadIndex();
        var q = list.FirstOrDefault(x => x.Id == id);
        if (q is null) return "That item isn't in quarantine.";
        try
        {
            // Restore never overwrites a file that has since reappeared at the original path.
            if (File.Exists(q.Original)) return "A file with that name is already back in its folder.";
            File.SetAttributes(q.Stored, FileAttributes.Normal); // undo the lock quarantine put on it, or the move fails
            Directory.CreateDirectory(Path.GetDirectoryName(q.Original)!);
            File.Move(q.Stored, q.Original);
            list.Remove(q); SaveIndex(list);
            Changed?.Invoke();
            return null;
        }
        catch (Exception ex) { return "Couldn't restore it: " + ex.Message; }
    }

    public string? DeleteForever(string id)
    {
        var list = LoadIndex();
        var q = list.FirstOrDefault(x => x.Id == id);
        if (q is null) return "That item isn't in quarantine.";
        try { File.SetAttributes(q.Stored, FileAttributes.Normal); File.Delete(q.Stored); }
        catch (Exception ex) { if (File.Exists(q.Stored)) return "Couldn't delete it: " + ex.Message; }
        list.Remove(q); SaveIndex(list);
        Changed?.Invoke();
        return null;
    }

    // ------------------------------------------------------------------ helpers

    internal static bool InRisky(string path)
    {
        var p = path.ToLowerInvariant();
        // This covers every location InTemp does, plus Roaming, ProgramData and the Public folder.
        return p.Contains(@"\appdata\local\temp\") || p.StartsWith(Path.GetTempPath().ToLowerInvariant())
            || p.Contains(@"\appdata\roaming\") || p.Contains(@"\programdata\") || p.Contains(@"\users\public\")
            || p.Contains(@"\windows\temp\");
    }

    private static string Where(string path)
    {
        var p = path.ToLowerInvariant();
        // Order matters: "\temp\" is tested first, so AppData\Local\Temp reads as "a Temp folder".
        // Paths matching nothing fall back to "a system folder".
        return p.Contains(@"\temp\") ? "a Temp folder" : p.Contains(@"\appdata\roaming\") ? "AppData"
            : p.Contains(@"\programdata\") ? "ProgramData" : p.Contains(@"\public\") ? "the Public folder" : "a system folder";
    }

    /// <summary>
    /// Any severity other than "bad" or "warn" sorts last.
    /// </summary>
    private static int Rank(string sev) => sev switch { "bad" => 0, "warn" => 1, _ => 2 };

    /// <summary>
    /// The path is lower-cased first, so one file reached with different casing gets the same Id.
    /// Only the first 12 hex characters (48 bits) of the hash are kept.
    /// </summary>
    internal static string Id(string path) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())))[..12];

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
