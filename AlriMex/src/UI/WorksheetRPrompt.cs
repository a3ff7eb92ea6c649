/*
 * A modal dialog that lets the user send the entire worksheet, the selected cells or no data to a
 * new R session, and choose the import format and the header and naming options. The caller reads
 * the choice through the internal properties after the dialog closes. The constructor builds a
 * frame holding a scrolling panel of options above a button row. It then wires events so that
 * changing the data source re-evaluates the header, name and format controls. OnLoad sizes the
 * window to its content at the current DPI, limits it to the screen's working area and centres it
 * on the owner.
 */
using System.Globalization;

namespace AlriMex.UI;

/// <summary>Lets the user choose which data (and formatting) is sent to a new R session.</summary>
internal sealed class WorksheetRPrompt : Form
{
    internal const string InternalTitle = "Open in AlriMex R";
    internal const string ExternalTitle = "Open in external R";
    /// <summary>
    /// Client size at 96 DPI. OnLoad scales it and uses it as the smallest size, unless the working
    /// area is smaller.
    /// </summary>
    private static readonly Size PromptSize = new Size(455, 244);
    private readonly WorksheetRImportOptions options;
    private readonly RadioButton entireSheet = new RadioButton { Name = "worksheetRAll", AutoSize = true };
    private readonly RadioButton selectedCells = new RadioButton { Name = "worksheetRSelected", AutoSize = true };
    /// <summary>
    /// Starting with "No data" checked means no source is chosen on open, so the header and format
    /// controls start disabled.
    /// </summary>
    private readonly RadioButton noData = new RadioButton { Name = "worksheetRNone", Text = "No data", AutoSize = true, Checked = true };
    private readonly CheckBox headers = new CheckBox { Name = "worksheetRHeaders", Text = "Use the first row as column names", AutoSize = true };
    private readonly CheckBox friendlyNames = new CheckBox { Name = "worksheetRFriendlyNames", Text = "Use R-friendly names", AutoSize = true };
    private readonly Label scope = new Label { Name = "worksheetRScope", AutoSize = true, UseMnemonic = false };
    private readonly ComboBox format = new ComboBox { Name = "worksheetRFormat", AccessibleName = "Import as", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Label formatHint = new Label { Text = "Missing values are removed separately from each vector.", AutoSize = true };
    private readonly TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 1, RowCount = 8, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Panel choices = new Panel { Name = "worksheetRChoices", Dock = DockStyle.Fill, AutoScroll = true };
    private readonly TableLayoutPanel frame = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill };
    private readonly TableLayoutPanel formatRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true, Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };

    internal bool UseHeaders => headers.Checked;
    /// <summary>
    /// A stale Checked value is ignored while the box is disabled, and UpdateFriendlyNames disables
    /// it unless headers are enabled and checked.
    /// </summary>
    internal bool UseFriendlyNames => friendlyNames.Enabled && friendlyNames.Checked;
    /// <summary>
    /// Index 1 is the second item added in the constructor. Every other index, including -1, maps
    /// to DataFrame.
    /// </summary>
    internal WorksheetRDataFormat ImportFormat => format.SelectedIndex == 1 ? WorksheetRDataFormat.VectorList : WorksheetRDataFormat.DataFrame;
    /// <summary>
    /// Null when "No data" is chosen.
    /// </summary>
    internal WorksheetRData? SelectedData => entireSheet.Checked ? options.EntireSheet : selectedCells.Checked ? options.SelectedCells : null;

    internal WorksheetRPrompt(string title, WorksheetRImportOptions options)
    {
        this.options = options;
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = PromptSize;
        // The message depends only on whether the whole sheet has data, not on the selection.
        scope.Text = options.EntireSheet is null
            ? $"The worksheet “{options.SheetName}” has no data to copy."
            : $"Choose the data from “{options.SheetName}” to copy into the new R session as worksheet_data.";
        scope.Margin = new Padding(3, 3, 3, 6);
        // A source whose data is null gets a disabled radio button, so SelectedData cannot pick
        // it.
        entireSheet.Enabled = options.EntireSheet is not null;
        entireSheet.Text = EntireLabel(options);
        selectedCells.Enabled = options.SelectedCells is not null;
        selectedCells.Text = SelectedLabel(options);
        format.Items.AddRange(new object[] { "Data frame (keep rows aligned)", "List of vectors (independent samples)" });
        format.SelectedIndex = 0;
        formatRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        formatRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        formatRow.Controls.Add(new Label { Text = "Import as:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        formatRow.Controls.Add(format, 1, 0);
        var copy = new Button { Text = "Open", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // With RightToLeft flow the first control added sits at the far right, so Cancel is
        // rightmost and Open is to its left.
        buttons.Controls.AddRange(new Control[] { cancel, copy });
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Eight auto-sized rows, matching RowCount and the eight controls placed below.
        for (var i = 0; i < 8; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(scope, 0, 0);
        layout.Controls.Add(entireSheet, 0, 1);
        layout.Controls.Add(selectedCells, 0, 2);
        layout.Controls.Add(noData, 0, 3);
        layout.Controls.Add(formatRow, 0, 4);
        layout.Controls.Add(formatHint, 0, 5);
        layout.Controls.Add(headers, 0, 6);
        layout.Controls.Add(friendlyNames, 0, 7);
        choices.Controls.Add(layout);
        frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        frame.Controls.Add(choices, 0, 0);
        frame.Controls.Add(buttons, 0, 1);
        Controls.Add(frame);
        entireSheet.CheckedChanged += (_, _) => UpdateImportOptions();
        selectedCells.CheckedChanged += (_, _) => UpdateImportOptions();
        noData.CheckedChanged += (_, _) => UpdateImportOptions();
        headers.CheckedChanged += (_, _) => UpdateFriendlyNames();
        format.SelectedIndexChanged += (_, _) => UpdateFormatHint();
        // Runs once after wiring to set the initial enabled states for the "No data" choice.
        UpdateImportOptions();
        AcceptButton = copy;
        CancelButton = cancel;
        ActiveControl = noData;
    }

    private void UpdateImportOptions()
    {
        var data = SelectedData;
        // Headers need at least two rows. With one row or no data the box is disabled and then
        // unchecked.
        headers.Enabled = data is not null && data.RowCount > 1;
        // data! is reached only when Enabled is true, which needed non-null data. Each change of
        // source resets Checked to the data's SuggestHeaders, discarding a manual choice.
        headers.Checked = headers.Enabled && data!.SuggestHeaders;
        UpdateFriendlyNames();
        format.Enabled = data is not null;
        UpdateFormatHint();
    }

    private void UpdateFriendlyNames() => friendlyNames.Enabled = headers.Enabled && headers.Checked;
    /// <summary>
    /// The hint shows only when a data source is chosen and the list-of-vectors format is selected.
    /// </summary>
    private void UpdateFormatHint() => formatHint.Visible = format.Enabled && ImportFormat == WorksheetRDataFormat.VectorList;
    internal static string EntireLabel(WorksheetRImportOptions options) => options.EntireSheet is null ? "Entire worksheet (no data)" : Describe("Entire worksheet", options.EntireSheet);
    /// <summary>
    /// Without selected data the label shows the unavailability reason, or "no selection" when that
    /// is null.
    /// </summary>
    internal static string SelectedLabel(WorksheetRImportOptions options) => options.SelectedCells is { } data ? Describe("Selected cells", data) : $"Selected cells ({options.SelectionUnavailableReason ?? "no selection"})";
    /// <summary>
    /// For 1,234 rows and 1 column the count part reads "(1,234 rows × 1 column)".
    /// </summary>
    private static string Describe(string label, WorksheetRData data) => $"{label} — {data.Address} ({Count(data.RowCount, "row")} × {Count(data.ColumnCount, "column")})";
    /// <summary>
    /// "N0" with the invariant culture gives comma grouping and no decimals. Only exactly 1 drops
    /// the plural "s", so 0 gives "0 rows".
    /// </summary>
    private static string Count(int n, string noun) => n.ToString("N0", CultureInfo.InvariantCulture) + " " + noun + (n == 1 ? "" : "s");

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Without an owner the dialog measures against its own screen and centres on itself.
        Form parent = Owner ?? this;
        var area = Screen.FromControl(parent).WorkingArea;
        float dpi;
        // Scale factor against 96 DPI, for example 144 DPI gives 1.5.
        using (var graphics = parent.CreateGraphics()) dpi = graphics.DpiX / 96f;
        Padding = new Padding((int)Math.Round(12 * dpi));
        // At 1.5 this is 682×366, since Math.Round rounds 682.5 to even.
        var minimum = new Size((int)Math.Round(PromptSize.Width * dpi), (int)Math.Round(PromptSize.Height * dpi));
        // Size of the border and title bar, found by converting an empty client area to a window
        // size.
        var chrome = SizeFromClientSize(Size.Empty);
        var margins = new Size(
            Padding.Horizontal + frame.Padding.Horizontal + choices.Margin.Horizontal,
            Padding.Vertical + frame.Padding.Vertical + choices.Margin.Vertical);
        // The scope label is left out because it wraps to whatever width is chosen below.
        var contentWidth = new Control[] { entireSheet, selectedCells, noData, formatRow, formatHint, headers, friendlyNames }
                               .Max(control => control.GetPreferredSize(Size.Empty).Width + control.Margin.Horizontal)
                           + layout.Padding.Horizontal;
        var buttonWidth = buttons.GetPreferredSize(Size.Empty).Width + buttons.Margin.Horizontal + Padding.Horizontal + frame.Padding.Horizontal;
        // Widest of the scaled minimum, the options plus margins, and the button row, then capped
        // to the working area minus the window chrome.
        var width = Math.Min(Math.Max(minimum.Width, Math.Max(contentWidth + margins.Width, buttonWidth)), area.Width - chrome.Width);
        // Wraps the scope label to the content width. The minimum of 1 keeps the width positive,
        // and a height of 0 leaves the height unlimited.
        scope.MaximumSize = new Size(Math.Max(1, Math.Min(contentWidth, width - margins.Width) - layout.Padding.Horizontal - scope.Margin.Horizontal), 0);
        var natural = formatHint.Visible;
        // Measured with the hint shown so the window already has room if the user later switches
        // to the list format. The real visibility is restored right after.
        formatHint.Visible = true;
        var contentHeight = layout.GetPreferredSize(Size.Empty).Height + margins.Height + buttons.GetPreferredSize(Size.Empty).Height + buttons.Margin.Vertical;
        formatHint.Visible = natural;
        var maximum = area.Height - chrome.Height;
        // When the content is taller than the screen, the AutoScroll panel shows a vertical
        // scrollbar, so the width grows by the scaled scrollbar width, still within the screen.
        if (contentHeight > maximum) width = Math.Min(width + (int)Math.Round(SystemInformation.VerticalScrollBarWidth * dpi), area.Width - chrome.Width);
        ClientSize = new Size(width, Math.Min(Math.Max(minimum.Height, contentHeight), maximum));
        // Centred on the parent, but clamped so that the whole window stays inside the working
        // area.
        Location = new Point(
            Math.Clamp(parent.Left + (parent.Width - Width) / 2, area.Left, area.Right - Width),
            Math.Clamp(parent.Top + (parent.Height - Height) / 2, area.Top, area.Bottom - Height));
    }
}
