// Stand-in for System.Windows.Forms' Application, ApplicationContext and message loop (Windows Forms
// does not run on Linux; see README). A loop is a queue of posted calls run on its own thread.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public enum HighDpiMode { PerMonitorV2 = 3 }

/// <summary>One thread's message queue: BeginInvoke and timers post to it, Application.Run pumps it.</summary>
internal sealed class MessageLoop
{
    [ThreadStatic] private static MessageLoop? _current;
    private static readonly List<MessageLoop> Running = new();
    private readonly BlockingCollection<Action> _posted = new();
    private bool _quit;

    /// <summary>Forms shown on this loop's thread, closed by Application.Exit.</summary>
    internal readonly List<Form> Forms = new();
    /// <summary>The context Application.Run runs this loop for.</summary>
    internal ApplicationContext? Context;

    internal static MessageLoop ForCurrentThread() => _current ??= new MessageLoop();

    internal void Post(Action action) => _posted.Add(action);

    /// <summary>Ends Run after the calls already posted.</summary>
    internal void Quit() => Post(() => _quit = true);

    internal void Run()
    {
        lock (Running) Running.Add(this);
        try
        {
            _quit = false;
            while (!_quit) _posted.Take()();
        }
        finally { lock (Running) Running.Remove(this); }
    }

    internal static MessageLoop[] All() { lock (Running) return Running.ToArray(); }
}

public static class Application
{
    public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;
    public static void EnableVisualStyles() { }
    public static void SetCompatibleTextRenderingDefault(bool defaultValue) { }

    /// <summary>Runs a message loop on this thread until the context exits (or its main form closes).</summary>
    public static void Run(ApplicationContext context)
    {
        var loop = MessageLoop.ForCurrentThread();
        context.Loop = loop;
        loop.Context = context;
        if (context.MainForm is { } form)
        {
            form.Closed += context.ExitThread;
            form.Show();
        }
        // The desktop session ending closes a Windows app's loops; on Linux that's SIGTERM.
        using var sessionEnd = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; Exit(); });
        try { loop.Run(); }
        finally { context.Loop = null; loop.Context = null; }
    }

    public static void Run(Form mainForm) => Run(new ApplicationContext(mainForm));

    /// <summary>Closes every open form and ends every running message loop through its context.</summary>
    public static void Exit()
    {
        foreach (var loop in MessageLoop.All())
            loop.Post(() =>
            {
                foreach (var form in loop.Forms.ToArray()) form.Close();
                loop.Context?.ExitThread();
            });
    }

}

public class ApplicationContext
{
    internal MessageLoop? Loop;

    public ApplicationContext() { }
    public ApplicationContext(Form? mainForm) => MainForm = mainForm;

    public Form? MainForm { get; set; }

    /// <summary>Ends the message loop Application.Run runs for this context.</summary>
    public void ExitThread() => ExitThreadCore();
    protected virtual void ExitThreadCore() => Loop?.Quit();
}

public enum MessageBoxButtons { OK = 0 }
public enum MessageBoxIcon { Error = 0x10, Information = 0x40 }

public static class MessageBox
{
    /// <summary>No dialog here: the message goes to standard error.</summary>
    public static void Show(string? text, string? caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        Console.Error.WriteLine($"{caption} ({icon}): {text}");
}
