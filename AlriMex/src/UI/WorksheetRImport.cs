/*
 * Turns a worksheet, or the part of it that is selected, into an R script that rebuilds the data
 * as a data frame. It also edits R scripts that refer to the data file it writes. Describe finds
 * occupied bounds through Bounds, which handles AutoFilter-hidden rows by trying a filter-free
 * sheet copy, a saved package or direct row scans. It returns options whose delegate later calls
 * WriteScript under the caller's lock. WriteScript reads cells in blocks through ForEachCell,
 * classifies each with Classify, picks column types from the counts with TypeOf, writes a CSV of
 * R-ready values and returns R code that reads it back. The format caches and the shared typeCell
 * are static state kept behind locks.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SpreadsheetGear;
using SpreadsheetGear.Advanced.Cells;
using AlriMex.R;

namespace AlriMex.UI;

internal static class WorksheetRImport
{
    /// <summary>
    /// Texts returned in the Text slot of Selected when no source can be built; every branch of
    /// Selected returns either a source with null text or a null source with one of these texts.
    /// </summary>
    internal const string NoSelection = "no selection";
    internal const string OneRectangle = "select one rectangle, or whole columns or rows";
    internal const string NoDataInSelection = "no data in the selection";

    /// <summary>
    /// Milliseconds in one day; date serials are multiplied by it so that a fractional day becomes
    /// a whole millisecond count, e.g. a serial of 0.5 gives 43,200,000.
    /// </summary>
    private const long DayMilliseconds = 86_400_000L;
    /// <summary>
    /// One cell of a private invariant-culture workbook, created on first use by SectionType and
    /// reused to ask SpreadsheetGear the type of a format section; it is only touched while the
    /// sectionTypes lock is held.
    /// </summary>
    private static IRange? typeCell;
    /// <summary>
    /// Token written for NA in the CSV and passed to read.csv as na.strings. WriteScript
    /// percent-escapes every % in text, so a cell whose text is %NA is written as %25NA and cannot
    /// be read back as missing.
    /// </summary>
    private const string MissingValue = "%NA";
    /// <summary>
    /// Longest run of UTF-16 code units that RString puts into one R string literal; longer values
    /// are split.
    /// </summary>
    private const int LiteralPiece = 2000;
    /// <summary>
    /// Exact opening of the reader call that WriteScript emits; ReadsAsImport looks for this text
    /// immediately before a path literal.
    /// </summary>
    private const string ReaderStart = "utils::read.csv(file(";
    /// <summary>
    /// Opening text of the marker line that names a script's data file, found on the first line or
    /// on the second after a shebang.
    /// </summary>
    internal const string DataFileMarker = "# AlriMex worksheet data: ";

    /// <summary>
    /// Trimmed cell texts read as missing. They are matched case-sensitively, so NA is missing
    /// while na falls through to AnyCaseWords.
    /// </summary>
    private static readonly HashSet<string> ExactMarkers = new(StringComparer.Ordinal)
    {
        "*", "* (missing)", ".", "NA", "N/A", "NaN", "NULL", "MISSING"
    };

    /// <summary>
    /// Marker words in any letter case. A text matching here but not ExactMarkers becomes
    /// Kind.Word, which is NA in typed columns but kept as text in character columns.
    /// </summary>
    private static readonly HashSet<string> AnyCaseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "NA", "N/A", "NaN", "NULL", "MISSING"
    };

    /// <summary>
    /// Decimal or exponent notation with an optional sign, where the fraction may lack digits on
    /// one side of the point (1. and .5 both match); spaces, thousands separators and hex do not
    /// match.
    /// </summary>
    private static readonly Regex NumericPattern = new(
        @"^[+-]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][+-]?[0-9]+)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a zero followed by another digit after an optional sign, such as 007 or -01; such
    /// text is not taken as a number, while 0, 0.5 and 0e3 are.
    /// </summary>
    private static readonly Regex LeadingZero = new(@"^[+-]?0[0-9]", RegexOptions.CultureInvariant);

    /// <summary>
    /// A bracketed condition of a format section, such as [&gt;=100] or [&lt;-1.5]; group 1 holds
    /// the comparison and group 2 the bound.
    /// </summary>
    private static readonly Regex Condition = new(
        @"^(<=|>=|<>|<|>|=)\s*([+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Cache of parsed formats, capped at 10,000 entries like sectionTypes below; once a cache is
    /// full, new results are still computed but not stored.
    /// </summary>
    private static readonly Dictionary<string, Sections> parsedFormats = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, NumberFormatType> sectionTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Closing texts accepted after the path literal by ReadsAsImport, in double-quoted and
    /// single-quoted form.
    /// </summary>
    private static readonly string[] ReaderEnds = [", encoding = \"native.enc\")", ", encoding = 'native.enc')"];

    /// <summary>
    /// Recalculates first when the workbook set is not on automatic calculation, so the values read
    /// reflect current formulas. The whole-sheet and selected sources are built here, but their
    /// scripts are only written later through the delegate made in Data.
    /// </summary>
    internal static WorksheetRImportOptions Describe(IWorksheet sheet, IRange selection, Func<Func<string>, string> withLock)
    {
        IWorkbookSet set = sheet.Workbook.WorkbookSet;
        if (set.Calculation != Calculation.Automatic)
        {
            set.Calculate();
        }

        WorksheetRSource? entire = Entire(sheet);
        var (selected, text) = Selected(sheet, selection, entire);
        return new WorksheetRImportOptions(
            sheet.Name,
            entire == null ? null : Data(entire, withLock),
            selected == null ? null : Data(selected, withLock),
            text);
    }

    /// <summary>
    /// Bundles a source's shape and heading guess with a delegate. The CSV and script are produced
    /// only when the delegate is invoked, and withLock wraps that call so the caller decides what
    /// is held while cells are read and the file is written.
    /// </summary>
    private static WorksheetRData Data(WorksheetRSource source, Func<Func<string>, string> withLock) => new(
        source.LabelAreas,
        source.Rows.Length,
        source.Columns.Length,
        SuggestHeadings(source),
        (headers, format, friendly, folder) => withLock(() => WriteScript(source, headers, format, friendly, folder)));

    /// <summary>
    /// Covers every row and column between the first and last occupied cells of the used range, or
    /// is null when Bounds finds no values.
    /// </summary>
    internal static WorksheetRSource? Entire(IWorksheet sheet)
    {
        (int top, int bottom, int left, int right)? bounds = Bounds(sheet.UsedRange);
        return bounds is (int top, int bottom, int left, int right)
            ? new WorksheetRSource(sheet, Span(top, bottom), Span(left, right))
            : null;
    }

    /// <summary>
    /// A whole-sheet area, or whole columns or whole rows covering the sheet, map to the entire
    /// source. Whole columns or whole rows keep exactly the chosen lines and trim the other axis to
    /// occupied data, and any other shape must be a single rectangle. The rows and columns of the
    /// resulting source need not be contiguous.
    /// </summary>
    internal static (WorksheetRSource? Source, string? Text) Selected(
        IWorksheet sheet, IRange? selection, WorksheetRSource? entire)
    {
        if (selection == null || selection.AreaCount == 0)
        {
            return (null, NoSelection);
        }

        IRange cells = sheet.Cells;
        var areas = Enumerable.Range(0, selection.AreaCount).Select(i => selection.Areas[i]).ToList();
        IRange used = sheet.UsedRange;
        // One area spanning the entire sheet overrides all the other areas.
        if (areas.Any(area => area.RowCount == cells.RowCount && area.ColumnCount == cells.ColumnCount))
        {
            return entire != null ? (entire, null) : (null, NoDataInSelection);
        }

        // Every area is whole columns: the columns are merged across areas, deduplicated and
        // sorted, e.g. areas C:D and B:C give 1, 2, 3.
        if (areas.All(area => area.RowCount == cells.RowCount))
        {
            int[] columns = areas.SelectMany(area => Enumerable.Range(area.Column, area.ColumnCount))
                .Distinct().Order().ToArray();
            if (columns.Length == cells.ColumnCount)
            {
                return entire != null ? (entire, null) : (null, NoDataInSelection);
            }

            // Rows span from the topmost to the bottommost occupied row found in any run of the
            // selected columns, searched only within the used range's rows; the selected columns
            // are kept even where they are empty.
            int first = int.MaxValue, last = -1;
            foreach ((int within, int bound) in WorksheetRSource.Runs(columns))
            {
                if (Bounds(cells[used.Row, within, used.Row + used.RowCount - 1, bound]) is (int top, int bottom, int _, int _))
                {
                    first = Math.Min(first, top);
                    last = Math.Max(last, bottom);
                }
            }

            return last >= 0
                ? (new WorksheetRSource(sheet, Span(first, last), columns), null)
                : (null, NoDataInSelection);
        }

        // Every area is whole rows: the selected rows are kept only between the first and last
        // occupied rows, and the columns span the occupied width across all runs. E.g. selected
        // rows 2 to 9 with data only in rows 4 to 6 keep rows 4 to 6.
        if (areas.All(area => area.ColumnCount == cells.ColumnCount))
        {
            int[] rows = areas.SelectMany(area => Enumerable.Range(area.Row, area.RowCount))
                .Distinct().Order().ToArray();
            if (rows.Length == cells.RowCount)
            {
                return entire != null ? (entire, null) : (null, NoDataInSelection);
            }

            int top = int.MaxValue, bottom = -1, left = int.MaxValue, right = -1;
            foreach ((int within, int through) in WorksheetRSource.Runs(rows))
            {
                if (Bounds(cells[within, used.Column, through, used.Column + used.ColumnCount - 1]) is (int block, int end, int first, int last))
                {
                    top = Math.Min(top, block);
                    bottom = Math.Max(bottom, end);
                    left = Math.Min(left, first);
                    right = Math.Max(right, last);
                }
            }

            return bottom >= 0
                ? (new WorksheetRSource(sheet, rows.Where(row => row >= top && row <= bottom).ToArray(), Span(left, right)), null)
                : (null, NoDataInSelection);
        }

        // Several areas that are neither all whole rows nor all whole columns are refused.
        if (areas.Count != 1)
        {
            return (null, OneRectangle);
        }

        // The rectangle is clipped to the used range only to test for data; when data exists, the
        // source is the whole rectangle as selected, empty margins included.
        IRange area = areas[0];
        int beginRow = Math.Max(area.Row, used.Row);
        int endRow = Math.Min(area.Row + area.RowCount, used.Row + used.RowCount) - 1;
        int beginColumn = Math.Max(area.Column, used.Column);
        int endColumn = Math.Min(area.Column + area.ColumnCount, used.Column + used.ColumnCount) - 1;
        return beginRow <= endRow && beginColumn <= endColumn
                && Bounds(cells[beginRow, beginColumn, endRow, endColumn]) != null
            ? (new WorksheetRSource(sheet, Span(area.Row, area.Row + area.RowCount - 1), Span(area.Column, area.Column + area.ColumnCount - 1)), null)
            : (null, NoDataInSelection);
    }

    /// <summary>
    /// Consecutive indices from first through last inclusive; e.g. 3 and 5 give 3, 4, 5.
    /// </summary>
    private static int[] Span(int first, int last) => Enumerable.Range(first, last - first + 1).ToArray();

    /// <summary>
    /// Returns the zero-based inclusive rectangle of occupied cells within range, or null. Without
    /// AutoFilter, Find on the values is enough. With AutoFilter, a copy of the sheet with the
    /// filter cleared is tried first; when that route fails, the Find result is widened by scanning
    /// the hidden row runs directly.
    /// </summary>
    private static (int Top, int Bottom, int Left, int Right)? Bounds(IRange range)
    {
        if (!range.Worksheet.AutoFilterMode)
        {
            return FoundBounds(range);
        }

        if (TryCopyBounds(range, out (int Top, int Bottom, int Left, int Right)? copied))
        {
            return copied;
        }

        (int Top, int Bottom, int Left, int Right)? bounds = FoundBounds(range);
        // Fallback: start from the Find bounds, then widen them with whatever the hidden row runs
        // contain.
        IRange cells = range.Worksheet.Cells;
        int last = range.Row + range.RowCount - 1;
        int left = range.Column;
        int right = range.Column + range.ColumnCount - 1;
        var hidden = new List<(int Top, int Bottom)>();
        long hiddenCells = 0;

        // Collects maximal runs of hidden rows within range. After a run, row is set to the run's
        // last row, so the row++ below moves past it.
        for (int row = range.Row; row <= last;)
        {
            if (cells[row, 0].EntireRow.Hidden)
            {
                int through = row;
                while (through < last && cells[through + 1, 0].EntireRow.Hidden)
                {
                    through++;
                }

                hidden.Add((row, through));
                hiddenCells += through - row + 1;
                row = through;
            }

            row++;
        }

        // hiddenCells counts hidden rows; multiplied by the width it gives the number of cells to
        // scan. Up to one million, each run is read as block values by ScannedBounds; e.g. 2,000
        // hidden rows by 600 columns make 1,200,000 and take the row-by-row path below.
        if (hiddenCells * range.ColumnCount <= 1_000_000L)
        {
            foreach ((int top, int bottom) in hidden)
            {
                if (ScannedBounds(cells[top, left, bottom, right]) is (int block, int end, int blockLeft, int blockRight))
                {
                    IncludeBounds(block, end, blockLeft, blockRight);
                }
            }

            return bounds;
        }

        // Row-by-row path: RowEnd gives each hidden row's leftmost and rightmost values, and each
        // hidden column of range is also checked through IValues, widening that row's extent when
        // it holds a value.
        int[] columns = Enumerable.Range(left, range.ColumnCount)
            .Where(column => cells[0, column].EntireColumn.Hidden).ToArray();
        IValues values = (IValues)range.Worksheet;
        foreach ((int top, int bottom) in hidden)
        {
            for (int row = top; row <= bottom; row++)
            {
                int? rowLeft = RowEnd(cells, row, left, right, false);
                int? rowRight = rowLeft != null ? RowEnd(cells, row, left, right, true) : null;
                foreach (int column in columns)
                {
                    if (values[row, column] != null)
                    {
                        rowLeft = Math.Min(rowLeft ?? column, column);
                        rowRight = Math.Max(rowRight ?? column, column);
                    }
                }

                if (rowLeft is int hiddenLeft && rowRight is int hiddenRight)
                {
                    IncludeBounds(row, row, hiddenLeft, hiddenRight);
                }
            }
        }

        return bounds;

        // Widens the captured bounds to take in the given rectangle, or starts them when nothing
        // was found yet.
        void IncludeBounds(int fromRow, int toRow, int fromColumn, int toColumn)
        {
            bounds = bounds is (int t, int b, int l, int r)
                ? (Math.Min(t, fromRow), Math.Max(b, toRow), Math.Min(l, fromColumn), Math.Max(r, toColumn))
                : (fromRow, toRow, fromColumn, toColumn);
        }
    }

    /// <summary>
    /// Finds a row's outermost value from one side. It is the edge cell itself if that holds a
    /// value; otherwise it is the cell reached by EndRight from the left edge or by EndLeft from
    /// the right edge, accepted only when it holds a value and lies between first and last. Null
    /// means nothing was found this way.
    /// </summary>
    private static int? RowEnd(IRange cells, int row, int first, int last, bool fromRight)
    {
        IRange cell = cells[row, fromRight ? last : first];
        if (cell.Value != null)
        {
            return cell.Column;
        }

        IRange extreme = fromRight ? cell.EndLeft : cell.EndRight;
        return extreme.Value != null && extreme.Column >= first && extreme.Column <= last
            ? extreme.Column
            : null;
    }

    /// <summary>
    /// Copies the sheet into a temporary invariant-culture workbook with manual calculation and
    /// tries to turn AutoFilter off there, leaving the original sheet unchanged. True means bounds
    /// is final, with null standing for no data; false sends Bounds to its fallback. Any exception
    /// except OutOfMemoryException counts as failure, and the temporary workbook is closed in every
    /// case.
    /// </summary>
    private static bool TryCopyBounds(IRange range, out (int Top, int Bottom, int Left, int Right)? bounds)
    {
        bounds = null;
        int top = range.Row;
        int bottom = range.Row + range.RowCount - 1;
        int left = range.Column;
        int right = range.Column + range.ColumnCount - 1;
        IWorkbook temporary = Factory.GetWorkbook(CultureInfo.InvariantCulture);
        try
        {
            temporary.WorkbookSet.Calculation = Calculation.Manual;
            IWorksheet copy = (IWorksheet)range.Worksheet.CopyAfter(temporary.Worksheets[0]);
            try
            {
                // A protected copy gets ProtectionMode set before AutoFilterMode is cleared. An
                // InvalidOperationException from either step is swallowed, and the check below
                // picks the route.
                if (copy.ProtectContents)
                {
                    copy.ProtectionMode = true;
                }

                copy.AutoFilterMode = false;
            }
            catch (InvalidOperationException)
            {
            }

            // With the filter cleared, the Find-based bounds are taken on the same coordinates in
            // the copy.
            if (!copy.AutoFilterMode)
            {
                bounds = FoundBounds(copy.Cells[top, left, bottom, right]);
                return true;
            }

            // With the filter still on, every cell is scanned through IValues when the range holds
            // at most fifty million cells.
            if ((long)range.RowCount * range.ColumnCount <= 50_000_000L)
            {
                bounds = ValueBounds((IValues)copy, top, bottom, left, right);
                return true;
            }

            // For larger ranges, the temporary workbook's own first sheet is deleted, so the saved
            // package holds just the copy, as TrySavedBounds requires.
            temporary.Worksheets[0].Delete();
            return TrySavedBounds(temporary, top, bottom, left, right, out bounds);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return false;
        }
        finally
        {
            temporary.Close();
        }
    }

    /// <summary>
    /// Visits each cell in row order through IValues and keeps the smallest and largest row and
    /// column of the non-null values; returns null when every cell is empty.
    /// </summary>
    private static (int Top, int Bottom, int Left, int Right)? ValueBounds(
        IValues values, int top, int bottom, int left, int right)
    {
        int firstRow = int.MaxValue, lastRow = -1, firstColumn = int.MaxValue, lastColumn = -1;
        for (int row = top; row <= bottom; row++)
        {
            for (int column = left; column <= right; column++)
            {
                if (values[row, column] != null)
                {
                    firstRow = Math.Min(firstRow, row);
                    lastRow = Math.Max(lastRow, row);
                    firstColumn = Math.Min(firstColumn, column);
                    lastColumn = Math.Max(lastColumn, column);
                }
            }
        }

        return lastRow >= 0 ? (firstRow, lastRow, firstColumn, lastColumn) : null;
    }

    /// <summary>
    /// Saves the workbook as an Open XML package in memory and streams its single worksheet part. A
    /// cell counts as occupied when it has a v, f or is child. Row and cell r attributes give
    /// positions, and where one is absent the position continues from the previous row or cell.
    /// Returns false when there is not exactly one worksheet part, a cell reference cannot be read,
    /// or parsing throws; otherwise true, with bounds limited to the given rectangle or null.
    /// </summary>
    private static bool TrySavedBounds(
        IWorkbook book, int firstRow, int lastRow, int firstColumn, int lastColumn,
        out (int Top, int Bottom, int Left, int Right)? bounds)
    {
        bounds = null;
        int workboundsFirst = int.MaxValue, workboundsLast = -1, workboundFirst = int.MaxValue, workboundLast = -1;
        try
        {
            using var archive = new ZipArchive(
                new MemoryStream(book.SaveToMemory(FileFormat.OpenXMLWorkbook)), ZipArchiveMode.Read);
            // Worksheet parts are the entries under xl/worksheets/ that end in .xml, excluding
            // relationship parts.
            ZipArchiveEntry[] worksheets = archive.Entries.Where(entry =>
                entry.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal)
                    && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)
                    && !entry.FullName.Contains("/_rels/", StringComparison.Ordinal)).ToArray();
            if (worksheets.Length != 1)
            {
                return false;
            }

            using XmlReader reader = XmlReader.Create(worksheets[0].Open(), new XmlReaderSettings
            {
                IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit
            });
            // row and column are zero-based positions of the current row and cell. inside is true
            // between a non-empty c start tag and its end tag, and formula records whether that
            // cell had a v, f or is child.
            int row = -1, column = -1;
            bool inside = false, formula = false, sheetData = false;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case "sheetData":
                            sheetData = true;
                            break;
                        case "row" when sheetData:
                            string? rowReference = reader.GetAttribute("r");
                            // The r attribute is one-based, so r="5" gives row 4.
                            // NumberStyles.None rejects signs and spaces, and a parse failure ends
                            // in the catch below.
                            row = rowReference == null ? row + 1 : int.Parse(rowReference, NumberStyles.None, CultureInfo.InvariantCulture) - 1;
                            column = -1;
                            break;
                        case "c" when sheetData:
                            string? cellReference = reader.GetAttribute("r");
                            // A reference such as C7 gives column 2 through CellColumn; a negative
                            // result rejects the whole package.
                            column = cellReference == null ? column + 1 : CellColumn(cellReference);
                            if (column < 0)
                            {
                                return false;
                            }

                            // An empty c element has no children, so it never counts as occupied.
                            inside = !reader.IsEmptyElement;
                            formula = false;
                            break;
                        case "v" or "f" or "is" when inside:
                            formula = true;
                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // Nothing after sheetData holds cells, so reading stops there.
                    if (reader.LocalName == "sheetData")
                    {
                        break;
                    }

                    if (reader.LocalName == "c" && inside)
                    {
                        inside = false;
                        if (formula && row >= firstRow && row <= lastRow && column >= firstColumn && column <= lastColumn)
                        {
                            workboundsFirst = Math.Min(workboundsFirst, row);
                            workboundsLast = Math.Max(workboundsLast, row);
                            workboundFirst = Math.Min(workboundFirst, column);
                            workboundLast = Math.Max(workboundLast, column);
                        }
                    }
                }
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return false;
        }

        bounds = workboundsLast >= 0 ? (workboundsFirst, workboundsLast, workboundFirst, workboundLast) : null;
        return true;
    }

    /// <summary>
    /// Reads the leading uppercase letters of a cell reference as bijective base 26 and returns the
    /// zero-based column, e.g. for AB12, A gives 1, then 1*26+2 = 28, and the result is 27. Returns
    /// -1 when there are no uppercase letters, nothing follows the letters, or the value exceeds
    /// 16384.
    /// </summary>
    private static int CellColumn(string reference)
    {
        int value = 0, index = 0;
        while (index < reference.Length && reference[index] is >= 'A' and <= 'Z')
        {
            value = value * 26 + reference[index++] - 'A' + 1;
        }

        return index == 0 || index == reference.Length || value > 16384 ? -1 : value - 1;
    }

    /// <summary>
    /// Uses four whole-value Find searches for any value; each search starts after the given cell
    /// and wraps around. Searching forward in row order from the bottom-right corner reaches the
    /// first occupied cell, giving the top row. Searching backward from the top-left reaches the
    /// last one, giving the bottom row, and the column-order searches give the left and right
    /// columns. When the first search finds nothing the range is empty; otherwise the other three
    /// are taken to succeed.
    /// </summary>
    private static (int Top, int Bottom, int Left, int Right)? FoundBounds(IRange range)
    {
        IRange topLeft = range[0, 0];
        IRange bottomRight = range[range.RowCount - 1, range.ColumnCount - 1];
        IRange? first = Occupied(bottomRight, SearchOrder.ByRows, SearchDirection.Next);
        if (first == null)
        {
            return null;
        }

        IRange? lastRow = Occupied(topLeft, SearchOrder.ByRows, SearchDirection.Previous);
        IRange? firstColumn = Occupied(bottomRight, SearchOrder.ByColumns, SearchDirection.Next);
        IRange? lastColumn = Occupied(topLeft, SearchOrder.ByColumns, SearchDirection.Previous);
        return (first.Row, lastRow!.Row, firstColumn!.Column, lastColumn!.Column);

        IRange? Occupied(IRange after, SearchOrder order, SearchDirection direction) =>
            range.Find("*", after, FindLookIn.Values, LookAt.Whole, order, direction, false);
    }

    /// <summary>
    /// Reads the range in blocks of at most max(1, 16384 / columns) rows, so each Value call covers
    /// about 16,384 cells; e.g. 300 columns are read 54 rows at a time. A multi-cell block's Value
    /// is an object[,] and a single cell's is the value itself. Here last tracks the bottom row and
    /// bottom tracks the right column, and they are returned in Top, Bottom, Left, Right order.
    /// </summary>
    private static (int Top, int Bottom, int Left, int Right)? ScannedBounds(IRange range)
    {
        int top = int.MaxValue, first = int.MaxValue, bottom = -1, last = -1;
        IRange cells;
        cells = range.Worksheet.Cells;
        int columns = range.ColumnCount;
        int blockLimit = Math.Max(1, 16384 / columns);
        for (int start = 0; start < range.RowCount;)
        {
            int rows = Math.Min(blockLimit, range.RowCount - start);
            int row = range.Row + start;
            object? values = cells[row, range.Column, row + rows - 1, range.Column + columns - 1].Value;
            for (int within = 0; within < rows; within++)
            {
                for (int column = 0; column < columns; column++)
                {
                    if ((values is object[,] matrix ? matrix[within, column] : values) != null)
                    {
                        top = Math.Min(top, row + within);
                        last = Math.Max(last, row + within);
                        first = Math.Min(first, range.Column + column);
                        bottom = Math.Max(bottom, range.Column + column);
                    }
                }
            }

            start += blockLimit;
        }

        return last >= 0 ? (top, last, first, bottom) : null;
    }

    /// <summary>
    /// The characters that Trim strips: ASCII tab through carriage return, space, the Unicode space
    /// separators and the line and paragraph separators listed here. Zero-width characters are not
    /// included.
    /// </summary>
    internal static bool IsWhiteSpace(char c) =>
        c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u0085' or '\u00A0' or '\u1680'
            or >= '\u2000' and <= '\u200A' or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000';

    /// <summary>
    /// Removes IsWhiteSpace characters, and only those, from both ends; text made only of such
    /// characters becomes empty.
    /// </summary>
    internal static string Trim(string text)
    {
        int start = 0, end = text.Length;
        while (start < end && IsWhiteSpace(text[start]))
        {
            start++;
        }

        while (end > start && IsWhiteSpace(text[end - 1]))
        {
            end--;
        }

        return text[start..end];
    }

    /// <summary>
    /// Maps one cell value to a Kind with its payload. The format delegates are called only for
    /// double values, so callers can defer per-cell format lookups. Errors and non-finite doubles
    /// are missing and strings go through ClassifyText. Doubles whose active format section is a
    /// date or time type go through ClassifyDate, and any other value is converted to double.
    /// </summary>
    internal static Cell Classify(
        object? value, Func<NumberFormatType> formatType, Func<string> format, bool date1904, string address)
    {
        switch (value)
        {
            case null or ValueError: return new(Kind.Missing);
            case bool boolean: return new Cell(Kind.Boolean, Boolean: boolean);
            case string raw: return ClassifyText(raw, address);
        }

        double number;
        if (value is double stored)
        {
            if ((double.IsNaN(stored) || double.IsInfinity(stored)))
            {
                return new(Kind.Missing);
            }

            string raw = format();
            // ActiveSection returns the very same string instance when the whole format applies,
            // and then the cell's own format type is used; only a distinct section needs
            // SectionType. E.g. 0;[h]:mm with a negative value picks [h]:mm, and that section's
            // own type decides.
            string active = ActiveSection(raw, stored);
            NumberFormatType type = ReferenceEquals(active, raw) ? formatType() : SectionType(active);
            return type is NumberFormatType.Date or NumberFormatType.Time or NumberFormatType.DateTime
                ? ClassifyDate(stored, type, active, date1904)
                : new Cell(Kind.Number, Number: stored);
        }

        // Any other value type is converted with the invariant culture, and a non-finite result is
        // missing.
        number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        return (!double.IsNaN(number) && !double.IsInfinity(number)) ? new Cell(Kind.Number, Number: number) : new(Kind.Missing);
    }

    /// <summary>
    /// The checks run in order: missing markers come before any-case words, so NA is Missing but na
    /// is Word; then numbers, infinities and TRUE or FALSE in any case. Each non-missing result
    /// keeps the raw text, with lone surrogates replaced, so a character column writes the cell as
    /// typed, spaces included.
    /// </summary>
    private static Cell ClassifyText(string raw, string address)
    {
        // A null character cannot be carried into R, so the import stops and reports the cell
        // address; WriteScript also calls this method on headings just to raise this error.
        if (raw.Contains('\0'))
        {
            throw new InvalidDataException(
                "Cell " + address + " contains a null character, which R cannot hold. Remove it, then open the R import again.");
        }

        raw = WithoutLoneSurrogates(raw);
        string trimmed = Trim(raw);
        if (trimmed.Length == 0 || ExactMarkers.Contains(trimmed))
        {
            return new(Kind.Missing);
        }

        if (AnyCaseWords.Contains(trimmed))
        {
            return new(Kind.Word, Text: raw);
        }

        if (IsNumericText(trimmed, out double number))
        {
            return new(Kind.NumericText, Number: number, Text: raw);
        }

        return trimmed.ToUpperInvariant() switch
        {
            "INF" or "INFINITY" => new(Kind.InfinityText, Number: double.PositiveInfinity, Text: raw),
            "-INF" or "-INFINITY" => new(Kind.InfinityText, Number: double.NegativeInfinity, Text: raw),
            "TRUE" => new(Kind.BooleanText, Boolean: true, Text: raw),
            "FALSE" => new(Kind.BooleanText, Boolean: false, Text: raw),
            _ => new(Kind.Text, Text: raw)
        };
    }

    /// <summary>
    /// Accepts text only when the pattern matches, there is no leading zero, the invariant parse
    /// succeeds and the result is finite. E.g. 1e400 matches the pattern but parses to infinity and
    /// is rejected, and 007 is rejected by LeadingZero.
    /// </summary>
    internal static bool IsNumericText(string trimmed, out double number)
    {
        number = 0;
        return NumericPattern.IsMatch(trimmed)
            && !LeadingZero.IsMatch(trimmed)
            && double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            && (!double.IsNaN(number) && !double.IsInfinity(number));
    }

    /// <summary>A lone surrogate has no UTF-8 encoding, so it is replaced by the standard replacement
    /// character. Valid pairs are left unchanged.</summary>
    internal static string WithoutLoneSurrogates(string text)
    {
        // The builder is created at the first unpaired unit and seeded with the text before it;
        // from then on every unit is appended, with lone ones as U+FFFD. When no unit is unpaired,
        // the original instance is returned. E.g. a high surrogate followed by another high
        // surrogate and a low one keeps the final pair and replaces the first unit.
        StringBuilder? builder = null;
        for (int codeUnit = 0; codeUnit < text.Length; codeUnit++)
        {
            char unit = text[codeUnit];
            bool paired = char.IsHighSurrogate(unit)
                ? codeUnit + 1 < text.Length && char.IsLowSurrogate(text[codeUnit + 1])
                : !char.IsLowSurrogate(unit) || codeUnit > 0 && char.IsHighSurrogate(text[codeUnit - 1]);
            if (!paired || builder != null)
            {
                builder ??= new StringBuilder(text, 0, codeUnit, text.Length);
                builder.Append(paired ? unit : '\uFFFD');
            }
        }

        return builder?.ToString() ?? text;
    }

    /// <summary>
    /// Serials whose magnitude exceeds limit + 1 stay plain numbers, and the limit differs by date
    /// system. Otherwise the serial is rounded to whole milliseconds. An elapsed-time section gives
    /// Duration text and a time type within one day gives TimeOfDay text; any other serial must
    /// have a day part in the calendar range and becomes Date or DateTime.
    /// </summary>
    private static Cell ClassifyDate(double serial, NumberFormatType type, string format, bool date1904)
    {
        long limit = date1904 ? 2_957_003 : 2_958_465;
        if (Math.Abs(serial) > limit + 1)
        {
            return new Cell(Kind.Number, Number: serial);
        }

        // Rounding at millisecond precision absorbs tiny floating errors, e.g. 1.0000000001 days
        // rounds to 86,400,000, so no time part appears.
        long totalMilliseconds = (long)Math.Round(serial * DayMilliseconds, MidpointRounding.AwayFromZero);
        if (IsElapsed(ActiveSection(format, serial)))
        {
            return Math.Abs(serial) > limit
                ? new Cell(Kind.Number, Number: serial)
                : new(Kind.Duration, Text: DurationText(totalMilliseconds));
        }

        // Only a pure time type keeps a serial from 0 up to 1 as a clock time, e.g. 0.75 gives
        // 18:00:00.
        if (type == NumberFormatType.Time && serial is >= 0 and < 1)
        {
            return new(Kind.TimeOfDay, Text: ClockText(totalMilliseconds));
        }

        // DivRem truncates toward zero, so a negative remainder is moved into the day count:
        // -21,600,000 ms becomes day -1 and 64,800,000 ms, and that day is then out of range.
        long wholeDays = Math.DivRem(totalMilliseconds, DayMilliseconds, out long millisecond);
        if (millisecond < 0)
        {
            wholeDays--;
            millisecond += DayMilliseconds;
        }

        // In the 1900 system, day 60 is returned as missing.
        if (!date1904 && wholeDays == 60)
        {
            return new(Kind.Missing);
        }

        // Days before the system's first day, or beyond the limit, stay numbers; e.g. a
        // 1900-system serial of 0.5 with a date-time format has day 0 and is kept as a number.
        if (wholeDays < (date1904 ? 0 : 1) || Math.Abs(wholeDays) > limit)
        {
            return new Cell(Kind.Number, Number: serial);
        }

        // In the 1900 system, days before 60 count from a base one day later than days after 60,
        // so day 59 and day 61 are consecutive calendar days; the 1904 system counts from its own
        // single base.
        DateTime date = date1904
            ? new DateTime(1904, 1, 1).AddDays(wholeDays)
            : wholeDays < 60
                ? new DateTime(1899, 12, 31).AddDays(wholeDays)
                : new DateTime(1899, 12, 30).AddDays(wholeDays);
        string iso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A time part gives DateTime text with the clock, whose hours stay below 24. A whole day
        // gives Date, with Number set to days since the Unix epoch, which is how R's Date class
        // counts; e.g. 1900-system serial 25569 gives 0.
        return millisecond != 0
            ? new(Kind.DateTime, Text: iso + " " + ClockText(millisecond))
            : new(Kind.Date, Number: (date - new DateTime(1970, 1, 1)).Days, Text: iso);
    }

    /// <summary>Whether a format section holds an elapsed-time code such as [h], [mm] or [ss].</summary>
    internal static bool IsElapsed(string? format)
    {
        // Quoted text and the character after a backslash, asterisk or underscore are skipped. A
        // bracket holding one letter h, m or s, repeated and in any case, counts, e.g. [hh] or
        // [M]; [Red] does not count and is skipped whole.
        if (string.IsNullOrEmpty(format))
        {
            return false;
        }

        bool quoted = false;
        for (int i = 0; i < format.Length; i++)
        {
            char character = format[i];
            if (character == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && character is '\\' or '*' or '_')
            {
                i++;
            }
            else if (!quoted && character == '[' && format.IndexOf(']', i + 1) is int end && end >= 0)
            {
                string code = format[(i + 1)..end].ToLowerInvariant();
                if (code.Length > 0 && code[0] is 'h' or 'm' or 's' && code.All(letter => letter == code[0]))
                {
                    return true;
                }

                i = end;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits a format at semicolons outside quotes and escapes, recording for each section the
    /// first bracketed condition it holds; e.g. [&gt;=100]0;0.0 gives sections [&gt;=100]0 and 0.0
    /// with conditions &gt;= 100 and none. An unclosed bracket stops the scan, leaving the rest in
    /// the last section. Parsing runs outside the lock, so two threads may parse the same format
    /// and store equal results.
    /// </summary>
    private static Sections Parse(string format)
    {
        lock (parsedFormats)
        {
            if (parsedFormats.TryGetValue(format, out Sections? cached))
            {
                return cached;
            }
        }

        var parts = new List<string>();
        var conditions = new List<(string Comparison, double Limit)?>();
        (string Comparison, double Limit)? condition = null;
        bool quoted = false;
        int begin = 0;
        for (int i = 0; i < format.Length; i++)
        {
            char character = format[i];
            if (character == '"')
            {
                quoted = !quoted;
                continue;
            }

            if (quoted)
            {
                continue;
            }

            // A backslash, asterisk or underscore takes the next character literally, so an
            // escaped semicolon does not split sections.
            if (character is '\\' or '*' or '_')
            {
                i++;
            }
            else if (character == '[')
            {
                int end = format.IndexOf(']', i + 1);
                if (end < 0)
                {
                    break;
                }

                // Only the first condition in a section is kept; other bracket contents, such as
                // colours, are skipped.
                if (Condition.Match(format[(i + 1)..end].Trim()) is { Success: true } match && condition == null)
                {
                    condition = (match.Groups[1].Value, double.Parse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture));
                }

                i = end;
            }
            else if (character == ';')
            {
                parts.Add(format[begin..i]);
                conditions.Add(condition);
                condition = null;
                begin = i + 1;
            }
        }

        // The text after the last semicolon always forms a section, so a format ending in a
        // semicolon has an empty last part.
        parts.Add(format[begin..]);
        conditions.Add(condition);
        Sections result = new(parts.ToArray(), conditions.ToArray());
        lock (parsedFormats)
        {
            if (parsedFormats.Count < 10000)
            {
                parsedFormats[format] = result;
            }
        }

        return result;
    }

    /// <summary>The section of a number format that Excel uses for a numeric value, honouring conditional
    /// sections.</summary>
    internal static string ActiveSection(string format, double value)
    {
        // Without conditions, two sections split at zero, with zero taking the first, and three or
        // more mean positive, negative and zero, ignoring any fourth. With conditions, a missing
        // first condition means value > 0 and a missing second means value < 0. E.g. [>=100]0;0.0
        // with 50 takes 0.0, and 0;-0;"zero" with 0 takes "zero".
        if (string.IsNullOrEmpty(format) || format.IndexOf(';') < 0)
        {
            return format;
        }

        Sections parsed = Parse(format);
        string[] parts = parsed.Parts;
        if (parts.Length == 1)
        {
            return format;
        }

        var (first, second) = (parsed.Conditions[0], parsed.Conditions[1]);
        if (first == null && second == null)
        {
            return parts.Length == 2 ? value >= 0 ? parts[0] : parts[1] : value > 0 ? parts[0] : value < 0 ? parts[1] : parts[2];
        }

        if ((first is (string cond, double limit) ? Holds(cond, value, limit) : value > 0))
        {
            return parts[0];
        }

        if (parts.Length == 2)
        {
            return parts[1];
        }

        return (second is (string condition, double bound) ? Holds(condition, value, bound) : value < 0) ? parts[1] : parts[2];
    }

    /// <summary>
    /// Any comparison other than the five listed is taken as not-equal, which covers &lt;&gt;.
    /// </summary>
    private static bool Holds(string comparison, double value, double limit) => comparison switch
    {
        "<" => value < limit,
        "<=" => value <= limit,
        ">" => value > limit,
        ">=" => value >= limit,
        "=" => value == limit,
        _ => value != limit
    };

    /// <summary>
    /// Asks SpreadsheetGear for a section's NumberFormatType by assigning the section to the shared
    /// typeCell; a section the library rejects with either exception counts as General. The lock
    /// covers the cache lookup, the shared cell and the store, so typeCell is never used by two
    /// threads at once.
    /// </summary>
    internal static NumberFormatType SectionType(string section)
    {
        lock (sectionTypes)
        {
            if (sectionTypes.TryGetValue(section, out NumberFormatType cached))
            {
                return cached;
            }

            typeCell ??= Factory.GetWorkbook(CultureInfo.InvariantCulture).Worksheets[0].Cells[0, 0];
            NumberFormatType type;
            try
            {
                typeCell.NumberFormat = section;
                type = typeCell.NumberFormatType;
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                type = NumberFormatType.General;
            }

            if (sectionTypes.Count < 10000)
            {
                sectionTypes[section] = type;
            }

            return type;
        }
    }

    /// <summary>
    /// Hours are not wrapped at 24, so durations over a day stay whole, e.g. 90,061,500 ms gives
    /// 25:01:01.5.
    /// </summary>
    private static string ClockText(long milliseconds) =>
        (milliseconds / 3_600_000).ToString("00", CultureInfo.InvariantCulture) + ":" +
        (milliseconds / 60_000 % 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
        (milliseconds / 1000 % 60).ToString("00", CultureInfo.InvariantCulture) + Fraction(milliseconds % 1000);

    private static string DurationText(long milliseconds) =>
        (milliseconds < 0 ? "-" : "") + ClockText(Math.Abs(milliseconds));

    /// <summary>
    /// Milliseconds as a decimal fraction without trailing zeros: 500 gives .5, 50 gives .05 and 0
    /// gives nothing.
    /// </summary>
    private static string Fraction(long milliseconds) =>
        milliseconds != 0 ? "." + milliseconds.ToString("000", CultureInfo.InvariantCulture).TrimEnd('0') : "";

    /// <summary>
    /// counts is indexed by Kind. Words are left out of the typed tests because IsNA writes them as
    /// NA there; e.g. five numbers, two na words and three blanks give data 7, text 5 and numeric
    /// 5, so the column is Numeric. Infinity texts count toward Numeric only alongside at least one
    /// number. Date needs every non-word value to be a Date, and DateTimeText needs at least one
    /// DateTime with the rest Dates.
    /// </summary>
    internal static ColumnType TypeOf(int[] counts)
    {
        int data = counts.Sum() - counts[(int)Kind.Missing];
        int words = counts[(int)Kind.Word];
        int text = data - words;
        if (data == 0)
        {
            return ColumnType.AllMissing;
        }

        int numeric = counts[(int)Kind.Number] + counts[(int)Kind.NumericText];
        int infinity = counts[(int)Kind.InfinityText];
        if (numeric > 0 && text == numeric + infinity)
        {
            return ColumnType.Numeric;
        }

        int logical = counts[(int)Kind.Boolean] + counts[(int)Kind.BooleanText];
        if (logical > 0 && text == logical)
        {
            return ColumnType.Logical;
        }

        int date = counts[(int)Kind.Date];
        int dateTime = counts[(int)Kind.DateTime];
        if (date > 0 && text == date)
        {
            return ColumnType.Date;
        }

        return dateTime > 0 && text == date + dateTime ? ColumnType.DateTimeText : ColumnType.Character;
    }

    /// <summary>
    /// Missing is always NA; a marker word is NA only in typed columns and stays text in Character
    /// columns.
    /// </summary>
    private static bool IsNA(Cell cell, ColumnType type) => cell.Kind == Kind.Missing
        || (cell.Kind == Kind.Word && type is ColumnType.Numeric or ColumnType.Logical or ColumnType.Date or ColumnType.DateTimeText);

    /// <summary>The text of a cell as it is written to a character column. A date in a date-time column gains
    /// a midnight time.</summary>
    internal static string Text(Cell cell, bool dateTimeColumn = false) => cell.Kind switch
    {
        Kind.Number => JavaScriptNumber(cell.Number),
        Kind.Boolean => cell.Boolean ? "TRUE" : "FALSE",
        _ => cell.Kind == Kind.Date && dateTimeColumn
            ? cell.Text + " 00:00:00"
            : cell.Text ?? ""
    };

    /// <summary>A number as R source text: infinities by word, plain decimal notation within fifteen
    /// significant digits, and hexadecimal notation otherwise.</summary>
    internal static string RNumber(double value)
    {
        if (double.IsPositiveInfinity(value))
        {
            return "Inf";
        }

        if (double.IsNegativeInfinity(value))
        {
            return "-Inf";
        }

        if (value == 0)
        {
            return "0";
        }

        (bool negative, string digits, int decimalPoint) = ShortestDigits(value);
        // The plain form holds integers of up to fifteen digits, and values with at most fifteen
        // significant digits and at most four after the point, e.g. 1234500, 1.2345 or 0.0125.
        // 1.23456 has five decimals and goes to hexadecimal.
        string? plain = null;
        if (decimalPoint >= digits.Length && decimalPoint <= 15)
        {
            plain = digits + new string('0', decimalPoint - digits.Length);
        }
        else if (decimalPoint > 0 && decimalPoint < digits.Length && digits.Length <= 15 && digits.Length - decimalPoint <= 4)
        {
            plain = digits[..decimalPoint] + "." + digits[decimalPoint..];
        }
        else if (decimalPoint <= 0 && digits.Length - decimalPoint <= 4 && digits.Length <= 15)
        {
            plain = "0." + new string('0', -decimalPoint) + digits;
        }

        if (plain != null)
        {
            return negative ? "-" + plain : plain;
        }

        // Hexadecimal notation spells the exact bits: the thirteen hex digits of the 52-bit
        // fraction and the unbiased exponent, e.g. 2^60 gives 0x1.0000000000000p+60. A zero
        // exponent field marks a subnormal, written 0x0.fraction p-1022. The sign is taken from
        // ShortestDigits, not from these bits.
        long bits = BitConverter.DoubleToInt64Bits(value);
        int field = (int)((bits >> 52) & 0x7FF);
        string fraction = (bits & 0xFFFFFFFFFFFFF).ToString("x13", CultureInfo.InvariantCulture);
        string hexadecimal = field == 0
            ? "0x0." + fraction + "p-1022"
            : "0x1." + fraction + "p" + (field - 1023 >= 0 ? "+" : "") + (field - 1023).ToString(CultureInfo.InvariantCulture);
        return negative ? "-" + hexadecimal : hexadecimal;
    }

    /// <summary>
    /// Splits the round-trip R text into sign, significant digits without leading or trailing
    /// zeros, and decimalPoint, with value = 0.digits × 10^decimalPoint. E.g. 1.5E-05 gives 15 and
    /// -4, 0.0125 gives 125 and -1, and 1200 gives 12 and 4.
    /// </summary>
    private static (bool Negative, string Digits, int DecimalPoint) ShortestDigits(double value)
    {
        string round = value.ToString("R", CultureInfo.InvariantCulture);
        bool negative = round[0] == '-';
        if (negative)
        {
            round = round[1..];
        }

        int markerValue = round.IndexOfAny(['E', 'e']);
        int exponentValue = 0;
        if (markerValue >= 0)
        {
            exponentValue = int.Parse(round[(markerValue + 1)..], CultureInfo.InvariantCulture);
            round = round[..markerValue];
        }

        int dot = round.IndexOf('.');
        string unpointed = dot < 0 ? round : round.Remove(dot, 1);
        int decimalExponent = (dot < 0 ? round.Length : dot) + exponentValue;

        int lead = 0;
        while (lead < unpointed.Length - 1 && unpointed[lead] == '0')
        {
            lead++;
            decimalExponent--;
        }

        unpointed = unpointed[lead..].TrimEnd('0');
        return (negative, unpointed.Length == 0 ? "0" : unpointed, decimalExponent);
    }

    /// <summary>A number in JavaScript's number-to-string form: shortest round-trip digits, with exponent
    /// notation outside the plain range.</summary>
    internal static string JavaScriptNumber(double value)
    {
        if (double.IsNaN(value))
        {
            return "NaN";
        }

        if (double.IsInfinity(value))
        {
            return value > 0 ? "Infinity" : "-Infinity";
        }

        if (value == 0)
        {
            return "0";
        }

        (bool negative, string digits, int decimalPoint) = ShortestDigits(value);
        // Up to 21 integer digits stay plain, values down to 10^-6 are written with leading zeros,
        // and anything else uses a one-digit mantissa with a signed exponent. E.g. 1e21 gives
        // 1e+21, 0.000001 stays plain and 1e-7 gives 1e-7.
        int length = digits.Length;
        string text;
        if (length <= decimalPoint && decimalPoint <= 21)
        {
            text = digits + new string('0', decimalPoint - length);
        }
        else if (0 < decimalPoint && decimalPoint <= 21)
        {
            text = digits[..decimalPoint] + "." + digits[decimalPoint..];
        }
        else if (-6 < decimalPoint && decimalPoint <= 0)
        {
            text = "0." + new string('0', -decimalPoint) + digits;
        }
        else
        {
            int exponent = decimalPoint - 1;
            string mantissa = length == 1 ? digits : digits[..1] + "." + digits[1..];
            text = mantissa + "e" + (exponent < 0 ? "-" : "+") + Math.Abs(exponent).ToString(CultureInfo.InvariantCulture);
        }

        return negative ? "-" + text : text;
    }

    /// <summary>Whether the first row of a rectangle reads as headings: the rectangle has at least two rows,
    /// and every non-blank top cell is text holding a letter that is not a missing-value marker, a number or
    /// a logical word.</summary>
    internal static bool SuggestHeadings(WorksheetRSource source)
    {
        if (source.Rows.Length < 2)
        {
            return false;
        }

        bool words = false;
        IRange cells = source.Sheet.Cells;
        foreach (int column in source.Columns)
        {
            object? value = cells[source.Rows[0], column].Value;
            if (value != null)
            {
                // Any non-text value in the top row, such as a number, logical or error, means the
                // row is data, so headings are not suggested.
                if (value is not string raw)
                {
                    return false;
                }

                string text = Trim(raw);
                if (text.Length != 0)
                {
                    if (!Enumerable.Range(0, text.Length).Any(i => char.IsLetter(text, i)) || ExactMarkers.Contains(text)
                        || IsNumericText(text, out _) || text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                        || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    words = true;
                }
            }
        }

        return words;
    }

    /// <summary>The spreadsheet's letters for a zero-based column index.</summary>
    internal static string ColumnName(int column)
    {
        var letters = new StringBuilder();
        // Bijective base 26: column 27 gives block 28 and letter B, then block 1 and letter A, so
        // AB; column 25 gives Z alone.
        for (int block = column + 1; block > 0; block = (block - 1) / 26)
        {
            letters.Insert(0, (char)('A' + (block - 1) % 26));
        }

        return letters.ToString();
    }

    /// <summary>
    /// Makes two passes over the data. The first counts Kinds per column to fix each column's type;
    /// the second writes worksheet-data.csv in folder with values already in R's notation. The
    /// returned script reads that file, restores escaped characters, names and Date classes,
    /// applies the chosen name and layout options and prints the structure. FileMode.CreateNew
    /// makes the write fail when the file exists, and strict UTF-8 without BOM throws on invalid
    /// text.
    /// </summary>
    internal static string WriteScript(
        WorksheetRSource source, bool headers, WorksheetRDataFormat format, bool friendlyNames, string folder)
    {
        IWorksheet sheet = source.Sheet;
        bool date1904 = sheet.Workbook.Date1904;
        int[] columns = source.Columns;
        int[] dataRows = headers ? source.Rows.Skip(1).ToArray() : source.Rows;
        bool anyDates = false;
        string[] names = new string[columns.Length];
        for (int c = 0; c < columns.Length; c++)
        {
            // Names default to column letters. A heading replaces the letter only when it is
            // non-blank text, or a non-error value with a non-empty text form, e.g. a numeric
            // heading 12 becomes 12 through JavaScriptNumber.
            names[c] = ColumnName(columns[c]);
            if (headers)
            {
                IRange cell = sheet.Cells[source.Rows[0], columns[c]];
                if (cell.Value is string { } text)
                {
                    if (text.Contains('\0'))
                    {
                        // Called only to throw the null-character error with this cell's address.
                        ClassifyText(text, Address(cell.Row, cell.Column));
                    }

                    // A heading made only of spaces keeps the column letter.
                    if (Trim(text).Length > 0)
                    {
                        names[c] = WithoutLoneSurrogates(text);
                    }
                }
                else if (cell.Value is not ValueError)
                {
                    Cell header = Read(cell, date1904);
                    anyDates |= IsDateKind(header.Kind);
                    if (Text(header).Length > 0)
                    {
                        names[c] = Text(header);
                    }
                }
            }
        }

        // One counter per Kind for each column, indexed by (int)Kind, so a new Kind value gets a
        // slot without further change.
        int[][] counts = columns.Select(_ => new int[Enum.GetValues<Kind>().Length]).ToArray();
        ForEachCell(sheet, dataRows, columns, date1904, (column, cell) =>
        {
            counts[column][(int)cell.Kind]++;
            anyDates |= IsDateKind(cell.Kind);
        });
        ColumnType[] types = counts.Select(TypeOf).ToArray();

        var builder = new StringBuilder("# Data copied from the worksheet “")
            .Append(CommentText(sheet.Name)).Append("”, ").Append(source.AllAreas).Append(".\n")
            .Append("# Blank cells, missing-value markers and spreadsheet errors are NA.\n");
        // The note about dates appears when any heading or data cell was a date or time kind.
        if (anyDates)
        {
            builder.Append("# Dates without a time of day are R Date values; other dates and times are text.\n");
        }

        // colClasses vector: Date columns are read as numeric day counts and given the Date class
        // afterwards, and all-missing columns read as logical NA.
        string widths = RStrings(types.Select(type => type switch
        {
            ColumnType.Numeric or ColumnType.Date => "numeric",
            ColumnType.Logical or ColumnType.AllMissing => "logical",
            _ => "character"
        }));
        // With no data rows, no file is written and an empty data frame with the right names is
        // built inline.
        if (dataRows.Length == 0)
        {
            builder.Append("worksheet_data <- structure(list(")
                .Append(string.Join(", ", columns.Select(_ => "logical(0)")))
                .Append("), names = ").Append(RStrings(names)).Append(", row.names = integer(0), class = \"data.frame\")\n");
        }
        else
        {
            // The full path of the CSV is embedded in the script's reader call.
            string file = Path.GetFullPath(Path.Combine(folder, "worksheet-data.csv"));
            Directory.CreateDirectory(folder);
            bool escaped = false;
            using (var writer = new StreamWriter(
                new FileStream(file, FileMode.CreateNew, FileAccess.Write),
                new UTF8Encoding(false, true)))
            {
                int written = 0;
                ForEachCell(sheet, dataRows, columns, date1904, (column, cell) =>
                {
                    if (column > 0)
                    {
                        writer.Write(',');
                    }

                    ColumnType type = types[column];
                    // The typed branches can read Number or Boolean directly because TypeOf admits
                    // a type only when every non-NA cell has a fitting Kind; infinity texts in a
                    // numeric column are written as Inf or -Inf.
                    if (IsNA(cell, type))
                    {
                        writer.Write(MissingValue);
                    }
                    else if (type is ColumnType.Numeric or ColumnType.Date)
                    {
                        writer.Write(RNumber(cell.Number));
                    }
                    else if (type == ColumnType.Logical)
                    {
                        writer.Write(cell.Boolean ? "TRUE" : "FALSE");
                    }
                    else
                    {
                        string text = Text(cell, type == ColumnType.DateTimeText);
                        // Percent is replaced first in the chain, so the new escapes are not
                        // escaped again and a real %NA text never reads as missing. Carriage
                        // returns and \x1A are kept out of the file as %0D and %1A.
                        if (text.Contains('%') || text.Contains('\r') || text.Contains('\x1A'))
                        {
                            text = text.Replace("%", "%25").Replace("\r", "%0D").Replace("\x1A", "%1A");
                            escaped = true;
                        }

                        // Every text field is quoted, with inner quotes doubled as CSV requires.
                        writer.Write('"');
                        writer.Write(text.Replace("\"", "\"\""));
                        writer.Write('"');
                    }

                    // ForEachCell visits cells row by row with column positions 0 to width-1, so
                    // every width-th cell ends a line.
                    if (++written == columns.Length)
                    {
                        writer.WriteLine();
                        written = 0;
                    }
                });
            }

            // ReaderOperand ends with the file connection's closing parenthesis, and the options
            // appended here close read.csv. The file has no heading row, so header is FALSE; names
            // are set below, and check.names = FALSE leaves them as written.
            builder.Append("worksheet_data <- ").Append(ReaderOperand(file)).Append(",\n")
                .Append("  header = FALSE, colClasses = ").Append(widths).Append(", na.strings = \"").Append(MissingValue).Append("\",\n")
                .Append("  encoding = \"UTF-8\", check.names = FALSE, blank.lines.skip = FALSE)\n");
            if (escaped)
            {
                // Added only when some text was escaped. Decoding replaces %0D, then %1A, then %25
                // last; e.g. a cell text %0D was written as %250D, which the first two gsub calls
                // do not match, and the last one turns it back into %0D.
                builder.Append("worksheet_data[] <- lapply(worksheet_data, function(column) {\n")
                    .Append("  if (!is.character(column)) return(column)\n")
                    .Append("  gsub(\"%25\", \"%\", gsub(\"%1A\", \"\\032\", gsub(\"%0D\", \"\\r\", column, fixed = TRUE), fixed = TRUE), fixed = TRUE)\n")
                    .Append("})\n");
            }

            builder.Append("names(worksheet_data) <- ").Append(RStrings(names)).Append('\n');
            // Date columns hold day counts since the Unix epoch, so setting the class is enough to
            // make them R Date values.
            for (int column = 0; column < types.Length; column++)
            {
                if (types[column] == ColumnType.Date)
                {
                    builder.Append("class(worksheet_data[[").Append(column + 1).Append("]]) <- \"Date\"\n");
                }
            }
        }

        if (headers && friendlyNames)
        {
            // Friendly names apply only to headings. Whitespace runs become underscores after
            // trimming, make.names makes the names syntactic and make.unique separates duplicates
            // with an underscore, e.g. two headings Total give Total and Total_1.
            builder.Append("names(worksheet_data) <- make.unique(make.names(gsub(\"[[:space:]]+\", \"_\", trimws(names(worksheet_data)))), sep = \"_\")\n");
        }

        if (format == WorksheetRDataFormat.VectorList)
        {
            // The vector-list layout drops NAs from each column independently, so columns may end
            // up with different lengths.
            builder.Append("# Missing values are removed separately from each vector.\n")
                .Append("worksheet_data <- lapply(worksheet_data, function(column) column[!is.na(column)])\n");
        }

        return builder.Append("utils::str(worksheet_data)\n").ToString();
    }

    private static bool IsDateKind(Kind kind) =>
        kind is Kind.Date or Kind.DateTime or Kind.TimeOfDay or Kind.Duration;

    /// <summary>
    /// Classifies one cell with lookups of its own format; used for headings.
    /// </summary>
    private static Cell Read(IRange cell, bool date1904) => Classify(
        cell.Value, () => cell.NumberFormatType, () => cell.NumberFormat, date1904,
        Address(cell.Row, cell.Column));

    private static string Address(int row, int column) => ColumnName(column) + (row + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the cells in blocks: for each run of consecutive rows, up to max(1, 16384 / width)
    /// rows at a time, with one range per run of consecutive columns; e.g. 10 columns give blocks
    /// of 1,638 rows. Values are fetched once per block, and so is the number format when the block
    /// reports it as uniform; other cells look up their own format only when Classify asks. visit
    /// gets the column's position within columns and the classified cell, in row-major order.
    /// </summary>
    private static void ForEachCell(IWorksheet sheet, int[] rows, int[] columns, bool date1904, Action<int, Cell> visit)
    {
        IRange cells = sheet.Cells;
        (int Begin, int End)[] runs = WorksheetRSource.Runs(columns).ToArray();
        int blockRows = Math.Max(1, 16384 / Math.Max(1, columns.Length));
        foreach ((int beginning, int stop) in WorksheetRSource.Runs(rows))
        {
            for (int first = beginning; first <= stop; first += blockRows)
            {
                int last = Math.Min(stop, first + blockRows - 1);
                IRange[] blocks = runs.Select(run => cells[first, run.Begin, last, run.End]).ToArray();
                object?[] values = blocks.Select(block => block.Value).ToArray();
                bool[] uniform = blocks.Select(block => block.NumberFormatDefined).ToArray();
                NumberFormatType[] types = blocks.Select(block => block.NumberFormatType).ToArray();
                string[] formats = blocks.Select(block => block.NumberFormat).ToArray();
                for (int row = first; row <= last; row++)
                {
                    int at = 0;
                    for (int run = 0; run < runs.Length; run++)
                    {
                        for (int column = runs[run].Begin; column <= runs[run].End; column++)
                        {
                            object? raw = values[run] is object[,] matrix
                                ? matrix[row - first, column - runs[run].Begin]
                                : values[run];
                            // Copies of the loop variables for the lambdas, so each lambda sees
                            // this cell's group and position.
                            int group = run;
                            int cellRow = row;
                            int cellColumn = column;
                            visit(at, Classify(
                                raw,
                                () => uniform[group] ? types[group] : cells[cellRow, cellColumn].NumberFormatType,
                                () => uniform[group] ? formats[group] : cells[cellRow, cellColumn].NumberFormat,
                                date1904, Address(row, column)));
                            at++;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// An R character vector built with c(...) from RString literals.
    /// </summary>
    private static string RStrings(IEnumerable<string> values) =>
        "c(" + string.Join(", ", values.Select(RString)) + ")";

    /// <summary>A value as an R string literal. A value longer than one literal piece is split into pieces
    /// joined by paste0, never between the halves of a surrogate pair.</summary>
    internal static string RString(string value)
    {
        if (value.Length <= LiteralPiece)
        {
            return QuoteR(value);
        }

        var pieces = new List<string>();
        int start = 0;
        while (start < value.Length)
        {
            // E.g. 4,500 units give pieces of 2,000, 2,000 and 500. A piece that would end on a
            // high surrogate is shortened by one, so the pair goes into the next piece.
            int length = Math.Min(LiteralPiece, value.Length - start);
            if (start + length < value.Length && char.IsHighSurrogate(value[start + length - 1]))
            {
                length--;
            }

            pieces.Add(QuoteR(value.Substring(start, length)));
            start += length;
        }

        return "paste0(" + string.Join(", ", pieces) + ")";
    }

    /// <summary>
    /// Replaces C0 controls and the range U+007F to U+009F with spaces, one for one.
    /// </summary>
    internal static string CommentText(string text)
    {
        // A comment cannot carry a line break, and a sheet name may contain control characters.
        return new string(text.Select(c => c is < ' ' or >= '\x7F' and <= '\x9F' ? ' ' : c).ToArray());
    }

    /// <summary>
    /// Backslashes become forward slashes before quoting, so a Windows path needs no backslash
    /// escapes in R, e.g. C:\data\x.csv becomes C:/data/x.csv.
    /// </summary>
    internal static string QuotePath(string path) => QuoteR(path.Replace('\\', '/'));

    /// <summary>
    /// Opens read.csv on a file connection with native encoding; the caller appends the remaining
    /// arguments and the closing parenthesis, and ReadsAsImport recognises this exact shape.
    /// </summary>
    internal static string ReaderOperand(string path) => ReaderStart + QuotePath(path) + ", encoding = \"native.enc\")";

    /// <summary>An R string literal in which every non-ASCII character is written as a \U escape.</summary>
    internal static string QuoteR(string value)
    {
        var builder = new StringBuilder();
        // Starts from RScriptWriter.Quote and rewrites each non-ASCII code point as an eight-digit
        // \U escape, e.g. é becomes \U000000e9. A surrogate pair becomes one escape and a lone
        // surrogate becomes \U0000fffd, so the result is pure ASCII.
        string quoted = RScriptWriter.Quote(value);
        for (int i = 0; i < quoted.Length; i += char.IsSurrogatePair(quoted, i) ? 2 : 1)
        {
            int rune = char.IsSurrogatePair(quoted, i) ? char.ConvertToUtf32(quoted, i) : char.IsSurrogate(quoted[i]) ? 0xFFFD : quoted[i];
            if (rune < 0x80)
            {
                builder.Append((char)rune);
            }
            else
            {
                builder.Append("\\U").Append(rune.ToString("x8", CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }

    /// <summary>The string literals of an R script with the offset and length of each literal's source text,
    /// its quote character and its decoded value, or null where the escapes are not valid. Comments,
    /// %operators% and raw strings are skipped.</summary>
    internal static List<(int Begin, int Length, char Quote, string? Value)> StringsInCode(string source)
    {
        var literals = new List<(int, int, char, string?)>();
        int size = source.Length;
        int i = 0;
        while (i < size)
        {
            char current = source[i];
            if (current == '#')
            {
                int newline = source.IndexOf('\n', i);
                i = newline < 0 ? size : newline + 1;
                continue;
            }

            // A % starts an operator such as %in% only when another % follows on the same line;
            // then the whole operator is skipped, otherwise just this one character.
            if (current == '%')
            {
                int operator_ = source.IndexOf('%', i + 1);
                i = operator_ > 0 && source.IndexOf('\n', i + 1, operator_ - i - 1) < 0 ? operator_ + 1 : i + 1;
                continue;
            }

            // An r or R opens a raw string only when it does not end a name. When no bracket
            // follows its dashes, RawStringEnd returns null and the quote is handled as an
            // ordinary literal on a later step.
            if (current is 'R' or 'r' && i + 1 < size && source[i + 1] is '"' or '\'' && !IsNamePart(source, i - 1))
            {
                if (RawStringEnd(source, i) is int raw)
                {
                    i = raw;
                    continue;
                }
            }

            // The character after each backslash is skipped, so an escaped quote does not close
            // the literal. Backtick names are skipped but not recorded, and an unterminated
            // literal is not recorded and ends the scan.
            if (current is '"' or '\'' or '`')
            {
                int close = i + 1;
                while (close < size && source[close] != current)
                {
                    close += source[close] == '\\' ? 2 : 1;
                }

                int closing = Math.Min(size, close);
                if (current != '`' && closing < size)
                {
                    literals.Add((i, closing + 1 - i, current, DecodeR(source, i + 1, closing)));
                }

                i = closing + 1;
            }
            else
            {
                i++;
            }
        }

        return literals;
    }

    private static string? DecodeR(string source, int from, int to)
    {
        var builder = new StringBuilder(to - from);
        bool largeValue = false;
        bool singleByte = false;
        for (int i = from; i < to; i++)
        {
            char character = source[i];
            if (character != '\\')
            {
                builder.Append(character);
                continue;
            }

            if (++i >= to)
            {
                return null;
            }

            switch (source[i])
            {
                case 'n':
                    builder.Append('\n');
                    break;
                case 'r':
                    builder.Append('\r');
                    break;
                case 't':
                    builder.Append('\t');
                    break;
                case 'a':
                    builder.Append('\a');
                    break;
                case 'b':
                    builder.Append((char)8);
                    break;
                case 'f':
                    builder.Append((char)12);
                    break;
                case 'v':
                    builder.Append((char)11);
                    break;
                case '\\' or '"' or '\'' or '`':
                    builder.Append(source[i]);
                    break;
                case >= '0' and <= '7':
                    int value = 0;
                    for (int count = 0; count < 3 && i < to && source[i] is >= '0' and <= '7'; count++)
                    {
                        value = value * 8 + source[i++] - '0';
                    }

                    // The digit loop stops one past the last octal digit; stepping back leaves i
                    // on that digit for the outer loop's increment.
                    i--;
                    if (value >= 128)
                    {
                        return null;
                    }

                    singleByte = true;
                    builder.Append((char)value);
                    break;
                case 'x' or 'u' or 'U':
                    int digits = source[i] == 'x' ? 2 : source[i] == 'u' ? 4 : 8;
                    bool braced = source[i] != 'x' && i + 1 < to && source[i + 1] == '{';
                    if (braced)
                    {
                        i++;
                    }

                    long point = 0;
                    int read = 0;
                    while (read < digits && i + 1 < to && Uri.IsHexDigit(source[i + 1]))
                    {
                        point = point * 16 + Uri.FromHex(source[++i]);
                        read++;
                    }

                    if (read == 0 || braced && (i + 1 >= to || source[++i] != '}'))
                    {
                        return null;
                    }

                    // Only an unbraced \x is a byte escape: the lookback reaches the escape letter
                    // for unbraced escapes and the opening brace for braced ones, which are never
                    // \x.
                    if (source[i - read - (braced ? 1 : 0)] == 'x')
                    {
                        if (point >= 128)
                        {
                            return null;
                        }

                        singleByte = true;
                        builder.Append((char)point);
                    }
                    else
                    {
                        if (point > 0x10FFFF || point is >= 0xD800 and <= 0xDFFF)
                        {
                            return null;
                        }

                        largeValue = true;
                        builder.Append(char.ConvertFromUtf32((int)point));
                    }

                    break;
                default:
                    // Any other escape is an error in R.
                    return null;
            }
        }

        // R rejects a string that mixes byte escapes with Unicode escapes.
        return largeValue && singleByte ? null : builder.ToString();
    }

    /// <summary>The end of a raw string whose R prefix is at i, or the end of the source where it is not
    /// closed; null where the prefix does not open a raw string.</summary>
    private static int? RawStringEnd(string source, int i)
    {
        char delimiter = source[i + 1];
        int at = i + 2;
        int hyphens = 0;
        while (at < source.Length && source[at] == '-')
        {
            at++;
            hyphens++;
        }

        if (at >= source.Length || source[at] is not ('(' or '[' or '{' or '|'))
        {
            return null;
        }

        char opener = source[at];
        // The closer mirrors the opener with the same number of dashes and the same quote, e.g.
        // r"-[a]-" closes at ]-" and the raw string ends just after it.
        string closer = string.Concat(opener switch { '(' => ')', '[' => ']', '{' => '}', _ => '|' }, new string('-', hyphens), delimiter);
        int end = source.IndexOf(closer, at + 1, StringComparison.Ordinal);
        return end < 0 ? source.Length : end + closer.Length;
    }

    /// <summary>The line where the data-file marker stands: the first line, or the second after a shebang
    /// line.</summary>
    private static (int Start, int End) MarkerLine(string source)
    {
        int begin = 0;
        if (source.StartsWith("#!", StringComparison.Ordinal))
        {
            int newline = source.IndexOf('\n');
            begin = newline < 0 ? source.Length : newline + 1;
        }

        int line = source.IndexOf('\n', begin);
        // End includes the line's \n, so removing Start through End drops the whole line.
        return (begin, line < 0 ? source.Length : line + 1);
    }

    /// <summary>
    /// Matched case-sensitively at the very start of the line.
    /// </summary>
    private static bool HasMarker(string source, (int Start, int End) line) =>
        source.AsSpan(line.Start, line.End - line.Start).StartsWith(DataFileMarker.AsSpan(), StringComparison.Ordinal);

    /// <summary>The data file named on the marker line, or null where there is no marker.</summary>
    internal static string? MarkedDataFile(string source)
    {
        (int start, int end) = MarkerLine(source);
        if (!HasMarker(source, (start, end)))
        {
            return null;
        }

        // The name runs to the line end; a trailing \n and then a \r are trimmed, so CRLF and LF
        // lines give the same name.
        return source[(start + DataFileMarker.Length)..end].TrimEnd('\n').TrimEnd('\r');
    }

    /// <summary>
    /// True when the script reads dataFile with the import's own reader call, or when its marker
    /// names the file (file name only, any case) and some string literal equals the full path.
    /// </summary>
    internal static bool HoldsDataFile(string source, string dataFile)
    {
        return ReadsAsImport(source, dataFile)
            || string.Equals(MarkedDataFile(source), Path.GetFileName(dataFile), StringComparison.OrdinalIgnoreCase)
                && NamesInCode(source, dataFile);
    }

    /// <summary>The same script with its marker line removed.</summary>
    internal static string Unmarked(string source)
    {
        (int start, int end) = MarkerLine(source);
        return HasMarker(source, (start, end)) ? source.Remove(start, end - start) : source;
    }

    /// <summary>
    /// Replaces any marker with one naming dataFileName, placed as the first line or just after a
    /// shebang line. The marker's line break is CRLF when the script already contains one anywhere,
    /// otherwise LF; a shebang with no line break gets one before the marker.
    /// </summary>
    internal static string Marked(string source, string dataFileName)
    {
        string stripped = Unmarked(source);

        string linebreak = stripped.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        string marker = DataFileMarker + dataFileName + linebreak;
        if (!stripped.StartsWith("#!", StringComparison.Ordinal))
        {
            return marker + stripped;
        }

        int begin = stripped.IndexOf('\n');
        return begin >= 0
            ? stripped[..(begin + 1)] + marker + stripped[(begin + 1)..]
            : stripped + linebreak + marker;
    }

    /// <summary>
    /// Replaces each string literal whose decoded value equals path, ignoring case and slash
    /// direction, with the replacement in QuotePath form. Matches come from StringsInCode in source
    /// order and never overlap, so the text between them is copied unchanged. A single-quoted
    /// literal keeps its delimiter: the quoted form loses its first and last characters, its inner
    /// single quotes are escaped and single quotes are put around it.
    /// </summary>
    internal static string RenameInCode(string source, string path, string replacement)
    {
        List<(int Begin, int Length, char Quote, string? Value)> matches = StringsInCode(source)
            .Where(s => IsPath(s.Value, path)).ToList();
        if (matches.Count == 0)
        {
            return source;
        }

        string quoted = QuotePath(replacement);
        string inside = "'" + quoted[1..^1].Replace("'", @"\'") + "'";
        var result = new StringBuilder(source.Length + matches.Count * quoted.Length);
        int copied = 0;
        foreach ((int begin, int length, char delimiter, _) in matches)
        {
            result.Append(source, copied, begin - copied).Append(delimiter == '\'' ? inside : quoted);
            copied = begin + length;
        }

        return result.Append(source, copied, source.Length - copied).ToString();
    }

    /// <summary>Whether the script reads the path with the same reader call that this import writes.</summary>
    internal static bool ReadsAsImport(string source, string path)
    {
        // A matching literal must be preceded immediately by ReaderStart, which must not continue
        // a name (so xutils::read.csv does not count), and followed by one of ReaderEnds.
        return StringsInCode(source).Any(s => IsPath(s.Value, path)
            && s.Begin >= ReaderStart.Length && string.CompareOrdinal(source, s.Begin - ReaderStart.Length, ReaderStart, 0, ReaderStart.Length) == 0
            && !IsNamePart(source, s.Begin - ReaderStart.Length - 1)
            && ReaderEnds.Any(end => s.Begin + s.Length + end.Length <= source.Length
                && string.CompareOrdinal(source, s.Begin + s.Length, end, 0, end.Length) == 0));
    }

    /// <summary>
    /// Whether position k holds a character that can be part of an R name; false before the start
    /// of the source.
    /// </summary>
    private static bool IsNamePart(string source, int k) =>
        k >= 0 && (char.IsLetterOrDigit(source[k]) || source[k] is '.' or '_');

    /// <summary>
    /// Compares the decoded literal with the path, ignoring case and slash direction; a literal
    /// with invalid escapes has a null value and never matches.
    /// </summary>
    private static bool IsPath(string? value, string path) =>
        value != null && string.Equals(value.Replace('\\', '/'), path.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether any string literal in the script equals path under IsPath.
    /// </summary>
    internal static bool NamesInCode(string source, string path)
    {
        return StringsInCode(source).Any(s => IsPath(s.Value, path));
    }

    /// <summary>
    /// One classified cell. Number holds the value, infinity or Date day count; Boolean holds the
    /// logical value; Text holds the raw or formatted text for text, word, numeric-text and date
    /// and time kinds.
    /// </summary>
    internal readonly record struct Cell(Kind Kind, double Number = 0, bool Boolean = false, string? Text = null);

    /// <summary>
    /// Parts and Conditions are parallel arrays with one entry per section; a null condition means
    /// the section has none.
    /// </summary>
    private sealed record Sections(string[] Parts, (string Comparison, double Limit)?[] Conditions);

    /// <summary>
    /// Column type chosen by TypeOf; it decides the colClasses entry and how each cell is written.
    /// </summary>
    internal enum ColumnType
    {
        Numeric,
        Logical,
        Date,
        DateTimeText,
        Character,
        AllMissing
    }

    /// <summary>
    /// Kinds of classified cells; their numeric values index the per-column counters used by TypeOf
    /// and WriteScript.
    /// </summary>
    internal enum Kind
    {
        Missing,
        Word,
        Number,
        NumericText,
        InfinityText,
        Boolean,
        BooleanText,
        Date,
        DateTime,
        TimeOfDay,
        Duration,
        Text
    }
}
