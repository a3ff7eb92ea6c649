/*
 * Checks that worksheet cells reach an external R as typed columns. A fixed sheet with text,
 * numbers, one empty cell and formatted dates is described for import, and either the whole sheet
 * or a selected range is written as an import script into a temporary import folder. Rscript then
 * runs that script, either through a startup profile or by prepending it, and the tests match what
 * R prints against the cells.
 */
using System.Diagnostics;
using AlriMex.R;
using AlriMex.UI;
using SpreadsheetGear;
using Xunit;

namespace AlriMex.Tests;

public class WorksheetRTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the trial licence is set up before every test.
    /// </summary>
    public WorksheetRTests() => Licensed.Trial();

    /// <summary>name, age and born (dates formatted yyyy-mm-dd), with one empty cell.</summary>
    private static IWorksheet People()
    {
        var sheet = Factory.GetWorkbook(System.Globalization.CultureInfo.InvariantCulture).Worksheets[0];
        object?[][] rows =
        [
            ["name", "age", "born"],
            ["Ann", 31.0, new DateTime(1993, 4, 2)],
            ["Bob", null, new DateTime(1988, 11, 30)],
            ["Cy", 45.5, new DateTime(2001, 1, 15)],
        ];
        // Only three columns are copied; Bob's null age also goes to SetLiteral and becomes the
        // sheet's one empty cell, which R must read as NA.
        for (var row = 0; row < rows.Length; row++)
            for (var column = 0; column < 3; column++)
                SpreadsheetFiles.SetLiteral(sheet, row, column, rows[row][column]!);
        // Rows 1 to 3 of column 2 hold the birth dates, leaving the header out; the first test
        // expects born to arrive as a Date column in this format.
        sheet.Cells[1, 2, 3, 2].NumberFormat = "yyyy-mm-dd";
        return sheet;
    }

    /// <summary>
    /// Runs code from a temporary file with the Rscript of the preferred R version; when profile is
    /// given, R_PROFILE_USER makes R load it first.
    /// </summary>
    internal static string Rscript(string code, string? profile = null)
    {
        var r = RController.PreferredRVersion()!;
        var file = Path.GetTempFileName();
        File.WriteAllText(file, code);
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(r.BinPath, RVersion.RscriptName), "\"" + file + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, EnvironmentVariables = { ["R_PROFILE_USER"] = profile } })!;
        // Standard error is read asynchronously while standard output is read to the end, so a
        // full error pipe cannot stall the process while output is being read.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        File.Delete(file);
        Assert.True(process.ExitCode == 0, errors.Result);
        return output;
    }

    [Fact]
    public void WorksheetDataReachesRAsTypedColumns()
    {
        var sheet = People();
        // With no selection, the sheet's selection must be reported unavailable with the
        // NoSelection reason.
        var options = WorksheetRImport.Describe(sheet, null!, work => work());
        Assert.Equal(WorksheetRImport.NoSelection, options.SelectionUnavailableReason);
        var folder = WorksheetRLauncher.CreateImportFolder();
        try
        {
            var script = options.EntireSheet.WriteImportScript(true, WorksheetRDataFormat.DataFrame, false, folder);
            // As external R starts: the launcher's startup profile loads the data.
            var profile = WorksheetRLauncher.WriteStartupFiles(script, folder);
            // str prints each column's R type; cat prints how many ages are NA.
            var output = Rscript("str(worksheet_data)\ncat(sum(is.na(worksheet_data$age)), '\\n')\n", profile);
            Assert.Contains("$ name: chr  \"Ann\" \"Bob\" \"Cy\"", output);
            Assert.Contains("$ age : num  31 NA 45.5", output);
            Assert.Contains("$ born: Date, format: \"1993-04-02\" \"1988-11-30\"", output);
            // Only Bob's age is empty, so the NA count is 1.
            Assert.EndsWith("1 \n", output);
        }
        finally
        {
            WorksheetRLauncher.DeleteImportFolder(folder);
        }
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void SelectedCellsGiveOnlyTheirColumns()
    {
        var sheet = People();
        // Rows 0 to 3 of column 1 are the "age" header plus three values, giving 4 rows by 1
        // column.
        var options = WorksheetRImport.Describe(sheet, sheet.Cells[0, 1, 3, 1], work => work());
        Assert.Null(options.SelectionUnavailableReason);
        Assert.Equal((4, 1), (options.SelectedCells.RowCount, options.SelectedCells.ColumnCount));
        var folder = WorksheetRLauncher.CreateImportFolder();
        try
        {
            var script = options.SelectedCells.WriteImportScript(true, WorksheetRDataFormat.DataFrame, false, folder);
            // dput prints the data frame as R code; newlines become spaces and double spaces are
            // collapsed, so line wrapping cannot break the match.
            Assert.Contains("age = c(31, NA, 45.5)", Rscript(script + "\ndput(worksheet_data)\n").Replace("\n", " ").Replace("  ", " "));
        }
        finally
        {
            WorksheetRLauncher.DeleteImportFolder(folder);
        }
    }
}
