using System.Diagnostics;
using System.Security;
using Microsoft.Win32;

namespace WeldaDor.Monitoring;

/// <summary>
/// The Protection tab's overview: how Windows is set up (SecurityChecks), what starts with it
/// (the Run keys), the last scan and the quarantine, in one verdict. Files are judged by the
/// scanner's own rules (Scanner.Inspect), so the overview and a scan never disagree.
/// </summary>
public sealed class Protection
{
    /// <summary>One Run-key entry, as Task Manager's Startup tab lists it.</summary>
    public sealed record StartupItem(string Where, string Name, string Command, string? Path, bool Enabled,
        string Severity, string Why, string? Publisher);

    public event Action? Changed;

    private readonly object _gate = new();
    private List<AuditFinding> _findings = [];
    private long? _checkedAt;
    private string _verdict = "unknown";

    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public async Task<object> StatusAsync()
    {
        var checks = await SecurityChecks.RunAllAsync();
        var startup = StartupItems();
        var findings = checks.Where(c => c.Severity is "bad" or "warn")
            .Select(c => new AuditFinding("setting", c.Severity, c.Title, null, c.Why, null))
            .Concat(startup.Where(s => s.Enabled && s.Severity != "ok")
                .Select(s => new AuditFinding("startup", s.Severity, s.Name, s.Path, s.Why, s.Publisher)))
            .OrderBy(f => f.Severity == "bad" ? 0 : 1).ToList();
        // Worst first; "unknown" when nothing is wrong but something couldn't be checked.
        var verdict = findings.Any(f => f.Severity == "bad") ? "bad"
            : findings.Count > 0 ? "warn"
            : checks.Any(c => c.Severity == "unknown") ? "unknown" : "ok";
        var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_gate) { _findings = findings; _verdict = verdict; _checkedAt = at; }
        Changed?.Invoke();

        var scan = Report.Recent("scan", 1).FirstOrDefault();
        return new
        {
            verdict, checkedAt = at, findings, checks,
            startup = new { total = startup.Count, enabled = startup.Count(s => s.Enabled) },
            lastScan = scan is null ? null : new { at = scan.At, mode = scan.Detail, files = scan.A, threats = scan.B, warnings = scan.C },
            quarantined = Scanner.QuarantineList().Count,
        };
    }

    /// <summary>What the last overview found, for the live stream.</summary>
    public object ScanView()
    {
        lock (_gate) return new { verdict = _verdict, checkedAt = _checkedAt, findings = _findings };
    }

    /// <summary>Every Run-key entry, on or off. Empty where there is no registry to read.</summary>
    public List<StartupItem> StartupItems()
    {
        var items = new List<StartupItem>();
        foreach (var at in StartupControl.Locations)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(at.Hive, RegistryView.Registry64);
                using var run = root.OpenSubKey(at.Run);
                if (run is null) continue;
                using var approved = root.OpenSubKey(at.Approved);
                foreach (var name in run.GetValueNames().Where(n => n.Length > 0))
                    items.Add(Item(at.Where, name, run.GetValue(name)?.ToString() ?? "",
                        StartupControl.Enabled(approved?.GetValue(name))));
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException) { }
        }
        return items;
    }

    private static StartupItem Item(string where, string name, string command, bool enabled)
    {
        var path = Target(command);
        Scanner.Hit? hit = null;
        (SignatureStatus Status, string? Publisher) sig = (SignatureStatus.Unknown, null);
        if (path is not null && File.Exists(path))
        {
            try { hit = Scanner.Inspect(path, startup: true); } catch { }
            try { sig = Signature.Check(path); } catch { }
        }
        var (severity, why) = hit is not null ? (hit.Severity, hit.Why)
            : path is not null && sig.Status is SignatureStatus.Unsigned or SignatureStatus.Invalid && Scanner.InRisky(path)
                ? ("warn", "Starts an unsigned program from a hiding spot every time you sign in.")
            : ("ok", sig.Publisher is { } who ? "Signed by " + who + "." : "");
        return new StartupItem(where, name, command, path, enabled, severity, why, sig.Publisher);
    }

    /// <summary>"C:\Program Files\App\app.exe" --min → the program's path.</summary>
    private static string? Target(string command)
    {
        var c = Environment.ExpandEnvironmentVariables(command).Trim();
        if (c.StartsWith('"'))
        {
            var end = c.IndexOf('"', 1);
            return end > 1 ? c[1..end] : null;
        }
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? c[..(exe + 4)] : c.Split(' ')[0] is { Length: > 0 } first ? first : null;
    }

    /// <summary>Running programs from outside Windows and Program Files that the scanner's rules
    /// flag, or that run unsigned from a hiding spot or straight from Downloads.</summary>
    public List<AuditFinding> SuspiciousProcesses()
    {
        var trusted = new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(d => d.Length > 0).ToArray();
        var downloads = Path.Combine(Home, "Downloads");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<AuditFinding>();
        foreach (var p in Process.GetProcesses())
        {
            string? exe = null;
            try { exe = p.MainModule?.FileName; } catch { }
            finally { p.Dispose(); }
            if (exe is null || !seen.Add(exe) || OurApp.Is(exe)
                || trusted.Any(d => exe.StartsWith(d, StringComparison.OrdinalIgnoreCase))) continue;
            try
            {
                var hit = Scanner.Inspect(exe, startup: false);
                if (hit is null && !Scanner.InRisky(exe) && !exe.StartsWith(downloads, StringComparison.OrdinalIgnoreCase)) continue;
                var (status, publisher) = Signature.Check(exe);
                if (hit is not null)
                    found.Add(new AuditFinding("process", hit.Severity, Path.GetFileName(exe), exe, hit.Why, publisher));
                else if (status != SignatureStatus.Signed)
                    found.Add(new AuditFinding("process", "warn", Path.GetFileName(exe), exe,
                        $"Running right now from {Path.GetDirectoryName(exe)} with no publisher signature.", publisher));
            }
            catch { /* gone, or unreadable: nothing to say about it */ }
        }
        return found.OrderBy(f => f.Severity == "bad" ? 0 : 1).ToList();
    }
}
