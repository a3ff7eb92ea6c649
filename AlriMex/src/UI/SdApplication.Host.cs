/*
 * Serves as the template processor's host for one Run. Run sets the worksheet field for the whole
 * call, and TemplateProcessor calls back into the fill, output and message methods. Frame and 2×2
 * table parameters are read from the worksheet selection while the view is locked. The other
 * parameters whose conditions hold are asked together in one frmParameters dialog. The fill
 * methods return null after an error or a cancelled dialog. Reports go to the main window's
 * selected report window, or a newly opened one. Result frames open in a new worksheet window.
 * Progress reporting does nothing.
 */
namespace AlriMex.UI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlriMex.Data;
using AlriMex.Templates;
using AlriMex.TemplateProcessing;
using SpreadsheetGear;

/// <summary>
/// The program as the host of an operation: frames and tables come from the worksheet the
/// operation runs on (its selected cells), the other questions from one dialog; results go to
/// the main window's selected report window, and messages to message boxes.
/// </summary>
internal sealed partial class SdApplication : ITemplateHost, IProgressBar
{
    /// <summary>
    /// Set only for the length of Run; the callbacks that dereference it with ! assume they are
    /// called inside Run.
    /// </summary>
    private frmSpreadsheetGear? worksheet;

    public Operation Operation { get; set; } = null!;

    public SDPreferences Preferences { get; } = new();

    public IDictionary<string, ParameterBag> SessionParametersPerOperation { get; } = new Dictionary<string, ParameterBag>();

    public ParameterBag SessionParametersAcrossOperations { get; } = new();

    /// <summary>Runs an operation on a worksheet window's selection; false when it was cancelled or refused.</summary>
    internal bool Run(Operation operation, frmSpreadsheetGear target)
    {
        worksheet = target;
        try
        {
            // Each run starts from an empty context bag; a non-null result counts as success.
            return new TemplateProcessor(this).Execute(operation, new ParameterBag()) != null;
        }
        finally
        {
            // Cleared even when the operation throws, so no later call sees a stale worksheet.
            worksheet = null;
        }
    }

    /// <summary>
    /// Dialogs are owned by the MDI parent when there is one, else by the worksheet; outside Run
    /// this is null.
    /// </summary>
    private Form? Owner => worksheet?.MdiParent ?? worksheet;

    /// <summary>
    /// Frames and 2×2 tables come from the selection, so they are never put in the combined dialog.
    /// </summary>
    public bool CanCombine(Parameter parameter) => parameter is not (FrameParameter or Double2By2Parameter);

    public void PrepareParameter(ITemplateProcessor processor, Parameter parameter, ParameterBag context)
    {
    }

    public ParameterBag FillAndValidateCombinedParameters(ITemplateProcessor processor, ParameterBag context)
    {
        // Only combinable parameters whose AcquireIfTrue holds in this context are asked; with
        // none, an empty bag returns and no dialog shows.
        var asked = Operation.Parameters.Where(p => CanCombine(p) && p.AcquireIfTrue(processor, context)).ToArray();
        var answers = new ParameterBag();
        if (asked.Length == 0) return answers;
        using var dialog = new frmParameters(Operation, asked, processor, context, Preferences);
        // Cancelling the dialog returns null.
        if (dialog.ShowDialog(Owner) != DialogResult.OK) return null!;
        dialog.Fill(answers, false);
        return answers;
    }

    public ParameterBag FillParameter(ITemplateProcessor processor, Parameter parameter, ParameterBag context, bool shouldCombine)
    {
        var answers = new ParameterBag();
        // A parameter whose condition does not hold gets an empty bag, and no cells are read.
        if (parameter.HasAcquireIfTrue && !parameter.AcquireIfTrue(processor, context)) return answers;
        var view = worksheet!.View;
        // The lock is released in finally, including on the early error returns below.
        view.GetLock();
        try
        {
            var selection = view.RangeSelection!;
            if (parameter is Double2By2Parameter table)
            {
                // i / 2 and i % 2 map 0..3 to (0,0), (0,1), (1,0), (1,1); every one of the four
                // cells must hold a number.
                if (selection.RowCount != 2 || selection.ColumnCount != 2 || Enumerable.Range(0, 4).Any(i => selection[i / 2, i % 2].Value is not double))
                {
                    Error("Select a 2×2 table of counts (two rows and two columns of numbers, without headings).", Operation.Title);
                    return null!;
                }
                string[] names = [table.TopLeftName, table.TopRightName, table.BottomLeftName, table.BottomRightName];
                // The names follow the same row-major order, so TopLeftName gets cell (0,0) and
                // BottomRightName gets (1,1).
                for (var i = 0; i < 4; i++) answers.AddInput(names[i], selection[i / 2, i % 2].Value);
                return answers;
            }
            // Any parameter that is not a 2×2 table is treated as a frame; the cast throws for any
            // other type.
            var frame = (FrameParameter)parameter;
            int least = frame.MinimumColumns(processor, context), most = frame.MaximumColumns(processor, context);
            if (selection.ColumnCount < least || selection.ColumnCount > most)
            {
                // Example: least 1, most 3, with 4 columns selected, gives "Select 1 to 3 columns
                // for …; 4 selected."; least and most both 1 gives "Select 1 column".
                Error("Select " + (least == most ? least.ToString(CultureInfo.InvariantCulture) : least + " to " + most) + (most == 1 ? " column" : " columns")
                    + " for " + Operation.Title + "; " + selection.ColumnCount + " selected.", Operation.Title);
                return null!;
            }
            var data = new DataFrame();
            // One column that fails to read makes the whole frame fail, with null.
            for (var column = 0; column < selection.ColumnCount; column++)
                if (ReadColumn(view.ActiveWorksheet!, selection, column, frame.DataAcquisitionMode) is { } variable) data.Variables.Add(variable);
                else return null!;
            answers.AddInput(parameter.Name, data);
            return answers;
        }
        finally
        {
            view.ReleaseLock();
        }
    }

    /// <summary>
    /// One selected column: a text cell at its top is its title; a selection of one row reaches
    /// down to the sheet's last used row. Blank cells are missing; text below the title is refused.
    /// </summary>
    private DoubleVariable? ReadColumn(IWorksheet sheet, IRange selection, int offset, DataAcquisitionMode mode)
    {
        int column = selection.Column + offset, top = selection.Row;
        // Example: a one-row selection at row 4, with a used range of rows 0 to 19, reads down to
        // row 19; a taller selection ends at its own last row.
        var last = selection.RowCount == 1 ? Math.Max(top, sheet.UsedRange.Row + sheet.UsedRange.RowCount - 1) : top + selection.RowCount - 1;
        // Only a text value in the top cell counts as a title; a number there is data.
        var hasTitle = sheet.Cells[top, column].Value is string;
        // A column without a title is named after its column letter.
        var title = hasTitle ? (string)sheet.Cells[top, column].Value! : "Column " + WorksheetRImport.ColumnName(column);
        var first = hasTitle ? top + 1 : top;
        var values = new List<double>();
        for (var row = first; row <= last; row++)
            switch (sheet.Cells[row, column].Value)
            {
                case double number:
                    values.Add(number);
                    break;
                case null or "":
                    // With NumericKeepMissing, a blank is kept as double.MinValue so rows stay
                    // aligned; otherwise it is dropped and the column gets shorter.
                    if (mode == DataAcquisitionMode.NumericKeepMissing) values.Add(double.MinValue);
                    break;
                default:
                    // Rows are zero-based here, so row index 4 is reported as row 5 of the cell
                    // reference.
                    Error(title + " holds text in cell " + WorksheetRImport.ColumnName(column) + (row + 1) + "; the analysis needs numbers.", Operation.Title);
                    return null;
            }
        // The origin records the workbook path (or the window title when unsaved), the first data
        // row and the count of rows from there: title at row 0, last 19 gives first 1, count 19.
        return new DoubleVariable([.. values], title)
        {
            Origin = new WorksheetOrigin(worksheet!.WorkbookPath ?? worksheet.Text, sheet.Name, column, first, last - first + 1, mode, hasTitle, false, 1),
        };
    }

    public ParameterBag Amend(IFillable options, ParameterBag context)
    {
        // Summary statistics are shown in an information box; every kind of options leaves the
        // context unchanged.
        if (options is SummaryStatisticsOptions summary) MessageBox.Show(Owner, summary.Text, Operation.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return context;
    }

    public object? OutputReport(IRenderable renderable, Operation operation, object? preferredOutputLocation, object? run)
    {
        var main = (frmMain)worksheet!.MdiParent;
        // Reports go to the selected report window, or to a new one when none is selected.
        var report = main.SelectedReportWindow ?? main.OpenReportWindow();
        report.AppendRenderable(renderable, operation.HelpContext.ChmId, operation, run!);
        return report;
    }

    /// <summary>A frame of results becomes a new worksheet: titles in the first row, values below.</summary>
    public void OutputFrame(DataFrame frame, bool keepSelection, bool isFormulae, string missingIndicator, PaneAndPosition preferredOutputLocation, RelativePosition defaultPosition)
    {
        // A new worksheet window: row 0 holds the titles and each value goes one row lower.
        var window = new frmSpreadsheetGear(null);
        var sheet = window.Workbook.Worksheets[0];
        for (var column = 0; column < frame.Variables.Count; column++)
        {
            sheet.Cells[0, column].Value = frame.Variables[column].Title;
            var values = frame.Column(column).Values;
            // Values that RunRecord counts as missing are written as missingIndicator.
            for (var row = 0; row < values.Length; row++) sheet.Cells[row + 1, column].Value = RunRecord.Missing(values[row]) ? missingIndicator : values[row];
        }
        ((frmMain)worksheet!.MdiParent).ShowDocument(window);
    }

    /// <summary>
    /// Null when ScriptEngine cannot handle the language.
    /// </summary>
    public IScriptEngine GetScriptEngine(string language) => ScriptEngine.CanHandle(language) ? new ScriptEngine() : null!;

    public bool GetBoolean(string prompt, string title, bool initialValue, out bool cancelled)
    {
        // initialValue picks the default button: Yes when true, No when false. Only Cancel sets
        // cancelled, and only Yes returns true.
        var answer = MessageBox.Show(Owner, prompt, title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, initialValue ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2);
        cancelled = answer == DialogResult.Cancel;
        return answer == DialogResult.Yes;
    }

    public void Error(string message, string caption) => MessageBox.Show(Owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

    public void Warning(string message, string caption) => MessageBox.Show(Owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Invariant culture with the preferred places: with 3, 0.12345 gives "0.123".
    /// </summary>
    public string RoundU(double amount) => amount.ToString("F" + Preferences.DecimalPlaces, CultureInfo.InvariantCulture);

    /// <summary>
    /// With 3 places the threshold is 0.001: p 0.0004 gives "&lt; 0.001", and p 0.0012 gives
    /// "0.001".
    /// </summary>
    public string pval(double p) =>
        p < Math.Pow(10, -Preferences.DecimalPlaces) ? "< " + Math.Pow(10, -Preferences.DecimalPlaces).ToString("F" + Preferences.DecimalPlaces, CultureInfo.InvariantCulture) : RoundU(p);

    /// <summary>
    /// Halves p before formatting: with 3 places, 0.05 gives "0.025".
    /// </summary>
    public string pval_half(double p) => pval(p / 2);

    /// <summary>
    /// The host is its own progress bar: Update always returns false, and Finish and Dispose do
    /// nothing.
    /// </summary>
    public IProgressBar StartProgress(string operationDescription, bool provideProgress, bool display = true) => this;

    public bool Update(double fractionComplete) => false;

    public void Finish()
    {
    }

    public void Dispose()
    {
    }
}
