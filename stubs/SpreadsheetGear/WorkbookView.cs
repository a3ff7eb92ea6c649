// Stand-in for the SpreadsheetGear component's WorkbookView (not served by any registry): a plain
// control that draws the active sheet's cells in a grid with row and column headers, keeps a
// selection and lets a cell be typed into. No formulas and no calculation.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SpreadsheetGear.Windows.Forms
{
    public class WorkbookView : Control
    {
        private const int CellWidth = 80, HeaderWidth = 48;
        private readonly object sync = new();
        private readonly TextBox editor = new() { Visible = false, BorderStyle = BorderStyle.FixedSingle };
        private IWorkbook? workbook;
        private (int Row, int Column) anchor, active;
        private int topRow, leftColumn, sheetIndex;

        public WorkbookView()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            Controls.Add(editor);
            editor.KeyDown += (_, e) =>
            {
                if (e.KeyCode is Keys.Enter or Keys.Tab) { Commit(); MoveActive(e.KeyCode == Keys.Tab ? 0 : 1, e.KeyCode == Keys.Tab ? 1 : 0, false); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { editor.Visible = false; Focus(); }
            };
        }

        public IWorkbook? ActiveWorkbook
        {
            get => workbook;
            set { workbook = value; anchor = active = (0, 0); topRow = leftColumn = sheetIndex = 0; Invalidate(); }
        }

        public IWorksheet? ActiveWorksheet => workbook?.Worksheets[sheetIndex];

        /// <summary>The sheet tabs along the bottom edge, one a sheet.</summary>
        private IEnumerable<(Rectangle Bounds, int Index, string Name)> Tabs()
        {
            var x = HeaderWidth;
            var index = 0;
            foreach (var sheet in (IEnumerable<IWorksheet>?)workbook?.Worksheets ?? [])
            {
                var width = TextRenderer.MeasureText(sheet.Name, Font).Width + 16;
                yield return (new Rectangle(x, Height - RowHeight, width, RowHeight), index++, sheet.Name);
                x += width;
            }
        }

        public IRange? RangeSelection => ActiveWorksheet?.Cells[Math.Min(anchor.Row, active.Row), Math.Min(anchor.Column, active.Column),
            Math.Max(anchor.Row, active.Row), Math.Max(anchor.Column, active.Column)];

        /// <summary>Raised after cells are typed, deleted, cut or pasted.</summary>
        public event EventHandler? RangeChanged;

        private void Changed()
        {
            Invalidate();
            RangeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// These enter and exit a monitor private to this view, which the view's own edits,
        /// painting and clipboard methods never take; in SpreadsheetGear the lock belongs to the
        /// workbook set, so it is not held by this view alone.
        /// </summary>
        public void GetLock() => System.Threading.Monitor.Enter(sync);

        public void ReleaseLock() => System.Threading.Monitor.Exit(sync);

        /// <summary>Copies the selection to the clipboard as tab-separated text.</summary>
        public void Copy()
        {
            if (RangeSelection is not { } range) return;
            var lines = Enumerable.Range(0, range.RowCount).Select(r => string.Join("\t",
                Enumerable.Range(0, range.ColumnCount).Select(c => range[r, c].Value is { } v ? Range.Text(v) : "")));
            Clipboard.SetText(string.Join("\r\n", lines));
        }

        public void Cut()
        {
            Copy();
            if (RangeSelection is { } range) range.Value = null;
            Changed();
        }

        /// <summary>Pastes tab-separated text from the clipboard at the active cell.</summary>
        public void Paste()
        {
            if (ActiveWorksheet is not { } sheet || !Clipboard.ContainsText()) return;
            var lines = Clipboard.GetText().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            for (var r = 0; r < lines.Length; r++)
            {
                var fields = lines[r].Split('\t');
                for (var c = 0; c < fields.Length; c++) sheet.Cells[active.Row + r, active.Column + c].Value = Parse(fields[c]);
            }
            Changed();
        }

        /// <summary>
        /// Empty text clears the cell, and other text becomes a double read in the current culture,
        /// then a bool, then stays as a string; SpreadsheetGear's own entry parsing also reads
        /// dates and percentages, which this stub leaves as text.
        /// </summary>
        private static object? Parse(string text) =>
            text.Length == 0 ? null
            : double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) ? number
            : bool.TryParse(text, out var logical) ? logical : text;

        private int RowHeight => Font.Height + 6;
        private int VisibleRows => Math.Max(1, (Height - 2 * RowHeight) / RowHeight);
        private int VisibleColumns => Math.Max(1, (Width - HeaderWidth) / CellWidth);

        private Rectangle CellBounds(int row, int column) =>
            new(HeaderWidth + (column - leftColumn) * CellWidth, RowHeight + (row - topRow) * RowHeight, CellWidth, RowHeight);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            using var grid = new Pen(Color.LightGray);
            using var header = new SolidBrush(Color.FromArgb(240, 240, 240));
            using var selected = new SolidBrush(Color.FromArgb(210, 225, 245));
            g.FillRectangle(header, 0, 0, Width, RowHeight);
            g.FillRectangle(header, 0, 0, HeaderWidth, Height);
            var selection = RangeSelection;
            var sheet = ActiveWorksheet;
            for (var c = 0; c <= VisibleColumns; c++)
            {
                var bounds = CellBounds(topRow, leftColumn + c);
                TextRenderer.DrawText(g, WorkbookFile.ColumnName(leftColumn + c), Font, new Rectangle(bounds.X, 0, CellWidth, RowHeight), Color.Black);
            }
            for (var r = 0; r <= VisibleRows; r++)
            {
                var row = topRow + r;
                var y = RowHeight + r * RowHeight;
                TextRenderer.DrawText(g, (row + 1).ToString(CultureInfo.InvariantCulture), Font, new Rectangle(0, y, HeaderWidth, RowHeight), Color.Black);
                for (var c = 0; c <= VisibleColumns; c++)
                {
                    var column = leftColumn + c;
                    var bounds = CellBounds(row, column);
                    if (selection != null && row >= selection.Row && row < selection.Row + selection.RowCount
                        && column >= selection.Column && column < selection.Column + selection.ColumnCount)
                        g.FillRectangle(selected, bounds);
                    g.DrawRectangle(grid, bounds);
                    if (sheet?.Cells[row, column].Value is { } value)
                        TextRenderer.DrawText(g, Range.Text(value), Font, Rectangle.Inflate(bounds, -2, 0), Color.Black,
                            (value is string ? TextFormatFlags.Left : TextFormatFlags.Right) | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
            }
            g.DrawRectangle(Pens.Black, CellBounds(active.Row, active.Column));
            g.FillRectangle(header, 0, Height - RowHeight, Width, RowHeight);
            foreach (var (bounds, index, name) in Tabs())
            {
                if (index == sheetIndex) g.FillRectangle(Brushes.White, bounds);
                g.DrawRectangle(grid, bounds);
                TextRenderer.DrawText(g, name, Font, bounds, Color.Black);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            Commit();
            if (Tabs().FirstOrDefault(t => t.Bounds.Contains(e.Location)) is { Name: not null } tab)
            {
                sheetIndex = tab.Index;
                anchor = active = (0, 0);
                topRow = leftColumn = 0;
                Invalidate();
                return;
            }
            if (e.X < HeaderWidth || e.Y < RowHeight || e.Y >= Height - RowHeight) return;
            var cell = (topRow + (e.Y - RowHeight) / RowHeight, leftColumn + (e.X - HeaderWidth) / CellWidth);
            active = cell;
            if ((ModifierKeys & Keys.Shift) == 0) anchor = cell;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            topRow = Math.Max(0, topRow - Math.Sign(e.Delta) * 3);
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData) => keyData is Keys.Up or Keys.Down or Keys.Left or Keys.Right
            or (Keys.Shift | Keys.Up) or (Keys.Shift | Keys.Down) or (Keys.Shift | Keys.Left) or (Keys.Shift | Keys.Right) || base.IsInputKey(keyData);

        // Plain characters start editing the cell rather than reaching a menu's access key.
        protected override bool IsInputChar(char charCode) => !char.IsControl(charCode) || base.IsInputChar(charCode);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                case Keys.Up: MoveActive(-1, 0, e.Shift); break;
                case Keys.Down: case Keys.Enter: MoveActive(1, 0, e.Shift); break;
                case Keys.Left: MoveActive(0, -1, e.Shift); break;
                case Keys.Right: case Keys.Tab: MoveActive(0, 1, e.Shift); break;
                case Keys.Delete: if (RangeSelection is { } range) range.Value = null; Changed(); break;
                case Keys.F2: BeginEdit(ActiveWorksheet?.Cells[active.Row, active.Column].Value is { } v ? Range.Text(v) : ""); break;
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!char.IsControl(e.KeyChar)) BeginEdit(e.KeyChar.ToString());
        }

        private void BeginEdit(string text)
        {
            if (ActiveWorksheet == null) return;
            editor.Bounds = CellBounds(active.Row, active.Column);
            editor.Text = text;
            editor.Visible = true;
            editor.Focus();
            editor.SelectionStart = text.Length;
        }

        private void Commit()
        {
            if (!editor.Visible || ActiveWorksheet is not { } sheet) return;
            editor.Visible = false;
            sheet.Cells[active.Row, active.Column].Value = Parse(editor.Text);
            Focus();
            Changed();
        }

        private void MoveActive(int rows, int columns, bool extend)
        {
            active = (Math.Max(0, Math.Min(SpreadsheetGear.Worksheet.MaxRows - 1, active.Row + rows)),
                Math.Max(0, Math.Min(SpreadsheetGear.Worksheet.MaxColumns - 1, active.Column + columns)));
            if (!extend) anchor = active;
            topRow = Math.Min(topRow, active.Row);
            if (active.Row >= topRow + VisibleRows) topRow = active.Row - VisibleRows + 1;
            leftColumn = Math.Min(leftColumn, active.Column);
            if (active.Column >= leftColumn + VisibleColumns) leftColumn = active.Column - VisibleColumns + 1;
            Invalidate();
        }
    }
}
