/*
 * Builds an import plan for an AlriMex report (a title, restored report sections, one R script,
 * worksheet tables and warnings) from a Jupyter notebook file. Read first bounds the file size,
 * parses the file and walks the whole JSON tree. It then checks the kernel and the alrimex
 * metadata version before it looks at any cells. ReadSavedEntry rebuilds each saved section by
 * cross-checking every input dataset against its run record and passing the values to one shared
 * Reader, which keeps the notebook-wide value budget, the de-duplicated worksheets and the
 * de-duplicated warnings. Cells are then routed to sections by their entryId tag, and any
 * structural mismatch throws through Error.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlriMex.UI.WebReports;

/// <summary>
/// Reconstructs a complete AlriMex report from a notebook produced by its
/// own R export. No hidden dataset, run record, script cell, output block or
/// generated attachment is interpreted as partial meaning: malformed structure
/// rejects the import.
/// </summary>
internal static class ReportNotebookImport
{
    /// <summary>
    /// Checked against the size on disk before the file is read into memory.
    /// </summary>
    private const int MaximumJsonBytes = 90000000;
    private const int MaximumCells = 20000;
    /// <summary>
    /// A single budget for the whole notebook, kept by the shared Reader across every dataset,
    /// count table, row-label list and setting leaf.
    /// </summary>
    private const int MaximumValues = 5000000;
    private const int MaximumSheets = 1000;
    private const int MaximumSections = 1000;
    private const int MaximumColumns = 16384;
    /// <summary>
    /// One below Excel's row count, because each worksheet also needs a header row.
    /// </summary>
    private const int MaximumDataRows = 1048575;
    /// <summary>
    /// Compared with the sum of every section's RecordCost, so many medium-sized run records
    /// together can still fail.
    /// </summary>
    private const long MaximumExpandedRecords = 30000000;
    /// <summary>
    /// Bound on the estimated serialized length that JsonCost and StringCost compute. Each call
    /// counts from zero, so the limit applies per record, per entry list and per script.
    /// </summary>
    private const long MaximumExpandedContent = 60000000;
    /// <summary>
    /// Excel's per-cell character limit, enforced by CellText on titles, labels and string values.
    /// </summary>
    private const int MaximumCellCharacters = 32767;

    /// <summary>
    /// The result of Read. Entries holds one JSON object per saved section with id, title,
    /// operation, helpContextId, cells and record.
    /// </summary>
    internal sealed class ImportPlan
    {
        internal string Title { get; set; }
        internal JsonElement Entries { get; set; }
        internal string Script { get; set; }
        /// <summary>
        /// One table per distinct dataset, titled with its final unique worksheet name.
        /// </summary>
        internal Table[] Tables { get; set; }
        internal string[] Warnings { get; set; }
        /// <summary>
        /// A detached copy of the notebook's alrimex metadata object.
        /// </summary>
        internal JsonElement Provenance { get; set; }
    }

    /// <summary>
    /// A single worksheet. Title is the sanitized sheet name chosen by AddTable, not the analysis
    /// title.
    /// </summary>
    internal sealed class Table
    {
        internal string Title { get; set; }
        internal Column[] Columns { get; set; }
    }

    internal sealed class Column
    {
        internal string Title { get; set; }
        /// <summary>
        /// Each value is null, a bool, a string of at most 32,767 characters or a finite double, as
        /// produced by Scalar.
        /// </summary>
        internal object?[] Values { get; set; }
    }

    /// <summary>
    /// Reads a notebook that AlriMex exported: its kernel must be R and its AlriMex metadata
    /// whole. Each saved analysis is checked against its datasets (ReadSavedEntry); the report
    /// cells and any outputs of an executed notebook go back to their section, the code cells
    /// become one R script and every dataset a worksheet.
    /// </summary>
    internal static ImportPlan Read(string path)
    {
        if (new FileInfo(path).Length > MaximumJsonBytes)
            throw Error("the notebook exceeds the 90 MB limit");
        JsonElement root;
        try
        {
            // The depth limit stops deeply nested JSON before any recursive walk below runs.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path), new JsonDocumentOptions { MaxDepth = 256 });
            // Clone detaches the root from the pooled document that the using statement disposes
            // at the end of this block.
            root = document.RootElement.Clone();
        }
        catch (JsonException) { throw Error("the notebook is not valid JSON"); }
        RequireObject(root, "the notebook");
        int nodes = 0;
        // Counts every node of the whole notebook, cells included, rejects repeated property names
        // in any object and rejects numbers that do not fit a finite double.
        ValidateJson(root, ref nodes);
        var metadata = Property(root, "metadata", "the notebook");
        RequireObject(metadata, "notebook metadata");
        ValidateKernel(metadata);
        var provenance = Property(metadata, "alrimex", "notebook metadata");
        RequireObject(provenance, "AlriMex metadata");
        // Integer throws when version is missing or is not a 32-bit integer, and any integer other
        // than 1 is refused here.
        if (Integer(provenance, "version", "AlriMex metadata") != 1)
            throw Error("its AlriMex metadata version is unsupported");
        var entries = Property(provenance, "entries", "AlriMex metadata");
        RequireArray(entries, "AlriMex report sections");
        if (entries.GetArrayLength() > MaximumSections)
            throw Error("the notebook has more than 1,000 report sections");
        var cells = Property(root, "cells", "the notebook");
        RequireArray(cells, "notebook cells");
        if (cells.GetArrayLength() > MaximumCells)
            throw Error("the notebook has more than 20,000 cells");
        // A single Reader is shared by every section and every output, so value limits, sheet
        // de-duplication and warning de-duplication apply across the whole notebook.
        var reader = new Reader();
        // ToList reads all sections eagerly in metadata order, so their worksheets are added
        // before any cell is looked at.
        var saved = entries.EnumerateArray().Select(entry => ReadSavedEntry(entry, provenance, reader)).ToList();
        // This check must come before ToDictionary below, which would otherwise throw its own
        // exception on a repeated id.
        if (saved.Select(entry => entry.Id).Distinct(StringComparer.Ordinal).Count() != saved.Count)
            throw Error("report section identifiers repeat");
        if (saved.Sum(entry => entry.RecordCost) > MaximumExpandedRecords) throw ExpandedError();
        // Each section starts with an empty cell list that the loop fills in notebook cell order.
        var content = saved.ToDictionary(entry => entry.Id, _ => new JsonArray(), StringComparer.Ordinal);
        var script = new StringBuilder();
        // A running output number across all code cells, used by ReadOutput to give image
        // attachments distinct names.
        var outputs = 0;
        foreach (var cell in cells.EnumerateArray())
        {
            RequireObject(cell, "a notebook cell");
            var type = String(cell, "cell_type", "a notebook cell");
            var source = Multiline(Property(cell, "source", "a notebook cell"), "notebook cell source");
            JsonElement alrimex = default;
            // A cell counts as tagged only when its metadata is an object holding an alrimex
            // property; a non-object alrimex value then fails RequireObject.
            var tagged = cell.TryGetProperty("metadata", out var cellMetadata) && cellMetadata.ValueKind == JsonValueKind.Object &&
                cellMetadata.TryGetProperty("alrimex", out alrimex);
            if (tagged) RequireObject(alrimex, "AlriMex cell metadata");
            // entryId is optional. A missing, null or unknown id leaves section null, so the cell
            // counts as outside every report section.
            var entryId = tagged ? String(alrimex, "entryId", "AlriMex cell metadata", false) : null;
            var section = entryId != null && content.TryGetValue(entryId, out var found) ? found : null;
            if (type == "code")
            {
                // Trailing newlines are trimmed and exactly one blank line is added, so "x <-
                // 1\n\n\n" is appended as "x <- 1\n\n".
                script.Append(source.TrimEnd('\n')).Append("\n\n");
                // A code cell without an outputs property contributes only to the script.
                if (cell.TryGetProperty("outputs", out var results))
                {
                    RequireArray(results, "saved R outputs");
                    foreach (var output in results.EnumerateArray())
                        foreach (var node in ReadOutput(output, ++outputs, reader))
                            if (section != null) section.Add(node);
                            else reader.Warn("Saved R output outside the report sections was not added to the report.");
                }
                // Code cells never become report content themselves; only their saved outputs can.
                continue;
            }
            // An export note the user left as it was is the exporter's own text, not report content.
            if (tagged && String(alrimex, "role", "AlriMex cell metadata", false) == "export note" &&
                String(alrimex, "digest", "AlriMex cell metadata", false) == Digest(source))
                continue;
            // Any cell type other than markdown or code (raw or otherwise) is restored as a raw
            // cell.
            var restored = new JsonObject { ["cellType"] = type == "markdown" ? "markdown" : "raw", ["source"] = source };
            // Attachments are validated and kept only for markdown cells; on other cell types they
            // are ignored.
            if (type == "markdown" && cell.TryGetProperty("attachments", out var attachments)) restored["attachments"] = ReadAttachments(attachments);
            // An untagged cell with only whitespace is dropped without a warning.
            if (section != null) section.Add(restored);
            else if (source.Trim().Length > 0) reader.Warn("Notebook cells outside the report sections were not added to the report.");
        }
        // Sections keep their metadata order, and each gets the cells routed to it during the
        // loop.
        var restoredEntries = new JsonArray([.. saved.Select(entry => (JsonNode)new JsonObject
        {
            ["id"] = entry.Id, ["title"] = entry.Title, ["operation"] = entry.Operation, ["helpContextId"] = entry.HelpContextId,
            ["cells"] = content[entry.Id], ["record"] = entry.Record,
        })]);
        // Called only for its limit check; the returned estimate is discarded.
        JsonCost(restoredEntries);
        StringCost(script.ToString());
        return new ImportPlan
        {
            Title = String(provenance, "title", "AlriMex metadata", false) ?? Path.GetFileNameWithoutExtension(path),
            Entries = JsonSerializer.SerializeToElement(restoredEntries),
            Script = script.ToString(),
            Tables = [.. reader.Tables],
            Warnings = [.. reader.Warnings],
            Provenance = provenance.Clone(),
        };
    }

    /// <summary>
    /// Shared state for one Read call. It converts datasets into worksheet tables while enforcing
    /// the notebook-wide value budget, the sheet count and unique sheet names, and it collects
    /// warnings.
    /// </summary>
    private sealed class Reader
    {
        internal readonly List<Table> Tables = [];
        internal readonly List<string> Warnings = [];
        /// <summary>
        /// Serialized titles and values of every table added so far, used to skip identical
        /// datasets.
        /// </summary>
        private readonly HashSet<string> tablePayloads = new(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive, because sheet names that differ only in case count as the same name
        /// here.
        /// </summary>
        private readonly HashSet<string> sheetNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Running total of values charged by Values, ExtraValues and SettingValues.
        /// </summary>
        private int values;

        /// <summary>
        /// Reads a JSON array of {title, values} objects into columns; every column's values count
        /// against the shared budget.
        /// </summary>
        internal Column[] Columns(JsonElement columns, string context)
        {
            RequireArray(columns, context + " columns");
            if (columns.GetArrayLength() > MaximumColumns)
                throw Error(context + " exceeds Excel's 16,384-column worksheet limit");
            var result = new List<Column>();
            foreach (var column in columns.EnumerateArray())
            {
                RequireObject(column, context + " column");
                result.Add(new()
                {
                    Title = CellText(String(column, "title", context, false) ?? "", context),
                    Values = Values(Property(column, "values", context), context)
                });
            }
            return [.. result];
        }

        internal object?[] Values(JsonElement items, string context)
        {
            RequireArray(items, context + " values");
            if (items.GetArrayLength() > MaximumDataRows)
                throw Error(context + " exceeds Excel's 1,048,576 rows including its header row");
            // The row count is charged before any value is converted, so an oversized notebook
            // fails before its scalars are read.
            values += items.GetArrayLength();
            if (values > MaximumValues)
                throw Error("the notebook data exceed the 5,000,000-value import limit");
            return [.. items.EnumerateArray().Select(item => Scalar(item, context))];
        }

        /// <summary>
        /// Charges values that are held outside any column array, such as row labels or setting
        /// leaves.
        /// </summary>
        internal void ExtraValues(int count)
        {
            values += count;
            if (values > MaximumValues)
                throw Error("the notebook data exceed the 5,000,000-value import limit");
        }

        /// <summary>
        /// Charges one value per scalar leaf, including nulls, at any depth; empty arrays and
        /// objects charge nothing.
        /// </summary>
        internal void SettingValues(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Array)
                foreach (var element in value.EnumerateArray()) SettingValues(element);
            else if (value.ValueKind == JsonValueKind.Object)
                foreach (var property in value.EnumerateObject()) SettingValues(property.Value);
            else ExtraValues(1);
        }

        /// <summary>
        /// Adds a worksheet unless the column list is empty or exactly matches a table already
        /// added.
        /// </summary>
        internal void AddTable(string title, Column[] columns)
        {
            if (columns.Length == 0) return;
            var payload = JsonSerializer.Serialize(
                columns.Select(column => new { column.Title, column.Values }));
            // Identical titles and values in another analysis add no second sheet, and the first
            // table's name stays.
            if (!tablePayloads.Add(payload))
                return;
            // The limit is checked after de-duplication, so skipped duplicates never count toward
            // the 1,000 sheets.
            if (Tables.Count >= MaximumSheets)
                throw Error("the notebook needs more than 1,000 worksheets");
            // Drops control characters and the characters []:*?/\, then trims spaces and
            // apostrophes; a null title uses the default name.
            var safe = new string((title ?? "Notebook data")
                .Where(character => character >= ' ' && !"[]:*?/\\".Contains(character)).ToArray())
                .Trim().Trim('\'');
            if (safe.Length == 0) safe = "Notebook data";
            if (safe.Length > 31) safe = safe[..31];
            var name = safe;
            var suffix = 2;
            // Repeats get " 2", " 3" and so on, with the base shortened so the name stays within
            // 31 characters: a second 31-character "Results…" becomes its first 29 characters plus
            // " 2".
            while (!sheetNames.Add(name))
            {
                var ending = " " + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
                name = safe[..Math.Min(safe.Length, 31 - ending.Length)] + ending;
                suffix++;
            }
            Tables.Add(new() { Title = name, Columns = columns });
        }

        internal void Warn(string warning)
        {
            // Each distinct text is kept once, in the order it was first raised.
            if (!Warnings.Contains(warning, StringComparer.Ordinal)) Warnings.Add(warning);
        }
    }

    /// <summary>
    /// Record and RecordCost stay null and 0 for a section saved without a run record.
    /// </summary>
    private sealed class SavedEntry
    {
        internal string Id, Title, Operation;
        internal int HelpContextId;
        internal JsonNode? Record;
        internal long RecordCost;
    }

    /// <summary>
    /// Validates one section and its run record, rebuilds the record with values taken from the
    /// notebook datasets and an added notebookImport provenance block, and registers each dataset's
    /// worksheets with the reader.
    /// </summary>
    private static SavedEntry ReadSavedEntry(JsonElement entry,
        JsonElement provenance, Reader reader)
    {
        RequireObject(entry, "a AlriMex analysis entry");
        var id = String(entry, "id", "a AlriMex analysis entry");
        // Identifiers must be 1 to 200 characters long.
        if (id.Length == 0 || id.Length > 200)
            throw Error("a AlriMex analysis identifier is invalid");
        var title = String(entry, "title", "a AlriMex analysis entry");
        var operation = String(entry, "operation", "a AlriMex analysis entry");
        // An absent, non-integer or negative help context silently becomes 0.
        var helpContextId = entry.TryGetProperty("helpContextId", out var helpContext) &&
            helpContext.ValueKind == JsonValueKind.Number && helpContext.TryGetInt32(out var helpValue) && helpValue >= 0
            ? helpValue : 0;
        var datasets = Property(entry, "datasets", "analysis \"" + title + "\"");
        RequireArray(datasets, "analysis datasets");
        var record = Property(entry, "record", "analysis \"" + title + "\"");
        var savedEntry = new SavedEntry { Id = id, Title = title, Operation = operation,
            HelpContextId = helpContextId };
        // A section with a null record is report text only and must not carry datasets.
        if (record.ValueKind == JsonValueKind.Null)
        {
            if (datasets.GetArrayLength() != 0)
                throw Error("a report section without a run record has unexpected analysis datasets");
            return savedEntry;
        }
        RequireObject(record, "the original run record");
        // Version is optional, but when it is present it must be the integer 1.
        if (record.TryGetProperty("version", out var version) &&
            (!version.TryGetInt32(out var versionValue) || versionValue != 1))
            throw Error("an original run record version is unsupported");
        var inputs = Property(record, "inputs", "the original run record");
        RequireArray(inputs, "original run inputs");
        var runData = Property(record, "parameters", "the original run record");
        RequireObject(runData, "original run settings");
        // Run settings must not carry any omitted, truncated, unavailable or changed marker at any
        // depth.
        RejectIncomplete(runData, "original run settings");
        // Datasets pair with inputs by position, so their counts must match.
        if (inputs.GetArrayLength() != datasets.GetArrayLength())
            throw Error("the notebook does not contain every original analysis input dataset");

        // A mutable copy of the record; notebookImport and, when present, the rebuilt data are
        // written into it below.
        var stored = JsonNode.Parse(record.GetRawText())!.AsObject();
        // Held data must be an object when present; a JSON null fails here too, because parsing it
        // yields no object.
        var heldData = record.TryGetProperty("data", out var heldValue)
            ? JsonNode.Parse(heldValue.GetRawText()) as JsonObject
                ?? throw Error("original held data are malformed")
            : new JsonObject();
        // Held-data keys already used in this section, so two frame inputs cannot write to the
        // same key.
        var criteriaKeys = new HashSet<string>(StringComparer.Ordinal);
        var inputProvenance = new JsonArray();
        for (var index = 0; index < inputs.GetArrayLength(); index++)
        {
            var input = inputs[index];
            var dataset = datasets[index];
            RequireObject(input, "an original input");
            RequireObject(dataset, "an input dataset");
            RejectIncomplete(input, "an original input"); RejectIncomplete(dataset, "an input dataset");
            var name = String(input, "name", "an original input");
            var kind = String(input, "kind", "an original input");
            var locator = "analysis \"" + title + "\", input \"" + name + "\"";
            // The dataset must echo its input's position, name and kind, and its originalInput
            // must equal the input under Equal's number-tolerant comparison.
            if (Integer(dataset, "inputIndex", locator) != index ||
                String(dataset, "name", locator) != name ||
                String(dataset, "kind", locator) != kind ||
                !Equal(Property(dataset, "originalInput", locator), input))
                throw Error(locator + " no longer matches its original input provenance");
            // Provenance recorded for each input; storedData defaults when the dataset does not
            // state it.
            var provenanceItem = new JsonObject
            {
                ["inputIndex"] = index,
                ["name"] = name,
                ["kind"] = kind,
                ["storedData"] = String(dataset, "storedData", locator, false) ?? "Included notebook dataset"
            };
            inputProvenance.Add(provenanceItem);
            // Both kinds become a single worksheet built from the dataset's own columns.
            if (kind == "frame" || kind == "entered")
            {
                var columns = reader.Columns(Property(dataset, "columns", locator), locator);
                if (kind == "frame")
                {
                    // A frame needs exactly one pointer per dataset column and at least one of
                    // each.
                    var pointers = Property(input, "columns", locator);
                    RequireArray(pointers, locator + " column pointers");
                    if (pointers.GetArrayLength() == 0 || pointers.GetArrayLength() != columns.Length)
                        throw Error(locator + " has incomplete workbook columns");
                    // The held-data key defaults to the input name when held is absent or null.
                    var key = String(input, "held", locator, false) ?? name;
                    if (!criteriaKeys.Add(key))
                        throw Error(locator + " has an ambiguous repeated held-data key");
                    JsonElement heldInput = default;
                    // When the record has no data property, heldValue is default and its kind is
                    // Undefined, so hasHeldInput is false.
                    var hasHeldInput = heldValue.ValueKind == JsonValueKind.Object &&
                        heldValue.TryGetProperty(key, out heldInput);
                    var heldColumns = hasHeldInput && heldInput.ValueKind == JsonValueKind.Object
                        ? heldInput.EnumerateObject().ToArray() : null;
                    // When held data exist for this input, they must be an object with exactly as
                    // many columns as the dataset.
                    if (hasHeldInput && (heldColumns == null || heldColumns.Length != columns.Length))
                        throw Error(locator + " has incomplete original held data");
                    var values = new JsonObject();
                    var keys = new HashSet<string>(StringComparer.Ordinal);
                    var titles = new HashSet<string>(StringComparer.Ordinal);
                    var heldTitles = new HashSet<string>(StringComparer.Ordinal);
                    var pointerProvenance = new JsonArray();
                    for (var column = 0; column < pointers.GetArrayLength(); column++)
                    {
                        var pointer = pointers[column];
                        RequireObject(pointer, locator + " column pointer");
                        ValidatePointer(pointer, locator);
                        var claimedTitle = String(pointer, "title", locator, false) ?? "";
                        // Repeated pointer titles are numbered as UniqueTitle does, so a second
                        // "x" is expected as "x" or "x_2".
                        var uniqueTitle = UniqueTitle(claimedTitle, titles);
                        // Titles are checked against the pointers only when no held data exist and
                        // the pointer names a title; held data are checked below instead.
                        if (!hasHeldInput && claimedTitle.Length > 0 && columns[column].Title != claimedTitle &&
                            columns[column].Title != uniqueTitle)
                            throw Error(locator + " has a column title that differs from its original input provenance");
                        var recordedHash = String(pointer, "hash", locator, false);
                        // A recorded hash must match the dataset values, compared without regard
                        // to case; an empty or missing hash skips the check.
                        if (!string.IsNullOrEmpty(recordedHash) && !string.Equals(recordedHash,
                            AlriMex.Templates.RunRecord.Hash(columns[column].Values),
                            StringComparison.OrdinalIgnoreCase))
                            throw Error(locator + " contains values that differ from the recorded analysis hash");
                        // An unverifiable column is tolerated, but the warning is raised once for
                        // the whole notebook.
                        if (string.IsNullOrEmpty(recordedHash) && !hasHeldInput)
                            reader.Warn("Some historical workbook inputs have no recorded verification hash; their included notebook values cannot be verified against the original analysis.");
                        // Held data are looked up by the deduplicated dataset title and must hold
                        // the same values once serialized to JSON.
                        if (hasHeldInput && (!heldInput.TryGetProperty(UniqueTitle(columns[column].Title, heldTitles), out var capturedValues) ||
                            !Equal(capturedValues, JsonSerializer.SerializeToElement(columns[column].Values))))
                            throw Error(locator + " conflicts with the original held input values or titles");
                        // Held data are rebuilt from the dataset values under deduplicated titles;
                        // for example, titles a, a, b become keys a, a_2 and b.
                        var columnKey = UniqueTitle(columns[column].Title, keys);
                        values[columnKey] = JsonSerializer.SerializeToNode(columns[column].Values);
                        pointerProvenance.Add(new JsonObject
                        {
                            ["title"] = columns[column].Title,
                            ["verifiedAgainstRun"] = !string.IsNullOrEmpty(recordedHash),
                            ["originallyHeld"] = hasHeldInput
                        });
                    }
                    // This replaces or adds the key even when the record held no data for this
                    // input before.
                    heldData[key] = values;
                    provenanceItem["columns"] = pointerProvenance;
                    // File, path and sheet locators are copied into provenance only when they are
                    // strings.
                    foreach (var name2 in new[] { "file", "path", "sheet" })
                    {
                        if (String(input, name2, locator, false) is { } value)
                            provenanceItem[name2] = value;
                    }
                }
                else if (!Equal(Property(input, "columns", locator), Property(dataset, "columns", locator)))
                    throw Error(locator + " conflicts with the original entered values");
                // The sheet name starts from the analysis title and input name; AddTable then
                // sanitizes and shortens it.
                reader.AddTable(title + " " + name, columns);
            }
            else if (kind == "frame2d" || kind == "covariance")
            {
                var frames = Property(dataset, "frames", locator);
                RequireArray(frames, locator + " nested frames");
                var value = Property(input, "value", locator);
                RequireObject(value, locator + " nested values");
                // The nested frames must equal the input's value.frames, and each frame becomes
                // its own numbered worksheet.
                if (!Equal(Property(value, "frames", locator), frames))
                    throw Error(locator + " conflicts with the original nested values");
                for (var frame = 0; frame < frames.GetArrayLength(); frame++)
                {
                    var columns = reader.Columns(frames[frame], locator);
                    // A covariance frame needs as many first-column values as there are remaining
                    // columns: four columns require three values in the first.
                    if (kind == "covariance" && (columns.Length == 0 || columns[0].Values.Length != columns.Length - 1))
                        throw Error(locator + " has incomplete covariance predictor levels or outcome replicates");
                    reader.AddTable(title + " " + name + " " + (frame + 1), columns);
                }
            }
            else if (kind == "table")
            {
                var countValue = Property(dataset, "counts", locator);
                if (!Equal(Property(input, "counts", locator), countValue))
                    throw Error(locator + " conflicts with the original table counts");
                // The counts must equal the input's counts; ReadCounts then reshapes them into
                // label and count columns.
                reader.AddTable(title + " " + name, ReadCounts(input, countValue, locator, reader));
            }
            else
            {
                // Any other kind is a plain setting. It must equal the input value, counts against
                // the value budget and gets no worksheet.
                var savedValue = Property(dataset, "value", locator);
                if (!Equal(Property(input, "value", locator), savedValue))
                    throw Error(locator + " conflicts with the original saved input value");
                reader.SettingValues(savedValue);
            }
        }
        // Data are written back only when at least one frame input supplied or replaced held data.
        if (heldData.Count > 0) stored["data"] = heldData;
        var restoredRecord = record;
        // When the record came from an earlier import, its archived originalRecord is carried
        // forward rather than the current record, so provenance does not nest one layer per
        // import.
        if (record.TryGetProperty("notebookImport", out var previousImportElement))
        {
            RequireObject(previousImportElement, "earlier notebook provenance");
            restoredRecord = Property(previousImportElement, "originalRecord", "earlier notebook provenance");
            RequireObject(restoredRecord, "the archived original run record");
        }
        // Replaces any earlier notebookImport block once the archived record has been taken from
        // it.
        var import = new JsonObject
        {
            ["version"] = 1,
            ["entryId"] = id,
            ["originalRecord"] = JsonNode.Parse(restoredRecord.GetRawText()),
            ["dataOrigin"] = "Values restored from notebook datasets; this is not a new acquisition-time snapshot or an execution of the current notebook code.",
            ["datasets"] = inputProvenance
        };
        // Notebook-level title and version fields are copied into the import block only when they
        // are strings.
        foreach (var name in new[] { "title", "appVersion", "engineVersion" })
        {
            if (String(provenance, name, "AlriMex metadata", false) is { } value)
                import[name] = value;
        }
        stored["notebookImport"] = import;
        savedEntry.Record = stored;
        // Throws when this single record's estimated size exceeds the expanded-content limit.
        savedEntry.RecordCost = JsonCost(stored);
        return savedEntry;
    }

    /// <summary>
    /// A pointer needs a column of at least 1, a two-integer row range whose start is at least 1,
    /// and an optional title flag that must be a boolean. The end row only has to be an integer.
    /// </summary>
    private static void ValidatePointer(JsonElement pointer, string context)
    {
        if (Integer(pointer, "column", context) < 1)
            throw Error(context + " has an invalid original column pointer");
        var rows = Property(pointer, "rows", context);
        RequireArray(rows, context + " original row pointer");
        if (rows.GetArrayLength() != 2 || rows[0].ValueKind != JsonValueKind.Number ||
            !rows[0].TryGetInt32(out var start) || start < 1 ||
            rows[1].ValueKind != JsonValueKind.Number || !rows[1].TryGetInt32(out _))
            throw Error(context + " has an invalid original row pointer");
        if (pointer.TryGetProperty("hasTitle", out var hasTitle) &&
            hasTitle.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw Error(context + " has a malformed original title flag");
    }

    /// <summary>
    /// Turns a row-major count table into columns: an optional row-label column first, then one
    /// column per count column.
    /// </summary>
    private static Column[] ReadCounts(JsonElement input, JsonElement counts, string context,
        Reader reader)
    {
        RequireArray(counts, context + " table counts");
        // An empty count table is rejected, as is one with more rows than a worksheet can hold.
        if (counts.GetArrayLength() == 0 || counts.GetArrayLength() > MaximumDataRows)
            throw Error(context + " has no usable counts or exceeds Excel's worksheet rows");
        var rows = new List<object?[]>();
        int columnCount = -1;
        foreach (var row in counts.EnumerateArray())
        {
            // Each row counts against the shared value budget and is converted through Scalar.
            var values = reader.Values(row, context);
            if (columnCount < 0) columnCount = values.Length;
            // The first row fixes the width. Every row must have that same non-zero width and hold
            // only numbers or nulls; strings and booleans are rejected.
            if (columnCount == 0 || values.Length != columnCount ||
                values.Any(value => value is not double and not null))
                throw Error(context + " has malformed numeric table counts");
            rows.Add(values);
        }
        var topLabels = Labels(input, "columnLabels", columnCount, context);
        var rowLabels = Labels(input, "rowLabels", rows.Count, context);
        // Row labels are charged to the value budget because they become a worksheet column.
        if (rowLabels != null) reader.ExtraValues(rowLabels.Length);
        if (input.TryGetProperty("columns", out var columns))
        {
            var stored = reader.Columns(columns, context);
            // An optional stored columns view must be the exact transpose of the counts; reading
            // it also charges its values to the budget.
            if (stored.Length != columnCount || stored.Where((column, index) =>
                column.Values.Length != rows.Count ||
                column.Values.Where((value, row) => !Equals(value, rows[row][index])).Any()).Any())
                throw Error(context + " has table columns inconsistent with its original counts");
        }
        // The row-label column counts toward the Excel column limit.
        if (columnCount + (rowLabels != null ? 1 : 0) > MaximumColumns)
            throw Error(context + " exceeds Excel's 16,384-column worksheet limit");
        var result = new List<Column>();
        // The label column is titled by rowsTitle, or "Row" when that is absent.
        if (rowLabels != null) result.Add(new()
        {
            Title = CellText(String(input, "rowsTitle", context, false) ?? "Row", context),
            Values = [.. rowLabels.Cast<object?>()]
        });
        // Counts [[1,2],[3,4]] become Column 1 = [1,3] and Column 2 = [2,4], unless columnLabels
        // supply the titles.
        for (var column = 0; column < columnCount; column++)
            result.Add(new()
            {
                Title = CellText(topLabels?[column] ?? ("Column " + (column + 1)), context),
                Values = [.. rows.Select(row => row[column])]
            });
        return [.. result];
    }

    /// <summary>
    /// Returns null when the labels are absent; when present, they must be exactly count strings,
    /// each within the cell text limit.
    /// </summary>
    private static string[]? Labels(JsonElement input, string name, int count, string context)
    {
        if (!input.TryGetProperty(name, out var labels)) return null;
        RequireArray(labels, context + " " + name);
        if (labels.GetArrayLength() != count ||
            labels.EnumerateArray().Any(label => label.ValueKind != JsonValueKind.String))
            throw Error(context + " has incomplete table labels");
        return [.. labels.EnumerateArray().Select(label => CellText(label.GetString()!, context))];
    }

    /// <summary>
    /// Maps one Jupyter output to report cells: stream text and errors become raw cells, images
    /// become a markdown attachment, and HTML or plain text become cells. Anything else is warned
    /// about and dropped.
    /// </summary>
    private static IEnumerable<JsonObject> ReadOutput(JsonElement output, int number, Reader reader)
    {
        RequireObject(output, "a saved R output");
        var type = String(output, "output_type", "a saved R output");
        if (type == "stream")
            return [new JsonObject { ["cellType"] = "raw",
                ["source"] = Multiline(Property(output, "text", "a saved R output"),
                    "saved R output text") }];
        // Yields "name: message" plus one traceback line per entry; a missing ename reads "R
        // error", and a missing evalue leaves nothing after the colon.
        if (type == "error")
        {
            var text = (String(output, "ename", "a saved R error", false) ?? "R error") +
                ": " + String(output, "evalue", "a saved R error", false);
            if (output.TryGetProperty("traceback", out var traceback))
                text += "\n" + string.Join("\n", Strings(traceback, "saved R traceback"));
            return [new JsonObject { ["cellType"] = "raw", ["source"] = text }];
        }
        if (type is not "display_data" and not "execute_result")
        {
            reader.Warn("An unsupported saved notebook output was omitted; no widgets or JavaScript were loaded.");
            return [];
        }
        var data = Property(output, "data", "a saved R output");
        RequireObject(data, "saved R output MIME data");
        var images = new JsonObject();
        // Every image format present is validated and kept in one attachment bundle; an invalid
        // one throws and fails the whole import.
        foreach (var format in new[] { "image/svg+xml", "image/png", "image/jpeg", "image/gif" })
        {
            if (data.TryGetProperty(format, out var image))
                images[format] = ValidateImage(format, Multiline(image, "saved output image"));
        }
        if (images.Count > 0)
        {
            // The extension follows the first format present in the order svg, png, jpeg, gif, so
            // output 3 holding png and jpeg becomes saved-output-3.png.
            var name = "saved-output-" + number + (images.ContainsKey("image/svg+xml") ? ".svg" :
                images.ContainsKey("image/png") ? ".png" : images.ContainsKey("image/jpeg") ? ".jpg" : ".gif");
            return [new JsonObject { ["cellType"] = "markdown",
                ["source"] = "![Saved notebook R output](attachment:" + name + ")",
                ["attachments"] = new JsonObject { [name] = images } }];
        }
        // HTML is used only when no image was present, and plain text only when neither was.
        if (data.TryGetProperty("text/html", out var html))
            return [new JsonObject { ["cellType"] = "html",
                ["source"] = Multiline(html, "saved HTML output") }];
        if (data.TryGetProperty("text/plain", out var plain))
            return [new JsonObject { ["cellType"] = "raw",
                ["source"] = Multiline(plain, "saved plain-text output") }];
        reader.Warn("An unsupported saved notebook output was omitted; no widgets or JavaScript were loaded.");
        return [];
    }

    private static JsonObject ReadAttachments(JsonElement attachments)
    {
        RequireObject(attachments, "cell attachments");
        var result = new JsonObject();
        var count = 0;
        foreach (var attachment in attachments.EnumerateObject())
        {
            // At most 2,000 attachments per cell, each name 1 to 1,000 characters long.
            if (++count > 2000 || attachment.Name.Length == 0 || attachment.Name.Length > 1000)
                throw Error("notebook cell attachments are invalid or too numerous");
            RequireObject(attachment.Value, "an attachment MIME bundle");
            var images = new JsonObject();
            foreach (var representation in attachment.Value.EnumerateObject())
            {
                // Unlike saved outputs, where other MIME types are ignored, an attachment with any
                // non-image representation fails the import.
                if (representation.Name is not "image/svg+xml" and not "image/png" and not "image/jpeg" and not "image/gif")
                    throw Error("a report attachment uses an unsupported image format");
                images[representation.Name] = ValidateImage(representation.Name,
                    Multiline(representation.Value, "attachment data"));
            }
            // An attachment must hold at least one image representation.
            if (images.Count == 0) throw Error("a report attachment contains no image data");
            result[attachment.Name] = images;
        }
        return result;
    }

    /// <summary>
    /// Returns the text unchanged. SVG only has to be non-blank; other formats must decode from
    /// base64 to non-empty bytes.
    /// </summary>
    private static string ValidateImage(string mime, string source)
    {
        if (string.IsNullOrWhiteSpace(source))
            throw Error("a notebook image is empty");
        if (mime != "image/svg+xml")
        {
            byte[] data;
            try { data = Convert.FromBase64String(source); }
            catch (FormatException) { throw Error("a notebook image contains invalid base64 data"); }
            if (data.Length == 0)
                throw Error("a notebook image is empty");
            // PNG data must also start with the fixed eight-byte PNG file signature.
            if (mime == "image/png" && (data.Length < 8 || data[0] != 0x89 || data[1] != 0x50 ||
                data[2] != 0x4E || data[3] != 0x47 || data[4] != 0x0D || data[5] != 0x0A ||
                data[6] != 0x1A || data[7] != 0x0A))
                throw Error("a notebook PNG attachment has invalid image data");
        }
        return source;
    }

    private static void ValidateKernel(JsonElement metadata)
    {
        var spec = Property(metadata, "kernelspec", "notebook metadata");
        RequireObject(spec, "notebook kernel metadata");
        var kernel = String(spec, "name", "notebook kernel metadata");
        var language = String(spec, "language", "notebook kernel metadata", false);
        // A kernel named "ir" with no declared language counts as R; any other kernel needs an
        // explicit language of R.
        if (language == null && kernel == "ir") language = "R";
        if (!string.Equals(language, "R", StringComparison.OrdinalIgnoreCase))
            throw Error("this notebook uses an unsupported kernel; only R AlriMex notebooks can be opened");
        // language_info is optional, but when present its name must also be R, ignoring case.
        if (metadata.TryGetProperty("language_info", out var languageInfo))
        {
            RequireObject(languageInfo, "notebook language metadata");
            if (!string.Equals(String(languageInfo, "name", "notebook language metadata"), "R",
                StringComparison.OrdinalIgnoreCase))
                throw Error("this notebook uses an unsupported language; only R notebooks can be opened");
        }
    }

    /// <summary>
    /// Converts one JSON value into a worksheet cell value; nested arrays, objects and non-finite
    /// numbers are rejected.
    /// </summary>
    private static object? Scalar(JsonElement value, string context) => value.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => CellText(value.GetString()!, context),
        JsonValueKind.Number when value.TryGetDouble(out var number) && (!double.IsNaN(number) && !double.IsInfinity(number)) => number,
        _ => throw Error(context + " contains a non-finite or unsupported worksheet value")
    };

    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the UTF-8 text, with null hashed as empty text; the
    /// export-note check compares it with the stored digest ordinally.
    /// </summary>
    private static string Digest(string? text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(text ?? "")));

    /// <summary>
    /// Returns the text unchanged when it is within the cell limit; null passes through.
    /// </summary>
    private static string CellText(string text, string context)
    {
        if (text != null && text.Length > MaximumCellCharacters)
            throw Error(context + " contains text longer than Excel's 32,767-character cell limit");
        return text;
    }

    /// <summary>
    /// Returns the first free name and reserves it in used; with "x" and "x_2" already taken, "x"
    /// becomes "x_3".
    /// </summary>
    private static string UniqueTitle(string title, HashSet<string> used)
    {
        var result = title;
        var suffix = 2;
        while (!used.Add(result))
            result = title + "_" + suffix++.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return result;
    }

    /// <summary>
    /// Recursively rejects any object, at any depth, that marks data as omitted, truncated,
    /// unavailable or changed with true, or that carries a non-empty Unavailable string.
    /// </summary>
    private static void RejectIncomplete(JsonElement value, string context)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                if ((property.Name is "omitted" or "truncated" or "unavailable" or "changed" &&
                     property.Value.ValueKind == JsonValueKind.True) ||
                    (property.Name == "Unavailable" && property.Value.ValueKind == JsonValueKind.String &&
                     property.Value.GetString()!.Length > 0))
                    throw Error(context + " contains omitted, truncated, unavailable or changed input data");
                RejectIncomplete(property.Value, context);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var element in value.EnumerateArray()) RejectIncomplete(element, context);
    }

    /// <summary>
    /// Shares one node counter across the recursion, so the 250,000 limit applies to the whole
    /// document, not per branch.
    /// </summary>
    private static void ValidateJson(JsonElement value, ref int nodes)
    {
        if (++nodes > 250000) throw Error("notebook metadata are too large");
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw Error("the notebook contains duplicate JSON fields");
                ValidateJson(property.Value, ref nodes);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var element in value.EnumerateArray()) ValidateJson(element, ref nodes);
        else if (value.ValueKind == JsonValueKind.Number &&
            (!value.TryGetDouble(out var number) || (double.IsNaN(number) || double.IsInfinity(number))))
            throw Error("the notebook contains non-finite numeric data");
    }

    /// <summary>
    /// Numbers compare as doubles: on net48 System.Text.Json writes 14.3 as 14.300000000000001,
    /// where a notebook saved again by Jupyter holds 14.3.
    /// </summary>
    private static bool Equal(JsonElement first, JsonElement second) => (first.ValueKind, second.ValueKind) switch
    {
        (JsonValueKind.Number, JsonValueKind.Number) => first.GetDouble() == second.GetDouble(),
        (JsonValueKind.Array, JsonValueKind.Array) => first.GetArrayLength() == second.GetArrayLength() && first.EnumerateArray().Zip(second.EnumerateArray(), Equal).All(same => same),
        (JsonValueKind.Object, JsonValueKind.Object) => first.EnumerateObject().Count() == second.EnumerateObject().Count()
            && first.EnumerateObject().All(property => second.TryGetProperty(property.Name, out var other) && Equal(property.Value, other)),
        _ => JsonElement.DeepEquals(first, second),
    };

    /// <summary>
    /// Estimates the serialized JSON length of a node tree and throws as soon as the running total
    /// passes the limit. For example, {"a":1} is charged 2 for the braces, 3 + 2 for the key, and 1
    /// for the value, 8 in all.
    /// </summary>
    private static long JsonCost(JsonNode? node)
    {
        long count = 0;
        void Add(long size)
        {
            count += size;
            if (count > MaximumExpandedContent) throw ExpandedError();
        }
        void Visit(JsonNode? current)
        {
            // Null counts as the four characters of the literal null.
            if (current == null) { Add(4); return; }
            if (current is JsonObject objectValue)
            {
                Add(2);
                foreach (var property in objectValue)
                {
                    Add(StringCost(property.Key) + 2);
                    Visit(property.Value);
                }
            }
            else if (current is JsonArray array)
            {
                Add(2);
                // One extra character is charged per item for its separator.
                foreach (var item in array) { Add(1); Visit(item); }
            }
            else if (current.GetValueKind() == JsonValueKind.String)
                Add(StringCost(current.GetValue<string>()));
            else Add(current.ToJsonString().Length);
        }
        Visit(node);
        return count;
    }

    private static long StringCost(string? value)
    {
        if (value == null) return 4;
        long result = 2;
        foreach (var character in value)
        {
            if (character is '\\' or '\b' or '\t' or '\n' or '\f' or '\r')
                result += 2;
            else if (character > 127 || character == '"' ||
                System.Text.Encodings.Web.JavaScriptEncoder.Default.WillEncode(character))
                result += 6;
            else result++;
            // Checked per character, so a huge string fails without being scanned to the end.
            if (result > MaximumExpandedContent) throw ExpandedError();
        }
        return result;
    }

    /// <summary>
    /// The single error used when the combined-size or per-structure size limits are exceeded.
    /// </summary>
    private static InvalidOperationException ExpandedError() =>
        Error("the expanded report, restored run records or current R code are too large to open safely; split the notebook into smaller reports before opening it");

    /// <summary>
    /// Accepts a plain string or Jupyter's array of line strings joined without separators, since
    /// each line carries its own newline.
    /// </summary>
    private static string Multiline(JsonElement value, string context) => value.ValueKind == JsonValueKind.String
        ? value.GetString()!
        : string.Concat(Strings(value, context));

    /// <summary>
    /// Every element must be a string; arrays of any other mix throw.
    /// </summary>
    private static string[] Strings(JsonElement value, string context)
    {
        RequireArray(value, context);
        if (value.EnumerateArray().Any(line => line.ValueKind != JsonValueKind.String))
            throw Error(context + " must contain only strings");
        return [.. value.EnumerateArray().Select(line => line.GetString()!)];
    }

    /// <summary>
    /// The property must exist and be a JSON number that fits a 32-bit integer.
    /// </summary>
    private static int Integer(JsonElement parent, string name, string context)
    {
        var value = Property(parent, name, context);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
            throw Error(context + " has an invalid " + name);
        return result;
    }

    /// <summary>
    /// For optional properties, a missing property or JSON null yields null; any other non-string
    /// value throws even when the property is optional.
    /// </summary>
    private static string String(JsonElement parent, string name, string context, bool required = true)
    {
        if (!parent.TryGetProperty(name, out var value))
        {
            if (required) throw Error(context + " is missing " + name);
            return null!;
        }
        if (value.ValueKind == JsonValueKind.Null && !required) return null!;
        if (value.ValueKind != JsonValueKind.String)
            throw Error(context + " has an invalid " + name);
        return value.GetString()!;
    }

    /// <summary>
    /// Only existence is checked; callers check the kind themselves.
    /// </summary>
    private static JsonElement Property(JsonElement parent, string name, string context)
    {
        if (!parent.TryGetProperty(name, out var value))
            throw Error(context + " is missing " + name);
        return value;
    }

    private static void RequireObject(JsonElement value, string context)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw Error(context + " must be a JSON object");
    }

    private static void RequireArray(JsonElement value, string context)
    {
        if (value.ValueKind != JsonValueKind.Array)
            throw Error(context + " must be a JSON array");
    }

    /// <summary>
    /// Wraps every validation failure in the same opening and closing text, with the specific
    /// detail placed between them.
    /// </summary>
    private static InvalidOperationException Error(string detail) =>
        new("Cannot open this AlriMex notebook: " + detail +
            ". Re-export it from AlriMex or repair the affected notebook content.");
}
