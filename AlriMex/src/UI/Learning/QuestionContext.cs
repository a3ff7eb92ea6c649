/*
 * Freezes the set of documents a learner approved for one tutor question and exposes them to the
 * tutor as function tools. The constructor captures script text and output, worksheet versions and
 * the sharing revision. Check compares live state against those captures and runs before and after
 * each read or calculation, so closing, editing or rescoping a document aborts the request. Tools
 * builds the tool list from the document kinds present and the guidance and script-only flags.
 * CallAsync validates arguments against that same list before dispatching. Worksheet reads
 * register datasets that CalculateAsync re-reads and compares before running the engine and
 * appending to the report.
 */
using SpreadsheetGear;
using SpreadsheetGear.Windows.Forms;
using AlriMex.Configuration;
using AlriMex.Templates;
using AlriMex.UI.HtmlHelp;
using AlriMex.UI.Scripting;
using AlriMex.UI.Reporting;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace AlriMex.UI.Learning;
internal sealed class QuestionContext
{
    /// <summary>
    /// Empty when guidanceOnly, so Overview lists nothing and every document-based tool is left out
    /// of Tools.
    /// </summary>
    private readonly AlriMexForm[] documents;
    /// <summary>
    /// Worksheet versions keyed by Id; ToDictionary throws if two grids share an Id, and Check
    /// indexes this for every grid in documents.
    /// </summary>
    private readonly Dictionary<string, int> versions;
    private readonly AISharingConsent? sharing;
    /// <summary>
    /// Revision captured at construction, or 0 without sharing; Check throws if the live revision
    /// differs.
    /// </summary>
    private readonly int sharingRevision;
    private readonly ChatGPTTutor? tutor;
    private readonly bool guidanceOnly;
    private readonly CancellationToken token;
    private readonly bool scriptOnly;
    internal string RSource { get; }
    /// <summary>
    /// Rebuilt on each read from every dataset registered so far by alrimex_read_data, one R block
    /// per dataset.
    /// </summary>
    internal string RData => string.Join("\n", datasets.Values.Select(d => ConversationRScript.Dataset(d.Node)));
    /// <summary>
    /// Script snapshots are built once in the constructor, so later edits to a script are not seen
    /// by the tutor.
    /// </summary>
    private readonly Dictionary<string, JsonNode> scripts = new();
    /// <summary>
    /// Filled only by CaptureReportsAsync; a report not captured there cannot be read with
    /// alrimex_read_document.
    /// </summary>
    private readonly Dictionary<string, JsonObject> reports = new();
    /// <summary>
    /// Keyed by a random GUID handed out per read; each entry keeps the grid and the approved read
    /// result for later comparison.
    /// </summary>
    private readonly Dictionary<string, (frmSpreadsheetGear Grid, JsonObject Node)> datasets = new();
    /// <summary>
    /// Engine runs keyed by dataset, operation, agreement and studyType, so repeats of one request
    /// share a task.
    /// </summary>
    private readonly Dictionary<string, Task<JsonNode>> calculations = new();
    internal QuestionContext(IEnumerable<AlriMexForm> documents, bool scriptOnly, CancellationToken token, AISharingConsent? sharing = null, ChatGPTTutor? tutor = null, bool guidanceOnly = false)
    {
        // Runs the tutor's policy check with the same flag Check uses, before any state is
        // captured.
        tutor?.CheckPolicy(!guidanceOnly);
        this.tutor = tutor;
        this.guidanceOnly = guidanceOnly;
        this.documents = guidanceOnly ? Array.Empty<AlriMexForm>() : documents.ToArray();
        this.token = token;
        this.scriptOnly = scriptOnly;
        this.sharing = guidanceOnly ? null : sharing;
        sharingRevision = this.sharing?.Revision ?? 0;
        // Only R scripts are joined, separated by a blank line; with none the result is an empty
        // string.
        RSource = string.Join("\n\n", this.documents.OfType<frmScript>().Where(s => s.LearningLanguage == "R").Select(s => s.LearningScript));
        versions = this.documents.OfType<frmSpreadsheetGear>().ToDictionary(g => g.Id(), g => g.LearningVersion);
        // The script keeps its first 12000 characters and the output its last 8000, so a
        // 10000-character output keeps characters 2000 to 9999 and sets truncated.
        foreach (frmScript script in this.documents.OfType<frmScript>()) scripts[script.Id()] = new JsonObject
        {
            ["documentId"] = script.Id(), ["title"] = script.Text, ["kind"] = LearningService.Kind(script), ["language"] = script.LearningLanguage,
            ["script"] = LearningJson.Limit(script.LearningScript, 12000), ["output"] = script.LearningOutput.Length <= 8000 ? script.LearningOutput : script.LearningOutput[^8000..],
            ["truncated"] = script.LearningScript.Length > 12000 || script.LearningOutput.Length > 8000, ["running"] = script.LearningRunning, ["snapshot"] = true
        };
    }
    internal void Check()
    {
        // Cancellation is checked first so a cancelled question fails before any document state is
        // inspected.
        token.ThrowIfCancellationRequested();
        tutor?.CheckPolicy(!guidanceOnly);
        if (sharing != null && sharing.Revision != sharingRevision) throw new OperationCanceledException("The shared data scope changed. Confirm sharing again before sending.");
        foreach (AlriMexForm document in documents)
        {
            // A document that was disposed or detached from its MDI parent invalidates the whole
            // approval.
            if (document.IsDisposed || document.MdiParent == null) throw new InvalidOperationException("A shared document closed. Send again to choose the current context.");
            // Any worksheet edit changes LearningVersion, so one edited grid cancels every call in
            // this question.
            if (document is frmSpreadsheetGear grid && grid.LearningVersion != versions[document.Id()]) throw new InvalidOperationException("The worksheet changed after confirmation. Review it and confirm sharing for a new question.");
        }
    }
    internal JsonObject Overview()
    {
        Check();
        // Worksheet info is added only for grids; the sharing note switches to the
        // conversation-only text when no documents were approved.
        return new JsonObject { ["documents"] = new JsonArray(documents.Select(d => (JsonNode)new JsonObject { ["documentId"] = d.Id(), ["title"] = d.Text, ["kind"] = LearningService.Kind(d), ["worksheet"] = d is frmSpreadsheetGear g ? g.LearningInfo() : null }).ToArray()), ["sharing"] = documents.Length == 0 ? "Question and conversation only. No open document metadata or content is shared." : "Only these documents are approved for this question. Script/output are fixed snapshots. Worksheet reads are bounded and reject changes." };
    }
    internal JsonObject InitialContext(int limit = 28000)
    {
        JsonObject node = Overview();
        node["scripts"] = new JsonArray(scripts.Values.Select(s => s.DeepClone()).ToArray());
        // Only the first captured report is inlined. Other reports are reachable through
        // alrimex_read_document.
        if (reports.Count > 0) node["currentReport"] = reports.Values.First().DeepClone();
        // If the serialized context exceeds the limit, scripts and the report are dropped while
        // the overview stays, and the flag tells the tutor to fetch details with tools.
        if (node.ToJsonString().Length > limit) { node.Remove("scripts"); node.Remove("currentReport"); node["readDetailsWithTools"] = true; }
        return node;
    }

    internal async Task CaptureReportsAsync(string? resultId = null)
    {
        Check();
        foreach (frmReportWebView report in documents.OfType<frmReportWebView>())
        {
            // Check runs again after each awaited snapshot because the user can close or edit
            // documents while it completes.
            reports[report.Id()] = await ReportAIContext.SnapshotAsync(report, resultId);
            Check();
        }
    }
    /// <summary>
    /// Builds a function descriptor whose schema lists the required names and rejects properties
    /// not declared.
    /// </summary>
    private static JsonObject Tool(string name, string description, JsonObject properties, params string[] required) => new()
    {
        ["type"] = "function", ["name"] = name, ["description"] = description,
        ["inputSchema"] = new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = new JsonArray(required.Select(s => (JsonNode)s).ToArray()), ["additionalProperties"] = false }
    };
    private static JsonObject StringType => new() { ["type"] = "string" };
    /// <summary>
    /// ValidArgument enforces the minimum, so negative sheet or column indexes are refused before
    /// any read.
    /// </summary>
    private static JsonObject IntegerType => new() { ["type"] = "integer", ["minimum"] = 0 };
    internal JsonArray Tools
    {
        get
        {
            // Tools is rebuilt on every get; method help is always offered, and CallAsync rejects
            // any name missing from this list.
            JsonArray tools = new(Tool("alrimex_method_help", "Read bundled method help using a AlriMex operation ID, never a path or URL.", new JsonObject { ["operation"] = StringType }, "operation"));
            if (guidanceOnly) return tools;
            // Inserted at index 0 so the workspace listing comes first.
            tools.Insert(0, Tool("alrimex_workspace", "List only documents approved for this question.", new JsonObject()));
            if (documents.OfType<frmSpreadsheetGear>().Any()) tools.Add(Tool("alrimex_read_data", "Read literal worksheet rows from one approved workbook, preserving blanks and text. Use its documentId from alrimex_workspace; titles can repeat. The result identifies the workbook and worksheet. Row numbers are 1-based; columns/sheetIndex 0-based. At most 32 columns and 4,000 cells. Never silently sampled. Exclude heading rows explicitly when calculating.", new JsonObject { ["documentId"] = StringType, ["sheetIndex"] = IntegerType, ["firstRow"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 }, ["lastRow"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 }, ["columns"] = new JsonObject { ["type"] = "array", ["items"] = IntegerType, ["minItems"] = 1, ["maxItems"] = 32 } }, "documentId"));
            if (documents.Any(d => d is frmScript or frmReportWebView)) tools.Add(Tool("alrimex_read_document", "Read approved script/output snapshot or report. Does not run or edit code.", new JsonObject { ["documentId"] = StringType }, "documentId"));
            if (!scriptOnly && documents.OfType<frmSpreadsheetGear>().Any()) tools.Add(Tool("alrimex_open_analysis", "Open a documented analysis in AlriMex for the learner to select options and run. This does not itself calculate results.", new JsonObject { ["operation"] = StringType, ["documentId"] = StringType }, "operation", "documentId"));
            // Operation and studyType are enums, so ValidArgument refuses any value outside
            // TutorCalculation.Allowed or the three study types.
            if (!scriptOnly && documents.OfType<frmSpreadsheetGear>().Any()) tools.Add(Tool("alrimex_run_analysis", "Run the unchanged AlriMex engine on a datasetId from an approved read in this question. Adds the real output and Continue in R record to the active report. Exclude headings; preserve missing rows. For contingency tables ask which study design applies and supply studyType explicitly. Uses normal default options; open the analysis form for other options. Never supply values or code.", new JsonObject { ["datasetId"] = StringType, ["operation"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(TutorCalculation.Allowed.Select(s => (JsonNode)s).ToArray()) }, ["agreement"] = new JsonObject { ["type"] = "boolean" }, ["studyType"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray((JsonNode)"casecontrol", (JsonNode)"cohort", (JsonNode)"neither") } }, "datasetId", "operation"));
            return tools;
        }
    }

    internal async Task<JsonNode> CallAsync(string name, JsonObject arguments)
    {
        Check();
        JsonNode? tool = Tools.FirstOrDefault(t => LearningJson.GetString(t, "name") == name);
        if (tool == null) throw new InvalidOperationException("This action is not available for this question.");
        JsonNode schema = tool["inputSchema"]!;
        // Every supplied argument must be a declared property that passes ValidArgument, and every
        // required name must be present and non-null.
        if (arguments.Any(p => schema["properties"]![p.Key] is not JsonObject spec || !ValidArgument(p.Value, spec)) || LearningJson.GetArray(schema, "required").Any(p => arguments[p.GetValue<string>()] == null)) throw new ArgumentException("Invalid tool arguments.");
        if (name == "alrimex_workspace") return Overview();
        if (name == "alrimex_method_help") return MethodHelp(LearningJson.GetString(arguments, "operation"));
        if (name == "alrimex_run_analysis")
        {
            // A datasetId is valid only if this context issued it from an earlier
            // alrimex_read_data call.
            if (!datasets.TryGetValue(LearningJson.GetString(arguments, "datasetId"), out (frmSpreadsheetGear Grid, JsonObject Node) approved)) throw new InvalidOperationException("Read an approved range for this question first; datasetId is not valid here.");
            string key = LearningJson.GetString(arguments, "datasetId") + ":" + LearningJson.GetString(arguments, "operation") + ":" + LearningJson.GetBool(arguments, "agreement") + ":" + LearningJson.GetString(arguments, "studyType");
            // Identical requests share one cached task, so a repeated or concurrent call with the
            // same dataset, operation, agreement and studyType reuses one engine run and adds one
            // report item. A run that failed is replaced by a new one when the request repeats.
            if (!calculations.TryGetValue(key, out Task<JsonNode>? job) || job.IsFaulted || job.IsCanceled) calculations[key] = job = CalculateAsync(approved.Grid, approved.Node, arguments);
            // Check after the await catches changes made during the run; the clone keeps the
            // caller from mutating the cached result.
            JsonNode? result = await job; Check(); return result.DeepClone();
        }
        // The remaining tools resolve documentId only among approved documents, compared by Id.
        AlriMexForm document = documents.FirstOrDefault(d => d.Id() == LearningJson.GetString(arguments, "documentId")) ?? throw new InvalidOperationException("That document was not approved for this question.");
        if (name == "alrimex_read_data" && document is frmSpreadsheetGear grid)
        {
            // The read result is checked, given a fresh GUID, and stored before rCode is added, so
            // the stored node holds the dataset without the R code.
            JsonObject qualified = grid.LearningRead(arguments);
            Check();
            string id = Guid.NewGuid().ToString("N");
            qualified["datasetId"] = id;
            datasets[id] = (grid, (JsonObject)qualified.DeepClone());
            qualified["rCode"] = ConversationRScript.Dataset(qualified);
            return qualified;
        }
        if (name == "alrimex_read_document")
        {
            // Script snapshots win over reports; an unmatched document falls through to the final
            // throw.
            if (scripts.TryGetValue(document.Id(), out JsonNode? script)) return script.DeepClone();
            if (reports.TryGetValue(document.Id(), out JsonObject? report)) return report.DeepClone();
        }
        if (name == "alrimex_open_analysis" && !scriptOnly && document is frmSpreadsheetGear)
        {
            ((frmMain)document.MdiParent).OpenLearningAnalysis(LearningJson.GetString(arguments, "operation"), document);
            return new JsonObject { ["state"] = "awaiting_user_input", ["message"] = "The method is opening. No calculation has been completed by this tool." };
        }
        throw new InvalidOperationException("This document does not support that action.");
    }
    private async Task<JsonNode> CalculateAsync(frmSpreadsheetGear grid, JsonObject data, JsonObject arguments)
    {
        // Check runs here as well because this task can start from CallAsync after other awaits.
        Check();
        frmMain main = (frmMain)grid.MdiParent;
        void Compare()
        {
            Check();
            // Do a fresh bounded read at the decision point and compare it with the approved qualified data.
            JsonObject fresh = grid.LearningRead(new JsonObject { ["sheetIndex"] = LearningJson.GetInt(data, "sheetIndex"), ["firstRow"] = LearningJson.GetInt(data, "firstRow"), ["lastRow"] = LearningJson.GetInt(data, "lastRow"), ["columns"] = new JsonArray(LearningJson.GetArray(data, "columns").Select(c => (JsonNode)LearningJson.GetInt(c, "index")).ToArray()) });
            JsonObject approved = (JsonObject)data.DeepClone();
            approved.Remove("datasetId");
            // datasetId is removed because the fresh read never contains it; any changed cell then
            // fails DeepEquals.
            if (!JsonNode.DeepEquals(approved, fresh)) throw new InvalidOperationException("The selected data changed after it was read. Review sharing again before calculating.");
        }
        Compare();
        // Refuses to start while another operation or tutor calculation is running in the same
        // main window.
        if (main.InOperation || main.LearningCalculationRunning) throw new InvalidOperationException("Finish or stop the current analysis before running another.");
        TutorCalculation calculation = new(LearningJson.GetString(arguments, "operation"), data, grid.WorkbookPath, LearningJson.GetBool(arguments, "agreement"), LearningJson.GetString(arguments, "studyType"), SdApplication.SoleInstance, token);
        // Set before the run and cleared in finally, so a failed or cancelled run never leaves the
        // window marked busy.
        main.LearningCalculationRunning = true;
        try
        {
            // The engine runs on the thread pool with the question's token.
            await Task.Run(calculation.Run, token);
            // Compares again because the worksheet may have changed while the engine ran.
            Compare();
            frmReportWebView report = main.SelectedReportWindow as frmReportWebView ?? throw new InvalidOperationException("Open an HTML report to receive the result.");
            // Compare is passed in so the report can re-check the data just before the result is
            // inserted.
            string item = await report.AppendLearningResultAsync(calculation.Html, LearningJson.GetString(arguments, "operation"), calculation.Record, Compare);
            JsonNode? record = JsonNode.Parse(calculation.Record);
            // Charts become [Chart], remaining tags become spaces and entities are decoded, giving
            // plain text for the chat.
            string chat = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(calculation.Html, "<svg\\b[^>]*>.*?</svg>", "[Chart]", RegexOptions.IgnoreCase | RegexOptions.Singleline), "<[^>]+>", " "));
            return new JsonObject { ["state"] = "completed", ["operation"] = LearningJson.GetString(arguments, "operation"), ["datasetId"] = LearningJson.GetString(arguments, "datasetId"), ["reportId"] = report.Id(), ["itemId"] = item, ["text"] = LearningJson.Limit(chat, 24000), ["values"] = record?["values"]?.DeepClone(), ["warnings"] = calculation.Warnings, ["hasSVG"] = calculation.Html.Contains("<svg"), ["continueInR"] = true };
        }
        finally { main.LearningCalculationRunning = false; }
    }
    internal static async Task<string> ReportTextAsync(frmReportWebView report)
    {
        await report.LearningReport.Ready;
        string raw = await report.LearningReport.Browser.CoreWebView2.ExecuteScriptAsync("document.getElementById('results').innerText");
        // ExecuteScriptAsync returns a JSON-encoded value, so it is parsed to get the raw string;
        // a null parse gives "".
        return JsonNode.Parse(raw)?.GetValue<string>() ?? "";
    }
    /// <summary>
    /// Enum, if present, must match exactly; strings are capped at 200 characters; integers must
    /// fit int and meet minimum; arrays must respect minItems and maxItems, each item checked
    /// against items. For example, columns [0,3] pass, [-1] fails, and an unlisted type fails.
    /// </summary>
    private static bool ValidArgument(JsonNode value, JsonObject spec) => (spec["enum"] is not JsonArray choices || choices.Any(c => JsonNode.DeepEquals(c, value))) && (LearningJson.GetString(spec, "type") == "string" && value is JsonValue s && s.TryGetValue(out string? t) && t.Length <= 200 || LearningJson.GetString(spec, "type") == "boolean" && value is JsonValue b && b.TryGetValue(out bool _) || LearningJson.GetString(spec, "type") == "integer" && value is JsonValue i && i.TryGetValue(out int n) && n >= LearningJson.GetInt(spec, "minimum") || LearningJson.GetString(spec, "type") == "array" && value is JsonArray a && a.Count >= LearningJson.GetInt(spec, "minItems") && a.Count <= LearningJson.GetInt(spec, "maxItems", int.MaxValue) && a.All(v => ValidArgument(v, (JsonObject)spec["items"]!)));
    internal static JsonObject MethodHelp(string operation)
    {
        if (!TemplateFactory.Operations.TryGetValue(operation, out Operation? method)) throw new ArgumentException("Choose a documented AlriMex operation.");
        // Prefers the help URL and falls back to the numeric CHM id.
        string? topic = method.HelpContext?.Url ?? method.HelpContext?.ChmId.ToString();
        HelpCatalog catalog = new(SDConfiguration.HelpDirectory);
        Uri? page = catalog.Resolve(topic) ?? throw new IOException("This method's help is unavailable.");
        // The resolved path is unescaped and stripped of its leading slash so it combines as a
        // path relative to the help directory.
        string html = File.ReadAllText(Path.Combine(catalog.Directory, Uri.UnescapeDataString(page.AbsolutePath).TrimStart('/')));
        // Script, style and svg blocks are removed with their content through the matching
        // closing-tag backreference; other tags become spaces.
        html = Regex.Replace(Regex.Replace(html, "<(script|style|svg)\\b[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline), "<[^>]+>", " ");
        return new JsonObject { ["operation"] = operation, ["text"] = LearningJson.Limit(WebUtility.HtmlDecode(html), 18000), ["boundedExcerpt"] = true };
    }
}
