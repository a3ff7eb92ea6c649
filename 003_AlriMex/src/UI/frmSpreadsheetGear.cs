namespace AlriMex.UI;

using System;
using System.Globalization;
using System.IO;
using AlriMex.UI.DataSheets;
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
