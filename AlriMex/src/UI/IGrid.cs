namespace AlriMex.UI;

/// <summary>A window that shows a workbook.</summary>
internal interface IGrid
{
    /// <summary>The workbook's file, or null for a workbook never saved.</summary>
    string? WorkbookPath { get; }
}
