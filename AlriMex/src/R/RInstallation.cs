/*
 * Fetches the R installer for a pinned version into a fresh temporary folder, streaming it to a
 * ".partial" file with a size cap and throttled progress reports. It renames the file to its final
 * name only after the status, final URI, length, SHA-256 and Authenticode signature checks all
 * pass. Start checks the signature again, launches the installer through the shell and sets a flag
 * so that Dispose leaves the files alone. ReadyAsync separately probes an installed R by running
 * Rscript and looking for a marker in its output. RRecipe is an unrelated holder of nullable
 * strings and a file map.
 */
using RDownloadProgress = AlriMex.UI.UpdateDownloadProgress;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace AlriMex.R
{
	/// <summary>Downloads, verifies and launches the official R installer from its CRAN distribution site.</summary>
	internal sealed class RInstallation : IDisposable
	{
		internal const string Version = "4.6.2";
		internal const string MinimumSeries = "4.2";
		internal const string Sha256 = "b0b0053baa1963b6d8a28c9642d50107ef9ce2f41c8b9a90e952846c8918b38a";
		internal const long MaximumBytes = 157286400;
		internal static readonly Uri DownloadUri = new("https://cran.r-project.org/bin/windows/base/R-" + Version + "-win.exe");
		/// <summary>
		/// Each instance creates its own temporary folder when it is constructed, so FilePath is
		/// unique per instance.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory("AlriMex-R-").FullName;
		private bool launched;
		internal string FilePath => Path.Combine(folder, "R-" + Version + "-win.exe");

		internal async Task DownloadAsync(HttpClient client, IProgress<RDownloadProgress> progress, CancellationToken token)
		{
			using HttpResponseMessage response = await client.GetAsync(DownloadUri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
			// After redirects, RequestMessage holds the last request sent, so a redirect that
			// lands on any other URI is rejected.
			if (response.StatusCode != System.Net.HttpStatusCode.OK || response.RequestMessage?.RequestUri != DownloadUri)
				throw new IOException("CRAN did not return the expected R installer. Please retry or use the official R website.");
			long? total = response.Content.Headers.ContentLength;
			// A missing Content-Length (null) passes this check; the running cap below and the
			// length check after the loop still apply.
			if (total is <= 0 or > MaximumBytes)
				throw new IOException("The R installer has an unexpected size.");
			long received = 0;
			try
			{
				using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
				// CreateNew makes a second download into the same instance fail rather than
				// overwrite an existing partial file.
				using (var output = new FileStream(FilePath + ".partial", FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
				{
					byte[] buffer = new byte[81920];
					var throttle = System.Diagnostics.Stopwatch.StartNew();
					int read;
					while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
					{
						received += read;
						if (received > MaximumBytes)
							throw new IOException("The R download is larger than expected.");
						await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
						// Progress is reported at most about every 100 ms, and the report after
						// the move gives the final count.
						if (throttle.ElapsedMilliseconds >= 100)
						{
							progress?.Report(new RDownloadProgress(received, total));
							throttle.Restart();
						}
					}
				}
				// When total is null, only an empty body fails here; otherwise the byte count must
				// match the header exactly.
				if (received == 0 || total.HasValue && total.Value != received)
					throw new IOException("The R download was incomplete. Please retry.");
				// The hash and signature are checked on the partial file, so the final file name
				// appears only after both checks pass.
				await VerifyHashAsync(FilePath + ".partial", Sha256, token).ConfigureAwait(false);
				token.ThrowIfCancellationRequested();
				VerifySignature(FilePath + ".partial");
				token.ThrowIfCancellationRequested();
				File.Move(FilePath + ".partial", FilePath);
				// Writes a Zone.Identifier alternate data stream that marks the file as downloaded
				// from the internet; an IOException here does not fail the download.
				try { await File.WriteAllTextAsync(FilePath + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + DownloadUri + "\r\n", token).ConfigureAwait(false); }
				catch (IOException) { }
				progress?.Report(new RDownloadProgress(received, total));
			}
			catch
			{
				// Runs on any failure, including cancellation; once File.Move has succeeded, the
				// partial file no longer exists.
				File.Delete(FilePath + ".partial");
				throw;
			}
		}

		internal static async Task VerifyHashAsync(string path, string expected, CancellationToken token)
		{
			using FileStream file = File.OpenRead(path);
			// The size bound is checked again because this static method can be called with any
			// path.
			if (file.Length is 0 or > MaximumBytes)
				throw new IOException("The R download has an unexpected size.");
			byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(file, token).ConfigureAwait(false);
			if (!Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase))
				throw new IOException("The R download failed its integrity check. It has not been opened. Please retry.");
		}

		[DllImport("wintrust.dll", ExactSpelling = true)]
		private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

		internal static void VerifySignature(string path)
		{
			var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
			// TrustData refers to the file structure by pointer, so it is marshalled into
			// unmanaged memory that the finally block releases, including the path string.
			IntPtr filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
			try
			{
				Marshal.StructureToPtr(file, filePointer, false);
				var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), Ui = 2, UnionChoice = 1, File = filePointer, Revocation = 1, Flags = 0x80 }; // full chain revocation
				Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
				int status = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
				using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
				// Both conditions must hold: WinVerifyTrust must return 0, and the signer's simple
				// name must match the fixed name.
				if (status != 0 || signer.GetNameInfo(X509NameType.SimpleName, false) != "Alex Example")
					throw new IOException("The R installer's publisher signature could not be verified. It has not been opened.");
			}
			finally
			{
				Marshal.DestroyStructure<TrustFile>(filePointer);
				Marshal.FreeHGlobal(filePointer);
			}
		}

		/// <summary>
		/// Field order and types must match the native layout that WinVerifyTrust reads by
		/// reference.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct TrustData
		{
			internal uint Size;
			internal IntPtr Policy, Client;
			internal uint Ui, Revocation, UnionChoice;
			internal IntPtr File;
			internal uint State;
			internal IntPtr StateData, Url;
			internal uint Flags, Context;
			internal IntPtr SignatureSettings;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct TrustFile
		{
			internal uint Size;
			[MarshalAs(UnmanagedType.LPWStr)]
			internal string Path;
			internal IntPtr Handle, Subject;
		}

		internal System.Diagnostics.Process Start()
		{
			// The signature is checked again right before launch, because the file has sat on disk
			// since it was downloaded.
			VerifySignature(FilePath);
			var result = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FilePath) { UseShellExecute = true, WorkingDirectory = folder });
			// Once this is set, Dispose keeps the installer and its folder in place.
			launched = true;
			return result!;
		}

		internal static Task<bool> ReadyAsync(CancellationToken token)
			=> ReadyAsync(RController.PreferredRVersion(), token);

		internal static async Task<bool> ReadyAsync(RVersion? version, CancellationToken token)
		{
			// A null version returns false without starting a process.
			if (version == null) return false;
			var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(version.BinPath, RVersion.RscriptName))
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			start.ArgumentList.Add("--vanilla");
			start.ArgumentList.Add("-e");
			start.ArgumentList.Add("cat(\"ALRIMEX_R_READY\")");
			// This token cancels after 10 seconds or as soon as the caller cancels.
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
			timeout.CancelAfter(TimeSpan.FromSeconds(10));
			// A timeout returns false, while the caller's own cancellation propagates; a
			// Win32Exception, such as Rscript failing to start, also returns false.
			try
			{
				using var process = System.Diagnostics.Process.Start(start)!;
				try
				{
					// Both streams are read concurrently before the wait, so a full pipe cannot
					// block the child process.
					var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
					var errors = process.StandardError.ReadToEndAsync(timeout.Token);
					await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
					await errors;
					return process.ExitCode == 0 && (await output).Contains("ALRIMEX_R_READY");
				}
				finally { if (!process.HasExited) process.Kill(true); }
			}
			catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
			catch (System.ComponentModel.Win32Exception) { return false; }
		}

		public void Dispose()
		{
			if (launched) return;
			try
			{
				File.Delete(FilePath + ".partial");
				File.Delete(FilePath);
				// A non-recursive delete fails if anything else remains in the folder; that error
				// is swallowed.
				Directory.Delete(folder);
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// All four properties are nullable and stay null until they are set.
	/// </summary>
	public sealed class RRecipe {
		public string? File { get; set; }
		public string? Detail { get; set; }
		public Dictionary<string, string>? ParentFiles { get; set; }
		public string? After { get; set; }
	}
}
