/*
 * Serializable record of a column's title, row count, sum and groups.
 */
namespace AlriMex.Data;

using System.Collections.Generic;

[System.Serializable]
public class ColumnData {
	public string Title;
	public int Rows;
	public double Sum;
	public IList<Group> Groups;
}
