/*
 * Checks that text appended to the R output view stays raw in Text while the page receives it as
 * HTML with its web addresses turned into links, and that a link message from the page raises
 * LinkClicked.
 */
using AlriMex.UI;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace AlriMex.Tests;

public class OutputViewTests
{
    public OutputViewTests() => Licensed.Trial();

    [Fact]
    public void AppendedTextReachesThePageWithLinksAndALinkClickComesBack()
    {
        using var view = new ScriptOutputView();
        view.CreateControl();
        view.AppendText("see https://example.org/a or \"https://example.org/q\" <https://example.org/r>\n");
        // Waiting on SettledAsync lets the append script be sent before Scripts is read.
        view.SettledAsync().Wait();
        Assert.Equal("see https://example.org/a or \"https://example.org/q\" <https://example.org/r>\n", view.Text);
        var page = view.Controls.OfType<WebView2>().Single().CoreWebView2!;
        // The one script of the form append(...) holds a JSON string literal, which is
        // deserialized into the HTML sent.
        var appended = page.Scripts.Select(s => System.Text.RegularExpressions.Regex.Match(s, @"^append\((.*)\);?$")).Single(m => m.Success);
        var html = System.Text.Json.JsonSerializer.Deserialize<string>(appended.Groups[1].Value);
        Assert.Contains("<a href=\"https://example.org/a\">", html);
        // Quotes and angle brackets around an address are escaped as entities and kept outside the
        // link.
        Assert.Contains("&quot;<a href=\"https://example.org/q\">https://example.org/q</a>&quot;", html);
        Assert.Contains("&lt;<a href=\"https://example.org/r\">https://example.org/r</a>&gt;", html);

        string? clicked = null;
        view.LinkClicked += link => clicked = link;
        // The page reports a click as {"link": address}; the handler receives the address alone.
        page.RaiseWebMessageReceived("{\"link\":\"https://example.org/b\"}", "about:blank");
        Assert.Equal("https://example.org/b", clicked);
    }
}
