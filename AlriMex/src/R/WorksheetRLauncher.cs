/*
 * Starts R's GUI, or on other systems R's console inside xterm, and can preload a worksheet
 * through a temporary import folder under the system temp path. CreateImportFolder makes that
 * folder and marks it with an owner file. Launch writes the analysis script and a startup profile
 * into the folder and points R_PROFILE_USER at the profile. HandOver then names the R process as
 * the folder's owner and deletes the folder once R exits. The profile runs the user's own profile
 * first and then the script. DeleteLeftoverImports sweeps prefixed temp folders, and InUse decides
 * from the owner file's process id and start time which ones to keep.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using AlriMex.Configuration;
using AlriMex.R.Interactive;
using AlriMex.UI;

namespace AlriMex.R;

internal static partial class WorksheetRLauncher
{
    private const string
        ImportFolderPrefix = "AlriMex-worksheet-r-",
        ImportScriptName = "load-worksheet.r",
        ProfileName = "profile.r",
        OwnerName = "owner";

    internal const string StartupFileName = ProfileName;

    /// <summary>
    /// Creates a uniquely named folder under the temp path that starts with ImportFolderPrefix. It
    /// records the current process in the folder's owner file, so a sweep by another instance sees
    /// the folder as in use, and the Process handle is disposed once that is written.
    /// </summary>
    internal static string CreateImportFolder()
    {
        var folder = Directory.CreateTempSubdirectory(ImportFolderPrefix).FullName;
        using (var self = Process.GetCurrentProcess())
        {
            WriteOwner(folder, self);
        }
        return folder;
    }

    /// <summary>
    /// Returns the newest installed R whose GUI executable exists, or null. When none is found,
    /// RController.UserMightHaveInstalledR gets a callback that waits on RInstallation.ReadyAsync,
    /// and a true result triggers one rescan.
    /// </summary>
    internal static RVersion FindRGui()
    {
        var rgui = InstalledRGui();
        if (rgui is null && RController.UserMightHaveInstalledR(token => RInstallation.ReadyAsync(InstalledRGui(), token)))
            rgui = InstalledRGui();
        return rgui;
    }

    /// <summary>
    /// Starts from null and keeps the greatest version by CompareTo among those whose GuiPath
    /// exists, so the result stays null when no installation qualifies.
    /// </summary>
    private static RVersion InstalledRGui()
    {
        RVersion rgui = null;
        foreach (var version in RController.CheckR())
            if (File.Exists(version.GuiPath) && version.CompareTo(rgui) > 0)
                rgui = version;
        return rgui;
    }

    /// <summary>
    /// Either both script and importFolder are given, which preloads a worksheet, or neither is,
    /// which opens a plain R session. A mix of the two is rejected before anything starts.
    /// </summary>
    internal static void Launch(RVersion version, string script, string importFolder)
    {
        if (script is null != importFolder is null)
            throw new ArgumentException("A worksheet import requires both the script and its data folder.");

        try
        {
            // R starts in the user's AlriMex R folder, which is created if missing, so a .Rprofile
            // there is the one UserProfileCode finds first.
            var folder = SDConfiguration.MyAlriMexRFolder;
            Directory.CreateDirectory(folder);
            // Off Windows R's own console runs in a terminal window.
            var windows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
            var start = new ProcessStartInfo(windows ? version.GuiPath : "xterm")
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
            };
            // With xterm, -e names the program to run, and the R flags added after it are passed
            // on to that program.
            if (!windows) { start.ArgumentList.Add("-e"); start.ArgumentList.Add(version.GuiPath); }
            // These flags stop R from restoring or saving a workspace image in the working folder.
            start.ArgumentList.Add("--no-save");
            start.ArgumentList.Add("--no-restore");

            if (script is not null && importFolder is not null)
                start.Environment["R_PROFILE_USER"] = WriteStartupFiles(script, importFolder);
            // A null result from Process.Start becomes an exception, so the catch below still
            // removes the import folder.
            var process = Process.Start(start) ?? throw new InvalidOperationException("R could not be started.");
            // With an import, ownership and cleanup pass to the R process. Without one, only this
            // handle is released and R keeps running.
            if (importFolder is not null)
                HandOver(importFolder, process);
            else
                process.Dispose();
        }
        catch
        {
            // Any failure, including one while writing the startup files, deletes the import
            // folder before rethrowing; DeleteImportFolder ignores null.
            DeleteImportFolder(importFolder);
            throw;
        }
    }

    /// <summary>
    /// Writes the script under ImportScriptName and a startup profile beside it, and returns the
    /// profile path for R_PROFILE_USER. The profile finds its folder from that variable, so both
    /// files must stay together.
    /// </summary>
    internal static string WriteStartupFiles(string script, string importFolder)
    {
        File.WriteAllText(Path.Combine(importFolder, ImportScriptName), script);

        var profile = Path.Combine(importFolder, ProfileName);
        // R_PROFILE_USER replaces the user's startup profile, so that profile is sourced before the analysis. The analysis
        // script is found in the temporary folder that holds this startup profile. R skips a profile's last line unless a
        // line end closes it.
        File.WriteAllText(profile, $$"""
            local({
                folder <- dirname(Sys.getenv("R_PROFILE_USER"))
            {{UserProfileCode()}}
                script <- file.path(folder, "{{ImportScriptName}}")
                if (file.exists(script)) tryCatch({
                    # Keep worksheet headings in UTF-8 even with a non-Unicode R locale.  The connection is closed here, so that no R
                    # warns later about a connection left unused.
                    connection <- file(script, encoding = "native.enc")
                    lines <- tryCatch(readLines(connection, encoding = "UTF-8", warn = FALSE), finally = close(connection))
                    eval(parse(text = lines, encoding = "UTF-8"), envir = .GlobalEnv)
                }, finally = unlink(c(script, file.path(folder, "worksheet-data.csv"))))
            })
            """ + "\n");
        return profile;
    }

    /// <summary>
    /// Builds R code that runs the user's own startup profile as R would have without the override.
    /// A caller R_PROFILE_USER that points at an AlriMex startup file is ignored, so a session
    /// launched from inside an AlriMex-started R does not source an import profile again. The R
    /// code restores or unsets the variable and falls back to .Rprofile in the working folder, then
    /// in the home folder. A sourcing error is reported as a message and does not stop startup.
    /// </summary>
    internal static string UserProfileCode()
    {
        var own = Environment.GetEnvironmentVariable("R_PROFILE_USER") ?? "";
        if (IsAlriMexStartupFile(own))
            own = "";
        return $$"""
            local({
                own <- {{WorksheetRImport.QuotePath(own)}}
                if (nzchar(own)) Sys.setenv(R_PROFILE_USER = own) else Sys.unsetenv("R_PROFILE_USER")
                if (!nzchar(own)) own <- if (file.exists(".Rprofile")) ".Rprofile" else path.expand("~/.Rprofile")
                if (file.exists(own))
                    tryCatch(source(own, local = FALSE, print.eval = TRUE),
                        error = function(e) message("Error in ", own, ": ", conditionMessage(e)))
            })
            """;
    }

    /// <summary>
    /// Returns true for open-in-r.r in MyAlriMexRFolder, or for a profile.r directly inside a
    /// folder named with ImportFolderPrefix, compared case-insensitively. Blank or malformed paths
    /// give false.
    /// </summary>
    private static bool IsAlriMexStartupFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            var full = Path.GetFullPath(path);
            if (string.Equals(full, Path.GetFullPath(Path.Combine(SDConfiguration.MyAlriMexRFolder, "open-in-r.r")), StringComparison.OrdinalIgnoreCase))
                return true;
            var folder = Path.GetDirectoryName(full);
            return folder is not null
                && Path.GetFileName(folder).StartsWith(ImportFolderPrefix, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    Path.GetFileName(full), ProfileName, StringComparison.OrdinalIgnoreCase
                );
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites the owner file to name the R process, so sweeps keep the folder while R runs. If
    /// that fails, the folder still names the launching app. Deletion after exit is scheduled
    /// either way and is not awaited.
    /// </summary>
    internal static void HandOver(string folder, Process process)
    {
        try
        {
            WriteOwner(folder, process);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception
        )
        {
        }

        _ = DeleteImportAfterExitAsync(process, folder);
    }

    /// <summary>
    /// Takes ownership of the process handle: it waits for R to exit, disposes the handle, then
    /// deletes the import folder.
    /// </summary>
    private static async Task DeleteImportAfterExitAsync(Process process, string importFolder)
    {
        using (process)
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
        }

        DeleteImportFolder(importFolder);
    }

    /// <summary>
    /// Deletes prefixed temp folders that InUse reports free. With atStart, folders whose owner
    /// file names this very process are also kept. An error while listing the temp path ends the
    /// sweep silently.
    /// </summary>
    internal static void DeleteLeftoverImports(bool atStart = false)
    {
        try
        {
            foreach (var folder in Directory.GetDirectories(Path.GetTempPath(), $"{ImportFolderPrefix}*"))
            {
                if (InUse(folder))
                    continue;
                if (atStart && OwnedByThisProcess(folder))
                    continue;
                DeleteImportFolder(folder);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cleanup is best effort; a later sweep may remove the folder.
        }
    }

    /// <summary>
    /// Returns true when the owner file holds this process's id and a start time within one second
    /// of this process's start; 10_000_000 ticks of 100 ns make one second. A missing or unreadable
    /// file gives false.
    /// </summary>
    private static bool OwnedByThisProcess(string folder)
    {
        try
        {
            var parts = File.ReadAllText(Path.Combine(folder, OwnerName)).Split(' ');
            var self = Process.GetCurrentProcess();
            try
            {
                return parts.Length is 2
                    && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                    && id == Environment.ProcessId
                    && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var started)
                    && Math.Abs(self.StartTime.ToUniversalTime().Ticks - started) < 10_000_000;
            }
            finally
            {
                self?.Dispose();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    internal static bool InUse(string folder)
    {
        string owner;
        try
        {
            // The file is opened with read, write and delete sharing, so this check never blocks
            // another process that is rewriting or removing it.
            using var stream = new FileStream(
                Path.Combine(folder, OwnerName),
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete
            );
            using var reader = new StreamReader(stream);
            owner = reader.ReadToEnd();
        }
        catch (FileNotFoundException)
        {
            try
            {
                // Without an owner file, a folder created less than 10 minutes ago counts as in
                // use, which leaves time for its owner to be written. An older folder counts as
                // free.
                return Directory.GetCreationTimeUtc(folder) > DateTime.UtcNow.AddMinutes(-10);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return true;
            }
        }
        catch (DirectoryNotFoundException)
        {
            // A folder that no longer exists has nothing to keep.
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Other read errors count as in use, so the sweep keeps the folder.
            return true;
        }

        // The owner text must be two space-separated parts of plain digits, an id and start ticks.
        // Anything else counts as free.
        var parts = owner.Split(' ');
        if (parts.Length is not 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var started))
            return false;
        // This process's own folders are never reported in use here; DeleteLeftoverImports decides
        // about them through atStart.
        if (id == Environment.ProcessId)
            return false;

        try
        {
            // GetProcessById throws ArgumentException when no process has the id, and that case
            // counts as free.
            using var process = Process.GetProcessById(id);
            try
            {
                // Requiring the start time to match within one second rules out a later process
                // that reused the id. A start 0.4 s off still matches, while one 2 s off does not.
                return Math.Abs(process.StartTime.ToUniversalTime().Ticks - started) < 10_000_000;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or Win32Exception or NotSupportedException
            )
            {
                try
                {
                    // When the start time cannot be read, only a process named AlriMex or Rgui
                    // keeps the folder.
                    return process.ProcessName.Equals("AlriMex", StringComparison.OrdinalIgnoreCase)
                        || process.ProcessName.Equals("Rgui", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception nameException) when (nameException is
                    InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    // When even the process name cannot be read, the folder is kept.
                    return true;
                }
            }
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes a folder only when it lies directly inside the temp path and its name starts with
    /// ImportFolderPrefix. A null folder or any other path is left alone.
    /// </summary>
    internal static void DeleteImportFolder(string folder)
    {
        if (folder is null)
            return;

        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var temporary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
        if (!string.Equals(Path.GetDirectoryName(full), temporary, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(full).StartsWith(ImportFolderPrefix, StringComparison.Ordinal))
            return;

        // The known files plus any owner.*.tmp files are deleted one by one, and each failure is
        // ignored.
        var names = new List<string> { "worksheet-data.csv", ImportScriptName, ProfileName, OwnerName };
        try
        {
            names.AddRange(Directory.GetFiles(full, $"{OwnerName}.*.tmp").Select(file => Path.GetFileName(file)));
        }
        catch (Exception scanException) when (
            scanException is IOException or UnauthorizedAccessException
        )
        {
        }
        foreach (var name in names)
        {
            try
            {
                File.Delete(Path.Combine(full, name));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        try
        {
            // Directory.Delete is not recursive here, so any remaining file makes it fail and
            // leaves the folder in place.
            Directory.Delete(full);
        }
        catch (IOException)
        {
            // The leftover-import sweep will retry.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
