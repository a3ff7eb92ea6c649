namespace AlriMex.UI.Reporting;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using AlriMex.Templates;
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
    private string? path;
    private bool pageReady;

    /// <summary>One result: its id, title, operation, HTML, help topic and run record.</summary>
    internal sealed record Entry(string Id, string Title, string Operation, string Html, int HelpContextId, string? Record);

    internal WebView2 Browser { get; } = new() { Dock = DockStyle.Fill };

    internal IReadOnlyList<Entry> Entries => entries;

    internal string? SelectedEntryId { get; private set; }

    internal frmReportWebView()
    {
        Text = "Report " + ++reports;
        ClientSize = new Size(800, 600);
        Controls.Add(Browser);
        _ = InitializePageAsync();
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

    public void AppendRenderable(IRenderable renderable, int helpContextId, Operation operation, object run)
    {
        var html = new HtmlRenderer(SdApplication.SoleInstance).Render(renderable);
        var entry = new Entry("result-" + (entries.Count + 1), operation.Title, operation.Name, html, helpContextId, (run as OperationRun)?.Record);
        entries.Add(entry);
        Post(new { type = "append", id = entry.Id, html });
    }

    /// <summary>The report as a page of its own, each entry a section with its result id.</summary>
    internal string Document() =>
        "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(Text) + "</title></head><body>\n<div id=\"results\">\n"
        + string.Concat(entries.Select(entry => "<section class=\"report-entry\" data-result-id=\"" + entry.Id + "\">\n" + entry.Html + "</section>\n"))
        + "</div>\n</body></html>\n";

    internal override bool SaveContents() => path == null ? SaveAsContents() : Save(path);

    internal override bool SaveAsContents()
    {
        using var dialog = new SaveFileDialog { Filter = "Web page (*.htm)|*.htm", DefaultExt = "htm", FileName = Text + ".htm" };
        return dialog.ShowDialog(this) == DialogResult.OK && Save(dialog.FileName);
    }

    internal bool Save(string target)
    {
        try
        {
            File.WriteAllText(target, Document(), Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            MessageBox.Show(this, "The report could not be saved: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        path = Path.GetFullPath(target);
        Text = Path.GetFileNameWithoutExtension(target);
        return true;
    }

    internal override void Print() => Browser.CoreWebView2?.ShowPrintUI();

    public override string Id() => path ?? base.Id();
}
