namespace WeldaDor.Monitoring;

/// <summary>
/// Cuts a program off from the internet with a Windows Firewall outbound rule. The rules carry
/// the program's path in their name, so the ones this app made can be listed and taken away.
/// </summary>
public static class AppBlocker
{
    private const string Prefix = "Chroma Guard block: ";

    public sealed record Blocked(string Name, string Path);

    public static List<Blocked> List() => ListAsync().GetAwaiter().GetResult();

    private static async Task<List<Blocked>> ListAsync()
    {
        var (_, output) = await Cmd.RunAsync("netsh.exe", "advfirewall firewall show rule name=all dir=out");
        return output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Rule Name:"))
            .Select(l => l["Rule Name:".Length..].Trim()).Where(n => n.StartsWith(Prefix)).Select(n => n[Prefix.Length..])
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(p => new Blocked(System.IO.Path.GetFileName(p), p)).ToList();
    }

    /// <summary>Null when done, else what went wrong, in words.</summary>
    public static async Task<string?> SetAsync(string path, bool block)
    {
        path = path.Trim().Trim('"');
        if (path.Length == 0) return "Choose a program first.";
        if (block && !File.Exists(path)) return "That program wasn't found.";
        if (block && (await ListAsync()).Any(b => b.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return null;
        var (code, output) = await Cmd.RunAsync("netsh.exe", block
            ? $"advfirewall firewall add rule name=\"{Prefix}{path}\" dir=out program=\"{path}\" action=block"
            : $"advfirewall firewall delete rule name=\"{Prefix}{path}\"");
        return code == 0 ? null : output.Trim();
    }
}
