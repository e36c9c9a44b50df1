/*
 * Plays short console tones on the thread pool so callers never block. Beep and Mark each keep
 * their own last-played tick, allowing one Beep per two seconds and one Mark per 400 ms. Errors
 * from platforms that can't beep are ignored.
 */
using System.IO;

namespace WeldaDor.Monitoring;

/// Tiny audible alert (throttled).
public static class Sound
{
    static long _lastBeep, _lastMark;
    public static void Beep(int frequency = 1200, int ms = 70)
    {
        long now = Environment.TickCount64;
        // For example, a beep at tick 10000 suppresses any call made before tick 12000.
        if (now - Interlocked.Read(ref _lastBeep) < 2000) return;
        Interlocked.Exchange(ref _lastBeep, now);
        Play(frequency, ms);
    }

    /// Distinctive two-note pulse, throttled separately from Beep.
    public static void Mark()
    {
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastMark) < 400) return;
        Interlocked.Exchange(ref _lastMark, now);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { Console.Beep(1320, 90); Console.Beep(1760, 110); }
            catch (Exception ex) when (ex is IOException or PlatformNotSupportedException or InvalidOperationException) { }
        });
    }

    static void Play(int frequency, int ms)
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { Console.Beep(frequency, ms); }
            catch (Exception ex) when (ex is IOException or PlatformNotSupportedException or InvalidOperationException) { }
        });
    }
}
