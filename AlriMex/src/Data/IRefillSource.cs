/*
 * Declares a contract for types that refill a supplied list of variables.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using AlriMex.UI.DataSheets;
using AlriMex.Data.Source;
using AlriMex.UI;

namespace AlriMex.Data
{
    public interface IRefillSource
    {
        void Refill(IList<IVariable> variables);
    }
}
