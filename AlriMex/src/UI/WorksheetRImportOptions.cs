/*
 * Holds a sheet's name, its whole and selected data, and why selection may be unavailable.
 */
namespace AlriMex.UI;

internal sealed record WorksheetRImportOptions(string SheetName, WorksheetRData EntireSheet,
	WorksheetRData SelectedCells, string? SelectionUnavailableReason = null);
