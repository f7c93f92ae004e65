// Stands in for the part of Windows Forms (System.Windows.Forms) that TrayIcon uses, where the
// program is not built on Windows. Nothing is shown: the menu is kept so that its items can be
// clicked with PerformClick, and Application.Run blocks until ExitThread, as the message loop does.
// On Windows the real Windows Forms is used (net10.0-windows with UseWindowsForms).
using System.Drawing;

namespace System.Windows.Forms;

/// <summary>The message loop of a thread.</summary>
public static class Application
{
    public static void EnableVisualStyles() { }

    /// <summary>Blocks until the context's <see cref="ApplicationContext.ExitThread"/> is called.</summary>
    public static void Run(ApplicationContext context) => context.Exited.Wait();
}

/// <summary>What a message loop runs for; ending it ends <see cref="Application.Run"/>.</summary>
public class ApplicationContext
{
    internal readonly ManualResetEventSlim Exited = new();

    public void ExitThread() => Exited.Set();
}

/// <summary>An item of a menu; <see cref="PerformClick"/> runs its handler.</summary>
public class ToolStripItem
{
    public string Text { get; set; } = "";
    public Font Font { get; set; } = new();
    public event EventHandler? Click;

    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class ToolStripSeparator : ToolStripItem;

/// <summary>The items of a menu, in order.</summary>
public class ToolStripItemCollection : List<ToolStripItem>
{
    public ToolStripItem Add(string text, Image? image, EventHandler? onClick)
    {
        var item = new ToolStripItem { Text = text };
        if (onClick != null) item.Click += onClick;
        Add(item);
        return item;
    }
}

public class ContextMenuStrip
{
    public ToolStripItemCollection Items { get; } = [];
}

public enum ToolTipIcon { Info = 1 }

/// <summary>An icon in the notification area. <see cref="Shown"/> is the one that is visible now.</summary>
public class NotifyIcon : IDisposable
{
    private bool _visible;

    /// <summary>The icon that is visible now, null when none is.</summary>
    public static NotifyIcon? Shown { get; private set; }

    public Icon? Icon { get; set; }
    public string Text { get; set; } = "";
    public ContextMenuStrip? ContextMenuStrip { get; set; }
    public event EventHandler? DoubleClick;

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            if (value) Shown = this;
            else if (Shown == this) Shown = null;
        }
    }

    public void PerformDoubleClick() => DoubleClick?.Invoke(this, EventArgs.Empty);

    public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon) { }

    public void Dispose() => Visible = false;
}
