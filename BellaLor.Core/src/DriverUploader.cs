using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BellaLor.Core.Extraction;
using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>
/// Sends the drivers on this machine to the collection server.
///
/// One scan, one pass over the candidates, then done. Each distinct driver costs at most two
/// questions and one upload:
///
/// <list type="bullet">
///   <item>
///     <see cref="UploadCandidates"/> narrows the scanned devices down to what is worth
///     offering, and devices sharing a driver are grouped so that each driver is asked about once.
///   </item>
///   <item>
///     <see cref="UploadSnapshot"/> remembers the drivers already settled, so a later pass only
///     asks about what is new.
///   </item>
/// </list>
///
/// A dry run is asked first, before any file is archived; only an accepted driver is archived,
/// asked about again with its real identity and size, and then sent.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class DriverUploader
{
    private readonly UploadClient _client;
    private readonly DriverArchiver _archiver;

    public DriverUploader(UploadClient client, DriverArchiver? archiver = null)
    {
        _client = client;
        _archiver = archiver ?? new DriverArchiver();
    }

    /// <summary>
    /// The per-run ceiling, summed over the bytes the server reports as stored.
    ///
    /// Once it is reached nothing further is asked or built; the drivers left over are not
    /// remembered, so the next pass picks them up again.
    /// </summary>
    public long MaxBytesPerPass { get; init; } = 536870912L;

    /// <summary>
    /// One pass, top to bottom, ending in one diagnostics line. Never throws.
    /// </summary>
    public async Task<UploadPassResult> RunAsync(CancellationToken ct = default)
    {
        Stopwatch clock = Stopwatch.StartNew();

        if (!DriverArchiver.IsSupported)
        {
            // Say why, so an empty log does not read as "it never ran".
            string reason = $"skipped - Windows {OsVersion.Major}.{OsVersion.Minor} is older than Vista";
            AppLog.Info(LogArea.Upload, reason);
            return UploadPassResult.Nothing(reason);
        }

        // Cancellation is caught first, so it is logged as a plain info line and not as a pass
        // failure.
        try { return await PassAsync(clock, ct); }
        catch (OperationCanceledException)
        {
            AppLog.Info(LogArea.Upload, $"pass cancelled after {clock.Elapsed.TotalSeconds:0.0}s");
            return UploadPassResult.Nothing("cancelled");
        }
        catch (Exception e)
        {
            // Most of these are network failures, but a schema drift or a logic fault lands here
            // too, so it is logged as an error rather than swallowed.
            AppLog.Error(LogArea.Upload, "the upload pass failed", e, important: true);

            // A missing type or member points at which assembly is on disk; report it if so.
            InstallationInventory.ReportIfAssemblyMissing(LogArea.Upload, e);
            return UploadPassResult.Nothing("failed: " + e.Message);
        }
    }

    private async Task<UploadPassResult> PassAsync(Stopwatch clock, CancellationToken ct)
    {
        AppLog.Info(LogArea.Upload, "pass starting");

        // The scan, the candidate filter and the snapshot are read once per pass; devices that
        // appear during the pass wait for the next one.
        IReadOnlyList<ScannedDevice> devices = new DeviceScanner().Scan(true);
        IReadOnlyList<ScannedDevice> candidates = UploadCandidates.From(devices);
        HashSet<string> seen = UploadSnapshot.Load();

        // Group the candidates by what will be asked: one archive, one conversation, however many
        // devices would take it. A device whose driver yields no 32-character archive name is
        // left out - nothing can be cached against it.
        var byKey = new Dictionary<string, ScannedDevice>(StringComparer.OrdinalIgnoreCase);
        foreach (ScannedDevice device in candidates)
        {
            string key = DriverExtractor.PredictArchiveName(device);
            // PredictArchiveName is the grouping and caching key; only an exact 32-character value
            // is used, so an empty or shorter result silently leaves the device out of this pass
            // and of the snapshot.
            if (key.Length != 32) continue;
            // TryAdd keeps the first device that maps to a key; later devices sharing the driver
            // are dropped, so the dry run and the upload describe only that first device.
            byKey.TryAdd(key, device);
        }

        // Keys already in the snapshot are dropped here, so a driver settled on an earlier pass
        // costs no question at all on this one.
        var fresh = byKey.Where(pair => !seen.Contains(pair.Key)).ToList();
        AppLog.Info(LogArea.Upload,
            $"{devices.Count} device(s), {candidates.Count} candidate(s), {byKey.Count} distinct " +
            $"driver(s), {fresh.Count} not seen before" + (seen.Count == 0
                ? " (first pass - the whole machine is new)" : ""));

        if (fresh.Count == 0)
        {
            // Nothing new. The snapshot is still rewritten, pruned to the drivers that are
            // still on this machine.
            UploadSnapshot.Save(seen.Intersect(byKey.Keys, StringComparer.OrdinalIgnoreCase));

            string idle = $"nothing new; pass took {clock.Elapsed.TotalSeconds:0.0}s";
            AppLog.Info(LogArea.Upload, idle);
            return UploadPassResult.Nothing(idle);
        }

        Facts facts = MachineFacts();

        // The drivers the server gave a verdict on - accepted and stored, or refused. These are
        // remembered and not asked about again.
        var resolved = new List<string>();
        int prechecked = 0, archived = 0, uploaded = 0, deferred = 0;
        long bytes = 0;
        // Drivers are taken in the order the dictionary yields them, so which ones fall past the
        // byte ceiling depends on that order rather than on size.
        foreach ((string key, ScannedDevice device) in fresh)
        {
            ct.ThrowIfCancellationRequested();
            string name = Describe(device);

            // Over the per-run ceiling: nothing is asked and nothing is built. Left out of
            // `resolved`, so the next pass picks it up again.
            if (bytes >= MaxBytesPerPass) { deferred++; continue; }

            // The dry run carries an estimate of the size and no identity; the real values
            // follow once the archive exists.
            long estimate = EstimateBytes(device);
            // The identity is sent empty on the dry run; it only exists once the archive has been
            // built.
            UploadVerdict verdict = await _client.AskAsync(Ask(device, facts, "", estimate, dryRun: true), ct);
            prechecked++;

            if (!verdict.Accepted)
            {
                // A refusal is remembered; an undecided answer is left for the next pass.
                AppLog.Info(LogArea.Upload, $"not wanted: {name} - {verdict.Verdict}: {verdict.Reason}");
                // Undecided answers count as deferred and stay out of resolved, so they are asked
                // about again on a later pass.
                if (!verdict.Undecided) resolved.Add(key);
                else deferred++;
                continue;
            }

            ArchiveOutcome outcome = _archiver.Archive(device, null, ct);
            // An archive that already existed is not this pass's own work, so it is neither
            // counted as archived nor deleted at the end.
            bool existedBefore = outcome.Result == ArchiveResult.AlreadyArchived;

            // A driver is only sent when archiving succeeded and produced a 32-character identity;
            // anything else is counted as deferred and kept out of resolved, so the next pass
            // archives it again.
            if (!outcome.Succeeded || outcome.PackageIdentity is not { Length: 32 } identity)
            {
                AppLog.Warn(LogArea.Upload, $"could not archive {name}: {outcome.Result} - {outcome.Message}");
                deferred++;
                continue;                       // Not cached: the next pass gets another chance.
            }

            if (!existedBefore) archived++;
            try
            {
                UploadVerdict asked = await _client.AskAsync(
                    Ask(device, facts, identity, outcome.Bytes, dryRun: false, outcome.ArchiveName), ct);

                if (asked.Accepted && asked.IntakeId is { } intakeId)
                {
                    // Hashed while the archive still exists; the server checks the stored bytes
                    // against it.
                    string md5 = FileMd5(outcome.ZipPath);
                    UploadReceipt receipt = await _client.SendAsync(intakeId, outcome.ZipPath, md5, ct);
                    if (receipt.Stored)
                    {
                        uploaded++;
                        // The ceiling uses the byte count the server reports as stored, not the local
                        // archive size or the estimate.
                        bytes += receipt.Bytes;
                        resolved.Add(key);
                        AppLog.Info(LogArea.Upload, $"uploaded {name} as #{intakeId}, {DriverArchiver.Size(receipt.Bytes)}");
                    }
                    else
                    {
                        deferred++;
                        // Not resolved: nothing was stored, so the next pass tries again.
                        AppLog.Warn(LogArea.Upload, $"upload of {name} (#{intakeId}) did not complete: {receipt.Reason}");
                    }
                }
                else
                {
                    // Refused after the archiving, for a reason the dry run could not foresee - or
                    // undecided. Only a verdict resolves.
                    AppLog.Info(LogArea.Upload, $"refused after archiving: {name} - {asked.Verdict}: {asked.Reason}");
                    // The second refusal is remembered like the first, but an undecided answer is
                    // neither resolved nor counted as deferred.
                    if (!asked.Undecided) resolved.Add(key);
                }
            }
            finally
            {
                // Tidy runs after every outcome that got as far as archiving, stored or not, and
                // after a failure or cancellation on the way; a failed archive skips it through the
                // continue above.
                Tidy(outcome.ZipPath, existedBefore, outcome.ArchiveName);
            }
        }

        // What is stored is just the keys, pruned to the drivers still on this machine: the
        // store is replaced as a whole, not merged.
        UploadSnapshot.Save(byKey.Keys.Where(k =>
            resolved.Contains(k, StringComparer.OrdinalIgnoreCase) ||
            seen.Contains(k)));

        string summary =
            $"pass finished in {clock.Elapsed.TotalSeconds:0.0}s - asked about {prechecked}, " +
            $"archived {archived}, uploaded {uploaded} ({DriverArchiver.Size(bytes)}), {deferred} left for next time";
        AppLog.Info(LogArea.Upload, summary);

        return new UploadPassResult(candidates.Count, fresh.Count, prechecked, archived,
            uploaded, bytes, deferred, summary);
    }

    /// <summary>
    /// Removes the archive this pass built once it is no longer needed on disk. An archive that
    /// existed before the pass, or one without a name, is left alone.
    /// </summary>
    private void Tidy(string zipPath, bool existedBefore, string archiveName)
    {
        // An empty archive name gives the archiver nothing to delete, so the call is skipped.
        if (existedBefore || archiveName.Length == 0) return;
        try { _archiver.Delete(archiveName); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn(LogArea.Upload, $"could not remove the archive at {zipPath} after uploading: {e.Message}");
        }
    }

    // --------------------------------------------------------------------------------------
    //  Inputs
    // --------------------------------------------------------------------------------------

    private static Facts MachineFacts() => new(
        Arch:          OsVersion.Architecture,
        OsMajor:       OsVersion.Major,
        OsMinor:       OsVersion.Minor,
        ComputerId:    MachineIdentity.StableComputerId,
        ClientVersion: BuildInfo.ShortVersion,
        Signed:        IsSelfSigned());

    private UploadAsk Ask(ScannedDevice device, Facts facts, string identity, long size, bool dryRun,
                          string archiveName = "")
        => new()
        {
            IdentityKey   = identity,
            SizeBytes     = size,

            InfName       = Path.GetFileName(device.InfPath),
            Provider      = device.Provider,
            ClassName     = device.ClassDev,
            DriverVersion = device.DriverVersion,
            DriverDate    = ParseDate(device.DriverDate),
            IsSigned      = dryRun ? "Y" : SignedFlag(archiveName),

            WinArch       = facts.Arch,
            OsMajor       = facts.OsMajor,
            OsMinor       = facts.OsMinor,
            Vid           = device.Vid,
            Pid           = device.Pid,
            Hwid          = device.HardwareIds.Count > 0 ? device.HardwareIds[0] : device.HardwareIdZero,
            ComputerId    = facts.ComputerId,
            ClientVersion = facts.ClientVersion,
            ClientSigned  = facts.Signed,
            DryRun        = dryRun,
        };

    /// <summary>
    /// The size of the driver's source folder, used as the dry run's estimate of the archive.
    /// Never less than one byte.
    /// </summary>
    private static long EstimateBytes(ScannedDevice device)
    {
        string? folder = DriverExtractor.SourceFolder(device);
        // A missing source folder or a zero size both give an estimate of 1, so the dry run never
        // offers a size of zero.
        return folder is null ? 1 : Math.Max(DriverExtractor.StagedSize(folder), 1);
    }

    private static DateOnly? ParseDate(string iso)
        => DateOnly.TryParse(iso, CultureInfo.InvariantCulture, out DateOnly date) ? date : null;

    private static string Describe(ScannedDevice device)
        => (device.Description.Length > 0 ? device.Description : device.InstanceId) +
           (device.DriverVersion.Length > 0 ? " " + device.DriverVersion : "");

    /// <summary>
    /// The MD5 of the archive as it lies on disk, streamed rather than holding the whole file.
    /// It is what the server checks the stored bytes against.
    /// </summary>
    private static string FileMd5(string path)
    {
        using var stream = File.OpenRead(path);
        using MD5 md5 = MD5.Create();
        // Lower-case hex, 32 characters for MD5's 16 bytes, e.g.
        // "d41d8cd98f00b204e9800998ecf8427e" for an empty file.
        return Convert.ToHexString(md5.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Whether this client's own executable carries an Authenticode signature.
    /// </summary>
    private static bool IsSelfSigned()
    {
        try
        {
            string? path = Environment.ProcessPath;
            // CreateFromSignedFile throws on an unsigned file; that case and an unreadable or
            // missing path all count as false through the catch below.
            return path is { Length: > 0 } && X509Certificate.CreateFromSignedFile(path) is not null;
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Facts read once per pass, handed to every conversation.</summary>
    private sealed record Facts(
        string Arch,
        int OsMajor,
        int OsMinor,
        string ComputerId,
        string ClientVersion,
        bool Signed);
}
