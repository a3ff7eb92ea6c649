/*
 * Turns a stored chat conversation into one R script for the user to review. Build walks the
 * messages from the first up to the selected one. For each message it adds any new source-script
 * snapshot, the worksheet data snapshot and the completed R code blocks of assistant and user
 * messages, each under a label. For the selected reply it can stop at a chosen block. Dataset
 * emits R that stores one numeric worksheet snapshot in a named list, and Number formats each
 * value, writing NA for a JSON null.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlriMex.R;
using AlriMex.UI.WebReports;

namespace AlriMex.UI.Learning;

internal static class ConversationRScript
{
    internal static string[] Blocks(string markdown, bool rOnly = true) => CompletedCodeBlocks.Read(markdown, rOnly);

    internal static string Build(JsonArray messages, int messageIndex, int blockIndex = -1)
    {
        // The selected message must exist and must be an assistant or user message. Any other role
        // gets the same refusal as an unfinished reply.
        if (messageIndex < 0 || messageIndex >= messages.Count || LearningJson.GetString(messages[messageIndex], "role", "") is not ("assistant" or "user"))
            throw new InvalidOperationException("Wait for the reply to finish before opening its R code.");
        var blocks = Blocks(LearningJson.GetString(messages[messageIndex], "text", ""));
        // A blockIndex of -1 means every block of the selected reply, while 0 or more means that
        // block and all blocks before it. For a reply with three blocks, indexes -1 to 2 are
        // accepted and 3 is refused.
        if (blocks.Length == 0 || blockIndex is < -1 || blockIndex >= blocks.Length) throw new InvalidOperationException("This reply contains no completed R code block.");
        var result = new StringBuilder("# AI suggestion — review before running. Nothing has been run automatically.\n# Source snapshots and earlier R blocks are included in conversation order.\n# Review earlier examples too: running this script will run all included code.\n");
        // Add skips blank code. Before each append it checks the new code's length, not its label,
        // against a cap of 2,000,000 characters. lastSource lets a source snapshot in, only when
        // it differs from the last one written, so a script repeated on consecutive messages
        // appears once.
        var lastSource = ""; void Add(string label, string code) { if (string.IsNullOrWhiteSpace(code)) return; if ((long)result.Length + code.Length > 2_000_000L) throw new InvalidOperationException("The conversation is too large to open as one R script. Start a new conversation with the relevant source script."); result.Append("\n# ").Append(label).Append('\n').Append(code).Append('\n'); }
        for (var m = 0; m <= messageIndex; m++)
        {
            var message = messages[m]; var source = LearningJson.GetString(message, "rSource", "");
            if (source.Length > 0 && source != lastSource) { Add("Source script snapshot shared for this question", source); lastSource = source; }
            // Data snapshots are added for every message, whatever its role.
            Add("Worksheet values read for this reply (fixed snapshot)", LearningJson.GetString(message, "rData", ""));
            if (LearningJson.GetString(message, "role", "") is "assistant" or "user")
            {
                var reply = Blocks(LearningJson.GetString(message, "text", ""));
                // For example, blockIndex 1 gives a limit of 2, so the selected reply's blocks 1
                // and 2 are added. Earlier messages always contribute all their blocks.
                var limit = m == messageIndex && blockIndex >= 0 ? blockIndex + 1 : reply.Length;
                for (var j = 0; j < limit; j++) Add(m == messageIndex ? "Selected reply — R block " + (j + 1) : "Earlier conversation — R block " + (j + 1), reply[j]);
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Builds R code that stores one snapshot in the .alrimex_data list under its dataset id. It
    /// creates the list first if it does not exist, and it keeps the workbook, sheet and range as
    /// an attribute.
    /// </summary>
    internal static string Dataset(JsonObject data)
    {
        var id = RScriptWriter.Quote(LearningJson.GetString(data, "datasetId", "")); var columns = LearningJson.GetArray(data, "columns");
        // Each column becomes an R vector c(...) named column_<index>, and a missing index reads
        // as 0. The exists check with inherits = FALSE looks only in the current environment, so
        // an existing list is kept and the entry under the quoted id is assigned or overwritten.
        return "if (!exists(\".alrimex_data\", inherits = FALSE)) .alrimex_data <- list()\n.alrimex_data[[" + id + "]] <- setNames(list(\n" +
            string.Join(",\n", columns.Select(c => "  c(" + string.Join(", ", LearningJson.GetArray(c, "values").Select(Number)) + ")")) + "\n), c(" + string.Join(", ", columns.Select(c => RScriptWriter.Quote("column_" + LearningJson.GetInt(c, "index", 0)))) + "))\n" +
            "attr(.alrimex_data[[" + id + "]], \"alrimex\") <- list(documentId = " + RScriptWriter.Quote(LearningJson.GetString(data, "documentId", "")) + ", workbook = " + RScriptWriter.Quote(LearningJson.GetString(data, "workbook", "")) + ", sheet = " + RScriptWriter.Quote(LearningJson.GetString(data, "sheet", "")) + ", range = " + RScriptWriter.Quote(LearningJson.GetString(data, "range", "")) + ")\n";
    }

    /// <summary>
    /// JSON null arrives here as a C# null and becomes R NA. Other values are serialized to a
    /// JsonElement and formatted by RScriptWriter.Literal.
    /// </summary>
    internal static string Number(JsonNode? value) => value is null ? "NA" : RScriptWriter.Literal(JsonSerializer.SerializeToElement(value));
}
