/*
 * Keeps an activity log as a JSON list in the user's local application data, capped at the newest
 * 2000 entries, and builds summary objects from it. Every write goes through Add, which reads the
 * whole file, appends, trims and rewrites it under one shared lock. Reads use a lenient Load that
 * treats an unreadable file as empty. Recent, Isp and Weekly filter entries by Kind and by a time
 * window in Unix milliseconds, and Weekly also folds in game sessions from GameHistory.
 */
using System.Text.Json;

namespace WeldaDor.Monitoring;

// Friendly reporting. Chroma Guard keeps a small on-device log of what
// it does (scans, removals, blocks, quarantines, game sessions, network checks)
// and turns it into plain-English summaries the user can read or export.
public static class Report
{
    static readonly string File_ = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChromaGuard", "activity.json");
    /// <summary>
    /// Serializes every read-modify-write of the file, but only among threads of this process.
    /// </summary>
    static readonly object Gate = new();
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Trimming keeps list order, so the oldest appended entries go first: 2001 entries lose the
    /// first one.
    /// </summary>
    const int Max = 2000;

    /// <summary>
    /// The meaning of A, B and C depends on Kind: for "scan" they are files, threats and warnings,
    /// and for "speed" they are download, upload and ping.
    /// </summary>
    public sealed record Entry(long At, string Kind, string Detail, double? A = null, double? B = null, double? C = null);

    /// <summary>
    /// A missing file or a JSON null gives an empty list. When strict is true, read and parse
    /// errors are thrown instead of being hidden.
    /// </summary>
    static List<Entry> Load(bool strict = false)
    {
        try { return File.Exists(File_) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(File_), Json) ?? new() : new(); }
        catch when (!strict) { return new(); }
    }

    static void Add(Entry e)
    {
        lock (Gate)
        {
            List<Entry> all;
            try { all = Load(strict: true); } catch { return; }   // a history that can't be read now is kept, not overwritten
            all.Add(e);
            // Keeps the last Max entries, for example 2005 entries become 2000 after dropping
            // indexes 0 to 4.
            if (all.Count > Max) all.RemoveRange(0, all.Count - Max);
            // A failed write is swallowed, so that entry is lost without any error reaching the
            // caller.
            try { Directory.CreateDirectory(Path.GetDirectoryName(File_)!); File.WriteAllText(File_, JsonSerializer.Serialize(all, Json)); }
            catch { }
        }
    }

    /// <summary>
    /// Timestamps are UTC milliseconds, which is the unit the day windows below subtract.
    /// </summary>
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void LogScan(string mode, int files, int threats, int warnings) => Add(new Entry(Now(), "scan", mode, files, threats, warnings));
    public static void LogEvent(string kind, string detail, double? a = null, double? b = null, double? c = null) => Add(new Entry(Now(), kind, detail, a, b, c));

    /// <summary>
    /// Results come newest first, and max caps how many are returned.
    /// </summary>
    public static List<Entry> Recent(string kind, int max) { lock (Gate) return Load().Where(e => e.Kind == kind).OrderByDescending(e => e.At).Take(max).ToList(); }

    // Your ISP report card: the download and upload speeds Chroma Guard measured
    // over ~30 days, next to what you pay for, so you
    // know whether your connection is delivering and have evidence if it's not.
    public static object Isp(double planDown, double planUp)
    {
        // Thirty days is 2,592,000,000 ms back from now.
        var since = Now() - 30L * 24 * 60 * 60 * 1000;
        List<Entry> all; lock (Gate) all = Load().Where(e => e.Kind == "speed" && e.At >= since).OrderBy(e => e.At).ToList();
        if (all.Count == 0) return new { samples = 0 };
        var dl = all.Select(t => t.A ?? 0).ToList();
        var ul = all.Select(t => t.B ?? 0).ToList();
        // Counts the samples under 80% of the plan: with a plan of 100, any download under 80
        // counts.
        var below = planDown > 0 ? dl.Count(d => d < planDown * 0.8) : 0;
        // With a plan of 100, an average of 85 falls in the 70 to under 90 band, giving the middle
        // message.
        var verdict = planDown <= 0 ? "Enter the speed you pay for to see how your ISP measures up."
            : dl.Average() >= planDown * 0.9 ? "You're getting the speed you pay for."
            : dl.Average() >= planDown * 0.7 ? "You're getting a bit less than you pay for. Worth testing over a cable to rule out Wi-Fi."
            : "You're getting much less than you pay for. Test over a cable; if it's still slow, send this report to your ISP.";
        // A missing speed or ping counts as 0 in every average, minimum and maximum. devicePercent
        // stays null when no plan speed was given.
        return new
        {
            samples = all.Count,
            planDown, planUp,
            download = Math.Round(dl.Average(), 1), downloadLow = Math.Round(dl.Min(), 1), downloadHigh = Math.Round(dl.Max(), 1),
            upload = Math.Round(ul.Average(), 1),
            ping = Math.Round(all.Average(t => t.C ?? 0)),
            devicePercent = planDown > 0 ? (double?)Math.Round(dl.Average() / planDown * 100) : null,
            below,
            verdict,
            recent = all.Select(t => new { at = t.At, d = t.A, u = t.B, p = t.C })
        };
    }

    // A human summary of the last 7 days for the Report page / export.
    public static object Weekly()
    {
        var since = Now() - 7L * 24 * 60 * 60 * 1000;
        List<Entry> all; lock (Gate) all = Load().Where(e => e.At >= since).ToList();
        var scans = all.Where(e => e.Kind == "scan").ToList();
        var speeds = all.Where(e => e.Kind == "speed").ToList();
        // Session start times are compared against local time, while the log entries use UTC
        // milliseconds.
        var sessions = GameHistory.Load().Where(g => g.Started >= DateTime.Now.AddDays(-7)).ToList();

        // Averages only the values that are present and returns null when there are none.
        double? Avg(IEnumerable<double?> v) { var l = v.Where(p => p.HasValue).Select(q => q.Value).ToList(); return l.Count > 0 ? Math.Round(l.Average(), 1) : null; }

        // Each section is built from counts of entries of one Kind within the window. For gaming,
        // the game-specific figure is used when present, otherwise the internet one. worstPeak is
        // null when no session has a peak.
        return new
        {
            since,
            until = Now(),
            scans = new
            {
                count = scans.Count,
                filesChecked = (long)scans.Sum(s => s.A ?? 0),
                threatsFixed = (int)scans.Sum(s => s.B ?? 0),
                warnings = (int)scans.Sum(s => s.C ?? 0)
            },
            removals = all.Count(e => e.Kind == "quarantine"),
            malicious = all.Count(e => e.Kind == "watch"),
            network = new { samples = speeds.Count, download = Avg(speeds.Select(s => s.A)), upload = Avg(speeds.Select(s => s.B)), ping = Avg(speeds.Select(s => s.C)) },
            gaming = new
            {
                sessions = sessions.Count,
                hours = Math.Round(sessions.Sum(g => g.DurationSec) / 3600.0, 1),
                internetAvg = Avg(sessions.Select(g => g.GameAvg ?? g.InternetAvg)),
                worstPeak = sessions.Select(g => g.GamePeak ?? g.InternetPeak).Where(v => v.HasValue).DefaultIfEmpty(null).Max(),
                lagMarks = sessions.Sum(g => g.LagMarks),
                topGames = sessions.GroupBy(g => g.Game).Select(g => new { game = g.Key, count = g.Count(), hours = Math.Round(g.Sum(x => x.DurationSec) / 3600.0, 1) }).OrderByDescending(g => g.hours).Take(5)
            },
            optimizations = all.Count(e => e.Kind == "gamemode"),
            blocked = all.Count(e => e.Kind == "breach")
        };
    }
}
