/*
 * Downloads, verifies and installs a pinned Windows runtime package into a versioned folder under
 * root, and reports whether an installed copy is still intact. InstallAsync takes a cross-process
 * file lock, downloads the archive through redirects limited to allow-listed hosts, and checks the
 * archive's size and SHA-256. It then extracts only the expected tar entries, adds the license and
 * notice files from the notices folder, hashes every file against the Files table and checks the
 * main executable's Windows signature. A marker file is written last and the staged folder is
 * moved into place, so IsInstalled and IsValidAsync accept only a folder that has passed every one
 * of these steps.
 */
using System.Collections.Generic;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Tar;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlriMex.UI.Learning;

/// <summary>
/// root is resolved to a full path once, so DeleteStage can compare staging paths against it by
/// plain string equality.
/// </summary>
internal sealed class TutorRuntimeInstallation(string root, string notices) {
    internal const string Version = "0.157.1";
    /// <summary>
    /// Expected SHA-256 of the downloaded archive, in lowercase hex; VerifyHashAsync compares it
    /// case-insensitively against the uppercase output of Convert.ToHexString.
    /// </summary>
    internal const string Sha256 =
        "7ca926f4fc443c0ead83109314e9a97bf43d2da276be147f1919a4b5e62dfa8b";
    /// <summary>
    /// Exact archive length: DownloadAsync rejects a different Content-Length, stops as soon as
    /// more bytes arrive, and fails if fewer arrive.
    /// </summary>
    internal const long DownloadBytes = 122840599;
    internal static readonly Uri DownloadUri = new(
        "https://github.com/openai/codex/releases/download/" +
        $"rust-v{Version}/codex-app-server-package-x86_64-pc-windows-msvc.tar.gz");
    /// <summary>
    /// Relative path, size and SHA-256 of every file a finished install must contain. The archive
    /// supplies six of these entries; LICENSE and NOTICE are copied from the notices folder and are
    /// refused if they appear inside the archive.
    /// </summary>
    private static readonly Dictionary<string, (long Size, string Hash)> Files =
        new(StringComparer.Ordinal) {
            ["codex-package.json"] = (237,
                "4a7b6492b16fcf2f59653bbece5c2dccd7fd18bfe83821f04bb3dfed6bbcf436"),
            ["bin/codex-app-server.exe"] = (246319408,
                "f768e4edc401cfe9c40c70e6175b046a48e017e7b20c28ff833196e30c84827a"),
            ["bin/codex-code-mode-host.exe"] = (74631472,
                "5583872360541856fe6207eba0fb8486d9967083fbf4d40e2126ec9bb9c06ead"),
            ["codex-path/rg.exe"] = (4218880,
                "14231169855ec5205cf5a1b6f1db358ff4aed4247c86b69ce8aae647c77f6680"),
            ["codex-resources/codex-command-runner.exe"] = (8200496,
                "3834fec990e505577888605f11b3c9820d1384784b8709861ac7e61122aa2c1c"),
            ["codex-resources/codex-windows-sandbox-setup.exe"] = (17670960,
                "c6a5ec12dee7f9563c5d0f2f6e8b82a0528e5cedd4d330dbda091dbb91d58b78"),
            ["LICENSE"] = (10926,
                "d17f227e4df5da1600391338865ce0f3055211760a36688f816941d58232d8dc"),
            ["NOTICE"] = (242,
                "9d71575ecfd9a843fc1677b0efb08053c6ba9fd686a0de1a6f5382fd3c220915")
        };
    private readonly string root = Path.GetFullPath(root);
    private readonly string notices = notices;
    /// <summary>
    /// The folder name combines the version with the first 12 hex characters of the archive hash,
    /// giving "0.157.1-7ca926f4fc44", so a different pinned archive installs beside the old one
    /// rather than over it.
    /// </summary>
    internal string DirectoryPath =>
        Path.Combine(root, $"{Version}-{Sha256[..12]}");
    internal string Executable => Path.Combine(DirectoryPath, "bin",
        "codex-app-server.exe");
    /// <summary>
    /// Written only after every check has passed, so its presence marks a complete install.
    /// </summary>
    private string Marker =>
        Path.Combine(DirectoryPath, "ALRIMEX-RUNTIME.sha256");
    /// <summary>
    /// Quick check with no hashing: the marker must hold exactly Sha256, and each listed file must
    /// exist with its expected size. Any I/O or access error counts as not installed rather than
    /// being thrown.
    /// </summary>
    internal bool IsInstalled {
        get {
            try {
                // The marker's length is compared before its text is read, so an oversized or
                // wrong marker is rejected without reading it in full.
                if (!File.Exists(Marker) ||
                    new FileInfo(Marker).Length != Sha256.Length ||
                    File.ReadAllText(Marker) != Sha256)
                    return false;
                foreach (var (path, metadata) in Files)
                    if (!File.Exists(Path.Combine(DirectoryPath, path)) ||
                        new FileInfo(Path.Combine(DirectoryPath, path)).Length !=
                        metadata.Size) return false;
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }
    }

    /// <summary>
    /// Adds full SHA-256 checks of every file on top of IsInstalled; an integrity or size failure
    /// surfaces as IOException and becomes false, while cancellation still propagates.
    /// </summary>
    internal async Task<bool> IsValidAsync(CancellationToken token) {
        if (!IsInstalled) return false;
        try {
            await VerifyFilesAsync(DirectoryPath, token)
                .ConfigureAwait(false);
            return true;
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }

    internal static async Task VerifyHashAsync(string path, string hash,
        CancellationToken token) {
        using FileStream stream = File.OpenRead(path);
        // Hashes the whole stream and throws IOException on mismatch, so callers treat a bad hash
        // like any other I/O failure.
        if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, token)
            .ConfigureAwait(false)).Equals(hash,
            StringComparison.OrdinalIgnoreCase))
            throw new IOException(
                "The ChatGPT component failed its integrity check. " +
                "Please retry the download.");
    }

    /// <summary>
    /// Throws on the first file that is missing, has the wrong size or has the wrong hash. The size
    /// check comes first so that a clearly wrong file is never hashed.
    /// </summary>
    private static async Task VerifyFilesAsync(string folder,
        CancellationToken token) {
        foreach (var (path, metadata) in Files) {
            string file = Path.Combine(folder, path);
            if (!File.Exists(file) || new FileInfo(file).Length !=
                metadata.Size)
                throw new IOException(
                    "The ChatGPT component is incomplete. Please retry the " +
                    "download.");
            await VerifyHashAsync(file, metadata.Hash, token)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A null URI fails the pattern. Any other URI must use https on its default port, carry no
    /// user info and name one of three GitHub hosts exactly.
    /// </summary>
    internal static bool AllowedDownloadUri(Uri? uri) =>
        uri is { Scheme: "https", UserInfo.Length: 0, IsDefaultPort: true } &&
        (uri.Host is "github.com" or "release-assets.githubusercontent.com"
            or "objects.githubusercontent.com");

    internal async Task InstallAsync(HttpClient client,
        IProgress<TutorInstallProgress>? progress, CancellationToken token) {
        // The root folder must exist before the lock file can be created inside it.
        Directory.CreateDirectory(root);
        progress?.Report(new("Checking ChatGPT component…", 0, null));
        using var mutex =
            await AcquireLockAsync(token).ConfigureAwait(false);
        // Checked again once the lock is held, because another process may have completed the
        // install while this one was waiting.
        if (await IsValidAsync(token).ConfigureAwait(false)) return;
        // Each attempt uses its own staging folder, so leftovers from an earlier failed attempt
        // never collide with the files created here.
        string stage = Path.Combine(root, $".install-{Guid.NewGuid():N}");
        string archive = Path.Combine(stage, "runtime.tar.gz");
        string unpacked = Path.Combine(stage, "unpacked");
        Directory.CreateDirectory(unpacked);
        try {
            await DownloadAsync(client, archive, progress, token)
                .ConfigureAwait(false);
            progress?.Report(new("Verifying download…", 0, null));
            await VerifyHashAsync(archive, Sha256, token).ConfigureAwait(false);
            progress?.Report(new("Installing ChatGPT component…", 0, null));
            await ExtractAsync(archive, unpacked, token).ConfigureAwait(false);
            foreach (string name in new[] { "LICENSE", "NOTICE" })
                File.Copy(Path.Combine(notices, name),
                    Path.Combine(unpacked, name));

            // Runs after the copies, so the license and notice files are checked against the table
            // as well as the extracted files.
            await VerifyFilesAsync(unpacked, token).ConfigureAwait(false);
            progress?.Report(new("Checking OpenAI publisher…", 0, null));
            VerifySignature(Path.Combine(unpacked, "bin",
                "codex-app-server.exe"));
            token.ThrowIfCancellationRequested();
            // The marker is written inside the staging folder before the move, so the installed
            // folder never appears without it.
            await File.WriteAllTextAsync(
                Path.Combine(unpacked, "ALRIMEX-RUNTIME.sha256"), Sha256,
                token).ConfigureAwait(false);
            string previous = Path.Combine(stage, "previous");
            // An existing install, for example one that failed IsValidAsync, is first moved into
            // the staging folder. If moving the new folder into place fails, the old one is moved
            // back; otherwise it is deleted along with the stage.
            bool moved = Directory.Exists(DirectoryPath);
            if (moved) Directory.Move(DirectoryPath, previous);
            try {
                Directory.Move(unpacked, DirectoryPath);
            } catch {
                if (moved) Directory.Move(previous, DirectoryPath);
                throw;
            }
            progress?.Report(new("ChatGPT component ready", 0, null));
        } finally {
            // Runs on success, failure and cancellation alike, removing the archive, any partial
            // extraction and any replaced install.
            DeleteStage(stage);
        }
    }

    /// <summary>
    /// Opens install.lock with FileShare.None and keeps retrying every 200 ms while the low 16 bits
    /// of the error are 32 or 33. Other I/O errors propagate. The returned stream holds the lock
    /// until the caller disposes it.
    /// </summary>
    private async Task<FileStream> AcquireLockAsync(CancellationToken token) {
        while (true) {
            token.ThrowIfCancellationRequested();
            try {
                return new FileStream(Path.Combine(root, "install.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException e) when ((e.HResult & 0xFFFF) is 32 or 33) {
                await Task.Delay(200, token).ConfigureAwait(false);
            }
        }
    }

    internal static async Task DownloadAsync(HttpClient client, string path,
        IProgress<TutorInstallProgress>? progress, CancellationToken token) {
        Uri uri = DownloadUri;
        // With redirects running from 0 to 5, at most six requests are made; if the sixth response
        // is still a redirect, the loop ends and the too-many-redirects error is thrown.
        for (int redirects = 0; redirects <= 5; ++redirects) {
            using HttpResponseMessage response = await client.GetAsync(uri,
                HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            // Checks the URI the response actually came from, which can differ from uri if the
            // HttpClient followed redirects itself.
            if (!AllowedDownloadUri(response.RequestMessage?.RequestUri ?? uri))
                throw new IOException("Unexpected ChatGPT download location.");
            if (response.StatusCode is HttpStatusCode.MovedPermanently or
                HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or
                HttpStatusCode.TemporaryRedirect or
                (HttpStatusCode)308) {
                Uri? target = response.Headers.Location;
                // A relative Location header is resolved against the current request URI before it
                // is checked against the allow-list.
                if (target is not null && !target.IsAbsoluteUri)
                    target = new Uri(uri, target);
                if (!AllowedDownloadUri(target))
                    throw new IOException(
                        "Unexpected ChatGPT download location.");
                uri = target!;
                continue;
            }
            if (response.StatusCode != HttpStatusCode.OK)
                throw new IOException(
                    "The ChatGPT component could not be downloaded. Check " +
                    "your internet connection or organisation's download " +
                    "policy, then retry.");
            // The length header is optional; when it is absent, only the byte count in the loop
            // below enforces the size.
            if (response.Content.Headers.ContentLength is { } size &&
                size != DownloadBytes)
                throw new IOException(
                    "The ChatGPT download has an unexpected size. Please " +
                    "retry.");
            progress?.Report(new("Downloading ChatGPT component", 0,
                DownloadBytes));
            using Stream source = await response.Content
                .ReadAsStreamAsync(token).ConfigureAwait(false);
            Exception? failure = null;
            try {
                using FileStream output = new(path, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 81920, useAsync: true);
                byte[] buffer = new byte[81920];
                long total = 0;
                var timer = Stopwatch.StartNew();
                int read;
                while ((read = await source.ReadAsync(buffer, token)
                        .ConfigureAwait(false)) > 0) {
                    total += read;
                    if (total > DownloadBytes)
                        throw new IOException(
                            "The ChatGPT download has an unexpected size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token)
                        .ConfigureAwait(false);
                    // Progress is reported at most about once every 100 ms, with one final report
                    // after the loop ends.
                    if (timer.ElapsedMilliseconds >= 100) {
                        progress?.Report(new("Downloading ChatGPT component",
                            total, DownloadBytes));
                        timer.Restart();
                    }
                }
                if (total != DownloadBytes)
                    throw new IOException(
                        "The ChatGPT download was incomplete. Please retry.");
                progress?.Report(new("Downloading ChatGPT component", total,
                    DownloadBytes));
            } catch (Exception e) {
                failure = e;
            }
            // Rethrows the captured exception after the output stream has been disposed, keeping
            // its original stack trace.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure)
                .Throw();
            return;
        }
        throw new IOException(
            "Too many redirects downloading the ChatGPT component. Please " +
            "retry.");
    }

    /// <summary>
    /// Accepts at most 16 tar entries. Directory entries are skipped only for the three known
    /// folders; every other entry must be a regular file listed in Files, not LICENSE or NOTICE,
    /// not already seen, and of the listed size.
    /// </summary>
    internal static async Task ExtractAsync(string archive, string destination,
        CancellationToken token) {
        using FileStream file = File.OpenRead(archive);
        using GZipStream gzip = new(file, CompressionMode.Decompress);
        using TarInputStream reader = new(gzip, System.Text.Encoding.UTF8);
        HashSet<string> seen = new(StringComparer.Ordinal);
        int entries = 0;
        while (reader.GetNextEntry() is { } entry) {
            token.ThrowIfCancellationRequested();
            if (++entries > 16)
                throw new IOException("Unexpected files in the ChatGPT " +
                    "package.");
            string name = entry.Name;
            if (entry.IsDirectory &&
                name is "bin/" or "codex-path/" or "codex-resources/")
                continue;
            if (entry.TarHeader.TypeFlag is not (TarHeader.LF_NORMAL or
                    TarHeader.LF_OLDNORM) ||
                !Files.TryGetValue(name, out var expected) ||
                (name is "LICENSE" or "NOTICE") || !seen.Add(name) ||
                entry.Size != expected.Size)
                throw new IOException("Unexpected file in the ChatGPT " +
                    "package.");
            string output = Path.Combine(destination, name);
            // Entry names such as "bin/codex-app-server.exe" need their parent folder created
            // first, because the tar may contain no entry for that folder.
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            using FileStream target = new(output, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 81920, useAsync: true);
            reader.CopyEntryContents(target);
        }
        // With eight entries in Files and the two notice files excluded, exactly six distinct
        // files must have been extracted.
        if (seen.Count != Files.Count - 2)
            throw new IOException("The ChatGPT package is incomplete.");
    }

    /// <summary>
    /// Refuses any path that is not a direct child of root whose name starts with ".install-", so
    /// the recursive delete cannot reach outside the staging area. Errors during deletion are
    /// ignored.
    /// </summary>
    private void DeleteStage(string path) {
        if (Path.GetDirectoryName(Path.GetFullPath(path)) != root ||
            !Path.GetFileName(path).StartsWith(".install-",
                StringComparison.Ordinal))
            throw new IOException("Invalid installation cleanup path.");
        try { Directory.Delete(path, true); } catch (IOException) {
        } catch (UnauthorizedAccessException) {}
    }

    internal static void VerifySignature(string path) {
        TrustFile file = new() {
            Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path
        };
        // WinVerifyTrust takes the file description as a pointer, so the struct is copied into
        // unmanaged memory, with Path marshalled as a native wide string.
        nint fileHandle = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try {
            Marshal.StructureToPtr(file, fileHandle, false);
            TrustData data = new() {
                Size = (uint)Marshal.SizeOf<TrustData>(), Ui = 2,
                UnionChoice = 1, File = fileHandle, Revocation = 1,
                Flags = 0x00000080
            };
            Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            int result = WinVerifyTrust((nint)(-1), ref action, ref data);
            using X509Certificate2 certificate = new(
                X509Certificate.CreateFromSignedFile(path));
            // Both conditions must hold: WinVerifyTrust must return zero, and the signing
            // certificate's simple name must match the expected publisher exactly.
            if (result != 0 ||
                certificate.GetNameInfo(X509NameType.SimpleName, false) !=
                "OpenAI OpCo, LLC")
                throw new IOException(
                    "The ChatGPT component's OpenAI publisher signature could " +
                    "not be verified. Please retry.");
        } finally {
            // DestroyStructure frees the native string created by StructureToPtr; FreeHGlobal then
            // frees the block itself.
            Marshal.DestroyStructure<TrustFile>(fileHandle);
            Marshal.FreeHGlobal(fileHandle);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action,
        ref TrustData data);

    /// <summary>
    /// Fields are laid out sequentially to match the native structure passed to WinVerifyTrust;
    /// Size is set to the marshalled size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData {
        internal uint Size;
        internal nint Policy, Client;
        internal uint Ui, Revocation, UnionChoice;
        internal nint File;
        internal uint State;
        internal nint StateData, Url;
        internal uint Flags, Context;
        internal nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile {
        internal uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] internal string Path;
        internal nint Handle, Subject;
    }
}
