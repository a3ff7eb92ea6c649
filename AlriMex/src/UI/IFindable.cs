using System.Windows.Forms;

namespace AlriMex.UI;

/// <summary>
/// Find and replace calls are asynchronous, and each reports whether it matched, or how many
/// replacements it made.
/// </summary>
internal interface IFindTarget
{
    /// <summary>Searches in content for term, from current selection, moving to end of term, return if found</summary>
    System.Threading.Tasks.Task<bool> FindNextAsync(string term, bool matchCase);

    /// <summary>Replaces selection if selection text matches term, searches for next instance, return if matched and replacement performed</summary>
    System.Threading.Tasks.Task<bool> ReplaceSelectionAsync(string term, string replacement, bool matchCase);

    /// <summary>Find all instances of term in content, replace with replacement, return count of replacements</summary>
    System.Threading.Tasks.Task<int> ReplaceAllAsync(string term, string replacement, bool matchCase);

    /// <summary>Currently selected text</summary>
    string SelectedText { get; }

    /// <summary>Set focus to the main control</summary>
    void FocusContent();
}

/// <summary>
/// Simpler find contract for windows whose searchable text lives in one RichTextBox.
/// </summary>
internal interface IFindable
{
    /// <summary>RichTextBox control containing text to find</summary>
    RichTextBox Rtb { get; }

    /// <summary>Set keyboard focus to target control</summary>
    void SetFocus();
}
