using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace AlriMex.R.Interactive;

/// <summary>
/// Knows how the kernel's working directory is used for output: which artefacts
/// are internal bookkeeping and never a user's result, and how a finished top
/// level R command's new graphics become events.
///
/// The generation selects the `console-plots-N-<sessionId>-<generation>-...`
/// family; more than one plot in the same command therefore becomes several
/// outputs, in sequence order.
///
/// Everything here is best-effort: a file still being written is the next
/// poll's business, never an exception.
/// </summary>
internal static class ROutputFiles
{
    /// <summary>The kernel's own bookkeeping and every implementation artefact
    /// the shell used to filter by prefix: files the kernel writes that are
    /// internal plumbing rather than a user's result - the `results.txt`
    /// payload, the `continue-`/`script-`/`error-`/`console-`/`Rplot-`
    /// artefacts, and the shell's own `script.r`/`open-in-r.r`.</summary>
    internal static bool InternalOutput(string name) => Regex.IsMatch(
        name,
        @"^(?:console-(?:plots-)?[0-9a-f]{32}-|Rplot-[0-9a-f]{32}-|(?:continue|script)-[0-9a-f]{32}\.r$|(?:script|open-in-r)\.r$|(?:results|error)\.txt$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>What the working directory holds now, by path
    /// (case-insensitively), with what each file looked like, minus the
    /// kernel's internal bookkeeping which is never a user's output.</summary>
    internal static Dictionary<string, FileStamp> Snapshot(string workingDirectory)
    {
        // Keys compare without case, matching how Windows treats paths, so before and after
        // snapshots line up.
        var stamps = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only top-level files are listed; subfolders are not scanned.
            foreach (var file in new DirectoryInfo(workingDirectory).GetFiles())
                if (!InternalOutput(file.Name))
                    stamps[file.FullName] = new FileStamp(file.Length, file.LastWriteTimeUtc.Ticks);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { /* raced with dispose */ }
        return stamps;
    }

    /// <summary>The output events for the graphics one top level R command
    /// completed, in sequence order. Only kernel plot artefacts of this
    /// session's and this generation's family are translated.</summary>
    internal static async Task<List<OutputEvent>> ChangedAsync(string workingDirectory, IReadOnlyDictionary<string, FileStamp> before,
        string sessionId, long generation, Func<long> nextFilePlot, Func<bool> live)
    {
        var events = new List<OutputEvent>();
        // The session id and generation are placed into the pattern as regex text, so only this
        // session's plots from this command match.
        var pattern = new Regex(
            @"^console-plots-\d+-" + sessionId + @"-" + generation + @"-(\d+)\.png$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Plots are taken in the order of the number captured at the end of their names, not the
        // directory's listing order, where 10 can come before 2.
        foreach (var entry in Snapshot(workingDirectory).OrderBy(entry => long.TryParse(pattern.Match(Path.GetFileName(entry.Key)).Groups[1].Value, out var number) ? number : 0))
        {
            // A path missing from before counts as changed, so new files and rewritten files are
            // both considered.
            if (before.TryGetValue(entry.Key, out var old) && old == entry.Value) continue;
            var match = pattern.Match(Path.GetFileName(entry.Key));
            if (!match.Success) continue;
            // A file the writer still holds is retried a few times, then
            // left out; a null live callback keeps iterating.
            byte[]? content = null;
            // Up to five tries, each failure waiting 50 ms, so one locked or vanished file costs
            // at most about 250 ms before it is left out.
            for (var attempt = 0; attempt < 5 && content is null; attempt++)
            {
                if (!File.Exists(entry.Key))
                {
                    await Task.Delay(50);
                    continue;
                }
                try
                {
                    // Copying to a temp name keeps the decode from holding the kernel's file,
                    // since Image.FromFile keeps its source locked until the image is disposed.
                    var snapshot = Path.Combine(Path.GetTempPath(), "alrimex." + Guid.NewGuid().ToString("N").Substring(8) + ".png");
                    File.Copy(entry.Key, snapshot);
                    try
                    {
                        // Decoding runs off the caller's thread because image decoding is
                        // synchronous.
                        content = await Task.Run(() =>
                        {
                            using var image = Image.FromFile(snapshot);
                            using var stream = new MemoryStream();
                            // Re-encoding means the event always carries PNG bytes, whatever the
                            // decoder accepted.
                            image.Save(stream, ImageFormat.Png);
                            return stream.ToArray();
                        });
                    }
                    finally { File.Delete(snapshot); }
                }
                // A half-written file fails to decode with OutOfMemoryException or ExternalException.
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is OutOfMemoryException || e is ExternalException)
                {
                    await Task.Delay(50);
                }
            }
            // An empty encoding is treated like a failed read and produces no event.
            if (content is null || content.Length == 0) continue;
            // The sequence index and item id come from the caller's counter, not from the number
            // captured in the file name, so numbering follows the order images are emitted.
            var plot = nextFilePlot().ToString();
            events.Add(new OutputEvent("image", new Dictionary<string, object?>
            {
                ["item_id"] = generation + "-" + plot,
                ["data"] = "data:image/png;base64," + Convert.ToBase64String(content),
                ["format"] = "png",
                ["sequence_index"] = int.Parse(plot),
                ["generation"] = generation,
                ["status"] = "complete",
                ["session_id"] = sessionId,
            }));
            // When live reports false the events gathered so far are returned at once; a null
            // callback counts as live.
            if (!(live?.Invoke() ?? true)) return events;
        }
        return events;
    }

    /// <summary>A file's identity for change detection: size and last write.
    /// Equal stamps mean nothing this layer needs to act on.</summary>
    internal readonly record struct FileStamp(long Length, long Written);

    /// <summary>One thing to add to or replace in the Console Taskpane: a type
    /// name and the fields that go with it.</summary>
    internal readonly record struct OutputEvent(string Type, Dictionary<string, object?> Fields);
}
