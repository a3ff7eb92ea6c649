using System;
using System.Collections.Generic;

namespace AlriMex.UI
{
 /// <summary>
 /// A selection of a worksheet used as R source: the sheet it came from and the rows
 /// and columns it covers, exactly as selected.
 /// </summary>
 internal sealed class WorksheetRSource
 {
  /// <summary>
  /// The arrays are kept as given; Runs expects each one sorted ascending with no duplicates.
  /// </summary>
  internal WorksheetRSource(SpreadsheetGear.IWorksheet sheet, int[] rows, int[] columns)
  {
   Sheet = sheet; Rows = rows; Columns = columns;
  }

  internal SpreadsheetGear.IWorksheet Sheet { get; }
  internal int[] Rows { get; }
  internal int[] Columns { get; }

  /// <summary>Every area of the selection, comma-joined.</summary>
  internal string AllAreas
  {
   get { return String.Join(",", Areas()); }
  }

  /// <summary>The areas for display, capped at three with an ellipsis.</summary>
  internal string LabelAreas
  {
   get
   {
    List<String> areas = new List<String>(Areas());
    // With more than three areas, only the first three are listed and ",…" marks the rest.
    if(areas.Count > 3)
     return String.Join(",", System.Linq.Enumerable.Take(areas, 3)) + ",…";
    return String.Join(",", areas);
   }
  }

  private IEnumerable<String> Areas()
  {
   // Each area pairs one row run with one column run, so rows {0,1,2,5} and column {0} give
   // "A1:A3" and "A6".
   foreach((int, int) rowRun in Runs(Rows))
    foreach((int, int) columnRun in Runs(Columns))
     yield return rowRun.Item1 == rowRun.Item2 && columnRun.Item1 == columnRun.Item2
      ? Cell(rowRun.Item1, columnRun.Item1)
      : Cell(rowRun.Item1, columnRun.Item1) + ":" + Cell(rowRun.Item2, columnRun.Item2);
  }

  /// <summary>
  /// Row indices are zero-based, so row 0 is written as 1.
  /// </summary>
  private static String Cell(int row, int column)
  { return WorksheetRImport.ColumnName(column) + (row + 1).ToString(System.Globalization.CultureInfo.InvariantCulture); }

  /// <summary>Maximal runs of consecutive values in a sorted, distinct index array.</summary>
  internal static IEnumerable<(int, int)> Runs(int[] sorted)
  {
   // An empty array yields no runs, which makes AllAreas and LabelAreas empty strings.
   for(int start = 0; start < sorted.Length; )
   {
    int end = start;
    while(end + 1 < sorted.Length && sorted[end + 1] == sorted[end] + 1) end++;
    yield return (sorted[start], sorted[end]);
    start = end + 1;
   }
  }
 }

 internal static class ApplicationConfiguration
 {
  public static void Initialize()
  {
   System.Windows.Forms.Application.EnableVisualStyles();
   System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
  }
 }
}
