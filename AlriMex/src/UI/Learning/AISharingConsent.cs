/*
 * Records consent to share data by ID: Approve adds accepted IDs, Accepts checks IDs against them,
 * and changing the document or revoking clears all of them and bumps Revision.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlriMex.UI.Learning;

internal sealed class AISharingConsent
{
    private readonly HashSet<string> approvedDataIds = [];

    internal string? DataDocumentId { get; private set; }

    internal bool Accepted { get; private set; }

    internal int Revision { get; private set; }

    internal bool SelectDataDocument(string? id)
    {
        if (DataDocumentId == id)
        {
            return false;
        }

        DataDocumentId = id;
        Revoke();
        return true;
    }

    internal bool Accepts(IEnumerable<string> dataIds)
    {
        // With Accepted true, an empty sequence passes, since All holds on no elements.
        return Accepted && dataIds.All(approvedDataIds.Contains);
    }

    internal void Approve(IEnumerable<string> dataIds)
    {
        Accepted = true;
        approvedDataIds.UnionWith(dataIds);

        if (DataDocumentId is not null)
        {
            approvedDataIds.Add(DataDocumentId);
        }
    }

    internal void Revoke()
    {
        Accepted = false;
        approvedDataIds.Clear();
        // Increments even when nothing was approved, marking each reset.
        Revision++;
    }
}
