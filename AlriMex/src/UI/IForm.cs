namespace AlriMex.UI;

/// <summary>
/// A window keyed by an Id, so one file path maps to one open window.
/// </summary>
public interface IForm
{
    /// <summary>Get Id for this form (i.e. file pathname)</summary>
    string Id();

    /// <summary>Make sure this window is visible, if not shove it to the desktop</summary>
    void EnsureActive();

    /// <summary>If form has a way to show user panes
    /// (e.g. via tabbed view or splitters to hide/show)
    /// make sure the specified pane is shown and selected, return success</summary>
    bool SelectPane(Pane pane);

    /// <summary>If form has a way to show user panes, return currently selected pane
    /// (e.g. via tabbed view or splitters to hide/show), otherwise return null</summary>
    Pane SelectedPane { get; }
}

/// <summary>
/// Lets code drive a dialog as if the user had pressed OK.
/// </summary>
internal interface IOkable
{
    /// <summary>Tell a window to fake a user clicking its OK button</summary>
    void OkClicked();
}
