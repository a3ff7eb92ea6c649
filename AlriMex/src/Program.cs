namespace AlriMex;

using System;
using System.IO;
using AlriMex.R;
using AlriMex.UI;

internal static class Program
{
    /// <summary>
    /// Starts AlriMex: a file named on the command line is handed to a running AlriMex if there is
    /// one; otherwise the licence gate runs before the main window opens.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length > 0 && IpcSender.TryToTellAnotherAlriMexToOpen(Path.GetFullPath(args[0])))
            return;
        if (!frmLicence.Pass(frmLicence.Ask, message => MessageBox.Show(message, "AlriMex", MessageBoxButtons.OK, MessageBoxIcon.Warning)))
            return;
        WorksheetRLauncher.DeleteLeftoverImports(atStart: true);
        Application.Run(new frmMain(args));
    }
}
