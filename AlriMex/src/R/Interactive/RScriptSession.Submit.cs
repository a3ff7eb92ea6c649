/*
 * Runs one R command at a time by writing it to a script file, starting Rscript on that file in
 * the background and reporting progress as events. SubmitAsync claims the single active run under
 * the `sync` lock, moves the state from ready to busy, emits the accepted, echo and state events,
 * and returns before R starts. RunAsync then writes the file, pumps both output streams until the
 * process exits, and emits a plot event for each SVG file the run left. Last, it deletes the run
 * file and restores the ready state, but only if the generation captured at submission is still
 * current.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlriMex.R.Interactive;

public sealed partial class RScriptSession
{
    /// <summary>
    /// Accepts a command only while ready, then runs it in the background: Head() and the source
    /// go to a run file that Rscript runs, stdout and stderr come as output events, and the SVG
    /// files the run's device wrote as plot events.
    /// </summary>
    public Task SubmitAsync(string source, string origin = "console")
    {
        ValidateText(source, 8388603);
        Run run;
        long current;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (state != "ready" || active is not null) throw new InvalidOperationException("R is busy. Finish or stop that command first.");
            // Captures the generation so that every event and file name of this run is tied to it;
            // RunAsync compares it again at the end.
            current = generation;
            // Pre-incrementing `nextCommand` under the lock gives each run its own id; the first
            // run gets 1.
            run = active = new Run(++nextCommand);
            state = "busy";
            currentPrompt = "";
        }
        Emit(current, "commandAccepted", new() { ["commandId"] = run.Id, ["origin"] = origin });
        Emit(current, "inputEcho", new() { ["commandId"] = run.Id, ["text"] = source, ["prompt"] = "> ", ["origin"] = origin });
        Emit(current, "state", new() { ["state"] = "busy", ["prompt"] = "" });
        // Fire and forget: the returned task completes on acceptance, not when R finishes;
        // completion is signalled through `run.Finished`.
        _ = Task.Run(() => RunAsync(run, source, current));
        return Task.CompletedTask;
    }

    private async Task RunAsync(Run run, string source, long current)
    {
        // For example, session "s", generation 3 and run 7 give "console-s-3-run-7.r"; the plot
        // search below uses the same prefix.
        var file = Path.Combine(workingDirectory, "console-" + sessionId + "-" + current + "-run-" + run.Id + ".r");
        // Starts as "error" so a run that throws one of the caught exceptions reports error, while
        // the finish events still follow.
        var status = "error";
        try
        {
            File.WriteAllText(file, Head(current, run.Id) + source, Utf8);
            var start = new ProcessStartInfo(rscriptPath)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = outputEncoding,
                StandardErrorEncoding = outputEncoding,
            };
            start.ArgumentList.Add("--no-save");
            start.ArgumentList.Add(file);
            using var process = Process.Start(start)!;
            bool killed;
            // Stores the process under the lock so a stop request can reach it; a stop that
            // arrived before the process existed is honoured on the next line.
            lock (sync) { run.Process = process; killed = run.Killed; }
            if (killed) Kill(process);
            // Reading both pipes while waiting for exit keeps either one from blocking R when its
            // buffer fills.
            await Task.WhenAll(PumpAsync(process.StandardOutput, "stdout", run.Id, current),
                PumpAsync(process.StandardError, "stderr", run.Id, current), process.WaitForExitAsync());
            // An interrupt wins over the exit code; otherwise exit code 0 gives "ok" and any other
            // code gives "error".
            lock (sync) status = run.Killed ? "interrupted" : process.ExitCode == 0 ? "ok" : "error";
            // Ordinal order is stable but textual, so "device-10" comes before "device-2".
            foreach (var plot in Directory.GetFiles(workingDirectory, "console-" + sessionId + "-" + current + "-run-" + run.Id + "-device-*.svg").OrderBy(p => p, StringComparer.Ordinal))
            {
                long serial;
                // The counter is shared across runs, so plot labels keep rising through the
                // session.
                lock (sync) serial = ++nextFilePlot;
                var info = new FileInfo(plot);
                Emit(current, "plot", new()
                {
                    ["plotId"] = $"{sessionId}-{current}-{serial}",
                    ["revision"] = 1,
                    ["mime"] = "image/svg+xml",
                    ["preview"] = info.Length <= 20 * 1024 * 1024 ? "data:image/svg+xml;base64," + Convert.ToBase64String(File.ReadAllBytes(plot)) : null,
                    ["uri"] = new Uri(info.FullName).AbsoluteUri,
                    ["path"] = info.FullName,
                    ["label"] = "R plot " + serial
                });
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Emit(current, "notice", new() { ["text"] = "R could not run the command: " + e.Message });
        }
        finally
        {
            // Runs whether or not R succeeded; a failed delete is ignored.
            try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        lock (sync)
        {
            // Clears `active` only if no other run has replaced this one.
            if (active == run) active = null;
            // Returns to ready only when the generation has not moved on and the state is busy or
            // interrupting.
            if (current == generation && state is "busy" or "interrupting") { state = "ready"; currentPrompt = "> "; }
        }
        Emit(current, "commandFinished", new() { ["commandId"] = run.Id, ["status"] = status });
        Emit(current, "state", new() { ["state"] = "ready", ["prompt"] = "> " });
        // `TrySetResult` wakes anything waiting on this run and does not throw if the result is
        // already set.
        run.Finished.TrySetResult();
    }
}
