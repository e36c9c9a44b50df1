using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace WeldaDor.Monitoring;

/// <summary>
/// Reverse DNS for an address. One lookup per address, kept (a negative too), with
/// at most four lookups in flight at once.
/// </summary>
public sealed class HostResolver
{
    private readonly ConcurrentDictionary<IPAddress, string> _cache = new();
    private readonly SemaphoreSlim _gate = new(4);

    // Null until it's known; a miss is remembered too, not asked again every second.
    public string Get(IPAddress address)
    {
        if (_cache.TryGetValue(address, out string hit))
        {
            return hit;
        }

        // Only the caller whose add succeeds starts a lookup, because the null reserves the slot;
        // racing callers just get null.
        if (_cache.TryAdd(address, null))
        {
            _ = ResolveAsync(address);
        }

        return null;
    }

    private async Task ResolveAsync(IPAddress address)
    {
        await _gate.WaitAsync();
        try
        {
            Task<IPHostEntry> lookup = Dns.GetHostEntryAsync(address);

            // A lookup that takes longer than three seconds is treated as no name.
            Task finished = await Task.WhenAny(lookup, Task.Delay(3000));
            // A timeout, a failure or a name equal to the address text leaves the null in place,
            // so the address is never asked again.
            if (finished == lookup && lookup.IsCompletedSuccessfully &&
                lookup.Result.HostName != address.ToString())
            {
                _cache[address] = lookup.Result.HostName;
            }
        }
        catch (SocketException)
        {
            // NXDOMAIN, no PTR record, resolver down — all the same answer: no name.
        }
        finally
        {
            _gate.Release();
        }
    }
}
