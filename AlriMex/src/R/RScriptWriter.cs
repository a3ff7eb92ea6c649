/*
 * Builds a standalone R script from a JSON run record. Write first adds a title comment and then
 * one assignment per input: frames become named lists of column vectors, taken from the held data
 * or from the `read` callback, and tables become 2×2 matrices. It then appends a fixed R recipe
 * chosen by operation name; for 2×2 tests it also appends odds-ratio or relative-risk lines,
 * depending on the study design. Every value placed in the script passes through Literal, Vector
 * or Quote. The result records whether a recipe exists and whether any frame input could not be
 * found.
 */
namespace AlriMex.R;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

internal static class RScriptWriter
{
    /// <summary>A JSON scalar as R writes it: numbers round-trip, text quoted, null as NA.</summary>
    internal static string Literal(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble().ToString("R", CultureInfo.InvariantCulture),
        JsonValueKind.String => Quote(value.GetString()!),
        JsonValueKind.True => "TRUE",
        JsonValueKind.False => "FALSE",
        JsonValueKind.Null => "NA",
        _ => throw new FormatException("An R value must be a number, text, a flag or missing."),
    };

    /// <summary>
    /// For example, the values 1, "a" and null give c(1, "a", NA); numbers use the round-trip
    /// format, so 0.1 stays 0.1.
    /// </summary>
    private static string Vector(IEnumerable<JsonElement> values) => "c(" + string.Join(", ", values.Select(Literal)) + ")";

    /// <summary>
    /// R code that redoes a run from its record: each frame input as a named list of its columns
    /// (the values held with the run, else those <paramref name="read"/> finds), each table as a
    /// matrix, then the R calls that give the operation's numbers.
    /// </summary>
    internal static RScript Write(JsonElement record, string title, Func<FramePointer, FrameValues?> read)
    {
        // Newlines in the title become spaces so the title stays on a single R comment line.
        var code = new StringBuilder("# " + title.Replace('\n', ' ') + "\n");
        var unavailable = false;
        // When "data" is absent, `held` keeps its default kind, the Object check below fails, and
        // frames come from `read` instead.
        record.TryGetProperty("data", out var held);
        foreach (var input in record.GetProperty("inputs").EnumerateArray())
        {
            var name = input.GetProperty("name").GetString()!;
            var kind = input.GetProperty("kind").GetString();
            if (kind == "frame")
            {
                // The optional "held" property names the entry under "data"; without it, the
                // input's own name is used.
                var key = input.TryGetProperty("held", out var h) ? h.GetString()! : name;
                IEnumerable<(string Title, string Values)> columns;
                if (held.ValueKind == JsonValueKind.Object && held.TryGetProperty(key, out var values))
                    columns = values.EnumerateObject().Select(column => (column.Name, Vector(column.Value.EnumerateArray()))).ToArray();
                else if (read(FramePointer.From(input)) is { Unavailable: null or "" } frame)
                    columns = frame.Columns.Select(column => (column.Title ?? "", Vector(column.Values.Select(v => JsonSerializer.SerializeToElement(v))))).ToArray();
                else
                {
                    // The frame is skipped and the script is still produced, but without that
                    // variable; the returned flag reports the gap.
                    unavailable = true;
                    continue;
                }
                // For example, input "data" with column "a" holding 1 and 2 gives data <- list(
                // "a" = c(1, 2)); the recipes read data[[1]] and data[[2]], so they rely on a
                // frame input named data.
                code.Append(name).Append(" <- list(\n").Append(string.Join(",\n", columns.Select(c => "  " + Quote(c.Title) + " = " + c.Values))).Append("\n)\n");
            }
            else if (kind == "table")
            {
                var counts = input.GetProperty("counts");
                // Gives NULL when the labels are missing or not an array, which leaves that
                // dimension unnamed.
                string Labels(string property) => input.TryGetProperty(property, out var labels) && labels.ValueKind == JsonValueKind.Array ? Vector(labels.EnumerateArray()) : "NULL";
                // R fills matrices by column, so this order keeps the JSON rows as matrix rows:
                // counts [[10,20],[30,40]] give c(10, 30, 20, 40), with row 1 being 10 and 20.
                code.Append("table <- matrix(").Append(Vector([counts[0][0], counts[1][0], counts[0][1], counts[1][1]]))
                    .Append(", nrow = 2, dimnames = list(").Append(Labels("rowLabels")).Append(", ").Append(Labels("columnLabels")).Append("))\n");
            }
        }
        var settings = record.GetProperty("parameters");
        // The fallback is already R text; a present value goes through Literal, so text arrives
        // quoted.
        string Setting(string name, string fallback) => settings.TryGetProperty(name, out var value) ? Literal(value) : fallback;
        var level = "conf.level = " + Setting("confidence", "0.95");
        const string Differences = "d <- na.omit(data[[1]] - data[[2]])\n";
        const string Limits = "print(c(bias = mean(d), lower = mean(d) - 1.96 * sd(d), upper = mean(d) + 1.96 * sd(d)))\n";
        // Compared as quoted R literals, so the parameter text casecontrol matches
        // "\"casecontrol\"".
        var design = Setting("study_type", "\"neither\"");
        // The interval is exp(±z·sqrt(sum of 1/cell)) around the odds ratio, with z = qnorm((1 +
        // confidence) / 2); the table (10,20;30,40) gives 10·40/(20·30) ≈ 0.667.
        var effect = design == "\"casecontrol\""
            ? "or <- table[1, 1] * table[2, 2] / (table[1, 2] * table[2, 1])\nprint(c(odds_ratio = or, or * exp(c(-1, 1) * qnorm((1 + " + Setting("confidence", "0.95") + ") / 2) * sqrt(sum(1 / table)))))\n"
            : design == "\"cohort\""
            ? "rr <- (table[1, 1] / sum(table[1, ])) / (table[2, 1] / sum(table[2, ]))\nprint(c(relative_risk = rr, rr * exp(c(-1, 1) * qnorm((1 + " + Setting("confidence", "0.95") + ") / 2) * sqrt(1 / table[1, 1] - 1 / sum(table[1, ]) + 1 / table[2, 1] - 1 / sum(table[2, ])))))\n"
            : "";
        var operation = record.GetProperty("operation").GetString();
        var recipe = operation switch
        {
            "TPaired" => "print(t.test(data[[1]], data[[2]], paired = TRUE, " + level + "))\n" + (Setting("doAgreement", "FALSE") == "TRUE" ? Differences + Limits : ""),
            "TUnpaired" => "print(t.test(data[[1]], data[[2]], var.equal = TRUE, " + level + "))\nprint(t.test(data[[1]], data[[2]], " + level + "))\n",
            "UnivariateSummary" => "x <- na.omit(data[[1]])\nprint(c(n = length(x), mean = mean(x), variance = var(x), sd = sd(x), se = sd(x) / sqrt(length(x))))\n"
                + "print(quantile(x, c(0.25, 0.5, 0.75)))\nprint(t.test(x, " + level + ")$conf.int)\n",
            "QuickSummary" => "print(lapply(data, summary))\n",
            "Normality" => "print(shapiro.test(data[[1]]))\n",
            "Wilcoxon" => "print(wilcox.test(data[[1]], data[[2]], paired = TRUE))\n",
            "Spearman" => "print(cor.test(data[[1]], data[[2]], method = \"spearman\"))\n",
            "Agreement" => Differences + "print(t.test(d, " + level + "))\n" + Limits,
            "Chi2by2" => "print(chisq.test(table, correct = FALSE))\nprint(chisq.test(table))\n" + effect,
            "ExactFisher" => "print(fisher.test(table))\nprint(fisher.test(table, alternative = \"less\")$p.value)\nprint(fisher.test(table, alternative = \"greater\")$p.value)\n" + effect,
            _ => null,
        };
        // An unknown operation still returns the input code, with the recipe flag false and a
        // message naming the operation.
        return new RScript(code.Append(recipe ?? "").ToString(), recipe != null, recipe == null ? "AlriMex has no R recipe for " + operation + "." : "", unavailable);
    }

    /// <summary>An R string literal: double-quoted, with backslashes, quotes and control characters escaped.</summary>
    internal static string Quote(string value)
    {
        // For example, a"b followed by a newline becomes "a\"b\n", and the character 0x01 becomes
        // \x01.
        var builder = new StringBuilder("\"");
        foreach (var c in value)
        {
            builder.Append(c switch
            {
                '\\' => "\\\\",
                '"' => "\\\"",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                < ' ' or '\x7f' => "\\x" + ((int)c).ToString("x2", CultureInfo.InvariantCulture),
                _ => c.ToString(),
            });
        }
        return builder.Append('"').ToString();
    }
}
