using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using BellaLor.Elevation;

namespace BellaLor.Core;

/// <summary>
/// The app's client for the elevated helper (<c>BellaLor.Helper.exe</c>): it starts the helper with [runas], once, when it is needed,
/// and keeps exchanging frames with it until the broker is disposed.
///
/// <para>
/// Every exchange is serialized: the pipe carries one request-reply at a time, and two callers sharing it would read each other's answers.
/// </para>
///
/// <para>
/// Declining the prompt is not an error. It is the user saying they would rather not; the calls they make fail like any other, with a
/// sentence that says what happened.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ElevatedBroker : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so both sides of the pipe
    /// must agree on that casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>long enough for a cold antivirus scan of a new assembly; short enough that the app does not sit waiting</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One slot: at most one exchange, including a helper start, is in flight at a time; every path
    /// that takes it releases it in finally.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);
    private readonly string _pipeName;
    private System.Diagnostics.Process? _helper;

    // the two failures of talking to a helper that is not there any more, neither of which the framework hands over already labelled
    private const int ErrorBrokenPipe = 109;

    /// <summary>
    /// The wait-timeout code reported when a TimeoutException ends an exchange, beside the
    /// broken-pipe code for an IOException.
    /// </summary>
    private const int WaitTimeout = 0x102;

    /// <summary>the helper's pipe is named after the current user's SID - see <see cref="BrokerChannel.PipeName(string)"/></summary>
    public ElevatedBroker()
    {
        using var me = WindowsIdentity.GetCurrent();
        // The pipe name comes from the SID, so a second user on the same machine reaches a
        // different helper.
        _pipeName = BrokerChannel.PipeName(me.User!.Value);
    }

    /// <summary>
    /// <c>true</c> once the helper has answered a ping: the elevation prompt was accepted.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Whether the user refused the elevation prompt the last time the helper was started.
    /// </summary>
    public bool ElevationDeclined { get; private set; }

    /// <summary>
    /// The path of the helper executable, next to the app's own.
    /// </summary>
    public static string HelperPath => Path.Combine(AppContext.BaseDirectory, "BellaLor.Helper.exe");

    /// <summary>
    /// Sends one request, starting the helper first if that has not happened. Every exchange is serialized.
    /// </summary>
    public async Task<BrokerResponse> SendAsync(BrokerRequest request, CancellationToken ct = default)
    {
        // Cancellation here throws before the gate is taken, so the finally below is never reached
        // without a matching wait.
        await _gate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            if (!await EnsureRunningAsync(ct).ConfigureAwait(false))
            {
                // A declined prompt gets the approval sentence; any other start failure gets the
                // recorded reason, or a generic one when none was recorded.
                return new BrokerResponse { Status = BrokerStatus.NotRun, Message = ElevationDeclined ? Strings.Elevation_ApprovalNeeded : (StartFailure ?? Strings.Elevation_CouldNotStart) };
            }

            return await ExchangeAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or TimeoutException)
        {
            // A timeout or a pipe failure marks the helper as gone, so the next call starts it
            // again instead of reusing a dead pipe.
            IsRunning = false;
            return new BrokerResponse { Status = BrokerStatus.Failed, ErrorCode = error is TimeoutException ? WaitTimeout : ErrorBrokenPipe, Message = string.Format(Strings.Elevation_LostContact, error.Message) };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Starts the helper and waits for it to answer a ping, when it is not already running.
    /// Returns <c>false</c> when the prompt was refused or Windows would not start it; tells which, through
    /// <see cref="ElevationDeclined"/> and <see cref="StartFailure"/>.
    /// </summary>
    private async Task<bool> EnsureRunningAsync(CancellationToken ct)
    {
        // Both checks are needed: IsRunning alone stays true if the helper exits between calls.
        if (IsRunning && _helper is { HasExited: false })
        {
            return true; // the pipe itself can still have gone - SendAsync reports that when the exchange fails
        }

        // Cleared here so a reason or a refusal left from an earlier attempt is not shown after a
        // later, different outcome.
        StartFailure = null;
        ElevationDeclined = false;

        // no helper in the folder means there is nothing to start at all, however much the user approves - the file is missing before anyone is asked
        if (!File.Exists(HelperPath))
        {
            InstallationInventory.ReportMissing(LogArea.Install, "the elevated helper is not in the installation folder", Path.GetFileName(HelperPath));
            return Fail($"the helper is missing from {HelperPath}", Strings.Elevation_HelperMissing);
        }

        using var identity = WindowsIdentity.GetCurrent();

        var start = new System.Diagnostics.ProcessStartInfo
        {
            FileName = HelperPath,
            UseShellExecute = true, // a Verb is only honoured through the shell
            Verb = "runas",
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
        start.ArgumentList.Add("serve");
        // The helper is handed the unelevated user's SID, because the elevated process may run
        // under another account and could not work out the pipe name itself.
        start.ArgumentList.Add(identity.User!.Value);

        // the helper localizes its own answers
        start.ArgumentList.Add("--lang=" + System.Globalization.CultureInfo.CurrentUICulture.Name);

        try
        {
            // The handle of a helper started earlier is let go once Start has replaced it; a start
            // that throws keeps it, so the check above can still read it.
            var earlier = _helper;
            _helper = System.Diagnostics.Process.Start(start);
            earlier?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception refused) when (refused.NativeErrorCode == 1223)
        {
            ElevationDeclined = true;
            AppLog.Info(LogArea.Install, "the elevation prompt was dismissed");
            return false;
        }
        catch (System.ComponentModel.Win32Exception refused)
        {
            return Fail($"the shell refused to start the helper: {refused.Message} (error {refused.NativeErrorCode})",
                refused.NativeErrorCode == 1260 /*ERROR_ACCESS_DISABLED_BY_POLICY*/
                    ? Strings.Elevation_PolicyBlocks
                    : string.Format(Strings.Elevation_WindowsRefusedWithCode, refused.NativeErrorCode));
        }

        if (_helper == null)
        {
            return Fail("Process.Start returned no process for the helper", Strings.Elevation_WindowsRefused);
        }

        // Wall-clock deadline of two minutes; with a 250 ms pause and a 2 s connect timeout, a
        // slow helper gets roughly 50 to 480 attempts.
        var deadline = DateTime.UtcNow + StartTimeout;

        while (DateTime.UtcNow < deadline)
        {
            // Checked on every pass so a helper that died is reported at once, not after the full
            // two minutes.
            if (_helper.HasExited)
            {
                // running for a fraction of a second is not running: the package was too incomplete to start, or antivirus removed it
                return Fail($"the helper started and exited immediately with code {ExitCodeOf(_helper)} - usually an incomplete installation, or antivirus removing it", Strings.Elevation_StoppedImmediately);
            }

            try
            {
                var pong = await ExchangeAsync(new BrokerRequest { Verb = BrokerVerb.Ping }, ct).ConfigureAwait(false);

                if (pong.Status == BrokerStatus.Ok)
                {
                    IsRunning = true;
                    AppLog.Info(LogArea.Install, "the elevated helper is up");
                    return true;
                }

                // The helper answered, so it is listening; a status other than Ok is final and is
                // not retried.
                return Fail($"the helper answered the ping with {pong.Status}: {pong.Message}", Strings.Elevation_NoAnswer);
            }
            catch (Exception error) when (error is IOException or TimeoutException)
            {
                // the pipe is not there yet: the helper is still starting - keep waiting
            }

            // Cancellation from the caller ends the wait here with OperationCanceledException,
            // which SendAsync does not catch.
            await Task.Delay(250, ct).ConfigureAwait(false);
        }

        return Fail($"the helper did not answer within {StartTimeout.TotalMinutes:0} minute(s), and is still running", Strings.Elevation_NoResponse);
    }

    /// <summary>
    /// Why the helper could not be started, worded for the user - the sentence <see cref="SendAsync"/> hands over when the prompt was not
    /// declined. <c>null</c> when the helper ran, or no attempt at all has been made.
    /// </summary>
    public string? StartFailure { get; private set; }

    /// <summary>Records why the helper could not be started; the reason goes to the log in its own voice, the sentence is what the user reads</summary>
    private bool Fail(string logLine, string userMessage)
    {
        AppLog.Warn(LogArea.Install, "the elevated helper could not be started: " + logLine);
        StartFailure = userMessage;
        return false;
    }

    /// <summary>
    /// The helper's exit code, or <c>unreadable</c> when it cannot be read.
    /// </summary>
    private static string ExitCodeOf(System.Diagnostics.Process process)
    {
        try
        {
            return process.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
        {
            return "unreadable";
        }
    }

    private async Task<BrokerResponse> ExchangeAsync(BrokerRequest request, CancellationToken ct)
    {
        // A fresh connection for every exchange: the helper is expected to serve one frame per
        // connection.
        await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        await pipe.ConnectAsync(timeout: 2_000, ct).ConfigureAwait(false);

        var body = JsonSerializer.SerializeToUtf8Bytes(request, Json);

        // a 32-bit length, then the JSON - read back the same way
        await pipe.WriteAsync(BitConverter.GetBytes(body.Length), ct).ConfigureAwait(false);
        await pipe.WriteAsync(body, ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);

        var headerBytes = new byte[4];
        await ReadExactlyAsync(pipe, headerBytes, ct).ConfigureAwait(false);

        var length = BitConverter.ToInt32(headerBytes);

        // The length is rejected before allocating: zero, negative or above 4 MiB (4,194,304
        // bytes) counts as a broken frame.
        if (length is <= 0 or > 4 * 1024 * 1024)
        {
            throw new IOException("the helper sent a malformed response");
        }

        var buffer = new byte[length];
        await ReadExactlyAsync(pipe, buffer, ct).ConfigureAwait(false);

        return JsonSerializer.Deserialize<BrokerResponse>(buffer, Json) ?? new BrokerResponse { Status = BrokerStatus.Failed, Message = "empty response" };
    }

    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;

        while (read < buffer.Length)
        {
            // A pipe read may return fewer bytes than asked, so the loop keeps reading until the
            // buffer is full.
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);

            // Zero bytes means end of stream, and treating it as an IOException lets the callers'
            // catch handle it.
            if (n == 0)
            {
                throw new IOException("the helper closed the pipe");
            }

            read += n;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A shutdown is only sent to a helper that answered a ping; one still starting or never
        // started is left alone.
        if (IsRunning)
        {
            try
            {
                // Three seconds at most, so closing the app cannot hang on a helper that stopped
                // reading.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await ExchangeAsync(new BrokerRequest { Verb = BrokerVerb.Shutdown }, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException)
            {
                // by the time the app is closing there is nothing left to do about a helper that has already let go of the pipe
            }
        }

        _helper?.Dispose();
        _gate.Dispose();
    }
}
