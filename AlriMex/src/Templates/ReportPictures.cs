namespace AlriMex.Templates;

/// <summary>An SVG chart of a report, with its size in pixels.</summary>
public sealed record ReportVectorPicture(string Svg, int Width, int Height) : IRenderable
{
    public void Accept(IRenderableVisitor visitor) => visitor.Visit(this);
}

/// <summary>A PNG chart of a report, with its size in pixels.</summary>
public sealed record ReportPicture(byte[] Png, int Width, int Height) : IRenderable
{
    public void Accept(IRenderableVisitor visitor) => visitor.Visit(this);
}

/// <summary>A named list of values with the title it is shown under.</summary>
public sealed class TitleAndValue
{
    public string Title { get; set; }
    public object Value { get; set; }
}
