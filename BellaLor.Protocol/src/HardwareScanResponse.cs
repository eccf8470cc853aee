using System.Collections.Frozen;

namespace BellaLor.Protocol;

/// <summary>
/// The response to a driver scan -
/// <see cref="HardwareError" /> plus zero or more <see cref="Matches" />.
/// </summary>
public sealed record HardwareScanResponse
{
    /// <summary>The matching drivers for the submitted device IDs.</summary>
    public required IReadOnlyList<DriverMatch> Matches { get; init; }
    /// <summary>The response's <c>HardwareError</c> code.</summary>
    public int HardwareError { get; init; }
    /// <summary>Whether <see cref="HardwareError" /> indicates a problem (anything but 0 or 6) rather than success.</summary>
    public bool IsError => HardwareError is not 0 and not 6;
    /// <summary>The account-state block, if present.</summary>
    public UserStatus? User { get; init; }

    /// <summary>Parses a scan response body, one <see cref="DriverMatch" /> per <c>&lt;Hardware hmd5=...&gt;</c> block found.</summary>
    /// <param name="body">The raw response body.</param>
    public static HardwareScanResponse Parse(string body)
    {
        // Reads Hardware blocks in sequence from the whole body; the error code and user block are
        // read separately from the full body, not from this reader.
        TagReader r = new TagReader(body);
        int hardwareError = 0;
        string rawError = TagReader.ReadFrom(body, "HardwareError");
        // A missing or non-numeric HardwareError leaves the code at 0, which IsError treats as
        // success.
        if (rawError.Length > 0) int.TryParse(rawError, out hardwareError);

        List<DriverMatch> matches = new List<DriverMatch>();
        while (true)
        {
            // An empty block is the only loop exit, so a body with no Hardware elements gives an
            // empty Matches list.
            string block = r.Read("Hardware", true);
            if (block.Length == 0) break;
            string hmd5 = TagReader.ReadFrom(block, "hmd5");
            // Hardware elements without an hmd5 carry no candidate and are dropped, so Matches can
            // be shorter than the number of Hardware blocks.
            if (hmd5.Length == 0) continue; // not a driver-match block
            matches.Add(ParseMatch(block, hmd5));
        }
        return new HardwareScanResponse
        {
            Matches = matches,
            HardwareError = hardwareError,
            User = UserStatus.TryParse(body)
        };
    }

    private static DriverMatch ParseMatch(string block, string hmd5)
    {
        string Text(string tag) => TagReader.ReadFrom(block, tag);
        // Missing or non-numeric counters become the fallback rather than failing the parse; for
        // example, an IDUPL of "abc" gives UploadId -1.
        int Int(string tag, int fallback = 0)
        {
            string raw = TagReader.ReadFrom(block, tag);
            return int.TryParse(raw, out int n) ? n : fallback;
        }

        // Text fields stay empty when their tag is absent, and SIGN and BF compare
        // case-insensitively, so "y" and "r" also count.
        return new DriverMatch
        {
            Hmd5 = hmd5,
            DeviceDescription = Text("Display"),
            Manufacturer = Text("MFG"),
            DeviceClass = Text("ClassDev"),
            Vendor = Text("VID"),
            Product = Text("PID"),
            Version = Text("Version"),
            DriverDateRaw = Text("DriverDate"),
            FileMd5 = Text("MD5FIS"),
            FileCrc = Text("CRCFIS"),
            IsSigned = Text("SIGN").Equals("Y", StringComparison.OrdinalIgnoreCase),
            Languages = Text("LB"),
            WindowsDriver = Text("WinDrv"),
            UploadId = Int("IDUPL", -1),
            MatchedIdRank = Int("LF", -1),
            ServerMid = Text("mid"),
            ServerCon = Text("con"),
            UpdateAvailable = Text("BF").Equals("R", StringComparison.OrdinalIgnoreCase),
            Reliability = new ReliabilityStats
            {
                InstallOk = Int("I_O"),
                InstallBad = Int("I_B"),
                ReportedOk = Int("R_O"),
                ReportedBad = Int("R_B"),
                ReportedHardware = Int("R_H"),
                DmxOk = Int("D_O"),
                DmxBad = Int("D_B"),
                DmxError = Int("D_E")
            }
        };
    }
}
