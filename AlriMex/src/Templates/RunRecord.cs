/*
 * Turns a finished operation run into one JSON text. Capture snapshots an answer into an
 * InputSnapshot on its RunInput: worksheet columns become pointers plus hashes, and their values
 * are kept only when asked. Write walks the run's own inputs, then inherited inputs whose names
 * are not already taken, then the output parameters. From these it fills the parameters, inputs,
 * data and values sections. A table input carries its counts, taken from the RunInput when set and
 * otherwise read from the parameter bag at write time.
 */
namespace AlriMex.Templates;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlriMex.Data;

/// <summary>One answer an operation was given, as the run noted it.</summary>
public sealed class RunInput(string name, string prompt, string kind)
{
    public string Name => name;
    public string Prompt => prompt;
    public string Kind => kind;
    /// <summary>
    /// Empty means no pass was noted; Write emits "pass" only when this is non-empty.
    /// </summary>
    public string Pass { get; set; } = "";
    public FilledParameter? Value { get; set; }
    public bool PreserveRowAlignment { get; set; }
    /// <summary>
    /// Write copies this snapshot's Input keys into the input's node and its held values into the
    /// data section.
    /// </summary>
    internal RunRecord.InputSnapshot? Snapshot { get; set; }
    /// <summary>
    /// For a table input, the parameter names of the four cells in row order; CaptureTableCounts
    /// reads indexes 0 to 3.
    /// </summary>
    public string[]? Parts { get; set; }
    public string[]? RowLabels { get; set; }
    public string[]? ColumnLabels { get; set; }
    public string? RowsTitle { get; set; }
    public string? ColumnsTitle { get; set; }
    public double?[][]? TableCounts { get; set; }
}

/// <summary>
/// The record of a run, as JSON: the operation, its settings ("parameters"), each input
/// ("inputs"; worksheet columns as pointers with a hash of their values), the values held with
/// the run ("data") and the results ("values").
/// </summary>
public static class RunRecord
{
    /// <summary>An input's pointer or value, and the values held with it (dropped when a run grows large).</summary>
    internal sealed class InputSnapshot
    {
        internal JsonObject Input { get; init; } = [];
        internal JsonObject? Held { get; set; }
        /// <summary>
        /// Counts held cells over all columns; a column that is not a JSON array counts 0, and no
        /// Held gives 0. Columns of 10 and 8 values give 18.
        /// </summary>
        internal int HeldCount => Held?.Sum(column => (column.Value as JsonArray)?.Count ?? 0) ?? 0;

        /// <summary>
        /// Both objects are deep cloned, since a JsonNode can have only one parent and the copy
        /// must not share nodes with the original.
        /// </summary>
        internal InputSnapshot Copy() => new() { Input = (JsonObject)Input.DeepClone(), Held = (JsonObject?)Held?.DeepClone() };
    }

    /// <summary>A value AlriMex reads as a missing cell.</summary>
    public static bool Missing(double value) => value == double.MinValue || double.IsNaN(value) || double.IsInfinity(value);

    /// <summary>The SHA-256 of the values' JSON, in hex.</summary>
    public static string Hash(object?[] values) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(values))));

    /// <summary>
    /// Parameter types without a case here, such as ConfidenceIntervalParameter, fall to "number".
    /// </summary>
    internal static string KindOf(Parameter parameter) => parameter switch
    {
        FrameParameter => "frame",
        Double2By2Parameter => "table",
        BooleanParameter => "boolean",
        OptionParameter => "option",
        OptionsParameter => "options",
        _ => "number",
    };

    /// <summary>
    /// Every missing marker becomes JSON null, so hashes and held values treat them alike.
    /// </summary>
    private static object?[] Values(DoubleVariable variable) => variable.Values.Select(v => Missing(v) ? null : (object?)v).ToArray();

    internal static InputSnapshot? Capture(FilledParameter? value, string kind, bool preserveRowAlignment = false, bool hold = false)
    {
        // A frame is recorded as pointers only when the kind is also "frame"; a DataFrame under
        // any other kind reaches the last line and yields null.
        if (value?.AsObject is DataFrame frame && kind == "frame")
        {
            // The file, path, sheet and mode of the whole input come from the first column with a
            // worksheet origin; with none, they are null.
            var first = frame.Variables.Select(v => v.Origin).OfType<WorksheetOrigin>().FirstOrDefault();
            var columns = new JsonArray();
            var held = new JsonObject();
            foreach (var variable in frame.Variables.OfType<DoubleVariable>())
            {
                var origin = variable.Origin as WorksheetOrigin;
                var values = Values(variable);
                // Column and rows are 1-based: a column at index 2 whose origin starts at row 0
                // with 10 rows gives column 3 and rows [1, 10].
                columns.Add(new JsonObject
                {
                    ["column"] = origin?.Column + 1, ["rows"] = origin == null ? null : new JsonArray(origin.FirstRow + 1, origin.FirstRow + origin.Rows),
                    ["title"] = variable.Title, ["sheet"] = origin?.Sheet, ["hash"] = Hash(values), ["hasTitle"] = origin?.HasTitle ?? false,
                });
                // Held values are keyed by title, so repeated titles get a suffix: three columns
                // titled x are held as x, x (2) and x (3).
                var key = variable.Title;
                for (var n = 2; held.ContainsKey(key); n++) key = variable.Title + " (" + n + ")";
                held[key] = JsonSerializer.SerializeToNode(values);
            }
            return new InputSnapshot
            {
                Input = new JsonObject
                {
                    ["file"] = first == null ? null : Path.GetFileName(first.Workbook), ["path"] = first?.Workbook, ["sheet"] = first?.Sheet,
                    ["mode"] = first?.Mode.ToString(), ["preserveRowAlignment"] = preserveRowAlignment, ["columns"] = columns,
                },
                Held = hold ? held : null,
            };
        }
        // Two-dimensional frames are stored inline as titles and values, with no pointers and
        // nothing held.
        if (value?.AsObject is DataFrame2D frames)
            return new InputSnapshot
            {
                Input = new JsonObject
                {
                    ["value"] = new JsonObject
                    {
                        ["frames"] = new JsonArray(frames.Frames.Select(f => (JsonNode)new JsonArray(f.Variables.OfType<DoubleVariable>()
                            .Select(v => (JsonNode)new JsonObject { ["title"] = v.Title, ["values"] = JsonSerializer.SerializeToNode(Values(v)) }).ToArray())).ToArray()),
                    },
                },
            };
        // A null value yields no snapshot; any other object is serialized as the input's value.
        return value?.AsObject is null or DataFrame ? null : new InputSnapshot { Input = new JsonObject { ["value"] = JsonSerializer.SerializeToNode(value.AsObject) } };
    }

    /// <summary>The counts of a table input, row by row, from the values the run was given.</summary>
    internal static double?[][]? CaptureTableCounts(RunInput input, ParameterBag? parameters)
    {
        // Without the bag or the part names there are no counts; a part that is absent or has no
        // data gives a null cell.
        if (parameters == null || input.Parts == null) return null;
        double? Count(string part) => parameters.TryGetValue(part, out var value) && value.HasData ? value.AsDouble : null;
        return [[Count(input.Parts[0]), Count(input.Parts[1])], [Count(input.Parts[2]), Count(input.Parts[3])]];
    }

    public static string Write(OperationRun run, ParameterBag parameters)
    {
        var settings = new JsonObject();
        var inputs = new JsonArray();
        var data = new JsonObject();
        var values = new JsonObject();
        void Add(string name, string kind, string prompt, InputSnapshot? snapshot, JsonObject node)
        {
            node["name"] = name;
            node["kind"] = kind;
            node["prompt"] = prompt;
            // Snapshot keys are copied after name, kind and prompt, so a snapshot key of the same
            // name would replace them.
            foreach (var pair in snapshot?.Input.ToList() ?? []) node[pair.Key] = pair.Value?.DeepClone();
            // Values are held once per name: the first frame of that name puts them in data, and
            // its node points to them through "held".
            if (kind == "frame" && snapshot?.Held != null && !data.ContainsKey(name))
            {
                node["held"] = name;
                data[name] = snapshot.Held.DeepClone();
            }
            if (kind is not ("frame" or "frame2d" or "table"))
                settings[name] = node["value"]?.DeepClone() ?? (parameters.TryGetValue(name, out var given) ? JsonSerializer.SerializeToNode(given.AsObject) : null);
            inputs.Add(node);
        }
        foreach (var input in run.Inputs)
        {
            var node = new JsonObject();
            // Table nodes get their labels and counts here, and Add leaves tables out of the
            // settings.
            if (input.Kind == "table")
            {
                node["parts"] = JsonSerializer.SerializeToNode(input.Parts);
                node["rowLabels"] = JsonSerializer.SerializeToNode(input.RowLabels);
                node["columnLabels"] = JsonSerializer.SerializeToNode(input.ColumnLabels);
                node["rowsTitle"] = input.RowsTitle;
                node["columnsTitle"] = input.ColumnsTitle;
                node["counts"] = JsonSerializer.SerializeToNode(input.TableCounts ?? CaptureTableCounts(input, parameters));
            }
            if (input.Pass.Length > 0) node["pass"] = input.Pass;
            Add(input.Name, input.Kind, input.Prompt, input.Snapshot, node);
        }
        // An inherited input is added only when no run input has its name; a snapshot with
        // "columns" is taken as a frame, any other as a frame2d, and its prompt is empty.
        foreach (var pair in run.InheritedInputs.Where(pair => run.Inputs.All(input => input.Name != pair.Key)))
            Add(pair.Key, pair.Value.Input.ContainsKey("columns") ? "frame" : "frame2d", "", pair.Value, new JsonObject());
        // Only outputs of simple types are written; a missing double is written as null.
        foreach (var pair in parameters.Pairs)
            if (pair.Value.Direction == FilledParameterDirection.Output && pair.Value.AsObject is double or int or string or bool)
                values[pair.Key] = pair.Value.AsObject is double number && Missing(number) ? null : JsonSerializer.SerializeToNode(pair.Value.AsObject);
        // The start time uses the round-trip "o" format with the invariant culture, so it reads
        // the same on any machine.
        return new JsonObject
        {
            ["version"] = 1, ["operation"] = run.Operation.Name, ["rootOperation"] = run.RootOperation,
            ["started"] = run.Started.ToString("o", CultureInfo.InvariantCulture),
            ["parameters"] = settings, ["inputs"] = inputs, ["data"] = data, ["values"] = values,
        }.ToJsonString();
    }
}
