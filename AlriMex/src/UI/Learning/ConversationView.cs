namespace AlriMex.UI.Learning;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The conversation of an AI pane, shown by the page in Tutor/: each message as markdown, with a
/// copy and an open button under each closed R block.
/// </summary>
internal sealed class ConversationView : UserControl
{
    private const string Origin = "https://tutor.alrimex.invalid";
    private readonly string pages;
    private readonly string userData;
    private JsonArray messages = [];
    private string partial = "";
    private bool pageReady;

    /// <summary>A block's button: "copy" or "open", its code, and the message and block it belongs to.</summary>
    internal event Action<string, string, int, int>? CodeRequested;

    internal event Action<string>? Notice;

    internal WebView2 Browser { get; private set; } = new() { Dock = DockStyle.Fill };

    internal ConversationView(string pages, string userData)
    {
        this.pages = pages;
        this.userData = userData;
        Controls.Add(Browser);
    }

    /// <summary>Shows the messages, with the reply still arriving after them; <paramref name="reset"/> redraws all.</summary>
    internal void Update(JsonArray messages, string partial, bool reset)
    {
        this.messages = messages;
        this.partial = partial;
        Post(reset);
    }

    /// <summary>Loads the page again, in a new browser if the old one failed.</summary>
    internal async Task ReopenAsync()
    {
        try
        {
            if (Browser.CoreWebView2 == null) await Browser.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, userData));
            var core = Browser.CoreWebView2!;
            if (core.Source?.AbsoluteUri == Origin + "/index.html") return;
            core.SetVirtualHostNameToFolderMapping(new Uri(Origin).Host, pages, CoreWebView2HostResourceAccessKind.DenyCors);
            core.NavigationStarting += (_, e) => e.Cancel = !e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal);
            core.WebMessageReceived += (_, e) => Receive(e.WebMessageAsJson);
            core.Navigate(Origin + "/index.html");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Notice?.Invoke("The conversation could not be shown: " + e.Message);
        }
    }

    private void Receive(string json)
    {
        var message = JsonNode.Parse(json) as JsonObject;
        switch (LearningJson.GetString(message!, "type"))
        {
            case "ready":
                pageReady = true;
                Post(true);
                break;
            case "code":
                var index = LearningJson.GetInt(message!, "message", -1);
                var block = LearningJson.GetInt(message!, "block", -1);
                var blocks = index >= 0 && index < messages.Count ? ConversationRScript.Blocks(LearningJson.GetString(messages[index]!, "text")) : [];
                if (block >= 0 && block < blocks.Length) CodeRequested?.Invoke(LearningJson.GetString(message!, "what"), blocks[block], index, block);
                break;
        }
    }

    private void Post(bool reset)
    {
        if (!pageReady) return;
        Browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "conversation", reset, partial,
            messages = messages.Select(m => new { role = LearningJson.GetString(m!, "role"), text = LearningJson.GetString(m!, "text"), blocks = ConversationRScript.Blocks(LearningJson.GetString(m!, "text")).Length }),
        }));
    }
}
