namespace AlriMex.Templates;

/// <summary>An SVG chart of a report, with its size in pixels.</summary>
internal sealed record ReportVectorPicture(string Svg, int Width, int Height);

/// <summary>A PNG chart of a report, with its size in pixels.</summary>
internal sealed record ReportPicture(byte[] Png, int Width, int Height);

/// <summary>A named list of values with the title it is shown under.</summary>
public sealed class TitleAndValue
{
    public string Title { get; set; }
    public object Value { get; set; }
}
