/*
 * Turns a saved report snapshot (JSON) into the text of an unexecuted Jupyter notebook in nbformat
 * 4.5. WriteNotebook checks the snapshot and writes a header note. For each section it writes
 * markdown cells holding the saved report cells, resolves the run record's inputs through
 * ResolveInputs, and wraps the R code from RScriptWriter in one unexecuted code cell. A single
 * Budget counts characters, values and JSON nodes for the whole export, so the limits apply to the
 * total and not to each section. The cache of resolved workbook frames is shared across sections,
 * so an identical pointer is read only once. Every deliberate failure is an
 * InvalidOperationException whose message begins "Cannot export", and Write uses that prefix to
 * tell these apart from other errors.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlriMex.R;
using AlriMex.Templates;

namespace AlriMex.UI.WebReports;

/// <summary>Exports a saved report as an unexecuted Jupyter notebook with native content and replay data.</summary>
internal static class ReportNotebook
{
    /// <summary>
    /// Cell ids and number conversions use the invariant culture, so the notebook text does not
    /// depend on the user's locale.
    /// </summary>
    private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// MaximumEntries is also reused as the longest allowed attachment name in ValidateAttachments.
    /// </summary>
    private const int MaximumEntries = 1000, MaximumCells = 20000, MaximumInputs = 20000, MaximumColumns = 20000;
    /// <summary>
    /// MaximumCharacters limits both the running text budget and the final serialized notebook,
    /// measured in characters and in UTF-8 bytes. MaximumValues limits the value count across all
    /// inputs and also the length of a single read column. MaximumNodes limits the JSON elements
    /// that Inspect visits.
    /// </summary>
    private const int MaximumCharacters = 90_000_000, MaximumValues = 5_000_000, MaximumNodes = 10_000_000;

    /// <summary>
    /// Messages that already begin with "Cannot export" pass through unchanged. JSON, format,
    /// overflow and argument exceptions, and any other InvalidOperationException, become one
    /// generic malformed-metadata message that keeps the original as its inner exception.
    /// </summary>
    internal static string Write(
        JsonElement snapshot, string title, Func<FramePointer, FrameValues?> read,
        string appVersion)
    {
        try { return WriteNotebook(snapshot, title, read, appVersion); }
        catch (Exception exception) when (exception is JsonException or FormatException or OverflowException or ArgumentException)
        { throw new InvalidOperationException("Cannot export a complete Jupyter notebook because report metadata are malformed. Reopen the report or rerun the affected analysis.", exception); }
        catch (InvalidOperationException exception) when (!exception.Message.StartsWith("Cannot export", StringComparison.Ordinal))
        { throw new InvalidOperationException("Cannot export a complete Jupyter notebook because report metadata are malformed. Reopen the report or rerun the affected analysis.", exception); }
    }

    /// <summary>
    /// Cells are produced in a fixed order: the header note first, then for each section its saved
    /// report cells, any notes about it, and then its R cell when it has a run record. Metadata for
    /// the whole report is built only after every section has passed.
    /// </summary>
    private static string WriteNotebook(
        JsonElement snapshot, string title, Func<FramePointer, FrameValues?> read,
        string appVersion)
    {
        RequireObject(snapshot, "the report snapshot");
        // The snapshot's version must be a JSON number that parses as the integer 1; a missing,
        // textual or other value is rejected.
        if (!snapshot.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int schema) || schema != 1)
            throw Failure("the report snapshot has an unsupported version", "Reopen the report in this version of AlriMex.");
        var entries = Array(snapshot, "entries", "the report snapshot");
        if (entries.GetArrayLength() > MaximumEntries)
            throw Failure("the report contains too many sections", "Export a smaller report.");
        string html = RequiredText(snapshot, "reportHtml", "the report snapshot");
        string? engineVersion = Text(snapshot, "engineVersion", "the report snapshot");
        // A single budget is shared by the snapshot text, every section and every input. Large
        // sections therefore add up toward the same caps.
        var budget = new Budget();
        budget.Text(html); budget.Text(engineVersion);
        // A blank or whitespace title becomes the default before it is budgeted and written into
        // both the header and the metadata.
        title = string.IsNullOrWhiteSpace(title) ? "AlriMex report" : title;
        budget.Text(title); budget.Text(appVersion);
        var cells = new JsonArray();
        var entryNodes = new JsonArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // The resolved map is keyed by Key(pointer). It is filled by ResolveInputs and read back
        // by the replay callback, so both must use the same key for the same pointer.
        var resolved = new Dictionary<string, ResolvedFrame>(StringComparer.Ordinal);
        int cellNumber = 0;
        // Cell ids are numbered from one with six digits, for example "alrimex-000001". The
        // counter is incremented before the limit check, so building the 20001st cell throws
        // before that cell is returned or added.
        JsonObject BaseCell(string type, string source, JsonObject metadata, JsonNode? attachments = null)
        {
            var cell = new JsonObject
            {
                ["id"] = "alrimex-" + (++cellNumber).ToString("D6", invariant),
                ["cell_type"] = type,
                ["metadata"] = new JsonObject { ["alrimex"] = metadata },
                ["source"] = source
            };
            // Code cells get a null execution_count and an empty outputs array, as nbformat
            // requires for code cells. Attachments are attached only to markdown cells.
            if (type == "code")
            {
                cell["execution_count"] = null;
                cell["outputs"] = new JsonArray();
            }
            else if (attachments != null) cell["attachments"] = attachments;
            if (cellNumber > MaximumCells)
                throw Failure("the notebook contains too many cells", "Export a smaller report.");
            return cell;
        }
        // Each export note records a SHA-256 digest of its own text. Notes without a section id,
        // such as the header, store a null entryId.
        void Note(string text, string? entryId = null) => cells.Add(BaseCell("markdown", text, new JsonObject
        {
            ["role"] = "export note",
            ["entryId"] = entryId,
            ["digest"] = Digest(text)
        }));
        // The title and app version are escaped by Markdown, so characters such as '#' or '*' in
        // them show as literal text.
        Note("# " + Markdown(title) + "\n\nExported from AlriMex" +
             (string.IsNullOrWhiteSpace(appVersion) ? "." : " " + Markdown(appVersion) + ".") +
             "\n\nThe report cells preserve saved report content, including native AlriMex results and your edits. The R cells contain data, recorded settings and available replay code; they have not been executed, and their outputs are empty. Run them with an R Jupyter kernel to produce new R results. Each R cell uses `local({ ... })` so its analysis variables do not leak into later cells. The complete HTML report, original run records and all resolved inputs are retained in the notebook's AlriMex metadata.");
        foreach (var entry in entries.EnumerateArray())
        {
            RequireObject(entry, "a report section");
            string id = RequiredText(entry, "id", "a report section");
            // An id must be 1 to 200 characters long and not already seen. ids.Add runs last, so
            // only ids with a valid length are recorded.
            if (id.Length == 0 || id.Length > 200 || !ids.Add(id))
                throw Failure("report section identifiers are missing or duplicated", "Reopen the report.");
            // A missing title falls back to "Analysis" and a missing operation to an empty string.
            // A present but non-string value still throws inside Text.
            string entryTitle = Text(entry, "title", "a report section") ?? "Analysis";
            string operation = Text(entry, "operation", "a report section") ?? "";
            string entryHtml = RequiredText(entry, "html", "a report section");
            budget.Text(entryTitle); budget.Text(operation); budget.Text(entryHtml);
            var content = Array(entry, "cells", "report section \"" + entryTitle + "\"");
            foreach (var record in content.EnumerateArray())
            {
                RequireObject(record, "a report cell");
                string source = RequiredText(record, "source", "a report cell");
                budget.Text(source);
                JsonNode? attachments = null;
                // Attachments are validated and counted against the budget before they are copied
                // into the cell.
                if (record.TryGetProperty("attachments", out var rawAttachments))
                {
                    ValidateAttachments(rawAttachments, budget);
                    attachments = Copy(rawAttachments);
                }
                cells.Add(BaseCell("markdown", source, new JsonObject
                {
                    ["role"] = "original AlriMex report",
                    ["entryId"] = id
                }, attachments));
            }
            // The metadata node is added first, so the code below can fill in record, datasets and
            // replay fields through entryNodes[^1].
            entryNodes.Add(new JsonObject
            {
                ["id"] = id,
                ["title"] = entryTitle,
                ["operation"] = operation,
                ["html"] = entryHtml,
                ["helpContextId"] = HelpContextId(entry)
            });
            // A section with no record, or a null one, keeps its report cells and gets a note but
            // no R cell. Its metadata shows a null record and no datasets.
            if (!entry.TryGetProperty("record", out var runRecord) || runRecord.ValueKind == JsonValueKind.Null)
            {
                entryNodes[^1]!["record"] = null;
                entryNodes[^1]!["datasets"] = new JsonArray();
                Note("**" + Markdown(entryTitle) + ":** This report section has no saved analysis run record. Its original report is included; its input data and R replay cannot be reconstructed.", id);
                continue;
            }
            RequireObject(runRecord, "the run record of \"" + entryTitle + "\"");
            // The run-record version is optional, but when present it must be the integer 1.
            if (runRecord.TryGetProperty("version", out var runVersion) &&
                (runVersion.ValueKind != JsonValueKind.Number || !runVersion.TryGetInt32(out int runSchema) || runSchema != 1))
                throw Failure("\"" + entryTitle + "\" has an unsupported run-record version", "Reopen it in the AlriMex version that created it.");
            // Inspect walks the whole record before anything is copied. It limits nesting depth,
            // rejects duplicate fields and non-finite numbers, and counts every node and string.
            // This also bounds the recursion of RejectIncompleteInput later on.
            Inspect(runRecord, budget, "the run record of \"" + entryTitle + "\"", 0);
            entryNodes[^1]!["record"] = Copy(runRecord);
            var datasets = new JsonArray();
            entryNodes[^1]!["datasets"] = datasets;
            var unavailableNotes = new List<string>();
            // ResolveInputs fills datasets, adds any newly read frames to resolved, and appends a
            // label to unavailableNotes for each column that has no saved hash.
            ResolveInputs(runRecord, entryTitle, datasets, resolved, read, budget, unavailableNotes);
            RScript replay;
            // RScriptWriter asks for data through this callback. The callback finds the cached
            // frame by key, copies the cached column numbers onto the pointer it was given, and
            // returns the normalized values.
            try { replay = RScriptWriter.Write(runRecord, entryTitle,
                pointer =>
                {
                    if (!resolved.TryGetValue(Key(pointer), out var match))
                        throw Failure("an input of \"" + entryTitle + "\" could not be matched to its resolved dataset", "Rerun the analysis and export the new report.");
                    for (int column = 0; column < pointer.Columns.Count; column++)
                        pointer.Columns[column].Column = match.Pointer.Columns[column].Column;
                    return match.Values;
                }); }
            catch (Exception exception) { throw new InvalidOperationException("Cannot export the R replay for \"" + entryTitle + "\". Rerun the analysis or repair its saved run record. " + exception.Message, exception); }
            // A replay that reports missing data stops the whole export rather than producing a
            // notebook with a partial section.
            if (replay.DataUnavailable)
                throw Failure("the R replay for \"" + entryTitle + "\" is missing input data", "Open the unchanged original workbook, or rerun the analysis and export its new report.");
            entryNodes[^1]!["hasRecipe"] = replay.HasRecipe;
            entryNodes[^1]!["replayDetail"] = replay.Detail;
            // Without a recipe the code cell is still written, holding data and settings only, and
            // a note placed just before it explains this.
            if (!replay.HasRecipe)
                Note("**" + Markdown(entryTitle) + ":** An R analysis recipe is unavailable for this method. The following unexecuted cell contains the available data and settings for your own analysis." +
                     (string.IsNullOrEmpty(replay.Detail) ? "" : " " + Markdown(replay.Detail)), id);
            // Distinct keeps the same column label from producing repeated notes when more than
            // one input lists it.
            foreach (string name in unavailableNotes.Distinct(StringComparer.Ordinal))
                Note("**Input provenance:** The saved record has no verification hash for " + Markdown(name) + " in **" + Markdown(entryTitle) + "**. The included workbook values could not be checked against the original analysis.", id);
            // CRLF becomes LF, trailing newlines are dropped, and each line is indented two spaces
            // inside local({ ... }). For example, "x <- 1\r\ny\r\n" becomes the lines "x <- 1" and
            // "y", and then "local({\n  x <- 1\n  y\n})\n".
            var replayLines = replay.Text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            string code = "# Generated R replay; nothing in this cell has been executed.\nlocal({\n" + string.Join("\n", replayLines.Select(line => "  " + line)) + "\n})\n";
            budget.Text(code);
            cells.Add(BaseCell("code", code, new JsonObject
            {
                ["role"] = "unexecuted R replay",
                ["entryId"] = id,
                ["hasRecipe"] = replay.HasRecipe
            }));
        }
        // The "alrimex" metadata keeps the full report HTML and, for each section, its copied run
        // record and resolved datasets.
        var notebook = new JsonObject
        {
            ["version"] = 1,
            ["application"] = "AlriMex",
            ["appVersion"] = appVersion ?? "",
            ["title"] = title,
            ["reportHtml"] = html,
            ["execution"] = "R was not run during export. Report cells contain original native AlriMex output.",
            ["cellScope"] = "Each R replay is wrapped in local({ ... }) to isolate its analysis variables.",
            ["valueEncoding"] = "RunRecord JSON: numbers, text (including ISO 8601 dates), boolean flags, and null for missing values. Date strings retain their original encoding; no date type is guessed from text.",
            ["entries"] = entryNodes
        };
        if (engineVersion != null) notebook["engineVersion"] = engineVersion;
        // The revision is optional. When present it must be a number that fits in a 64-bit
        // integer, and its raw JSON is copied as it stands.
        if (snapshot.TryGetProperty("revision", out var revision))
        {
            if (revision.ValueKind != JsonValueKind.Number || !revision.TryGetInt64(out _))
                throw Failure("the report revision is malformed", "Reopen the report.");
            notebook["revision"] = Copy(revision);
        }
        // The kernelspec names the IRkernel kernel "ir", so Jupyter offers an R kernel when the
        // notebook opens.
        string serialized = new JsonObject
        {
            ["nbformat"] = 4, ["nbformat_minor"] = 5,
            ["metadata"] = new JsonObject
            {
                ["kernelspec"] = new JsonObject { ["name"] = "ir", ["display_name"] = "R", ["language"] = "R" },
                ["language_info"] = new JsonObject { ["name"] = "R" },
                ["alrimex"] = notebook
            },
            ["cells"] = cells
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // Both lengths are checked because non-ASCII text takes more UTF-8 bytes than UTF-16
        // characters, so either measure may be the first to exceed the limit.
        if (serialized.Length > MaximumCharacters || Encoding.UTF8.GetByteCount(serialized) > MaximumCharacters)
            throw Failure("the notebook would exceed the 90 MB limit that AlriMex opens", "Export fewer analyses together, or a smaller input selection.");
        return serialized;
    }

    /// <summary>
    /// Adds one dataset node per input to datasets, in input order, and fills it according to the
    /// input's kind. Frame inputs come from the record's held data when present; otherwise they are
    /// read from the workbook through read, with results shared via cache. Labels for columns
    /// without a saved hash go to unverified.
    /// </summary>
    private static void ResolveInputs(
        JsonElement record, string title, JsonArray datasets,
        Dictionary<string, ResolvedFrame> cache, Func<FramePointer, FrameValues?> read,
        Budget budget, List<string> unverified)
    {
        if (!record.TryGetProperty("parameters", out var parameters))
            throw Failure("the run record of \"" + title + "\" has no parameters object", "Rerun the analysis and export the new report.");
        RequireObject(parameters, "the settings of \"" + title + "\"");
        // Any "omitted" or "truncated" flag set to true anywhere in the parameters stops the
        // export, because the replay would then run on partial settings.
        RejectIncompleteInput(parameters, "the settings of \"" + title + "\"");
        // When the record has no "data" property, storedData stays the default element, whose kind
        // is Undefined. The frame branch below therefore skips held data.
        JsonElement storedData = default;
        if (record.TryGetProperty("data", out storedData))
            RequireObject(storedData, "the held data of \"" + title + "\"");
        if (!record.TryGetProperty("inputs", out var inputs) || inputs.ValueKind != JsonValueKind.Array || inputs.GetArrayLength() > MaximumInputs)
            throw Failure("the inputs array of \"" + title + "\" is missing, malformed or too large", "Rerun the analysis and export the new report.");
        // Two frame inputs may not use the same held key, since both would then silently receive
        // one set of columns.
        var usedStoredNames = new HashSet<string>(StringComparer.Ordinal);
        int inputIndex = 0;
        foreach (var input in inputs.EnumerateArray())
        {
            RequireObject(input, "an input of \"" + title + "\"");
            string name = RequiredText(input, "name", "an input of \"" + title + "\"");
            string kind = RequiredText(input, "kind", "input \"" + name + "\"");
            string context = "\"" + title + "\", input \"" + name + "\"";
            RejectIncompleteInput(input, context);
            var node = new JsonObject
            {
                ["inputIndex"] = inputIndex++,
                ["name"] = name,
                ["kind"] = kind,
                ["originalInput"] = Copy(input)
            };
            // The node is added before the kind-specific checks. A later failure aborts the whole
            // export, so a half-filled node never reaches the notebook.
            datasets.Add(node);
            if (kind == "frame")
            {
                ValidatePointer(input, context);
                var pointer = FramePointer.From(input);
                // The held-data key falls back to the input name when "held" is absent.
                string storedName = Text(input, "held", context) ?? name;
                if (!usedStoredNames.Add(storedName))
                    throw Failure(context + " reuses an ambiguous held-data key", "Rerun the analysis and export the new report.");
                var columns = new JsonArray();
                node["columns"] = columns;
                // Held columns are matched to the pointer's columns by position, not by name, so
                // their count must equal the pointer's column count exactly.
                if (storedData.ValueKind == JsonValueKind.Object && storedData.TryGetProperty(storedName, out var columnValues))
                {
                    RequireObject(columnValues, "the held values for " + context);
                    var properties = columnValues.EnumerateObject().ToArray();
                    if (properties.Length != pointer.Columns.Count)
                        throw Failure(context + " has incomplete held columns", "Rerun the analysis and export the new report.");
                    node["storedData"] = "Original values held with the saved run";
                    for (int i = 0; i < properties.Length; i++)
                    {
                        ValidateValues(properties[i].Value, context, budget);
                        // Held JSON values are converted to doubles, strings, booleans and nulls,
                        // so they hash in the same form as values normalized from the workbook.
                        VerifyHash(pointer.Columns[i], JsonValues(properties[i].Value), context);
                        columns.Add(new JsonObject { ["title"] = properties[i].Name, ["values"] = Copy(properties[i].Value) });
                    }
                    continue;
                }
                // The key is the pointer's JSON serialization. An identical pointer in a later
                // input or section reuses the first read and skips calling read again.
                string key = Key(pointer);
                if (!cache.TryGetValue(key, out var resolvedState))
                {
                    FrameValues? frame;
                    // A null read delegate yields a null frame, which is reported below as an
                    // unreadable input.
                    try { frame = read?.Invoke(pointer); }
                    catch (Exception exception) { throw new InvalidOperationException("Cannot export a complete Jupyter notebook: " + context + " could not be read. Open the unchanged original workbook, or rerun the analysis. " + exception.Message, exception); }
                    // The reader's Unavailable detail is appended in parentheses only when it is
                    // not blank.
                    if (frame == null || !string.IsNullOrEmpty(frame.Unavailable))
                        throw Failure(context + " could not be read" + (string.IsNullOrWhiteSpace(frame?.Unavailable) ? "" : " (" + frame!.Unavailable + ")"),
                            "Open the unchanged original workbook, or rerun the analysis and export its new report.");
                    if (frame.Columns.Count != pointer.Columns.Count)
                        throw Failure(context + " returned incomplete columns", "Open the unchanged original workbook, or rerun the analysis.");
                    var normalized = new FrameValues();
                    for (int column = 0; column < frame.Columns.Count; column++)
                    {
                        var source = frame.Columns[column];
                        if (source?.Values == null)
                            throw Failure(context + " returned an incomplete column", "Open the unchanged original workbook, or rerun the analysis.");
                        // A column the reader flags as changed is reported like a hash mismatch,
                        // with a prompt to restore the original workbook.
                        if (source.Changed)
                            throw Changed(context, source.Title ?? pointer.Columns[column].Title);
                        if (source.Values.Length > MaximumValues)
                            throw Failure(context + " contains too many values", "Export a smaller input selection.");
                        // Values are normalized before hashing, so the saved hash is compared
                        // against the same value forms that go into the notebook.
                        var values = source.Values.Select(value => Normalize(value, context)).ToArray();
                        VerifyHash(pointer.Columns[column], values, context);
                        normalized.Columns.Add(new ColumnValues
                        {
                            Title = source.Title ?? pointer.Columns[column].Title,
                            Values = values,
                            Moved = source.Moved
                        });
                    }
                    // A frame is cached only after every column has passed, so a failed read never
                    // leaves a partial entry behind.
                    resolvedState = new ResolvedFrame { Pointer = pointer, Values = normalized };
                    cache.Add(key, resolvedState);
                }
                node["storedData"] = "Workbook values captured for this export; saved verification hashes were checked where present";
                node["resolvedPointer"] = System.Text.Json.JsonSerializer.SerializeToNode(resolvedState.Pointer);
                // Values are counted against the budget on every use, including cache hits,
                // because each use writes them into the metadata again.
                for (int column = 0; column < resolvedState.Values.Columns.Count; column++)
                {
                    var values = resolvedState.Values.Columns[column];
                    foreach (var item in values.Values)
                    {
                        budget.Value();
                        if (item is string text) budget.Text(text);
                    }
                    // Whether a column counts as verified depends on this input's own pointer
                    // hash. Unverified columns also get a provenance note in the section.
                    if (string.IsNullOrEmpty(pointer.Columns[column].Hash)) unverified.Add(name + ", column \"" + values.Title + "\"");
                    columns.Add(new JsonObject
                    {
                        ["title"] = values.Title,
                        ["values"] = System.Text.Json.JsonSerializer.SerializeToNode(values.Values),
                        ["moved"] = values.Moved,
                        ["verifiedAgainstRun"] = !string.IsNullOrEmpty(pointer.Columns[column].Hash)
                    });
                }
                continue;
            }
            // Entered data is stored in the record itself, so it is validated and copied without
            // reading the workbook.
            if (kind == "entered")
            {
                var columns = Array(input, "columns", context);
                ValidateColumns(columns, context, budget);
                node["storedData"] = "Original entered values held with the saved run";
                node["columns"] = Copy(columns);
                continue;
            }
            // Both nested kinds keep their frames under value.frames, and each frame is checked as
            // an array of titled value columns.
            if (kind == "frame2d" || kind == "covariance")
            {
                if (!input.TryGetProperty("value", out var nested))
                    throw Failure(context + " has no nested data", "Rerun the analysis and export the new report.");
                RequireObject(nested, context);
                var frames = Array(nested, "frames", context + " nested data");
                if (frames.GetArrayLength() > MaximumInputs)
                    throw Failure(context + " has too many nested frames", "Export a smaller analysis.");
                foreach (var frame in frames.EnumerateArray()) ValidateColumns(frame, context, budget);
                node["storedData"] = "Original nested values held with the saved run";
                node["frames"] = Copy(frames);
                continue;
            }
            // Counts must form a non-empty rectangle of numbers or nulls. For example,
            // [[1,2],[3,4]] passes. [[1,2],[3]] fails because its second row has length 1, not 2,
            // and a first row of length 0 fails because the width is then 0.
            if (kind == "table")
            {
                var counts = Array(input, "counts", context);
                int width = -1;
                if (counts.GetArrayLength() == 0)
                    throw Failure(context + " has no table counts", "Rerun the analysis.");
                foreach (var row in counts.EnumerateArray())
                {
                    ValidateValues(row, context, budget);
                    if (width < 0) width = row.GetArrayLength();
                    if (width == 0 || row.GetArrayLength() != width || row.GetArrayLength() == 0 || row.EnumerateArray().Any(v => v.ValueKind is not JsonValueKind.Number and not JsonValueKind.Null))
                        throw Failure(context + " has malformed table counts", "Rerun the analysis.");
                }
                if (input.TryGetProperty("columns", out var tableColumns)) ValidateColumns(tableColumns, context, budget);
                node["storedData"] = "Original table counts held with the saved run";
                node["counts"] = Copy(counts);
                continue;
            }
            // Any other kind must carry a "value", which is copied verbatim; Inspect has already
            // checked its shape and numbers.
            if (!input.TryGetProperty("value", out var value))
                throw Failure(context + " has no saved value", "Rerun the analysis and export the new report.");
            node["storedData"] = "Original input held with the saved run";
            node["value"] = Copy(value);
        }
    }

    /// <summary>
    /// Checks only the shape of a workbook pointer. Through Text, file, path, sheet and mode, and
    /// each column's title, sheet and hash, must be strings when present, but their absence is
    /// accepted.
    /// </summary>
    private static void ValidatePointer(JsonElement input, string context)
    {
        var columns = Array(input, "columns", context);
        if (columns.GetArrayLength() == 0 || columns.GetArrayLength() > MaximumColumns)
            throw Failure(context + " names no usable workbook columns", "Rerun the analysis.");
        foreach (var required in new[] { "file", "path", "sheet", "mode" }) Text(input, required, context);
        foreach (var column in columns.EnumerateArray())
        {
            RequireObject(column, context + " column");
            // Workbook column numbers must be integers of at least 1.
            if (!column.TryGetProperty("column", out var c) || c.ValueKind != JsonValueKind.Number || !c.TryGetInt32(out int index) || index < 1)
                throw Failure(context + " has an invalid column pointer", "Rerun the analysis.");
            var rows = Array(column, "rows", context);
            // rows must hold exactly two integers, and the first must be at least 1.
            if (rows.GetArrayLength() != 2 || rows[0].ValueKind != JsonValueKind.Number || rows[1].ValueKind != JsonValueKind.Number ||
                !rows[0].TryGetInt32(out int first) || first < 1 || !rows[1].TryGetInt32(out int last))
                throw Failure(context + " has an invalid row pointer", "Rerun the analysis.");
            foreach (var required in new[] { "title", "sheet", "hash" }) Text(column, required, context);
            if (column.TryGetProperty("hasTitle", out var hasTitle) && hasTitle.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Failure(context + " has a malformed title flag", "Rerun the analysis.");
        }
    }

    /// <summary>
    /// Expects an array of at most MaximumColumns objects, each with an optional string title and a
    /// required values array.
    /// </summary>
    private static void ValidateColumns(JsonElement columns, string context, Budget budget)
    {
        if (columns.ValueKind != JsonValueKind.Array || columns.GetArrayLength() > MaximumColumns)
            throw Failure(context + " has malformed columns", "Rerun the analysis.");
        foreach (var column in columns.EnumerateArray())
        {
            RequireObject(column, context + " column");
            Text(column, "title", context);
            ValidateValues(Array(column, "values", context), context, budget);
        }
    }

    /// <summary>
    /// Each value is counted against the budget before its type is checked. Numbers must parse as
    /// finite doubles, and objects or arrays nested in a column are rejected.
    /// </summary>
    private static void ValidateValues(JsonElement values, string context, Budget budget)
    {
        if (values.ValueKind != JsonValueKind.Array)
            throw Failure(context + " has missing or malformed values", "Rerun the analysis.");
        foreach (var value in values.EnumerateArray())
        {
            budget.Value();
            if (value.ValueKind is not JsonValueKind.Number and not JsonValueKind.String and not JsonValueKind.True and not JsonValueKind.False and not JsonValueKind.Null)
                throw Failure(context + " has a malformed column value", "Rerun the analysis.");
            if (value.ValueKind == JsonValueKind.Number && (!value.TryGetDouble(out double number) || double.IsNaN(number) || double.IsInfinity(number)))
                throw Failure(context + " has an invalid numeric value", "Rerun the analysis.");
        }
    }

    /// <summary>
    /// A column with no saved hash is accepted unchecked. Otherwise the hash of the values must
    /// equal it, compared without regard to letter case.
    /// </summary>
    private static void VerifyHash(ColumnPointer pointer, object?[] values, string context)
    {
        if (!string.IsNullOrEmpty(pointer.Hash) && !string.Equals(RunRecord.Hash(values), pointer.Hash, StringComparison.OrdinalIgnoreCase))
            throw Changed(context, pointer.Title);
    }

    private static InvalidOperationException Changed(string context, string column) =>
        Failure(context + ", column \"" + column + "\", differs from the values used by the original analysis",
            "Restore the unchanged original workbook, or rerun the analysis with the current data and export its new report.");

    /// <summary>
    /// Turns reader values into the forms the R replay and the hash expect. Missing-value doubles
    /// and floats become null, small integer types become double, and long and ulong must convert
    /// exactly. DateTime becomes round-trip "o" text. Strings and booleans pass through; any other
    /// type fails.
    /// </summary>
    private static object? Normalize(object? value, string context) => value switch
    {
        null => null,
        double number => RunRecord.Missing(number) ? null : number,
        float number => RunRecord.Missing(number) ? null : (double)number,
        byte or sbyte or short or ushort or int or uint => Convert.ToDouble(value, invariant),
        long or ulong => ExactInteger(value, context),
        DateTime when value is DateTime date => date.ToString("o", invariant), // Explicit ISO 8601 text; not guessed from arbitrary strings.
        string or bool => value,
        _ => throw Failure(context + " returned an unsupported data value", "Rerun the analysis and export the new report.")
    };

    /// <summary>
    /// Converts to double and back in a checked cast, and equality proves the conversion lost
    /// nothing. For example, long 9007199254740993 becomes 9007199254740992.0 and casts back
    /// unequal. long.MaxValue becomes 9.223372036854776E18, whose checked cast overflows. Both
    /// cases end in the failure below.
    /// </summary>
    private static double ExactInteger(object value, string context)
    {
        double number = Convert.ToDouble(value, invariant);
        try
        {
            if ((value is long signed && checked((long)number) == signed) ||
                (value is ulong unsigned && checked((ulong)number) == unsigned)) return number;
        }
        catch (OverflowException) { } // Reported below as an exactness failure.
        throw Failure(context + " contains an integer that cannot be represented exactly by the R replay", "Use a smaller exact numeric range, or retain those identifiers as text and rerun the analysis.");
    }

    /// <summary>
    /// JSON null and any other kind map to null, matching what Normalize produces for missing
    /// values.
    /// </summary>
    private static object?[] JsonValues(JsonElement array) => array.EnumerateArray().Select<JsonElement, object?>(value => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    }).ToArray();

    /// <summary>
    /// Equal pointers serialize to equal strings, which is what lets the cache and the replay
    /// callback find the same entry.
    /// </summary>
    private static string Key(FramePointer pointer) => System.Text.Json.JsonSerializer.Serialize(pointer);

    /// <summary>
    /// Cache entry: the pointer from the first input that read this frame, paired with its
    /// normalized values.
    /// </summary>
    private sealed class ResolvedFrame { internal FramePointer Pointer = null!; internal FrameValues Values = null!; }

    /// <summary>
    /// Expects an object of attachment names, at most 2000 of them, each 1 to 1000 characters long.
    /// Each maps to a MIME bundle of 1 to 20 entries whose names contain '/' and are at most 200
    /// characters. Bundle data is a string or an array of strings, and all of it counts toward the
    /// character budget.
    /// </summary>
    private static void ValidateAttachments(JsonElement attachments, Budget budget)
    {
        RequireObject(attachments, "report-cell attachments");
        int cells = 0;
        foreach (var cell in attachments.EnumerateObject())
        {
            if (++cells > 2000 || cell.Name.Length == 0 || cell.Name.Length > MaximumEntries)
                throw Failure("a report cell has malformed attachments", "Reopen the report.");
            RequireObject(cell.Value, "an attachment MIME bundle");
            int media = 0;
            foreach (var type in cell.Value.EnumerateObject())
            {
                if (++media > 20 || type.Name.Length > 200 || !type.Name.Contains('/'))
                    throw Failure("an attachment MIME bundle is malformed", "Reopen the report.");
                if (type.Value.ValueKind == JsonValueKind.String) budget.Text(type.Value.GetString());
                else if (type.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var part in type.Value.EnumerateArray())
                        if (part.ValueKind != JsonValueKind.String) throw Failure("an attachment has malformed image data", "Reopen the report.");
                        else budget.Text(part.GetString());
                }
                else throw Failure("an attachment has malformed image data", "Reopen the report.");
            }
            if (media == 0) throw Failure("an attachment has no image data", "Reopen the report.");
        }
    }

    /// <summary>
    /// Running totals for one export, held in long so they cannot overflow before a limit is
    /// reached. Each method throws as soon as its total passes its cap.
    /// </summary>
    private sealed class Budget
    {
        private long characters, values, nodes;

        internal void Text(string? text)
        {
            characters += text?.Length ?? 0;
            if (characters > MaximumCharacters)
                throw Failure("the report and its input text are too large", "Export a smaller report.");
        }

        internal void Value()
        {
            if (++values > MaximumValues)
                throw Failure("the recorded inputs contain too many values", "Export fewer analyses together.");
        }

        internal void Node()
        {
            if (++nodes > MaximumNodes)
                throw Failure("the recorded inputs are too large", "Export fewer analyses together.");
        }
    }

    /// <summary>
    /// The node is counted before the depth check, so every visited element counts. Depths 0 to 24
    /// are allowed, so 25 nested levels pass and a 26th fails. Nulls and booleans need no further
    /// check.
    /// </summary>
    private static void Inspect(JsonElement value, Budget budget, string context, int depth)
    {
        budget.Node();
        if (depth > 24) throw Failure(context + " is nested too deeply", "Rerun the analysis.");
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                var fields = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    // JsonElement keeps duplicate property names, so they are rejected here
                    // explicitly.
                    if (!fields.Add(property.Name)) throw Failure(context + " contains duplicate JSON fields", "Rerun the analysis.");
                    budget.Text(property.Name);
                    Inspect(property.Value, budget, context, depth + 1);
                }
                break;
            case JsonValueKind.Array:
                foreach (var child in value.EnumerateArray()) Inspect(child, budget, context, depth + 1);
                break;
            case JsonValueKind.String:
                budget.Text(value.GetString()); break;
            case JsonValueKind.Number:
                if (!value.TryGetDouble(out double number) || double.IsInfinity(number) || double.IsNaN(number))
                    throw Failure(context + " contains an invalid numeric value", "Rerun the analysis.");
                break;
            case JsonValueKind.Undefined:
                throw Failure(context + " is incomplete", "Rerun the analysis.");
        }
    }

    /// <summary>
    /// Walks objects and arrays at every depth. Only the literal value true on "omitted" or
    /// "truncated" rejects the input; false or any other value is ignored.
    /// </summary>
    private static void RejectIncompleteInput(JsonElement value, string context)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                if ((property.Name == "omitted" || property.Name == "truncated") &&
                    property.Value.ValueKind == JsonValueKind.True)
                    throw Failure(context + " contains omitted or truncated input data", "Rerun the analysis with a smaller input selection so its full nested data can be retained.");
                RejectIncompleteInput(property.Value, context);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var child in value.EnumerateArray()) RejectIncompleteInput(child, context);
    }

    private static JsonElement Array(JsonElement parent, string name, string context)
    {
        if (!parent.TryGetProperty(name, out var result) || result.ValueKind != JsonValueKind.Array)
            throw Failure(context + " has a missing or malformed " + name + " array", "Reopen the report or rerun the affected analysis.");
        return result;
    }

    /// <summary>
    /// A missing, non-integer or negative help id becomes 0.
    /// </summary>
    private static int HelpContextId(JsonElement entry) =>
        entry.TryGetProperty("helpContextId", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int id) && id >= 0 ? id : 0;

    /// <summary>
    /// An absent field fails here. A present non-string field, JSON null included, fails inside
    /// Text with a "malformed" message instead.
    /// </summary>
    private static string RequiredText(JsonElement parent, string name, string context) => Text(parent, name, context) ??
        throw Failure(context + " has a missing " + name + " field", "Reopen the report or rerun the affected analysis.");

    private static string? Text(JsonElement parent, string name, string context)
    {
        if (!parent.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind != JsonValueKind.String)
            throw Failure(context + " has a malformed " + name + " field", "Reopen the report or rerun the affected analysis.");
        return value.GetString();
    }

    private static void RequireObject(JsonElement value, string context)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw Failure(context + " is missing or malformed", "Reopen the report or rerun the affected analysis.");
    }

    /// <summary>
    /// Reparses the raw JSON into a new JsonNode that is not tied to the source document, so it can
    /// be placed into the notebook tree.
    /// </summary>
    private static JsonNode? Copy(JsonElement value) => JsonNode.Parse(value.GetRawText());
    /// <summary>
    /// Returns the SHA-256 of the text's UTF-8 bytes as uppercase hexadecimal; null hashes as an
    /// empty string.
    /// </summary>
    private static string Digest(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")));
    }
    /// <summary>
    /// Control characters below 32, newlines included, become spaces, and Markdown-significant
    /// characters are backslash-escaped. For example, "a_b\n" becomes "a\_b " followed by the
    /// space.
    /// </summary>
    private static string Markdown(string value) => string.Concat((value ?? "").Select(character => character < 32 ? " " : "\\`*_{}[]<>#!|$~".Contains(character) ? "\\" + character : character.ToString()));

    /// <summary>
    /// Every deliberate failure uses this prefix, which Write checks to leave these messages
    /// unchanged.
    /// </summary>
    private static InvalidOperationException Failure(string detail, string recovery) =>
        new("Cannot export a complete Jupyter notebook: " + detail + ". " + recovery);
}
