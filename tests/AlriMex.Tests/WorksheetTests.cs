/*
 * Checks how sheet files open and save, and how the main window treats a worksheet window. A CSV
 * must open with values typed by their content, and an imported CSV saved as xlsx must reopen with
 * the same cells and a date. The main window enables Save As only once a document is shown, and it
 * leaves a typed character to the cell rather than to the menu.
 */
using AlriMex.UI;
using SpreadsheetGear;
using Xunit;

namespace AlriMex.Tests;

public class WorksheetTests
{
    public WorksheetTests() => Licensed.Trial();

    [Fact]
    public void CsvOpensWithNumbersAsNumbersAndCodesAsText()
    {
        var path = Path.Combine(Path.GetTempPath(), "people.csv");
        // "007" has a leading zero and must stay text, not become 7; Bob's empty code must give a
        // null cell.
        File.WriteAllText(path, "name,age,code\nAnn,31,007\nBob,45.5,\n");
        var book = SpreadsheetFiles.Open(Factory.GetWorkbookSet(System.Globalization.CultureInfo.InvariantCulture), path);
        var sheet = book.Worksheets[0];
        // The sheet takes the file name without its extension.
        Assert.Equal("people", sheet.Name);
        Assert.Equal("name", sheet.Cells[0, 0].Value);
        Assert.Equal(31.0, sheet.Cells[1, 1].Value);
        Assert.Equal("007", sheet.Cells[1, 2].Value);
        Assert.Equal(45.5, sheet.Cells[2, 1].Value);
        Assert.Null(sheet.Cells[2, 2].Value);
    }

    [Fact]
    public void ImportedFileSavesAsAWorkbookThatReopensWithTheSameCells()
    {
        // The GUID gives each run its own folder, which is deleted recursively at the end.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alrimex-save-" + Guid.NewGuid().ToString("N"))).FullName;
        var csv = Path.Combine(folder, "people.csv");
        File.WriteAllText(csv, "name,age,code\nAnn,31,007\n");
        using (var window = new frmSpreadsheetGear(csv))
        {
            Assert.Equal("people.csv", window.Text);
            // Column 3 lies beyond the CSV's three columns; a leap-day date checks that dates
            // survive the save.
            SpreadsheetFiles.SetLiteral(window.Workbook.Worksheets[0], 1, 3, new DateTime(2020, 2, 29));
            window.SaveAs(Path.Combine(folder, "people.xlsx"));
            Assert.Equal("people.xlsx", window.Text);
        }
        var sheet = SpreadsheetFiles.Open(Factory.GetWorkbookSet(System.Globalization.CultureInfo.InvariantCulture), Path.Combine(folder, "people.xlsx")).Worksheets[0];
        Assert.Equal(("people", "Ann", 31.0, "007"), (sheet.Name, sheet.Cells[1, 0].Value, sheet.Cells[1, 1].Value, sheet.Cells[1, 2].Value));
        // The xlsx cell comes back as the date's serial number, and its number format marks it as
        // a date.
        Assert.Equal(new DateTime(2020, 2, 29).ToOADate(), sheet.Cells[1, 3].Value);
        Assert.Equal(NumberFormatType.DateTime, sheet.Cells[1, 3].NumberFormatType);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TypingIntoACellEditsItAndSaveAsFollowsTheActiveWindow()
    {
        using var main = new frmMain([]);
        main.Show();
        // Save As is in the first top-level menu and stays disabled while no document is shown.
        var saveAs = ((ToolStripMenuItem)main.MainMenuStrip!.Items[0]).DropDownItems["saveAsMenuItem"]!;
        Assert.False(saveAs.Enabled);
        var window = new frmSpreadsheetGear(null);
        main.ShowDocument(window);
        Assert.True(saveAs.Enabled);
        // "h" is the Help menu's access key; in a cell it is the start of an entry.
        var message = Message.Create(window.View.Handle, 0x0102, (IntPtr)'h', IntPtr.Zero);
        Assert.Equal(PreProcessControlState.MessageNeeded, window.View.PreProcessControlMessage(ref message));
        main.Close();
    }
}
