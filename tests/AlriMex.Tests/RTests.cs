/*
 * Exercises the R side: reading the size of an SVG, collecting console plot files, finding R, and
 * running code in the console session, where x persists from one command to the next, and in the
 * script session, where it doesn't. A session's Event handler adds to a BlockingCollection, and
 * Next and Gather take from it on the test thread with timeouts. Each test instance gets its own
 * temporary folder for sessions and plot files, and Dispose deletes it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AlriMex.R;
using AlriMex.R.Interactive;
using Xunit;

namespace AlriMex.Tests;

public class RTests : IDisposable
{
    public RTests() => Licensed.Trial();

    /// <summary>
    /// Created per instance, because xUnit makes one instance for each test.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alrimex-r-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Sessions add events from their own side, and the test thread takes them with a timeout.
    /// </summary>
    private readonly BlockingCollection<JsonElement> events = new();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>The next event of a type, skipping others.</summary>
    private JsonElement Next(string type, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The remaining time is computed again on each pass and clamped at zero, because TryTake
        // throws ArgumentOutOfRangeException for a negative wait other than -1 ms. Events of other
        // types are taken and lost.
        while (events.TryTake(out var item, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            if (item.GetProperty("type").GetString() == type)
                return item;
        throw new TimeoutException("No " + type + " event.");
    }

    /// <summary>Submits code; the output until the command finishes, its status and its plots.</summary>
    private (string Output, string Status, List<JsonElement> Plots) Submit(IRSession session, string code)
    {
        // The wait covers only the submission; the command's output arrives afterwards as events.
        session.SubmitAsync(code).Wait();
        return Gather();
    }

    /// <summary>The output until the running command finishes, its status and its plots.</summary>
    private (string Output, string Status, List<JsonElement> Plots) Gather()
    {
        var output = "";
        var plots = new List<JsonElement>();
        while (true)
        {
            // Each Take gets its own 30 seconds and throws OperationCanceledException if no event
            // comes.
            var item = events.Take(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            switch (item.GetProperty("type").GetString())
            {
                // Output pieces are joined in arrival order, and events of other types are
                // ignored.
                case "output": output += item.GetProperty("text").GetString(); break;
                case "plot": plots.Add(item); break;
                case "commandFinished": return (output, item.GetProperty("status").GetString()!, plots);
            }
        }
    }

    [Fact]
    public void ChartSizeComesFromTheSvgUnitsOrItsViewBox()
    {
        // At 96 pixels an inch, 504 pt is 7 in, or 672 pixels, and 5 in is 480 pixels.
        var points = RResultsParser.VectorPicture("<?xml version=\"1.0\"?>\n<svg width=\"504pt\" height=\"5in\"><g/></svg>\n");
        Assert.Equal((672, 480), (points.Width, points.Height));
        Assert.StartsWith("<svg", points.Svg);
        var box = RResultsParser.VectorPicture("<svg viewBox=\"0 0 300 150\"></svg>");
        Assert.Equal((300, 150), (box.Width, box.Height));
        // With neither units nor a viewBox there is no size, and the parser throws
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => RResultsParser.VectorPicture("<svg></svg>"));
    }

    [Fact]
    public void ConsolePlotFilesBecomeImagesInTheirNumberOrderAndAHalfWrittenOneIsLeftOut()
    {
        var session = Guid.NewGuid().ToString("N");
        foreach (var number in new[] { 2, 10, 3, 11 })
            using (var bitmap = new Bitmap(number, 1))
                bitmap.Save(Path.Combine(folder, $"console-plots-1-{session}-7-{number}.png"), System.Drawing.Imaging.ImageFormat.Png);
        // Plot 12 holds only the first four signature bytes of a PNG, as if still half written.
        File.WriteAllBytes(Path.Combine(folder, $"console-plots-1-{session}-7-12.png"), [0x89, 0x50, 0x4E, 0x47]);
        long plot = 0;
        // An empty stamp dictionary makes every file count as changed, and ++plot hands out plot
        // numbers 1, 2, 3 and so on.
        var images = ROutputFiles.ChangedAsync(folder, new Dictionary<string, ROutputFiles.FileStamp>(), session, 7, () => ++plot, () => true).Result;
        // Substring(22) removes the 22 characters of "data:image/png;base64,". Widths 2, 3, 10 and
        // 11 prove numeric order, since text order would put 10 and 11 before 2.
        Assert.Equal([2, 3, 10, 11], images.Select(image => Image.FromStream(new MemoryStream(Convert.FromBase64String(((string)image.Fields["data"]!).Substring(22)))).Width));
    }

    [Fact]
    public void RIsFoundAndReady()
    {
        var r = RController.PreferredRVersion();
        Assert.NotNull(r);
        Assert.True(File.Exists(Path.Combine(r!.BinPath, RVersion.RscriptName)));
        // .Result blocks until the check of the installation finishes.
        Assert.True(RInstallation.ReadyAsync(CancellationToken.None).Result);
    }

    [Fact]
    public void ConsoleSessionRunsCodeDrawsPlotsAsksAndStops()
    {
        var r = RController.PreferredRVersion()!;
        using var session = new RConsoleSession(Path.Combine(AppContext.BaseDirectory, "AlriMex.RConsole.Native.exe"), r.InstallPath, folder);
        session.Event += events.Add;
        session.StartAsync().Wait();

        // cat puts a space between its arguments, so sum 6 and "\n" print as "6 \n".
        var (output, ran, _) = Submit(session, "x <- 1:3; cat(sum(x), \"\\n\")");
        Assert.Equal(("6 \n", "ok"), (output, ran));

        var (_, plotted, plots) = Submit(session, "plot(x)");
        Assert.Equal("ok", plotted);
        // The plot event names a file that must exist on disk.
        Assert.True(File.Exists(Assert.Single(plots).GetProperty("path").GetString()));

        session.SubmitAsync("name <- readline(\"name? \"); cat(\"hello\", name)").Wait();
        var request = Next("inputRequested");
        Assert.Equal("name? ", request.GetProperty("prompt").GetString());
        // The request id comes as a string and goes back as a long, with "Ann" as the answer to
        // readline.
        session.ReplyAsync(long.Parse(request.GetProperty("requestId").GetString()!), "Ann").Wait();
        // Gather collects the rest of the command's output after the reply; cat's separator gives
        // "hello Ann".
        var (answered, status, _) = Gather();
        Assert.Equal(("hello Ann", "ok"), (answered, status));

        Assert.Equal("error", Submit(session, "stop('no')").Status);

        session.SubmitAsync("Sys.sleep(30)").Wait();
        // The pause lets Sys.sleep start before the interrupt is sent.
        Thread.Sleep(500);
        var started = DateTime.UtcNow;
        session.InterruptAsync().Wait();
        Assert.Equal("interrupted", Next("commandFinished", 10).GetProperty("status").GetString());
        // Finishing within 5 of the 30 seconds shows that the interrupt, not the end of the sleep,
        // ended the command.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void ScriptSessionRunsEachCommandInAFreshR()
    {
        var r = RController.PreferredRVersion()!;
        // The arguments are Rscript's path, the version string, the working folder and an empty
        // string.
        using var session = new RScriptSession(Path.Combine(r.BinPath, RVersion.RscriptName), r.VersionString, folder, "");
        session.Event += events.Add;
        session.StartAsync().Wait();
        var (output, finished, _) = Submit(session, "x <- 1:3; cat(sum(x), \"\\n\")");
        Assert.Equal(("6 \n", "ok"), (output, finished));
        var (_, status, plots) = Submit(session, "plot(1:3)");
        Assert.Equal("ok", status);
        Assert.True(File.Exists(Assert.Single(plots).GetProperty("path").GetString()));
        // Every command runs in a fresh R, so x from the first command is undefined here and the
        // status is "error".
        Assert.Equal("error", Submit(session, "x").Status);
    }
}
