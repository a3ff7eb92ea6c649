namespace AlriMex.Charting;

using AlriMex.Templates;

/// <summary>A chart a report holds. None of the analyses here draws one; it carries its title.</summary>
public sealed class ChartDefinition : IRenderable
{
    public string Title { get; init; } = "";

    public void Accept(IRenderableVisitor visitor) => visitor.Visit(this);
}
