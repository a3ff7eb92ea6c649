/*
 * Validates course packs, builds them from files and picks text excerpts that match a question.
 * Validate accepts schema version 1, which is documents only, or version 2, a provider course with
 * lessons, questions and links. It throws InvalidDataException with a user-facing message on the
 * first rule that fails, and otherwise returns the same object. Import reads JSON, PDF, text or
 * Markdown files. It passes a lone JSON pack through, or merges documents with per-file id
 * prefixes into a new version 1 pack that it validates again. Excerpts splits document text into
 * windows, scores them by query words and returns the five best.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlriMex.UI.Learning;

internal static class CoursePack
{
    /// <summary>
    /// An identifier is 1 to 100 ASCII letters, digits, underscores or hyphens.
    /// </summary>
    internal static bool Identifier(string s) => Regex.IsMatch(s, "^[A-Za-z0-9_-]{1,100}$");
    /// <summary>
    /// An empty string means no help link. Otherwise the value must be a relative path of
    /// slash-separated segments ending in .htm, such as "stats/mean.htm".
    /// </summary>
    internal static bool HelpPath(string s) => s.Length == 0 || (!s.Contains("..") && Regex.IsMatch(s, "^[A-Za-z0-9_-]+(?:/[A-Za-z0-9_-]+)*\\.htm$"));
    /// <summary>
    /// Only absolute https links of up to 2000 characters pass. They must have no user info, the
    /// default port, a dotted host, and a host not ending in .local or .localhost.
    /// </summary>
    internal static bool Web(string s) => s.Length <= 2000 && Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == "https" && u.UserInfo.Length == 0 && u.IsDefaultPort && u.Host.Contains('.') && !u.Host.EndsWith(".local") && !u.Host.EndsWith(".localhost");
    /// <summary>
    /// The check requires a local part of permitted symbols and a domain that starts and ends with
    /// a letter or digit. The domain needs a top-level suffix of 2 to 63 letters, and the whole
    /// address is at most 254 characters.
    /// </summary>
    internal static bool Email(string s) => s.Length <= 254 && Regex.IsMatch(s, "^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?\\.[A-Za-z]{2,63}$");

    private static void Require(bool value, string message)
    {
        if (!value) throw new InvalidDataException(message);
    }

    /// <summary>
    /// The node must be an object. A missing key, or an explicit JSON null, passes unless required.
    /// A present value must be a string no longer than maximum, and not blank when required. A
    /// number or array fails even when the key is optional.
    /// </summary>
    private static bool Text(JsonNode n, string key, int maximum, bool required = false) => n is JsonObject o && (o[key] is not JsonNode v ? !required
        : v is JsonValue jv && jv.TryGetValue(out string s) && s.Length <= maximum && (!required || !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Every item must be an object with distinct "id" strings. A missing id reads as "", so two
    /// items without ids count as duplicates.
    /// </summary>
    private static bool Unique(JsonArray a)
    { return a.All(n => n is JsonObject) && a.Select(n => LearningJson.GetString(n, "id", "")).Distinct().Count() == a.Count; }
    internal static JsonObject Validate(JsonNode value)
    {
        Require(value is JsonObject, "Use a JSON course pack object.");
        var pack = (JsonObject)value;
        // A missing schemaVersion reads as 0 and is refused below.
        var version = LearningJson.GetInt(pack, "schemaVersion", 0);
        var documents = LearningJson.GetArray(pack, "documents");
        var lessons = LearningJson.GetArray(pack, "lessons");
        var questions = LearningJson.GetArray(pack, "questions");
        // Both versions need "documents" present as an array. Version 1 needs at least one
        // document, while version 2 may have none if it has at least one lesson.
        Require((version is 1 or 2) && Text(pack, "title", 200, true) && pack["documents"] is JsonArray && (documents.Count > 0 || (version == 2 && lessons.Count > 0)) && documents.Count <= 500 && Unique(documents), "A course pack needs a title, unique documents and at most 500 readable sections.");
        var total = 0;
        foreach (var d in documents)
        {
            Require(Text(d, "id", 120, true) && Text(d, "title", 300, true) && Text(d, "text", 1000000, true) && (d["url"] is null || Web(LearningJson.GetString(d, "url", ""))), "A course document has invalid text, title or URL.");
            // The 1 MB limit counts UTF-8 bytes summed over all documents. Each document can pass
            // its own 1,000,000-character check while the total still fails.
            total += Encoding.UTF8.GetByteCount(LearningJson.GetString(d, "text", ""));
        }
        Require(total <= 1000000, "Course packs may contain at most 1 MB of readable text.");
        if (version == 1)
        {
            // A version 1 pack must carry none of the provider-only keys.
            Require(new[]{"provider","lessons","questions","resourceURLs"}.All(k => pack[k] is null), "Use schemaVersion 2 for provider courses.");
            return pack;
        }
        var provider = pack["provider"];
        // reviewEmail is effectively required, since an empty string fails Email. assessmentType
        // may be absent, but if present it must be none, cpd or self.
        Require(Identifier(LearningJson.GetString(pack, "id", "")) && Text(pack, "version", 80, true) && provider is JsonObject && Text(provider, "name", 200, true) && Email(LearningJson.GetString(provider, "reviewEmail", "")) && Text(provider, "assessmentRequirements", 5000) && Text(provider, "cpdStatement", 2000) && (provider["assessmentType"] is null || new[]{"none","cpd","self"}.Contains(LearningJson.GetString(provider,"assessmentType",""))), "The provider course identity, contact or assessment settings are invalid.");
        Require(lessons.Count <= 100 && Unique(lessons) && questions.Count <= 300 && Unique(questions), "A provider course supports up to 100 uniquely named lessons and 300 questions.");
        ValidateLinks(pack, "resourceURLs", 30);
        foreach (var l in lessons)
        {
            // A lesson's help may be empty, while its id, title, objective and summary are
            // required.
            Require(Identifier(LearningJson.GetString(l, "id", "")) && Text(l, "title", 200, true) && Text(l, "objective", 3000, true) && Text(l, "summary", 30000, true) && Text(l, "steps", 20000) && Text(l, "challenge", 5000) && Text(l, "r", 50000) && HelpPath(LearningJson.GetString(l, "help", "")), "A course lesson has invalid text or help links.");
            ValidateLinks(l, "readingURLs", 20);
            var cols = LearningJson.GetArray(l, "columns");
            var values = 0;
            Require(cols.Count <= 32, "An example supports at most 32 columns.");
            foreach (var c in cols)
            {
                Require(Text(c, "title", 200, true) && c is JsonObject o && o["values"] is JsonArray, "An example needs named numeric columns.");
                var nums = LearningJson.GetArray(c, "values"); values += nums.Count;
                // Each value must be a finite number. Strings, nulls, NaN and infinities all fail.
                Require(nums.All(v => v is JsonValue jv && jv.TryGetValue(out double number) && (!double.IsNaN(number) && !double.IsInfinity(number))), "An example has an invalid numeric value.");
            }
            // The 20,000 limit is the total across all columns of one lesson.
            Require(values <= 20000, "An example supports at most 20,000 values.");
        }
        foreach (var q in questions)
        {
            var options = LearningJson.GetArray(q, "options");
            // A question needs 2 to 8 options with unique ids, and its correct key must equal one
            // option's id.
            Require(Identifier(LearningJson.GetString(q, "id", "")) && Text(q, "stem", 6000, true) && Text(q, "explanation", 10000, true) && HelpPath(LearningJson.GetString(q, "help", "")) && options.Count >= 2 && options.Count <= 8 && Unique(options) && options.Any(o => LearningJson.GetString(o, "id", "") == LearningJson.GetString(q, "correct", "")), "A question needs 2–8 choices, an answer key and an explanation.");
            // Each option id is a single letter from A to H.
            Require(options.All(o => LearningJson.GetString(o,"id","" ).Length == 1 && "ABCDEFGH".Contains(LearningJson.GetString(o,"id","")) && Text(o,"text",3000,true) && Text(o,"feedback",6000)), "A question option is invalid.");
        }
        return pack;
    }
    private static void ValidateLinks(JsonNode row, string key, int count)
    {
        var urls = LearningJson.GetArray(row, key);
        Require(urls.Count <= count && urls.All(v => v is JsonValue jv && jv.TryGetValue(out string s) && Web(s)), "Use valid HTTPS reading links.");
    }

    internal static JsonObject Import(string[] paths)
    {
        Require(paths.Length > 0 && paths.Length <= 100, "Choose up to 100 course files.");
        var combined = new JsonArray();
        // The merged pack takes its title from the first file's name, without the extension.
        var title = Path.GetFileNameWithoutExtension(paths[0]);
        foreach (var path in paths)
        {
            // Size is checked in bytes before any content is read.
            Require(new FileInfo(path).Length <= 16_000_000, "Each source file must be 16 MB or smaller.");
            // The prefix uses the first position of the path. A path chosen twice gets the same
            // prefix both times, and the final Validate refuses the resulting duplicate ids.
            var extension = Path.GetExtension(path).ToLowerInvariant(); var prefix = "file" + Array.IndexOf(paths, path);
            if (extension == ".json")
            {
                var p = Validate(LearningJson.Read(path, 2_000_000));
                // A version 2 pack must be the only file chosen. A single version 1 pack is
                // returned as is, with its own title.
                if (LearningJson.GetInt(p, "schemaVersion", 0) == 2) { Require(paths.Length == 1, "Import a provider course on its own."); return p; }
                if (paths.Length == 1) return p;
                // Documents are deep-cloned because a JsonNode can have only one parent. The
                // "fileN-" prefix keeps ids from different files distinct.
                foreach (var d in LearningJson.GetArray(p, "documents")) { var c = (JsonObject)d.DeepClone(); c["id"] = prefix + "-" + LearningJson.GetString(c, "id", ""); combined.Add(c); }
            }
            else if (extension == ".pdf")
            {
                using var document = UglyToad.PdfPig.PdfDocument.Open(path);
                Require(document.NumberOfPages <= 500, "The PDF has more than 500 pages.");
                // Each page with non-blank text becomes one document, with an id such as
                // "file1-page3".
                foreach (var page in document.GetPages()) { var text = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page); if (!string.IsNullOrWhiteSpace(text)) combined.Add(new JsonObject{["id"]=prefix+"-page"+page.Number,["title"]=Path.GetFileName(path)+" · page "+page.Number,["text"]=text}); }
            }
            else
            {
                Require(extension is ".txt" or ".md", "Choose JSON, searchable PDF, UTF-8 text or Markdown.");
                // This encoding throws on invalid UTF-8 bytes instead of substituting characters.
                combined.Add(new JsonObject{["id"]=prefix,["title"]=Path.GetFileName(path),["text"]=File.ReadAllText(path,new UTF8Encoding(false,true))});
            }
        }
        // The merged pack is validated again, so the count, size and uniqueness limits apply to
        // the combination.
        return Validate(new JsonObject{["schemaVersion"]=1,["title"]=title,["documents"]=combined});
    }

    internal static JsonArray Excerpts(JsonNode pack, string query)
    {
        // Tokens are lowercase word runs longer than three characters, with duplicates removed.
        // For example, "What is the mean?" gives "what" and "mean".
        var tokens = Regex.Split(query.ToLowerInvariant(), "\\W+").Where(w => w.Length > 3).Distinct().ToArray();
        var ranked = new System.Collections.Generic.List<(int Score, JsonNode Value)>();
        foreach (var document in LearningJson.GetArray(pack, "documents"))
        {
            var text = LearningJson.GetString(document, "text", "");
            // Window starts advance by 1400 characters while each part is limited to 1700. Under
            // that limit, neighbouring parts can share up to 300 characters, so a phrase across a
            // boundary can still fall inside one part.
            for (var start = 0; start < text.Length; start += 1400)
            {
                var part = LearningJson.Limit(text.Substring(start), 1700); var search = part.ToLowerInvariant(); var title = LearningJson.GetString(document, "title", "").ToLowerInvariant();
                // Each token adds 4 if it appears in the title and 1 if it appears in the window,
                // so a token found in both scores 5. A title-only match gives every window of that
                // document a score.
                var score = tokens.Sum(t => (title.Contains(t) ? 4 : 0) + (search.Contains(t) ? 1 : 0));
                if (score > 0) ranked.Add((score, new JsonObject{["id"]=LearningJson.GetString(document,"id",""),["title"]=LearningJson.GetString(document,"title",""),["text"]=part,["url"]=LearningJson.GetString(document,"url","")}));
            }
        }
        // OrderByDescending is stable, so tied scores keep document and window order before the
        // top five are taken.
        return new JsonArray(ranked.OrderByDescending(p => p.Score).Take(5).Select(p => p.Value).ToArray());
    }
}
