/*
 * Holds JSON helpers for reading and saving the learning record, and a window that hosts a local
 * learning page in WebView2. The page is served from the installation folder under a virtual host
 * name. Its messages must carry the view's current generation token before they are passed to
 * LearningService.HandleAsync. CallAsync runs the page's learningNative function. When the browser
 * process fails, the view hides the browser and shows a Reopen button; RecoverAsync then builds a
 * new browser with a fresh token and a fresh Ready task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using AlriMex.Configuration;

namespace AlriMex.UI.Learning
{
    /// <summary>
    /// Each getter returns its fallback when the node is not an object, the key is missing, or the
    /// value has another type. They are extension methods, so calling one on a null node also
    /// yields the fallback.
    /// </summary>
    internal static class LearningJson
    {
        /// <summary>
        /// For example, {"id":5}.GetString("id") returns "", because a number is not read as a
        /// string.
        /// </summary>
        internal static string GetString(this JsonNode node, string key, string fallback = "")
        {
            return node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
        }

        internal static int GetInt(this JsonNode node, string key, int fallback = 0)
        {
            return node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : fallback;
        }

        /// <summary>
        /// A missing or non-boolean value gives false, the same as an explicit false.
        /// </summary>
        internal static bool GetBool(this JsonNode node, string key)
        {
            return node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }

        internal static JsonArray GetArray(this JsonNode node, string key)
        {
            // The fallback array is new and not attached to the node, so items added to it are not
            // stored anywhere.
            return node is JsonObject o && o[key] is JsonArray a ? a : new JsonArray();
        }

        internal static string Limit(this string text, int length)
        {
            // The length is counted in UTF-16 chars: "abcdef".Limit(3) gives "abc".
            return text.Length <= length ? text : text[..length];
        }

        internal static JsonArray Rows(params JsonNode[] rows)
        {
            return new JsonArray(rows);
        }

        internal static JsonNode Read(string path, int limit)
        {
            // The size in bytes on disk is checked before anything is read, so an oversized file
            // is never loaded into memory.
            if (new FileInfo(path).Length > limit)
                throw new IOException("This file is too large to open.");
            // Parse returns null for the literal text null, and that case is reported as an empty
            // file; malformed JSON throws from Parse.
            return JsonNode.Parse(File.ReadAllText(path)) ?? throw new IOException("This file is empty.");
        }

        /// <summary>
        /// The limit is measured in UTF-8 bytes and defaults to 10,000,000.
        /// </summary>
        internal static void Save(string path, JsonNode value, int limit = 10000000)
        {
            var bytes = Encoding.UTF8.GetBytes(value.ToJsonString());
            if (bytes.Length > limit)
                throw new IOException("The learning record is too large. Export a copy before continuing.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name in the same folder lets the move replace the target in one
            // step, so a failed write leaves the previous record intact.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, bytes);
                File.Move(temporary, path, true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this only
                // removes a partial file left by a failed write or move.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    internal sealed class LearningView : AlriMexForm
    {
        private readonly LearningService service;
        private readonly string storage;
        internal const int HostContract = 1;

        /// <summary>
        /// The browser is replaced on recovery, so handlers capture their own instance and compare
        /// it with Browser to ignore events from a discarded one.
        /// </summary>
        internal WebView2 Browser { get; private set; } = new() { Dock = DockStyle.Fill };
        private readonly Label notice = new() { Dock = DockStyle.Bottom, AutoSize = true, Text = "Opening Learning…" };
        /// <summary>
        /// Continuations run asynchronously so that code awaiting Ready does not run inline inside
        /// Loaded or Failed.
        /// </summary>
        internal TaskCompletionSource Ready { get; private set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// This token is injected into the page and checked on every message; changing it on
        /// recovery makes messages from the old page stale.
        /// </summary>
        internal string Generation { get; private set; } = Guid.NewGuid().ToString("N");
        internal bool NeedsRecovery { get; private set; }
        internal bool Restoring { get; private set; }
        internal bool OptionsOnReady;
        internal string SourceId = "__none__";
        internal JsonObject? ReplyEvent { get; private set; }
        private readonly Button reopen = new() { Dock = DockStyle.Top, AutoSize = true, Text = "Reopen Learning", Visible = false };
        /// <summary>
        /// This is the only URL that may load in the view or send messages to it.
        /// </summary>
        internal const string Page = "https://learning.alrimex.invalid/Learn/index.html";

        internal LearningView(LearningService service, string storage)
        {
            this.service = service;
            this.storage = storage;
            Text = "Learning";
            Width = 1100;
            Height = 800;
            Controls.Add(Browser);
            Controls.Add(notice);
            Controls.Add(reopen);
            reopen.Click += async (_, _) => await RecoverAsync();
            Shown += async (_, _) => await InitializeAsync();
            Activated += (_, _) => {
                if (Tag is WindowInformation window)
                    SdApplication.SoleInstance.NoteFormActivated(window);
                service.RefreshWorkspace();
            };
            FormClosed += (_, _) => {
                service.LearningClosed(this);
                // Cancelling Ready releases anything still waiting for the page after the window
                // closes.
                Ready.TrySetCanceled();
            };
            FormClosing += (_, e) => SdApplication.SoleInstance.NoteFormClosing(this, e);
        }

        private async Task InitializeAsync()
        {
            var current = Browser;
            // Returns at once if this browser is already set up.
            if (current.CoreWebView2 is not null) return;
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(storage, "WebView"));
                // The window may close, or recovery may swap the browser, during each await, so
                // both are checked again afterwards.
                if (IsDisposed || current != Browser) return;
                await current.EnsureCoreWebView2Async(environment);
                if (IsDisposed || current != Browser) return;
                var core = current.CoreWebView2;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.SetVirtualHostNameToFolderMapping(
                    "learning.alrimex.invalid",
                    SDConfiguration.InstallationDirectory,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
                core.NewWindowRequested += (_, e) => { e.Handled = true; OpenWeb(e.Uri); };
                // Any navigation other than the exact page URL is cancelled and handed to OpenWeb
                // instead.
                core.NavigationStarting += (_, e) => { if (e.Uri != Page) { e.Cancel = true; OpenWeb(e.Uri); } };
                core.DownloadStarting += (_, e) => e.Cancel = true;
                core.ProcessFailed += (_, e) => {
                    // Only these exit kinds count as a failure; other kinds of process failure are
                    // ignored.
                    if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                        or CoreWebView2ProcessFailedKind.RenderProcessExited
                        or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                        Failed(current);
                };
                var viewGeneration = Generation;
                // The script defines window.alriMexHost only on the page URL, and it stamps each
                // posted message with the generation token the view had at this point.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "if(location.href === " + JsonSerializer.Serialize(Page) + ") " +
                    "window.alriMexHost={platform:'windows',postMessage:body=>" +
                    "window.chrome.webview.postMessage({...body,viewGeneration:" + JsonSerializer.Serialize(viewGeneration) + "})};");
                core.WebMessageReceived += async (_, e) => {
                    // Messages are dropped after a failure, from a stale browser or another
                    // source, or when the JSON exceeds 15,000,000 characters.
                    if (IsDisposed || NeedsRecovery || current != Browser || e.Source != Page || current.Source?.AbsoluteUri != Page || e.WebMessageAsJson.Length > 15000000) return;
                    try
                    {
                        if (JsonNode.Parse(e.WebMessageAsJson) is JsonObject message && message.GetString("viewGeneration") == Generation)
                            await service.HandleAsync(this, message);
                    }
                    catch (Exception ex)
                    {
                        // Handler errors are shown inside the page instead of escaping the async
                        // event handler; a page that can no longer be called is left to recovery.
                        try { await CallAsync("notice", JsonValue.Create(ex.Message)); } catch (Exception) { }
                    }
                };
                // A navigation cancelled above (an outside link) completes unsuccessfully too, and is no failure.
                core.NavigationCompleted += (_, e) => { if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && current == Browser && !IsDisposed) Failed(current); };
                core.Navigate(Page);
            }
            catch (Exception)
            {
                // Any setup error switches the view to the recovery state.
                Failed(current);
            }
        }

        private void Failed(WebView2 browser)
        {
            // Only the first failure of the current browser has an effect, so repeated or stale
            // reports are ignored.
            if (IsDisposed || browser != Browser || NeedsRecovery) return;
            NeedsRecovery = true;
            notice.Text = "Learning stopped. Reopen it to continue with your saved conversation.";
            reopen.Visible = true;
            browser.Visible = false;
            // Anyone awaiting Ready receives an IOException carrying the notice text.
            Ready.TrySetException(new IOException(notice.Text));
        }

        internal async Task RecoverAsync()
        {
            // Runs only after Failed has set NeedsRecovery.
            if (IsDisposed || !NeedsRecovery) return;
            var old = Browser;
            Controls.Remove(old);
            old.Dispose();
            Browser = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(Browser);
            // A control added later sits behind the docked notice and button, so BringToFront is
            // needed for Fill to take only the space they leave instead of covering them.
            Browser.BringToFront();
            // The new token must be set before InitializeAsync, which injects it into the page
            // script.
            Generation = Guid.NewGuid().ToString("N");
            Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
            NeedsRecovery = false;
            // Restoring stays true until the page reports Loaded.
            Restoring = true;
            reopen.Visible = false;
            notice.Text = "Restoring Learning…";
            await InitializeAsync();
        }

        internal void BeginReply(string id, string lessonId)
        {
            ReplyEvent = new JsonObject
            {
                ["action"] = "partial",
                ["value"] = new JsonObject { ["id"] = id, ["text"] = "" },
                ["partial"] = "",
                ["lessonId"] = lessonId,
            };
        }

        internal void AcknowledgeReply(JsonNode? state)
        {
            // Nothing is acknowledged while the action is still partial.
            if (ReplyEvent is null || ReplyEvent.GetString("action") == "partial") return;
            var id = ReplyEvent["value"].GetString("id");
            // The reply is cleared once the state's conversation contains an entry with its id, or
            // the diagnostics requestID matches that id.
            if (state.GetArray("conversation").Any(c => c.GetString("id") == id) || state?["diagnostics"].GetString("requestID") == id)
                ReplyEvent = null;
        }

        private static void OpenWeb(string text)
        {
            // The link opens in the shell only when CoursePack.Web returns true for it.
            if (CoursePack.Web(text)) Process.Start(new ProcessStartInfo(text) { UseShellExecute = true });
        }

        internal async Task<JsonNode?> CallAsync(string action, JsonNode? value = null)
        {
            var browser = Browser;
            // Both arguments are JSON-serialized into the script. The result is deserialized as a
            // string and then parsed again, so the page returns JSON text; for example, '{"a":1}'
            // becomes a JsonObject. A null or undefined result yields null. The browser must
            // already be initialized.
            var result = await browser.CoreWebView2.ExecuteScriptAsync("learningNative(" + JsonSerializer.Serialize(action) + "," + JsonSerializer.Serialize(value) + ")");
            return JsonNode.Parse(JsonSerializer.Deserialize<string>(result) ?? "null");
        }

        internal void Loaded()
        {
            Restoring = false;
            notice.Text = "Learning record stored on this PC";
            // TrySetResult does nothing if Ready has already failed or been cancelled.
            Ready.TrySetResult();
        }

        internal override bool SaveContents()
        {
            return service.SaveCurrent();
        }

        internal override bool SaveAsContents()
        {
            // The export starts without being awaited, so this reports success before the page has
            // acted.
            _ = CallAsync("exportRecord");
            return true;
        }

        internal override void EditCopy()
        {
            // Does nothing until the browser has been initialized.
            Browser.CoreWebView2?.ExecuteScriptAsync("document.execCommand('copy')");
        }

        internal override void EditCut()
        {
            Browser.CoreWebView2?.ExecuteScriptAsync("document.execCommand('cut')");
        }

        internal override void EditPaste()
        {
            Browser.CoreWebView2?.ExecuteScriptAsync("document.execCommand('paste')");
        }

        internal override void Print()
        {
            Browser.CoreWebView2?.ShowPrintUI();
        }

        internal override void ShowHelp()
        {
            SdApplication.SoleInstance.ShowHelp(this, "1403");
        }

        /// <summary>
        /// The view exposes a single pane, which is built again on each access.
        /// </summary>
        public override IList<Pane> AvailablePanes => new[] { SelectedPane };
        public override Pane? SelectedPane => new("Learning", Tag as WindowInformation, this);

        public override bool SelectPane(Pane? pane)
        {
            // The pane argument is ignored; selecting a pane only activates this window.
            Activate();
            return true;
        }
    }
}
