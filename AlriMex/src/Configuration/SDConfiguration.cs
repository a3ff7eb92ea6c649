namespace AlriMex.Configuration;

using System;
using System.IO;

internal static class SDConfiguration
{
    /// <summary>The folder that holds AlriMex.exe.</summary>
    internal static string InstallationDirectory => AppContext.BaseDirectory;

    internal static string HelpDirectory => Path.Combine(InstallationDirectory, "Help");

    /// <summary>A per-user writable folder for R work, created when first asked for.</summary>
    internal static string MyAlriMexRFolder =>
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AlriMex", "R")).FullName;

    /// <summary>
    /// The tutor's app server, when one is named (environment variable ALRIMEX_TUTOR_APP_SERVER);
    /// otherwise the component is downloaded on demand.
    /// </summary>
    internal static string? TutorAppServer => Environment.GetEnvironmentVariable("ALRIMEX_TUTOR_APP_SERVER");
}
