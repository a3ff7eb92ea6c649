/*
 * Runs one supported statistical template operation without prompting anyone, taking its inputs
 * from a JSON description of a worksheet range. The constructor checks the operation, the dataset
 * flags and the design options, then deep-copies the dataset. Run starts a TemplateProcessor with
 * this object as host, and the processor calls back into it. FillParameter answers each prompt
 * from the dataset, the constructor options or defaults, and notes it in the captured run. Amend
 * and OutputReport add HTML and set Record, Warning collects messages, and Error throws. Every
 * callback checks the cancellation token first.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlriMex.Builtins;
using AlriMex.Data;
using AlriMex.Templates;
using AlriMex.TemplateProcessing;
using AlriMex.Utilities;
namespace AlriMex.UI.Learning;
sealed class TutorCalculation : ITemplateHost, IProgressBar, IDisposable
{
    /// <summary>
    /// Accepted operation names; the constructor also requires each one to exist in
    /// TemplateFactory.Operations.
    /// </summary>
    internal static readonly string[] Allowed = ["TPaired", "UnivariateSummary", "Chi2by2", "ExactFisher", "Wilcoxon", "TUnpaired", "Spearman", "Agreement", "Normality", "QuickSummary"];
    readonly JsonObject dataset;
    readonly string workbook;
    readonly bool agreement;
    readonly string studyType;
    readonly CancellationToken token;
    readonly ITemplateHost defaults;
    readonly System.Text.StringBuilder html = new();
    readonly List<string> warnings = [];
    /// <summary>
    /// Collects every answered prompt through Note and is passed to RunRecord.Write, so the record
    /// reflects exactly the inputs supplied.
    /// </summary>
    readonly OperationRun captured;
    internal string Html => html.ToString();
    /// <summary>
    /// Set by Amend or OutputReport while Run executes; Run writes it from captured only when it is
    /// still null afterwards.
    /// </summary>
    internal string? Record { get; private set; }
    /// <summary>
    /// Builds a new JsonArray on each read, so callers can attach it elsewhere without detaching it
    /// from this object.
    /// </summary>
    internal JsonArray Warnings => [.. warnings.Select(s => (JsonNode)JsonValue.Create(s)!)];
    public IDictionary<string, ParameterBag> SessionParametersPerOperation { get; } = new Dictionary<string, ParameterBag>();
    public ParameterBag SessionParametersAcrossOperations { get; } = new ParameterBag();
    internal TutorCalculation(string operation, JsonObject dataset, string workbook, bool agreement, string studyType, ITemplateHost defaults, CancellationToken token)
    {
        if (Array.IndexOf(Allowed, operation) < 0 || !TemplateFactory.Operations.TryGetValue(operation, out var op))
            throw new ArgumentException("Use a supported method, or open the analysis form to choose its options.");
        // The dataset must be marked complete and must not be flagged for errors or stale
        // formulas; a missing flag reads as false here.
        if (!LearningJson.GetBool(dataset, "complete") || LearningJson.GetBool(dataset, "hasErrors") || LearningJson.GetBool(dataset, "hasStaleFormulas"))
            throw new ArgumentException("Read a complete range without cell errors or stale formulas before calculating.");
        // Contingency tests need one of three explicit designs, while every other operation must
        // pass an empty string; for example, "cohort" with Spearman throws.
        if (operation is "Chi2by2" or "ExactFisher")
        {
            if (studyType is not ("casecontrol" or "cohort" or "neither"))
                throw new ArgumentException("Ask the learner which study design applies; supply studyType explicitly (casecontrol, cohort or neither).");
        }
        else if (studyType.Length > 0)
            throw new ArgumentException("Study design is only an option for a contingency table.");
        if (agreement && operation != "TPaired") throw new ArgumentException("The agreement option applies only to TPaired.");
        // A deep copy, so later edits to the caller's JsonObject cannot change what Frame and
        // FillParameter read.
        this.dataset = (JsonObject)dataset.DeepClone();
        this.workbook = workbook;
        this.agreement = agreement;
        this.studyType = studyType;
        this.defaults = defaults;
        this.token = token;
        captured = new OperationRun(op);
    }
    internal void Run()
    {
        token.ThrowIfCancellationRequested();
        // The processor calls back into this host for parameters, output, warnings and progress.
        ITemplateProcessor processor = new TemplateProcessing.TemplateProcessor(this);
        var result = processor.Execute(captured.Operation, new ParameterBag());
        token.ThrowIfCancellationRequested();
        // A null bag or empty HTML means no output step ran, so an empty result is never reported
        // as success.
        if (result?.ParameterBag is null || html.Length == 0) throw new InvalidOperationException("The analysis did not produce a complete result. Use its analysis form to review the data and options.");
        // ??= keeps a record already set by Amend or OutputReport and writes one from captured
        // only as a fallback.
        Record ??= RunRecord.Write(captured, result.ParameterBag);
    }
    /// <summary>
    /// Builds one DoubleVariable per JSON column, after checking the column count against the
    /// parameter's bounds, rows against any fixed length, and that there is at least one row.
    /// </summary>
    DataFrame Frame(FrameParameter parameter, ITemplateProcessor processor, ParameterBag context)
    {
        var columns = LearningJson.GetArray(dataset, "columns");
        int rows = LearningJson.GetInt(dataset, "rowCount");
        if (columns.Count < parameter.MinimumColumns(processor, context) || columns.Count > parameter.MaximumColumns(processor, context) || rows < 1 || (parameter.HasLength && rows != parameter.Length(processor, context)))
            throw new ArgumentException("The range dimensions do not match this method. Read the required columns and rows explicitly.");
        var frame = new DataFrame();
        foreach (var column in columns)
        {
            var values = LearningJson.GetArray(column, "values");
            // Every column must have exactly rowCount values; otherwise rows from different
            // columns would no longer line up.
            if (values.Count != rows) throw new ArgumentException("The range is incomplete; row alignment cannot be preserved.");
            var raw = values.Select(Number).ToArray();
            // In skip-missing mode the double.MinValue sentinels are dropped, so [1, "", 3]
            // becomes [1, 3]. Other modes keep the sentinel in place and preserve row alignment.
            if (parameter.DataAcquisitionMode == DataAcquisitionMode.NumericSkipMissing) raw = [.. raw.Where(n => n != double.MinValue)];
            frame.Variables.Add(new DoubleVariable(raw, LearningJson.GetString(column, "title"))
            {
                Origin = new WorksheetOrigin(workbook, LearningJson.GetString(dataset, "sheet"), LearningJson.GetInt(column, "index"), LearningJson.GetInt(dataset, "firstRow") - 1, rows, parameter.DataAcquisitionMode, false, false, 1)
            });
        }
        return frame;
    }
    /// <summary>
    /// Maps null or a blank string to the double.MinValue missing sentinel and a finite number to
    /// itself. Nonblank text, NaN, infinity and non-numeric JSON values all throw.
    /// </summary>
    static double Number(JsonNode? value)
    {
        if (value is null || value is JsonValue { } text && text.TryGetValue<string>(out var blank) && string.IsNullOrWhiteSpace(blank))
            return double.MinValue;
        if (value is JsonValue { } number && number.TryGetValue<double>(out var d) && (!double.IsNaN(d) && !double.IsInfinity(d))) return d;
        throw new ArgumentException("The range contains text or nonnumeric values. Exclude heading rows and select numeric data explicitly; blanks are kept as missing values.");
    }
    public Operation Operation { get; set; }
    public SDPreferences Preferences => defaults.Preferences;
    /// <summary>
    /// Combined entry is refused, and FillAndValidateCombinedParameters throws if it is reached
    /// anyway.
    /// </summary>
    public bool CanCombine(Parameter parameter) => false;
    public void PrepareParameter(ITemplateProcessor processor, Parameter parameter, ParameterBag context) => token.ThrowIfCancellationRequested();
    public ParameterBag FillAndValidateCombinedParameters(ITemplateProcessor processor, ParameterBag context) => throw new InvalidOperationException("Choose this method's options in the analysis form.");
    public ParameterBag FillParameter(ITemplateProcessor processor, Parameter parameter, ParameterBag context, bool shouldCombine)
    {
        token.ThrowIfCancellationRequested();
        // A parameter whose AcquireIfTrue condition is false gets an empty bag and is not noted.
        if (parameter.HasAcquireIfTrue && !parameter.AcquireIfTrue(processor, context)) return new ParameterBag();
        var bag = new ParameterBag();
        FilledParameter filled;
        switch (parameter)
        {
            case FrameParameter frame:
                filled = FilledParameterFactory.Input(Frame(frame, processor, context));
                break;
            case Double2By2Parameter table:
                var columns = LearningJson.GetArray(dataset, "columns");
                // Requires a strict 2×2 shape: two columns, rowCount 2, and two values in each
                // column.
                if (columns.Count != 2 || LearningJson.GetInt(dataset, "rowCount") != 2 || columns.Any(static c => LearningJson.GetArray(c, "values").Count != 2)) throw new ArgumentException("Read exactly two rows and two columns of counts, excluding headings.");
                // The order is top-left = column 0 row 0, top-right = column 1 row 0, bottom-left
                // = column 0 row 1, bottom-right = column 1 row 1, matching the names array below.
                var counts = new[] { Number(LearningJson.GetArray(columns[0], "values")[0]), Number(LearningJson.GetArray(columns[1], "values")[0]), Number(LearningJson.GetArray(columns[0], "values")[1]), Number(LearningJson.GetArray(columns[1], "values")[1]) };
                // Rejects blanks (the MinValue sentinel), negatives and fractions such as 2.5. It
                // also rejects an all-zero table, whose sum of 0 fails the positive-total check.
                if (counts.Any(n => (double.IsNaN(n) || double.IsInfinity(n)) || n == double.MinValue || n < 0 || n != Math.Truncate(n)) || counts.Sum() <= 0) throw new ArgumentException("A contingency table requires nonnegative whole counts, no missing cells, and a positive total.");
                var names = new[] { table.TopLeftName, table.TopRightName, table.BottomLeftName, table.BottomRightName };
                for (int i = 0; i < names.Length; i++) bag.AddInput(names[i], counts[i]);
                // The four counts go into one bag, so Note receives the bag with no single filled
                // value.
                captured.Note(parameter, parameter.Prompt(processor, context, parameter.Name), string.Empty, null, bag);
                return bag;
            case ConfidenceIntervalParameter confidence:
                // The user preference applies when both the parameter and the preferences allow a
                // default. Otherwise the parameter's default is used, and 0.95 when that is null.
                var value = confidence.CanDefault && Preferences.CanDefaultConfidenceInterval ? Preferences.DefaultConfidenceInterval : confidence.DefaultValue(processor, context) ?? .95D;
                filled = FilledParameterFactory.Input(value);
                break;
            case BooleanParameter check:
                // Only doAgreement comes from the constructor flag; other booleans use their
                // default, and a null default counts as false.
                var boolean = parameter.Name == "doAgreement" ? agreement : check.DefaultValue(processor, context) == true;
                filled = FilledParameterFactory.Input(boolean);
                break;
            case OptionParameter choice:
                // study_type takes the validated constructor value; any other option needs a
                // default or the run stops.
                var option = parameter.Name == "study_type" ? studyType : choice.DefaultValue(processor, context) ?? throw new InvalidOperationException("Choose the method's options in the analysis form.");
                filled = FilledParameterFactory.Input(option);
                break;
            case OptionsParameter choices:
                // Each option keeps its current Selected state under its own name, and nothing is
                // noted for it.
                foreach (var optionsOption in choices.Options) bag.AddInput(optionsOption.Name, optionsOption.Selected);
                return bag;
            default:
                // Any other parameter kind needs interactive input, so the run is aborted.
                throw new InvalidOperationException("This prompt requires the analysis form: " + parameter.Name);
        }
        bag.Add(parameter.Name, filled);
        captured.Note(parameter, parameter.Prompt(processor, context, parameter.Name), string.Empty, filled);
        return bag;
    }
    public ParameterBag Amend(IFillable options, ParameterBag context)
    {
        token.ThrowIfCancellationRequested();
        if (options is not SummaryStatisticsOptions text) throw new InvalidOperationException("These options require the analysis form.");
        // The summary text is HTML-encoded inside a pre block, and the record is written from the
        // context bag.
        html.Append("<pre>").Append(WebUtility.HtmlEncode(text.Text)).Append("</pre>");
        Record = RunRecord.Write(captured, context);
        return context;
    }
    public object? OutputReport(IRenderable renderable, Operation operation, object? preferredOutputLocation, object? run)
    {
        token.ThrowIfCancellationRequested();
        html.Append(new HtmlRenderer(this).Render(renderable));
        // If run is not an OperationRun this sets Record to null, and Run then falls back to
        // writing it from captured.
        Record = (run as OperationRun)?.Record;
        return null;
    }
    public void OutputFrame(DataFrame frame, bool keepSelection, bool isFormulae, string missingIndicator, PaneAndPosition preferredOutputLocation, RelativePosition defaultPosition) => throw new InvalidOperationException("The learning assistant cannot write to worksheets.");
    /// <summary>
    /// Hands out a new engine only for languages ScriptEngine reports it can handle; otherwise it
    /// returns null.
    /// </summary>
    public IScriptEngine? GetScriptEngine(string language) => ScriptEngine.CanHandle(language) ? new TemplateProcessing.ScriptEngine() : null;
    /// <summary>
    /// Answers with the initial value and never reports cancellation, so the template's default
    /// choice stands.
    /// </summary>
    public bool GetBoolean(string prompt, string title, bool initialValue, out bool cancelled)
    {
        token.ThrowIfCancellationRequested();
        cancelled = false;
        return initialValue;
    }
    /// <summary>
    /// Errors become exceptions that end Run, while warnings are kept for the Warnings array.
    /// </summary>
    public void Error(string message, string caption) => throw new InvalidOperationException(message);
    public void Warning(string message, string caption) => warnings.Add(message);
    public string pval(double p) => defaults.pval(p);
    public string pval_half(double p) => defaults.pval_half(p);
    public string RoundU(double amount) => defaults.RoundU(amount);
    /// <summary>
    /// The host serves as its own progress bar; Update returns the token's cancellation state, and
    /// Finish does nothing.
    /// </summary>
    public IProgressBar StartProgress(string operationDescription, bool provideProgress, bool display = true)
    {
        token.ThrowIfCancellationRequested();
        return this;
    }
    public bool Update(double fractionComplete) => token.IsCancellationRequested;
    public void Finish() { }
    public void Dispose() { }
}
