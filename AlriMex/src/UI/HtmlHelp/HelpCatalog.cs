namespace AlriMex.UI.HtmlHelp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The help folder: its index file (index.tsv: keyword, title and page on each line, tab-separated)
/// and its pages.
/// </summary>
internal sealed class HelpCatalog
{
    internal static readonly Uri Root = new("https://help.alrimex.invalid/");

    internal HelpCatalog(string directory)
    {
        Directory = directory;
        var index = Path.Combine(directory, "index.tsv");
        Entries = File.Exists(index)
            ? File.ReadAllLines(index).Select(line => line.Split('\t')).Where(parts => parts.Length == 3)
                .Select(parts => new HelpIndexEntry(parts[0], parts[1], parts[2])).ToList()
            : [];
    }

    internal string Directory { get; }

    internal IReadOnlyList<HelpIndexEntry> Entries { get; }

    /// <summary>
    /// The page for a topic: a page of that name (a topic number such as 1403 names 1403.htm), else
    /// the page of the index keyword; a Uri whose path is the page relative to the folder, or null.
    /// A page named with a section (analyses.htm#tpaired) keeps it.
    /// </summary>
    internal Uri? Resolve(string topic)
    {
        var hash = topic.IndexOf('#');
        if (hash > 0 && Resolve(topic.Substring(0, hash)) is { } whole) return new Uri(whole, topic.Substring(hash));
        var page = new[] { topic, topic + ".htm" }.FirstOrDefault(name => name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(Path.Combine(Directory, name)))
            ?? Entries.FirstOrDefault(entry => string.Equals(entry.Term, topic, StringComparison.OrdinalIgnoreCase))?.Path;
        return page == null ? null : new Uri(Root, page);
    }

    /// <summary>The file behind a resolved page.</summary>
    internal string PagePath(Uri page) => Path.Combine(Directory, Uri.UnescapeDataString(page.AbsolutePath).TrimStart('/'));

    /// <summary>The address that opens a resolved page at the section it names.</summary>
    internal string PageAddress(Uri page) => new Uri(PagePath(page)).AbsoluteUri + page.Fragment;
}
