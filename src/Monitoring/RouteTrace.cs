/*
 * Traces the route to a host by sending echo requests with TTLs from 1 to 30 and recording which
 * router answers each one. Each answering hop is pinged directly three times to average its delay
 * and is given a reverse-DNS name. Each hop's delay is compared with the previous measured hop to
 * find where latency jumps. The summary points at the largest jump over 20 ms.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace WeldaDor.Monitoring;

// "Where is my lag actually starting?" — a hand-rolled traceroute.
// Hops that don't answer show as no reply.
public static class RouteTrace
{
    public sealed record Hop(int N, string? Ip, string? Name, double? Ms, double? Added, string? Note);

    public static async Task<object> RunAsync(string target)
    {
        target = target.Trim();
        if (target.Length == 0) return new { error = "Enter an address or website." };

        IPAddress? ip;
        if (!IPAddress.TryParse(target, out ip))
        {
            try
            {
                var resolved = await Dns.GetHostAddressesAsync(target);
                // Only an IPv4 address is kept; a name that resolves only to IPv6 reaches the
                // error below.
                ip = resolved.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }
            catch { return new { error = "Couldn't find \"" + target + "\"." }; }
        }
        if (ip == null) return new { error = "Couldn't find \"" + target + "\"." };

        var hops = new List<Hop>();
        // Holds the delay of the last hop that had a measurement, so silent hops are skipped when
        // computing the added delay.
        double? prev = null;
        using var ping = new Ping();
        for (int ttl = 1; ttl <= 30; ttl++)
        {
            IPAddress? hop = null; bool reached = false;
            try
            {
                var r = await ping.SendPingAsync(ip, 1500, new byte[32], new PingOptions(ttl, true));
                // A TTL-expired reply names the intermediate router, and a success means the
                // target itself answered, which ends the loop.
                if (r.Status == IPStatus.Success || r.Status == IPStatus.TtlExpired) { hop = r.Address; reached = r.Status == IPStatus.Success; }
            }
            catch { }
            if (hop == null) { hops.Add(new Hop(ttl, null, null, null, null, "No reply (this hop hides itself)")); continue; }

            var times = new List<double>();
            // The hop is pinged directly because the TTL probe's own timing is not used; a hop
            // that answers TTL probes but not direct pings gets no delay.
            for (int i = 0; i < 3; i++)
            {
                try { var r = await ping.SendPingAsync(hop, 1200); if (r.Status == IPStatus.Success) times.Add(r.RoundtripTime); } catch { }
            }
            double? ms = times.Count > 0 ? times.Average() : null;
            string? name = null;
            try
            {
                using var cts = new CancellationTokenSource(800);
                // Reverse lookups are cut off after 800 ms so a slow name server doesn't stall the
                // trace.
                name = (await Dns.GetHostEntryAsync(hop.ToString(), cts.Token)).HostName;
            }
            catch { }

            // Example: hop 3 averaging 14 ms, hop 4 unmeasured, and hop 5 averaging 40 ms gives
            // hop 5 an added 26.0 ms.
            double? added = (ms != null && prev != null) ? Math.Round(ms.Value - prev.Value, 1) : null;
            string scope = IpUtil.Scope(hop);
            hops.Add(new Hop(ttl, hop.ToString(), name, ms != null ? Math.Round(ms.Value, 1) : null, added,
                ttl == 1 ? "Your router" : scope != "Internet" ? "Your network / ISP edge" : null));
            if (ms != null) prev = ms;
            if (reached) break;
        }

        // Hops with no added value are filtered out because a null comparison is false.
        var biggest = hops.Where(h => h.Added > 20).OrderByDescending(h => h.Added).FirstOrDefault();
        string summary = biggest == null
            ? "No single hop adds much delay. The route looks healthy."
            : biggest.N == 2
                ? "The big jump is right after your router: your ISP's first hop. That's usually your connection or ISP, not the game."
                : $"Hop {biggest.N} adds about {biggest.Added} ms. Delay that starts there and carries on to the end is where your lag comes from; a spike that disappears at later hops is harmless.";
        return new { target, ip = ip.ToString(), hops, summary };
    }
}
