/*
 * Hosts an R script in an RConsoleView. It routes the view's requests to save, find, print, help,
 * AI and "open in R" actions, and starts R the first time the form is shown. A script tied to a
 * worksheet data file keeps that tie across saves. On load, the marker naming the file is read and
 * accepted only if the code still reads that file. On save, the file is copied beside the script
 * as .csv, the code is pointed at the copy, and the marker goes into the written text only. Errors
 * from async work are routed through ReportAsync to the view's notice.
 */
namespace AlriMex.UI.Scripting;

using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlriMex.R;

/// <summary>
/// The R script window: one RConsoleView with the script above and R's console below. A script
/// made from worksheet data stays tied to its data file: saving copies the file beside the script,
/// points the code at the copy and marks the script with its name.
/// </summary>
internal sealed class frmScript : AlriMexForm
{
    /// <summary>
    /// Null until the script is opened from or saved to a file; SaveContents uses this to choose
    /// between Save and Save As.
    /// </summary>
    private string? path;
    /// <summary>
    /// The worksheet data file the script reads; after a save it becomes the .csv copy beside the
    /// script.
    /// </summary>
    private string? dataFile;

    internal RConsoleView View { get; } = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Opens the .r file at <paramref name="path"/>, or a new script with <paramref name="script"/>
    /// reading <paramref name="dataFile"/>; <paramref name="run"/> submits it once R has started.
    /// </summary>
    internal frmScript(string? path, string script = "", string? dataFile = null, bool run = false)
    {
        ClientSize = new Size(900, 640);
        if (path != null)
        {
            // Kept as a full path, so Id and the marked data file's folder are absolute.
            this.path = Path.GetFullPath(path);
            script = File.ReadAllText(path);
            // The marked name is resolved in the script's folder and used only if the code still
            // reads that path; otherwise the dataFile argument stands.
            if (WorksheetRImport.MarkedDataFile(script) is { } name
                && Path.Combine(Path.GetDirectoryName(this.path)!, name) is var marked && WorksheetRImport.HoldsDataFile(script, marked))
                dataFile = marked;
            // The editor shows the code without the marker; Write adds the marker back to the
            // saved text.
            script = WorksheetRImport.Unmarked(script);
        }
        this.dataFile = dataFile;
        View.Script = script;
        Text = path == null ? "R Script" : Path.GetFileName(path);
        Controls.Add(View);
        View.SaveRequested += () => SaveContents();
        View.HelpRequested += ShowHelp;
        View.OpenInRRequested += () => Report(OpenInR);
        View.MoreRequested += ShowMore;
        // Nothing happens when the MDI parent is not a frmMain.
        View.AIRequested += () => (MdiParent as frmMain)?.ShowScriptAI(this);
        View.CommandRequested += action =>
        {
            if (action == "save") SaveContents();
            else if (action is "find" or "replace") Find();
            else if (action == "print") Print();
            else if (action == "help") ShowHelp();
        };
        // R starts once the form is first shown; with run set, the whole script is submitted after
        // startup succeeds.
        Shown += async (_, _) => await ReportAsync(async () =>
        {
            await View.StartAsync();
            if (run) await View.SubmitAsync(View.Script, "script");
        });
        FormClosing += async (_, _) => await View.ShutdownAsync();
    }

    /// <summary>
    /// The full file path once there is one, so two windows on the same file share an id.
    /// </summary>
    public override string Id() => path ?? base.Id();

    internal string LearningLanguage => "R";
    internal string LearningScript => View.Script;
    internal string LearningOutput => View.Transcript;
    /// <summary>
    /// True in any of these native states; every other state counts as not running.
    /// </summary>
    internal bool LearningRunning => View.NativeState is "busy" or "interrupting" or "input" or "continuation" or "starting";

    internal override bool SaveContents() => path == null ? SaveAsContents() : Save(path);

    internal override bool SaveAsContents()
    {
        // Suggests the current file name, or script.r for a new script; cancelling the dialog
        // returns false without writing.
        using var dialog = new SaveFileDialog { Filter = "R script (*.r)|*.r|All files|*.*", DefaultExt = "r", FileName = path == null ? "script.r" : Path.GetFileName(path) };
        return dialog.ShowDialog(this) == DialogResult.OK && Save(dialog.FileName);
    }

    /// <summary>
    /// Writes the script; a worksheet data file it reads goes beside it as name.csv. A file that
    /// can't be written is told in the page's notice.
    /// </summary>
    internal bool Save(string target)
    {
        try
        {
            // A full path makes the .csv copy's path comparable with dataFile.
            return Write(Path.GetFullPath(target));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these file and path errors are shown in the notice; any other exception
            // propagates.
            View.ReportNotice(e.Message);
            return false;
        }
    }

    private bool Write(string target)
    {
        var source = View.Script;
        // The data file is only carried along while it exists and the code still reads it;
        // otherwise the script is written as is, unmarked.
        if (dataFile != null && File.Exists(dataFile) && WorksheetRImport.HoldsDataFile(source, dataFile))
        {
            // Example: saving to C:\work\a.r gives the copy C:\work\a.csv.
            var copy = Path.ChangeExtension(target, ".csv");
            // Saving again to the same place leaves dataFile equal to the copy (compared ignoring
            // case), so the file is not copied onto itself.
            if (!string.Equals(copy, dataFile, StringComparison.OrdinalIgnoreCase)) File.Copy(dataFile, copy, true);
            // The editor and dataFile both move to the copy, so later saves copy from it.
            View.Script = source = WorksheetRImport.RenameInCode(source, dataFile, copy);
            dataFile = copy;
            // The marker is added to the written text only; View.Script stays unmarked.
            source = WorksheetRImport.Marked(source, Path.GetFileName(copy));
        }
        File.WriteAllText(target, source);
        path = target;
        Text = Path.GetFileName(target);
        return true;
    }

    /// <summary>
    /// Submits the selection when there is one, otherwise the whole script.
    /// </summary>
    internal override void Run() => _ = ReportAsync(() => View.SubmitAsync(View.HasSelection ? View.SelectedText : View.Script, "script"));

    /// <summary>
    /// Clipboard and undo commands run inside the page through execCommand.
    /// </summary>
    internal override void EditCopy() => _ = ReportAsync(() => View.ExecuteAsync("document.execCommand('copy')"));

    internal override void EditCut() => _ = ReportAsync(() => View.ExecuteAsync("document.execCommand('cut')"));

    internal override void EditPaste() => _ = ReportAsync(() => View.ExecuteAsync("document.execCommand('paste')"));

    internal override void EditUndo() => _ = ReportAsync(() => View.ExecuteAsync("document.execCommand('undo')"));

    internal override void EditRedo() => _ = ReportAsync(() => View.ExecuteAsync("document.execCommand('redo')"));

    internal override void Find()
    {
        using var dialog = new Form { Text = "Find", FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(300, 34), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        var text = new TextBox { Dock = DockStyle.Fill, Text = View.SelectedText };
        var ok = new Button { Text = "Find", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
        dialog.Controls.AddRange([text, ok]);
        dialog.AcceptButton = ok;
        // JSON serialisation turns the search text into a valid JavaScript string literal; an
        // empty search does nothing.
        if (dialog.ShowDialog(this) == DialogResult.OK && text.Text.Length > 0)
            _ = ReportAsync(() => View.ExecuteAsync("window.AlriMexRHost.find(" + System.Text.Json.JsonSerializer.Serialize(text.Text) + ")"));
    }

    /// <summary>
    /// Does nothing while the browser's CoreWebView2 is not yet created.
    /// </summary>
    internal override void Print() => View.Browser.CoreWebView2?.ShowPrintUI();

    internal override void ShowHelp() => SdApplication.SoleInstance.ShowHelp(this, "R script");

    /// <summary>Starts R on its own with this script, through the launcher's startup profile.</summary>
    private void OpenInR()
    {
        var r = WorksheetRLauncher.FindRGui();
        // When no R GUI is found, nothing is launched and nothing is told.
        if (r != null) WorksheetRLauncher.Launch(r, View.Script, WorksheetRLauncher.CreateImportFolder());
    }

    /// <summary>The view's More menu.</summary>
    private void ShowMore()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Set up R", null, async (_, _) => await SetUpRAsync());
        // The menu is disposed later on the message loop, not inside its own Closed event.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(this, PointToClient(Cursor.Position));
    }

    /// <summary>Downloads the R installer, checks it and starts it; any failure is told and nothing starts.</summary>
    private async Task SetUpRAsync()
    {
        // Progress overwrites the title, so it is kept here and restored in finally.
        var title = Text;
        using var installation = new RInstallation();
        using var client = new HttpClient();
        try
        {
            // Whole megabytes by integer division: 5,500,000 of 52,428,800 bytes shows
            // "Downloading R… 5 of 50 MB"; without a total only the received figure shows.
            await installation.DownloadAsync(client, new Progress<UpdateDownloadProgress>(p =>
                Text = "Downloading R… " + p.BytesReceived / 1048576 + (p.TotalBytes is { } total ? " of " + total / 1048576 : "") + " MB"), CancellationToken.None);
            installation.Start().Dispose();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Failures here go to a message box, not the view's notice.
            MessageBox.Show(this, "R could not be set up: " + e.Message, "Set up R", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            Text = title;
        }
    }

    private void Report(Action action)
    {
        // Synchronous counterpart of ReportAsync, for actions such as OpenInR.
        try { action(); }
        catch (Exception e) when (e is not OutOfMemoryException) { View.ReportNotice(e.Message); }
    }

    private async Task ReportAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception e) when (e is not OutOfMemoryException) { if (!IsDisposed) View.ReportNotice(e.Message); }
    }
}
