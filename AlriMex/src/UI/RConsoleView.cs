/*
 * Hosts an R console in a WebView2 page and relays traffic between that page and an IRSession.
 * Page messages arrive in ReceiveAsync on two channels, while session events can arrive on any
 * thread through OnSessionEvent, are moved to the UI thread and applied in ApplySessionEvent,
 * which updates the history, plot, transcript and output-file records before forwarding each event
 * to the page. Ready completes only after the page posts "ready", and SendSession then replays a
 * session envelope carrying the script, command history, capabilities and buffered events. The
 * sessionId and generation pair tags each exchange, so page replies and chart saves or copies
 * begun under an older session are dropped or refused.
 */
#pragma warning disable IDE0005

using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using AlriMex.Configuration;
using AlriMex.R;
using AlriMex.R.Interactive;
using AlriMex.Templates;
using AlriMex.UI.WebReports;

namespace AlriMex.UI;

internal sealed class RConsoleView : UserControl
{
    /// <summary>
    /// Open chart windows keyed by "plotId:revision", so asking again for the same revision brings
    /// the existing window forward instead of opening a second one.
    /// </summary>
    private readonly Dictionary<string, RChartWindow> chartWindows = new Dictionary<string, RChartWindow>(StringComparer.Ordinal);
    /// <summary>
    /// Built once on first use and reused for every chart; contextPlotId and contextPlotRevision
    /// record which chart it was last shown for, and the item handlers read them at click time.
    /// </summary>
    private ContextMenuStrip? chartContextMenu;
    private string? contextPlotId;
    private long contextPlotRevision;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal WebView2 Browser { get; private set; } = new WebView2 { Dock = DockStyle.Fill };
    /// <summary>
    /// Completes when the page posts "ready", faults when the page or WebView2 setup fails, and is
    /// replaced on recovery. Asynchronous continuations keep awaiting code from running inline
    /// inside the message handler that calls TrySetResult.
    /// </summary>
    private TaskCompletionSource ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Serialises session creation in StartAsync with session disposal in RestartAsync, so two
    /// callers cannot both create a session.
    /// </summary>
    private readonly SemaphoreSlim startingR = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Virtual host for the page; navigation and incoming web messages are accepted only when their
    /// URI starts with this value plus "/".
    /// </summary>
    private const string Origin = "https://rconsole.alrimex.invalid";
    /// <summary>
    /// Events replayed to the page on reload, capped at 500 entries and 24 MiB of raw JSON;
    /// historySize tracks that byte total.
    /// </summary>
    private readonly List<JsonElement> history = [];
    /// <summary>
    /// Commands the page offers for recall, with consecutive duplicates skipped and the total
    /// capped by RememberCommand.
    /// </summary>
    private readonly List<string> commandHistory = [];
    /// <summary>
    /// plots holds every revision under "plotId:revision", while latestPlots holds only the newest
    /// revision per plotId and is used when a caller passes no revision.
    /// </summary>
    private readonly Dictionary<string, JsonElement> plots = [];
    private readonly Dictionary<string, JsonElement> latestPlots = [];
    /// <summary>
    /// Full paths announced by notice events; OpenOutputFile opens only paths in this set, matched
    /// case-insensitively.
    /// </summary>
    private readonly HashSet<string> outputFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly StringBuilder transcript = new();
    /// <summary>
    /// Shown when the page or browser process fails; clicking it runs RecoverDisplayAsync while the
    /// R session keeps running.
    /// </summary>
    private readonly LinkLabel displayFailure = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new Padding(8),
        Visible = false,
        Text = "The R display stopped. Reload display (your R workspace is retained)."
    };
    /// <summary>
    /// Starts as a random id with generation 0, then each applied session event overwrites both
    /// with the session's own values.
    /// </summary>
    private string sessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The last "session" event, used by SendSession as the base of the envelope it posts to the
    /// page.
    /// </summary>
    private JsonElement sessionEnvelope;
    private long generation;
    /// <summary>
    /// Sequence numbers for state and notice events built locally while no session exists.
    /// </summary>
    private long offlineSeq;
    private long historySize, commandHistorySize;
    private bool browserFailed, recovering, startingPage, pageReady, closing;

    /// <summary>
    /// Returns true when the given full path equals any known plot's path or previewPath, or the
    /// asset of an open chart window, compared case-insensitively. Save paths are checked against
    /// it so an export cannot overwrite a chart file R produced.
    /// </summary>
    private bool IsChartAssetPath(string path)
    {
        foreach (var plot in plots.Values)
            foreach (string name in new[] { "path", "previewPath" })
                if (plot.TryGetProperty(name, out var value) &&
                    string.Equals(path, Path.GetFullPath(value.GetString()!), StringComparison.OrdinalIgnoreCase))
                    return true;
        return chartWindows.Values.Any(window => string.Equals(path, window.AssetPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sanitises the SVG, extracts the vector picture, converts glyphs to shapes, and falls back to
    /// the unconverted SVG when the converted text exceeds 20,000,000 UTF-8 bytes; the result is
    /// wrapped with the picture's explicit width and height.
    /// </summary>
    internal static string SaveableChartSvg(string svg)
    {
        var picture = RResultsParser.VectorPicture(ScriptOutputView.Sanitised(svg));
        string flattened = ScriptOutputView.FlattenedGlyphs(picture.Svg);
        if (Encoding.UTF8.GetByteCount(flattened) > 20000000) flattened = picture.Svg;
        return ScriptOutputView.PlainSized(flattened, picture.Width, picture.Height);
    }

    /// <summary>
    /// Copies and clears the dictionary before disposing, so FormClosed handlers raised during
    /// disposal find no entry and the dictionary is never changed while being enumerated.
    /// </summary>
    private void CloseChartWindows()
    {
        var windows = chartWindows.Values.ToArray();
        chartWindows.Clear();
        foreach (var window in windows) window.Dispose();
    }

    /// <summary>
    /// Reuses a live window for the same chart revision, restoring it first if minimised, and
    /// otherwise creates a window whose save dialog refuses chart asset paths.
    /// </summary>
    private void ShowChartWindow(string id, long revision, string path, string mime, string title)
    {
        string key = id + ":" + revision;
        if (chartWindows.TryGetValue(key, out var existing) && !existing.IsDisposed)
        {
            if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal;
            existing.Show();
            existing.Activate();
            return;
        }
        // Messages from the chart window become notices, except while this view is closing.
        var window = new RChartWindow(path, mime, title, message =>
        {
            if (!closing) ReportNotice(message);
        })
        { IsProtectedSavePath = IsChartAssetPath };
        chartWindows[key] = window;
        // Removes the entry only if it still points at this window, since a newer window for the
        // same key may already have replaced a disposed one.
        window.FormClosed += (_, _) => { if (chartWindows.TryGetValue(key, out var current) && current == window) chartWindows.Remove(key); };
        var host = FindForm();
        // Owned by the MDI parent when this view sits in an MDI child, otherwise by the containing
        // form, or unowned when there is none.
        window.Show(host?.MdiParent ?? host);
    }

    internal void ShowChartContextMenu(string id, long revision, Point location)
    {
        // PlotMetadata below throws for an unknown chart before any menu state changes.
        if (closing || IsDisposed) return;
        var plot = PlotMetadata(id, revision);
        contextPlotId = id;
        contextPlotRevision = revision;
        if (chartContextMenu == null)
        {
            chartContextMenu = new ContextMenuStrip();
            ToolStripMenuItem Item(string label, Func<string, long?, Task> action)
            {
                var item = new ToolStripMenuItem(label);
                // The handler reads the context fields at click time, so the same three items
                // serve every chart; failures become notices rather than escaping an async event
                // handler.
                item.Click += async (_, _) =>
                {
                    var selectedId = contextPlotId;
                    var selectedRevision = contextPlotRevision;
                    if (selectedId == null || closing) return;
                    try { await action(selectedId, selectedRevision); }
                    catch (Exception error) { if (!closing) ReportNotice(error.Message); }
                };
                return item;
            }
            chartContextMenu.Items.Add(Item("&Copy", CopyPlotAsync));
            chartContextMenu.Items.Add(Item("Save chart as &SVG…", (selectedId, selectedRevision) => SavePlotWithDialogAsync(selectedId, selectedRevision, "svg")));
            chartContextMenu.Items.Add(Item("Save chart as &PNG…", (selectedId, selectedRevision) => SavePlotWithDialogAsync(selectedId, selectedRevision, "png")));
        }
        // Index 1 is the SVG item, enabled only for SVG charts; the PNG item stays enabled because
        // SavePlotAsync can produce PNG from either format.
        chartContextMenu.Items[1].Enabled = plot.GetProperty("mime").GetString() == "image/svg+xml";
        chartContextMenu.Show(this, location);
    }

    /// <summary>
    /// Builds a default name from the chart label. For example, label "scatter?.svg" gives
    /// "scatter?", the invalid '?' becomes '_', and the dialog proposes "scatter_.png"; a blank
    /// result falls back to "chart".
    /// </summary>
    private async Task SavePlotWithDialogAsync(string id, long? revision, string format)
    {
        var plot = PlotMetadata(id, revision);
        string baseName = Path.GetFileNameWithoutExtension(
            plot.TryGetProperty("label", out var l) ? l.GetString() ?? "chart" : "chart");
        baseName = string.Concat(baseName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "chart";
        using var dialog = new SaveFileDialog { Title = format == "png" ? "Save chart as PNG" : "Save chart as SVG", Filter = format == "png" ? "PNG picture|*.png|All files|*.*" : "SVG picture|*.svg|All files|*.*", DefaultExt = format, FileName = baseName + "." + format, AddExtension = true };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await SavePlotAsync(id, revision, format, dialog.FileName);
    }

    /// <summary>
    /// Resolves the chart, validates the format and the source location, produces the bytes, then
    /// checks that the session is unchanged before writing. The session id and generation are
    /// captured first because the rasterising path awaits the page.
    /// </summary>
    internal async Task SavePlotAsync(string id, long? revision, string format, string path)
    {
        if (format != "svg" && format != "png") throw new ArgumentException("Choose SVG or PNG.", nameof(format));
        string originalSession = sessionId;
        long originalGeneration = generation;
        var plot = PlotMetadata(id, revision);
        string? mime = plot.GetProperty("mime").GetString();
        // && binds tighter than ||, so this rejects any mime other than SVG or PNG, and also
        // rejects an SVG request for a PNG chart; PNG can be saved from either format.
        if (mime != "image/svg+xml" && mime != "image/png" || (format == "svg" && mime != "image/svg+xml"))
            throw new InvalidOperationException("This chart is not a vector SVG. Save it as PNG instead.");
        path = Path.GetFullPath(path);
        // Refuses a destination that is itself one of the chart's files, so exporting cannot
        // overwrite the revision R saved.
        if (IsChartAssetPath(path))
            throw new InvalidOperationException("Choose a different filename to preserve the R chart's saved revision.");
        string source = Path.GetFullPath(plot.TryGetProperty("previewPath", out var t) ? t.GetString()! : plot.GetProperty("path").GetString()!);
        // A relative path that is rooted (another drive) or begins with ".." lies outside
        // WorkingDirectory. For example, with WorkingDirectory C:\R\out, source C:\R\other\p.svg
        // gives "..\other\p.svg" and is refused.
        string rel = Path.GetRelativePath(Path.GetFullPath(WorkingDirectory), source);
        if (Path.IsPathRooted(rel) || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(source))
            throw new InvalidOperationException("That chart is no longer available in this R session's output folder.");
        byte[] bytes;
        if (format == "svg")
        {
            string svg = await File.ReadAllTextAsync(source);
            bytes = Encoding.UTF8.GetBytes(SaveableChartSvg(svg));
        }
        else if (mime == "image/png")
        {
            bytes = await File.ReadAllBytesAsync(source);
        }
        else
        {
            // Rasterises SVG to PNG in the page through the DevTools Runtime.evaluate method, with
            // awaitPromise and returnByValue, so the async function's data URL comes back as a
            // plain value. Scale is min(2, 4096 / longest side): 800×600 gives 1600×1200, while
            // 5000×1000 gives 4096×819; a white fill sits under the drawing. The call times out
            // after 15 seconds.
            await Ready;
            byte[] raw = await File.ReadAllBytesAsync(source);
            string data = "data:image/svg+xml;base64," + Convert.ToBase64String(raw);
            string script = """
(async () => {
  const image = new Image(); image.src = __DATA__; await image.decode();
  const scale = Math.min(2, 4096 / Math.max(image.naturalWidth, image.naturalHeight));
  const canvas = document.createElement('canvas');
  canvas.width = Math.max(1, Math.round(image.naturalWidth * scale));
  canvas.height = Math.max(1, Math.round(image.naturalHeight * scale));
  const context = canvas.getContext('2d', {willReadFrequently:true});
  context.fillStyle = 'white'; context.fillRect(0, 0, canvas.width, canvas.height);
  context.drawImage(image, 0, 0, canvas.width, canvas.height);
  return canvas.toDataURL('image/png');
})()
""".Replace("__DATA__", JsonSerializer.Serialize(data));
            using var response = JsonDocument.Parse(await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Runtime.evaluate", JsonSerializer.Serialize(new { expression = script, returnByValue = true, awaitPromise = true }))
                .WaitAsync(TimeSpan.FromSeconds(15)));
            if (response.RootElement.TryGetProperty("exceptionDetails", out _))
                throw new InvalidOperationException("The chart could not be drawn as PNG.");
            string? result = response.RootElement.GetProperty("result").GetProperty("value").GetString();
            if (result?.StartsWith("data:image/png;base64,", StringComparison.Ordinal) != true)
                throw new InvalidOperationException("The chart gave no PNG picture.");
            // 22 is the length of the "data:image/png;base64," prefix, leaving only the base64
            // payload to decode.
            bytes = Convert.FromBase64String(result[22..]);
        }
        // A session reset while reading or rasterising makes the chart data stale, so the write is
        // refused.
        if (closing || IsDisposed || originalSession != sessionId || originalGeneration != generation)
            throw new InvalidOperationException("The R session changed before the chart could be saved.");
        // Throws if the chart was removed in the meantime, for example when a new session cleared
        // the plot records.
        PlotMetadata(id, revision);
        await File.WriteAllBytesAsync(path, bytes);
        if (!closing) ReportNotice("Chart saved as " + path);
    }

    /// <summary>
    /// Resolves the chart with an inline preview data URI, asks the page for the displayed image,
    /// and publishes PNG or SVG clipboard formats. PDF charts are only announced as a notice. The
    /// session id and generation are checked after each await.
    /// </summary>
    internal async Task CopyPlotAsync(string id, long? revision)
    {
        var item = FindPlot(id, revision);
        if (item.TryGetProperty("mime", out var mime) && mime.GetString() == "application/pdf")
        {
            ReportNotice("Use Open chart to open or save this vector PDF.");
            return;
        }
        string originalSession = sessionId;
        long originalGeneration = generation;
        if (!item.TryGetProperty("path", out var chartPath))
            throw new InvalidOperationException("This chart has no saved vector file.");
        string path = Path.GetFullPath(chartPath.GetString()!);
        string relative = Path.GetRelativePath(WorkingDirectory, path);
        if (Path.IsPathRooted(relative) || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("This chart is outside this R session's output folder.");
        // The preview data URI from FindPlot is preferred; otherwise the event's uri property
        // supplies the data.
        string? source = item.TryGetProperty("preview", out var preview) ? preview.GetString() : item.GetProperty("uri").GetString();
        bool raster = source?.StartsWith("data:image/png;base64,", StringComparison.Ordinal) == true;
        // Precedence gives (not PNG and not SVG data URI) or over-length. 27,000,000 characters
        // covers base64 of about 20 MB, since 20,000,000 bytes encode to 26,666,668 characters
        // plus the prefix.
        if (!raster && source?.StartsWith("data:image/svg+xml;base64,", StringComparison.OrdinalIgnoreCase) != true || source!.Length > 27_000_000)
            throw new InvalidDataException("Choose an embedded SVG or PNG chart smaller than 20 MB.");

        await Ready;
        if (IsDisposed || Browser.IsDisposed || originalSession != sessionId || originalGeneration != generation)
            throw new InvalidOperationException("The R session changed before the chart could be copied.");
        // Finds the displayed image inside figure.plot whose src matches exactly, and returns null
        // if it has not loaded. PNG sources are returned as they are; SVG gets an optional canvas
        // raster using the same scaling as SavePlotAsync, left null if drawing fails.
        string script = """
(() => {
  const image = [...document.images].find(i => i.closest('figure.plot') && i.getAttribute('src') === __SRC__);
  if (!image?.complete || !image.naturalWidth || !image.naturalHeight) return null;
  if (image.getAttribute('src').startsWith('data:image/png;base64,'))
    return {png: image.getAttribute('src'), alt: image.alt, width: image.naturalWidth, height: image.naturalHeight};
  let png = null;
  try {
    const canvas = document.createElement('canvas');
    const scale = Math.min(2, 4096 / Math.max(image.naturalWidth, image.naturalHeight));
    canvas.width = Math.max(1, Math.round(image.naturalWidth * scale));
    canvas.height = Math.max(1, Math.round(image.naturalHeight * scale));
    const context = canvas.getContext('2d'); context.fillStyle = 'white';
    context.fillRect(0, 0, canvas.width, canvas.height); context.drawImage(image, 0, 0, canvas.width, canvas.height);
    png = canvas.toDataURL('image/png');
  } catch {} // SVG remains useful if the optional raster cannot be prepared.
  return {png, alt: image.alt, width: image.naturalWidth, height: image.naturalHeight};
})()
""".Replace("__SRC__", JsonSerializer.Serialize(source));
        string result = await Browser.CoreWebView2.ExecuteScriptAsync(script);
        if (IsDisposed || Browser.IsDisposed || originalSession != sessionId || originalGeneration != generation)
            throw new InvalidOperationException("The R session changed before the chart could be copied.");
        using var document = JsonDocument.Parse(result);
        // A null script result parses to a non-object value, meaning the image is not on the page
        // or not yet loaded.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("The chart is no longer available to copy.");
        // Throws if the chart disappeared during the page call.
        FindPlot(id, revision);
        // Strips whichever prefix applies and decodes the payload; the decoded size is capped
        // again at 20,000,000 bytes.
        byte[] bytes = Convert.FromBase64String(source[(raster
            ? "data:image/png;base64,".Length : "data:image/svg+xml;base64,".Length)..]);
        if (bytes.Length > 20_000_000) throw new InvalidDataException("The chart is too large to copy.");
        string alt = document.RootElement.GetProperty("alt").GetString() ?? "R chart";
        // A PNG chart goes out as an HTML img fragment in the custom report format and as
        // clipboard HTML, with the alt text as plain text and the data URI as the bitmap source.
        if (raster)
        {
            var data = new DataObject();
            string htmlFragment = ClipboardImageHtml(source, document.RootElement.GetProperty("width").GetInt32(),
                document.RootElement.GetProperty("height").GetInt32(), alt);
            data.SetData("AlriMex.ReportFragment.HTML.v1", false, htmlFragment);
            data.SetData(DataFormats.Html, ReportClipboard.EncodeHtml(htmlFragment));
            data.SetData(DataFormats.UnicodeText, alt);
            ReportClipboard.Publish(data, null, source);
            ReportNotice("Chart copied as PNG, with a bitmap alternative.");
            return;
        }
        // May be null when the page could not rasterise the SVG; PublishVectorChart then omits the
        // HTML and bitmap alternatives.
        string? png = document.RootElement.GetProperty("png").GetString();
        PublishVectorChart(Encoding.UTF8.GetString(bytes), png, alt);
        ReportNotice("Chart copied as SVG, with PNG and bitmap alternatives.");
    }

    /// <summary>
    /// Places the converted SVG in the custom report format, an HTML img only when a valid PNG data
    /// URI of at most 27,000,000 characters is given, the alt text as plain text, and the sized SVG
    /// document plus PNG through ReportClipboard.Publish.
    /// </summary>
    internal static void PublishVectorChart(string svg, string? png, string alt)
    {
        var picture = RResultsParser.VectorPicture(ScriptOutputView.Sanitised(svg));
        if (png?.StartsWith("data:image/png;base64,", StringComparison.Ordinal) != true || png.Length > 27_000_000) png = null;
        string flattened = ScriptOutputView.FlattenedGlyphs(picture.Svg);
        if (Encoding.UTF8.GetByteCount(flattened) > 20000000) flattened = picture.Svg;
        string document = ScriptOutputView.PlainSized(flattened, picture.Width, picture.Height);
        var data = new DataObject();
        data.SetData("AlriMex.ReportFragment.HTML.v1", false, flattened);
        if (png != null) data.SetData(DataFormats.Html, ReportClipboard.EncodeHtml(ClipboardImageHtml(png, picture.Width, picture.Height, alt)));
        data.SetData(DataFormats.UnicodeText, alt);
        ReportClipboard.Publish(data, document, png);
    }

    /// <summary>
    /// Caps the displayed width at 640 px and scales the height to match, with Max(1, …) guarding a
    /// zero width; the width and height attributes are 0.75 of the CSS size. For example, 1600×1200
    /// becomes 640×480 px with attributes 480 and 360.
    /// </summary>
    internal static string ClipboardImageHtml(string png, int naturalWidth, int naturalHeight, string alt)
    {
        int width = Math.Min(640, naturalWidth), height = (int)Math.Round((double)naturalHeight * width / Math.Max(1, naturalWidth));
        return $"<img width=\"{(int)Math.Round(width * .75)}\" height=\"{(int)Math.Round(height * .75)}\" alt=\"{System.Net.WebUtility.HtmlEncode(alt)}\" style=\"width:{width}px;height:{height}px\" src=\"{png}\">";
    }

    /// <summary>
    /// Null until StartAsync creates either a console session or a script-runner session.
    /// </summary>
    internal IRSession? Session { get; private set; }
    internal Task Ready => ready.Task;
    internal IReadOnlyList<JsonElement> History => history;

    /// <summary>
    /// Starts as "ready", becomes "starting" on a session event, and then follows state events,
    /// with "stopped" after an exit event.
    /// </summary>
    internal string NativeState { get; private set; } = "ready";
    internal string Transcript => transcript.ToString();
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal string WorkingDirectory { get; set; } = SDConfiguration.MyAlriMexRFolder;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal string Script
    {
        get => script;
        set
        {
            if (script == value) return;
            script = value ?? "";
            if (pageReady) _ = ExecuteAsync("window.AlriMexRHost.setScript(" + JsonSerializer.Serialize(script) + ")");
        }
    }
    /// <summary>
    /// These editor flags mirror the page's latest editorState message.
    /// </summary>
    internal bool HasSelection { get; private set; }
    internal bool Editable { get; private set; } = true;
    internal bool CanUndo { get; private set; }
    internal bool CanRedo { get; private set; }
    internal string SelectedText { get; private set; } = "";
    internal event Action? ScriptChanged;
    internal event Action? SaveRequested;
    internal event Action? HelpRequested;
    internal event Action? AIRequested;
    internal event Action? OpenInRRequested;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Action<string>? PlotOpener { get; set; }
    internal event Action? MoreRequested;
    internal event Action<string>? CommandRequested;
    internal event Action<string>? Notice;
    private string script = "";

    /// <summary>
    /// Adds the browser first and the failure link after it so both docked controls lay out
    /// together. Builds an initial session envelope at generation 0 so a page that loads before R
    /// starts still receives a session.
    /// </summary>
    internal RConsoleView()
    {
        Controls.Add(Browser);
        Controls.Add(displayFailure);
        displayFailure.LinkClicked += async (_, _) =>
        {
            try { await RecoverDisplayAsync(); }
            catch (Exception error) { Notice?.Invoke(error.Message); }
        };
        sessionEnvelope = JsonSerializer.SerializeToElement(new
        {
            v = 1,
            type = "session",
            sessionId,
            generation = 0,
            seq = 0
        });
    }

    /// <summary>
    /// The handle can be recreated; startingPage makes page setup run once from here, while
    /// recovery calls InitializePageAsync directly.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (startingPage) return;
        startingPage = true;
        _ = InitializePageAsync();
    }

    /// <summary>
    /// Creates a WebView2 environment with its own user data folder, turns off host objects,
    /// autofill and password saving, maps the virtual host to the bundled RConsole folder, and
    /// wires navigation, message, context menu and process-failure handlers. The closing checks
    /// after each await stop setup on a control being disposed.
    /// </summary>
    private async Task InitializePageAsync()
    {
        try
        {
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlriMex", "RConsole", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            if (closing) return;
            await Browser.EnsureCoreWebView2Async(environment);
            if (closing) return;
            var core = Browser.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.SetVirtualHostNameToFolderMapping(new Uri(Origin).Host,
                Path.Combine(AppContext.BaseDirectory, "RConsole"), CoreWebView2HostResourceAccessKind.DenyCors);
            // Cancels every navigation outside the virtual host, including links inside rendered
            // output.
            core.NavigationStarting += (_, e) => e.Cancel = !e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal);
            core.NavigationCompleted += (_, e) =>
            {
                // A failed load faults Ready only before the page has reported ready; cancelled
                // navigations, such as those blocked above, are ignored.
                if (e.IsSuccess || closing || pageReady || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                    return;
                FailPage("The R console page could not load: " + e.WebErrorStatus);
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += async (_, e) => await ReceiveAsync(e);
            core.ContextMenuRequested += ContextMenuRequested;
            // Only a browser process exit marks the browser as failed, which makes
            // RecoverDisplayAsync recreate the whole control instead of reloading the page.
            core.ProcessFailed += (_, e) =>
            {
                pageReady = false;
                browserFailed |= e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
                displayFailure.Visible = true; displayFailure.BringToFront();
                Notice?.Invoke("The R display stopped. Reload display to return to the same R workspace.");
            };
            // Both scripts are registered before Navigate so they run on the first document; the
            // first passes host messages to window.AlriMexRConsole.receive.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.chrome.webview.addEventListener('message', e => window.AlriMexRConsole?.receive(e.data));");
            string hostScript = File.ReadAllText(Path.Combine(AppContext.BaseDirectory,
                "RConsole", "windows-host.js"));
            await core.AddScriptToExecuteOnDocumentCreatedAsync(hostScript);
            core.Navigate(Origin + "/index.html");
        }
        catch (Exception exception)
        {
            // Faults Ready so waiting callers see the error, and shows the message in place of the
            // console.
            ready.TrySetException(exception);
            var label = new Label
            {
                Dock = DockStyle.Fill,
                Text = "The R display could not open: " + exception.Message,
                Padding = new Padding(12),
                ForeColor = System.Drawing.Color.DarkRed
            };
            Controls.Add(label);
            label.BringToFront();
        }
    }

    /// <summary>
    /// Reading ready.Task.Exception marks the fault as observed, so it is not reported as
    /// unobserved when nobody awaits Ready. TrySetException has no effect if Ready already
    /// completed.
    /// </summary>
    private void FailPage(string message)
    {
        ready.TrySetException(new IOException(message));
        _ = ready.Task.Exception;
        displayFailure.Text = message + " Reload display (your R workspace is retained).";
        displayFailure.Visible = true; displayFailure.BringToFront();
        Notice?.Invoke(message);
    }

    /// <summary>
    /// Parses a "major.minor" minimum and returns the highest x64 R at or above it. With minimum
    /// "4.2", 4.1 is skipped (same major, lower minor), 3.6 is skipped (lower major), and 4.3 or
    /// 5.0 qualify, the later being kept by CompareTo. A minimum with fewer than two parts throws.
    /// </summary>
    internal static RVersion? ConsoleRVersion(string minimum)
    {
        var parts = minimum.Split('.');
        int major = int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        int minor = int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
        RVersion? selected = null;
        foreach (var candidate in RController.CheckR())
        {
            if (!candidate.IsX64 || (candidate.MajorVersion <= major && (candidate.MajorVersion != major || candidate.MinorVersion < minor)) || candidate.CompareTo(selected) <= 0)
                continue;
            selected = candidate;
        }

        return selected;
    }

    /// <summary>
    /// Waits up to 4 seconds for the session to stop and ignores timeout, I/O and invalid-state
    /// errors.
    /// </summary>
    internal async Task ShutdownAsync()
    {
        if (Session == null) return;
        try { await Session.StopAsync().WaitAsync(TimeSpan.FromSeconds(4)); }
        catch (Exception error) when (error is TimeoutException or IOException or InvalidOperationException) { }
    }

    /// <summary>
    /// Waits for the page, then under startingR creates the session once. The minimum comes from
    /// the environment variable, then the series compiled into the native component, then "4.2".
    /// Without a suitable 64-bit console R, a script-runner session with an explanatory message is
    /// used; if the console fails to start, it falls back to a script runner on that same R.
    /// </summary>
    internal async Task StartAsync()
    {
        await Ready;
        await startingR.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(closing, this);
            if (Session == null)
            {
                string native = Path.Combine(AppContext.BaseDirectory, "AlriMex.RConsole.Native.exe");
                if (!File.Exists(native))
                    throw new FileNotFoundException("The R console component is missing. Repair or reinstall AlriMex; your script has been retained.", native);
                string minimum = Environment.GetEnvironmentVariable("ALRIMEX_R_CONSOLE_MINIMUM") ?? RConsoleSession.CompiledRSeries(native) ?? "4.2";
                var consoleR = ConsoleRVersion(minimum);
                var scriptR = RController.PreferredRVersion();
                // Keeps asking until some R is found; the loop ends with
                // OperationCanceledException when the user indicates R was not installed.
                while (scriptR == null)
                {
                    if (!RController.UserMightHaveInstalledR())
                        throw new OperationCanceledException("R was not installed. The script has been retained.");
                    consoleR = ConsoleRVersion(minimum);
                    scriptR = RController.PreferredRVersion();
                }
                RController.HousekeepOnce(WorkingDirectory);
                const string upgradeHint = "More > Set up R installs R 4.6.2 beside the R you have.";
                IRSession running = consoleR == null
                    ? new RScriptSession(Path.Combine(scriptR.BinPath, RVersion.RscriptName),
                        scriptR.VersionString + (scriptR.IsX64 ? "" : " (32-bit)"), WorkingDirectory,
                        $"The interactive console needs 64-bit R {minimum} or later. {upgradeHint}")
                    : new RConsoleSession(native, consoleR.InstallPath, WorkingDirectory);
                Session = running;
                Session.Event += OnSessionEvent;
                if (consoleR != null) try { await Session.StartAsync(); }
                catch (Exception error) when (error is IOException or TimeoutException or InvalidOperationException
                    or System.ComponentModel.Win32Exception)
                {
                    Session.Event -= OnSessionEvent; Session.Dispose();
                    Session = new RScriptSession(Path.Combine(consoleR.BinPath, RVersion.RscriptName),
                        consoleR.VersionString, WorkingDirectory,
                        "The interactive console could not start (" + error.Message.TrimEnd('.') + "). Restart R tries it again.");
                    Session.Event += OnSessionEvent;
                }
            }
            await Session.StartAsync();
        }
        finally { startingR.Release(); }
    }

    internal async Task SubmitAsync(string source, string origin = "console")
    {
        await StartAsync();
        await Session!.SubmitAsync(source, origin);
    }

    /// <summary>
    /// Completes immediately when no session exists.
    /// </summary>
    internal Task InterruptAsync() => Session?.InterruptAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Pulls the script from the page first so edits survive. A script-runner session is discarded
    /// so StartAsync picks an R version again and may now choose the interactive console; a console
    /// session restarts in place.
    /// </summary>
    internal async Task RestartAsync()
    {
        await GetScriptAsync();
        if (Session is RScriptSession runner)
        {
            await startingR.WaitAsync();
            try { runner.Event -= OnSessionEvent; runner.Dispose(); Session = null; }
            finally { startingR.Release(); }
        }
        if (Session == null) await StartAsync();
        else await Session.RestartAsync();
    }

    /// <summary>
    /// Returns the cached script when the page is not ready. The page returns a JSON string, which
    /// is deserialised; a null result keeps the cached script. The call times out after 10 seconds.
    /// </summary>
    internal async Task<string> GetScriptAsync()
    {
        if (!pageReady || closing) return script;
        string? json = JsonSerializer.Deserialize<string>(
            await ExecuteAsync("window.AlriMexRConsole.snapshot().script").WaitAsync(TimeSpan.FromSeconds(10)));
        UpdateScript(json ?? script);
        return script;
    }

    /// <summary>
    /// Returns the script result as JSON text, or "null" while closing.
    /// </summary>
    internal async Task<string> ExecuteAsync(string code)
    {
        await Ready;
        return closing ? "null" : await Browser.CoreWebView2.ExecuteScriptAsync(code);
    }

    internal Task SetModeAsync(string mode) => ExecuteAsync("window.AlriMexRConsole.setMode(" + JsonSerializer.Serialize(mode) + ")");
    internal void FocusInput() { if (pageReady) _ = ExecuteAsync("window.AlriMexRHost.focus()"); }

    /// <summary>
    /// Accepts messages only from the virtual host. The host channel carries editor commands and
    /// state without session tags; on the console channel, "ready" is untagged, and every other
    /// action must carry the current sessionId and generation or it is dropped, so replies from
    /// before a restart are ignored.
    /// </summary>
    private async Task ReceiveAsync(CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (closing || !e.Source.StartsWith(Origin + "/", StringComparison.Ordinal)) return;
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var item = document.RootElement;
            string Text(string key) => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
            bool Flag(string key) => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
            string channel = Text("channel");
            string action = Text("action");
            if (channel == "alrimex-r-host")
            {
                if (action == "more") MoreRequested?.Invoke();
                else if (action is "save" or "find" or "replace" or "print" or "help")
                    CommandRequested?.Invoke(action);
                else if (action == "editorState")
                {
                    HasSelection = Flag("hasSelection"); Editable = Flag("editable");
                    CanUndo = Flag("canUndo"); CanRedo = Flag("canRedo");
                    SelectedText = Text("selectedText");
                }
                return;
            }
            if (channel != "alrimex-r-console") return;
            if (action == "ready")
            {
                pageReady = true;
                displayFailure.Visible = false;
                SendSession();
                // A faulted completion source cannot be set again, so a fresh one replaces it
                // before Ready is completed.
                if (ready.Task.IsFaulted) ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                ready.TrySetResult();
                return;
            }
            if (Text("sessionId") != sessionId ||
                !item.TryGetProperty("generation", out var itemGeneration) ||
                itemGeneration.GetInt64() != generation)
                return;
            switch (action)
            {
                case "inputReply":
                    if (Session == null) throw new InvalidOperationException("R has no pending question.");
                    // The request id must be an invariant-culture integer; a malformed value
                    // throws and is turned into a notice below.
                    await Session.ReplyAsync(long.Parse(Text("requestId"), System.Globalization.CultureInfo.InvariantCulture), Text("text"));
                    break;
                case "interrupt":
                    await InterruptAsync();
                    break;
                case "restart":
                    await RestartAsync();
                    break;
                case "scriptChanged":
                    UpdateScript(Text("source"));
                    break;
                case "saveScript":
                    UpdateScript(Text("source"));
                    SaveRequested?.Invoke();
                    break;
                case "help":
                    HelpRequested?.Invoke();
                    break;
                case "ai":
                    await GetScriptAsync();
                    AIRequested?.Invoke();
                    break;
                case "openInR":
                    OpenInRRequested?.Invoke();
                    break;
                case "openFile":
                    OpenOutputFile(Text("path"));
                    break;
                case "openPlot":
                    // GetProperty throws when the message has no revision, which the catch below
                    // reports.
                    OpenPlot(Text("plotId"), item.GetProperty("revision").GetInt64());
                    break;
                case "copyPlot":
                    await CopyPlotAsync(Text("plotId"), item.GetProperty("revision").GetInt64());
                    break;
                case "submit":
                    await SubmitAsync(Text("source"), Text("origin"));
                    break;
            }
        }
        catch (Exception error)
        {
            // Any failure becomes a notice, and a fresh state event is sent so the page leaves
            // whatever it was waiting for.
            ReportNotice(error.Message);
            Session?.PublishState();
            if (Session == null) SendOfflineState();
        }
    }

    /// <summary>
    /// Raises ScriptChanged only when the text actually differs.
    /// </summary>
    private void UpdateScript(string value)
    {
        if (script == value) return;
        script = value;
        ScriptChanged?.Invoke();
    }

    /// <summary>
    /// May run on a session thread. The element is cloned because a JsonElement becomes unusable
    /// once its owning JsonDocument is disposed. BeginInvoke fails without a window handle; that
    /// failure is ignored only while closing or disposed.
    /// </summary>
    private void OnSessionEvent(JsonElement item)
    {
        if (closing || IsDisposed) return;
        var copy = item.Clone();
        try { BeginInvoke(() => ApplySessionEvent(copy)); }
        catch (InvalidOperationException) when (closing || IsDisposed) { }
    }

    /// <summary>
    /// Events from an older generation are dropped; equal or newer ones adopt the event's sessionId
    /// and generation. A "session" event closes chart windows, clears every record, becomes the new
    /// envelope and is not itself added to history.
    /// </summary>
    private void ApplySessionEvent(JsonElement item)
    {
        if (closing || IsDisposed) return;
        string type = item.GetProperty("type").GetString()!;
        long itemGeneration = item.GetProperty("generation").GetInt64();
        if (itemGeneration < generation) return;
        sessionId = item.GetProperty("sessionId").GetString()!;
        generation = itemGeneration;
        if (type == "session")
        {
            CloseChartWindows();
            history.Clear();
            historySize = 0;
            plots.Clear();
            latestPlots.Clear();
            outputFiles.Clear();
            transcript.Clear();
            sessionEnvelope = item.Clone();
            NativeState = "starting";
            if (pageReady) SendSession();
            return;
        }
        if (type == "state") NativeState = item.GetProperty("state").GetString()!;
        if (type == "exited") NativeState = "stopped";
        if (type == "inputEcho") RememberCommand(item);
        if (type == "plot")
        {
            string plotId = item.GetProperty("plotId").GetString()!;
            // Stores plot metadata without the large preview data URI, keeping only its SHA-256
            // key; FindPlot recovers the preview from history or rebuilds it from the file.
            var values = item.EnumerateObject().Where(p => p.Name != "preview")
                .ToDictionary(p => p.Name, p => p.Value.Clone());
            if (item.TryGetProperty("preview", out var preview) &&
                preview.ValueKind == JsonValueKind.String)
                values["previewKey"] = JsonSerializer.SerializeToElement(PreviewKey(preview.GetString()!));
            var plot = JsonSerializer.SerializeToElement(values);
            plots[plotId + ":" + item.GetProperty("revision").GetInt64()] = plot;
            latestPlots[plotId] = plot;
        }
        if (type is "inputEcho" or "output" or "notice")
        {
            if (type == "inputEcho")
                transcript.Append(item.TryGetProperty("prompt", out var endpoint) ? endpoint.GetString() : "> ");
            if (item.TryGetProperty("text", out var text)) transcript.Append(text.GetString());
            if (type is "inputEcho" or "notice") transcript.AppendLine();
            // Keeps only the last 200,000 characters.
            if (transcript.Length > 200000) transcript.Remove(0, transcript.Length - 200000);
        }
        if (type == "notice" && item.TryGetProperty("filePath", out var outputPath))
            outputFiles.Add(Path.GetFullPath(outputPath.GetString()!));
        // The loop always keeps at least one event, even one larger than 24 MiB; the 501st event
        // evicts the oldest.
        history.Add(item.Clone()); historySize += item.GetRawText().Length;
        while (history.Count > 500 || (history.Count > 1 && historySize > 24L * 1024 * 1024))
        {
            historySize -= history[0].GetRawText().Length;
            history.RemoveAt(0);
        }
        if (pageReady) Browser.CoreWebView2.PostWebMessageAsJson(item.GetRawText());
    }

    /// <summary>
    /// Records only commands from the console, script or continueInR origins. Text made only of
    /// whitespace or byte-order marks is skipped, but U+0085 counts as content. Repeating the last
    /// command adds nothing. At most 100 entries or 500,000 characters are kept, and never fewer
    /// than one.
    /// </summary>
    private void RememberCommand(JsonElement item)
    {
        if (!item.TryGetProperty("origin", out var origin) || origin.GetString() is not ("console" or "script" or "continueInR"))
            return;
        if (!item.TryGetProperty("text", out var text)) return;
        string command = text.GetString() ?? "";
        if (!command.Any(c => c == '\x85' || (!char.IsWhiteSpace(c) && c != '\uFEFF')) ||
            (commandHistory.Count > 0 && commandHistory[^1] == command)) return;
        commandHistory.Add(command);
        commandHistorySize += command.Length;
        while (commandHistory.Count > 1 && (commandHistory.Count > 100 ||
            commandHistorySize > 500000))
        {
            commandHistorySize -= commandHistory[0].Length;
            commandHistory.RemoveAt(0);
        }
    }

    /// <summary>
    /// Copies the session envelope and adds the script, command history, merged capabilities and
    /// buffered events, then sends a state event from the session, or a local one when there is
    /// none.
    /// </summary>
    private void SendSession()
    {
        if (!pageReady || closing) return;
        var envelope = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(sessionEnvelope.GetRawText())!;
        envelope["script"] = JsonSerializer.SerializeToElement(script);
        envelope["commandHistory"] = JsonSerializer.SerializeToElement(commandHistory);
        var capabilities = envelope.TryGetValue("capabilities", out var existing) && existing.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(existing.GetRawText())!
            : new Dictionary<string, JsonElement>();
        capabilities["plotMimes"] = JsonSerializer.SerializeToElement(new[] { "image/svg+xml", "image/png", "application/pdf" });
        foreach (var (name, value) in new[] { ("help", true), ("ai", true), ("consoleInput", true),
            ("rawStdin", false), ("openPlot", true), ("copyPlot", true) })
            capabilities[name] = JsonSerializer.SerializeToElement(value);
        // Offered only when some handler is subscribed to OpenInRRequested.
        capabilities["openInR"] = JsonSerializer.SerializeToElement(OpenInRRequested != null);
        envelope["capabilities"] = JsonSerializer.SerializeToElement(capabilities);
        envelope["events"] = JsonSerializer.SerializeToElement(history);
        Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(envelope));
        if (Session != null) Session.PublishState(); else SendOfflineState();
    }

    /// <summary>
    /// Uses the current sessionId and generation so the page accepts this locally made state.
    /// </summary>
    private void SendOfflineState()
    {
        Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            v = 1, type = "state", sessionId, generation, seq = ++offlineSeq,
            state = "ready", prompt = "> "
        }));
    }

    /// <summary>
    /// Always raises Notice. While not closing, the message goes through the session, or, with no
    /// session and a ready page, through OnSessionEvent so it enters history and the transcript.
    /// </summary>
    internal void ReportNotice(string message)
    {
        Notice?.Invoke(message);
        if (closing) return;
        if (Session != null) Session.PublishNotice(message);
        else if (pageReady) OnSessionEvent(JsonSerializer.SerializeToElement(new
        {
            v = 1, type = "notice", sessionId, generation, seq = ++offlineSeq, text = message
        }));
    }

    /// <summary>
    /// Removes output-type events from history but keeps the plot records, so chart actions still
    /// work and FindPlot can rebuild a preview from the file. The byte total is recomputed from
    /// what remains.
    /// </summary>
    internal async Task ClearOutputAsync()
    {
        history.RemoveAll(x => x.GetProperty("type").GetString() is "inputRequested" or "inputEcho" or "output" or "notice" or "plot");
        historySize = history.Sum(x => (long)x.GetRawText().Length);
        transcript.Clear();
        await ExecuteAsync("window.AlriMexRConsole.clearOutput()");
        Session?.PublishState();
    }

    /// <summary>
    /// Ignores re-entrant calls and saves the script first, swallowing failures from a dead page.
    /// After a browser process exit it replaces the WebView2 control and repeats setup, keeping the
    /// failure link on top; otherwise it reloads the page. It returns once the page reports ready
    /// again.
    /// </summary>
    internal async Task RecoverDisplayAsync()
    {
        if (recovering) return;
        recovering = true;
        try
        {
            try { await GetScriptAsync(); } catch { }
            pageReady = false;
            ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (browserFailed)
            {
                Browser.Dispose();
                Browser = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(Browser);
                Browser.BringToFront();
                displayFailure.BringToFront();
                browserFailed = false;
                await InitializePageAsync();
            }
            else Browser.CoreWebView2.Reload();
            await Ready;
        }
        finally { recovering = false; }
    }

    /// <summary>
    /// Requires a path R announced, lying inside WorkingDirectory and still present. Listed data
    /// and document types open with their associated program; anything else is shown selected in
    /// Explorer.
    /// </summary>
    private void OpenOutputFile(string path)
    {
        path = Path.GetFullPath(path);
        string rel = Path.GetRelativePath(Path.GetFullPath(WorkingDirectory), path);
        if (!outputFiles.Contains(path) || Path.IsPathRooted(rel) || rel == ".." ||
            rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            throw new InvalidOperationException("That output file is no longer available in this R folder.");
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".csv" or ".tsv" or ".txt" or ".dat" or ".rds" or ".xls" or ".rda" or ".xml" or ".htm" or
            ".pdf" or ".rmd" or ".log" or ".rdata" or ".json" or ".html" or ".xlsx" or ".docx" or ".md" or ".r")
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        else
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select,", path }, UseShellExecute = false });
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the preview text, used as a compact identity for the
    /// preview.
    /// </summary>
    private static string PreviewKey(string source) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(source)));

    /// <summary>
    /// A null revision looks up the newest revision by id; otherwise it looks up "id:revision", for
    /// example "p1:3". Unknown charts throw.
    /// </summary>
    private JsonElement PlotMetadata(string id, long? revision)
    {
        if (!(revision == null ? latestPlots : plots).TryGetValue(revision == null ? id : id + ":" + revision,
            out var item)) throw new InvalidOperationException("That R chart is no longer available.");
        return item;
    }

    /// <summary>
    /// Prefers the newest history event for the exact revision when it still carries an inline
    /// preview. Otherwise SVG and PNG charts get a data URI built from previewPath or path, limited
    /// to 20 MiB; other mime types are returned without a preview.
    /// </summary>
    private JsonElement FindPlot(string id, long? revision)
    {
        var item = PlotMetadata(id, revision);
        string? wantedId = id;
        long wantedRevision = item.GetProperty("revision").GetInt64();
        var exact = history.LastOrDefault(e =>
            e.GetProperty("type").GetString() == "plot" && e.GetProperty("plotId").GetString() == wantedId &&
            e.GetProperty("revision").GetInt64() == wantedRevision);
        if (exact.ValueKind == JsonValueKind.Object &&
            exact.TryGetProperty("preview", out var preview) &&
            preview.ValueKind == JsonValueKind.String)
            return exact;
        string mime = item.GetProperty("mime").GetString()!;
        if (mime is not ("image/svg+xml" or "image/png")) return item;
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(item.GetRawText())!;
        string path = item.TryGetProperty("previewPath", out var previewPath)
            ? previewPath.GetString()! : item.GetProperty("path").GetString()!;
        var file = new FileInfo(path);
        if (!file.Exists || file.Length > 20L * 1024 * 1024)
            throw new InvalidOperationException("The chart file is no longer available for copying.");
        values["preview"] = JsonSerializer.SerializeToElement("data:" + mime + ";base64," +
            Convert.ToBase64String(File.ReadAllBytes(path)));
        return JsonSerializer.SerializeToElement(values);
    }

    /// <summary>
    /// PlotOpener takes precedence. A missing file is tolerated only when a window for this
    /// revision is already open. SVG charts, and PNG charts whose path ends in .png, open in a
    /// chart window; other charts open with the shell.
    /// </summary>
    internal void OpenPlot(string id, long? revision)
    {
        var file = PlotMetadata(id, revision);
        string path = Path.GetFullPath(file.GetProperty("path").GetString()!);
        string rel = Path.GetRelativePath(Path.GetFullPath(WorkingDirectory), path);
        bool open = PlotOpener == null && chartWindows.TryGetValue(
            id + ":" + file.GetProperty("revision").GetInt64(), out var window) && !window.IsDisposed;
        if (Path.IsPathRooted(rel) || rel == ".." ||
            rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            (!open && !File.Exists(path)))
            throw new InvalidOperationException("The chart is outside this R session's output folder or has been removed.");
        if (PlotOpener != null) { PlotOpener(path); return; }
        string? mime = file.GetProperty("mime").GetString();
        // && binds tighter than ||, so the .png extension test applies only to PNG charts.
        if (mime == "image/svg+xml" || mime == "image/png" && path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            string title = file.TryGetProperty("label", out var label) ? label.GetString() ?? "R chart" : "R chart";
            ShowChartWindow(id, file.GetProperty("revision").GetInt64(), path, mime, title);
        }
        else Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Handles only image targets, and suppresses the default menu before asking the page which
    /// chart was clicked. An image that is not a chart therefore gets no menu. The deferral keeps
    /// the request open across the await, and the async void handler catches every error.
    /// </summary>
    private async void ContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        if (e.ContextMenuTarget.Kind != CoreWebView2ContextMenuTargetKind.Image) return;
        e.Handled = true;
        using var deferral = e.GetDeferral();
        try
        {
            var target = JsonSerializer.Deserialize<JsonElement>(
                await ExecuteAsync("window.AlriMexRHost.contextChartTarget()"));
            if (target.ValueKind != JsonValueKind.Object ||
                !target.TryGetProperty("plotId", out var id) || id.ValueKind != JsonValueKind.String ||
                !target.TryGetProperty("revision", out var revision) || !revision.TryGetInt64(out long selectedRevision))
                return;
            ShowChartContextMenu(id.GetString()!, selectedRevision, PointToClient(Cursor.Position));
        }
        catch (Exception error) { ReportNotice(error.Message); }
    }

    /// <summary>
    /// Runs once: closing is set first so callbacks already queued ignore the control. The session
    /// is unsubscribed before disposal, and Ready is cancelled so awaiting callers stop.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !closing)
        {
            closing = true;
            CloseChartWindows();
            chartContextMenu?.Dispose();
            if (Session != null) { Session.Event -= OnSessionEvent; Session.Dispose(); }
            ready.TrySetCanceled();
        }
        base.Dispose(disposing);
    }
}
#pragma warning restore IDE0005
