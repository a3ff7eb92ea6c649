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
        view.AppendText("see https://example.org/a\n");
        view.SettledAsync().Wait();
        Assert.Equal("see https://example.org/a\n", view.Text);
        var page = view.Controls.OfType<WebView2>().Single().CoreWebView2!;
        var appended = page.Scripts.Select(s => System.Text.RegularExpressions.Regex.Match(s, @"^append\((.*)\);?$")).Single(m => m.Success);
        Assert.Contains("<a href=\"https://example.org/a\">", System.Text.Json.JsonSerializer.Deserialize<string>(appended.Groups[1].Value));

        string? clicked = null;
        view.LinkClicked += link => clicked = link;
        page.RaiseWebMessageReceived("{\"link\":\"https://example.org/b\"}", "about:blank");
        Assert.Equal("https://example.org/b", clicked);
    }
}
