/*
 * Moves one view control between a panel docked to the main form (with a splitter) and a separate
 * owned window. A single floating flag says which host is current, and visibility is read from
 * that host. The pane starts docked and hidden, and modeChanged reports that. Each toggle
 * re-parents the view and reports the new mode. Dispose takes the dock and splitter off the main
 * form and disposes all three hosts.
 */
namespace AlriMex.UI.ToolWindows;

using System;
using System.Threading.Tasks;

/// <summary>
/// A tool pane of the main window: docked at one side with a splitter, or floating in a window
/// of its own, moving between the two on request.
/// </summary>
internal sealed class ToolPaneSession : IDisposable
{
    private readonly frmMain main;
    private readonly Control view;
    private readonly Panel dock;
    private readonly Splitter splitter;
    private readonly Form window;
    private readonly Action<bool, bool> modeChanged;
    private readonly Action focus;
    /// <summary>
    /// False while docked, which is the starting mode.
    /// </summary>
    private bool floating;

    internal ToolPaneSession(frmMain main, Control view, string title, DockStyle side, int dockedWidth, Size floatingSize,
        Action<bool, bool> modeChanged, Action focus, Action<string> notice, int minimumDockedWidth = 200)
    {
        this.main = main;
        this.view = view;
        this.modeChanged = modeChanged;
        this.focus = focus;
        // The docked width is raised to at least the minimum; dock and splitter stay hidden until
        // Show.
        dock = new Panel { Dock = side, Width = Math.Max(dockedWidth, minimumDockedWidth), Visible = false };
        splitter = new Splitter { Dock = side, MinSize = minimumDockedWidth, Visible = false };
        window = new Form { Text = title, ClientSize = floatingSize, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent };
        // Closing the floating window only hides the pane.
        window.FormClosing += (_, e) =>
        {
            // Other close reasons, such as the application exiting, let the window really close.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
        dock.Controls.Add(view);
        main.Controls.Add(splitter);
        main.Controls.Add(dock);
        // Reports the starting docked mode to the caller.
        modeChanged(false, true);
    }

    /// <summary>
    /// Only the current host's visibility counts.
    /// </summary>
    internal bool IsVisible => floating ? window.Visible : dock.Visible;

    internal void SetTitle(string title) => window.Text = title;

    internal void Show()
    {
        if (floating)
        {
            // Shown with the main form as owner only when not already visible; otherwise it is
            // just activated.
            if (!window.Visible) window.Show(main);
            window.Activate();
        }
        else dock.Visible = splitter.Visible = true;
        focus();
    }

    internal void Hide()
    {
        // Hides both hosts whatever the mode, so nothing stays visible during a toggle.
        window.Hide();
        dock.Visible = splitter.Visible = false;
    }

    /// <summary>Docked becomes floating and floating docked, keeping the pane shown.</summary>
    internal Task ToggleModeAsync()
    {
        var shown = IsVisible;
        Hide();
        floating = !floating;
        (floating ? window : (Control)dock).Controls.Add(view);
        modeChanged(floating, true);
        // The pane is shown in its new host only if it was visible before the toggle.
        if (shown) Show();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        main.Controls.Remove(dock);
        main.Controls.Remove(splitter);
        window.Dispose();
        dock.Dispose();
        splitter.Dispose();
    }
}
