namespace AlriMex.Utilities;

using Microsoft.Win32;

/// <summary>Settings kept under Software\{app}\{section}, per user or for the machine.</summary>
internal static class SDRegistry
{
    internal static void SaveSetting(string app, string section, string key, string value)
    {
        using var subKey = Registry.CurrentUser.CreateSubKey($@"Software\{app}\{section}");
        subKey.SetValue(key, value);
    }

    /// <returns>The value, or null when it is absent.</returns>
    internal static string GetStringSetting(string app, string section, string key, bool fromMachine)
    {
        using var subKey = (fromMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey($@"Software\{app}\{section}");
        return subKey?.GetValue(key) as string;
    }
}
