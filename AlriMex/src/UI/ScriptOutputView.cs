/*
 * Shows script output in an embedded WebView2 page as HTML-encoded text with clickable links,
 * coloured prompt lines and inline charts, while keeping a plain-text copy for the Text property.
 * The browser starts when the control's handle is created, and appends, clears and select-all
 * calls go through a chained task queue that waits until the page first loads. The page posts JSON
 * messages back about selection, focus and link clicks. The host cancels every navigation after
 * its own first one and reports user-initiated ones as LinkClicked. SVG charts are sanitised
 * before they are embedded, and can be copied to the clipboard in several formats.
 */
namespace AlriMex.UI;

using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using AlriMex.R;
using AlriMex.Templates;
using AlriMex.UI.WebReports;

internal sealed class ScriptOutputView: Control {
	private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
	/// <summary>
	/// Raw text as appended, without markup; the Text getter returns it.
	/// </summary>
	private readonly StringBuilder text = new();
	/// <summary>
	/// Completes on the first successful navigation, or faults through Fail. Continuations run
	/// asynchronously, so queued jobs do not run inside the NavigationCompleted handler.
	/// </summary>
	private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Tail of the script chain; each Enqueue call replaces it with a job that awaits the previous
	/// tail.
	/// </summary>
	private Task queue = Task.CompletedTask;
	/// <summary>
	/// starting stops StartAsync from running twice if HandleCreated fires again; failed makes sure
	/// Fail shows only one label.
	/// </summary>
	private bool starting, failed;
	private const string SvgDataPrefix = "data:image/svg+xml;base64,";
	// Matched in encoded text, so a link also stops before an encoded quote or angle bracket.
	private static readonly Regex Url = new(@"((?:https?://|file:///)(?:(?!&(?:quot|lt|gt|#39);)[^\s<>""'])+)",
		RegexOptions.Compiled);

	/// <summary>
	/// The page script passes HTML fragments to append, which adds them at the end and scrolls
	/// down. contextChartSource returns the src of the right-clicked svg-chart image only if it is
	/// still in the document. Clicked links are stopped and posted as messages.
	/// </summary>
	internal const string Page = """
		<!doctype html><html><head><meta charset="utf-8"><title>Output</title><style>
		html,body{margin:0;background:#fff;color:#000}
		body{padding:4px 8px;font:12px/1.35 Consolas,"Courier New",monospace}
		#t{white-space:pre-wrap;overflow-wrap:anywhere}
		.prompt{color:#0000a0}
		a{color:#0645ad}
		.chart{margin:8px 0 2px;color:#444}
		.chart a{color:#444}
		svg,img{display:block;max-width:100%;height:auto;margin:2px 0 4px;background:#fff}
		iframe.pdf{display:block;width:100%;height:520px;border:1px solid #ccc;margin:2px 0 4px;background:#fff}
		</style></head><body><div id="t"></div><script>
		(function(){
		var t=document.getElementById('t'),contextImage=null;
		function post(m){if(window.chrome&&chrome.webview)chrome.webview.postMessage(m);}
		window.append=function(h){t.insertAdjacentHTML('beforeend',h);window.scrollTo(0,document.body.scrollHeight);};
		window.clearAll=function(){t.innerHTML='';contextImage=null;};
		window.contextChartSource=function(){return contextImage&&t.contains(contextImage)?contextImage.getAttribute('src'):null;};
		window.selectAll=function(){var r=document.createRange();r.selectNodeContents(t);var s=getSelection();s.removeAllRanges();s.addRange(r);post({selection:s.toString().length});};
		document.addEventListener('contextmenu',function(e){contextImage=e.target.closest?e.target.closest('img.svg-chart'):null;},true);
		document.addEventListener('selectionchange',function(){post({selection:getSelection().toString().length});});
		document.addEventListener('mousedown',function(){post({focus:true});},true);
		document.addEventListener('click',function(e){var a=e.target.closest&&e.target.closest('a');if(a){e.preventDefault();post({link:a.href});}},true);
		})();
		</script></body></html>
		""";

	internal event Action<string>? LinkClicked;
	internal event Action? Activated;
	/// <summary>
	/// Set from the page's asynchronous selection messages, so it can trail the actual selection.
	/// Clear resets it.
	/// </summary>
	internal bool HasSelection { get; private set; }
	internal Task Ready => ready.Task;

	public override string Text {
		get => text.ToString();
		// A null value becomes empty, which AppendText ignores, so setting null only clears.
		set {
			Clear();
			AppendText(value ?? "");
		}
	}

	internal ScriptOutputView() {
		Controls.Add(browser);
		// StartAsync catches its own exceptions, so this async handler does not throw.
		HandleCreated += async (_, _) => await StartAsync();
	}

	protected override void OnGotFocus(EventArgs e) {
		base.OnGotFocus(e);
		if (!browser.IsDisposed)
			browser.Focus();
	}

	/// <summary>
	/// Uses a user-data folder under LocalApplicationData, locks down the settings, wires the
	/// handlers and loads Page from a string. Any exception goes to Fail, which faults ready so
	/// that queued jobs end without running.
	/// </summary>
	private async Task StartAsync() {
		if (starting)
			return;
		starting = true;
		try {
			string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"AlriMex", "WebReports");
			CoreWebView2Environment environment = await CoreWebView2Environment
				.CreateAsync(null, data);
			// The control can be disposed while the awaits are in progress.
			if (IsDisposed)
				return;
			await browser.EnsureCoreWebView2Async(environment);
			if (IsDisposed)
				return;
			CoreWebView2 core = browser.CoreWebView2!;
			// Untrusted script output must not call native code or use developer tooling.
			core.Settings.AreHostObjectsAllowed = false;
			core.Settings.AreDevToolsEnabled = false;
			core.Settings.IsStatusBarEnabled = false;
			core.Settings.IsGeneralAutofillEnabled = false;
			core.Settings.IsPasswordAutosaveEnabled = false;
			// Lets exactly one NavigationStarting pass, which is the NavigateToString call below.
			// Every later navigation is cancelled.
			bool first = true;
			void reject(CoreWebView2NavigationStartingEventArgs e) {
				if (first) {
					first = false;
					return; // the host's initial NavigateToString
				}
				e.Cancel = true;
				if (e.IsUserInitiated)
					LinkClicked?.Invoke(e.Uri);
			}
			core.NavigationStarting += (_, e) => reject(e);
			core.NewWindowRequested += (_, e) => {
				e.Handled = true; // a script link never opens a second window
				if (e.IsUserInitiated)
					LinkClicked?.Invoke(e.Uri);
			};
			core.DownloadStarting += (_, e) => e.Cancel = true;
			core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
			// The deferral holds the menu back until the asynchronous source lookup is done. The
			// menu is cut down to copy, select-all and copy-image, and copy-image is replaced by a
			// custom command for embedded SVG charts.
			core.ContextMenuRequested += async (_, e) => {
				CoreWebView2Deferral deferral = e.GetDeferral();
				try {
					string? source = !e.ContextMenuTarget.HasSourceUri
						? JsonSerializer.Deserialize<string>(
							await core.ExecuteScriptAsync("contextChartSource()"))
						: e.ContextMenuTarget.SourceUri;
					// Walks backwards so that RemoveAt does not shift items that have not been
					// visited yet.
					for (int item = e.MenuItems.Count - 1; item >= 0; item--) {
						CoreWebView2ContextMenuItem menuItem = e.MenuItems[item];
						if (menuItem.Name is not ("copy" or "selectAll" or "copyImage"))
							e.MenuItems.RemoveAt(item);
						else if (menuItem.Name == "copyImage"
								&& source?.StartsWith(SvgDataPrefix, StringComparison.OrdinalIgnoreCase) == true) {
							// The replacement keeps the label, enabled state and position of the
							// built-in item.
							CoreWebView2ContextMenuItem chartItem = environment.CreateContextMenuItem(
								menuItem.Label, null, CoreWebView2ContextMenuItemKind.Command);
							chartItem.IsEnabled = menuItem.IsEnabled;
							chartItem.CustomItemSelected += async (_, _) => {
								try {
									await CopySvgChartAsync(source);
								} catch (Exception ex) {
									AppendText("\nCould not copy chart: " + ex.Message + "\n");
								}
							};
							e.MenuItems.RemoveAt(item);
							e.MenuItems.Insert(item, chartItem);
						}
					}
				} catch (Exception ex) {
					AppendText("\nCould not prepare chart copying: " + ex.Message + "\n");
				} finally {
					// Completed in finally, so the menu still opens if the lookup throws.
					deferral.Complete();
				}
			};
			core.WebMessageReceived += (_, e) => Receive(e);
			core.ProcessFailed += (_, _) =>
				Fail("The output page stopped. Close and reopen the script window.");
			// Only the first completion matters; later ones return at once.
			core.NavigationCompleted += (_, e) => {
				if (ready.Task.IsCompleted)
					return;
				if (e.IsSuccess)
					ready.TrySetResult();
				else
					Fail("The output page could not load: " + e.WebErrorStatus);
			};
			core.NavigateToString(Page);
		} catch (Exception ex) {
			Fail(ex.Message + " If the WebView2 Runtime is missing, run AlriMexSetup.exe to install it.");
		}
	}

	/// <summary>
	/// Faulting ready makes pending and future queued jobs skip their scripts. The label is brought
	/// to the front so it stays visible above the browser.
	/// </summary>
	private void Fail(string message) {
		if (IsDisposed || failed)
			return;
		failed = true;
		ready.TrySetException(new InvalidOperationException(message));
		Label reason = new() { Dock = DockStyle.Top, AutoSize = true, Text = message,
			Padding = new Padding(6), ForeColor = Color.DarkRed };
		Controls.Add(reason);
		reason.BringToFront();
	}

	/// <summary>
	/// Non-object and malformed messages are ignored. A single message may carry several keys, and
	/// each key is handled on its own.
	/// </summary>
	private void Receive(CoreWebView2WebMessageReceivedEventArgs e) {
		try {
			using JsonDocument message = JsonDocument.Parse(e.WebMessageAsJson);
			if (message.RootElement.ValueKind != JsonValueKind.Object)
				return;
			if (message.RootElement.TryGetProperty("selection", out JsonElement selection)
				&& selection.TryGetInt32(out int length))
				HasSelection = length > 0;
			if (message.RootElement.TryGetProperty("focus", out _))
				Activated?.Invoke();
			if (message.RootElement.TryGetProperty("link", out JsonElement link)
				&& link.ValueKind == JsonValueKind.String)
				LinkClicked?.Invoke(link.GetString()!);
		} catch (JsonException) {
		}
	}

	/// <summary>
	/// previous is captured before queue is replaced, which keeps the jobs in call order. Failures
	/// of earlier jobs, a faulted ready and script errors are all swallowed, so the returned task
	/// never faults and one failure does not stop later scripts.
	/// </summary>
	private Task Enqueue(string script) {
		Task previous = queue;
		return queue = Job();
		async Task Job() {
			try {
				await previous;
			} catch {
			}
			try {
				await ready.Task;
				if (IsDisposed || browser.IsDisposed)
					return;
				await browser.CoreWebView2!.ExecuteScriptAsync(script);
			} catch {
			}
		}
	}

	/// <summary>
	/// Returns the tail at the time of the call, so work enqueued afterwards is not included.
	/// </summary>
	internal Task SettledAsync() => queue;

	/// <summary>
	/// A JSON string is also a valid JavaScript string literal, so HTML can be passed as a script
	/// argument.
	/// </summary>
	private static string Json(string s) => JsonSerializer.Serialize(s);
	private static string Escape(string? s) => WebUtility.HtmlEncode(s ?? "");

	internal static string TextHtml(string s) => Url.Replace(Escape(s),
		m => "<a href=\"" + m.Value + "\">" + m.Value + "</a>");

	/// <summary>
	/// Lines that start with "&gt; " or "+ ", or that are just "&gt;", are escaped and shown as
	/// prompts without link detection. Every line, including the last, ends with "\n".
	/// </summary>
	internal static string TranscriptHtml(string? transcript) {
		StringBuilder html = new();
		foreach (string line in (transcript ?? "").Replace("\r", "").Split('\n')) {
			if (line.StartsWith("> ", StringComparison.Ordinal)
				|| line.StartsWith("+ ", StringComparison.Ordinal) || line == ">")
				html.Append("<span class=\"prompt\">").Append(Escape(line)).Append("</span>\n");
			else
				html.Append(TextHtml(line)).Append('\n');
		}
		return html.ToString();
	}

	/// <summary>
	/// Stores s unchanged in text, including any "\r" characters.
	/// </summary>
	internal void AppendText(string? s) {
		if (string.IsNullOrEmpty(s))
			return;
		text.Append(s);
		Enqueue("append(" + Json(TextHtml(s)) + ")");
	}

	/// <summary>
	/// A null or empty transcript still adds one "\n", because Split returns one empty line.
	/// </summary>
	internal void AppendTranscript(string? transcript) {
		string normalized = (transcript ?? "").Replace("\r", "");
		foreach (string line in normalized.Split('\n'))
			text.Append(line).Append('\n');
		Enqueue("append(" + Json(TranscriptHtml(normalized)) + ")");
	}

	/// <summary>
	/// Builds the HTML by extension. SVG is sanitised and embedded as an img with the class that
	/// the context menu looks for. PDF goes into an iframe. Any other file is loaded as an image
	/// and re-encoded as PNG. File and decoding errors reach the caller.
	/// </summary>
	internal void AppendChart(FileInfo file) {
		string html, path;
		if (".svg".Equals(file.Extension, StringComparison.OrdinalIgnoreCase)) {
			ReportVectorPicture vector = RResultsParser.VectorPicture(File.ReadAllText(file.FullName));
			string data = Convert.ToBase64String(Encoding.UTF8.GetBytes(Sanitised(vector.Svg)));
			html = "<img class=\"svg-chart\" width=\"" + vector.Width
				+ "\" height=\"" + vector.Height + "\" alt=\"" + Escape(file.Name)
				+ "\" src=\"data:image/svg+xml;base64," + data + "\">";
		} else if (".pdf".Equals(file.Extension, StringComparison.OrdinalIgnoreCase)) {
			html = "<iframe class=\"pdf\" title=\"" + Escape(file.Name)
				+ "\" src=\"data:application/pdf;base64,"
				+ Convert.ToBase64String(File.ReadAllBytes(file.FullName))
				+ "#toolbar=0&navpanes=0&view=FitH\"></iframe>";
		} else {
			using Image image = Image.FromFile(file.FullName);
			using MemoryStream buffer = new();
			image.Save(buffer, System.Drawing.Imaging.ImageFormat.Png);
			html = "<img width=\"" + image.Width + "\" height=\"" + image.Height + "\" alt=\""
				+ Escape(file.Name) + "\" src=\"data:image/png;base64,"
				+ Convert.ToBase64String(buffer.ToArray()) + "\">";
		}
		path = new Uri(file.FullName).AbsoluteUri;
		text.Append("\nChart: ").Append(file.Name).Append(" (").Append(path).Append(")\n");
		Enqueue("append(" + Json("\n<div class=\"chart\"><a href=\"" + path
			+ "\">Chart: " + Escape(file.Name) + "</a></div>" + html + "\n") + ")");
	}

	/// <summary>
	/// The length limit follows the error message: 20,000,000 bytes in base64 is 26,666,668
	/// characters, plus the 26-character prefix, which is under 27,000,000. The page script draws
	/// the image on a white canvas at up to 2×, with the longer side capped at 4096. For example,
	/// 800×600 becomes 1600×1200, and 3000×1000 becomes 4096×1365.
	/// </summary>
	internal async Task CopySvgChartAsync(string sourceUri) {
		if (sourceUri?.StartsWith(SvgDataPrefix, StringComparison.OrdinalIgnoreCase) != true
			|| sourceUri.Length > 27_000_000)
			throw new InvalidDataException("Choose an embedded SVG chart smaller than 20 MB.");
		// Waits for pending appends and clears so that the image search sees the current page.
		await SettledAsync();
		await Ready;
		JsonDocument raster = JsonDocument.Parse(await browser.CoreWebView2!.ExecuteScriptAsync(@"(()=>{
  const image=[...document.images].find(i=>i.classList.contains('svg-chart')&&i.getAttribute('src')===" + Json(sourceUri) + @");
  if(!image||!image.complete||!image.naturalWidth||!image.naturalHeight)return null;
  let png=null;
  try {
    const canvas=document.createElement('canvas'),scale=Math.min(2,4096/Math.max(image.naturalWidth,image.naturalHeight));
    canvas.width=Math.max(1,Math.round(image.naturalWidth*scale));canvas.height=Math.max(1,Math.round(image.naturalHeight*scale));
    const context=canvas.getContext('2d');context.fillStyle='white';context.fillRect(0,0,canvas.width,canvas.height);
    context.drawImage(image,0,0,canvas.width,canvas.height);png=canvas.toDataURL('image/png');
  } catch {} // The original SVG remains useful if raster conversion is unavailable.
  return {png,alt:image.alt};
})()"));
		try {
			// A null result means the image is gone or has not finished loading.
			if (raster.RootElement.ValueKind != JsonValueKind.Object)
				throw new InvalidOperationException("The chart is no longer available.");
			// The SVG is decoded again from the data URI and sanitised before it is parsed.
			byte[] sourceBytes = Convert.FromBase64String(sourceUri.Substring(SvgDataPrefix.Length));
			if (sourceBytes.Length > 20_000_000)
				throw new InvalidDataException("The SVG chart is too large to copy.");
			ReportVectorPicture vector = RResultsParser
				.VectorPicture(Sanitised(Encoding.UTF8.GetString(sourceBytes)));
			string alt = raster.RootElement.GetProperty("alt").GetString() ?? "R chart";
			string? png = raster.RootElement.GetProperty("png").GetString();
			// The PNG is dropped if it is missing, is not a PNG data URI or is too long. The other
			// formats are still published.
			if (png?.StartsWith("data:image/png;base64,", StringComparison.Ordinal) != true)
				png = null;
			if (png is not null && png.Length > 27_000_000)
				png = null;
			// Falls back to the unflattened SVG if flattening makes it larger than 20,000,000
			// bytes.
			string fragment = FlattenedGlyphs(vector.Svg);
			if (Encoding.UTF8.GetByteCount(fragment) > 20_000_000)
				fragment = vector.Svg;
			string plainSvg = PlainSized(fragment, vector.Width, vector.Height);
			DataObject data = new();
			data.SetData("AlriMex.ReportFragment.HTML.v1", false, fragment);
			if (png is not null) {
				// Keeps the aspect ratio, with the width capped at 640. For example, a 1000×500
				// chart gets a style of 640×320 px and attributes of 480×240. Math.Max guards
				// against a zero width.
				int width = Math.Min(640, vector.Width);
				int height = (int)Math.Round((double)vector.Height * width / Math.Max(1, vector.Width));
				data.SetData(DataFormats.Html, ReportClipboard.EncodeHtml("<img width=\""
					+ (int)Math.Round(width * 0.75) + "\" height=\"" + (int)Math.Round(height * 0.75) + "\" alt=\"" + Escape(alt)
					+ "\" style=\"width:" + width + "px;height:" + height + "px\" src=\""
					+ png + "\">"));
			}
			data.SetData(DataFormats.UnicodeText, alt);
			ReportClipboard.Publish(data, plainSvg, png);
		} finally {
			// Disposed in finally, because the checks above can throw.
			raster.Dispose();
		}
	}

	// Emit explicit outer dimensions; `auto` depends on an outer width cascade.
	internal static string PlainSized(string svg, int width, int height) {
		// Matches the first <svg opening tag whose attributes are all quoted. If there is no
		// match, the input is returned unchanged.
		Match match = Regex.Match(svg ?? "", @"<svg(?=[\s/>])(?:\s+[^\s=/>]+\s*=\s*(?:""[^""]*""|'[^']*'))*\s*/?>");
		if (!match.Success)
			return svg;
		string element = match.Value;
		// Groups 2 and 3 are the viewBox width and height. For example, viewBox="0 0 504 360"
		// gives "504" and "360". Without a match, the integer arguments are used.
		Match box = Regex.Match(element, @"\sviewBox\s*=\s*([""'])\s*[-+\d.eE]+[\s,]+[-+\d.eE]+[\s,]+([+\d.eE]+)[\s,]+([+\d.eE]+)\s*\1");
		string numericWidth = box.Success ? box.Groups[2].Value : width.ToString(CultureInfo.InvariantCulture);
		string numericHeight = box.Success ? box.Groups[3].Value : height.ToString(CultureInfo.InvariantCulture);
		int sized = 0;
		// The leading \s stops attributes such as stroke-width from matching. Each quoted width or
		// height is rewritten and counted.
		element = Regex.Replace(element, @"(\s(?:width|height)\s*=\s*)(?:""[^""]*""|'[^']*')",
			m => (sized++, m.Groups[1].Value + "\"" + (m.Groups[1].Value.Contains("width") ? numericWidth : numericHeight) + "\"").Item2);
		// If neither attribute is present, both are inserted before the tag's terminator, for
		// either ">" or "/>".
		if (sized == 0) {
			string terminator = element.EndsWith("/>", StringComparison.Ordinal) ? "/>" : ">";
			element = element[..^terminator.Length].TrimEnd()
				+ " width=\"" + numericWidth + "\" height=\"" + numericHeight + "\"" + terminator;
		} else if (sized != 2)
			return svg; // avoid replacing embedded parameters with an ambiguous outer size
		// Puts the rewritten tag back in place of the original.
		return svg[..match.Index] + element + svg[(match.Index + match.Length)..];
	}

	// Inline referenced text glyphs as translated groups.
	internal static string FlattenedGlyphs(string? svg) {
		// An SVG without <use elements is returned as it is.
		if (string.IsNullOrEmpty(svg) || !svg.Contains("<use", StringComparison.Ordinal))
			return svg!;
		Dictionary<string, string> glyphs = new(StringComparer.Ordinal);
		// The lazy match ends at the first </g>, so a glyph containing a nested <g would be cut
		// short; such glyphs are skipped. A later glyph with the same id overwrites an earlier
		// one.
		foreach (Match glyph in Regex.Matches(svg, "<g\\s+id=\"(glyph-[^\"]+)\"\\s*>(.*?)</g>",
			RegexOptions.Singleline)) {
			string content = glyph.Groups[2].Value.Trim();
			if (!content.Contains("<g", StringComparison.Ordinal))
				glyphs[glyph.Groups[1].Value] = content;
		}
		if (glyphs.Count == 0)
			return svg;
		// Matches only self-closing use elements with href, x and y in that order. For example,
		// <use xlink:href="#glyph-0-1" x="10" y="20"/> becomes <g transform="translate(10
		// 20)">…</g>. Empty glyphs are removed, and unknown ids are left as they are.
		return Regex.Replace(svg,
			"<use\\s+(?:xlink:)?href=\"#(glyph-[^\"]+)\"\\s+x=\"([-+\\d.eE]+)\"\\s+y=\"([-+\\d.eE]+)\"\\s*/>",
			reference => glyphs.TryGetValue(reference.Groups[1].Value, out string? content)
				? content.Length == 0 ? ""
					: "<g transform=\"translate(" + reference.Groups[2].Value + " "
						+ reference.Groups[3].Value + ")\">" + content + "</g>"
				: reference.Value);
	}

	// Strips scripts, event handler attributes and javascript: links from SVG.
	internal static string Sanitised(string svg) {
		// Paired script elements are removed first, then self-closing ones.
		svg = Regex.Replace(svg, "<script\\b[\\s\\S]*?</script\\s*>", "", RegexOptions.IgnoreCase);
		svg = Regex.Replace(svg, "<script\\b[^>]*/>", "", RegexOptions.IgnoreCase);
		svg = Regex.Replace(svg, "\\s+on\\w+\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s>]+)", "",
			RegexOptions.IgnoreCase);
		// Empties the javascript: value but keeps the opening quote, so the attribute stays
		// well-formed.
		svg = Regex.Replace(svg, "(href\\s*=\\s*[\"'])\\s*javascript:[^\"']*", "$1",
			RegexOptions.IgnoreCase);
		return svg;
	}

	/// <summary>
	/// text and HasSelection reset at once. The page is cleared through the queue, so it keeps its
	/// order with appends that are still pending.
	/// </summary>
	internal void Clear() {
		text.Clear();
		HasSelection = false;
		Enqueue("clearAll()");
	}

	internal Task SelectAllAsync() => Enqueue("selectAll()");

	/// <summary>
	/// Waits for queued work so the selection reflects pending changes. Returns "" if the page
	/// never became ready.
	/// </summary>
	internal async Task<string> SelectedTextAsync() {
		await SettledAsync();
		if (ready.Task.Status != TaskStatus.RanToCompletion || IsDisposed || browser.IsDisposed)
			return "";
		return JsonSerializer.Deserialize<string>(
			await browser.CoreWebView2!.ExecuteScriptAsync("getSelection().toString()")) ?? "";
	}

	internal async Task CopyAsync() {
		string selected = await SelectedTextAsync();
		// An empty selection leaves the clipboard unchanged.
		if (selected.Length > 0)
			Clipboard.SetText(selected);
	}
}
