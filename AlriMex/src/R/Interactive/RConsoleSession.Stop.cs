/*
 * Shuts down the R helper process, either on a stop request or on disposal. Both paths take the
 * process out of the shared fields under the lock and cancel any pending start. They then kill the
 * process tree and wait a bounded time outside the lock before removing the session files. Dispose
 * acts once only, while StopCoreAsync also emits the stopped state.
 */
using System.Diagnostics;

namespace AlriMex.R.Interactive;

public sealed partial class RConsoleSession
{
    /// <summary>Stops the helper's process tree, reports the stopped state and removes the session's files.</summary>
    private async Task StopCoreAsync()
    {
        Process? child;
        long current;
        lock (sync)
        {
            child = process;
            process = null;
            // The generation is read under the same lock as the detach, so the stopped event
            // carries the generation that was current when the process was detached.
            current = generation;
            state = "stopped"; active = null; requestId = null; currentPrompt = "Restart R to continue.";
            started?.TrySetCanceled();
        }
        if (child != null)
        {
            Kill(child);
            // The wait is capped at five seconds. A timeout, or a process that can't be waited on,
            // is ignored so that the state is still emitted and the files are still removed.
            try { await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) when (ex is TimeoutException or InvalidOperationException) { }
        }
        Emit(current, "state", new() { ["state"] = "stopped", ["prompt"] = "Restart R to continue." });
        RemoveSessionFiles();
    }

    public void Dispose()
    {
        Process? child;
        lock (sync)
        {
            // A second call to Dispose returns here without doing anything.
            if (disposed) return;
            disposed = true;
            child = process;
            process = null;
            started?.TrySetCanceled();
        }
        if (child != null)
        {
            Kill(child);
            child.WaitForExit(2000);
        }
        RemoveSessionFiles();
    }

    private static void Kill(Process child)
    {
        // A process that has already exited or can't be reached is left as it is.
        try { if (!child.HasExited) child.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or AggregateException) { }
    }
}
