namespace AlriMex.R;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlriMex.R.Interactive;
using Microsoft.Win32;

/// <summary>Finds the installed versions of R.</summary>
internal static class RController
{
    private static int housekept;

    /// <summary>
    /// Every R found: on Windows those the R installer registered; elsewhere the R at R_HOME, or
    /// the one that <c>R RHOME</c> names.
    /// </summary>
    internal static IEnumerable<RVersion> CheckR()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Registered().ToList();
        var home = Environment.GetEnvironmentVariable("R_HOME");
        if (string.IsNullOrEmpty(home)) home = Run("R", "RHOME")?.Trim();
        if (string.IsNullOrEmpty(home) || !Directory.Exists(home)) return [];
        var bin = Path.Combine(home, "bin");
        var version = Regex.Match(Run(Path.Combine(bin, RVersion.RscriptName), "--version") ?? "", @"version (\d+\.\d+\.\d+)");
        return version.Success
            ? [new RVersion(home, bin, Version.Parse(version.Groups[1].Value), RuntimeInformation.OSArchitecture is Architecture.X64 or Architecture.Arm64)]
            : [];
    }

    private static IEnumerable<RVersion> Registered()
    {
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var (name, x64) in new[] { ("R64", true), ("R", false) })
            {
                using var core = root.OpenSubKey(@"SOFTWARE\R-core\" + name);
                if (core == null) continue;
                foreach (var key in core.GetSubKeyNames())
                {
                    using var entry = core.OpenSubKey(key);
                    if (entry?.GetValue("InstallPath") is string path && Version.TryParse(Regex.Match(key, @"^\d+\.\d+(\.\d+)?").Value, out var version)
                        && File.Exists(Path.Combine(path, "bin", x64 ? "x64" : "i386", RVersion.RscriptName)))
                        yield return new RVersion(path, Path.Combine(path, "bin", x64 ? "x64" : "i386"), version, x64);
                }
            }
    }

    /// <summary>The program's output, or null when it could not run.</summary>
    private static string? Run(string program, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(10000);
            // Rscript --version writes to stderr.
            return output + errors.Result;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>The highest version found, 64-bit before 32-bit, or null when there is none.</summary>
    internal static RVersion? PreferredRVersion() => CheckR().OrderByDescending(v => v).FirstOrDefault();

    /// <summary>Asks the user to install R; true when they say they have.</summary>
    internal static bool UserMightHaveInstalledR() =>
        MessageBox.Show("AlriMex could not find R " + RInstallation.MinimumSeries + " or later. Install R (More > Set up R installs it), then press Retry.",
            "AlriMex", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) == DialogResult.Retry;

    /// <summary>Asks again until <paramref name="ready"/> confirms R, or the user cancels.</summary>
    internal static bool UserMightHaveInstalledR(Func<CancellationToken, Task<bool>> ready)
    {
        while (UserMightHaveInstalledR())
            if (Task.Run(() => ready(CancellationToken.None)).GetAwaiter().GetResult())
                return true;
        return false;
    }

    /// <summary>
    /// Once per run of the program: removes R session files that an earlier run left behind in
    /// the working folder (a day old or more, so another running AlriMex keeps its own).
    /// </summary>
    internal static void HousekeepOnce(string folder)
    {
        if (Interlocked.Exchange(ref housekept, 1) == 1) return;
        try
        {
            foreach (var file in new DirectoryInfo(folder).GetFiles("console-*"))
                if (ROutputFiles.InternalOutput(file.Name) && file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1))
                    try { file.Delete(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
