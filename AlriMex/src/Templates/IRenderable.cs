namespace AlriMex.Templates;

/// <summary>
/// Implemented by report parts that are walked through IRenderableVisitor.
/// </summary>
public interface IRenderable {
	// No return type used so we can traverse the steps as we see fit
	void Accept(IRenderableVisitor visitor);
}
