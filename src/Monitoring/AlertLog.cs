namespace WeldaDor.Monitoring;

/// <summary>
/// Recent alerts, keyed so the same finding isn't raised again while its cooldown lasts.
/// A cooldown of zero or less lets a key fire every time.
/// </summary>
public sealed class AlertLog
{
    private readonly object _lock = new();
    private readonly List<Alert> _items = [];
    private readonly Dictionary<string, DateTime> _lastRaised = [];
    private long _nextId;

    public event Action<Alert>? Raised;

    public bool Raise(string key, int cooldownSec, string severity, string category, string message)
    {
        Alert a;
        lock (_lock)
        {
            var now = DateTime.Now;
            if (cooldownSec > 0 && _lastRaised.TryGetValue(key, out var last)
                && (now - last).TotalSeconds < cooldownSec)
                return false;
            // Set only when an alert fires, so suppressed repeats don't extend the cooldown.
            _lastRaised[key] = now;
            a = new Alert(++_nextId, now, severity, category, message);
            _items.Add(a);
            // Keeps at most 500 alerts by dropping the oldest.
            if (_items.Count > 500) _items.RemoveAt(0);
        }
        // Handlers run after the lock is released, so a slow handler doesn't hold up other
        // callers.
        Raised?.Invoke(a);
        return true;
    }

    /// <summary>An alert that can never fire again — `key` must name the specific finding,
    /// not the category, or one device being blocked silences a different one forever.</summary>
    public bool RaiseOnce(string key, string severity, string category, string message)
        => Raise(key, int.MaxValue, severity, category, message);

    public List<Alert> Recent(int count)
    {
        // Newest first; a count above the stored number returns them all.
        lock (_lock) return _items.TakeLast(count).Reverse().ToList();
    }
}
