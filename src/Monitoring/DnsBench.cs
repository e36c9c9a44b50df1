/*
 * Benchmarks DNS lookup speed by sending hand-built UDP queries straight to each resolver and
 * timing the reply. RunAsync gathers the machine's active IPv4 DNS servers, merges them with a
 * list of public resolvers (or an environment-supplied list), and queries every server
 * concurrently for each name in Names. It reports a median time and failure count per server, then
 * compares the fastest server with the machine's own to pick a recommendation. Query does one
 * lookup, and a timeout or exception counts as a failure rather than a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace WeldaDor.Monitoring;

// "Is my DNS slow?" — we hand-roll a one-shot UDP query for a set of common
// names against well-known public resolvers and your current ones, and take
// the median time per server.
public static class DnsBench
{
    /// <summary>
    /// Each server is queried for all ten names in turn, so a server can collect up to ten times or
    /// ten failures.
    /// </summary>
    private static readonly string[] Names = { "google.com", "discord.com", "youtube.com", "steampowered.com",
        "epicgames.com", "riotgames.com", "twitch.tv", "amazon.com", "microsoft.com", "roblox.com" };

    public static async Task<object> RunAsync()
    {
        // Takes only IPv4 DNS addresses of non-loopback adapters that are up, because Query opens
        // an IPv4 socket.
        var mineIps = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().DnsAddresses).Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.ToString()).Distinct().ToList();
        // When the variable is set, each comma-separated entry becomes its own server, using the
        // address as its display name.
        var publicDns = Environment.GetEnvironmentVariable("CHROMA_DNS_SERVERS")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ip => (Name: ip, Ips: new[] { ip })).ToArray() ?? new[]
        {
            (Name: "Cloudflare", Ips: new[] { "1.1.1.1", "1.0.0.1" }),
            (Name: "Google",     Ips: new[] { "8.8.8.8", "8.8.4.4" }),
            (Name: "Quad9",      Ips: new[] { "9.9.9.9", "149.112.112.112" }),
            (Name: "OpenDNS",    Ips: new[] { "208.67.222.222", "208.67.220.220" }),
            (Name: "AdGuard",    Ips: new[] { "94.140.14.14", "94.140.15.15" }),
        };
        var servers = publicDns.Select(p => (Name:
            p.Name + (p.Ips.Any(mineIps.Contains) ? " (your current DNS)" : ""),
            Ip: p.Ips.FirstOrDefault(mineIps.Contains) ?? p.Ips[0],
            Mine: p.Ips.Any(mineIps.Contains))).ToList();
        // Current servers not already covered by a provider are put at the front, labelled by
        // address prefix as router/ISP or generic.
        foreach (var ip in mineIps.Where(ip => !publicDns.Any(p => p.Ips.Contains(ip))))
            servers.Insert(0, ((ip.StartsWith("192.168.") || ip.StartsWith("10.") || ip.StartsWith("172.")
                ? "Your router / ISP DNS" : "Your current DNS"), ip, true));

        var results = (await Task.WhenAll(servers.Select(async s =>
        {
            // Names are queried one after another per server, so each timing is not competing with
            // the same server's other queries.
            var times = new List<double>(); var fails = 0;
            foreach (var name in Names)
            {
                double? t = await Query(s.Ip, name);
                if (t is double v) times.Add(v); else fails++;
            }
            // After sorting, index Count/2 is the median for odd counts and the upper middle for
            // even ones; with ten answers it is the sixth fastest.
            times.Sort();
            return new { name = s.Name, ip = s.Ip, ms = times.Count > 0 ? (double?)Math.Round(times[times.Count / 2], 1) : null,
                    fails, current = s.Mine };
        }))).OrderBy(r => r.ms ?? 9999).ThenBy(r => r.fails).ToList();

        // Results are sorted with unanswered servers last, so the first entry with a time is the
        // fastest.
        var best = results.FirstOrDefault(r => r.ms != null);
        var mine = results.Where(r => r.current).OrderBy(r => r.ms ?? 9999).FirstOrDefault();
        // Example: current 12.3 ms against best 9.0 ms differs by 3.3, so it gets "a touch
        // faster"; with no current server, the null comparisons are false and it falls to the
        // switch advice.
        string advice =
            best == null ? "No DNS server answered. Check your internet connection."
            : mine != null && (best.current || mine.ms - best.ms < 1)
                ? "Your current DNS is already as fast as any of them. Nothing to change."
            : mine?.ms - best.ms < 5
                ? $"{best.name} is a touch faster, but your current DNS is within a few ms. Not worth changing."
                : $"{best.name} ({best.ip}) answered fastest. Switching can make websites and game logins start a little quicker.";
        return new { results, advice, best = best?.name };
    }

    // Minimal UDP DNS A-query; returns elapsed ms or null on timeout or a mismatched reply.
    private static async Task<double?> Query(string server, string name)
    {
        try
        {
            // The random id is checked against the reply's first two bytes to reject stray
            // answers.
            var id = (ushort)Random.Shared.Next(ushort.MaxValue);
            var q = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 };
            // Each dot-separated label is written with a one-byte length prefix followed by its
            // ASCII bytes.
            foreach (var label in name.Split('.')) { q.Add((byte)label.Length); q.AddRange(Encoding.ASCII.GetBytes(label)); }
            q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Connect(IPAddress.Parse(server), 53);
            // Timing starts just before sending, so socket setup is not counted.
            var sw = Stopwatch.StartNew();
            await udp.SendAsync(q.ToArray());
            // After 2000 ms the receive is cancelled, the resulting exception is caught, and the
            // query counts as a failure.
            using var cts = new CancellationTokenSource(2000);
            var reply = await udp.ReceiveAsync(cts.Token);
            return reply.Buffer.Length > 2 && reply.Buffer[0] == (byte)(id >> 8) && reply.Buffer[1] == (byte)id
                ? sw.Elapsed.TotalMilliseconds : null;
        }
        catch { return null; }
    }
}
