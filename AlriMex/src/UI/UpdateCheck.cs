using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace AlriMex.UI;

// The progress reported while the update is downloaded.
internal readonly record struct UpdateDownloadProgress(long BytesReceived, long? TotalBytes);

// Checks the signer of the installer before it is opened. A compromised
// account could publish any file as an update, and that file would run as the
// user; the signature is the only proof that it came from the publisher.
internal static class UpdateInstallerCheck
{
    // The company name in the certificate the installer is signed with.
    internal const string Publisher = "AlriMex Limited";
    internal const string Product = "AlriMex";

    // HRESULTs the trust check returns when revocation could not be checked.
    // When one of them is returned, the file is checked again without
    // revocation.
    private const int RevocationFailure = unchecked((int)0x800B010E);
    private const int RevocationOffline = unchecked((int)0x80092013);
    private const int NoRevocationCheck = unchecked((int)0x80092012);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        internal uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        internal string Path;
        internal IntPtr Handle;
        internal IntPtr Subject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData
    {
        internal uint Size;
        internal IntPtr Policy;
        internal IntPtr Client;
        internal uint Ui;
        internal uint Revocation;
        internal uint UnionChoice;
        internal IntPtr File;
        internal uint State;
        internal IntPtr StateData;
        internal IntPtr Url;
        internal uint Flags;
        internal uint Context;
        internal IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    // Checks the installer against the version of the running program.
    internal static void VerifyForRunningProgram(string path)
    {
        // With no entry assembly or version, this is 0.0.0, so any signed installer of this
        // product with a higher version passes.
        Version running = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        Verify(path, running);
    }

    // The signature is checked before anything from the file is believed: the
    // certificate is the proof the file came from the publisher. Only then is
    // the version checked, so the error names the cause rather than the
    // inspection of the file failing instead.
    internal static void Verify(string path, Version running)
    {
        if (Signer(path) != Publisher)
        {
            throw new IOException(
                $"The downloaded installer is not signed by {Publisher}, so it has not been opened.");
        }

        FileVersionInfo installer = FileVersionInfo.GetVersionInfo(path);
        var installed = new Version(
            installer.FileMajorPart, installer.FileMinorPart, installer.FileBuildPart);
        // Build is -1 when the version has only two parts, and Version rejects negative parts, so
        // 2.1 becomes 2.1.0. Revision is dropped so both sides have three parts.
        var built = new Version(
            Math.Max(running.Major, 0), Math.Max(running.Minor, 0), Math.Max(running.Build, 0));

        // Only a build described as AlriMex, and compared as the same
        // number of components, may be opened. Any file that cannot be shown
        // to be a newer build of this product is refused.
        if (installer.ProductName != Product || installed <= built)
        {
            throw new IOException(
                $"The downloaded installer is not a newer version of {Product}, so it has not been opened.");
        }
    }

    // The simple name of the certificate the file is signed with, or null
    // when the signature does not verify.
    internal static string Signer(string path)
    {
        int result = Trust(path, revocation: 1, flags: 128);
        bool revocationUnavailable =
            (uint)(result - NoRevocationCheck) <= 1 || result == RevocationFailure;
        if (revocationUnavailable)
        {
            result = Trust(path, revocation: 0, flags: 0x1010);
        }
        // Any other failure, including one on the second pass, gives null, which never equals
        // Publisher.
        if (result != 0)
        {
            return null;
        }
        try
        {
            // This throws CryptographicException when the file carries no signature.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    // One verification of the signature over the file, without any user
    // interface.
    private static int Trust(string path, uint revocation, uint flags)
    {
        int sizeOfFile = Marshal.SizeOf<TrustFile>();
        IntPtr filePointer = Marshal.AllocHGlobal(sizeOfFile);
        try
        {
            // Size must equal the marshalled size, as WinVerifyTrust reads the layout from it.
            var file = new TrustFile { Size = (uint)sizeOfFile, Path = path };
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                Ui = 2, // WTD_UI_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = filePointer,
                Revocation = revocation,
                Flags = flags,
            };
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
        finally
        {
            // This must come before FreeHGlobal, because it reads the block to free the path
            // string that StructureToPtr allocated.
            Marshal.DestroyStructure<TrustFile>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }
}

public static class WindowsFormsExtensions
{
    public static void AutoSizeToList(this ComboBox cbo)
    {
        float maximumItemWidth = MaximumItemWidth(cbo);
        // The list shows a scroll bar only when it holds more items than MaxDropDownItems.
        int scrollBarWidth = (cbo.Items.Count > cbo.MaxDropDownItems) ? SystemInformation.VerticalScrollBarWidth : 0;
        // The list never narrows. For example, with DropDownWidth 150, a scroll bar of 17 and a
        // longest item of 100, width is 133 and DropDownWidth stays 150.
        int width = (int)Math.Max(cbo.DropDownWidth - scrollBarWidth, maximumItemWidth);
        cbo.DropDownWidth = width + scrollBarWidth;
        // The box adds a scroll-bar width whether or not the list scrolls.
        cbo.Size = new System.Drawing.Size(width + SystemInformation.VerticalScrollBarWidth, cbo.PreferredHeight);
    }

    private static float MaximumItemWidth(ComboBox cbo)
    {
        using var graphics = cbo.CreateGraphics();
        var font = cbo.Font;
        float maxWidth = 0;
        // With no items this returns 0, so the current width is kept.
        foreach (object i in cbo.Items)
        {
            string item = i.ToString();
            float itemWidth = graphics.MeasureString(item, font).Width;
            if (maxWidth < itemWidth)
            {
                maxWidth = itemWidth;
            }
        }
        return maxWidth;
    }
}
