using System;

namespace AlriMex.UI;

/// <summary>
/// A worksheet selection, used to build an R data-import script.
/// </summary>
/// <param name="Address">The selection's range address.</param>
/// <param name="RowCount">The selection's row count.</param>
/// <param name="ColumnCount">The selection's column count.</param>
/// <param name="SuggestHeaders">Whether the first row is proposed as header.</param>
/// <param name="WriteImportScript">
/// Builds the R import script from two flags, the chosen <see cref="WorksheetRDataFormat"/> and a string,
/// and returns the R source.
/// </param>
internal sealed record WorksheetRData(
    string Address,
    int RowCount,
    int ColumnCount,
    bool SuggestHeaders,
    Func<bool, WorksheetRDataFormat, bool, string, string> WriteImportScript)
{
    /// <summary>Name of the CSV file the data is exported to.</summary>
    internal const string CsvFileName = "worksheet-data.csv";

    /// <summary>Quotes a path for use in R source.</summary>
    internal static string QuotePath(string path) => WorksheetRImport.QuotePath(path);

    /// <summary>Returns the reader operand for a path.</summary>
    internal static string ReaderOperand(string path) => WorksheetRImport.ReaderOperand(path);
}
