/*
 * Shows one SVG or PNG chart in a WebView2 window. The constructor copies the file into a fresh
 * temp folder. InitializeAsync, started once from OnShown, maps that folder to a random virtual
 * host, writes the embedded viewer page and navigates to it. The page script handles layout, zoom,
 * pan and pinch, and posts JSON messages that update the toolbar and settle the ready task.
 * Toolbar buttons, shortcuts and the context menu all go through RunActionAsync, and they wait on
 * that task before touching the page. Dispose cancels pending work and deletes the temp folder in
 * the background.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlriMex.UI.WebReports;

namespace AlriMex.UI;

/// <summary>Isolated, permissionless raster/vector chart viewer for one saved R artifact.</summary>
internal sealed class RChartWindow : Form
{
    /// <summary>
    /// A new random host name for each window puts each viewer in its own origin, apart from every
    /// other window. The N format gives 32 hex digits with no dashes, which is valid in a host
    /// label.
    /// </summary>
    private readonly string origin =
        "https://rchart-" + Guid.NewGuid().ToString("N") + ".alrimex.invalid";
    private readonly string originalPath;
    private readonly string directory;
    private readonly string pagePath;
    private readonly string mime;
    private readonly Action<string> notice;
    /// <summary>
    /// Completed by the page's first ready message, faulted by Fail and canceled by Dispose.
    /// Continuations run asynchronously, so code awaiting Ready does not run inline inside the
    /// WebMessageReceived handler that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Canceled in Dispose so a pending DevTools rasterization wait in RasterAsync ends at once
    /// instead of running out its 15-second timeout.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource lifetime = new();
    private readonly ContextMenuStrip chartMenu = new();
    private readonly ToolStripButton zoomOut = new("−");
    private readonly ToolStripButton percent = new("100%");
    private readonly ToolStripButton zoomIn = new("+");
    private readonly ToolStripButton fit = new("Fit");
    private readonly ToolStripLabel status = new("Loading chart…");
    /// <summary>
    /// Stops a second OnShown from starting InitializeAsync again.
    /// </summary>
    private bool starting;
    /// <summary>
    /// Set only in Dispose, and checked after awaits and in event handlers so nothing updates the
    /// UI or calls notice after close.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Each copy takes the next number and publishes only if no later copy or close has bumped the
    /// counter by then, so the clipboard ends with the newest request's result.
    /// </summary>
    private int copyRequest;
    /// <summary>
    /// Mirrors the page's last reported zoom, used only to enable or disable the zoom buttons and
    /// show the percentage.
    /// </summary>
    private double zoom = 1;

    /// <summary>
    /// The CSP blocks every source except same-origin images, inline styles and the one script
    /// carrying the nonce. __ASSET__ becomes a JSON string literal of the asset URL. Layout fits
    /// the image to the viewport minus 24px but never above natural size, then multiplies by zoom,
    /// clamped to 0.25–8. For example, a 1200×800 image in a 624×424 viewport gets min(1, 600/1200,
    /// 400/800) = 0.5, or 1200×800 at zoom 2. Zoom anchors keep the point under the cursor fixed.
    /// renderPng paints on white at up to 2×, with the longest side capped at 4096px.
    /// </summary>
    private const string Page = "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\r\n<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src 'self'; script-src 'nonce-chart-viewer'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">\r\n<style>html,body{margin:0;width:100%;height:100%;overflow:hidden;background:white}#viewport{position:absolute;inset:0;overflow:auto;outline:none;cursor:grab;overscroll-behavior:contain;touch-action:none}#viewport.dragging{cursor:grabbing}#surface{position:relative}#chart{position:absolute;display:block;max-width:none;user-select:none;-webkit-user-drag:none;pointer-events:none}</style>\r\n</head><body><div id=\"viewport\" tabindex=\"0\" aria-label=\"Chart. Drag to pan. Control plus mouse wheel to zoom.\"><div id=\"surface\"><img id=\"chart\" alt=\"R chart\" draggable=\"false\"></div></div>\r\n<script nonce=\"chart-viewer\">\r\n(()=>{\r\n  const viewport=document.getElementById('viewport'),surface=document.getElementById('surface'),image=document.getElementById('chart'),source=__ASSET__;\r\n  let zoom=1,loaded=false,width=0,height=0,left=0,top=0,drag=null,pinch=null,lastWidth=0,lastHeight=0;\r\n  const touches=new Map();\r\n  const post=(type,extra={})=>chrome.webview.postMessage({type,zoom,...extra});\r\n  const snapshot=()=>({zoom,left:viewport.scrollLeft,top:viewport.scrollTop,width,height,naturalWidth:image.naturalWidth,naturalHeight:image.naturalHeight,viewportWidth:viewport.clientWidth,viewportHeight:viewport.clientHeight,scrollWidth:viewport.scrollWidth,scrollHeight:viewport.scrollHeight});\r\n  function layout(anchor=null){\r\n    if(!loaded)return;\r\n    const vw=viewport.clientWidth,vh=viewport.clientHeight,scale=Math.min(1,Math.max(1,vw-24)/image.naturalWidth,Math.max(1,vh-24)/image.naturalHeight)*zoom;\r\n    width=image.naturalWidth*scale;height=image.naturalHeight*scale;\r\n    const sw=Math.max(vw,width+24),sh=Math.max(vh,height+24);left=(sw-width)/2;top=(sh-height)/2;\r\n    surface.style.width=sw+'px';surface.style.height=sh+'px';image.style.width=width+'px';image.style.height=height+'px';image.style.left=left+'px';image.style.top=top+'px';\r\n    if(anchor){viewport.scrollLeft=left+anchor.nx*width-anchor.x;viewport.scrollTop=top+anchor.ny*height-anchor.y;}\r\n    else if(zoom===1){viewport.scrollLeft=0;viewport.scrollTop=0;}\r\n    lastWidth=vw;lastHeight=vh;\r\n    post('zoom');\r\n  }\r\n  function setZoom(value,x=viewport.clientWidth/2,y=viewport.clientHeight/2){\r\n    if(!loaded)return snapshot();\r\n    const anchor={x,y,nx:(viewport.scrollLeft+x-left)/width,ny:(viewport.scrollTop+y-top)/height};\r\n    zoom=Math.max(.25,Math.min(8,value));layout(zoom===1?null:anchor);return snapshot();\r\n  }\r\n  const fit=()=>{zoom=1;layout();return snapshot()};\r\n  const pan=(x,y)=>{viewport.scrollLeft+=x;viewport.scrollTop+=y;return snapshot()};\r\n  viewport.addEventListener('wheel',event=>{if(!event.ctrlKey)return;event.preventDefault();const rect=viewport.getBoundingClientRect();setZoom(zoom*Math.exp(-event.deltaY*(event.deltaMode===1 ? .04 : .002)),event.clientX-rect.left,event.clientY-rect.top)},{passive:false});\r\n  viewport.addEventListener('keydown',event=>{if(!event.ctrlKey||event.altKey)return;const key=event.key.toLowerCase();if(!['+','=','-','_','0','c'].includes(key))return;event.preventDefault();if(key==='c')post('copy');else if(key==='0')fit();else setZoom(zoom*((key==='-'||key==='_') ? .8 : 1.25))});\r\n  viewport.addEventListener('pointerdown',event=>{\r\n    if(event.button!==0)return;viewport.focus({preventScroll:true});viewport.setPointerCapture(event.pointerId);\r\n    if(event.pointerType==='touch')touches.set(event.pointerId,{x:event.clientX,y:event.clientY});\r\n    if(touches.size===2){const [a,b]=[...touches.values()];pinch={distance:Math.hypot(a.x-b.x,a.y-b.y),zoom};drag=null;}\r\n    else drag={id:event.pointerId,x:event.clientX,y:event.clientY,left:viewport.scrollLeft,top:viewport.scrollTop};\r\n    viewport.classList.add('dragging');event.preventDefault();\r\n  });\r\n  viewport.addEventListener('pointermove',event=>{\r\n    if(touches.has(event.pointerId))touches.set(event.pointerId,{x:event.clientX,y:event.clientY});\r\n    if(pinch&&touches.size===2){const [a,b]=[...touches.values()],rect=viewport.getBoundingClientRect();setZoom(pinch.zoom*Math.hypot(a.x-b.x,a.y-b.y)/Math.max(1,pinch.distance),(a.x+b.x)/2-rect.left,(a.y+b.y)/2-rect.top);return;}\r\n    if(!drag||drag.id!==event.pointerId)return;viewport.scrollLeft=drag.left+drag.x-event.clientX;viewport.scrollTop=drag.top+drag.y-event.clientY;\r\n  });\r\n  const release=event=>{touches.delete(event.pointerId);pinch=null;if(drag?.id===event.pointerId)drag=null;viewport.classList.remove('dragging');if(viewport.hasPointerCapture(event.pointerId))viewport.releasePointerCapture(event.pointerId)};\r\n  viewport.addEventListener('pointerup',release);viewport.addEventListener('pointercancel',release);\r\n  new ResizeObserver(()=>{if(!loaded)return;const x=viewport.clientWidth/2,y=viewport.clientHeight/2;layout(zoom===1?null:{x,y,nx:(viewport.scrollLeft+lastWidth/2-left)/width,ny:(viewport.scrollTop+lastHeight/2-top)/height})}).observe(viewport);\r\n  async function renderPng(){const original=new Image();original.src=source;await original.decode();const scale=Math.min(2,4096/Math.max(original.naturalWidth,original.naturalHeight)),canvas=document.createElement('canvas');canvas.width=Math.max(1,Math.round(original.naturalWidth*scale));canvas.height=Math.max(1,Math.round(original.naturalHeight*scale));const context=canvas.getContext('2d');context.fillStyle='white';context.fillRect(0,0,canvas.width,canvas.height);context.drawImage(original,0,0,canvas.width,canvas.height);return canvas.toDataURL('image/png')}\r\n  window.ChartViewer={snapshot,setZoom,zoomBy:factor=>setZoom(zoom*factor),fit,pan,renderPng};\r\n  image.src=source;image.decode().then(()=>{loaded=true;layout();post('ready');viewport.focus({preventScroll:true})}).catch(error=>post('error',{message:'The chart could not load: '+error.message}));\r\n})();\r\n</script></body></html>";

    internal WebView2 Browser { get; } = new WebView2 { Dock = DockStyle.Fill };
    /// <summary>
    /// Awaited by every page operation, so calls made before load wait for the page. After a failed
    /// load they throw the IOException from Fail. After close they see cancellation.
    /// </summary>
    internal Task Ready => ready.Task;
    internal string AssetPath { get; }
    /// <summary>
    /// Optional predicate that SaveChartAsync consults, refusing any path for which it returns
    /// true. It is hidden from designer serialization because it is a delegate set at run time.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    internal Func<string, bool>? IsProtectedSavePath { get; set; }

    /// <summary>
    /// The mime must be one of the two supported types, checked before any file work. The source is
    /// copied so the viewer and every later copy or save read a snapshot, not the live file.
    /// </summary>
    internal RChartWindow(string sourcePath, string mime, string title, Action<string> notice)
    {
        if (mime != "image/svg+xml" && mime != "image/png")
        {
            throw new ArgumentException("Choose an SVG or PNG chart.", nameof(mime));
        }
        originalPath = Path.GetFullPath(sourcePath);
        this.mime = mime;
        this.notice = notice;
        // A GUID subfolder per window keeps concurrent viewers from sharing or deleting each
        // other's files.
        directory = Path.Combine(Path.GetTempPath(), "AlriMexRCharts", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        AssetPath = Path.Combine(directory, mime == "image/svg+xml" ? "chart.svg" : "chart.png");
        pagePath = Path.Combine(directory, "viewer.htm");
        try
        {
            // The copy has no overwrite flag; the folder was just created, so the target name is
            // free.
            File.Copy(originalPath, AssetPath);
        }
        catch
        {
            // If the copy fails, remove any partial file and the empty folder, ignoring cleanup
            // errors, and then rethrow the original copy exception.
            try
            {
                File.Delete(AssetPath);
                Directory.Delete(directory);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
        Text = string.IsNullOrWhiteSpace(title) ? "R chart" : title;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(900, 660);
        MinimumSize = new Size(360, 260);
        StartPosition = FormStartPosition.CenterParent;
        var bar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(6, 3, 6, 3),
        };
        // Buttons start disabled and are enabled by the page's first ready or zoom message. Their
        // clicks run through RunActionAsync so failures become status text instead of unhandled
        // exceptions.
        void Configure(ToolStripButton button, string name, string tooltip, Func<Task> action)
        {
            button.Name = name;
            button.AccessibleName = tooltip;
            button.ToolTipText = tooltip;
            button.DisplayStyle = ToolStripItemDisplayStyle.Text;
            button.AutoSize = true;
            button.Enabled = false;
            button.Click += async (_, _) => await RunActionAsync(action);
        }
        Configure(zoomOut, "RChartZoomOut", "Zoom out (Ctrl+−)", ZoomOutAsync);
        // The percentage button also resets to fit, matching Ctrl+0.
        Configure(percent, "RChartZoomPercent", "Reset to fit (Ctrl+0)", FitAsync);
        Configure(zoomIn, "RChartZoomIn", "Zoom in (Ctrl++)", ZoomInAsync);
        Configure(fit, "RChartZoomFit", "Fit chart to window (Ctrl+0)", FitAsync);
        bar.Items.AddRange(new ToolStripItem[]
        {
            new ToolStripLabel("Zoom"),
            zoomOut,
            percent,
            zoomIn,
            fit,
            new ToolStripSeparator(),
            status,
        });
        // The browser is added before the toolbar. WinForms docks later-added controls first, so
        // the bar takes its top strip and the Fill browser gets the rest rather than sitting under
        // the bar.
        Controls.Add(Browser);
        Controls.Add(bar);
        // Menu items route through RunActionAsync, the same as the buttons.
        ToolStripMenuItem Item(string label, Func<Task> action)
        {
            return new ToolStripMenuItem(label, null,
                async (_, _) => await RunActionAsync(action));
        }
        chartMenu.Items.Add(Item("Copy Chart", CopyChartAsync));
        chartMenu.Items.Add(Item("Save Chart as SVG…", () => SaveWithDialogAsync("svg")));
        chartMenu.Items.Add(Item("Save Chart as PNG…", () => SaveWithDialogAsync("png")));
        // Index 1 is the SVG save item. It is enabled only for SVG sources, matching
        // SaveChartAsync's rejection of SVG output from a PNG.
        chartMenu.Items[1].Enabled = mime == "image/svg+xml";
    }

    /// <summary>
    /// Shrinks the window to the screen's working area when the 900×660 default is too large.
    /// WebView2 setup starts here, once the window exists on screen.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        var area = Screen.FromControl(this).WorkingArea;
        if (Width > area.Width || Height > area.Height)
        {
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
        }
        if (!starting)
        {
            starting = true;
            _ = InitializeAsync();
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Fixed user-data folder under local app data. A null browser folder selects the
            // installed WebView2 runtime.
            string profile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlriMex", "RConsole", "WebView2");
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, profile);
            // Each await can outlast the window. CheckOpen then throws, and the outer catch skips
            // Fail because closed is set.
            CheckOpen();
            await Browser.EnsureCoreWebView2Async(environment);
            CheckOpen();
            var core = Browser.CoreWebView2;
            // Built-in zoom and pinch are off so only the page script scales the chart, keeping
            // its reported zoom and the toolbar in step. Browser zoom is also pinned to 1 below.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Serves the temp folder under the random host. DenyCors blocks cross-origin access to
            // these files.
            core.SetVirtualHostNameToFolderMapping(new Uri(origin).Host, directory,
                CoreWebView2HostResourceAccessKind.DenyCors);
            string assetUri = origin + "/" + Path.GetFileName(AssetPath);
            string pageUri = origin + "/viewer.htm";
            // Cancels every navigation except the viewer page itself, so the view can never leave
            // it.
            core.NavigationStarting += (_, e) => e.Cancel = e.Uri != pageUri;
            core.NavigationCompleted += (_, e) =>
            {
                // Navigations canceled by the handler above report OperationCanceled, so they are
                // not treated as load failures.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && !closed)
                    Fail("The chart viewer could not load: " + e.WebErrorStatus);
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) =>
                e.State = CoreWebView2PermissionState.Deny;
            // Every request is inspected. Anything other than the page or the asset gets an empty
            // 403, and those two fall through to the folder mapping.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (e.Request.Uri != assetUri && e.Request.Uri != pageUri)
                {
                    e.Response = environment.CreateWebResourceResponse(
                        new MemoryStream(), 403, "Forbidden", "Content-Type: text/plain");
                }
            };
            // The built-in menu is always suppressed. The custom menu appears at the cursor only
            // after the chart has loaded, with screen coordinates converted to client ones.
            core.ContextMenuRequested += (_, e) =>
            {
                e.Handled = true;
                if (!closed && ready.Task.Status == TaskStatus.RanToCompletion)
                {
                    chartMenu.Show(this, PointToClient(Cursor.Position));
                }
            };
            // Handles the page's posted messages. Unknown types are ignored and malformed JSON is
            // dropped.
            core.WebMessageReceived += (_, e) =>
            {
                if (closed) return;
                try
                {
                    using var document = JsonDocument.Parse(e.WebMessageAsJson);
                    var message = document.RootElement;
                    string type = message.GetProperty("type").GetString()!;
                    if (type == "error")
                    {
                        Fail(message.GetProperty("message").GetString() ?? "The chart could not load.");
                    }
                    else if (type == "copy")
                    {
                        _ = RunActionAsync(CopyChartAsync);
                    }
                    else if (type == "ready" || type == "zoom")
                    {
                        // For example, a reported zoom of 1.25 shows "125%" with both zoom buttons
                        // enabled. At 8, zoom in is disabled, matching the page's clamp.
                        zoom = message.GetProperty("zoom").GetDouble();
                        percent.Text = Math.Round(zoom * 100).ToString(System.Globalization.CultureInfo.CurrentCulture) + "%";
                        zoomOut.Enabled = zoom > .25;
                        zoomIn.Enabled = zoom < 8;
                        fit.Enabled = percent.Enabled = true;
                        if (type == "ready")
                        {
                            status.Text = "";
                            // TrySetResult, because ready may already be faulted or canceled.
                            // Later ready messages leave it unchanged.
                            ready.TrySetResult();
                        }
                    }
                }
                catch (JsonException) { }
            };
            core.ProcessFailed += (_, _) =>
                Fail("The chart viewer stopped. Close it and open the chart again.");
            // Keeps the browser's own zoom at 1 whenever anything changes it, so page pixels match
            // the script's layout.
            Browser.ZoomFactor = 1;
            Browser.ZoomFactorChanged += (_, _) =>
            {
                if (!closed && Browser.ZoomFactor != 1) Browser.ZoomFactor = 1;
            };
            // The page is written only after all handlers are attached. The JSON serializer turns
            // the asset URL into a quoted, escaped script string literal.
            await File.WriteAllTextAsync(pagePath,
                Page.Replace("__ASSET__", JsonSerializer.Serialize(assetUri)));
            CheckOpen();
            core.Navigate(pageUri);
        }
        catch (Exception exception)
        {
            // Errors after close are dropped. Otherwise the message reaches the status label, the
            // Ready task and notice.
            if (!closed) Fail(exception.Message);
        }
    }

    /// <summary>
    /// Called after each await in this class so work stops once the window closes or is disposed.
    /// </summary>
    private void CheckOpen()
    {
        if (closed || IsDisposed) throw new ObjectDisposedException(nameof(RChartWindow));
    }

    /// <summary>
    /// Faults Ready so every waiting operation throws this IOException, then disables zoom
    /// controls. If Ready already completed, it stays completed and only the status and buttons
    /// change.
    /// </summary>
    private void Fail(string message)
    {
        if (closed) return;
        status.Text = message;
        ready.TrySetException(new IOException(message));
        notice(message);
        zoomOut.Enabled = zoomIn.Enabled = percent.Enabled = fit.Enabled = false;
    }

    /// <summary>
    /// Top-level wrapper for UI-triggered work. It catches every exception so event handlers never
    /// surface one, and reports the message unless the window has closed.
    /// </summary>
    private async Task RunActionAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception exception)
        {
            if (!closed)
            {
                status.Text = exception.Message;
                notice(exception.Message);
            }
        }
    }

    /// <summary>
    /// Needs Ctrl without Alt; Shift is allowed. A recognized key returns true even before the
    /// chart loads, so it is consumed either way. The action is queued with BeginInvoke so
    /// ProcessCmdKey returns at once.
    /// </summary>
    private bool TryShortcut(Keys keys)
    {
        if ((keys & Keys.Control) == 0 || (keys & Keys.Alt) != 0) return false;
        Func<Task>? action = (keys & Keys.KeyCode) switch
        {
            Keys.Add or Keys.Oemplus => ZoomInAsync,
            Keys.Subtract or Keys.OemMinus => ZoomOutAsync,
            Keys.D0 or Keys.NumPad0 => FitAsync,
            Keys.C => CopyChartAsync,
            _ => null
        };
        if (action == null) return false;
        if (!closed && ready.Task.Status == TaskStatus.RanToCompletion)
            BeginInvoke(new Action(async () => await RunActionAsync(action)));
        return true;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        return TryShortcut(keyData) || base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Runs page script only after the page has loaded, checking for close before and after each
    /// wait.
    /// </summary>
    private async Task ExecuteAsync(string script)
    {
        CheckOpen();
        await Ready;
        CheckOpen();
        await Browser.CoreWebView2.ExecuteScriptAsync(script);
        CheckOpen();
    }

    /// <summary>
    /// NaN and infinities are rejected. Other values are clamped and formatted with the invariant
    /// culture, so 1.5 stays "1.5" instead of a comma form the script would read as two arguments.
    /// </summary>
    internal Task SetZoomAsync(double value)
    {
        if ((double.IsNaN(value) || double.IsInfinity(value))) throw new ArgumentOutOfRangeException(nameof(value));
        return ExecuteAsync("ChartViewer.setZoom(" +
            Math.Clamp(value, .25, 8).ToString(
                System.Globalization.CultureInfo.InvariantCulture) + ")");
    }
    internal Task ZoomInAsync() => ExecuteAsync("ChartViewer.zoomBy(1.25)");
    internal Task ZoomOutAsync() => ExecuteAsync("ChartViewer.zoomBy(0.8)");
    internal Task FitAsync() => ExecuteAsync("ChartViewer.fit()");

    /// <summary>
    /// Runtime.evaluate with awaitPromise and returnByValue waits for renderPng's promise and
    /// returns its data URL as a plain string. The wait ends after 15 seconds or when the window
    /// closes.
    /// </summary>
    private async Task<string> RasterAsync()
    {
        CheckOpen();
        await Ready;
        CheckOpen();
        string result = await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
            "Runtime.evaluate", JsonSerializer.Serialize(
                new { expression = "ChartViewer.renderPng()", awaitPromise = true, returnByValue = true }))
            .WaitAsync(TimeSpan.FromSeconds(15), lifetime.Token);
        CheckOpen();
        using var document = JsonDocument.Parse(result);
        // exceptionDetails appears when the script threw or its promise rejected.
        if (document.RootElement.TryGetProperty("exceptionDetails", out _))
            throw new IOException("The full chart could not be drawn as PNG.");
        string? encoded = document.RootElement.GetProperty("result").GetProperty("value").GetString();
        if (encoded?.StartsWith("data:image/png;base64,", StringComparison.Ordinal) != true)
            throw new IOException("The chart gave no PNG picture.");
        return encoded;
    }

    internal async Task CopyChartAsync()
    {
        // Taken before any await so the order of requests matches the order of clicks.
        int request = ++copyRequest;
        CheckOpen();
        await Ready;
        CheckOpen();
        // SVG sources publish their original text plus a rendered PNG.
        if (mime == "image/svg+xml")
        {
            string svg = await File.ReadAllTextAsync(AssetPath);
            string png = await RasterAsync();
            CheckOpen();
            if (request != copyRequest) return;
            RConsoleView.PublishVectorChart(svg, png, Text);
        }
        else
        {
            byte[] bytes = await File.ReadAllBytesAsync(AssetPath);
            CheckOpen();
            // PNG sources use the file bytes directly. Image.FromStream supplies the pixel size
            // for the HTML fragment. The data object carries a private fragment format, clipboard
            // HTML and the window title as text.
            string encoded = "data:image/png;base64," + Convert.ToBase64String(bytes);
            using var stream = new MemoryStream(bytes, false);
            using var image = Image.FromStream(stream);
            string picture = RConsoleView.ClipboardImageHtml(encoded, image.Width, image.Height, Text);
            var data = new DataObject();
            data.SetData("AlriMex.ReportFragment.HTML.v1", false, picture);
            data.SetData(DataFormats.Html, ReportClipboard.EncodeHtml(picture));
            data.SetData(DataFormats.UnicodeText, Text);
            // Checked just before publishing, so a newer copy or a close wins.
            if (request != copyRequest) return;
            ReportClipboard.Publish(data, null, encoded);
        }
        if (!closed)
            notice("Chart copied with PNG and bitmap alternatives" +
                (mime == "image/svg+xml" ? " and its original SVG." : "."));
    }

    private async Task SaveWithDialogAsync(string format)
    {
        // The dialog is modal on this window. Canceling it saves nothing.
        using var dialog = new SaveFileDialog();
        dialog.Title = "Save Chart as " + format.ToUpperInvariant();
        dialog.DefaultExt = format;
        dialog.AddExtension = true;
        dialog.FileName = "R chart." + format;
        dialog.Filter = format == "svg"
            ? "SVG picture|*.svg|All files|*.*"
            : "PNG picture|*.png|All files|*.*";
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await SaveChartAsync(format, dialog.FileName);
    }

    internal async Task SaveChartAsync(string format, string path)
    {
        CheckOpen();
        // Accepts only svg or png, and svg only when the source is SVG.
        if (format is not ("svg" or "png") || (format == "svg" && mime != "image/svg+xml"))
            throw new ArgumentException("Choose a supported SVG or PNG format.", nameof(format));
        path = Path.GetFullPath(path);
        // The comparison runs on the full, case-insensitive path. It refuses the original file,
        // anything in the viewer's own temp folder, and any path the caller marks as protected.
        if (path.Equals(originalPath, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || IsProtectedSavePath?.Invoke(path) == true)
            throw new InvalidOperationException(
                "Choose a different filename to preserve the chart's saved revision.");
        byte[] bytes;
        // SVG output is the temp copy passed through SaveableChartSvg. A PNG source is written
        // byte for byte. An SVG source saved as PNG is rasterized by the page, with the data-URL
        // prefix removed before Base64 decoding.
        if (format == "svg")
        {
            string source = await File.ReadAllTextAsync(AssetPath);
            bytes = System.Text.Encoding.UTF8.GetBytes(
                RConsoleView.SaveableChartSvg(source));
        }
        else if (mime == "image/png")
        {
            bytes = await File.ReadAllBytesAsync(AssetPath);
        }
        else
        {
            string encoded = await RasterAsync();
            bytes = Convert.FromBase64String(encoded["data:image/png;base64,".Length..]);
        }
        CheckOpen();
        await File.WriteAllBytesAsync(path, bytes);
        if (!closed) notice("Chart saved as " + path);
    }

    protected override void Dispose(bool disposing)
    {
        // Runs once. closed is set first so handlers firing during teardown do nothing. The copy
        // counter is bumped to void pending copies, and Ready is canceled so waiters stop. The
        // token is canceled before disposal so RasterAsync's wait ends.
        if (disposing && !closed)
        {
            closed = true;
            copyRequest++;
            ready.TrySetCanceled();
            lifetime.Cancel();
            lifetime.Dispose();
            chartMenu.Dispose();
            Browser.Dispose();
            // The browser was disposed first so it is less likely to hold the files. Deletion
            // retries up to three times, 100ms apart, on IOException, and gives up on access
            // denial. The non-recursive Directory.Delete needs both files gone first.
            _ = Task.Run(async () =>
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        File.Delete(AssetPath);
                        File.Delete(pagePath);
                        Directory.Delete(directory);
                        break;
                    }
                    catch (IOException)
                    {
                        await Task.Delay(100);
                    }
                    catch (UnauthorizedAccessException) { break; }
                }
            });
        }
        base.Dispose(disposing);
    }
}
