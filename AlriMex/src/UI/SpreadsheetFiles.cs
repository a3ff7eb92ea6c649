/*
 * Opens a spreadsheet path into a SpreadsheetGear workbook set. Natively read formats open
 * directly, while CSV, TSV, TAB and .xlsb files are read row by row through ExcelDataReader and
 * written as constants into a new workbook, one sheet per result set.
 */
namespace AlriMex.UI;

#region Using Directives

using System;
using System.IO;
using System.Linq;

#endregion

/// <summary>Opens spreadsheet files; text tables and .xlsb files are parsed by ExcelDataReader and copied into SpreadsheetGear workbooks.</summary>
internal static class SpreadsheetFiles
{
  /// <summary>
  /// Both checks compare case-sensitively, so callers pass a lowercased extension. Of the openable
  /// types, only .xls, .xlsx and .xlsm are not reported as imported.
  /// </summary>
  internal static bool CanOpen(string extension) => extension is ".xls" or ".xlt" or ".csv" or ".tsv" or ".tab" or ".xlsx" or ".xltx" or ".xlsm" or ".xltm" or ".xlsb";
  internal static bool Imported(string extension) => extension is ".csv" or ".tsv" or ".tab" or ".xlt" or ".xlsb" or ".xltx" or ".xltm";

  internal static SpreadsheetGear.IWorkbook Open(SpreadsheetGear.IWorkbookSet set, string path)
  {
    var extension = Path.GetExtension(path).ToLowerInvariant();
    if (extension is not (".csv" or ".tsv" or ".tab" or ".xlsb"))
      return set.Workbooks.Open(path);

    // Makes the legacy ANSI code pages available to GetEncoding. The fallback encoding below
    // throws on unmappable bytes instead of substituting characters.
    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    using var input = File.OpenRead(path);
    var csv = extension != ".xlsb";
    using var reader = csv
      ? ExcelDataReader.ExcelReaderFactory.CreateCsvReader(input, new()
      {
        AutodetectSeparators = extension is ".tab" or ".tsv" ? ['\t'] : [',', ';'],
        FallbackEncoding = System.Text.Encoding.GetEncoding(
          System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage,
          System.Text.EncoderFallback.ExceptionFallback,
          System.Text.DecoderFallback.ExceptionFallback),
      })
      : ExcelDataReader.ExcelReaderFactory.CreateReader(input);

    var book = set.Workbooks.Add();
    try
    {
      var sheetNumber = 0;
      do
      {
        if (reader.FieldCount > 16384)
          throw new InvalidDataException("The table exceeds Excel's column limit.");

        // The post-increment yields the old count, so the first result set fills the sheet a new
        // workbook already has, and each later one adds a sheet.
        var sheet = sheetNumber++ is var index && index == 0 ? book.Worksheets[0] : book.Worksheets.Add();
        sheet.Name = SheetName(string.IsNullOrEmpty(reader.Name) ? Path.GetFileNameWithoutExtension(path) : reader.Name, book, sheet);
        var rows = 0;
        while (reader.Read())
        {
          // The limit is checked before writing, so a table of exactly 1,048,576 rows loads and
          // the next row throws.
          if (rows >= 1048576)
            throw new InvalidDataException("The table exceeds Excel's row limit.");

          for (var column = 0; column < reader.FieldCount; column++)
            SetLiteral(sheet, rows, column, csv ? CsvValue(reader.GetString(column)) : reader.GetValue(column));
          rows++;
        }
      } while (reader.NextResult());
      return book;
    }
    catch
    {
      // Closing the half-built workbook keeps a failed import out of the set, and the rethrow
      // keeps the original exception.
      book.Close();
      throw;
    }
  }

  /// <summary>Writes constants only, so imported values never become live formulas; booleans become logical values, dates numbers with a date format, and other values numbers.</summary>
  internal static void SetLiteral(SpreadsheetGear.IWorksheet sheet, int row, int column, object value)
  {
    var values = (SpreadsheetGear.Advanced.Cells.IValues)sheet;
    if (value is null) return;
    if (value is string text) values.SetText(row, column, text);
    else if (value is bool logical) values.SetLogical(row, column, logical);
    else if (value is DateTime date)
    {
      values.SetNumber(row, column, date.ToOADate());
      sheet.Cells[row, column].NumberFormat = "yyyy-mm-dd hh:mm:ss";
    }
    else
      values.SetNumber(row, column, Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
  }

  private static object CsvValue(string value)
  {
    if (string.IsNullOrEmpty(value)) return null;
    // Long digit runs stay text so that no digits are lost.
    if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^[+-]?\d{16,}$")) return value;
    double number;
    // Only plain decimal or exponent forms with no surrounding spaces and no leading zero become
    // numbers. "0.5", ".5" and "1e5" convert, while " 12", "007", "1,000" and "1e400" stay text;
    // "1e400" stays text because it parses to infinity.
    return value == value.Trim()
      && !System.Text.RegularExpressions.Regex.IsMatch(value, @"^[+-]?0\d")
      && System.Text.RegularExpressions.Regex.IsMatch(value, @"^[+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?$")
      && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)
      && !double.IsNaN(number) && !double.IsInfinity(number) ? number : value;
  }

  internal static string SheetName(string name, SpreadsheetGear.IWorkbook book, SpreadsheetGear.IWorksheet current)
  {
    // Brackets, colon, asterisk, question mark and slashes become underscores, and apostrophes are
    // trimmed from both ends.
    name = System.Text.RegularExpressions.Regex.Replace(name, @"[\[\]:*?/\\]", "_").Trim('\'');
    if (name.Length == 0) name = "Data";
    name = name[..Math.Min(name.Length, 31)];
    var baseName = name;
    var number = 1;
    // The sheet being named is skipped so it cannot clash with itself, and the comparison ignores
    // case. The suffix counts up from 2 and the base is cut so the total stays within 31
    // characters: a taken 31-character name becomes its first 29 characters plus " 2".
    while (book.Worksheets.Cast<SpreadsheetGear.IWorksheet>().Any(sheet => !ReferenceEquals(sheet, current)
      && sheet.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
    {
      var suffix = " " + ++number;
      name = baseName[..Math.Min(baseName.Length, 31 - suffix.Length)] + suffix;
    }
    return name;
  }
}
