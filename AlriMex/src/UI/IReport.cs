using AlriMex.Templates;

namespace AlriMex.UI;

/// <summary>
/// A report is a form that gathers rendered output, each item tagged with its operation and run.
/// </summary>
public interface IReport : IForm
{
    /// <summary>Add an object derived from IRenderable (e.g. HTMLDocument, Image etc) to the report</summary>
    void AppendRenderable(IRenderable renderable, int helpContextId, Operation operation, object run);
}
