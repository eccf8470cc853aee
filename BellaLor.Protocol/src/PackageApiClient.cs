using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BellaLor.Protocol;

/// <summary>
/// Downloads one package from the api into a file, resuming a partial download when the
/// server still vouches for it.
/// </summary>
public sealed class PackageApiClient
{
	/// <summary>
	/// Applies to every instance; it bounds the wait between reads, not the whole download, because
	/// each received chunk pushes the deadline out again.
	/// </summary>
	public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(60);

	private readonly HttpClient _http;
	private readonly Uri _baseUri; // already carries the trailing slash
	private readonly string _key;

	/// <summary>
	/// Used when neither the caller nor DMX_PACKAGE_KEY gives a key.
	/// </summary>
	private const string DefaultKey = "<package-api-key>";

	public PackageApiClient(HttpClient http, string? baseUrl = null, string? key = null)
	{
		_http = http;
		// Trimming then adding one slash keeps relative paths resolving under the root: without a
		// trailing slash, new Uri(base, "api/...") would replace the last path segment.
		string root = (baseUrl
			?? Environment.GetEnvironmentVariable("DMX_API_URL")
			?? "https://api.packages.example").TrimEnd('/') + "/";
		_baseUri = new Uri(root);
		_key = key
			?? Environment.GetEnvironmentVariable("DMX_PACKAGE_KEY")
			?? DefaultKey;
	}

	/// <summary>
	/// What the server said the last download ought to hash to, set only when the download did not match.
	/// </summary>
	public string? LastExpectedHash { get; private set; }

	/// <summary>What the last download actually hashed to, set only when it did not match.</summary>
	public string? LastActualHash { get; private set; }

	/// <summary>Why the last call did not succeed; null when it did.</summary>
	public string? LastError { get; private set; }

	/// <summary>
	/// The resolved base address.
	/// </summary>
	public string BaseAddress => _baseUri.ToString();

	/// <summary>
	/// Room kept clear on the drive, over the file itself, before a download is allowed to write
	/// one - 256 MB.
	/// </summary>
	internal const long Headroom = 256 * 1024 * 1024;

	/// <summary>
	/// Null when the drive the destination is on has enough free room for what is to be written plus
	/// <see cref="Headroom"/>, counting what the partial gives back. Null also when the drive cannot
	/// be asked: a drive that will not answer is let through, and the download itself still fails if it does not fit.
	/// </summary>
	internal static string? NotEnoughRoomFor(string destinationPath, long needed, long reclaimed)
	{
		// A path with no root, or a drive that cannot be queried, returns null so the download
		// goes ahead and fails on its own if space runs out.
		long available;
		try
		{
			string? root = Path.GetPathRoot(Path.GetFullPath(destinationPath));
			if (root is null) { return null; }
			available = new DriveInfo(root).AvailableFreeSpace;
		}
		catch (Exception e) when (
			e is IOException
			or UnauthorizedAccessException
			or ArgumentException
			or NotSupportedException)
		{
			return null;
		}

		// Example: 300 MB free plus a 100 MB partial being replaced gives 400 MB, against 200 MB
		// needed plus 256 MB headroom, 456 MB, so it is refused.
		long afterwards = available + reclaimed;
		long wanted = needed + Headroom;
		if (afterwards >= wanted) { return null; }

		return $"not enough room: {Mb(wanted)} wanted, {Mb(afterwards)} free"
			+ (reclaimed > 0 ? " (including " + Mb(reclaimed) + " the partial gives back)" : "");
	}

	/// <summary>
	/// Under 1 GiB shows whole megabytes, for example 268435456 bytes shows "256 MB"; from 1 GiB up
	/// it shows one decimal of gigabytes.
	/// </summary>
	private static string Mb(long bytes) => bytes < 1L << 30
		? $"{bytes / 1024.0 / 1024.0:0} MB"
		: $"{bytes / 1024.0 / 1024.0 / 1024.0:0.0} GB";

	public readonly record struct Progress(long BytesReceived, long BytesTotal)
	{
		/// <summary>
		/// Null when the server sent no length, so callers show indeterminate progress rather than
		/// dividing by zero.
		/// </summary>
		public double? Fraction => BytesTotal > 0 ? (double)BytesReceived / BytesTotal : null;
	}

	/// <summary>
	/// Downloads one package into <paramref name="destinationPath"/> - the file to leave, not a
	/// folder to put it in.
	/// </summary>
	/// <remarks>
	/// A digest that disagrees deletes the partial and its validator, so the next call fetches
	/// the package fresh rather than keeping a copy that is not the one asked for.
	/// </remarks>
	public async Task<PackageDownloadResult> DownloadAsync(
		long packageId,
		string destinationPath,
		IProgress<Progress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		LastExpectedHash = null;
		LastActualHash = null;
		LastError = null;
		// Bytes land in the .part file and only reach destinationPath after the digest passes, so
		// a failed or interrupted download never leaves a half file under the final name.
		string partial = destinationPath + ".part";
		string validatorPath = partial + ".etag";
		string? folder = Path.GetDirectoryName(destinationPath);
		if (!string.IsNullOrEmpty(folder)) { Directory.CreateDirectory(folder); }

		// A partial with no validator to hold it to cannot be resumed, so it goes.
		EntityTagHeaderValue? have = ReadValidator(validatorPath);
		// Deleting it here also makes partialOnDisk zero, so no Range header is sent for bytes
		// with nothing to vouch for them.
		if (have is null) { TryDelete(partial); }
		long partialOnDisk = File.Exists(partial) ? new FileInfo(partial).Length : 0;

		try
		{
			using HttpRequestMessage request = new(HttpMethod.Get, new Uri(_baseUri, $"api/v1/package/{packageId}"));

			request.Headers.Add("X-DMX-Key", _key);

			// Both conditions are needed: an empty partial has nothing to resume, and an unvouched
			// one was already deleted above.
			if (partialOnDisk > 0 && have is not null)
			{
				// Partial on disk and a validator to hold it to: ask for the rest, vouch for the
				// head. If the package changed underneath, the server's 200 is a different file
				// from the head it still holds and the response below discards the partial,
				// rather than writing the new head after the old prefix.
				request.Headers.Range = new RangeHeaderValue(from: partialOnDisk, to: null);
				request.Headers.IfRange = new RangeConditionHeaderValue(have);
			}

			using HttpResponseMessage response = await _http
				.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
				.ConfigureAwait(false);

			switch (response.StatusCode)
			{
				case HttpStatusCode.NotFound:
					LastError = $"HTTP 404 for package {packageId}";
					return PackageDownloadResult.NotFound;

				case HttpStatusCode.Unauthorized:
					LastError = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
					return PackageDownloadResult.NotPermitted;

				default:
					if (!response.IsSuccessStatusCode)
					{
						// A 416 to the Range means the partial already reaches the end of the file (its
						// move failed last time), so it goes and the next call fetches the package whole.
						if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) { TryDelete(partial); TryDelete(validatorPath); }
						LastError = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
						return PackageDownloadResult.NetworkError;
					}
					break;
			}

			// Only a 206 to a request for the rest appends; anything else starts the file over.
			bool appending =
				response.StatusCode == HttpStatusCode.PartialContent && partialOnDisk > 0;
			// A 200 to a ranged request means the If-Range validator no longer matched, so the old
			// prefix counts for nothing and the file is created anew.
			long already = appending ? partialOnDisk : 0;

			// The ETag doubles as the expected SHA-256; it is only checked below when it is
			// exactly 64 characters, the length of a hex SHA-256 digest.
			string? expectedHash = response.Headers.ETag?.Tag.Trim('"');

			long? remaining = response.Content.Headers.ContentLength;
			// Example: 40 MB already on disk and a 206 with Content-Length 60 MB gives a total of
			// 100 MB; with no length the total is just what is already on disk.
			long total = (remaining ?? 0) + already;

			// Gated on what is about to be written; a partial that is replaced gives its room back.
			string? tooLittle = NotEnoughRoomFor(
				destinationPath,
				needed: total - already,
				reclaimed: appending ? 0 : partialOnDisk);
			if (tooLittle is not null)
			{
				LastError = tooLittle;
				return PackageDownloadResult.NotEnoughRoom;
			}

			// The validator is saved beside the partial so a later call can resume against the same version.
			if (response.Headers.ETag is { } savedAgainst)
			{
				// Saved before any body byte is written, so if the transfer breaks mid-way, the
				// next call can resume against this same version.
				WriteValidator(validatorPath, savedAgainst);
			}
			else
			{
				TryDelete(validatorPath);
			}

			using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			// The linked source lets a stall be told apart from the caller's cancel: only the
			// caller's token is checked in the filter below.
			stall.CancelAfter(StallTimeout);

			long written = already;
			try
			{
				Stream source = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
				await using (source)
				await using (FileStream target = new(
					partial,
					appending ? FileMode.Append : FileMode.Create,
					FileAccess.Write,
					FileShare.None,
					bufferSize: 81_920,
					useAsync: true))
				{
					byte[] buffer = new byte[81_920];
					System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
					progress?.Report(new Progress(written, total));

					int read;
					while ((read = await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false)) > 0)
					{
						await target.WriteAsync(buffer.AsMemory(0, read), stall.Token).ConfigureAwait(false);
						written += read;
						// Reset after every chunk, so only a gap of StallTimeout with no bytes
						// cancels.
						stall.CancelAfter(StallTimeout);
						// Progress is reported at most about every 100 ms to keep reporting out of
						// the hot loop; the report after the loop always gives the final count.
						if (clock.ElapsedMilliseconds >= 100)
						{
							progress?.Report(new Progress(written, total));
							clock.Restart();
						}
					}
					progress?.Report(new Progress(written, total));
				}
			}
			catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
			{
				// A stall, not the caller's cancel.
				LastError = $"nothing arrived for {StallTimeout.TotalSeconds:N0}s after {written:N0} of {(total > 0 ? total.ToString("N0") : "unknown")} bytes";
				// The partial and its validator are kept, so the next call can resume from where
				// this one stopped.
				return PackageDownloadResult.Stalled;
			}

			if (expectedHash is not null && expectedHash.Length == 64)
			{
				string actual = await ComputeSha256Async(partial).ConfigureAwait(false);
				if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
				{
					// Both sides, so a bug in either is visible from the answer alone.
					LastExpectedHash = expectedHash;
					LastActualHash = actual;
					LastError = $"expected {expectedHash}, got {actual}";

					TryDelete(partial);
					TryDelete(validatorPath);
					return PackageDownloadResult.ChecksumMismatch;
				}
			}

			// overwrite replaces an earlier copy at the destination; the validator then goes
			// because there is no partial left for it to vouch for.
			File.Move(partial, destinationPath, overwrite: true);
			TryDelete(validatorPath);
			return PackageDownloadResult.Ok;
		}
		catch (OperationCanceledException)
		{
			// Rethrown before the general handler so a caller's cancel is never reported as a
			// network error.
			throw;
		}
		catch (Exception e) when (e is HttpRequestException or IOException)
		{
			LastError = e.InnerException is { } inner
				? $"{e.GetType().Name}: {e.Message} ({inner.GetType().Name}: {inner.Message})"
				: $"{e.GetType().Name}: {e.Message}";
			return PackageDownloadResult.NetworkError;
		}
	}

	private static EntityTagHeaderValue? ReadValidator(string path)
	{
		try
		{
			if (!File.Exists(path)) { return null; }
			string text = File.ReadAllText(path).Trim();
			// An empty or unparsable file counts as no validator, which makes the caller delete
			// the partial.
			return text.Length > 0 && EntityTagHeaderValue.TryParse(text, out EntityTagHeaderValue? value) ? value : null;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
	}

	private static void WriteValidator(string path, EntityTagHeaderValue validator)
	{
		// A failed write only loses the chance to resume later, so it is swallowed.
		try { File.WriteAllText(path, validator.ToString()); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

	private static void TryDelete(string path)
	{
		// A partial that cannot be deleted is left behind; the FileMode.Create write later
		// replaces it anyway.
		try { if (File.Exists(path)) { File.Delete(path); } }
		catch (IOException) { }
	}

	private static async Task<string> ComputeSha256Async(string path)
	{
		await using FileStream stream = File.OpenRead(path);
		byte[] digest = await SHA256.HashDataAsync(stream).ConfigureAwait(false);
		// Uppercase hex; the comparison above ignores case so a lowercase ETag still matches.
		return Convert.ToHexString(digest);
	}
}
