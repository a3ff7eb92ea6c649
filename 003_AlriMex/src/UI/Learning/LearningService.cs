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
        if (string.IsNullOrEmpty(server))
        {
            Tutor = ChatGPTTutor.OnDemand(Storage);
            return;
        }
        // Under Mono a managed .exe runs through the runtime itself.
        var managed = Type.GetType("Mono.Runtime") != null && server.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        Tutor = new ChatGPTTutor(managed ? System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName : server,
            Path.Combine(Storage, "ChatGPT Tutor"), Path.Combine(Configuration.SDConfiguration.InstallationDirectory, "Tutor"), managed ? [server] : []);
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

    /// <summary>The open windows changed: the pane checks which workbooks it shares.</summary>
    internal void RefreshWorkspace() => main.ScriptAI?.RefreshWorkbooks();

    internal void LearningClosed(LearningView view)
    {
    }

    internal bool SaveCurrent() => false;

    internal Task HandleAsync(LearningView view, JsonObject message) =>
        throw new NotSupportedException("The Learning window is not available in this version.");

    public void Dispose() => Tutor.Dispose();
}
