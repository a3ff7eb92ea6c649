/*
 * Wraps Rscript behind IRSession and reports everything as JSON events raised through Event.
 * Shared state (generation, seq, state, prompt and the active Run) is guarded by sync. Emit stamps
 * each event with the current generation and a sequence number, and drops any event whose
 * generation is no longer current, so output from a stopped run cannot reach a newer session.
 * OpenAsync waits for any active run to stop before taking a new generation. Interrupt, stop and
 * dispose mark the run killed and kill its process tree. PumpAsync turns child output into events,
 * and Head builds an R prelude that sends plots to SVG files, which Dispose deletes by session
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AlriMex.R.Interactive;

// R without Rgui runs each command as its own R session. Objects cannot survive
// between commands, so this says that plainly rather than pretending otherwise.
public sealed partial class RScriptSession : IRSession, IDisposable
{
    /// <summary>
    /// No BOM; invalid text such as an unpaired surrogate makes GetByteCount throw instead of
    /// counting a replacement character.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    // The code page provider is only needed by older R, so register it on demand.
    private static readonly Lazy<bool> codePages = new(() =>
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return true;
    });

    /// <summary>
    /// Killed is set before the process is killed. Finished uses asynchronous continuations so
    /// awaiters do not run inline on the thread that completes it.
    /// </summary>
    private sealed record Run(uint Id)
    {
        public Process? Process { get; set; }
        public bool Killed { get; set; }
        public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly string rscriptPath;
    private readonly string rVersion;
    private readonly string workingDirectory;
    private readonly string reason;
    private readonly object sync = new();
    /// <summary>
    /// Formatted as 32 hex digits with no hyphens. It appears in every event and prefixes the file
    /// names that RemoveSessionFiles deletes.
    /// </summary>
    private readonly string sessionId = Guid.NewGuid().ToString("N");
    private readonly Encoding outputEncoding;
    /// <summary>
    /// Stays 0 until the first open. Emit drops events from any other generation, and Dispose
    /// increments it so every later emit is stale.
    /// </summary>
    private long generation;
    /// <summary>
    /// Reset on each open. The "session" event always carries 0, and later events count up from 1.
    /// </summary>
    private long seq;
    private long nextFilePlot;
    private uint nextCommand;
    private Run? active;
    /// <summary>
    /// Holds "stopped", "ready", "busy" or "interrupting", as used below.
    /// </summary>
    private string state = "stopped";
    private string currentPrompt = "";
    private bool disposed;

    public event Action<JsonElement>? Event;
    public bool PersistentWorkspace => false;
    public string RDescription => "R " + rVersion + " through Rscript";

    public RScriptSession(string rscriptPath, string rVersion, string workingDirectory, string reason)
    {
        ArgumentNullException.ThrowIfNull(rVersion);
        this.rscriptPath = Path.GetFullPath(rscriptPath);
        this.rVersion = rVersion;
        this.workingDirectory = Path.GetFullPath(workingDirectory);
        this.reason = reason;
        outputEncoding = OutputEncoding(rVersion);
    }

    public void PublishNotice(string text)
    {
        long current;
        // Emit takes the lock again and rechecks the generation, so a notice racing with a restart
        // is dropped rather than sent to the new session.
        lock (sync) current = generation;
        Emit(current, "notice", new() { ["text"] = text });
    }

    public void PublishState()
    {
        // Monitor locks are reentrant, so Emit can lock again while state, prompt and generation
        // stay a consistent snapshot.
        lock (sync)
        {
            Emit(generation, "state", new() { ["state"] = state, ["prompt"] = currentPrompt });
        }
    }

    public async Task StartAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        bool started;
        // A nonzero generation means an open has already happened, so a second start does nothing.
        lock (sync) started = generation > 0;
        if (started) return;
        await OpenAsync(null);
    }

    private async Task OpenAsync(string? restarted)
    {
        if (!File.Exists(rscriptPath))
            throw new FileNotFoundException("Rscript.exe was not found where R was installed.", rscriptPath);
        long current;
        // StopCoreAsync runs outside the lock. If another run became active meanwhile, the loop
        // stops that one too before claiming a generation.
        while (true)
        {
            // A failed or abandoned run may leave its old child being stopped.
            // Wait for it before allocating a fresh generation, rather than
            // letting it overwrite the new session or racing it for files.
            await StopCoreAsync();
            lock (sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (active is not null) continue;
                // The new generation makes any late Emit from the previous run stale.
                current = generation = RSessionGenerations.Next();
                seq = 0;
                state = "ready";
                currentPrompt = "> ";
            }
            break;
        }
        Directory.CreateDirectory(workingDirectory);
        // The session event is sent first and carries seq 0; the following notices and state get
        // 1, 2 and so on.
        Emit(current, "session", new()
        {
            ["script"] = "",
            ["capabilities"] = new
            {
                formats = new[] { "image/svg+xml", "image/png", "application/pdf" },
                streaming = true,
                stdinReply = false,
                interrupt = true,
                workspace = false,
                restart = true,
                completion = true,
                variables = false
            }
        });
        Emit(current, "notice", new()
        {
            ["text"] = "R " + rVersion + " runs each command as a fresh R session through Rscript, so objects do not persist between commands. " + reason
        });
        // Only restarts after a first start pass text, so a plain start emits a single notice.
        if (restarted is not null) Emit(current, "notice", new() { ["text"] = restarted });
        Emit(current, "state", new() { ["state"] = "ready", ["prompt"] = "> " });
    }

    // R 4.2 and later write UTF-8; older builds write the ANSI code page.
    private static Encoding OutputEncoding(string rVersion)
    {
        // Takes two to four dotted numbers; for example "R version 4.1.3" yields "4.1.3".
        var match = Regex.Match(rVersion, @"\d+(?:\.\d+){1,3}");
        if (!match.Success || !Version.TryParse(match.Value, out var parsed)) return Encoding.UTF8;
        // Build is -1 when only two parts were found, so "4.2" is clamped to 4.2.0 and chooses
        // UTF-8, while "4.1.3" falls through to the ANSI code page.
        if (new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0)) >= new Version(4, 2, 0)) return Encoding.UTF8;
        _ = codePages.Value;
        // Encoding.Default is UTF-8 on .NET Core, so the fallback also decodes as UTF-8.
        try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return Encoding.Default; }
    }

    /// <summary>
    /// Reads until end of stream and emits each chunk as one output event tagged with the stream
    /// name and command id, turning CRLF into LF.
    /// </summary>
    private async Task PumpAsync(StreamReader reader, string stream, uint commandId, long current)
    {
        var buffer = new char[4096];
        var text = new StringBuilder();
        bool pendingReturn = false;
        try
        {
            int count;
            while ((count = await reader.ReadAsync(buffer)) > 0)
            {
                text.Clear();
                if (pendingReturn) { text.Append('\r'); pendingReturn = false; }
                text.Append(buffer, 0, count);
                // Keep the terminator at EOF, but wait when a chunk ends on CR.
                // A following LF may have arrived in the next chunk.
                if (text[^1] == '\r') { pendingReturn = true; text.Length--; }
                text.Replace("\r\n", "\n");
                // A chunk that was only "\r" is empty here, so no event is emitted for it.
                if (text.Length > 0)
                    Emit(current, "output", new()
                    {
                        ["stream"] = stream,
                        ["text"] = text.ToString(),
                        ["commandId"] = commandId
                    });
            }
            // A CR at end of stream is reported as a newline.
            if (pendingReturn)
                Emit(current, "output", new()
                {
                    ["stream"] = stream,
                    ["text"] = "\n",
                    ["commandId"] = commandId
                });
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    private string Head(long current, uint commandId)
    {
        // Keeps the package library in the working directory and sends every
        // default graphics device to an SVG file named for this command.
        string Q(string value) => JsonSerializer.Serialize(value.Replace('\\', '/'));
        // The device counts its openings in n. When no filename is passed, sprintf turns %d into n
        // and %%03d into %03d, which svg then fills with page numbers. For example, generation 7,
        // command 3, second device gives console-<id>-7-run-3-device-2-%03d.svg.
        const string pattern = """
            local({
              # Preserve the package library used by the earlier AlriMex R script runner.
              libdir <- file.path(__WORKING__, 'Lib')
              dir.create(libdir, recursive=TRUE, showWarnings=FALSE)
              .libPaths(c(libdir, .libPaths()))
              n <- 0L
              device <- function() {
                n <<- n + 1L
                args <- mget(as.character(names(as.list(match.call())[-1L])), envir=environment(), inherits=FALSE)
                if (!'filename' %in% names(args)) args$filename <- file.path(__WORKING__, sprintf(__PATTERN__, n))
                do.call(grDevices::svg, args)
                invisible(NULL)
              }
              formals(device) <- formals(grDevices::svg)
              options(device=device)
            }, envir=new.env(parent=baseenv()))

            """;
        return pattern.ReplaceLineEndings("\r\n")
                      .Replace("__WORKING__", Q(workingDirectory))
                      .Replace("__PATTERN__", Q("console-" + sessionId + "-" + current + "-run-" + commandId + "-device-%d-%%03d.svg"));
    }

    /// <summary>
    /// Always throws, because Rscript runs cannot take console replies.
    /// </summary>
    public Task ReplyAsync(long requestId, string text)
        => throw new InvalidOperationException(
            "R running through Rscript cannot ask questions; the interactive console needs 64-bit R 4.2 or later.");

    public Task InterruptAsync()
    {
        Run? run; long current;
        lock (sync)
        {
            run = active;
            // Only a busy run can be interrupted; ready or already-interrupting states return at
            // once.
            if (run is null || state != "busy") return Task.CompletedTask;
            current = generation;
            run.Killed = true;
            state = "interrupting";
            currentPrompt = "Stopping…";
        }
        // The event and the kill happen outside the lock, so Emit locks again and the kill does
        // not block other callers.
        Emit(current, "state", new() { ["state"] = "interrupting", ["prompt"] = "Stopping…" });
        Kill(run.Process);
        return Task.CompletedTask;
    }

    private static void Kill(Process? child)
    {
        if (child is null) return;
        // Killing the whole tree also stops any processes started by Rscript. Errors such as the
        // process having already exited are ignored.
        try { child.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or AggregateException or NotSupportedException) { }
    }

    public async Task RestartAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        bool emitted;
        // A generation of 0 means the session never started, so this open is a first start and
        // gets no restart notice.
        lock (sync) emitted = generation == 0;
        await OpenAsync(emitted ? null : "Each command already runs in a fresh R; there is no workspace to clear.");
    }

    public Task StopAsync() => StopCoreAsync();

    private async Task StopCoreAsync()
    {
        Run? run;
        lock (sync)
        {
            run = active;
            // With no active run, there is nothing to wait for.
            if (run is null) return;
            run.Killed = true;
            if (state == "busy")
            {
                state = "interrupting";
                currentPrompt = "Stopping…";
            }
        }
        Kill(run.Process);
        // Completes only when Finished is signalled for this run.
        await run.Finished.Task;
    }

    private static void ValidateText(string text, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.IndexOf('\0') >= 0) throw new ArgumentException("R console input cannot contain a NUL character.", nameof(text));
        // The limit is in UTF-8 bytes, not characters; for example "é" counts as 2.
        if (Utf8.GetByteCount(text) > maxBytes)
            throw new ArgumentException($"This R input exceeds the {maxBytes:N0}-byte limit. Shorten it and try again.", nameof(text));
    }

    private void Emit(long current, string type, Dictionary<string, object?>? fields = null)
    {
        lock (sync)
        {
            // Events from a replaced generation, or sent after Dispose, are discarded.
            if (current != generation || disposed) return;
            fields ??= new();
            fields["protocolVersion"] = 1;
            fields["type"] = type;
            fields["sessionId"] = sessionId;
            fields["generation"] = current;
            fields["seq"] = type == "session" ? 0 : ++seq;
            // Handlers run synchronously under the lock, so events are delivered one at a time in
            // seq order.
            Event?.Invoke(JsonSerializer.SerializeToElement(fields));
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        Run? run;
        // Incrementing generation makes every pending Emit stale before the child is killed.
        lock (sync) { run = active; disposed = true; generation++; if (run is not null) run.Killed = true; }
        if (run is not null)
        {
            Kill(run.Process);
            // Waits at most two seconds for the run to finish, then removes files anyway.
            run.Finished.Task.Wait(2000);
        }
        RemoveSessionFiles();
    }

    private void RemoveSessionFiles()
    {
        try
        {
            // Matches only this session's prefix, which includes the SVG files named in Head.
            foreach (var file in Directory.EnumerateFiles(workingDirectory, "console-" + sessionId + "-*"))
            {
                // A file that cannot be deleted is skipped, so the rest are still removed.
                try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
