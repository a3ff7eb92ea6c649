using System.Windows.Forms;

namespace AlriMex.UI;

/// <summary>
/// Both methods return false when the toolstrip could not be added or removed, so callers should
/// check the result.
/// </summary>
internal interface IToolStripHost
{
    /// <summary>Add a ToolStrip to this form's list of toolstrips</summary>
    /// <returns>true if successful</returns>
    bool AppendToolStrip(ToolStrip sourceToolStrip);

    /// <summary>Remove a ToolStrip from this form's list of toolstrips</summary>
    /// <returns>true if successful</returns>
    bool RemoveToolStrip(ToolStrip toolStrip);
}
