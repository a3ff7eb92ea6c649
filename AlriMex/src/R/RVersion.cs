namespace AlriMex.R;

using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>One installed R: where it lives and which version it is. Null compares lowest.</summary>
internal sealed class RVersion : IComparable<RVersion?>
{
    /// <summary>The Rscript executable's file name: Rscript.exe on Windows, Rscript elsewhere.</summary>
    internal static readonly string RscriptName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Rscript.exe" : "Rscript";

    internal RVersion(string installPath, string binPath, Version version, bool isX64)
    {
        InstallPath = installPath;
        BinPath = binPath;
        Version = version;
        IsX64 = isX64;
    }

    internal string InstallPath { get; }
    /// <summary>The folder that holds Rscript.</summary>
    internal string BinPath { get; }
    internal Version Version { get; }
    internal bool IsX64 { get; }
    internal int MajorVersion => Version.Major;
    internal int MinorVersion => Version.Minor;
    internal string VersionString => Version.ToString();

    /// <summary>Rgui on Windows; elsewhere R's own console program, which runs in a terminal.</summary>
    internal string GuiPath => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? Path.Combine(BinPath, "Rgui.exe")
        : Path.Combine(InstallPath, "bin", "R");

    public int CompareTo(RVersion? other) => other is null ? 1 : Version != other.Version ? Version.CompareTo(other.Version) : IsX64.CompareTo(other.IsX64);
}
