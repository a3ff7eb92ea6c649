using AlriMex.UI;
using SpreadsheetGear;
using Xunit;

namespace AlriMex.Tests;

public class WorksheetTests
{
    [Fact]
    public void CsvOpensWithNumbersAsNumbersAndCodesAsText()
    {
        var path = Path.Combine(Path.GetTempPath(), "people.csv");
        File.WriteAllText(path, "name,age,code\nAnn,31,007\nBob,45.5,\n");
        var book = SpreadsheetFiles.Open(Factory.GetWorkbookSet(System.Globalization.CultureInfo.InvariantCulture), path);
        var sheet = book.Worksheets[0];
        Assert.Equal("people", sheet.Name);
        Assert.Equal("name", sheet.Cells[0, 0].Value);
        Assert.Equal(31.0, sheet.Cells[1, 1].Value);
        Assert.Equal("007", sheet.Cells[1, 2].Value);
        Assert.Equal(45.5, sheet.Cells[2, 1].Value);
        Assert.Null(sheet.Cells[2, 2].Value);
    }
}
