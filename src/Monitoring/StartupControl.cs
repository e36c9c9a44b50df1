using System.Security;
using Microsoft.Win32;

namespace WeldaDor.Monitoring;

/// <summary>
/// Turns a Run-key startup entry on or off the way Task Manager's Startup tab does: the
/// Run value itself stays untouched, and Explorer's StartupApproved value beside it says
/// whether to launch it. So switching one back on later is always possible.
/// </summary>
public static class StartupControl
{
    internal sealed record Location(string Where, RegistryHive Hive, string Run, string Approved);

    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    internal static readonly Location[] Locations =
    [
        new("user", RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", Approved + "Run"),
        new("machine", RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", Approved + "Run"),
        new("machine32", RegistryHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", Approved + "Run32"),
    ];

    /// <summary>A StartupApproved value is 12 bytes: an odd first byte means off, then the FILETIME
    /// it was turned off. No value at all means on.</summary>
    internal static bool Enabled(object? approved) => approved is not byte[] { Length: > 0 } b || (b[0] & 1) == 0;

    /// <summary>Null when done, else what went wrong, in words.</summary>
    public static string? Set(string where, string name, bool enabled)
    {
        var at = Locations.FirstOrDefault(l => l.Where == where);
        if (at is null) return "That isn't a startup location.";
        try
        {
            using var root = RegistryKey.OpenBaseKey(at.Hive, RegistryView.Registry64);
            using (var run = root.OpenSubKey(at.Run))
                if (run?.GetValue(name) is null) return "That startup entry isn't there any more.";

            var value = new byte[12];
            value[0] = enabled ? (byte)2 : (byte)3;
            if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
            using var approved = root.CreateSubKey(at.Approved, writable: true);
            approved.SetValue(name, value, RegistryValueKind.Binary);
            return null;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException)
        {
            return "Windows wouldn't let us change it. Run Chroma Guard as administrator and try again.";
        }
        catch (Exception e) when (e is IOException or PlatformNotSupportedException)
        {
            return "Couldn't change it: " + e.Message;
        }
    }
}
