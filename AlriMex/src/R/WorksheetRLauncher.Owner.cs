using System.Diagnostics;
using System.Globalization;

namespace AlriMex.R;

internal static partial class WorksheetRLauncher
{
    /// <summary>
    /// Names <paramref name="process"/> as the folder's owner: its id and its start time in UTC
    /// ticks, one space between. The text goes to an owner.*.tmp file first and then replaces the
    /// owner file, so a reader never sees half of it.
    /// </summary>
    internal static void WriteOwner(string folder, Process process)
    {
        var temporary = Path.Combine(folder, $"{OwnerName}.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temporary, process.Id.ToString(CultureInfo.InvariantCulture) + " "
            + process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
        File.Move(temporary, Path.Combine(folder, OwnerName), true);
    }
}
