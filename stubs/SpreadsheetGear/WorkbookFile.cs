// Stand-in for the SpreadsheetGear component (not served by any registry): reads .xls/.xlsx files
// with ExcelDataReader and writes .xlsx files with DocumentFormat.OpenXml.
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;

namespace SpreadsheetGear
{
    internal static class WorkbookFile
    {
        /// <summary>
        /// Only each cell's value and number format come from the file, along with sheet names and
        /// zero-height rows or zero-width columns, which are marked hidden; formulas, fonts and
        /// other styling are dropped, whereas SpreadsheetGear keeps formulas when it opens a
        /// workbook.
        /// </summary>
        internal static Workbook Read(WorkbookSet set, string path)
        {
            using var input = File.OpenRead(path);
            using var reader = ExcelReaderFactory.CreateReader(input);
            var book = new Workbook(set, Path.GetFullPath(path));
            do
            {
                var sheet = new Worksheet(book, reader.Name is { Length: > 0 } name ? name : "Sheet" + (book.Sheets.Count + 1));
                book.Sheets.Add(sheet);
                for (var row = 0; reader.Read(); row++)
                {
                    if (reader.RowHeight == 0) sheet.HiddenRows.Add(row);
                    for (var column = 0; column < reader.FieldCount; column++)
                    {
                        var format = reader.GetNumberFormatString(column);
                        var value = reader.GetValue(column);
                        // Dates are stored as 1900-system serial numbers and Date1904 stays false,
                        // so a workbook saved in the 1904 date system does not keep that setting,
                        // as it would when SpreadsheetGear opens it.
                        if (value is DateTime date) value = date.ToOADate();
                        else if (value is not (null or string or bool or double)) value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        if (value != null) sheet.Store(row, column, value);
                        if (format != null && !format.Equals("General", StringComparison.OrdinalIgnoreCase)) sheet.StoreFormat(row, column, format);
                    }
                }
                for (var column = 0; column < reader.FieldCount; column++)
                    if (reader.GetColumnWidth(column) == 0) sheet.HiddenColumns.Add(column);
            } while (reader.NextResult());
            return book;
        }

        /// <summary>
        /// Only values, number formats, hidden rows and columns, sheet names and Date1904 are
        /// written; AutoFilterMode, ProtectContents and ProtectionMode are not saved, unlike
        /// SpreadsheetGear, which writes them to the file.
        /// </summary>
        internal static void Write(Workbook book, Stream stream)
        {
            using var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
            var workbookPart = document.AddWorkbookPart();
            var formats = book.Sheets.SelectMany(s => s.Data.Values).Select(c => c.Format).OfType<string>()
                .Where(f => !f.Equals("General", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
            var styles = workbookPart.AddNewPart<WorkbookStylesPart>();
            styles.Stylesheet = Styles(formats);
            var sheets = new Sheets();
            foreach (var sheet in book.Sheets)
            {
                var part = workbookPart.AddNewPart<WorksheetPart>();
                var data = new SheetData();
                foreach (var row in sheet.Data.Where(p => p.Value.Value != null || p.Value.Format != null).GroupBy(p => p.Key.Row).OrderBy(g => g.Key))
                {
                    var line = new Row { RowIndex = (uint)row.Key + 1 };
                    if (sheet.HiddenRows.Contains(row.Key)) line.Hidden = true;
                    foreach (var pair in row.OrderBy(p => p.Key.Column))
                        line.Append(Cell(pair.Key.Row, pair.Key.Column, pair.Value, formats));
                    data.Append(line);
                }
                var worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet();
                if (sheet.HiddenColumns.Count > 0)
                    worksheet.Append(new Columns(sheet.HiddenColumns.OrderBy(c => c).Select(c =>
                        new Column { Min = (uint)c + 1, Max = (uint)c + 1, Width = 0, Hidden = true, CustomWidth = true })));
                worksheet.Append(data);
                part.Worksheet = worksheet;
                sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(part), SheetId = (uint)sheets.ChildElements.Count + 1, Name = sheet.Name });
            }
            workbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook(
                new WorkbookProperties { Date1904 = book.Date1904 }, sheets);
        }

        private static Cell Cell(int row, int column, CellData data, List<string> formats)
        {
            var cell = new Cell { CellReference = ColumnName(column) + (row + 1).ToString(CultureInfo.InvariantCulture) };
            if (data.Format != null && formats.IndexOf(data.Format) is var index and >= 0) cell.StyleIndex = (uint)index + 1;
            switch (data.Value)
            {
                case double number:
                    cell.CellValue = new CellValue(number.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case bool logical:
                    cell.DataType = CellValues.Boolean;
                    cell.CellValue = new CellValue(logical ? "1" : "0");
                    break;
                case ValueError error:
                    cell.DataType = CellValues.Error;
                    cell.CellValue = new CellValue(Range.Text(error));
                    break;
                case string text:
                    cell.DataType = CellValues.InlineString;
                    cell.InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
                    break;
            }
            return cell;
        }

        /// <summary>Style 0 is General; style n + 1 applies the n-th custom number format (ids from 164).</summary>
        private static Stylesheet Styles(List<string> formats) => new(
            new NumberingFormats(formats.Select((f, i) => new NumberingFormat { NumberFormatId = (uint)(164 + i), FormatCode = f })),
            new Fonts(new DocumentFormat.OpenXml.Spreadsheet.Font()),
            new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
            new Borders(new Border()),
            new CellStyleFormats(new CellFormat()),
            new CellFormats(new[] { new CellFormat() }.Concat(formats.Select((_, i) =>
                new CellFormat { NumberFormatId = (uint)(164 + i), ApplyNumberFormat = true }))));

        internal static string ColumnName(int column)
        {
            var name = "";
            for (column++; column > 0; column = (column - 1) / 26) name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }
    }
}
