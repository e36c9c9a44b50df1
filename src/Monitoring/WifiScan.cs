namespace WeldaDor.Monitoring;

/// <summary>
/// Wi-Fi networks in range, as Windows sees them (netsh wlan show networks mode=bssid), with
/// how crowded each channel is and which 2.4 GHz channel has the most room.
/// </summary>
public static class WifiScan
{
    public sealed class Network
    {
        public string Ssid { get; set; } = "";
        public string Bssid { get; set; } = "";
        public string? Auth { get; set; }
        public int Signal { get; set; }
        public int Channel { get; set; }
        public string Band { get; set; } = "";
    }

    public static async Task<object> RunAsync()
    {
        var (code, output) = await Cmd.RunAsync("netsh.exe", "wlan show networks mode=bssid");
        if (code != 0) return new { error = output.Trim() };
        var networks = Parse(output);
        var channels = networks.GroupBy(n => (n.Band, n.Channel)).OrderBy(g => g.Key)
            .Select(g => new { band = g.Key.Band, channel = g.Key.Channel, networks = g.Count() }).ToList();
        return new { networks = networks.OrderByDescending(n => n.Signal).ToList(), channels, advice = Advice(networks) };
    }

    // "Key : value" lines: an SSID block holds one BSSID block per access point.
    private static List<Network> Parse(string output)
    {
        var list = new List<Network>();
        string ssid = "";
        string? auth = null;
        foreach (var line in output.Split('\n'))
        {
            int i = line.IndexOf(':');
            if (i < 0) continue;
            string key = line[..i].Trim(), value = line[(i + 1)..].Trim();
            if (key.StartsWith("SSID ")) (ssid, auth) = (value.Length > 0 ? value : "(hidden)", null);
            else if (key == "Authentication") auth = value;
            else if (key.StartsWith("BSSID ")) list.Add(new Network { Ssid = ssid, Bssid = value, Auth = auth });
            else if (list.Count == 0) continue;
            else if (key == "Signal" && int.TryParse(value.TrimEnd('%'), out var signal)) list[^1].Signal = signal;
            else if (key == "Channel" && int.TryParse(value, out var channel)) list[^1].Channel = channel;
            else if (key == "Band") list[^1].Band = value;
        }
        foreach (var n in list.Where(n => n.Band.Length == 0)) n.Band = n.Channel <= 14 ? "2.4 GHz" : "5 GHz";
        return list;
    }

    private static string Advice(List<Network> networks)
    {
        if (networks.Count == 0) return "No Wi-Fi networks in range.";
        var on24Ghz = networks.Where(n => n.Band == "2.4 GHz").ToList();
        if (on24Ghz.Count == 0) return "Every network in range is on 5 or 6 GHz, where channels don't overlap. Crowding isn't a problem here.";
        // A 2.4 GHz channel overlaps four either side, so only 1, 6 and 11 stay clear of each other;
        // the stronger a neighbour's signal, the more it gets in the way.
        IEnumerable<Network> Overlapping(int c) => on24Ghz.Where(n => Math.Abs(n.Channel - c) < 5);
        int best = new[] { 1, 6, 11 }.MinBy(c => Overlapping(c).Sum(n => n.Signal));
        return $"On 2.4 GHz, channel {best} is the least crowded ({Overlapping(best).Count()} of {on24Ghz.Count} networks overlap it). "
            + $"If your router uses 2.4 GHz, set it to channel {best}; 5 GHz, where channels don't overlap, is better still for games.";
    }
}
