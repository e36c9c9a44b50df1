using System.Collections.Concurrent;

namespace WeldaDor.Monitoring;

/// <summary>
/// Is this one of ours?
/// <para>
/// The file name alone is spoofable: anyone can name a file <c>AlmeTra.exe</c>.
/// So is the company name in its version info: a known file name must also carry a valid signature in our name.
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

        // Keyed on the file's write time too, so a file swapped in later is checked anew.
        return Cache.GetOrAdd(path + "|" + File.GetLastWriteTimeUtc(path).Ticks, _ =>
        {
            try { return Signature.Check(path) is (SignatureStatus.Signed, "Chroma Security"); }
            catch { return false; }   // can't read it: treat as unknown rather than trusting it
        });
    }
}
