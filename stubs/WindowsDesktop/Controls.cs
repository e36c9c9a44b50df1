// Stand-in for the System.Windows.Forms controls Chroma Guard uses (Windows Forms does not run on
// Linux; see README). Nothing is drawn: controls keep their state and run on a MessageLoop.
using System.Collections;
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms;

public enum DockStyle { None = 0, Top = 1, Fill = 5 }
public enum ToolTipIcon { Info = 1 }

public class Control : Component
{
    /// <summary>The loop of the thread that created the "handle"; BeginInvoke posts to it.</summary>
    internal MessageLoop? Loop;

    public Control() => Controls = new ControlCollection(this);

    public ControlCollection Controls { get; }
    public virtual string Text { get; set; } = "";
    public DockStyle Dock { get; set; }
    public bool Visible { get; set; }
    public bool IsHandleCreated => Loop is not null;

    public void CreateControl() => Loop ??= MessageLoop.ForCurrentThread();

    /// <summary>Runs the call on the control's thread, from its message loop.</summary>
    public IAsyncResult BeginInvoke(Action method)
    {
        if (Loop is null)
            throw new InvalidOperationException("Invoke or BeginInvoke cannot be called on a control until the window handle has been created.");
        var done = new TaskCompletionSource();
        Loop.Post(() => { method(); done.SetResult(); });
        return done.Task;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            foreach (var child in Controls.ToArray()) child.Dispose();
        Loop = null;
        base.Dispose(disposing);
    }

    public class ControlCollection : IEnumerable
    {
        private readonly Control _owner;
        private readonly List<Control> _items = new();

        public ControlCollection(Control owner) => _owner = owner;

        public virtual void Add(Control? value)
        {
            if (value is null) return;
            _items.Add(value);
            if (_owner.Loop is not null) value.CreateControl();
        }

        internal Control[] ToArray() => _items.ToArray();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

public class Form : Control
{
    /// <summary>Raised once the form has closed; Application.Run ends its loop on it.</summary>
    internal event Action? Closed;

    public Size ClientSize { get; set; }

    public void Show()
    {
        CreateControl();
        foreach (Control child in Controls) child.CreateControl();
        if (Visible) return;
        Visible = true;
        Loop!.Forms.Add(this);
    }

    /// <summary>Closes and disposes the form, as closing a modeless form does.</summary>
    public void Close()
    {
        if (!Visible) return;
        Visible = false;
        Loop?.Forms.Remove(this);
        Closed?.Invoke();
        Dispose();
    }
}

/// <summary>Raises Tick on the thread that started it, through that thread's message loop.</summary>
public class Timer : Component
{
    private System.Threading.Timer? _timer;

    public int Interval { get; set; } = 100;
    public event EventHandler? Tick;

    public void Start()
    {
        var loop = MessageLoop.ForCurrentThread();
        Stop();
        _timer = new System.Threading.Timer(_ => loop.Post(() => { if (_timer is not null) Tick?.Invoke(this, EventArgs.Empty); }),
            null, Interval, Interval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Stop();
        base.Dispose(disposing);
    }
}

public class ToolStripItem : Component
{
    public string? Text { get; set; }
    public event EventHandler? Click;

    public void PerformClick() => OnClick(EventArgs.Empty);
    protected virtual void OnClick(EventArgs e) => Click?.Invoke(this, e);
}

public class ToolStripMenuItem : ToolStripItem
{
    public ToolStripMenuItem(string? text) => Text = text;
}

public class ToolStripItemCollection : IEnumerable
{
    private readonly List<ToolStripItem> _items = new();

    public int Add(ToolStripItem value)
    {
        _items.Add(value);
        return _items.Count - 1;
    }

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public class ToolStrip : Control
{
    public ToolStripItemCollection Items { get; } = new();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            foreach (ToolStripItem item in Items) item.Dispose();
        base.Dispose(disposing);
    }
}

public class MenuStrip : ToolStrip { }
public class ContextMenuStrip : ToolStrip { }

/// <summary>A tray icon: keeps its icon, tooltip, menu and visibility (there is no tray to show it in).</summary>
public sealed class NotifyIcon : Component
{
    public Icon? Icon { get; set; }
    public string Text { get; set; } = "";
    public bool Visible { get; set; }
    public ContextMenuStrip? ContextMenuStrip { get; set; }
#pragma warning disable CS0067 // no tray here to double-click
    public event EventHandler? DoubleClick;
#pragma warning restore CS0067

    /// <summary>No notification area here: the balloon's title and text go to standard error.</summary>
    public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon) =>
        Console.Error.WriteLine($"{tipTitle} ({tipIcon}): {tipText}");

    protected override void Dispose(bool disposing)
    {
        if (disposing) Visible = false;
        base.Dispose(disposing);
    }
}
