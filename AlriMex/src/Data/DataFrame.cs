namespace AlriMex.Data;

using System.Collections.Generic;
using System.Linq;

/// <summary>How a frame's cells are read: blanks dropped from each column, or kept as missing so rows stay aligned.</summary>
public enum DataAcquisitionMode
{
    NumericSkipMissing,
    NumericKeepMissing,
}

/// <summary>A column of data with its title and where it came from.</summary>
public interface IVariable
{
    string Title { get; }
    IOrigin? Origin { get; }
}

/// <summary>A numeric column; a missing cell holds double.MinValue.</summary>
public sealed class DoubleVariable : IVariable
{
    public DoubleVariable(double[] values, string title)
    {
        Values = values;
        Title = title;
    }

    public double[] Values { get; }
    public string Title { get; }
    public IOrigin? Origin { get; init; }

    /// <summary>The values that are not missing.</summary>
    public double[] Present => Values.Where(v => v != double.MinValue).ToArray();
}

/// <summary>
/// Cells of one worksheet column: Column and FirstRow count from 0, Rows excludes the title
/// row, which sits just above FirstRow when HasTitle.
/// </summary>
public sealed record WorksheetOrigin(string Workbook, string Sheet, int Column, int FirstRow, int Rows, DataAcquisitionMode Mode, bool HasTitle, bool Transposed, int OriginGroup) : IOrigin
{
    public OriginType Type => OriginType.Worksheet;
}

/// <summary>The columns a frame parameter was given.</summary>
public sealed class DataFrame
{
    public IList<IVariable> Variables { get; } = new List<IVariable>();

    public DoubleVariable Column(int index) => (DoubleVariable)Variables[index];
}

/// <summary>Frames in groups, as a two-dimensional parameter gives them.</summary>
public sealed class DataFrame2D
{
    public IList<DataFrame> Frames { get; } = new List<DataFrame>();
}
