using System.ComponentModel;
using System.Diagnostics;

namespace WeldaDor.Monitoring;

/// <summary>Runs one of Windows' own command-line tools (powercfg, netsh) and hands back what it said.</summary>
internal static class Cmd
{
    /// <summary>Exit code and everything printed; -1 when the tool couldn't be started at all.</summary>
    public static async Task<(int Code, string Output)> RunAsync(string file, string arguments)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, arguments)
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            var err = p.StandardError.ReadToEndAsync();
            var output = await p.StandardOutput.ReadToEndAsync() + await err;
            await p.WaitForExitAsync();
            return (p.ExitCode, output);
        }
        catch (Win32Exception e) { return (-1, $"{file} couldn't be started: {e.Message}"); }
    }
}
