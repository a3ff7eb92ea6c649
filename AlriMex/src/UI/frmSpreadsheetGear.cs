namespace AlriMex.UI;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using AlriMex.UI.Learning;
using SpreadsheetGear;

/// <summary>A worksheet window: one workbook, opened from a file or new, shown in an SDWorkbookView.</summary>
internal sealed class frmSpreadsheetGear : AlriMexForm, IGrid
{
    internal SDWorkbookView View { get; } = new() { Dock = DockStyle.Fill };

    /// <summary>Opens <paramref name="path"/>, or makes a new workbook when it is null.</summary>
    internal frmSpreadsheetGear(string? path)
    {
        var set = Factory.GetWorkbookSet(CultureInfo.CurrentCulture);
        View.ActiveWorkbook = path == null ? set.Workbooks.Add() : SpreadsheetFiles.Open(set, path);
        WorkbookPath = path == null ? null : Path.GetFullPath(path);
        Text = path == null ? View.ActiveWorkbook.FullName : Path.GetFileName(path);
        ClientSize = new Size(800, 500);
        Controls.Add(View);
        View.RangeChanged += (_, _) => LearningVersion++;
    }

    /// <summary>One more for every edit of the workbook's cells.</summary>
    internal int LearningVersion { get; private set; }

    /// <summary>The workbook's sheets as the tutor sees them: each one's name and used rows and columns.</summary>
    internal JsonObject LearningInfo() => new()
    {
        ["workbook"] = Text, ["activeSheet"] = Workbook.Worksheets.ToList().IndexOf(View.ActiveWorksheet!),
        ["sheets"] = new JsonArray([.. Workbook.Worksheets.Select((sheet, index) => (JsonNode)new JsonObject
        {
            ["sheetIndex"] = index, ["name"] = sheet.Name,
            ["rows"] = sheet.UsedRange.Row + sheet.UsedRange.RowCount, ["columns"] = sheet.UsedRange.Column + sheet.UsedRange.ColumnCount,
        })]),
    };

    /// <summary>
    /// Cells as they stand, for the tutor: the sheet, rows (from 1) and columns (from 0) asked
    /// for, by default the used range; at most 32 columns and 4,000 cells, never sampled. Each
    /// column has its letter as title, or the text of row 1 above a range starting lower.
    /// </summary>
    internal JsonObject LearningRead(JsonObject arguments)
    {
        View.GetLock();
        try
        {
            var index = arguments.GetInt("sheetIndex");
            if (index >= Workbook.Worksheets.Count()) throw new ArgumentException("This workbook has no worksheet " + index + ".");
            var sheet = Workbook.Worksheets[index];
            var used = sheet.UsedRange;
            int first = arguments.GetInt("firstRow", 1), last = arguments.GetInt("lastRow", Math.Max(first, used.Row + used.RowCount));
            var columns = arguments["columns"] is JsonArray asked ? asked.Select(c => (int)c!).ToArray() : Enumerable.Range(0, used.Column + used.ColumnCount).ToArray();
            if (last < first || columns.Length == 0 || columns.Length > 32 || (long)(last - first + 1) * columns.Length > 4000)
                throw new ArgumentException("Read at most 32 columns and 4,000 cells, with the last row at or after the first.");
            JsonNode? Value(int row, int column) => sheet.Cells[row, column].Value switch
            {
                double number => number,
                string text => text,
                bool flag => flag,
                DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
                _ => null,
            };
            return new JsonObject
            {
                ["documentId"] = Id(), ["workbook"] = WorkbookPath ?? Text, ["sheet"] = sheet.Name, ["sheetIndex"] = index,
                ["firstRow"] = first, ["lastRow"] = last, ["rowCount"] = last - first + 1,
                ["range"] = WorksheetRImport.ColumnName(columns.Min()) + first + ":" + WorksheetRImport.ColumnName(columns.Max()) + last,
                ["complete"] = true, ["hasErrors"] = false, ["hasStaleFormulas"] = false,
                ["columns"] = new JsonArray([.. columns.Select(column => (JsonNode)new JsonObject
                {
                    ["index"] = column,
                    ["title"] = first > 1 && sheet.Cells[0, column].Value is string title ? title : WorksheetRImport.ColumnName(column),
                    ["values"] = new JsonArray([.. Enumerable.Range(first - 1, last - first + 1).Select(row => Value(row, column))]),
                })]),
            };
        }
        finally
        {
            View.ReleaseLock();
        }
    }

    public string? WorkbookPath { get; private set; }

    public override string Id() => WorkbookPath ?? base.Id();

    internal IWorkbook Workbook => View.ActiveWorkbook!;

    /// <summary>A new workbook, or a file that SpreadsheetFiles imported, is saved only through Save As.</summary>
    internal override bool SaveContents()
    {
        if (WorkbookPath == null || SpreadsheetFiles.Imported(Path.GetExtension(WorkbookPath).ToLowerInvariant()))
            return SaveAsContents();
        Workbook.SaveAs(WorkbookPath, FileFormat.OpenXMLWorkbook);
        return true;
    }

    internal override bool SaveAsContents()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = Path.GetFileNameWithoutExtension(WorkbookPath ?? Text) + ".xlsx",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        SaveAs(dialog.FileName);
        return true;
    }

    internal void SaveAs(string path)
    {
        Workbook.SaveAs(path, FileFormat.OpenXMLWorkbook);
        WorkbookPath = Path.GetFullPath(path);
        Text = Path.GetFileName(path);
    }

    /// <summary>
    /// Asks which worksheet data goes to R; for data, writes its typed CSV and the script that
    /// loads it into a new import folder. False when the user cancels.
    /// </summary>
    internal bool AskForRData(string title, out string? script, out string? folder)
    {
        script = folder = null;
        var options = WorksheetRImport.Describe(View.ActiveWorksheet!, View.RangeSelection!, work =>
        {
            View.GetLock();
            try { return work(); }
            finally { View.ReleaseLock(); }
        });
        using var prompt = new WorksheetRPrompt(title, options);
        if (prompt.ShowDialog(this) != DialogResult.OK) return false;
        if (prompt.SelectedData is { } data)
        {
            folder = AlriMex.R.WorksheetRLauncher.CreateImportFolder();
            script = data.WriteImportScript(prompt.UseHeaders, prompt.ImportFormat, prompt.UseFriendlyNames, folder);
        }
        return true;
    }

    internal override void EditCopy() => View.Copy();

    internal override void EditCut() => View.Cut();

    internal override void EditPaste() => View.Paste();
}
