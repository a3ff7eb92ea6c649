using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlriMex.UI.WebReports
{
 /// <summary>
 /// Reads the fenced code blocks of a completed assistant reply and matches a block
 /// clicked on the page back to its captured text, verified by exact equality of the
 /// shown content.
 /// </summary>
 internal static class CompletedCodeBlocks
 {
  // Leading spaces followed by one or more tabs; each tab is expanded to four spaces.
  static readonly Regex LeadingTabs = new Regex(@"^( *)(\t+)", RegexOptions.Compiled);

  // One blockquote marker: leading spaces, a > and an optional space or tab.
  static readonly Regex QuoteMarker = new Regex(@"^ *>[ \t]?", RegexOptions.Compiled);

  // An optional list marker, the fence itself, the info string.
  static readonly Regex Opening = new Regex(
   @"^( *(?:(?:[-*+]|[0-9]{1,9}[.)]) {1,4})?)(`{3,}|~{3,})(.*)$", RegexOptions.Compiled);
  static readonly Regex ClosingTail = new Regex(@"^[`~]* *$", RegexOptions.Compiled);

  internal readonly record struct Block(bool R, string Shown, string Text);

  internal const String Unmatched = "AlriMex could not match that code block to the saved reply. Select the code in the conversation and copy it instead.";

  /// <summary>The captured content of every closed fence, optionally R fences only.</summary>
  internal static String[] Read(String markdown, bool rOnly = true)
  { return ReadBlocks(markdown).Where(b => !rOnly || b.R).Select(b => b.Text).ToArray(); }

  internal static List<Block> ReadBlocks(String markdown)
  {
   // Normalise line endings and expand leading tabs to four spaces each.
   String[] lines = (markdown ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
   // The count of 1 limits the rewrite to the single leading match, so tabs after the first
   // non-space character stay as they are.
   String[] expanded = Array.ConvertAll(lines, (System.String line) => LeadingTabs.Replace(line, (Match m) => m.Groups[1].Value + new string(' ', 4 * m.Groups[2].Length), 1));

   List<Block> blocks = new List<Block>();
   for(int i = 0; i < expanded.Length; i++)
   {
    // The opening's quote depth is recorded so content lines lose exactly that many markers.
    Match open = Opening.Match(Unquote(expanded[i], int.MaxValue, out int depth));
    // A backtick fence whose info string holds a backtick is not treated as an opening, so the
    // line is skipped.
    if(!open.Success || (open.Groups[2].Value[0] == '`' && open.Groups[3].Value.Contains('`')))
     continue;

    // The indent includes any list marker, so list-nested content is stripped by the marker's
    // width.
    int indent = open.Groups[1].Length;
    String fence = open.Groups[2].Value, marker = new string(' ', indent);
    String[] info = open.Groups[3].Value.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    String language = info.Length > 0 ? info[0] : "";
    bool r = language.Equals("r", StringComparison.OrdinalIgnoreCase)
     || language.Equals("rscript", StringComparison.OrdinalIgnoreCase);

    // Content lines lose as many quote markers as the opening line had and the opening's
    // indent; the exact text keeps the original characters where the expansion allows.
    List<String> content = new List<String>(), exact = new List<String>();
    bool closed = false;
    // This loop shares i with the outer loop, so scanning resumes after the closing line. An
    // unclosed fence consumes every remaining line.
    for(i++; i < expanded.Length; i++)
    {
     String inner = Unquote(expanded[i], depth, out _);
     if(Closes(inner, fence, indent)) { closed = true; break; }
     // A line indented less than the opening keeps all of its leading spaces.
     String stripped = inner.StartsWith(marker, StringComparison.Ordinal) ? inner.Substring(indent) : inner;
     int skipped = expanded[i].Length - stripped.Length;
     content.Add(stripped);
     // skipped is measured on the expanded line. When the original line starts with the same
     // prefix, its own characters are kept. Otherwise the expanded text is used, so "\tx" under
     // indent 4 yields "x".
     exact.Add(lines[i].StartsWith(expanded[i].Substring(0, skipped), StringComparison.Ordinal) ? lines[i].Substring(skipped) : stripped);
    }
    // Unclosed fences are dropped, so Read and Find never see partial blocks.
    if(closed) blocks.Add(new Block(r, String.Join("\n", content), String.Join("\n", exact)));
   }
   return blocks;
  }

  /// <summary>
  /// The page's ordinal of a clicked block, verified on the shown content -- or
  /// the ordinal of the first block whose content does match, or -1 when none does.
  /// </summary>
  internal static int Find(IReadOnlyList<Block> blocks, Int32 position, String shown, bool rOnly = true)
  {
   List<Block> c = rOnly ? blocks.Where(b => b.R).ToList() : blocks.ToList();
   // The clicked ordinal is trusted only when its shown text is equal. Otherwise the first equal
   // block wins.
   if(position >= 0 && position < c.Count && c[position].Shown == shown) return position;
   return c.FindIndex(b => b.Shown == shown);
  }

  /// <summary>Remove up to limit leading blockquote levels, counting what was removed.</summary>
  private static String Unquote(String line, int limit, out int depth)
  {
   depth = 0;
   while(depth < limit)
   {
    Match m = QuoteMarker.Match(line);
    if(!m.Success) break;
    line = line.Substring(m.Length);
    depth++;
   }
   return line;
  }

  /// <summary>
  /// Whether the line closes the fence: the same fence, indented no more than three spaces
  /// beyond the opening, followed only by fence characters and spaces.
  /// </summary>
  private static bool Closes(String line, String fence, int indent)
  {
   int i = 0;
   while(i < line.Length && line[i] == ' ') i++;
   // The closing fence may be longer than the opening, because the tail still accepts further
   // fence characters.
   return i <= indent + 3 && line.AsSpan(i).StartsWith(fence, StringComparison.Ordinal)
    && ClosingTail.IsMatch(line.Substring(i + fence.Length));
  }
 }
}
