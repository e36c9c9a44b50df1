using System.Collections.Concurrent;
using System.Threading.Channels;

namespace WeldaDor.Monitoring;

/// <summary>Fans snapshots out to every subscriber, handing new ones the latest snapshot first.</summary>
public sealed class Hub
{
    private readonly ConcurrentDictionary<int, Channel<string>> _subscribers = new();
    private int _nextId;
    private volatile string? _latest;

    public (int Id, ChannelReader<string> Reader) Subscribe()
    {
        var ch = Channel.CreateBounded<string>(new BoundedChannelOptions(4)
        { FullMode = BoundedChannelFullMode.DropOldest });
        var id = Interlocked.Increment(ref _nextId);
        _subscribers[id] = ch;
        var latest = _latest;   // read after registering: a publish in between reaches this channel either way
        if (latest != null) ch.Writer.TryWrite(latest);
        return (id, ch.Reader);
    }

    public void Unsubscribe(int id)
    {
        if (_subscribers.TryRemove(id, out var ch)) ch.Writer.TryComplete();
    }

    public void Publish(string json)
    {
        _latest = json;
        foreach (var ch in _subscribers.Values)
        {
            ch.Writer.TryWrite(json);
        }
    }
}
