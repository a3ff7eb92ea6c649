using System.Windows.Forms;
using AlriMex.Templates;

namespace AlriMex.UI;

/// <summary>
/// Implementers return the control in error, or null when every value passes.
/// </summary>
internal interface IFillParameterBag
{
    /// <summary>Fill the ParameterBag given with parameter/value pairs</summary>
    /// <returns>The Control in error</returns>
    public Control Fill(ParameterBag outputParameters, bool doValidation);
}
