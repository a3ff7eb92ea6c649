// Stand-in for the tutor's app server (an online AI service that can't be had here). It speaks the
// same JSON-RPC over stdio, one object a line: initialize, account read, sign-in and sign-out (a
// made-up account, kept in the home folder it is given), threads and turns. A turn calls the tools
// it was offered (alrimex_workspace, then alrimex_read_data or alrimex_read_document on what that
// returned, then alrimex_run_analysis on the data read when the question names one of the analyses)
// and answers with text built from the question, the course excerpts it was given and those
// results, ending in an R block that uses them. No model: the answer is assembled, not generated.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

internal static class Program
{
    private static readonly object Gate = new();
    private static readonly Dictionary<int, TaskCompletionSource<JsonNode?>> Calls = [];
    private static readonly Dictionary<string, string[]> Threads = [];
    private static int next;
    private static string? login;

    private static string Account => Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME") ?? Path.GetTempPath(), "stand-in-account.json");

    private static void Send(JsonObject message)
    {
        lock (Gate) Console.Out.WriteLine(message.ToJsonString());
    }

    private static void Notify(string method, JsonObject parameters) => Send(new JsonObject { ["method"] = method, ["params"] = parameters });

    private static int Main()
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (JsonNode.Parse(line) is not JsonObject message) continue;
            var id = message["id"]?.GetValue<int>();
            var method = (string?)message["method"];
            if (method == null)
            {
                // The answer to one of our tool calls.
                TaskCompletionSource<JsonNode?>? call;
                lock (Gate)
                    if (Calls.TryGetValue(id ?? -1, out call)) Calls.Remove(id ?? -1);
                call?.TrySetResult(message["result"]?.DeepClone());
                continue;
            }
            if (id == null) continue;
            var parameters = message["params"] as JsonObject ?? [];
            JsonNode? result = method switch
            {
                "initialize" => new JsonObject { ["userAgent"] = "alrimex-tutor-stand-in" },
                "account/read" => new JsonObject
                {
                    ["account"] = File.Exists(Account) ? new JsonObject { ["type"] = "chatgpt", ["email"] = File.ReadAllText(Account).Trim(), ["planType"] = "stand-in" } : null,
                },
                "account/login/start" => StartLogin(),
                "account/login/cancel" => Cancel(),
                "account/logout" => Logout(),
                "thread/start" => StartThread(parameters),
                "turn/start" => StartTurn(parameters),
                "turn/interrupt" or "thread/unsubscribe" => new JsonObject(),
                _ => null,
            };
            Send(result == null
                ? new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Unknown method " + method } }
                : new JsonObject { ["id"] = id, ["result"] = result });
        }
        return 0;
    }

    /// <summary>A sign-in link on the allowed host; the made-up account signs in a moment later, as if the browser had finished.</summary>
    private static JsonObject StartLogin()
    {
        var id = login = Guid.NewGuid().ToString("N");
        _ = Task.Delay(500).ContinueWith(_ =>
        {
            if (login != id) return;
            login = null;
            File.WriteAllText(Account, "learner@example.org");
            Notify("account/login/completed", new JsonObject { ["loginId"] = id, ["success"] = true });
        });
        return new JsonObject { ["type"] = "chatgpt", ["loginId"] = id, ["authUrl"] = "https://auth.openai.com/log-in?login=" + id };
    }

    private static JsonObject Cancel()
    {
        login = null;
        return [];
    }

    private static JsonObject Logout()
    {
        File.Delete(Account);
        return [];
    }

    private static JsonObject StartThread(JsonObject parameters)
    {
        var id = "thread-" + Interlocked.Increment(ref next);
        lock (Gate) Threads[id] = [.. (parameters["dynamicTools"] as JsonArray ?? []).Select(tool => (string)tool!["name"]!)];
        return new JsonObject { ["thread"] = new JsonObject { ["id"] = id }, ["model"] = "stand-in" };
    }

    private static JsonObject StartTurn(JsonObject parameters)
    {
        var thread = (string)parameters["threadId"]!;
        var turn = "turn-" + Interlocked.Increment(ref next);
        var prompt = (string?)parameters["input"]?[0]?["text"] ?? "";
        _ = Task.Run(() => AnswerAsync(thread, turn, prompt));
        return new JsonObject { ["turn"] = new JsonObject { ["id"] = turn, ["status"] = "inProgress" } };
    }

    /// <summary>Calls a tool of the client and waits for its result, parsed from the text it returns; null when it failed.</summary>
    private static async Task<JsonNode?> CallAsync(string thread, string turn, string tool, JsonObject arguments) =>
        await ToolAsync(thread, turn, tool, arguments) is (true, var text) ? JsonNode.Parse(text) : null;

    private static async Task<(bool Success, string Text)> ToolAsync(string thread, string turn, string tool, JsonObject arguments)
    {
        var id = Interlocked.Increment(ref next) + 100000;
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Gate) Calls[id] = answer;
        Send(new JsonObject
        {
            ["id"] = id, ["method"] = "item/tool/call",
            ["params"] = new JsonObject { ["threadId"] = thread, ["turnId"] = turn, ["callId"] = "call-" + id, ["tool"] = tool, ["arguments"] = arguments },
        });
        var result = await answer.Task;
        return (result?["success"]?.GetValue<bool>() == true, (string?)result?["contentItems"]?[0]?["text"] ?? "");
    }

    /// <summary>The analysis a question names, if any, as the engine's operation.</summary>
    private static string? Analysis(string question)
    {
        var q = question.ToLowerInvariant();
        return q.Contains("unpaired") ? "TUnpaired" : q.Contains("paired t") ? "TPaired" : q.Contains("wilcoxon") ? "Wilcoxon"
            : q.Contains("spearman") ? "Spearman" : q.Contains("agreement") ? "Agreement" : q.Contains("normal") ? "Normality"
            : q.Contains("chi") ? "Chi2by2" : q.Contains("fisher") ? "ExactFisher" : q.Contains("summary") ? "UnivariateSummary" : null;
    }

    private static async Task AnswerAsync(string thread, string turn, string prompt)
    {
        string[] tools;
        lock (Gate) tools = Threads.TryGetValue(thread, out var offered) ? offered : [];
        var start = prompt.IndexOf('\n');
        var reference = start < 0 ? null : JsonNode.Parse(prompt.Substring(start + 1));
        var question = (reference?["conversation"] as JsonArray ?? []).LastOrDefault(m => (string?)m?["role"] == "user")?["text"]?.ToString() ?? "";
        var text = new StringBuilder("You asked: ").Append(question).Append("\n\n");
        var context = reference?["referenceContext"] is JsonValue value && value.TryGetValue<string>(out var json) ? JsonNode.Parse(json) : null;
        foreach (var excerpt in (context?["courseExcerpts"] as JsonArray ?? []).Take(1))
            text.Append("From your course, ").Append((string?)excerpt?["title"]).Append(": ").Append(((string?)excerpt?["text"] ?? "").Trim()).Append("\n\n");
        var code = "sessionInfo()";
        var documents = tools.Contains("alrimex_workspace") ? (await CallAsync(thread, turn, "alrimex_workspace", [])) ?["documents"] as JsonArray : null;
        var worksheet = documents?.FirstOrDefault(d => (string?)d?["kind"] == "worksheet");
        var document = documents?.FirstOrDefault(d => (string?)d?["kind"] is "script" or "report");
        if (worksheet != null && tools.Contains("alrimex_read_data")
            && await CallAsync(thread, turn, "alrimex_read_data", new JsonObject { ["documentId"] = (string?)worksheet["documentId"] }) is JsonObject firstRead)
        {
            // A first row of text is headings: the values start below it.
            var data = (firstRead["columns"] as JsonArray ?? []).Any(c => c?["values"]?[0] is JsonValue cell && cell.TryGetValue<string>(out _))
                && await CallAsync(thread, turn, "alrimex_read_data", new JsonObject { ["documentId"] = (string?)worksheet["documentId"], ["firstRow"] = 2 }) is JsonObject below ? below : firstRead;
            text.Append("The shared worksheet ").Append((string?)worksheet["title"]).Append(" has these columns:\n\n");
            foreach (var column in data["columns"] as JsonArray ?? [])
            {
                var numbers = (column!["values"] as JsonArray ?? []).Where(v => v is JsonValue value && value.TryGetValue<double>(out _)).Select(v => v!.GetValue<double>()).ToArray();
                text.Append("- ").Append((string?)column["title"]).Append(": ").Append(numbers.Length).Append(" numbers")
                    .Append(numbers.Length > 0 ? ", mean " + numbers.Average().ToString("0.####", CultureInfo.InvariantCulture) : "").Append('\n');
            }
            code = "data <- .alrimex_data[[\"" + (string?)data["datasetId"] + "\"]]\nsummary(data)";
            if (Analysis(question) is { } operation && tools.Contains("alrimex_run_analysis"))
            {
                var arguments = new JsonObject { ["datasetId"] = (string?)data["datasetId"], ["operation"] = operation };
                if (operation is "Chi2by2" or "ExactFisher") arguments["studyType"] = "neither";
                var (ran, result) = await ToolAsync(thread, turn, "alrimex_run_analysis", arguments);
                text.Append(ran ? "\nAlriMex ran " + operation + " and added it to your report:\n" + (string?)JsonNode.Parse(result)?["text"] + "\n" : "\nThe analysis could not run: " + result + "\n");
            }
        }
        else if (document != null && tools.Contains("alrimex_read_document")
            && await CallAsync(thread, turn, "alrimex_read_document", new JsonObject { ["documentId"] = (string?)document["documentId"] }) is JsonObject snapshot)
        {
            var script = (string?)snapshot["script"];
            text.Append("The shared ").Append((string?)document["kind"]).Append(' ').Append((string?)document["title"]).Append(script != null
                ? " has " + script.Split('\n').Length + " lines of R.\n" : " reads:\n\n" + (string?)snapshot["text"] + "\n");
            var assigned = script?.Split('\n').Select(l => l.Split(["<-"], StringSplitOptions.None)).FirstOrDefault(p => p.Length > 1)?[0].Trim();
            if (!string.IsNullOrEmpty(assigned)) code = "str(" + assigned + ")";
        }
        else text.Append("Nothing was shared with this question, so this answer rests on the question alone.\n");
        text.Append("\nTry this in R:\n\n```r\n").Append(code).Append("\n```\n");
        var answer = text.ToString();
        var item = "item-" + turn;
        var half = answer.Length / 2;
        Notify("item/agentMessage/delta", new JsonObject { ["threadId"] = thread, ["turnId"] = turn, ["itemId"] = item, ["delta"] = answer.Substring(0, half) });
        Notify("item/agentMessage/delta", new JsonObject { ["threadId"] = thread, ["turnId"] = turn, ["itemId"] = item, ["delta"] = answer.Substring(half) });
        Notify("item/completed", new JsonObject { ["threadId"] = thread, ["turnId"] = turn, ["item"] = new JsonObject { ["type"] = "agentMessage", ["id"] = item, ["text"] = answer } });
        Notify("turn/completed", new JsonObject { ["threadId"] = thread, ["turn"] = new JsonObject { ["id"] = turn, ["status"] = "completed" } });
    }
}
