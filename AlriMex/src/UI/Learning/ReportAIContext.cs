/*
 * Builds a JSON snapshot of the learning report shown in a web view for AI context. It waits until
 * the view is ready, notes its revision, runs a page script that reads the visible results, then
 * adds a title and operation for each listed result from the view's records. It checks the
 * revision after the script and again after the record lookups, so a report that changes mid-read
 * raises an error rather than returning mixed data.
 */
using AlriMex.UI.WebReports;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AlriMex.UI.Learning;

internal static class ReportAIContext {
 internal static async Task<JsonObject> SnapshotAsync(frmReportWebView report,string? resultId = null) {
  // The revision taken here is compared after each awaited step below.
  var view=report.LearningReport; await view.Ready; long revision=view.Revision;
  // The focused entry is the one whose id matches, else the entry holding the selection anchor,
  // else the last entry. Text is capped at 18000 characters, the focused text at 6000, ids at 40
  // and chart labels at 2000, with flags marking each cut.
  string script=@"(()=>{
  const root=document.getElementById('results');
  if(!root)throw Error('The report is still loading. Please try again.');
  const entries=[...root.querySelectorAll('.report-entry')];
  const at=node=>{const el=node?.nodeType===1?node:node?.parentElement;const entry=el?.closest('.report-entry');return entry&&root.contains(entry)?entry:null;};
  const selected=entries.find(e=>e.dataset.resultId===RESULT_ID)||at(window.getSelection()?.anchorNode)||entries.at(-1);
  const text=root.innerText,focus=selected?.innerText||'';
  const charts=[...root.querySelectorAll('svg,img')].filter(e=>e.getClientRects().length&&getComputedStyle(e).visibility!=='hidden');
  const chartText=charts.map(e=>e.tagName.toLowerCase()==='svg'?[...e.querySelectorAll('text')].filter(t=>t.getClientRects().length&&getComputedStyle(t).visibility!=='hidden').map(t=>t.textContent).join(' '):(e.getAttribute('alt')||'')).join('\n');
  return {text:text.slice(0,18000),totalCharacters:text.length,textLimit:18000,truncated:text.length>18000,
    focusedResult:{id:selected?.dataset.resultId||'',text:focus.slice(0,6000),truncated:focus.length>6000},
    resultIDs:entries.slice(0,40).map(e=>e.dataset.resultId),resultCount:entries.length,resultsTruncated:entries.length>40,
    chartCount:charts.length,chartText:chartText.slice(0,2000),chartTextTruncated:chartText.length>2000,
    chartImagesIncluded:false,snapshot:true};
})()";
  // Serializing the id inserts it as a quoted, escaped JavaScript string; null becomes an empty
  // string.
  string raw=await view.Browser.CoreWebView2.ExecuteScriptAsync(script.Replace("RESULT_ID",JsonSerializer.Serialize(resultId??"")));
  var snapshot=JsonNode.Parse(raw) as JsonObject??throw new InvalidOperationException("The report could not be read. Please try again.");
  if(view.Revision!=revision) throw new InvalidOperationException("The report changed while it was read. Please send again.");
  snapshot["documentId"]=report.Id();snapshot["title"]=LearningJson.Limit(report.Text,200);snapshot["kind"]="report";
  var results=new JsonArray();
  foreach(var id in LearningJson.GetArray(snapshot,"resultIDs")) {
   // Each record lookup is awaited, so the report may change between iterations.
   var record=JsonNode.Parse((await view.RecordAsync(id!.GetValue<string>())).GetRawText())!;
   results.Add(new JsonObject{["id"]=id.DeepClone(),["title"]=LearningJson.Limit(LearningJson.GetString(record,"title"),200),["operation"]=LearningJson.GetString(record,"operation")});
        // The focused result gets the same title and operation as its entry in the list.
        if (LearningJson.GetString(snapshot["focusedResult"],"id")==id.GetValue<string>()){ snapshot["focusedResult"]!["title"]=LearningJson.Limit(LearningJson.GetString(record,"title"),200);snapshot["focusedResult"]!["operation"]=LearningJson.GetString(record,"operation");}
  }
  if(view.Revision!=revision) throw new InvalidOperationException("The report changed while it was read. Please send again.");
  // The raw id list is swapped for the enriched results array.
  snapshot.Remove("resultIDs");snapshot["results"]=results;snapshot["scope"]="Displayed report text and chart labels only. No chart pixels, hidden run records, original worksheet values or source file paths are included unless displayed in the report. The report may contain user edits.";
  return snapshot;
 }
}
