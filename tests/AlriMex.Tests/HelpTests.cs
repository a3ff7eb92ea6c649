/*
 * Checks the help catalog and its index menu. Topic names and numbers resolve to pages in the help
 * folder, typing filters the index, Enter picks the topic shown, and Escape hands the keyboard
 * back to the worksheet the index opened over.
 */
using AlriMex.Configuration;
using AlriMex.UI;
using AlriMex.UI.HtmlHelp;
using Xunit;

namespace AlriMex.Tests;

public class HelpTests
{
    public HelpTests() => Licensed.Trial();

    [Fact]
    public void TopicsResolveToPagesInTheHelpFolder()
    {
        var catalog = new HelpCatalog(SDConfiguration.HelpDirectory);
        // A topic resolves by its name or its number; unknown names, and paths that climb out of
        // the folder, give null.
        Assert.Equal("/rscript.htm", catalog.Resolve("r script")!.AbsolutePath);
        Assert.Equal("/1403.htm", catalog.Resolve("1403")!.AbsolutePath);
        Assert.Null(catalog.Resolve("no such topic"));
        Assert.Null(catalog.Resolve("../index"));
        // PageAddress keeps the fragment of the page address it is given.
        Assert.EndsWith("/rscript.htm#setup", catalog.PageAddress(new Uri(HelpCatalog.Root, "rscript.htm#setup")));
        // Every index entry must point at a file that exists in the help folder.
        Assert.All(catalog.Entries, entry => Assert.True(File.Exists(catalog.PagePath(new Uri(HelpCatalog.Root, entry.Path)))));
    }

    [Fact]
    public void TypingFiltersTheIndexAndEnterChoosesTheTopic()
    {
        var catalog = new HelpCatalog(SDConfiguration.HelpDirectory);
        using var owner = new Form();
        using var strip = new ToolStrip();
        var button = new ToolStripButton("help");
        strip.Items.Add(button);
        owner.Controls.Add(strip);
        using var menu = new HelpIndexMenu();
        HelpIndexEntry? chosen = null;
        menu.TopicChosen += entry => chosen = entry;
        menu.Prepare(catalog.Entries, owner, button);
        owner.Show();
        menu.Show(owner, Point.Empty);
        var panel = ((ToolStripControlHost)menu.Items[0]).Control;
        // The hosted panel sits at the menu's padding corner, not offset past it.
        Assert.Equal(new Point(menu.Padding.Left, menu.Padding.Top), panel.Location);
        var list = panel.Controls.OfType<ListBox>().Single();
        Assert.Equal(catalog.Entries.Count, list.Items.Count);
        panel.Controls.OfType<TextBox>().Single().Text = "SET UP";
        // Filtering ignores case, so SET UP leaves only Set up R.
        Assert.Equal(["Set up R"], list.Items.Cast<object>().Select(item => item.ToString()));
        var message = new Message();
        // ProcessCmdKey is protected, so reflection sends Enter as the menu would receive it; the
        // one remaining entry is chosen, with its fragment.
        typeof(HelpIndexMenu).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(menu, [message, Keys.Enter]);
        Assert.Equal("rscript.htm#setup", chosen!.Path);
    }

    [Fact]
    public void EscapeGivesTheKeysBackToTheWindowTheIndexOpenedOver()
    {
        using var main = new frmMain([]);
        main.Show();
        var grid = User.Worksheet(main, [["x", 1.0]]);
        main.Controls.OfType<ToolStrip>().Single(t => t is not MenuStrip).Items["helpToolStripButton"]!.PerformClick();
        var menu = (HelpIndexMenu)typeof(frmMain).GetField("helpIndex", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(main)!;
        var filter = ((ToolStripControlHost)menu.Items[0]).Control.Controls.OfType<TextBox>().Single();
        User.Until(() => filter.Focused);
        // KeysHeld reads true while the index holds the keyboard, and false once it has let go.
        Assert.True(User.KeysHeld);
        typeof(HelpIndexMenu).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(menu, [new Message(), Keys.Escape]);
        Assert.False(menu.Visible);
        Assert.False(User.KeysHeld);
        Assert.True(grid.View.Focused);
        main.Close();
    }
}
