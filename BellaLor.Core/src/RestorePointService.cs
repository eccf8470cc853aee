using BellaLor.Elevation;
using BellaLor.Protocol;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace BellaLor.Core
{
    /// <summary>What an attempt to create a restore point came to, and what to tell the user.</summary>
    public sealed record RestorePointOutcome(RestorePointResult Result, string Message);

    /// <summary>
    /// Creates and inspects Windows System Restore points through the elevated helper.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class RestorePointService
    {
        const string SystemRestoreKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

        /// <summary>
        /// Whether Windows itself will refuse to create a restore point because
        /// System Restore is turned off by policy.
        /// </summary>
        public static bool IsDisabledByPolicy
        {
            get
            {
                using var key = Registry.LocalMachine.OpenSubKey(SystemRestoreKey);
                // A DisableSR value stored as anything other than a DWORD is taken as not
                // disabled.
                return key?.GetValue("DisableSR") is int value && value != 0;
            }
        }

        /// <summary>How often the scheduler is allowed to create a point on its own, in minutes. Windows default 1440.</summary>
        public static int CreationFrequencyMinutes
        {
            get
            {
                using var key = Registry.LocalMachine.OpenSubKey(SystemRestoreKey);
                // A missing or non-DWORD value falls back to 1440 minutes, which is one day.
                return key?.GetValue("SystemRestorePointCreationFrequency") as int? ?? 1440;
            }
        }

        /// <summary>
        /// What elevation last reported about System Protection. This is display state,
        /// so it tolerates being stale.
        /// </summary>
        public static SystemProtection LastKnownProtection { get; private set; }

        /// <summary>
        /// Reads System Protection through the elevated broker.
        /// </summary>
        public static async Task<SystemProtection> CheckProtectionAsync(ElevatedBroker broker, CancellationToken cancellationToken = default)
        {
            // Without the helper the answer is unknowable.
            if (!HelperExists)
                return SystemProtection.Unknown;

            var response = await broker.SendAsync(
                new BrokerRequest { Verb = BrokerVerb.CheckSystemProtection }, cancellationToken).ConfigureAwait(false);

            // If elevation is declined the response is not trusted and protection is reported as
            // unknown.
            LastKnownProtection = broker.ElevationDeclined ? SystemProtection.Unknown : response.Protection;
            return LastKnownProtection;
        }

        /// <summary>
        /// Asks the elevated helper for the existing restore points.
        ///
        /// Returns null when they could not be read - no helper, refused elevation, or a
        /// failed request. Callers are expected to say nothing rather than assert the
        /// history is empty.
        /// </summary>
        public static async Task<IReadOnlyList<SystemRestorePoint>> ListAsync(ElevatedBroker broker, CancellationToken cancellationToken = default)
        {
            if (!HelperExists)
                return null;

            var response = await broker.SendAsync(
                new BrokerRequest { Verb = BrokerVerb.ListRestorePoints }, cancellationToken).ConfigureAwait(false);

            // Returning null here, not an empty list, keeps "could not read" apart from "no
            // points".
            if (broker.ElevationDeclined || response.Status != BrokerStatus.Ok)
                return null;

            // Protection is updated only from a successful response.
            LastKnownProtection = response.Protection;
            return response.RestorePoints;
        }

        public static string HelperPath => Path.Combine(AppContext.BaseDirectory, "BellaLor.Helper.exe");
        public static bool HelperExists => File.Exists(HelperPath);

        /// <summary>
        /// Creates a point through the elevated helper.
        /// </summary>
        public static async Task<RestorePointOutcome> CreateAsync(ElevatedBroker broker, string description, CancellationToken cancellationToken = default)
        {
            // The policy check is made first, so no elevation prompt is shown when Windows would
            // refuse anyway.
            if (IsDisabledByPolicy)
                return new RestorePointOutcome(RestorePointResult.Disabled, Strings.RestorePoint_DisabledByPolicy);

            if (!HelperExists)
            {
                // Record which file is missing from the installation.
                InstallationInventory.ReportMissing(LogArea.Install,
                    "the elevated helper is not in the installation folder",
                    Path.GetFileName(HelperPath));
                return new RestorePointOutcome(RestorePointResult.Failed,
                    string.Format(Strings.RestorePoint_HelperMissing, HelperPath));
            }

            var response = await broker.SendAsync(new BrokerRequest
            {
                Verb = BrokerVerb.CreateRestorePoint,
                Description = description
            }, cancellationToken).ConfigureAwait(false);

            if (broker.ElevationDeclined)
                return new RestorePointOutcome(RestorePointResult.ElevationDeclined, Strings.RestorePoint_NeedsApproval);

            // Protection is taken from the response only past the elevation check, so a declined
            // request leaves the last known value as it was.
            LastKnownProtection = response.Protection;

            // An empty message from the helper falls back to the localised default for each
            // status.
            var message = response.Message.Length > 0 ? response.Message : null;

            return response.Status switch
            {
                BrokerStatus.Ok => new RestorePointOutcome(RestorePointResult.Created, message ?? string.Format(Strings.RestorePoint_Created, description)),
                BrokerStatus.Throttled => new RestorePointOutcome(RestorePointResult.Throttled, Strings.RestorePoint_Throttled),
                BrokerStatus.Disabled => new RestorePointOutcome(RestorePointResult.Disabled, message ?? Strings.RestorePoint_ProtectionOff),
                _ => new RestorePointOutcome(RestorePointResult.Failed, message ?? Strings.RestorePoint_Failed)
            };
        }
    }

    /// <summary>
    /// What the last scan turned up, which is what lets a later session know whether it
    /// still needs to look.
    /// </summary>
    public sealed class ScanSnapshot
    {
        public string ComputerId { get; set; } = "";
        public DateTime TakenUtc { get; set; }

        /// <summary>How many devices the scan saw.</summary>
        public int DeviceCount { get; set; }

        /// <summary>How many of those are not Microsoft inbox drivers.</summary>
        public int ThirdPartyCount { get; set; }

        /// <summary>Whether the server answered for it.</summary>
        public bool DatabaseAnswered { get; set; }

        /// <summary>Kept so a relaunch can show the user what is already known rather than a blank screen.</summary>
        public string MachineSummary { get; set; } = "";

        public List<ScannedDevice> Devices { get; set; } = new();
        public List<DriverMatch> Matches { get; set; } = new();

        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BellaLor.Net", "last-scan.json");

        /// <summary>
        /// The last answer for this machine, if there is one and it is fresh enough to
        /// still be true.
        /// </summary>
        public static ScanSnapshot Load(string computerId, TimeSpan maxAge)
        {
            try
            {
                if (!File.Exists(FilePath))
                    return null;

                // Null properties were left out of the file when it was written, so missing lists
                // come back as empty lists.
                var snapshot = System.Text.Json.JsonSerializer.Deserialize<ScanSnapshot>(File.ReadAllText(FilePath), Options);
                // A snapshot taken on another machine is ignored, even though the file is shared
                // per user profile.
                if (snapshot is null || string.Equals(snapshot.ComputerId, computerId, StringComparison.OrdinalIgnoreCase) is false)
                    return null;

                // A snapshot of an empty scan is not a record of looking at a PC.
                if (snapshot.Devices.Count == 0)
                    return null;

                // The age check runs last. A TakenUtc in the future gives a negative age, and that
                // snapshot still counts as fresh.
                return DateTime.UtcNow - snapshot.TakenUtc <= maxAge ? snapshot : null;
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                                          or UnauthorizedAccessException or NotSupportedException)
            {
                // A snapshot is an optimisation; the worst it can do is cost one scan.
                return null;
            }
        }

        public static void Save(ScanSnapshot snapshot)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The temp-and-move write means a later Load never sees a file only partly
                // written.
                var tempPath = FilePath + ".tmp";
                File.WriteAllText(tempPath, System.Text.Json.JsonSerializer.Serialize(snapshot, Options));
                File.Move(tempPath, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Losing a snapshot only costs the next launch its scan.
            }
        }

        static readonly System.Text.Json.JsonSerializerOptions Options = new()
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
    }
}
