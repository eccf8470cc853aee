/*
 * Talks to the driver service in two stages. RequestAsync posts a multipart form describing the
 * matched driver, the device and the client identity, then turns the tagged reply into a
 * DownloadRequest; a FILE_OK reply carries a package descriptor that ParsePackage reads into a
 * DriverPackage. DownloadAsync then takes that package, fetches the file through
 * PostForBytesAsync, streams it to a ".part" file with a stall timer, checks its MD5, and moves it
 * into place. The instance properties ServerMessage, LastContentType, LastDownloadUrl,
 * LastDownloadStalled and LastFailure describe the most recent download attempt. LastDescriptor is
 * static and shared by every instance.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;

namespace BellaLor.Protocol;

/// <summary>
/// Requests a driver package from pro_real_download6.php and downloads the
/// package file.
/// </summary>
public sealed class DriverDownloadClient
{
	/// <summary>
	/// How long a download may go without receiving bytes before it is given up as stalled.
	/// The timer is re-armed after every read that made progress, so total time is unconstrained.
	/// </summary>
	public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(60);
	/// <summary>
	/// Progress figure passed to IProgress; BytesTotal is zero when neither the response nor the
	/// package gave a size.
	/// </summary>
	public readonly record struct DownloadProgress(long BytesReceived, long BytesTotal)
	{
		/// <summary>
		/// Null when the total is unknown. For example, 512 of 2048 bytes gives 0.25.
		/// </summary>
		public double? Fraction => BytesTotal > 0 ? (double)BytesReceived / BytesTotal : null;
	}

	/// <summary>
	/// Describes a file whose MD5 did not match. BytesReceived is the length of the kept file, and
	/// SavedTo is its ".rejected" path.
	/// </summary>
	public sealed record DownloadFailure(long BytesReceived, long BytesExpected,
		string ExpectedMd5, string ActualMd5, string SavedTo);

	private HttpClient _http;
	private readonly HardwareScanOptions _options;

	public DriverDownloadClient(HttpClient http, HardwareScanOptions? options = null)
	{
		// With no options given, a default HardwareScanOptions supplies the base URL and upload
		// architecture.
		_http = http; _options = options ?? new();
		// The string properties start empty, so readers never see null before the first download.
		ServerMessage = "";
		LastContentType = "";
		LastDownloadUrl = "";
	}

	/// <summary>
	/// Returns NetworkError when the request fails or times out; NotPro when
	/// the account has no Pro. FileMissing covers both FILE_ERROR_* variants.
	/// </summary>
	public async Task<DownloadRequest> RequestAsync(DriverMatch match, ScannedDevice device, ClientIdentity identity,
		CancellationToken cancellationToken = default)
	{
		// Request fields go first, then the identity fields from AddIdentity, all as UTF-8 string
		// parts.
		using var form = new MultipartFormDataContent();

		Add(form, "md5", match.FileMd5);
		Add(form, "mfg", match.Manufacturer);
		Add(form, "hid0", device.HardwareIdZero);
		Add(form, "hmd5", match.Hmd5);
		Add(form, "mid", match.ServerMid);
		Add(form, "con", match.ServerCon);
		Add(form, "driver", match.DeviceDescription);
		Add(form, "winver", identity.WindowsFullVersion);
		Add(form, "winarch", _options.UploadArchitecture);

		AddIdentity(form, identity);

		try
		{
			// Trailing slashes are trimmed from the base URL, so exactly one slash joins it to the
			// script path.
			using var response = await _http.PostAsync(_options.BaseUrl.TrimEnd('/') + "/dwl/pro_real_download6.php", form, cancellationToken)
				.ConfigureAwait(false);
			// A non-success status throws HttpRequestException here, which the first catch turns
			// into NetworkError.
			response.EnsureSuccessStatusCode();
			// Only cancellation through the caller's token propagates. A TaskCanceledException
			// without it, such as an HttpClient timeout, becomes NetworkError.
			return Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
		}
		catch (HttpRequestException) { return new() { Status = DownloadStatus.NetworkError }; }
		catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
		{ return new() { Status = DownloadStatus.NetworkError }; }
	}

	internal static DownloadRequest Parse(string body)
	{
		// The status is matched after trimming and upper-casing, so " file_ok " selects the
		// FILE_OK case.
		var status = TagReader.ReadFrom(body, "STATUS").Trim().ToUpperInvariant();
		var content = TagReader.ReadFrom(body, "CONTENT");

		switch (status)
		{
			case "FILE_OK":
				{
					// The CONTENT tag is decoded with the package-descriptor key. If it does not
					// decode, the result is Unknown with an explanatory message rather than a
					// failure.
					if (!DmxInfoDecoder.TryDecode(content, out var descriptor, DmxInfoDecoder.Key.PackageDescriptor))
						return new() { Status = DownloadStatus.Unknown, Message = Strings.Download_DescriptorUnreadable };
					// Stored statically before the fields are read, so it holds the descriptor
					// from the latest FILE_OK reply on any instance.
					LastDescriptor = descriptor;
					return new() { Status = DownloadStatus.Ok, Package = ParsePackage(descriptor) };
				}
			case "NOT_PRO":
				return new() { Status = DownloadStatus.NotPro, Message = Strings.Download_NeedsPro };
			case "ERROR_NOT_PRO":
				// ERROR_NOT_PRO maps to LimitReached, not NotPro. The server's own text wins when
				// CONTENT is non-empty.
				return new() { Status = DownloadStatus.LimitReached, Message = content.Length > 0 ? content : Strings.Download_DailyLimitReached };
			case "FILE_ERROR_MD5":
			case "FILE_ERROR_NOT_FOUND":
				return new() { Status = DownloadStatus.FileMissing, Message = Strings.Download_NoLongerAvailable };
			case "ERROR_PARAM":
				return new() { Status = DownloadStatus.BadParameters, Message = content.Length > 0 ? content : Strings.Download_RequestRejected };
			case "ERROR":
				return new() { Status = DownloadStatus.Error, Message = content.Length > 0 ? content : Strings.Download_CouldNotPrepare };
			default:
				// An unrecognised status yields Unknown with no message.
				return new() { Status = DownloadStatus.Unknown };
		}
	}

	/// <summary>
	/// Reads the fields of a decoded package descriptor.
	/// </summary>
	internal static DriverPackage ParsePackage(string descriptor)
	{
		var crcs = new List<string>();
		// CRCS gives the count of C_n tags. With CRCS 3, C_0 to C_2 are read and empty ones
		// skipped. A non-numeric or negative count leaves the list empty.
		if (int.TryParse(TagReader.ReadFrom(descriptor, "CRCS"), out int count))
			for (int i = 0; i < count; i++)
			{
				var crc = TagReader.ReadFrom(descriptor, $"C_{i}");
				if (crc.Length > 0) crcs.Add(crc);
			}

		// Missing tags come back as whatever TagReader returns for absent tags. An unparsable
		// File_Size becomes 0, and only an exact "Y" sets FromCdn.
		return new()
		{
			Name = TagReader.ReadFrom(descriptor, "Name"),
			Version = TagReader.ReadFrom(descriptor, "Ver"),
			Manufacturer = TagReader.ReadFrom(descriptor, "Mfg"),
			ContentMd5 = TagReader.ReadFrom(descriptor, "File"),
			Url = TagReader.ReadFrom(descriptor, "Url"),
			Param = TagReader.ReadFrom(descriptor, "Param"),
			FileSize = long.TryParse(TagReader.ReadFrom(descriptor, "File_Size"), NumberStyles.Integer,
				CultureInfo.InvariantCulture, out long size) ? size : 0,
			PackageId = TagReader.ReadFrom(descriptor, "MD5"),
			DriverDate = TagReader.ReadFrom(descriptor, "Date"),
			WindowsVersion = TagReader.ReadFrom(descriptor, "winver"),
			WindowsArch = TagReader.ReadFrom(descriptor, "winarch"),
			FromCdn = TagReader.ReadFrom(descriptor, "CDN") == "Y",
			FileCrcs = crcs,
		};
	}

	/// <summary>
	/// True when the last transfer stopped because no bytes arrived within the
	/// stall timeout.
	/// </summary>
	public bool LastDownloadStalled { get; private set; }

	/// <summary>
	/// Downloads the driver file to "$path.part" and moves it into place once
	/// its MD5, when the package states one, matches. A mismatching file is
	/// kept as "$path.rejected".
	/// </summary>
	public async Task<bool> DownloadAsync(DriverPackage package, string destinationPath,
		ClientIdentity identity, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
	{
		// An unusable package returns false before anything is reset, so LastDownloadStalled and
		// the other properties keep their previous values.
		if (!package.IsUsable) return false;
		LastDownloadStalled = false;

		// The partial file sits beside the destination, so the final File.Move stays within the
		// same folder.
		var partial = destinationPath + ".part";
		var folder = Path.GetDirectoryName(destinationPath);
		// GetDirectoryName is empty for a bare file name, in which case the current directory is
		// used as is.
		if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
		// Starts as the package URL; PostForBytesAsync replaces it with the CDN file URL when one
		// is returned.
		LastDownloadUrl = package.Url;

		try
		{
			using var response = await PostForBytesAsync(package, identity, cancellationToken).ConfigureAwait(false);
			response.EnsureSuccessStatusCode();

			// All values of the BellaLorMessages header are joined with spaces; without the header
			// the message is empty.
			ServerMessage = response.Headers.TryGetValues("BellaLorMessages", out var messages)
				? string.Join(" ", messages).Trim() : "";
			LastContentType = response.Content.Headers.ContentType?.ToString() ?? "";

			// The response's Content-Length takes precedence over the size stated in the
			// descriptor.
			long total = response.Content.Headers.ContentLength ?? package.FileSize;

			// A per-read deadline, re-armed whenever bytes arrive.
			using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			// The stall timer only starts here, after PostForBytesAsync has returned with headers.
			// Waiting for those headers is governed by the caller's token alone.
			stall.CancelAfter(StallTimeout);

			try
			{
				await using var source = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
				await using var target = File.Create(partial);

				var buffer = new byte[81920];
				long written = 0;
				var lastReport = System.Diagnostics.Stopwatch.StartNew();

				// Listeners get a zero report before any bytes, throttled reports at most every
				// 100 ms, and always a final report with the full count.
				progress?.Report(new(0, total));

				int read;
				while ((read = await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false)) > 0)
				{
					await target.WriteAsync(buffer.AsMemory(0, read), stall.Token).ConfigureAwait(false);
					written += read;
					// Re-arming after each successful write means a slow but steady transfer never
					// trips the timer.
					stall.CancelAfter(StallTimeout);

					if (lastReport.ElapsedMilliseconds >= 100)
					{
						progress?.Report(new(written, total));
						lastReport.Restart();
					}
				}

				progress?.Report(new(written, total));
			}
			catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
			{
				// Reached only when the stall timer fired, not when the caller cancelled. The
				// partial file is deleted and false is returned.
				LastDownloadStalled = true;
				TryCleanUp(partial);
				return false;
			}

			if (package.ContentMd5.Length > 0)
			{
				// Convert.ToHexString yields uppercase hex, hence the case-insensitive comparison
				// against the trimmed expected value.
				var actual = await ComputeMd5Async(partial).ConfigureAwait(false);
				if (!actual.Equals(package.ContentMd5.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					var rejected = destinationPath + ".rejected";
					// Any earlier ".rejected" file is replaced. LastFailure keeps its sizes and
					// hashes.
					File.Move(partial, rejected, overwrite: true);
					LastFailure = new(new FileInfo(rejected).Length, package.FileSize,
						package.ContentMd5, actual, rejected);
					return false;
				}
			}

			// Replaces an existing file at the destination; LastFailure is cleared only on
			// success.
			File.Move(partial, destinationPath, overwrite: true);
			LastFailure = null;
			return true;
		}
		catch (Exception) when (TryCleanUp(partial)) { throw; }
		catch (HttpRequestException) { return false; }
	}

	/// <summary>
	/// The catch filter in DownloadAsync calls this during filtering, so the partial file is
	/// deleted for any exception. Since it returns false, that clause never catches: the exception
	/// falls through to the HttpRequestException clause, which returns false, or else propagates.
	/// </summary>
	private static bool TryCleanUp(string path)
	{
		try { if (File.Exists(path)) File.Delete(path); }
		catch (IOException) { }
		return false;
	}

	/// <summary>
	/// The form posted to the package's download URL.
	/// </summary>
	internal static FormUrlEncodedContent BuildDownloadForm(DriverPackage package, ClientIdentity id)
	{
		// URL-encoded, unlike the multipart request form. "start" is always "0", and a null email
		// is sent as empty.
		return new(new[]
		{
			new KeyValuePair<string,string>("drv", package.Param),
			new KeyValuePair<string,string>("hcid", id.Hcid),
			new KeyValuePair<string,string>("computerid", id.ComputerId),
			new KeyValuePair<string,string>("start", "0"),
			new KeyValuePair<string,string>("bellalor_version", id.Version),
			new KeyValuePair<string,string>("email", id.Email ?? ""),
			new KeyValuePair<string,string>("md5pass", id.ResolvePasswordMd5()),
			new KeyValuePair<string,string>("femail", id.FreeEmail),
			new KeyValuePair<string,string>("exesize", id.ExeSize.ToString(CultureInfo.InvariantCulture)),
			new KeyValuePair<string,string>("bellalor_build_version", id.BuildVersion),
			new KeyValuePair<string,string>("dx_s", id.ExeSignatureStatus),
			new KeyValuePair<string,string>("dx_5", id.ExeMd5),
			new KeyValuePair<string,string>("pro", id.IsPro ? "Y" : "N"),
			new KeyValuePair<string,string>("cdn", package.FromCdn ? "Y" : "N"),
			new KeyValuePair<string,string>("ptara", id.Country),
		});
	}

	/// <summary>
	/// Posts the download form to the package URL. For a CDN package the answer
	/// carries the file's URL in a "url" tag, which is fetched instead; without
	/// a URL the form is posted once more and that answer is used.
	/// </summary>
	private async Task<HttpResponseMessage> PostForBytesAsync(DriverPackage package, ClientIdentity identity,
		CancellationToken cancellationToken)
	{
		// Always posted first. For a non-CDN package this response is the file itself.
		var direct = await _http.PostAsync(package.Url, BuildDownloadForm(package, identity), cancellationToken)
			.ConfigureAwait(false);
		// A refused answer is released before EnsureSuccessStatusCode throws.
		if (!direct.IsSuccessStatusCode) direct.Dispose();
		direct.EnsureSuccessStatusCode();

		if (!package.FromCdn)
			return direct;

		string answer;
		// The first response is disposed once its "url" tag has been read.
		using (direct)
			answer = TagReader.ReadFrom(await direct.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), "url");

		var url = answer.Trim();

		if (url.Length == 0)
		{
			LastContentType = "";
			// The fallback answer's status is not checked here; DownloadAsync's
			// EnsureSuccessStatusCode does that.
			return await _http.PostAsync(package.Url, BuildDownloadForm(package, identity), cancellationToken)
				.ConfigureAwait(false);
		}

		LastDownloadUrl = url;
		// ResponseHeadersRead returns once headers arrive, so the body is streamed under the stall
		// timer in DownloadAsync.
		var file = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
			.ConfigureAwait(false);
		if (!file.IsSuccessStatusCode) file.Dispose();
		file.EnsureSuccessStatusCode();
		return file;
	}

	/// <summary>
	/// Facts about the most recent transfer that failed its checks, moved aside
	/// rather than deleted so the cause can be examined rather than guessed at.
	/// </summary>
	public DownloadFailure? LastFailure { get; private set; }
	/// <summary>
	/// Set by DownloadAsync only after a successful response, and left unchanged when the request
	/// throws.
	/// </summary>
	public string ServerMessage { get; private set; }
	public string LastContentType { get; private set; }
	public string LastDownloadUrl { get; private set; }

	/// <summary>
	/// Reads the whole file to produce uppercase hex with no separators.
	/// </summary>
	private static async Task<string> ComputeMd5Async(string path)
	{
		await using var stream = File.OpenRead(path);
		var hash = await System.Security.Cryptography.MD5.HashDataAsync(stream).ConfigureAwait(false);
		return Convert.ToHexString(hash);
	}

	/// <summary>
	/// Several values overlap with the request fields: WindowsFullVersion is sent as both winver
	/// and winfv.
	/// </summary>
	private static void AddIdentity(MultipartFormDataContent form, ClientIdentity id)
	{
		Add(form, "computerid", id.ComputerId);
		Add(form, "fser", id.FirstSerial);
		Add(form, "email", id.Email ?? "");
		Add(form, "md5pass", id.ResolvePasswordMd5());
		Add(form, "hcid", id.Hcid);
		Add(form, "dx_s", id.ExeSignatureStatus);
		Add(form, "dx_5", id.ExeMd5);
		Add(form, "bellalor_version", id.Version);
		Add(form, "bellalor_build_version", id.BuildVersion);
		Add(form, "pro", id.IsPro ? "Y" : "N");
		Add(form, "affiliate", id.Affiliate);
		Add(form, "lic", id.LicenseRef);
		Add(form, "winfv", id.WindowsFullVersion);
		Add(form, "ptara", id.Country);
		Add(form, "dmx_lang", id.Language);
	}

	/// <summary>
	/// The most recently decoded package descriptor.
	/// </summary>
	public static string LastDescriptor { get; private set; } = "";

	/// <summary>
	/// A null value is sent as an empty string, so every named field is always present in the form.
	/// </summary>
	private static void Add(MultipartFormDataContent form, string name, string value)
		=> form.Add(new StringContent(value ?? string.Empty, Encoding.UTF8), name);
}
