namespace AlriMex.UI.Reporting;

using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

/// <summary>A report window as the tutor reads it: the page once loaded, its revision (one more each entry) and each entry's record.</summary>
internal sealed class ReportView(frmReportWebView report, Task ready)
{
    internal Task Ready => ready;
    internal long Revision => report.Entries.Count;
    internal WebView2 Browser => report.Browser;

    internal Task<JsonElement> RecordAsync(string resultId) => Task.FromResult(report.EntryRecord(resultId));
}
