// Stand-in for the SpreadsheetGear component (not served by any registry): a small in-memory
// workbook. Files are read with ExcelDataReader and written as .xlsx with DocumentFormat.OpenXml.
using System.Collections;
using System.Globalization;
using SpreadsheetGear.Advanced.Cells;

namespace SpreadsheetGear
{
    public static class Factory
    {
        public static IWorkbookSet GetWorkbookSet(CultureInfo culture) => new WorkbookSet(culture);

        public static IWorkbook GetWorkbook(CultureInfo culture) => GetWorkbookSet(culture).Workbooks.Add();
    }

    internal sealed class WorkbookSet : IWorkbookSet, IWorkbooks
    {
        internal readonly List<Workbook> Books = new();

        internal WorkbookSet(CultureInfo culture) => Culture = culture;

        internal CultureInfo Culture { get; }
        public IWorkbooks Workbooks => this;
        public Calculation Calculation { get; set; }

        /// <summary>Cells hold constants only, so there is nothing to recalculate.</summary>
        public void Calculate()
        {
        }

        public IWorkbook Add()
        {
            var book = new Workbook(this, null);
            book.Sheets.Add(new Worksheet(book, "Sheet1"));
            Books.Add(book);
            return book;
        }

        public IWorkbook Open(string path)
        {
            var book = WorkbookFile.Read(this, path);
            Books.Add(book);
            return book;
        }
    }

    internal sealed class Workbook : IWorkbook, IWorksheets
    {
        internal readonly List<Worksheet> Sheets = new();
        private readonly WorkbookSet set;

        internal Workbook(WorkbookSet set, string? path)
        {
            this.set = set;
            FullName = path ?? "Book" + (set.Books.Count + 1);
        }

        public IWorksheets Worksheets => this;
        public IWorkbookSet WorkbookSet => set;
        public bool Date1904 { get; set; }
        public string FullName { get; private set; }

        public IWorksheet this[int index] => Sheets[index];

        public IWorksheet Add()
        {
            var number = Sheets.Count + 1;
            while (Sheets.Any(s => s.Name.Equals("Sheet" + number, StringComparison.OrdinalIgnoreCase))) number++;
            var sheet = new Worksheet(this, "Sheet" + number);
            Sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator<IWorksheet> GetEnumerator() => Sheets.Cast<IWorksheet>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Close() => set.Books.Remove(this);

        /// <summary>
        /// The format argument is ignored here and the workbook is always written as .xlsx, while
        /// SpreadsheetGear writes the format it is given, such as .xls or CSV.
        /// </summary>
        public byte[] SaveToMemory(FileFormat format)
        {
            using var stream = new MemoryStream();
            WorkbookFile.Write(this, stream);
            return stream.ToArray();
        }

        public void SaveAs(string path, FileFormat format)
        {
            File.WriteAllBytes(path, SaveToMemory(format));
            FullName = path;
        }
    }

    /// <summary>A stored constant and the number format of its cell.</summary>
    internal sealed class CellData : IValue
    {
        internal object? Value;
        internal string? Format;
    }

    internal sealed class Worksheet : IWorksheet, IValues
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        internal readonly Dictionary<(int Row, int Column), CellData> Data = new();
        internal readonly HashSet<int> HiddenRows = new(), HiddenColumns = new();
        private string name;

        internal Worksheet(Workbook book, string name)
        {
            Book = book;
            this.name = name;
        }

        internal Workbook Book { get; }
        public IWorkbook Workbook => Book;

        public string Name
        {
            get => name;
            set
            {
                if (string.IsNullOrEmpty(value) || value.Length > 31 || value.IndexOfAny(['[', ']', ':', '*', '?', '/', '\\']) >= 0)
                    throw new ArgumentException("Invalid sheet name: " + value);
                if (Book.Sheets.Any(s => s != this && s.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("A sheet named " + value + " already exists.");
                name = value;
            }
        }

        public IRange Cells => new Range(this, 0, 0, MaxRows - 1, MaxColumns - 1);

        public IRange UsedRange
        {
            get
            {
                var used = Data.Where(p => p.Value.Value != null || p.Value.Format != null).Select(p => p.Key).ToList();
                return used.Count == 0
                    ? new Range(this, 0, 0, 0, 0)
                    : new Range(this, used.Min(k => k.Row), used.Min(k => k.Column), used.Max(k => k.Row), used.Max(k => k.Column));
            }
        }

        public bool AutoFilterMode { get; set; }
        public bool ProtectContents { get; set; }
        public bool ProtectionMode { get; set; }

        public ISheet CopyAfter(ISheet sheet)
        {
            var target = ((Worksheet)sheet).Book;
            var copy = new Worksheet(target, name);
            var number = 1;
            while (target.Sheets.Any(s => s.Name.Equals(copy.name, StringComparison.OrdinalIgnoreCase)))
                copy.name = name[..Math.Min(name.Length, 26)] + " (" + ++number + ")";
            foreach (var pair in Data) copy.Data[pair.Key] = new CellData { Value = pair.Value.Value, Format = pair.Value.Format };
            copy.HiddenRows.UnionWith(HiddenRows);
            copy.HiddenColumns.UnionWith(HiddenColumns);
            copy.AutoFilterMode = AutoFilterMode;
            copy.ProtectContents = ProtectContents;
            target.Sheets.Insert(target.Sheets.IndexOf((Worksheet)sheet) + 1, copy);
            return copy;
        }

        public void Delete()
        {
            if (Book.Sheets.Count == 1) throw new InvalidOperationException("A workbook must keep at least one sheet.");
            Book.Sheets.Remove(this);
        }

        public IValue? this[int row, int column] =>
            Data.TryGetValue((row, column), out var cell) && cell.Value != null ? cell : null;

        public void SetText(int row, int column, string text) => Store(row, column, text);

        public void SetNumber(int row, int column, double number) => Store(row, column, number);

        public void SetLogical(int row, int column, bool logical) => Store(row, column, logical);

        internal object? ValueAt(int row, int column) => Data.TryGetValue((row, column), out var cell) ? cell.Value : null;

        internal string? FormatAt(int row, int column) => Data.TryGetValue((row, column), out var cell) ? cell.Format : null;

        internal void Store(int row, int column, object? value)
        {
            if (row < 0 || row >= MaxRows || column < 0 || column >= MaxColumns)
                throw new ArgumentOutOfRangeException(nameof(row));
            if (Data.TryGetValue((row, column), out var cell)) cell.Value = value;
            else if (value != null) Data[(row, column)] = new CellData { Value = value };
        }

        internal void StoreFormat(int row, int column, string format)
        {
            if (Data.TryGetValue((row, column), out var cell)) cell.Format = format;
            else Data[(row, column)] = new CellData { Format = format };
        }
    }
}
