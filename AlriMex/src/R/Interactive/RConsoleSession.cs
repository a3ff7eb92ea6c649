/*
 * Hosts an interactive R process behind a native helper and turns its traffic into numbered JSON
 * events for a listener. Requests go to the helper's standard input as length-prefixed binary
 * frames. The helper answers with one JSON object per standard-output line, which a background
 * reader dispatches, while a second reader forwards raw standard error. The generation, prompt,
 * pending request and active command are shared under one lock, and each read-back checks the
 * generation so a restarted session ignores its predecessor's late traffic. After the first top
 * prompt an internal setup script installs SVG plot capture, and after each user command an
 * internal snapshot command writes plot files, which are published with changed output files
 * before the command is reported finished.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlriMex.R.Interactive;

/// <summary>The native R Console protocol (version 1).</summary>
public sealed partial class RConsoleSession : IRSession, IDisposable
{
    /// <summary>
    /// Writes no byte-order mark and throws on invalid UTF-16, such as a lone surrogate, so
    /// ValidateText and SendAsync reject such text with an ArgumentException instead of sending
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly string helper;
    private readonly string rHome;
    private readonly string workingDirectory;
    /// <summary>
    /// Guards the mutable fields below. Emit also holds it while listeners run, so event order
    /// matches seq order.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Serializes frame writes so two frames never interleave on the helper's input.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    /// <summary>
    /// Serializes start, stop and restart so lifecycle steps never overlap.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly string sessionId = Guid.NewGuid().ToString("N");
    private Process? process;
    /// <summary>
    /// Byte limit for a one-line answer, taken from the prompt's maxBytes; 4094 is used when the
    /// helper omits it.
    /// </summary>
    private int requestMaxBytes = 4094;
    /// <summary>
    /// generation identifies the current process run; seq numbers the events within it.
    /// </summary>
    private long generation, seq;
    /// <summary>
    /// state holds stopped, busy, ready, input, continuation or stopping; requestKind records what
    /// kind of answer the pending request takes.
    /// </summary>
    private string state = "stopped", requestKind = "input", currentPrompt = "";
    private uint nextCommand;
    /// <summary>
    /// Host-side token for the pending input request, null when R is not waiting for an answer;
    /// ReplyAsync must quote it.
    /// </summary>
    private long? requestId;
    private long nextInputToken;
    /// <summary>
    /// The helper's own id for that request, sent back inside the reply frame.
    /// </summary>
    private uint nativeRequestId;
    private string rDescription = "R";
    private Command? active;
    /// <summary>
    /// configured becomes true once the setup script has reported status ok.
    /// </summary>
    private bool disposed, configured;
    /// <summary>
    /// Completed at the first ready top prompt, or faulted when a reader stops, which releases the
    /// wait in StartCoreAsync.
    /// </summary>
    private TaskCompletionSource? started;
    /// <summary>
    /// plotIndexLines counts index lines already published; nextFilePlot numbers plots found among
    /// output files.
    /// </summary>
    private long plotIndexLines, nextFilePlot;
    private string plotIndex = "";

    public bool PersistentWorkspace => true;
    public string RDescription { get { lock (sync) return rDescription; } }
    public event Action<JsonElement>? Event;

    /// <summary>
    /// Reads the generation at call time, so the notice belongs to whichever run is current then.
    /// </summary>
    public void PublishNotice(string text)
    {
        long current;
        lock (sync) current = generation;
        Emit(current, "notice", new()
        {
            ["text"] = text
        });
    }

    public void PublishState()
    {
        lock (sync)
        {
            // The internal stopping state is reported to listeners as interrupting, matching what
            // InterruptAsync emits.
            var s = state == "stopping" ? "interrupting" : state;
            Emit(generation, "state", new()
            {
                ["state"] = s,
                ["prompt"] = currentPrompt
            });
            // Repeats the same inputRequested payload the prompt handler emitted, so the pending
            // request can still be answered with its current token.
            if (requestId is { } current)
                Emit(generation, "inputRequested", new()
                {
                    ["requestId"] = current.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["prompt"] = currentPrompt,
                    ["kind"] = requestKind,
                    ["addToHistory"] = requestKind == "continuation",
                    ["maxBytes"] = requestMaxBytes
                });
        }
    }

    /// <summary>
    /// Runs the helper with --version and returns its trimmed output only if it exits with code 0
    /// within 10 seconds and the text has the form digits.digits, for example 4.4. A failed start,
    /// a read error or a timeout yields null.
    /// </summary>
    public static string? CompiledRSeries(string nativeHelper)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(nativeHelper, "--version")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            if (process is null) return null;
            // Reads to the end before waiting, so a full output pipe cannot keep the helper
            // blocked while WaitForExit runs.
            var version = process.StandardOutput.ReadToEnd().Trim();
            return process.WaitForExit(10000) && process.ExitCode == 0 && Regex.IsMatch(version, @"^\d+\.\d+$")
                ? version : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>
    /// Paths are made absolute once, so the arguments passed to the helper and the
    /// working-directory prefix check in ReadPlotsAsync work on the same absolute form.
    /// </summary>
    public RConsoleSession(string nativeHelper, string rHome, string workingDirectory)
    {
        helper = Path.GetFullPath(nativeHelper);
        this.rHome = Path.GetFullPath(rHome);
        this.workingDirectory = Path.GetFullPath(workingDirectory);
    }

    /// <summary>Starts R after the native helper proves its startup handshake.</summary>
    public async Task StartAsync()
    {
        await lifecycle.WaitAsync();
        try { await StartCoreAsync(); }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Returns at once if a live process exists. Otherwise it resets per-run state under a new
    /// generation, emits the session and busy-state events, launches the helper, starts both
    /// readers and waits up to 25 seconds for the first ready top prompt. Any failure, including
    /// that timeout, kills the child, marks the run stopped and rethrows.
    /// </summary>
    private async Task StartCoreAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (process is { HasExited: false }) return;
        if (!File.Exists(helper)) throw new FileNotFoundException("The native R console helper is missing. Reinstall AlriMex to restore it.", helper);
        Directory.CreateDirectory(workingDirectory);
        long current;
        lock (sync)
        {
            // A new generation makes every reader, frame and event of the previous run stale; seq
            // restarts at zero for it.
            current = generation = RSessionGenerations.Next();
            seq = 0;
            requestId = null;
            active = null;
            configured = false;
            state = "busy";
            plotIndexLines = 0;
            // The index name includes the generation, so each run starts with its own index and
            // plotIndexLines can start at 0.
            plotIndex = Path.Combine(workingDirectory, $"console-plots-{sessionId}-{current}.tsv");
            // Continuations run asynchronously, so completing this from a reader while sync is
            // held does not run StartCoreAsync's continuation inline.
            started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        Emit(current, "session", new()
        {
            ["script"] = "",
            ["capabilities"] = new { imageMimeTypes = new[] { "image/svg+xml", "image/png", "application/pdf" }, plots = true, widgets = false, interrupt = true, binaryInput = false, hostedPlots = true, hostedFiles = true, captyieldedOutput = true }
        });
        Emit(current, "state", new() { ["state"] = "busy", ["prompt"] = "Starting R…" });
        var psi = new ProcessStartInfo(helper)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        psi.ArgumentList.Add("--r-home"); psi.ArgumentList.Add(rHome);
        psi.ArgumentList.Add("--working-directory"); psi.ArgumentList.Add(workingDirectory);
        // Drops these locale variables from the child's environment so the helper and R do not
        // inherit them.
        psi.Environment.Remove("LC_ALL"); psi.Environment.Remove("LC_CTYPE");
        var child = new Process { StartInfo = psi };
        var launched = false;
        try
        {
            launched = child.Start();
            if (!launched) throw new IOException("The R console helper could not start.");
            process = child;
            // Each reader is bound to this child and generation, so it keeps working against this
            // run even after a restart replaces process.
            _ = Task.Run(() => ReadEventsAsync(child, current));
            _ = Task.Run(() => ReadRawOutputAsync(child, current));
            // Completes when AtTopPromptAsync finishes setup and faults when a reader fails or the
            // helper exits; WaitAsync throws TimeoutException after 25 seconds.
            await started!.Task.WaitAsync(TimeSpan.FromSeconds(25));
        }
        catch
        {
            if (launched && !child.HasExited) child.Kill(true);
            child.Dispose();
            process = null;
            bool stopped;
            lock (sync)
            {
                // Only a failure of the still-current run changes state; a dispose or newer start
                // since then keeps its own state.
                stopped = generation == current && !disposed && state != "stopped";
                if (stopped) { state = "stopped"; active = null; requestId = null; currentPrompt = "Restart R to continue."; }
            }
            if (stopped) Emit(current, "state", new() { ["state"] = "stopped", ["prompt"] = "Restart R to continue." });
            throw;
        }
    }

    /// <summary>
    /// Accepts a command only at a ready top prompt with nothing active. It records a file snapshot
    /// for later comparison, emits accepted, echo and busy events, then sends an opcode 1 frame
    /// carrying the command id. A send failure marks the run stopped before rethrowing.
    /// </summary>
    public async Task SubmitAsync(string source, string origin = "console")
    {
        ArgumentNullException.ThrowIfNull(source);
        // 8388603 is the 8388608-byte frame limit in SendAsync minus one opcode byte and four id
        // bytes, so a command that passes here fits in one frame.
        ValidateText(source, 8388603);
        long current;
        Command command;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (state != "ready" || active is not null) throw new InvalidOperationException("R is busy or is waiting for an answer. Finish or stop that command first.");
            current = generation;
            // Ids come from the same counter that internal commands use.
            command = active = new Command(++nextCommand, source, origin) { FilesBefore = ROutputFiles.Snapshot(workingDirectory) };
            state = "busy"; requestId = null;
        }
        Emit(current, "commandAccepted", new()
        {
            ["commandId"] = command.Id,
            ["origin"] = origin
        });
        Emit(current, "inputEcho", new()
        {
            ["commandId"] = command.Id,
            ["text"] = source,
            ["prompt"] = "> ",
            ["origin"] = origin
        });
        Emit(current, "state", new() { ["state"] = "busy", ["prompt"] = "" });
        try { await SendAsync(1, command.Id, source, current); }
        catch (Exception ex) { TransportFailed(current, ex); throw; }
    }

    /// <summary>
    /// Answers only the request whose token is current, and only while R waits in the input or
    /// continuation state. The token is cleared at once, so a second reply with the same token
    /// fails. Continuation lines may span lines and run up to 8388603 bytes; other answers must be
    /// one line within the helper's maxBytes. The frame uses opcode 2 and the helper's native
    /// request id.
    /// </summary>
    public async Task ReplyAsync(long requestId, string text)
    {
        long current; uint nativeId; string kind; string Prompt;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (this.requestId != requestId || state is not "input" and not "continuation")
                throw new InvalidOperationException("That input request has expired. Use the current R prompt.");
            ValidateText(text, requestKind == "continuation" ? 8388603 : requestMaxBytes);
            if (requestKind != "continuation" && (text.Contains('\n') || text.Contains('\r')))
                throw new ArgumentException("An answer to this R prompt must be one line.", nameof(text));
            nativeId = nativeRequestId; kind = requestKind; Prompt = currentPrompt; current = generation;
            this.requestId = null; state = "busy";
        }
        Emit(current, "inputEcho", new()
        {
            ["text"] = text,
            ["prompt"] = kind == "continuation" ? "+ " : Prompt,
            ["origin"] = kind == "continuation" ? "console" : "input"
        });
        Emit(current, "state", new() { ["state"] = "busy", ["prompt"] = "" });
        try { await SendAsync(2, nativeId, text, current); }
        catch (Exception ex) { TransportFailed(current, ex); throw; }
    }

    /// <summary>
    /// Acts only while a command is active and R is neither ready nor stopped. It sends a bare
    /// opcode 3 frame whose size field is 1, five bytes in total. Only AtTopPromptAsync returns the
    /// state to ready, when the helper reports the next top prompt.
    /// </summary>
    public async Task InterruptAsync()
    {
        long current;
        lock (sync)
        {
            if (state is "ready" or "stopped" || active is null) return;
            current = generation; state = "stopping"; requestId = null;
        }
        Emit(current, "state", new()
        {
            ["state"] = "interrupting",
            ["prompt"] = "Stopping…"
        });
        try { await SendAsync(3, null, null, current); }
        catch (Exception ex) { TransportFailed(current, ex); throw; }
    }

    /// <summary>
    /// Holds the lifecycle lock across both steps, so no other start or stop can run between them.
    /// </summary>
    public async Task RestartAsync()
    {
        await lifecycle.WaitAsync();
        try { await StopCoreAsync(); await StartCoreAsync(); }
        finally { lifecycle.Release(); }
    }

    public async Task StopAsync()
    {
        await lifecycle.WaitAsync();
        try { await StopCoreAsync(); }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// A frame is a 4-byte little-endian size that excludes itself, the opcode, an optional 4-byte
    /// little-endian id and the UTF-8 text. For example, command 7 with source x has size 1 + 4 + 1
    /// = 6 and a 10-byte frame: 06 00 00 00, then 01, then 07 00 00 00, then the byte for x.
    /// </summary>
    private async Task SendAsync(byte opcode, uint? id, string? text, long current)
    {
        var payload = text is null ? [] : Utf8.GetBytes(text);
        var size = 1 + (id is null ? 0 : 4) + payload.Length;
        if (size > 8388608) throw new ArgumentException("The console command exceeds the 8 MB limit.");
        var frame = new byte[4 + size];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)size);
        frame[4] = opcode;
        if (id is not null) BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(5), id.Value);
        payload.CopyTo(frame.AsSpan(id is null ? 5 : 9));
        await writes.WaitAsync();
        try
        {
            Process? child;
            lock (sync)
            {
                // A frame for a replaced run or a disposed session is dropped silently rather than
                // sent to the new process.
                if (current != generation || disposed) return;
                child = process;
            }
            // A missing or exited process throws, and the public callers turn that into
            // TransportFailed.
            if (child is null || child.HasExited) throw new IOException("The R session has stopped. Restart it to continue.");
            await child.StandardInput.BaseStream.WriteAsync(frame);
            await child.StandardInput.BaseStream.FlushAsync();
        }
        finally { writes.Release(); }
    }

    /// <summary>
    /// Parses each non-empty stdout line as one JSON event and handles the events one at a time, in
    /// order. At end of stream it waits for exit, marks the run stopped, fails a pending start and
    /// emits exited and stopped events. Any other exception, including malformed JSON or a failed
    /// setup thrown from HandleAsync, also stops the run and reports its message.
    /// </summary>
    private async Task ReadEventsAsync(Process child, long current)
    {
        try
        {
            while (await child.StandardOutput.ReadLineAsync() is { } line)
            {
                if (line.Length == 0) continue;
                using var item = JsonDocument.Parse(line);
                await HandleAsync(item.RootElement, current);
            }
            await child.WaitForExitAsync();
            lock (sync)
            {
                // A newer run owns the state by now, so a finished old process changes nothing.
                if (generation != current) return;
                state = "stopped"; requestId = null;
                started?.TrySetException(new IOException($"The native R helper exited ({child.ExitCode})."));
            }
            Emit(current, "exited", new() { ["exitCode"] = child.ExitCode });
            Emit(current, "state", new() { ["state"] = "stopped", ["prompt"] = "Restart R to continue." });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            lock (sync)
            {
                if (current != generation || disposed) return;
                started?.TrySetException(ex);
                state = "stopped";
            }
            Emit(current, "notice", new() { ["text"] = "R console connection failed: " + ex.Message });
            Emit(current, "exited", new() { ["error"] = ex.Message });
        }
    }

    /// <summary>
    /// Forwards the helper's standard error verbatim in chunks of up to 4096 characters, tagged as
    /// native; a stream error simply ends the method.
    /// </summary>
    private async Task ReadRawOutputAsync(Process child, long current)
    {
        var buffer = new char[4096];
        try
        {
            int count;
            while ((count = await child.StandardError.ReadAsync(buffer)) > 0)
                Emit(current, "output", new()
                {
                    ["stream"] = "stderr",
                    ["text"] = new string(buffer, 0, count),
                    ["native"] = true
                });
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>
    /// Dispatches one helper event by its type. Unknown types are ignored, while an event lacking
    /// type throws into ReadEventsAsync.
    /// </summary>
    private async Task HandleAsync(JsonElement item, long current)
    {
        lock (sync) if (current != generation || disposed) return;
        var type = item.GetProperty("type").GetString();
        switch (type)
        {
            case "ready":
                // When rVersion is absent the description is R followed by a single space.
                lock (sync) rDescription = "R " + (GetString(item, "rVersion") ?? "");
                Emit(current, "notice", new()
                {
                    ["text"] = "R " + GetString(item, "rVersion") + " — interactive session."
                });
                break;
            case "output":
                Command? runningCommand;
                lock (sync) runningCommand = active;
                // Output produced by setup or snapshot commands is suppressed; output arriving
                // with no active command is emitted with a null commandId.
                if (runningCommand?.Internal is null)
                Emit(current, "output", new()
                {
                    ["stream"] = GetString(item, "stream", "stdout"),
                    ["text"] = GetString(item, "text"),
                    ["commandId"] = runningCommand?.Id
                });
                break;
            case "completed":
                lock (sync)
                {
                    if (current != generation || disposed) return;
                    // The status is only recorded here. AtTopPromptAsync reads it at the next top
                    // prompt to decide what runs next, and error is the default when the helper
                    // omits it.
                    if (active is not null) active.Status = GetString(item, "status", "error");
                    requestId = null;
                }
                break;
            case "error":
                Emit(current, "notice", new()
                {
                    ["text"] = GetString(item, "message")
                });
                break;
            case "prompt":
                var kind = GetString(item, "kind");
                // A top-level prompt ends a command; any other kind asks for an answer.
                if (kind == "top")
                {
                    await AtTopPromptAsync(current, GetString(item, "text", "> "));
                    break;
                }
                var requestKind = kind == "continuation" ? "continuation" : "input";
                long token;
                lock (sync)
                {
                    if (current != generation || disposed) return;
                    // A fresh host token per request makes any answer to an earlier request fail
                    // the check in ReplyAsync.
                    requestId = token = ++nextInputToken;
                    nativeRequestId = item.GetProperty("requestId").GetUInt32();
                    // An absent maxBytes falls back to 4094.
                    requestMaxBytes = item.TryGetProperty("maxBytes", out var max) ? max.GetInt32() : 4094;
                    this.requestKind = kind;
                    state = requestKind; currentPrompt = GetString(item, "text") ?? "";
                }
                Emit(current, "state", new()
                {
                    ["state"] = requestKind,
                    ["prompt"] = GetString(item, "text")
                });
                Emit(current, "inputRequested", new()
                {
                    ["requestId"] = token.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["prompt"] = GetString(item, "text"),
                    ["kind"] = kind,
                    ["addToHistory"] = kind == "continuation",
                    ["maxBytes"] = requestMaxBytes
                });
                break;
        }
    }

    /// <summary>
    /// Drives a chain of top prompts. The first prompt of a run sends the bootstrap as a setup
    /// command, and the next marks setup done if its status is ok or throws otherwise. After a user
    /// command that reported a status, a snapshot command is sent with that command as parent. The
    /// prompt after the snapshot reads the plot index, switches back to the parent, publishes its
    /// changed files, marks the session ready and emits commandFinished. Only the last step of each
    /// chain reaches ready and completes the pending start.
    /// </summary>
    private async Task AtTopPromptAsync(long current, string prompt)
    {
        Command? command;
        bool needsSetup;
        lock (sync)
        {
            if (current != generation || disposed) return;
            command = active; requestId = null;
            needsSetup = !configured;
        }
        if (needsSetup)
        {
            if (command?.Internal == "setup")
            {
                // The IOException propagates to ReadEventsAsync, which stops the run and faults
                // the pending start.
                if (command.Status != "ok") throw new IOException("R console graphics setup failed.");
                lock (sync)
                {
                    if (current != generation || disposed) return;
                    configured = true;
                }
            }
            else
            {
                await InternalAsync(Bootstrap(), "setup", null, current);
                return;
            }
        }
        else if (command?.Internal is null && command?.Status is not null)
        {
            // The call is wrapped in try with silent output, so an error inside the capture code
            // does not surface as a user error.
            await InternalAsync($"invisible(try(base::getOption('.alrimex.console')$snapshot(), silent=TRUE))", "snapshot", command, current);
            return;
        }
        if (command?.Internal == "snapshot")
        {
            await ReadPlotsAsync(current);
            command = command.Parent;
        }
        // Only user commands compare output files; internal commands carry no FilesBefore.
        if (command is not null && command.Internal is null) await ReadFilesAsync(command, current);
        lock (sync)
        {
            if (current != generation || disposed) return;
            active = null; state = "ready"; currentPrompt = prompt;
        }
        if (command is not null && command.Internal is null)
            Emit(current, "commandFinished", new()
            {
                ["commandId"] = command.Id,
                ["status"] = command.Status ?? "error"
            });
        Emit(current, "state", new()
        {
            ["state"] = "ready",
            ["prompt"] = prompt
        });
        // This releases StartCoreAsync once setup is done; later calls have no effect because the
        // source can complete only once.
        lock (sync) if (current == generation && !disposed) started?.TrySetResult();
    }

    /// <summary>
    /// Makes an internal command the active one and sends it like a user command. Its output is
    /// suppressed, and no accepted, echo or finished events are emitted for it.
    /// </summary>
    private async Task InternalAsync(string source, string purpose, Command? parent, long current)
    {
        Command command;
        lock (sync)
        {
            if (current != generation || disposed) return;
            command = active = new Command(++nextCommand, source, "internal", purpose) { Parent = parent };
            state = "busy";
        }
        await SendAsync(1, command.Id, source, current);
    }

    /// <summary>
    /// Builds the R setup script. The script keeps capture state in an environment stored in an R
    /// option rather than the global workspace. It prepends a Lib folder under the working
    /// directory to the library path and replaces the default device with one that writes SVG files
    /// there and enables its display list. It hooks new-page events and dev.off, so the previous
    /// page is replayed into a numbered SVG and a tab-separated id, revision and path line is
    /// appended to the index that ReadPlotsAsync reads.
    /// </summary>
    private string Bootstrap()
    {
        // Quotes a value as a JSON string literal after turning backslashes into slashes, and the
        // script uses it as an R double-quoted string; C:\w becomes "C:/w".
        static string Q(string value) => JsonSerializer.Serialize(value.Replace('\\', '/'));
        // The file prefix falls under the console-{sessionId}- pattern that RemoveSessionFiles
        // deletes, and index is the current run's plotIndex.
        var workDir = Q(workingDirectory); var index = Q(plotIndex); var prefix = Q($"console-{sessionId}-{generation}");
        return $$"""
local({
  s <- new.env(parent=baseenv()); s$serial <- 0L; s$revision <- 0L; s$capturing <- FALSE
  s$pages <- new.env(parent=emptyenv()); s$owned <- new.env(parent=emptyenv())
  s$folder <- {{workDir}}; s$index <- {{index}}; s$prefix <- {{prefix}}
  # Preserve the package library used by the earlier AlriMex R script runner.
  libdir <- file.path(s$folder, 'Lib')
  dir.create(libdir, recursive=TRUE, showWarnings=FALSE)
  .libPaths(c(libdir, .libPaths()))
  s$snapshot <- function() {
    previous <- grDevices::dev.cur(); key <- as.character(previous)
    page <- s$pages[[key]]
    if (s$capturing || !isTRUE(s$owned[[key]]) || is.null(page)) return(invisible(NULL))
    p <- grDevices::recordPlot()
    # Cairo reports some exact point sizes just below their value; avoid truncating a point on replay.
    size <- round(grDevices::dev.size('in'), 12L)
    # Explicit file devices without a display list remain file outputs, not blank console previews.
    if (is.null(p[[1L]])) return(invisible(NULL))
    if (identical(p, page$lastPlot)) return(invisible(NULL))
    s$revision <- s$revision + 1L
    path <- file.path(s$folder, sprintf('%s-plot-%d-rev-%d.svg', s$prefix, page$id, s$revision))
    s$capturing <- TRUE; snapshotDevice <- NA_integer_
    on.exit({if(snapshotDevice %in% grDevices::dev.list()) grDevices::dev.off(snapshotDevice); if(previous %in% grDevices::dev.list()) grDevices::dev.set(previous); s$capturing <- FALSE}, add=TRUE)
    grDevices::svg(path, width=size[1L], height=size[2L]); snapshotDevice <- grDevices::dev.cur()
    grDevices::replayPlot(p); grDevices::dev.off(snapshotDevice); grDevices::dev.set(previous)
    cat(page$id, s$revision, path, sep='\t', file=s$index, append=TRUE); cat('\n', file=s$index, append=TRUE)
    page$lastPlot <- p; s$pages[[key]] <- page
    invisible(NULL)
  }
  begin <- function() if(!s$capturing) {
    key <- as.character(grDevices::dev.cur())
    if(isTRUE(s$owned[[key]])) {
      s$serial <- s$serial + 1L
      s$pages[[key]] <- list(id=s$serial, lastPlot=NULL)
    }
  }
  before <- function() if(!s$capturing) s$snapshot()
  # plot.new also starts each panel within mfrow/layout. par('page') distinguishes a new page.
  s$newBasePage <- FALSE
  beforeBase <- function() if(!s$capturing) {
    s$newBasePage <- graphics::par('page')
    if(s$newBasePage) s$snapshot()
  }
  beginBase <- function() if(!s$capturing && isTRUE(s$newBasePage)) begin()
  setHook('before.plot.new', beforeBase, 'append'); setHook('plot.new', beginBase, 'append')
  setHook('before.grid.newpage', before, 'append'); setHook('grid.newpage', begin, 'append')
  # R's dev.off closes its display list immediately; graphics.off calls that
  # same function in the namespace. Trace both public bindings before close.
  s$beforeClose <- function(which) {
    if(s$capturing || length(which) != 1L || is.na(which)) return(invisible(NULL))
    which <- as.integer(which); previous <- grDevices::dev.cur()
    if(!which %in% grDevices::dev.list()) return(invisible(NULL))
    on.exit(if(previous %in% grDevices::dev.list()) grDevices::dev.set(previous), add=TRUE)
    if(which != previous) grDevices::dev.set(which)
    s$snapshot()
  }
  s$afterClose <- function(which) {
    if(s$capturing || length(which) != 1L || is.na(which) || which %in% grDevices::dev.list()) return(invisible(NULL))
    key <- as.character(as.integer(which))
    if(exists(key, s$pages, inherits=FALSE)) rm(list=key, envir=s$pages)
    if(exists(key, s$owned, inherits=FALSE)) rm(list=key, envir=s$owned)
    invisible(NULL)
  }
  n <- 0L
  device <- function() {
    n <<- n + 1L
    args <- mget(as.character(names(as.list(match.call())[-1L])), envir=environment(), inherits=FALSE)
    owned <- !'filename' %in% names(args)
    if(owned) args$filename <- file.path(s$folder, sprintf('%s-device-%d-%%03d.svg', s$prefix, n))
    do.call(grDevices::svg, args)
    if(owned) {
      s$owned[[as.character(grDevices::dev.cur())]] <- TRUE
      grDevices::dev.control(displaylist='enable')
    }
    invisible(NULL)
  }
  formals(device) <- formals(grDevices::svg); options(device=device)
  # Keep frontend state outside the user's workspace: rm(list=ls(all.names=TRUE)) is safe.
  options(.alrimex.console=s)
  beforeClose <- quote(invisible(try(base::getOption('.alrimex.console')$beforeClose(which), silent=TRUE)))
  afterClose <- quote(invisible(try(base::getOption('.alrimex.console')$afterClose(which), silent=TRUE)))
  for(where in list(asNamespace('grDevices'), as.environment('package:grDevices')))
    trace('dev.off', tracer=beforeClose, exit=afterClose, where=where, print=FALSE)
}, envir=new.env(parent=baseenv()))
""";
    }

    /// <summary>
    /// Publishes only index lines added since the last call, tracked by plotIndexLines. Each valid
    /// line holds a page id, a revision and a path separated by tabs. Malformed lines, paths
    /// outside the working directory and missing files are skipped but still count as consumed. For
    /// example, a line with 3, 5 and a path in the folder yields plotId sessionId-generation-3,
    /// revision 5 and label R plot 3.
    /// </summary>
    private async Task ReadPlotsAsync(long current)
    {
        string indexFile;
        long consumed;
        lock (sync) { if (current != generation || disposed) return; indexFile = plotIndex; consumed = plotIndexLines; }
        if (!File.Exists(indexFile)) return;
        var lines = await File.ReadAllLinesAsync(indexFile);
        lock (sync) if (current != generation || disposed) return;
        foreach (var line in lines.Skip((int)consumed))
        {
            var parts = line.Split('\t');
            if (parts.Length != 3 || !long.TryParse(parts[0], out var serial) || !long.TryParse(parts[1], out var revision)) continue;
            var path = Path.GetFullPath(parts[2]);
            // Appending the separator stops a sibling folder whose name merely starts with the
            // working directory's name, such as /work2 beside /work, from passing.
            if (!path.StartsWith(workingDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(path)) continue;
            string? preview = null;
            // Files up to 20 MiB are inlined as a base64 data URI. Larger files get a notice and a
            // null preview but still get a plot event with their file URI.
            if (new FileInfo(path).Length <= 20 * 1024 * 1024)
            {
                var bytes = await File.ReadAllBytesAsync(path);
                preview = "data:image/svg+xml;base64," + Convert.ToBase64String(bytes);
            }
            else
                Emit(current, "notice", new()
                {
                    ["text"] = "This chart exceeds the preview limit. Use Open chart to view its original SVG."
                });
            Emit(current, "plot", new()
            {
                ["plotId"] = $"{sessionId}-{current}-{serial}",
                ["revision"] = revision,
                ["mime"] = "image/svg+xml",
                ["preview"] = preview,
                ["uri"] = new Uri(path).AbsoluteUri,
                ["path"] = path,
                ["label"] = "R plot " + serial
            });
        }
        // Stored only while the run is still current, so an old read never overwrites a newer
        // run's counter.
        lock (sync) if (current == generation && !disposed) plotIndexLines = lines.Length;
    }

    /// <summary>
    /// Asks ROutputFiles for the files that changed since the command's snapshot and emits each
    /// returned event. It passes a counter for numbering file plots and a callback that reports
    /// whether this run is still current.
    /// </summary>
    private async Task ReadFilesAsync(Command command, long current)
    {
        if (command.FilesBefore is null) return;
        foreach (var (type, fields) in await ROutputFiles.ChangedAsync(workingDirectory, command.FilesBefore, sessionId, current, () => ++nextFilePlot, () =>
        {
            lock (sync) return current == generation && !disposed;
        }))
            Emit(current, type, fields);
    }

    /// <summary>
    /// Rejects NUL characters and text whose UTF-8 size exceeds maxBytes. For example, with a limit
    /// of 4094, 2048 two-byte characters make 4096 bytes and fail.
    /// </summary>
    private static void ValidateText(string text, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Contains('\0')) throw new ArgumentException("R console input cannot contain a NUL character.", nameof(text));
        if (Utf8.GetByteCount(text) > maxBytes) throw new ArgumentException($"This R input exceeds the {maxBytes:N0}-byte limit. Shorten it and try again.", nameof(text));
    }

    /// <summary>
    /// Moves the current run to stopped after a failed send and tells listeners to restart; calls
    /// from stale runs are ignored.
    /// </summary>
    private void TransportFailed(long current, Exception error)
    {
        lock (sync)
        {
            if (current != generation || disposed) return;
            state = "stopped"; active = null; requestId = null;
        }
        Emit(current, "notice", new() { ["text"] = "The R connection failed. Restart R to continue. " + error.Message });
        Emit(current, "state", new() { ["state"] = "stopped", ["prompt"] = "Restart R to continue." });
    }

    /// <summary>
    /// Adds the protocol envelope and delivers the event synchronously while sync is held, so
    /// concurrent emitters cannot reorder seq. The session event always carries seq 0 without
    /// consuming a number, so the next event of the run gets 1. Events from stale runs or after
    /// dispose are dropped.
    /// </summary>
    private void Emit(long current, string type, Dictionary<string, object?>? fields = null)
    {
        lock (sync)
        {
            if (current != generation || disposed) return;
            fields ??= [];
            fields["protocolVersion"] = 1;
            fields["type"] = type;
            fields["sessionId"] = sessionId;
            fields["generation"] = current;
            fields["seq"] = type == "session" ? 0 : ++seq;
            Event?.Invoke(JsonSerializer.SerializeToElement(fields));
        }
    }

    /// <summary>
    /// Deletes this session's capture files and index files from every run in the working
    /// directory, skipping any file that cannot be removed.
    /// </summary>
    private void RemoveSessionFiles()
    {
        try
        {
            foreach (var pattern in new[] { $"console-{sessionId}-*", $"console-plots-{sessionId}-*" })
                foreach (var file in Directory.EnumerateFiles(workingDirectory, pattern))
                    try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the fallback when the property is absent or JSON null; a value that is not a string
    /// throws.
    /// </summary>
    private static string GetString(JsonElement item, string name, string fallback = "") =>
        item.TryGetProperty(name, out var value) ? value.GetString() ?? fallback : fallback;

    /// <summary>
    /// A user command has Internal null, while internal ones carry setup or snapshot. Status comes
    /// from the completed event, Parent links a snapshot to the user command it follows, and
    /// FilesBefore is the output-file snapshot taken at submission.
    /// </summary>
    private sealed record Command(uint Id, string Source, string Origin, string? Internal = null)
    {
        public string? Status { get; set; }
        public Command? Parent { get; init; }
        public IReadOnlyDictionary<string, ROutputFiles.FileStamp>? FilesBefore { get; init; }
    }
}
