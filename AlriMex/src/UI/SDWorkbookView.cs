/*
 * Subclasses the SpreadsheetGear workbook view without adding any members.
 */
namespace AlriMex.UI;

public class SDWorkbookView : SpreadsheetGear.Windows.Forms.WorkbookView;
