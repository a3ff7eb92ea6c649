/*
 * Shows a filterable drop-down of help index keywords and raises TopicChosen with the chosen
 * entry. Prepare must run before each opening: it rebuilds the display rows when a new entry list
 * is passed, sizes the drop-down for the owner's DPI and screen, and can preset the filter text.
 * Typing in the filter calls ApplyFilter, which refills the list box from the cached rows. Enter,
 * a left click on an item, Escape, Tab and the arrow keys all go through HandleKey and Choose.
 */
using System.Runtime.CompilerServices;

namespace AlriMex.UI.HtmlHelp;

internal sealed record HelpIndexEntry(string Term, string Title, string Path);

internal sealed class HelpIndexMenu : KeyboardReturningDropDown
{
    private readonly TextBox filter = new() { Dock = DockStyle.Top, AccessibleName = "Filter index keywords", TabIndex = 0 };
    private readonly ListBox list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = "Help keyword index", TabIndex = 1 };
    private readonly Label count = new() { Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label target = new() { Dock = DockStyle.Bottom, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, AccessibleName = "Selected index topic" };
    private readonly ToolStripControlHost host;
    private readonly Panel panel = new() { TabStop = false };
    private IndexRow[] rows = [];
    private IReadOnlyList<HelpIndexEntry>? source;
    internal event Action<HelpIndexEntry>? TopicChosen;

    internal HelpIndexMenu()
    {
        AutoSize = false;
        AutoClose = true;
        AccessibleName = "Help index";
        // The Fill list is added first and the filter last, so the filter docks topmost, the count
        // label sits below it, and the list takes the space that remains.
        panel.Controls.Add(list);
        panel.Controls.Add(target);
        panel.Controls.Add(count);
        panel.Controls.Add(filter);
        host = new(panel) { AutoSize = false, ControlAlign = ContentAlignment.TopLeft, Margin = Padding.Empty, Padding = Padding.Empty };
        Items.Add(host);
        filter.TextChanged += (_, _) => ApplyFilter();
        filter.KeyDown += (_, e) => { if (e.KeyData is Keys.Down or Keys.Up) { HandleKey(e.KeyData); e.SuppressKeyPress = true; } };
        list.SelectedIndexChanged += (_, _) => target.Text = list.SelectedItem is IndexRow row ? row.Entry.Title + (row.ShowPath ? Environment.NewLine + row.Entry.Path : "") : "";
        list.MouseUp += (_, e) => { int index = list.IndexFromPoint(e.Location); if (e.Button == MouseButtons.Left && index >= 0 && list.GetItemRectangle(index).Contains(e.Location)) Choose(); };
    }
    internal void Prepare(IReadOnlyList<HelpIndexEntry> entries, Control owner, ToolStripItem button, string? query = null)
    {
        NoteFocus(owner);
        // Rows are rebuilt only when a different list instance is passed, so changing the same
        // list in place does not refresh them.
        if (!ReferenceEquals(source, entries))
        {
            source = entries;
            // Terms used by more than one entry are matched ignoring case, so they are shown as
            // "Term — Title". Pairs whose term and title both repeat also get the path in
            // brackets, and ShowPath is set so the footer shows it.
            var multiple = entries.GroupBy(e => e.Term, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var duplicateTitles = entries.GroupBy(e => e.Term + "\0" + e.Title, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            rows = entries.Select(e => new IndexRow(e, multiple.Contains(e.Term) ? e.Term + " — " + e.Title + (duplicateTitles.Contains(e.Term + "\0" + e.Title) ? " (" + e.Path + ")" : "") : e.Term, duplicateTitles.Contains(e.Term + "\0" + e.Title))).ToArray();
            ApplyFilter();
        }
        Font = owner.Font; panel.Font = owner.Font;
        float dpi;
        // Scale is relative to 96 DPI. At 144 DPI it is 1.5, which gives 12 px padding and a 660
        // px width, capped at the screen's working width minus 16.
        using (var graphics = owner.CreateGraphics()) dpi = graphics.DpiX / 96f;
        var screen = Screen.FromPoint((button.GetCurrentParent() ?? owner).PointToScreen(button.Bounds.Location)).WorkingArea;
        Padding = new((int)Math.Ceiling(8 * dpi));
        Size = new(Math.Min((int)Math.Ceiling(440 * dpi), screen.Width - 16), Math.Min((int)Math.Ceiling(480 * dpi), screen.Height - 16));
        var inner = new Size(Width - Padding.Horizontal, Height - Padding.Vertical); panel.Size = host.Size = inner;
        filter.Height = Math.Max(filter.PreferredHeight, (int)Math.Ceiling(26 * dpi));
        count.Height = (int)Math.Ceiling(26 * dpi);
        target.Height = (int)Math.Ceiling(42 * dpi);
        // This runs after sizing. Setting the text fires TextChanged, which runs ApplyFilter.
        if (query != null) filter.Text = query;
    }
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Deferred so focus is set after the drop-down has finished opening. It is skipped if the
        // menu was closed or disposed in the meantime.
        BeginInvoke(() => { if (!IsDisposed && Visible) { filter.Focus(); filter.SelectAll(); } });
    }
    private void ApplyFilter()
    {
        // The previous selection is found again by record value equality. If it is filtered out,
        // FindIndex returns -1 and Math.Max selects the first row.
        var selected = (list.SelectedItem as IndexRow)?.Entry;
        var query = filter.Text.Trim();
        var compare = System.Globalization.CultureInfo.GetCultureInfo("en-GB").CompareInfo;
        // A row matches when the trimmed query is empty or appears inside its term or title,
        // ignoring case and accents. So "resume" matches "Résumé".
        var filtered = rows.Where(row => query.Length == 0 || compare.IndexOf(row.Entry.Term, query, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0 || compare.IndexOf(row.Entry.Title, query, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0).ToArray();
        list.BeginUpdate(); try
        {
            list.Items.Clear(); list.Items.AddRange(filtered);
            if (filtered.Length > 0) list.SelectedIndex = Math.Max(0, Array.FindIndex(filtered, row => row.Entry == selected));
        } finally { list.EndUpdate(); }
        // For example, "12 of 340 entries" while filtering, or "340 index entries" when the query
        // is empty.
        count.Text = filtered.Length == 0 ? "No matching index entries" : query.Length == 0 ? $"{filtered.Length} index entries" : $"{filtered.Length} of {rows.Length} entries";
        if (filtered.Length == 0) target.Text = "";
    }

    private void Choose()
    {
        if (list.SelectedItem is not IndexRow row) return;
        // The menu closes before the event is raised, so handlers run with the drop-down already
        // hidden.
        Close(ToolStripDropDownCloseReason.ItemClicked);
        TopicChosen?.Invoke(row.Entry);
    }

    /// <summary>
    /// Returns true when the key was handled, which stops the base key processing.
    /// </summary>
    private bool HandleKey(Keys key)
    {
        if (!Visible) return false;
        if (key == Keys.Escape) { Close(ToolStripDropDownCloseReason.Keyboard); return true; }
        if (key == Keys.Enter) { Choose(); return true; }
        // Tab moves from the filter to the list only when the list has items. Otherwise, and in
        // either direction from the list, it returns to the filter.
        if (key is Keys.Tab or (Keys.Shift | Keys.Tab))
        {
            if (filter.ContainsFocus && list.Items.Count > 0) list.Focus(); else filter.Focus();
            return true;
        }
        // Arrow keys in the filter move focus to the list and select the first row if nothing is
        // selected. They are consumed even when the list is empty.
        if (filter.ContainsFocus && key is Keys.Down or Keys.Up)
        {
            if (list.Items.Count > 0)
            {
                list.Focus();
                if (list.SelectedIndex < 0) list.SelectedIndex = 0;
            }
            return true;
        }
        return false;
    }
    /// <summary>
    /// Both the command and dialog key paths go through HandleKey, so the keys are handled
    /// whichever control has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => HandleKey(keyData) || base.ProcessCmdKey(ref msg, keyData);

    protected override bool ProcessDialogKey(Keys keyData) => HandleKey(keyData) || base.ProcessDialogKey(keyData);

    private sealed record IndexRow(HelpIndexEntry Entry, string Text, bool ShowPath)
    {
        /// <summary>
        /// The ListBox displays this precomputed text for each row.
        /// </summary>
        public override string ToString() => Text;
    }
}
