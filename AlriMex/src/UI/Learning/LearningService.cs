namespace AlriMex.UI.Learning;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlriMex.UI.Scripting;

/// <summary>
/// The main window's AI services: the tutor connection, the session's sharing consent and
/// choices, and the windows a question may share.
/// </summary>
internal sealed class LearningService : IDisposable
{
    private readonly frmMain main;

    internal LearningService(frmMain main)
    {
        this.main = main;
        Storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlriMex", "Learning");
        Directory.CreateDirectory(Storage);
        var server = Configuration.SDConfiguration.TutorAppServer;
        if (string.IsNullOrEmpty(server)) Tutor = ChatGPTTutor.OnDemand(Storage);
        else
        {
            // Under Mono a managed .exe runs through the runtime itself.
            var managed = Type.GetType("Mono.Runtime") != null && server.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            Tutor = new ChatGPTTutor(managed ? System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName : server,
                Path.Combine(Storage, "ChatGPT Tutor"), Path.Combine(Configuration.SDConfiguration.InstallationDirectory, "Tutor"), managed ? [server] : []);
        }
        // The pane follows the account; the tutor tells of a sign-in, sign-out or lost connection from any thread.
        Tutor.Changed += () => { if (main.IsHandleCreated) main.BeginInvoke(new Action(() => main.ScriptAI?.UpdateConnection())); };
    }

    internal ChatGPTTutor Tutor { get; }

    internal string Storage { get; }

    internal AISharingConsent Sharing { get; } = new();

    internal bool ShareAIDocument { get; set; }

    internal bool ShareAIWorkbook { get; set; }

    /// <summary>The AlriMex windows of the main window.</summary>
    internal IEnumerable<AlriMexForm> Documents => main.MdiChildren.OfType<AlriMexForm>();

    internal static string Kind(AlriMexForm document) => document switch
    {
        frmScript => "script",
        frmReportWebView => "report",
        frmSpreadsheetGear => "worksheet",
        LearningView => "learning",
        _ => "document",
    };

    /// <summary>Ends the session's approval of shared content; the pane asks again.</summary>
    internal void RevokeAISharing()
    {
        Sharing.Revoke();
        main.ScriptAI?.SessionSharingChanged();
    }

    /// <summary>A new R script window holding code, not run.</summary>
    internal void OpenScript(string code, string title) => main.ShowDocument(new frmScript(null, code) { Text = title });

    /// <summary>
    /// The tutor connection: sets up the component when it is missing, then signs in through the
    /// browser, or shows the account with the choice to sign out.
    /// </summary>
    internal async Task ConfigureTutorAsync(IWin32Window owner)
    {
        Tutor.CheckPolicy();
        if (Tutor.Runtime is { IsInstalled: false } runtime)
        {
            if (MessageBox.Show(owner, "Download the ChatGPT component (" + TutorRuntimeInstallation.DownloadBytes / 1048576 + " MB) to connect?", "ChatGPT", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            using var client = new HttpClient();
            await runtime.InstallAsync(client, null, CancellationToken.None);
        }
        await Tutor.RefreshAccountAsync();
        if (Tutor.Email is null)
        {
            SdApplication.OpenPage((await Tutor.SignInAsync()).AbsoluteUri);
            return;
        }
        if (MessageBox.Show(owner, "Connected to ChatGPT as " + Tutor.Email + (string.IsNullOrEmpty(Tutor.Plan) ? "" : " (" + Tutor.Plan + ")") + ".\n\nSign out?",
                "ChatGPT connection", MessageBoxButtons.YesNo) == DialogResult.Yes)
            await Tutor.SignOutAsync();
    }

    private LearningView? view;
    private CancellationTokenSource? asking;

    private string RecordPath => Path.Combine(Storage, "learning-record.json");

    /// <summary>The Learning window, one at a time.</summary>
    internal LearningView OpenLearning()
    {
        if (view is { IsDisposed: false })
        {
            view.Activate();
            return view;
        }
        view = new LearningView(this, Storage);
        main.ShowDocument(view);
        return view;
    }

    /// <summary>The open windows changed: the pane checks which workbooks it shares, the Learning page lists them.</summary>
    internal void RefreshWorkspace()
    {
        main.ScriptAI?.RefreshWorkbooks();
        if (view is { IsDisposed: false, NeedsRecovery: false } current && current.Ready.Task.IsCompleted)
            _ = current.CallAsync("workspace", new JsonArray([.. Documents.OfType<frmSpreadsheetGear>().Select(g => (JsonNode)g.Text)]));
    }

    internal void LearningClosed(LearningView closed)
    {
        if (view == closed) view = null;
        asking?.Cancel();
    }

    /// <summary>The learning record is saved by the page at each change; Save asks it to save now.</summary>
    internal bool SaveCurrent()
    {
        if (view == null) return false;
        _ = view.CallAsync("save");
        return true;
    }

    /// <summary>The learning record as last saved, or a new one.</summary>
    internal JsonNode Record() => File.Exists(RecordPath) ? LearningJson.Read(RecordPath, 10000000) : new JsonObject { ["conversation"] = new JsonArray(), ["packs"] = new JsonArray() };

    /// <summary>
    /// The Learning page's messages: loaded, save (its record), ask (a question with its lesson),
    /// importPack, export (its record, to a file the user names) and openWeb.
    /// </summary>
    internal async Task HandleAsync(LearningView from, JsonObject message)
    {
        switch (message.GetString("type"))
        {
            case "loaded":
                from.Loaded();
                await from.CallAsync("state", Record());
                RefreshWorkspace();
                break;
            case "save":
                LearningJson.Save(RecordPath, message["state"]!.DeepClone());
                from.AcknowledgeReply(message["state"]);
                break;
            case "ask":
                await AskAsync(from, message.GetString("id"), message.GetString("text"), message.GetString("lessonId"), message.GetBool("shareWorkbooks"));
                break;
            case "importPack":
                using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "Course files|*.json;*.pdf;*.txt;*.md" })
                    if (dialog.ShowDialog(from) == DialogResult.OK) await ImportPackAsync(from, dialog.FileNames);
                break;
            case "export":
                using (var dialog = new SaveFileDialog { Filter = "Learning record (*.json)|*.json", FileName = "learning-record.json" })
                    if (dialog.ShowDialog(from) == DialogResult.OK) LearningJson.Save(dialog.FileName, message["state"]!.DeepClone());
                break;
        }
    }

    /// <summary>A course pack from files (JSON, searchable PDF, text, Markdown) goes to the page, which keeps it in its record.</summary>
    internal async Task ImportPackAsync(LearningView to, string[] paths)
    {
        JsonObject pack;
        try { pack = CoursePack.Import(paths); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
        {
            await to.CallAsync("notice", e.Message);
            return;
        }
        await to.CallAsync("pack", pack);
    }

    /// <summary>
    /// A question of the Learning page: its lesson's course excerpts go with it, and with the
    /// workbooks shared the tutor may read them, open an analysis or run one of the ten into the
    /// selected report window. The reply streams to the page.
    /// </summary>
    internal async Task AskAsync(LearningView to, string id, string question, string lessonId, bool shareWorkbooks)
    {
        if (asking != null) throw new InvalidOperationException("Wait for the current reply or stop it first.");
        to.BeginReply(id, lessonId);
        using var request = asking = new CancellationTokenSource();
        try
        {
            // As the pane's Send: without an account the sign-in starts and the question waits.
            await Tutor.RefreshAccountAsync();
            if (Tutor.Email is null)
            {
                await ConfigureTutorAsync(to);
                to.ReplyEvent!["action"] = "failed";
                await to.CallAsync("notice", "Finish signing in to ChatGPT in your browser, then ask again.");
                return;
            }
            var guidanceOnly = Tutor.DataSharingDisabled;
            var shared = shareWorkbooks && !guidanceOnly ? Documents.OfType<frmSpreadsheetGear>().ToArray() : [];
            if (shared.Length > 0) Sharing.Approve(shared.Select(g => g.Id()));
            var context = new QuestionContext(shared, false, request.Token, Sharing, Tutor, guidanceOnly);
            var reference = guidanceOnly ? new JsonObject() : context.InitialContext(20000);
            var record = Record();
            var pack = LearningJson.GetArray(record, "packs").LastOrDefault();
            if (pack != null) reference["courseExcerpts"] = CoursePack.Excerpts(pack, question + " " + lessonId);
            var messages = new JsonArray(new JsonObject { ["role"] = "user", ["text"] = question });
            var reply = await Tutor.ConverseAsync(reference.ToJsonString(), messages, context.Tools, false,
                text => _ = to.CallAsync("partial", new JsonObject { ["id"] = id, ["text"] = text }), context.CallAsync, request.Token, false, guidanceOnly);
            to.ReplyEvent!["action"] = "reply";
            to.ReplyEvent["value"] = new JsonObject { ["id"] = id, ["text"] = reply.Text };
            await to.CallAsync("reply", to.ReplyEvent["value"]!.DeepClone());
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            to.ReplyEvent!["action"] = "failed";
            await to.CallAsync("notice", e is OperationCanceledException ? "Reply stopped." : e.Message);
        }
        finally
        {
            asking = null;
        }
    }

    public void Dispose()
    {
        asking?.Cancel();
        Tutor.Dispose();
    }
}
