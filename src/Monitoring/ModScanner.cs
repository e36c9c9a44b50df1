/*
 * Checks a single file, or every file under a folder, for signs of a mod that steals logins or
 * runs hidden code. Scan builds the file list and sends each .jar or .zip to Archive; every other
 * file goes to ThreatHunter.InspectFile, with Scanner.Inspect used when that returns null. It then
 * logs the counts and returns an anonymous object holding scanned and hits. Archive reads archive
 * entries as text, collects the markers from Inside that it finds, and turns their combination
 * into one Hit or null.
 */
using System.IO.Compression;

namespace WeldaDor.Monitoring;

/// Scans downloaded game mods for the patterns used by Minecraft/Roblox mod stealers.
/// A mod is just a zip of code and data files - a stealer's strings are readable in it.
public static class ModScanner
{
    /// <summary>
    /// Markers are matched case-insensitively. Archive sorts them into send-out channels (webhooks,
    /// telegram), saved credential stores, and ways to run or load code.
    /// </summary>
    static readonly string[] Inside = {
        "discord.com/api/webhooks", "discordapp.com/api/webhooks", "Local Storage", "leveldb", "api.telegram.org",
        "accessToken", "Login Data", "encrypted_key", "Runtime.getRuntime().exec", "powershell", "cmd.exe /c",
        "ProcessBuilder", "URLClassLoader", "Base64.getDecoder",
    };

    /// target can be a single file or a folder; returns one entry per item with what it found.
    public static object Scan(string target)
    {
        // Strips whitespace and surrounding quotes, so a path pasted in quotes still resolves.
        target = target.Trim().Trim('"');
        var files = new List<string>();
        // A path that names a file is checked before folders. A folder walk goes at most 6 levels
        // deep, skips unreadable entries and stops after 20000 files.
        if (File.Exists(target)) files.Add(target);
        else if (Directory.Exists(target)) files.AddRange(Directory.EnumerateFiles(target, "*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 6, IgnoreInaccessible = true }).Take(20000));
        else return new { error = "That file or folder doesn't exist." };

        var hits = new List<Scanner.Hit>();
        // Counts every file attempted, including ones that later throw and are swallowed by the
        // catch.
        int scanned = 0;
        foreach (var f in files) {
            scanned++;
            try {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                // Archives are judged only by Archive, and the continue keeps them out of the
                // generic inspectors.
                if (ext is ".jar" or ".zip") { var h = Archive(f); if (h is not null) hits.Add(h); continue; }
                var one = ThreatHunter.InspectFile(f) ?? Scanner.Inspect(f, false);
                if (one is not null) hits.Add(one);
            } catch { }
        }
        Report.LogEvent("modscan", target, scanned, hits.Count);
        return new { scanned, hits };
    }

    /// <summary>
    /// Returns null when the marker combination meets neither rule below. A bad zip throws, and
    /// Scan's catch drops that file.
    /// </summary>
    static Scanner.Hit? Archive(string path)
    {
        using var z = ZipFile.OpenRead(path);
        var reasons = new List<string>();
        foreach (var e in z.Entries.Take(5000)) {
            // Skips empty entries and entries over 8 MiB (8,388,608 bytes), which also caps the
            // MemoryStream below.
            if (e.Length > 8_388_608 || e.Length == 0) continue;
            var name = e.FullName.ToLowerInvariant();
            if (name.EndsWith(".exe") || name.EndsWith(".dll") || name.EndsWith(".bat") || name.EndsWith(".ps1") || name.EndsWith(".vbs")) reasons.Add("contains a Windows program (" + e.Name + ")");
            // .exe and .dll are in both lists, so a bundled Windows binary gets the "contains"
            // reason and is also searched for markers.
            if (name.EndsWith(".class") || name.EndsWith(".js") || name.EndsWith(".py") || name.EndsWith(".json") || name.EndsWith(".txt") || name.EndsWith(".exe") || name.EndsWith(".dll")) {
                using var s = e.Open(); using var ms = new MemoryStream();
                // Latin1 maps each byte to exactly one char, so ASCII markers inside binary .class
                // or .dll data still match.
                s.CopyTo(ms); var text = System.Text.Encoding.Latin1.GetString(ms.ToArray());
                foreach (var m in Inside) if (text.Contains(m, StringComparison.OrdinalIgnoreCase)) reasons.Add(m);
            }
        }
        // Markers repeated across entries count once, so Take(4) shows four different reasons.
        reasons = reasons.Distinct().ToList();
        // Needs both a send-out channel and a credential store. For example, a jar holding a
        // webhooks URL and "leveldb" returns "bad".
        bool steal = reasons.Any(r => r.Contains("webhooks") || r.Contains("telegram")) && reasons.Any(r => r is "Local Storage" or "leveldb" or "accessToken" or "Login Data" or "encrypted_key");
        bool exec = reasons.Any(r => r.Contains("exec") || r == "ProcessBuilder" || r.Contains("powershell") || r.Contains("cmd.exe") || r.StartsWith("contains a Windows program"));
        if (steal) return new Scanner.Hit(Scanner.Id(path), "bad", "Mod steals accounts", path, $"\"{Path.GetFileName(path)}\" reads your saved logins/tokens and sends them out ({string.Join(", ", reasons.Take(4))}). Delete it.", "Stealer");
        // Code execution alone is not enough. "powershell" by itself returns null, but
        // "powershell" plus "Base64.getDecoder" returns "warn".
        if (exec && reasons.Any(r => r.Contains("webhooks") || r.Contains("URLClassLoader") || r.Contains("Base64")))
            return new Scanner.Hit(Scanner.Id(path), "warn", "Mod downloads or runs hidden code", path, $"\"{Path.GetFileName(path)}\" can run Windows commands or load code from the internet ({string.Join(", ", reasons.Take(4))}). Real mods rarely need that.", "Loader");
        return null;
    }
}
