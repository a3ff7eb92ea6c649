/*
 * Hosts a tool pane that docks on the right or floats, where the user asks an AI assistant about
 * the current script or report and can choose to share that document and every open workbook. One
 * Conversation is kept per document id. Open switches between them: it saves the draft, stops any
 * request and restores that conversation's sharing choices. Sharing needs an acknowledgement that
 * service.Sharing records for the exact set of shared data ids, and RefreshWorkbooks revokes it
 * when the open workbooks change. SendAsync builds a QuestionContext from the approved forms and
 * streams the reply through partial and Render, while UpdateControls derives every button state
 * from pending and the tutor's security level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlriMex.UI.ToolWindows;
using AlriMex.UI.WebReports;

namespace AlriMex.UI.Learning;

/// <summary>Script AI: a right-side tool pane for scripts and reports alike.</summary>
internal sealed class ScriptAIPane : IDisposable
{
    readonly LearningService service;
    readonly UserControl view;
    readonly ToolPaneSession session;
    readonly Panel viewport;
    readonly TableLayoutPanel layout;
    readonly FlowLayoutPanel sharing;
    internal readonly ConversationView Transcript;
    internal readonly TextBox Composer;
    internal readonly CheckBox ShareScript;
    internal readonly CheckBox ShareWorkbook;
    internal readonly CheckBox Acknowledge;
    internal readonly Button Send;
    readonly Button stop;
    readonly Button connection;
    internal readonly LinkLabel SharingOptions;
    readonly Label status;
    /// <summary>
    /// Keyed by document Id(); an entry is removed when its document closes and replaced by
    /// NewConversation.
    /// </summary>
    readonly Dictionary<string, Conversation> conversations = [];
    /// <summary>
    /// The current document; its FormClosed event is subscribed only while it is current, so
    /// ScriptClosed can drop its conversation.
    /// </summary>
    AlriMexForm? script;
    Conversation? chat;
    /// <summary>
    /// The conversation last handed to Transcript, so Render can tell the view whether the
    /// conversation it shows has switched.
    /// </summary>
    Conversation? renderedChat;
    /// <summary>
    /// Non-null while a send is in flight, which is what "busy" means everywhere here; its identity
    /// is compared so callbacks and handlers from an older request do nothing.
    /// </summary>
    CancellationTokenSource? pending;
    /// <summary>
    /// refreshing is set while code writes the checkboxes, so their CheckedChanged handlers don't
    /// approve, revoke or save choices as if the user had clicked.
    /// </summary>
    bool refreshing, disposed;
    /// <summary>
    /// Snapshot of workbook ids last seen; RefreshWorkbooks compares the current set against it to
    /// detect opened or closed workbooks.
    /// </summary>
    HashSet<string> openWorkbookIds = [];
    readonly ToolStripLabel title = new("Script AI");
    /// <summary>
    /// Passed to CaptureReportsAsync on the next send; set on every Open call, including calls for
    /// the same document.
    /// </summary>
    string? focusedResultId;
    /// <summary>
    /// Text of the reply still streaming; Render shows it after the stored messages, and it is
    /// cleared on completion, failure, switch or new conversation.
    /// </summary>
    string partial = "";

    internal bool IsOpen => session.IsVisible;
    /// <summary>
    /// Empty unless workbook sharing is checked and allowed; otherwise every open MDI-child
    /// workbook that is not being disposed, the same filter RefreshWorkbooks uses.
    /// </summary>
    internal frmSpreadsheetGear[] SharedWorkbooks => ShareWorkbook.Checked && !service.Tutor.DataSharingDisabled
        ? [.. service.Documents.OfType<frmSpreadsheetGear>().Where(g => !g.IsDisposed && !g.Disposing && g.MdiParent is not null)]
        : [];
    IEnumerable<string> SharedDataIds => SharedWorkbooks.Select(g => g.Id());
    bool ReportMode => script is frmReportWebView;

    internal ScriptAIPane(frmMain main, LearningService service)
    {
        this.service = service;
        // Seeds the snapshot so the first RefreshWorkbooks compares against the workbooks open
        // when the pane was built.
        openWorkbookIds = service.Documents.OfType<frmSpreadsheetGear>().Select(g => g.Id()).ToHashSet();
        view = new UserControl { Dock = DockStyle.Fill, Font = new Font("Arial", 10f) };
        viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 10, Padding = new Padding(8) };
        sharing = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        Composer = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, WordWrap = true, MaxLength = 4000, AccessibleName = "Question for the script assistant" };
        ShareScript = new CheckBox { AutoSize = true, Text = "Share this script and its R output" };
        ShareWorkbook = new CheckBox { AutoSize = true, Text = "Share open workbook data" };
        Acknowledge = new CheckBox { AutoSize = true, Text = "I have checked the shared content contains no person identifiers. Remember this for this session, until the open workbooks change." };
        Send = new Button { AutoSize = true, Text = "Send" };
        stop = new Button { AutoSize = true, Text = "Stop", Enabled = false };
        connection = new Button { AutoSize = true, Text = "Use my ChatGPT" };
        SharingOptions = new LinkLabel { AutoSize = true, Text = "Sharing for this session ▾", Dock = DockStyle.Fill };
        status = new Label { AutoSize = true, Dock = DockStyle.Fill, AccessibleName = "AI status" };
        Transcript = new ConversationView(Path.Combine(AlriMex.Configuration.SDConfiguration.InstallationDirectory, "Tutor"), Path.Combine(service.Storage, "WebView")) { Dock = DockStyle.Fill };
        // A "copy" request copies that block's text; any other request opens the block of that
        // message as a new script through OpenCode.
        Transcript.CodeRequested += (what, code, messageIndex, blockIndex) =>
        {
            if (what == "copy") { Clipboard.SetText(code); return; }
            OpenCode(messageIndex, blockIndex);
        };
        // Errors posted by the rendering surface land in the same place a send failure does.
        Transcript.Notice += text => { if (!disposed) status.Text = text; };
        var toolStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
        var pop = new ToolStripButton("Pop out");
        var close = new ToolStripButton("Close");
        toolStrip.Items.AddRange([title, new ToolStripButton("New conversation", null, (_, _) => NewConversation()), pop, close]);
        // Row 4 (the composer) has a height set in ResizeWidth; the other rows, the transcript's
        // among them, size to their controls.
        for (var i = 0; i < 10; i++) layout.RowStyles.Add(new RowStyle(i == 4 ? SizeType.Absolute : SizeType.AutoSize, i == 4 ? 100 : 0));
        layout.Controls.Add(connection, 0, 0);
        layout.Controls.Add(SharingOptions, 0, 1);
        var warning = new Label { AutoSize = true, Text = "Workbook sharing includes every open workbook. Do not share person-identifiable data: remove names, dates of birth, patient IDs and identifying free text." };
        sharing.Controls.AddRange([warning, ShareScript, ShareWorkbook, Acknowledge]);
        layout.Controls.Add(sharing, 0, 2);
        layout.Controls.Add(new Label { AutoSize = true, Text = "Your question (Enter sends; Shift+Enter adds a line)", Dock = DockStyle.Fill }, 0, 3);
        layout.Controls.Add(Composer, 0, 4);
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var copy = new Button { AutoSize = true, Text = "Copy R code" };
        var open = new Button { AutoSize = true, Text = "Open R code" };
        actions.Controls.AddRange([Send, stop]);
        layout.Controls.Add(actions, 0, 5);
        layout.Controls.Add(status, 0, 6);
        layout.Controls.Add(new Label { AutoSize = true, Text = "Conversation", Dock = DockStyle.Fill }, 0, 7);
        Transcript.AccessibleName = "AI conversation";
        layout.Controls.Add(Transcript, 0, 8);
        var recent = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        recent.Controls.AddRange([copy, open]);
        layout.Controls.Add(recent, 0, 9);
        viewport.Controls.Add(layout);
        view.Controls.Add(viewport);
        view.Controls.Add(toolStrip);
        // The mode callback relabels the pop button and disables it while floating when docking is
        // not possible; the other callbacks focus the composer and route session messages to the
        // status label.
        session = new ToolPaneSession(main, view, "Script AI", DockStyle.Right, 440, new Size(500, 760), (floating, canDock) => { pop.Text = floating ? "Dock" : "Pop out"; pop.Enabled = !floating || canDock; }, () => Composer.Focus(), text => status.Text = text, minimumDockedWidth: 330);
        pop.Click += async (_, _) => await session.ToggleModeAsync();
        close.Click += (_, _) => Hide();
        // Sign-in failures are shown in the status label instead of escaping the async event
        // handler.
        connection.Click += async (_, _) => { try { await service.ConfigureTutorAsync(view); } catch (Exception ex) { status.Text = ex.Message; } };
        ShareScript.CheckedChanged += (_, _) => ScopeChanged();
        ShareWorkbook.CheckedChanged += (_, _) => ScopeChanged();
        Acknowledge.CheckedChanged += (_, _) =>
        {
            // Ignores changes made by SyncAcceptance or Open, and any change when sharing is
            // disabled by policy.
            if (refreshing || service.Tutor.DataSharingDisabled) return;
            // Checking approves exactly the ids shared right now and hides the panel; only the two
            // prompts asking for confirmation are cleared, so other status messages stay visible.
            if (Acknowledge.Checked) { service.Sharing.Approve(SharedDataIds); sharing.Visible = false; if (status.Text is "Review the selected content and confirm sharing for this session." or "The open workbooks changed. Review their data and confirm sharing again.") status.Text = ""; Composer.Focus(); }
            else service.RevokeAISharing();
            UpdateControls();
        };
        SharingOptions.LinkClicked += (_, _) => { sharing.Visible = !sharing.Visible; UpdateControls(); };
        Send.Click += async (_, _) => await SendAsync();
        stop.Click += (_, _) => Stop();
        Composer.KeyDown += (_, e) =>
        {
            if (!ComposerKey(e.KeyData)) return;
            e.SuppressKeyPress = true; e.Handled = true;
        };
        // Copies every R block of the last assistant reply; an empty result means that reply has
        // no code.
        copy.Click += (_, _) => { var code = LastCode(); if (code.Length > 0) Clipboard.SetText(code); else status.Text = "The last reply contains no R code block."; };
        // LastReply gives -1 when there is no assistant reply; OpenCode reports any
        // InvalidOperationException from building the script in the status label.
        open.Click += (_, _) => OpenCode(LastReply());
        viewport.ClientSizeChanged += (_, _) => ResizeWidth();
        view.FontChanged += (_, _) => ResizeWidth();
        ResizeWidth();

        // Wide chat messages must fit the real viewport.
        void ResizeWidth()
        {
            // Worked width: a 400-pixel viewport, a 17-pixel scroll bar, 16 pixels of padding and
            // 12 spare give 355; narrow viewports never go below 120.
            const int minimumTranscriptWidth = 120;
            var width = Math.Max(minimumTranscriptWidth, viewport.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - layout.Padding.Horizontal - 12);
            Label[] wrapping = [warning, status, SharingOptions];
            foreach (var label in wrapping) { label.MaximumSize = new Size(width, 0); }
            foreach (var checkbox in new[] { ShareScript, ShareWorkbook, Acknowledge })
            {
                // Auto-size would keep each checkbox on one line, so its height is measured with
                // the text wrapped beside a box that is at least 24 pixels wide.
                checkbox.AutoSize = false;
                var indicator = Math.Max(24, checkbox.Font.Height);
                var textWidth = Math.Max(1, width - indicator);
                var text = TextRenderer.MeasureText(checkbox.Text, checkbox.Font, new(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
                // For example, at width 355 with a 16-pixel font the indicator is 24, the text is
                // measured 331 wide, and the height is the taller of 24 and the text, plus 8.
                checkbox.Size = new(width, Math.Max(indicator, text.Height) + 8);
            }
            layout.RowStyles[4].Height = Composer.Font.Height * 3 + 12;
            Transcript.MinimumSize = new(0, Transcript.Font.Height * 4 + 12);
            // Keeps the layout at least as tall as the viewport; content taller than that scrolls
            // inside the viewport.
            layout.MinimumSize = new Size(0, viewport.ClientSize.Height);
        }
    }

    /// <summary>
    /// Switching documents saves the old draft, stops the request and moves the FormClosed
    /// subscription. The new conversation is looked up or created from the service's default share
    /// choices, and its checkboxes are written under refreshing and then copied back as the service
    /// defaults. Opening the same document again only updates the focused result, titles and state.
    /// </summary>
    internal void Open(AlriMexForm document, string? resultId = null)
    {
        if (script != document)
        {
            SaveDraft();
            Stop();
            if (script is not null)
                script.FormClosed -= ScriptClosed;
            script = document;
            script.FormClosed += ScriptClosed;
            if (!conversations.TryGetValue(document.Id(), out chat))
                conversations[document.Id()] = chat = new Conversation { ShareScript = service.ShareAIDocument, ShareWorkbook = service.ShareAIWorkbook };
            refreshing = true;
            Composer.Text = chat.Draft;
            ShareScript.Checked = chat.ShareScript;
            ShareWorkbook.Checked = chat.ShareWorkbook;
            refreshing = false;
            service.ShareAIDocument = ShareScript.Checked;
            service.ShareAIWorkbook = ShareWorkbook.Checked;
            sharing.Visible = true;
            partial = "";
        }
        focusedResultId = resultId;
        title.Text = ReportMode ? "Report AI" : "Script AI";
        session.SetTitle(title.Text);
        ShareScript.Text = ReportMode ? "Share this report and its displayed results" : "Share this script and its output";
        Composer.AccessibleName = ReportMode ? "Question for the report assistant" : "Question for the script assistant";
        RefreshWorkbooks();
        SyncAcceptance();
        Render();
        session.Show();
        UpdateConnection();
        // Both tasks are fire-and-forget; RefreshAccountAsync reports its own failures in the
        // status label.
        _ = Transcript.ReopenAsync();
        _ = RefreshAccountAsync();
    }

    async Task RefreshAccountAsync()
    {
        try { if (!service.Tutor.Disabled) await service.Tutor.RefreshAccountAsync(); }
        catch (Exception ex) { if (!disposed) status.Text = ex.Message; }
    }

    /// <summary>
    /// Does nothing before a document is opened. When the set of workbooks changes while workbook
    /// sharing is on, the session approval is revoked and the method returns before resyncing. If
    /// sharing is off, only the snapshot is updated.
    /// </summary>
    internal void RefreshWorkbooks()
    {
        if (disposed || chat is null) return;
        var current = service.Documents.OfType<frmSpreadsheetGear>().Where(g => !g.IsDisposed && !g.Disposing && g.MdiParent is not null).Select(g => g.Id()).ToHashSet();
        var changed = !openWorkbookIds.SetEquals(current);
        openWorkbookIds = current;
        if (changed && ShareWorkbook.Checked && !service.Tutor.DataSharingDisabled)
        {
            service.RevokeAISharing(); status.Text = "The open workbooks changed. Review their data and confirm sharing again.";
            return;
        }
        SyncAcceptance();
        UpdateControls();
    }

    /// <summary>
    /// Stops any request, because an approval it relied on may be gone, and reopens the sharing
    /// panel for review.
    /// </summary>
    internal void SessionSharingChanged()
    {
        Stop();
        SyncAcceptance();
        sharing.Visible = true;
        UpdateControls();
    }

    /// <summary>
    /// The acknowledgement box mirrors whether the session already accepts the ids shared now, and
    /// stays unchecked when data sharing is disabled by policy.
    /// </summary>
    void SyncAcceptance()
    {
        refreshing = true;
        Acknowledge.Checked = !service.Tutor.DataSharingDisabled && service.Sharing.Accepts(SharedDataIds);
        refreshing = false;
    }

    /// <summary>
    /// Saves the new choices both as service defaults and on the current conversation; the panel
    /// stays open only if the new scope is not yet accepted.
    /// </summary>
    void ScopeChanged()
    {
        if (refreshing || service.Tutor.DataSharingDisabled) return;
        service.ShareAIDocument = ShareScript.Checked;
        service.ShareAIWorkbook = ShareWorkbook.Checked;
        SyncAcceptance();
        sharing.Visible = !Acknowledge.Checked;
        if (chat is not null)
        {
            chat.ShareScript = ShareScript.Checked;
            chat.ShareWorkbook = ShareWorkbook.Checked;
        }
        UpdateControls();
    }

    internal void UpdateConnection()
    {
        if (!disposed) UpdateControls();
    }

    /// <summary>
    /// Send is blocked only by AIRestricted; any other level below Unrestricted disables sharing
    /// and still lets questions be sent. For example, with an Unrestricted level, workbook sharing
    /// checked, no acknowledgement and no request, Send is disabled and the link reads "Review
    /// sharing ▸". Send reads "Use my ChatGPT" when there is no account email, and SendAsync then
    /// runs sign-in.
    /// </summary>
    void UpdateControls()
    {
        var level = service.Tutor.SecurityLevel;
        var busy = pending is not null;
        var blocked = level == AISecurityLevel.AIRestricted;
        var sharingDisabled = level != AISecurityLevel.Unrestricted;
        var acceptanceNeeded = !sharingDisabled && (ShareScript.Checked || ShareWorkbook.Checked);
        Send.Enabled = !busy && !blocked && (!acceptanceNeeded || Acknowledge.Checked);
        Send.Text = !blocked && service.Tutor.Email is null ? "Use my ChatGPT" : "Send";
        stop.Enabled = busy;
        connection.Text = blocked ? "AI restricted by policy" : service.Tutor.Email is not null ? "ChatGPT connection…" : service.Tutor.LoginUrl != null ? "Finish ChatGPT sign-in…" : "Use my ChatGPT";
        connection.Enabled = !busy && !blocked;
        ShareScript.Enabled = ShareWorkbook.Enabled = Acknowledge.Enabled = !busy && !sharingDisabled;
        SharingOptions.Enabled = !busy && !sharingDisabled;
        if (sharingDisabled) sharing.Visible = false;
        SharingOptions.Text = blocked ? "Online AI is disabled by your organisation. Local analysis, R, lessons and help remain available."
            : sharingDisabled ? "Data sharing is disabled by your organisation. Send shares your question with OpenAI. Leave out confidential data."
            : sharing.Visible ? "Sharing for this session ▾"
            : acceptanceNeeded ? (Acknowledge.Checked ? "Confirmed: " + (ShareScript.Checked ? (ReportMode ? "report " : "script/output ") : "") + (ShareWorkbook.Checked ? "+ all open workbooks " : "") + "· Review sharing ▸" : "Review sharing ▸")
            : "Question only · Sharing options ▸";
    }

    void SaveDraft()
    {
        if (chat is not null) chat.Draft = Composer.Text;
    }

    /// <summary>
    /// The third argument is whether the conversation differs from the one last rendered; partial
    /// is passed so the streaming reply shows after the stored messages.
    /// </summary>
    void Render()
    {
        if (chat is null || disposed) return;
        Transcript.Update(chat.Messages, partial, !ReferenceEquals(renderedChat, chat));
        renderedChat = chat;
    }

    /// <summary>
    /// Returns true only for Enter without Shift, which the KeyDown handler then suppresses.
    /// Keys.Enter | Keys.Shift returns false, so the TextBox inserts the newline itself.
    /// </summary>
    internal bool ComposerKey(Keys key)
    {
        if ((key & Keys.KeyCode) != Keys.Enter || (key & Keys.Shift) != 0) return false;
        _ = SendAsync();
        return true;
    }

    internal async Task SendAsync()
    {
        // script?.IsDisposed != false is true when script is null as well as when it is disposed.
        if (pending is not null || chat is null || script?.IsDisposed != false) return;
        if (service.Tutor.Disabled) { status.Text = "Online AI is disabled by your organisation. Local analysis, R, lessons and help remain available."; UpdateControls(); return; }
        // Without an account email it refreshes the account first; if there is still none, sign-in
        // is started and this send ends, leaving the question in the composer.
        if (service.Tutor.Email is null)
        {
            try { await service.Tutor.RefreshAccountAsync(); } catch (Exception ex) { status.Text = ex.Message; }
            UpdateConnection();
            if (service.Tutor.Email is null) { try { await service.ConfigureTutorAsync(view); } catch (Exception ex) { status.Text = ex.Message; } return; }
        }
        var question = Composer.Text.Trim();
        if (question.Length == 0) { status.Text = "Enter a question."; return; }
        // Rechecks the open workbooks and acceptance right before sending, so a workbook opened
        // since the last check needs a fresh confirmation.
        RefreshWorkbooks();
        SyncAcceptance();
        var guidanceOnly = service.Tutor.DataSharingDisabled;
        // The "workbooks changed" prompt is kept instead of being overwritten by the generic one.
        if (!guidanceOnly && (ShareScript.Checked || ShareWorkbook.Checked) && !Acknowledge.Checked)
        {
            if (status.Text != "The open workbooks changed. Review their data and confirm sharing again.") status.Text = "Review the selected content and confirm sharing for this session.";
            return;
        }
        // The script is added only if shared, plus every shared workbook; the list stays empty
        // when policy allows guidance only.
        var approved = new List<AlriMexForm>();
        if (!guidanceOnly)
        {
            if (ShareScript.Checked) approved.Add(script);
            approved.AddRange(SharedWorkbooks);
        }
        // The token source is disposed when the method ends, after finally has cleared pending if
        // it still points at this request.
        using var request = new CancellationTokenSource();
        pending = request;
        // The conversation and mode are captured so that switching documents mid-send still files
        // the reply under the conversation that asked.
        var current = chat;
        var reportMode = ReportMode;
        QuestionContext? context = null;
        sharing.Visible = false;
        UpdateControls();
        try
        {
            context = new QuestionContext(approved, true, request.Token, service.Sharing, service.Tutor, guidanceOnly);
            await context.CaptureReportsAsync(focusedResultId);
            // The 28000-character budget is passed to the builder and checked again on the
            // serialized JSON, so an oversized context fails before anything is sent.
            var contextText = guidanceOnly ? "" : context.InitialContext(28000).ToJsonString();
            if (contextText.Length > 28000) throw new InvalidOperationException("The shared context is too large. Close some workbooks or turn off workbook sharing for this question.");
            // The question is stored before the call so the message list sent includes it.
            current.Messages.Add(new JsonObject { ["role"] = "user", ["text"] = question, ["rSource"] = context.RSource });
            Composer.Clear(); current.Draft = ""; partial = ""; Render();
            status.Text = guidanceOnly ? "Sending your question…" : approved.Count == 0 ? "Sending the question and conversation only…" : "Sending the confirmed context…";
            // Streamed text is shown only while this request is still pending and its conversation
            // is still on screen.
            var reply = await service.Tutor.ConverseAsync(contextText, current.Messages, context.Tools, true, text => { if (!disposed && ReferenceEquals(pending, request) && ReferenceEquals(chat, current)) { partial = text; Render(); } }, context.CallAsync, request.Token, reportMode, guidanceOnly);
            context.Check();
            // The reply is stored on the conversation that asked even if another one is showing;
            // only the current one is re-rendered.
            current.Messages.Add(new JsonObject { ["role"] = "assistant", ["text"] = reply.Text, ["rData"] = context.RData });
            partial = "";
            if (ReferenceEquals(chat, current)) { Render(); status.Text = guidanceOnly ? "Reply received. Review suggested code before running." : "Reply received. Review suggested code before running. Earlier shared content remains in this conversation."; }
        }
        catch (Exception ex)
        {
            // A late failure from a replaced or switched request changes nothing on screen.
            // Streamed text is saved as an assistant message marked as stopped, and the question
            // is put back only if the composer is empty.
            if (ReferenceEquals(chat, current) && ReferenceEquals(pending, request))
            {
                if (partial.Length > 0) current.Messages.Add(new JsonObject { ["role"] = "assistant", ["text"] = partial + "\n[Reply stopped before completion.]", ["rData"] = context?.RData });
                partial = "";
                if (Composer.Text.Length == 0) Composer.Text = question;
                Render();
                status.Text = ex is OperationCanceledException ? "Reply stopped. Your question is kept here." : ex.Message;
            }
        }
        finally
        {
            // Only the request that still owns pending clears it and refreshes the controls.
            if (ReferenceEquals(pending, request))
            {
                pending = null;
                if (!disposed) { SyncAcceptance(); UpdateControls(); }
            }
        }
    }

    /// <summary>
    /// Cancels only; pending is cleared by SendAsync's finally block when the cancelled call
    /// unwinds.
    /// </summary>
    internal void Stop() => pending?.Cancel();

    int LastReply()
    {
        // Scans from the end and gives the index of the newest assistant message, or -1 when there
        // is none or no chat.
        for (var i = chat?.Messages.Count ?? 0; --i >= 0;) if (LearningJson.GetString(chat!.Messages[i], "role") == "assistant") return i;
        return -1;
    }

    /// <summary>
    /// blockIndex -1 is the value used when the caller names no block, as the Open R code button
    /// does.
    /// </summary>
    void OpenCode(int messageIndex, int blockIndex = -1)
    {
        try
        {
            if (chat is null) return;
            var rScript = ConversationRScript.Build(chat.Messages, messageIndex, blockIndex);
            service.OpenScript(rScript, "AI suggestion — review before running");
        }
        catch (InvalidOperationException ex) { status.Text = ex.Message; }
    }

    string LastCode()
    {
        var message = chat?.Messages.LastOrDefault(m => LearningJson.GetString(m, "role") == "assistant");
        var reply = LearningJson.GetString(message, "text");
        // Joins the reply's R blocks with blank lines and limits the result to 100,000 characters.
        return LearningJson.Limit(string.Join("\n\n", ConversationRScript.Blocks(reply, true)), 100_000);
    }

    /// <summary>
    /// Saves the draft and stops any request before hiding, then gives focus back to the document.
    /// </summary>
    internal void Hide() { SaveDraft(); Stop(); session.Hide(); script?.Activate(); }

    /// <summary>
    /// Replaces this document's stored conversation, dropping its messages, and keeps the current
    /// share choices; with no document it only stops the request.
    /// </summary>
    internal void NewConversation()
    {
        Stop();
        if (script is null) return;
        conversations[script.Id()] = chat = new Conversation { ShareScript = ShareScript.Checked, ShareWorkbook = ShareWorkbook.Checked };
        Composer.Clear(); partial = "";
        SyncAcceptance();
        sharing.Visible = !Acknowledge.Checked;
        Render();
        UpdateControls();
    }

    /// <summary>
    /// Ignores events from forms that are no longer current. Closing the current document drops its
    /// conversation and hides the pane, and chat becomes null, so SendAsync and Render do nothing
    /// until the next Open.
    /// </summary>
    void ScriptClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender != script) return;
        Stop(); conversations.Remove(script.Id()); script.FormClosed -= ScriptClosed; script = null; chat = null; session.Hide();
    }

    /// <summary>
    /// Marks the pane disposed first so handlers and late callbacks check it and leave the controls
    /// alone while the session and view are released; a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; Stop();
        if (script is not null) script.FormClosed -= ScriptClosed;
        session.Dispose();
        view.Dispose();
    }

    /// <summary>
    /// Per-document state: the share choices restored by Open, the JSON message list sent and
    /// rendered, and the unsent question text.
    /// </summary>
    private sealed class Conversation
    {
        internal bool ShareScript, ShareWorkbook;
        internal JsonArray Messages = [];
        internal string Draft = "";
    }
}
