// Stand-in for the SpreadsheetGear component (not served by any registry): the interfaces and
// enums that AlriMex calls, implemented by the small in-memory workbook in Workbook.cs and Range.cs.
namespace SpreadsheetGear
{
    public enum Calculation { Automatic, Manual }

    public enum FileFormat { OpenXMLWorkbook }

    public enum NumberFormatType { None, General, Number, Date, Time, DateTime, Text }

    public enum FindLookIn { Values }

    public enum LookAt { Whole, Part }

    public enum SearchOrder { ByRows, ByColumns }

    public enum SearchDirection { Next, Previous }

    /// <summary>An error value held by a cell.</summary>
    public enum ValueError { Div0, NA, Name, Null, Num, Ref, Value }

    public interface IWorkbookSet
    {
        IWorkbooks Workbooks { get; }
        Calculation Calculation { get; set; }
        void Calculate();
    }

    public interface IWorkbooks
    {
        IWorkbook Open(string path);
        IWorkbook Add();
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        IWorkbookSet WorkbookSet { get; }
        bool Date1904 { get; set; }
        string FullName { get; }
        void Close();
        byte[] SaveToMemory(FileFormat format);
        void SaveAs(string path, FileFormat format);
    }

    public interface IWorksheets : IEnumerable<IWorksheet>
    {
        IWorksheet this[int index] { get; }
        IWorksheet Add();
    }

    public interface ISheet
    {
        IWorkbook Workbook { get; }
        string Name { get; set; }
        ISheet CopyAfter(ISheet sheet);
        void Delete();
    }

    public interface IWorksheet : ISheet
    {
        IRange Cells { get; }
        IRange UsedRange { get; }
        bool AutoFilterMode { get; set; }
        bool ProtectContents { get; set; }
        bool ProtectionMode { get; set; }
    }

    public interface IAreas
    {
        IRange this[int index] { get; }
    }

    public interface IRange
    {
        IRange this[int row, int column] { get; }
        IRange this[int row1, int column1, int row2, int column2] { get; }
        object? Value { get; set; }
        string NumberFormat { get; set; }
        NumberFormatType NumberFormatType { get; }
        bool NumberFormatDefined { get; }
        int Row { get; }
        int Column { get; }
        int RowCount { get; }
        int ColumnCount { get; }
        int AreaCount { get; }
        IAreas Areas { get; }
        IWorksheet Worksheet { get; }
        IRange EntireRow { get; }
        IRange EntireColumn { get; }
        bool Hidden { get; set; }
        IRange EndLeft { get; }
        IRange EndRight { get; }
        IRange? Find(object what, IRange? after, FindLookIn lookIn, LookAt lookAt, SearchOrder order, SearchDirection direction, bool matchCase);
    }
}

namespace SpreadsheetGear.Advanced.Cells
{
    /// <summary>A stored cell value, as the sheet's IValues indexer hands it out.</summary>
    public interface IValue
    {
    }

    /// <summary>Direct access to a worksheet's constants by zero-based row and column.</summary>
    public interface IValues
    {
        /// <summary>
        /// IValue declares no members in this stub, whereas SpreadsheetGear's IValue exposes the
        /// kind and content of the value, so a value read here can only be tested for null.
        /// </summary>
        IValue? this[int row, int column] { get; }
        void SetText(int row, int column, string text);
        void SetNumber(int row, int column, double number);
        void SetLogical(int row, int column, bool logical);
    }
}
