using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BellaLor.Updating;

namespace BellaLor.Updater;

/// <summary>
/// Talks to the version endpoint. It asks what, if anything, this machine should be
/// updated to, brings a payload down, and reports outcomes and crashes.
///
/// The download resumes: it is fetched as a chain of byte ranges, and every byte that
/// arrives goes straight to disk beside a marker naming the download it belongs to.
/// A failure ends the attempt for this run, and the next run resumes from what is on disk.
/// </summary>
internal sealed class Api
{
    /// <summary>
    /// Every request carries its own cancellation token, so the client-wide timeout is turned off.
    /// Otherwise it would also cap a long body read that is still making progress.
    /// </summary>
    private readonly HttpClient _http =
        new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The trailing slash is trimmed and then put back once. This makes the relative paths below
    /// resolve under any base path instead of replacing its last segment.
    /// </summary>
    private static readonly Uri Base = new(
        (Environment.GetEnvironmentVariable("DMX_API_URL") ?? "https://api.vendor.example")
            .TrimEnd('/') + "/");
    private const string Key = "YOUR_API_KEY";

    // Each request asks for at most this much rather than everything the file still owes.
    private const long ChunkBytes = 8 * 1024 * 1024;

    // No single request gets longer than this to answer.
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    // A request that neither finishes nor produces a byte for this long is treated as lost.
    private static readonly TimeSpan NoProgressFor = TimeSpan.FromMinutes(2);

    // A chunk that made no progress is resent, but not forever.
    private const int FruitlessChunks = 6;

    // The whole transfer gets one clock, and the loop gives up once it has run out.
    private static readonly TimeSpan AttemptCeiling = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Asks the server what should go on this machine. Null when the question could not
    /// be answered.
    /// </summary>
    internal async Task<Answer?> CheckAsync(string version, string machineId)
    {
        try
        {
            // A missing app record leaves those fields null in the request rather than stopping
            // the check.
            var app = UpdateState.ReadApp();
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(Base, "api/v1/version"));
            request.Content = JsonContent.Create(
                new Ask(version, machineId, Setup.WorkingCopyVersion(), app?.WindowsLanguage,
                        app?.AppLanguage, app?.Country, app?.InstallWhere, app?.InstallFiles,
                        Affiliate.Current()),
                UpdaterJson.Default.Ask);
            request.Headers.Add("X-DMX-Key", Key);

            using var cts = new CancellationTokenSource(Patience);
            using var response = await _http.SendAsync(request, cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                Log.Say($"the check was answered {(int)response.StatusCode}");
                return null;
            }

            // This returns null when the body is the JSON literal null. Callers already treat null
            // as "no answer".
            return JsonSerializer.Deserialize(
                await response.Content.ReadAsStringAsync(cts.Token), UpdaterJson.Default.Answer);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                      or JsonException)
        {
            Log.Say("could not ask what to install: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// The units are binary, with one decimal. For example, 1536 gives "1.5 KB", 1048576 gives "1.0
    /// MB", and 1023 gives "1023 bytes".
    /// </summary>
    private static string Size(long bytes)
    {
        if (bytes >= 1024 * 1024)
            return $"{bytes / 1048576d:0.0} MB";

        if (bytes >= 1024)
            return $"{bytes / 1024d:0.0} KB";

        return $"{bytes} bytes";
    }

    // The sidecar that pairs a partial download with the file name and size it belongs to.
    internal static string MarkerFor(string path) => path + ".part";

    /// <summary>
    /// The bytes already on disk if they belong to this exact download, otherwise zero.
    ///
    /// Ownership is the file name and size the server promised, written beside the file.
    /// </summary>
    internal static long Resumable(string path, string fileName, long expectedBytes)
    {
        try
        {
            // An unknown size never resumes, because there is nothing to check the partial file
            // against.
            if (expectedBytes <= 0 || !File.Exists(path) || !File.Exists(MarkerFor(path)))
                return 0;

            // Line 0 is the file name, compared case-insensitively. Line 1 is the promised size in
            // bytes. Any mismatch throws the partial file away.
            var owner = File.ReadAllLines(MarkerFor(path));
            if (owner.Length < 2
                || !string.Equals(owner[0], fileName, StringComparison.OrdinalIgnoreCase)
                || !long.TryParse(owner[1], out var promised) || promised != expectedBytes)
            {
                Discard(path);
                return 0;
            }

            var have = new FileInfo(path).Length;

            // A file that already holds everything it owes is not resumed from; it is
            // thrown away and fetched again.
            if (have <= 0 || have >= expectedBytes)
            {
                Discard(path);
                return 0;
            }

            return have;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read or sized is deleted rather than resumed, so the next
            // attempt starts clean.
            Discard(path);
            return 0;
        }
    }

    /// <summary>Written before the body is read, so an interrupted transfer still leaves something to resume from.</summary>
    internal static void Mark(string path, string fileName, long expectedBytes)
    {
        try
        {
            File.WriteAllLines(MarkerFor(path), new[]
            {
                fileName,
                expectedBytes.ToString(),
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the sidecar loses the resume, nothing more.
        }
    }

    /// <summary>
    /// The whole download, as a chain of byte ranges.
    /// </summary>
    internal async Task<Fetched> DownloadAsync(string fileName, string toPath, long expectedBytes)
    {
        long from;

        var clock = Stopwatch.StartNew();
        // startedFrom is kept apart from from so the note can report how much this run added.
        var startedFrom = Resumable(toPath, fileName, expectedBytes);
        from = startedFrom;

        // One ceiling covers every chunk of this call, and each per-request token is linked to it.
        var attempt = new CancellationTokenSource(AttemptCeiling);

        try
        {
            var requests = 0;
            var fruitless = 0;
            Exception? stalled = null;
            // A size of zero or less means the manifest gave none. The loop then makes open-ended
            // requests until one returns normally, and the size on disk then counts as complete.
            while (expectedBytes <= 0 || from < expectedBytes)
            {
                if (attempt.IsCancellationRequested)
                    break;

                var before = from;

                Chunk sent;
                requests++;
                try
                {
                    sent = await FetchChunkAsync(fileName, toPath, expectedBytes, from, attempt.Token);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                             or IOException or UnauthorizedAccessException)
                {
                    stalled = ex;
                    Mark(toPath, fileName, expectedBytes);
                    // Bytes written before a failure stay in the file, so the next request starts
                    // from the file's length, not from where this chunk began.
                    from = OnDisk(toPath);
                    if (attempt.IsCancellationRequested)
                        break;

                    // A chunk that got some bytes down before the line went is not a
                    // fruitless one.
                    if (from > before) { fruitless = 0; continue; }

                    // Six requests in a row that add no bytes end the attempt for this run,
                    // whether they failed or returned empty.
                    if (++fruitless >= FruitlessChunks)
                        break;

                    continue;
                }

                // Failure is non-null whenever the download did not finish. Callers tell the
                // outcome by it, not by Note.
                if (sent.StartOver)
                {
                    Discard(toPath);
                    return new Fetched(sent.Why ?? "starting over next run", "");
                }

                if (sent.Refusal != null)
                    return new Fetched(sent.Refusal, "");

                from = OnDisk(toPath);

                // A chunk that moved the file forward resets the count.
                if (from > before)
                    fruitless = 0;
                else if (++fruitless >= FruitlessChunks)
                    break;

                if (sent.WasWholeFile)
                    break;

                // With no known size, a chunk that returned normally is taken as the whole file.
                if (expectedBytes <= 0)
                    break;
            }

            var have = OnDisk(toPath);

            // More bytes than the manifest promised cannot be trusted to resume from, so the file
            // is removed.
            if (expectedBytes > 0 && have > expectedBytes)
            {
                Discard(toPath);
                return new Fetched(
                    $"{have:N0} bytes arrived and the manifest said {expectedBytes:N0} - discarded", "");
            }

            // The marker is removed only once the file is complete, so an incomplete file always
            // keeps its owner for the next run.
            if (expectedBytes <= 0 ? fruitless < FruitlessChunks && !attempt.IsCancellationRequested : have == expectedBytes)
            {
                Discard(MarkerFor(toPath));
                var tail = startedFrom > 0
                    ? $"completed after resuming from {Size(startedFrom)} - " +
                      $"{Size(have - startedFrom)} this run in {requests} request(s)"
                    : requests > 1 ? $"completed in {requests} requests" : "";
                return new Fetched(null, tail);
            }

            // The marker is written again in case an earlier write of it failed, so the next run
            // can resume these bytes.
            Mark(toPath, fileName, expectedBytes);

            return new Fetched((stalled is { } kill
                                   ? $"{kill.GetType().Name}: {kill.Message} - "
                                   : "the transfer ended early at ") +
                                  $"{Size(have)} of {Size(expectedBytes)} in {clock.Elapsed.TotalSeconds:0.0}s " +
                                  $"over {requests} request(s)" +
                                  (startedFrom > 0 ? $" (resumed from {Size(startedFrom)}, " +
                                                     $"{Size(have - startedFrom)} this run)" : "") +
                                  (attempt.IsCancellationRequested
                                       ? $" - gave up at the {AttemptCeiling.TotalMinutes:0} " +
                                         $"minute ceiling, resuming next run"
                                       : fruitless >= FruitlessChunks
                                           ? $" - {fruitless} requests in a row arrived empty, " +
                                             $"resuming next run"
                                           : " - resuming next run"), "");
        }
        finally
        {
            // Disposing the ceiling source releases its timer, whichever way the loop ended.
            attempt.Dispose();
        }
    }

    private static long OnDisk(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>What a download came to: why it failed, if it did, and a note on how it went.</summary>
    internal readonly record struct Fetched(string? Failure, string Note);

    /// <summary>What one byte-range request came back with.</summary>
    private sealed record Chunk(bool StartOver = false, string? Why = null,
                                string? Refusal = null, bool WasWholeFile = false);

    /// <summary>
    /// One byte range, one request, written straight to disk as it arrives. A watchdog
    /// cancels the request when neither headers nor body bytes arrive in time.
    /// </summary>
    private async Task<Chunk> FetchChunkAsync(
        string fileName, string toPath, long expectedBytes, long from, CancellationToken attemptToken)
    {
        // The file name is escaped, so names with spaces or slashes stay within a single path
        // segment.
        var url = new Uri(Base, "api/v1/version/download/" + Uri.EscapeDataString(fileName));

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-DMX-Key", Key);

        if (expectedBytes > 0)
        {
            // Range ends are inclusive. For a 20 MB (20971520-byte) file, a request from 0 asks
            // for 0-8388607, and one from 16777216 asks for 16777216-20971519.
            var last = Math.Min(from + ChunkBytes, expectedBytes) - 1;
            request.Headers.Range = new RangeHeaderValue(from, last);

            if (from > 0)
                Log.Say($"asking for {Size(from)} to {Size(last + 1)} of {Size(expectedBytes)}");
        }
        else if (from > 0)
        {
            // A size the manifest did not carry has no upper bound to ask for, so the range
            // is left open.
            request.Headers.Range = new RangeHeaderValue(from, null);
        }

        // This token only guards the wait for headers. The body gets its own watchdog below, so a
        // slow header wait cannot eat into the body's allowance.
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(attemptToken);
        headers.CancelAfter(NoProgressFor);

        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, headers.Token);

        // A 416 deletes the partial file, so the next run's Resumable finds nothing and starts
        // from zero.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            return new Chunk(
                StartOver: true,
                Why: $"the server would not resume from {Size(from)} (416) - " +
                     $"starting over next time");
        }

        if (!response.IsSuccessStatusCode)
        {
            return new Chunk(Refusal: $"the server answered {(int)response.StatusCode} " +
                                      $"{response.StatusCode}" +
                                      (from > 0 ? $" - keeping the {Size(from)} already fetched" : ""));
        }

        // A plain 200 to a range request means the body starts at byte 0. In that case the file is
        // recreated instead of appended to, and the loop stops after this chunk.
        var resumed = response.StatusCode == HttpStatusCode.PartialContent;
        var wholeFile = from > 0 && !resumed;
        if (wholeFile)
        {
            Log.Say($"the server sent the whole file instead of resuming from {Size(from)}");
            from = 0;
        }

        // The marker is rewritten before any body byte lands. This keeps a file that is growing
        // from ever sitting on disk without its owner.
        Mark(toPath, fileName, expectedBytes);

        await using var source = await response.Content.ReadAsStreamAsync();
        // Append only when resuming. With from at zero, File.Create truncates whatever was there.
        await using var target = from > 0
            ? new FileStream(toPath, FileMode.Append, FileAccess.Write, FileShare.None)
            : File.Create(toPath);

        // This token is linked to the attempt token, so the overall ceiling still cancels a body
        // that keeps trickling in.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(attemptToken);
        stall.CancelAfter(NoProgressFor);

        var buffer = new byte[81920];
        while (true)
        {
            // A read or write cancelled here throws TaskCanceledException. DownloadAsync catches
            // it and resumes from whatever reached the file.
            var read = await source.ReadAsync(buffer, stall.Token);
            if (read == 0)
                break;

            await target.WriteAsync(buffer.AsMemory(0, read), stall.Token);

            // Every block of body rearms the watchdog.
            stall.CancelAfter(NoProgressFor);
        }

        return new Chunk(WasWholeFile: wholeFile);
    }

    /// <summary>
    /// The one record the server gets per completed update. Returns whether the request
    /// got an answer at all.
    /// </summary>
    internal async Task<bool> ReportAsync(string outcome, string machineId, string fromVersion,
                                          string toVersion, string? detail = null,
                                          TimeSpan? within = null)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(Base, "api/v1/version/outcome"));
            request.Content = JsonContent.Create(
                new Outcome(outcome, machineId, fromVersion, toVersion, detail),
                UpdaterJson.Default.Outcome);
            request.Headers.Add("X-DMX-Key", Key);

            using var cts = new CancellationTokenSource(within ?? Patience);
            using var response = await _http.SendAsync(request, cts.Token);

            // Any status counts as answered. Only a transport failure or a timeout returns false.
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// One crashed run, reported once. Returns false when it could not be delivered.
    /// </summary>
    internal async Task<bool> SendCrashAsync(string machineId, string version,
                                             string logName, string reason, string text)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(Base, "api/v1/crash"));
            request.Content = JsonContent.Create(
                new Crash(machineId, version, logName, reason, text),
                UpdaterJson.Default.Crash);
            request.Headers.Add("X-DMX-Key", Key);

            // Crash reports get a longer allowance than Patience, since the log text can be large.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            using var response = await _http.SendAsync(request, cts.Token);

            // A non-success status still returns true, so a crash the server refused is not queued
            // to be sent again.
            if (response.IsSuccessStatusCode)
                return true;

            Log.Say($"the crash was answered {(int)response.StatusCode}; not sending it again");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                      or JsonException)
        {
            return false;
        }
    }

    private static void Discard(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Sent to <c>POST api/v1/version</c> on every check: the version this machine has,
    /// its computer id, and what the updater found about the installed copy.
    /// </summary>
    internal sealed record Ask(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("computerId")] string ComputerId,
        [property: JsonPropertyName("updaterVersion")] string? UpdaterVersion = null,
        [property: JsonPropertyName("windowsLanguage")] string? WindowsLanguage = null,
        [property: JsonPropertyName("appLanguage")] string? AppLanguage = null,
        [property: JsonPropertyName("country")] string? Country = null,
        [property: JsonPropertyName("installWhere")] string? InstallWhere = null,
        [property: JsonPropertyName("installFiles")] int? InstallFiles = null,
        [property: JsonPropertyName("affiliate")] string? Affiliate = null);

    /// <summary>
    /// The server's answer to a check. <see cref="Update"/> is what should go on this
    /// machine now, absent when nothing is due; <see cref="Affiliate"/> is the affiliate
    /// profile for this machine.
    /// </summary>
    internal sealed record Answer(
        [property: JsonPropertyName("update")] Release? Update,
        [property: JsonPropertyName("affiliate")] string? Affiliate = null);

    /// <summary>
    /// The one payload an answer offers: its version, file name, hash, size and kind.
    /// </summary>
    internal sealed record Release(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("fileName")] string FileName,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("sizeBytes")] long SizeBytes,
        [property: JsonPropertyName("notes")] string Notes,
        [property: JsonPropertyName("aheadOfTheRamp")] bool AheadOfTheRamp,
        [property: JsonPropertyName("kind")] string? Kind = null)
    {
        /// <summary>
        /// A missing kind counts as not an updater payload.
        /// </summary>
        internal bool IsUpdaterPayload => string.Equals(Kind, Kinds.Updater, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One run that ended badly, sent once.
    /// </summary>
    internal sealed record Crash(
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("logName")] string LogName,
        [property: JsonPropertyName("reason")] string Reason,
        [property: JsonPropertyName("text")] string Text);

    /// <summary>
    /// One completed update, reported once.
    /// </summary>
    internal sealed record Outcome(
        [property: JsonPropertyName("outcome")] string OutcomeName,
        [property: JsonPropertyName("computerId")] string ComputerId,
        [property: JsonPropertyName("fromVersion")] string FromVersion,
        [property: JsonPropertyName("toVersion")] string ToVersion,
        [property: JsonPropertyName("detail")] string? Detail);

    internal static class Kinds
    {
        internal const string App = "app";
        internal const string Updater = "updater";
    }
}
