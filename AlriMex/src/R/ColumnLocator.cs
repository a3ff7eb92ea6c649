namespace AlriMex.R;

/// <summary>
/// Re-locates a referenced column by its recorded identity.
/// </summary>
/// <remarks>
/// A column whose hash matches at its recorded index stays in place; otherwise the nearest column carrying
/// the same hash (and the same title, when one is recorded) within reach is taken and its new index returned.
/// </remarks>
public static class ColumnLocator
{
    /// <summary>
    /// Settle a referenced column to its current 1-based index.
    /// </summary>
    /// <param name="column">The referenced column with its recorded index and identity.</param>
    /// <param name="at">Column header (title, hash) for an index, <c>null</c> once the grid cannot supply it.</param>
    /// <param name="reach">How far to either side of the recorded index to search for a moved column.</param>
    /// <returns>The settled index, or <c>null</c> when no matching column is found.</returns>
    public static int? Find(ColumnPointer column, Func<int, (string Title, string Hash)?> at, int reach = 64)
    {
        // A null column or a null lookup gives no index rather than throwing.
        if (column is null || at is null)
            return null;
        // A reference with no recorded identity keeps its recorded index.
        if (string.IsNullOrEmpty(column.Hash))
            return column.Column;
        bool Matches(int index)
        {
            // Indices are 1-based, so the downward search stops contributing once it passes column
            // 1.
            if (index < 1)
                return false;
            // A null header, for example past the end of the grid, counts as no match and the
            // search goes on.
            var found = at(index);
            return found is not null && found.Value.Hash == column.Hash
                && (!column.HasTitle || string.IsNullOrEmpty(column.Title) || found.Value.Title == column.Title);
        }
        // The recorded position is checked first, so a column that has not moved costs one lookup.
        if (Matches(column.Column))
            return column.Column;
        // The search alternates right then left at each distance, so at equal distance the
        // right-hand column wins. For example, from column 5 it checks 6, 4, 7, 3 and so on. A
        // reach of zero or less checks only the recorded index.
        for (int i = 1; i <= reach; i++)
        {
            if (Matches(column.Column + i))
                return column.Column + i;
            if (Matches(column.Column - i))
                return column.Column - i;
        }
        return null;
    }
}
