/*
 * Drives the Script AI pane and the tutor process behind it. One test asks about a script through
 * the main window, the sharing consent and the page's message loop, then opens the suggested code.
 * The others check that a component failing the handshake is ended, and that a restrictive policy
 * refuses before any configuration is written.
 */
using System.Text.Json;
using AlriMex.UI;
using AlriMex.UI.Learning;
using AlriMex.UI.Scripting;
using Xunit;

namespace AlriMex.Tests;

/// <summary>The Script AI pane over the tutor's stand-in app server (stubs/TutorServer).</summary>
public class AITests
{
    private static readonly string Server = Path.Combine(AppContext.BaseDirectory, "TutorServer.exe");

    public AITests()
    {
        Licensed.Trial();
        // xUnit builds a new instance for each test, so this variable is set before any test body
        // runs.
        Environment.SetEnvironmentVariable("ALRIMEX_TUTOR_APP_SERVER", Server);
    }

    [Fact]
    public void QuestionOnAScriptIsAnsweredFromItsContentAndTheSuggestedCodeOpens()
    {
        using var main = new frmMain([]);
        main.Show();
        var script = new frmScript(null, "heights <- c(150, 162, 171)\nmean(heights)\n");
        main.ShowDocument(script);
        main.Controls.OfType<ToolStrip>().Single(t => t is not MenuStrip).Items["aiToolStripButton"]!.PerformClick();
        var pane = main.ScriptAI!;
        Assert.True(pane.IsOpen);
        var tutor = main.Learning.Tutor;
        User.Wait(tutor.SignInAsync());
        User.Until(() => tutor.Email != null);
        // Waits, up to the given limit, until signing in has turned the send button's caption to
        // Send.
        User.Until(() => pane.Send.Text == "Send", 10);

        pane.Composer.Text = "What does my script compute?";
        pane.ShareScript.Checked = true;
        // ContinueWith gives a task that completes whether or not SendAsync faults, so User.Wait
        // does not rethrow its error and the outcome is read from the status label.
        User.Wait(pane.SendAsync().ContinueWith(_ => 0));
        var status = Descendants(main).OfType<Label>().First(l => l.AccessibleName == "AI status");
        // With Acknowledge unchecked, the send stops at this consent prompt.
        Assert.Equal("Review the selected content and confirm sharing for this session.", status.Text);

        pane.Acknowledge.Checked = true;
        User.Wait(pane.SendAsync().ContinueWith(_ => 0));
        var page = pane.Transcript.Browser.CoreWebView2!;
        // Once the page reports ready from its own address, the last message posted to it holds
        // the whole message list, with the reply at index 1.
        page.RaiseWebMessageReceived("{\"type\":\"ready\"}", page.Source!.AbsoluteUri);
        var messages = JsonDocument.Parse(page.PostedMessages.Last()).RootElement.GetProperty("messages");
        var reply = messages[1].GetProperty("text").GetString()!;
        Assert.Contains("You asked: What does my script compute?", reply);
        Assert.Contains("has 3 lines of R", reply);
        Assert.Contains("```r\nstr(heights)\n```", reply);

        // Asks, as the page does, to open block 0 of message 1, which is the fenced str(heights)
        // code; the new script window holds that code and the shared script's line.
        page.RaiseWebMessageReceived("{\"type\":\"code\",\"what\":\"open\",\"message\":1,\"block\":0}", page.Source.AbsoluteUri);
        var opened = main.MdiChildren.OfType<frmScript>().Single(s => s != script);
        Assert.Contains("str(heights)", opened.View.Script);
        Assert.Contains("heights <- c(150, 162, 171)", opened.View.Script);

        User.Wait(tutor.SignOutAsync().ContinueWith(_ => 0));
        User.Until(() => pane.Send.Text == "Use my ChatGPT", 10);
        main.Close();
    }

    private static IEnumerable<Control> Descendants(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    [Fact]
    public void ComponentThatRefusesTheHandshakeIsEnded()
    {
        var storage = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alrimex-ai-" + Guid.NewGuid().ToString("N"))).FullName;
        var started = Path.Combine(storage, "pid");
        // The shell writes its process id, reads the one sign-in request, answers it with an error
        // for id 1, then execs sleep so that the recorded id stays the live process.
        using var tutor = new ChatGPTTutor("/bin/sh", storage, Path.Combine(AppContext.BaseDirectory, "Tutor"), "-c",
            "echo $$ > '" + started + "'; read request; echo '{\"id\":1,\"error\":{\"message\":\"no\"}}'; exec /bin/sleep 600");
        Assert.Throws<IOException>(() => tutor.SignInAsync().GetAwaiter().GetResult());
        var component = "/proc/" + File.ReadAllText(started).Trim();
        // The /proc directory of that id vanishes once the tutor has ended the component.
        User.Until(() => !Directory.Exists(component), 10);
        Directory.Delete(storage, true);
    }

    [Fact]
    public void PolicyThatRestrictsAIRefusesBeforeAnythingIsSent()
    {
        var storage = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alrimex-ai-" + Guid.NewGuid().ToString("N"))).FullName;
        using var tutor = new ChatGPTTutor(Server, storage, Path.Combine(AppContext.BaseDirectory, "Tutor")) { ReadSecurityLevel = () => AISecurityLevel.AIRestricted };
        var refusal = Assert.Throws<InvalidOperationException>(() => new QuestionContext([], true, CancellationToken.None, new AISharingConsent(), tutor));
        Assert.Equal(ChatGPTTutor.PolicyMessage, refusal.Message);
        // No config.toml in storage shows that the refusal came before the tutor set anything up.
        Assert.False(File.Exists(Path.Combine(storage, "config.toml")));
        Directory.Delete(storage, true);
    }
}
