using System.Collections.Concurrent;
using System.Diagnostics;

namespace WeldaDor.Monitoring;

/// <summary>
/// Is this one of ours?
/// <para>
/// The file name alone is spoofable: anyone can name a file <c>AlmeTra.exe</c>.
/// So a known file name must also carry our company name in its version info.
/// </para>
/// </summary>
public static class OurApp
{
    // Executables this product ships.
    private static readonly string[] Names = ["AlmeTra.exe", "ElriNia.exe", "MivaLia.exe", "RunBot.exe"];
    private static readonly ConcurrentDictionary<string, bool> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static bool Is(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        if (string.Equals(path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return true;   // us, definitely
        if (!Names.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)) return false;

        return Cache.GetOrAdd(path, p =>
        {
            try { return FileVersionInfo.GetVersionInfo(p).CompanyName == "Chroma Security"; }
            catch { return false; }   // can't read it: treat as unknown rather than trusting it
        });
    }
}
