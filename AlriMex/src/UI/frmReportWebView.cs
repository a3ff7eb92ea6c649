namespace AlriMex.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using AlriMex.R;
using AlriMex.Templates;
using AlriMex.UI.Reporting;
using AlriMex.UI.WebReports;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// A report window: the results of analyses, one entry each, shown by the page in Report/. The
/// entries and their run records are kept here too, so the report is saved from the window's own
/// state.
/// </summary>
internal sealed class frmReportWebView : AlriMexForm, IReport
{
    private const string Origin = "https://report.alrimex.invalid";
    private static int reports;
    private readonly List<Entry> entries = [];
    private readonly TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string? path;
    private bool pageReady;

    /// <summary>One result: its id, title, operation, HTML, help topic and run record.</summary>
    internal sealed record Entry(string Id, string Title, string Operation, string Html, int HelpContextId, string? Record);

    internal WebView2 Browser { get; } = new() { Dock = DockStyle.Fill };

    internal IReadOnlyList<Entry> Entries => entries;

    /// <summary>The record of an entry as the tutor reads it: its id, title, operation and run record.</summary>
    internal JsonElement EntryRecord(string resultId) =>
        JsonSerializer.SerializeToElement(entries.Where(e => e.Id == resultId).Select(e => new { id = e.Id, title = e.Title, operation = e.Operation, record = e.Record }).FirstOrDefault());

    internal string? SelectedEntryId { get; private set; }

    internal ReportView LearningReport { get; }

    internal frmReportWebView()
    {
        Text = "Report " + ++reports;
        ClientSize = new Size(800, 600);
        LearningReport = new ReportView(this, ready.Task);
        Controls.Add(Browser);
        _ = InitializePageAsync();
    }

    /// <summary>
    /// An old report saved as RTF, as one entry: each picture marker becomes its PNG or JPEG
    /// picture, or a placeholder naming a format the page can't show.
    /// </summary>
    internal static frmReportWebView OpenLegacy(string path)
    {
        var document = LegacyReport.Read(path);
        var html = document.html;
        foreach (var picture in document.pictures)
            html = html.Replace(picture.marker, picture.format is "png" or "jpeg"
                ? "<img src=\"data:image/" + picture.format + ";base64," + picture.data + "\" width=\"" + Math.Round(picture.width) + "\" height=\"" + Math.Round(picture.height) + "\" alt=\"Picture\">"
                : "<span class=\"picture-unsupported\">[" + picture.format.ToUpperInvariant() + " picture, not shown]</span>");
        var report = new frmReportWebView { Text = Path.GetFileNameWithoutExtension(path) };
        report.Add(Path.GetFileName(path), "LegacyReport", html, 0, null);
        return report;
    }

    private async System.Threading.Tasks.Task InitializePageAsync()
    {
        await Browser.EnsureCoreWebView2Async();
        var core = Browser.CoreWebView2!;
        core.SetVirtualHostNameToFolderMapping(new Uri(Origin).Host, Path.Combine(AppContext.BaseDirectory, "Report"), CoreWebView2HostResourceAccessKind.DenyCors);
        core.NavigationStarting += (_, e) => e.Cancel = !e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal);
        core.WebMessageReceived += (_, e) =>
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var type = message.RootElement.GetProperty("type").GetString();
            if (type == "ready")
            {
                pageReady = true;
                ready.TrySetResult(true);
                Post(new { type = "entries", entries = entries.Select(entry => new { id = entry.Id, html = entry.Html }) });
            }
            else if (type == "select") SelectedEntryId = message.RootElement.GetProperty("id").GetString();
        };
        core.Navigate(Origin + "/index.html");
    }

    private void Post(object message)
    {
        if (pageReady) Browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    public void AppendRenderable(IRenderable renderable, int helpContextId, Operation operation, object run) =>
        Add(operation.Title, operation.Name, new HtmlRenderer(SdApplication.SoleInstance).Render(renderable), helpContextId, (run as OperationRun)?.Record);

    private string Add(string title, string operation, string html, int helpContextId, string? record)
    {
        var entry = new Entry("result-" + (entries.Count + 1), title, operation, html, helpContextId, record);
        entries.Add(entry);
        Post(new { type = "append", id = entry.Id, html });
        return entry.Id;
    }

    /// <summary>A result the tutor calculated; <paramref name="recheck"/> refuses it when its data changed meanwhile.</summary>
    internal Task<string> AppendLearningResultAsync(string html, string operation, string? recordJson, Action recheck)
    {
        recheck();
        var title = TemplateFactory.Operations.TryGetValue(operation, out var found) ? found.Title : operation;
        return Task.FromResult(Add(title, operation, html, found?.HelpContext.ChmId ?? 0, recordJson));
    }

    /// <summary>Copies the selected entry (else the last) as HTML and text; its chart goes as SVG with text as outlines, or as PNG.</summary>
    internal override void EditCopy()
    {
        if ((entries.FirstOrDefault(e => e.Id == SelectedEntryId) ?? entries.LastOrDefault()) is not { } entry) return;
        var data = new DataObject();
        data.SetData(DataFormats.Html, ReportClipboard.EncodeHtml(entry.Html));
        data.SetData(DataFormats.UnicodeText, WebUtility.HtmlDecode(Regex.Replace(entry.Html, "<[^>]+>", " ")).Trim());
        var svg = Regex.Match(entry.Html, "<svg\\b.*?</svg>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        var png = Regex.Match(entry.Html, "data:image/png;base64,[A-Za-z0-9+/=]+");
        ReportClipboard.Publish(data, svg.Success ? OfficeSvg.ForClipboard(svg.Value) : null, png.Success ? png.Value : null);
    }

    /// <summary>The report as a page of its own, each entry a section with its result id.</summary>
    internal string Document() =>
        "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(Text) + "</title></head><body>\n<div id=\"results\">\n"
        + string.Concat(entries.Select(entry => "<section class=\"report-entry\" data-result-id=\"" + entry.Id + "\">\n" + entry.Html + "</section>\n"))
        + "</div>\n</body></html>\n";

    internal override bool SaveContents() => path == null ? SaveAsContents() : Save(path);

    internal override bool SaveAsContents()
    {
        using var dialog = new SaveFileDialog { Filter = "Web page (*.htm)|*.htm|Jupyter notebook (*.ipynb)|*.ipynb", DefaultExt = "htm", FileName = Text + ".htm" };
        return dialog.ShowDialog(this) == DialogResult.OK && Save(dialog.FileName);
    }

    /// <summary>Writes the report as a page, or as a Jupyter notebook when the name ends in .ipynb.</summary>
    internal bool Save(string target)
    {
        var notebook = Path.GetExtension(target).Equals(".ipynb", StringComparison.OrdinalIgnoreCase);
        try
        {
            File.WriteAllText(target, notebook
                ? ReportNotebook.Write(Snapshot(), Text, Read, typeof(frmReportWebView).Assembly.GetName().Version!.ToString())
                : Document(), new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            MessageBox.Show(this, "The report could not be saved: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (notebook) return true;
        path = Path.GetFullPath(target);
        Text = Path.GetFileNameWithoutExtension(target);
        return true;
    }

    /// <summary>The report in the form the notebook export reads: its entries, each with its HTML as one report cell and its run record.</summary>
    internal JsonElement Snapshot() => JsonSerializer.SerializeToElement(new JsonObject
    {
        ["version"] = 1, ["reportHtml"] = Document(), ["revision"] = entries.Count,
        ["engineVersion"] = typeof(TemplateFactory).Assembly.GetName().Version!.ToString(),
        ["entries"] = new JsonArray([.. entries.Select(entry => (JsonNode)new JsonObject
        {
            ["id"] = entry.Id, ["title"] = entry.Title, ["operation"] = entry.Operation, ["html"] = entry.Html, ["helpContextId"] = entry.HelpContextId,
            ["cells"] = new JsonArray(new JsonObject { ["source"] = entry.Html }), ["record"] = entry.Record == null ? null : JsonNode.Parse(entry.Record),
        })]),
    });

    /// <summary>
    /// The values a run's frame pointer names, read from the open worksheet window of its
    /// workbook; a column no longer where it was is looked for nearby by its values' hash.
    /// </summary>
    private FrameValues? Read(FramePointer pointer)
    {
        var grid = MdiParent?.MdiChildren.OfType<frmSpreadsheetGear>().FirstOrDefault(g => string.Equals(g.WorkbookPath ?? g.Text, pointer.Path, StringComparison.OrdinalIgnoreCase));
        var sheet = grid?.Workbook.Worksheets.FirstOrDefault(w => w.Name == pointer.Sheet);
        if (sheet == null) return new FrameValues { Unavailable = "open " + (pointer.File ?? "its workbook") + " with its sheet " + pointer.Sheet };
        object?[] Values(int column, ColumnPointer at) => [.. Enumerable.Range(at.FirstRow - 1, at.LastRow - at.FirstRow + 1)
            .Select(row => sheet.Cells[row, column - 1].Value is var value && value is "" || value is double number && RunRecord.Missing(number) ? null : value)];
        var frame = new FrameValues();
        foreach (var column in pointer.Columns)
        {
            var found = ColumnLocator.Find(column, index => index > 16384 ? null
                : ((column.HasTitle && column.FirstRow > 1 ? sheet.Cells[column.FirstRow - 2, index - 1].Value as string : null) ?? "", RunRecord.Hash(Values(index, column))));
            frame.Columns.Add(new ColumnValues { Title = column.Title, Values = Values(found ?? column.Column, column), Moved = found != null && found != column.Column, Changed = found == null });
        }
        return frame;
    }

    /// <summary>A notebook's report: each section's cells become its HTML, images from their attachments.</summary>
    internal static frmReportWebView FromNotebook(ReportNotebookImport.ImportPlan plan)
    {
        var report = new frmReportWebView { Text = plan.Title };
        foreach (var entry in plan.Entries.EnumerateArray())
        {
            var html = new StringBuilder();
            foreach (var cell in entry.GetProperty("cells").EnumerateArray())
            {
                var source = cell.GetProperty("source").GetString()!;
                if (cell.TryGetProperty("attachments", out var attachments))
                    foreach (var attachment in attachments.EnumerateObject())
                        foreach (var image in attachment.Value.EnumerateObject().Take(1))
                            source = source.Replace("attachment:" + attachment.Name, "data:" + image.Name + ";base64," + (image.Name == "image/svg+xml"
                                ? Convert.ToBase64String(Encoding.UTF8.GetBytes(image.Value.GetString()!)) : image.Value.GetString()));
                var type = cell.GetProperty("cellType").GetString();
                // A markdown picture (a saved R output's image) is shown as the picture.
                if (type == "markdown")
                    source = Regex.Replace(source, @"!\[([^\]]*)\]\((data:image/[^)]+)\)", image => "<img src=\"" + Regex.Replace(image.Groups[2].Value, @"\s", "")
                        + "\" alt=\"" + WebUtility.HtmlEncode(image.Groups[1].Value) + "\">");
                html.Append(type == "raw" ? "<pre>" + WebUtility.HtmlEncode(source) + "</pre>" : source);
            }
            var record = entry.GetProperty("record");
            report.entries.Add(new Entry(entry.GetProperty("id").GetString()!, entry.GetProperty("title").GetString()!, entry.GetProperty("operation").GetString()!,
                html.ToString(), entry.GetProperty("helpContextId").GetInt32(), record.ValueKind == JsonValueKind.Null ? null : record.GetRawText()));
        }
        return report;
    }

    internal override void Print() => Browser.CoreWebView2?.ShowPrintUI();

    public override string Id() => path ?? base.Id();
}
