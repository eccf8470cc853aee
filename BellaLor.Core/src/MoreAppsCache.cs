using System.Globalization;
using System.Text.Json;
using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>
/// The last "More Apps" fetch kept where the next start can show it: LocalAppData, one offers file and one
/// image file per screenshot.
/// </summary>
public static class MoreAppsCache
{
    /// <summary>What was last fetched and for which account.</summary>
    public sealed record Saved(DateTime FetchedUtc, string AccountKey, MemberOffer[] Offers);

    /// <summary>The cache folder.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLor.Net", "More apps");

    private static string OffersFile => Path.Combine(Folder, "offers.json");

    private static string ShotsFolder => Path.Combine(Folder, "screenshots");

    /// <summary>The last saved fetch, or null when there is none or the file no longer parses.</summary>
    public static Saved? LoadOffers()
    {
        try
        {
            // A file written by an older shape of Saved that fails to parse yields null, and the
            // caller fetches again.
            return File.Exists(OffersFile)
                ? JsonSerializer.Deserialize<Saved>(File.ReadAllBytes(OffersFile))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Saves a successful fetch for the next start.</summary>
    public static void SaveOffers(IReadOnlyList<MemberOffer> offers, string accountKey)
    {
        // A timestamp and account key are stored with the offers, so a reader can tell how old the
        // cache is and for which account it was made.
        Write(OffersFile, JsonSerializer.SerializeToUtf8Bytes(new Saved(DateTime.UtcNow, accountKey, offers.ToArray())));
    }

    /// <summary>Drops the cached offers; the shots are kept.</summary>
    public static void ForgetOffers()
    {
        try
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(OffersFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The cached image for the shot this id and byte count name, or null.</summary>
    public static byte[]? Shot(MemberOfferShot shot)
    {
        try
        {
            var info = new FileInfo(ShotPath(shot.Id));
            // A size mismatch is treated as a miss. This protects against a stale or truncated
            // file left under the same id.
            return info.Exists && info.Length == shot.Bytes ? File.ReadAllBytes(info.FullName) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Keeps an image so the next start does not fetch it. It is checked against the size the offer announced: a
    /// cut-off transfer is not kept.</summary>
    public static void SaveShot(MemberOfferShot shot, byte[] bytes)
    {
        if (bytes.Length == shot.Bytes)
            Write(ShotPath(shot.Id), bytes);
    }

    /// <summary>Throws away the images whose ids are not listed, so the cache cannot grow without end.</summary>
    public static void KeepOnly(IEnumerable<int> ids)
    {
        try
        {
            if (!Directory.Exists(ShotsFolder)) return;
            // The kept names are built with ShotPath, so they match exactly the names SaveShot
            // writes, e.g. id 42 gives "42.img".
            var keep = ids.Select(ShotPath).Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only *.img files are swept; a leftover .tmp from an interrupted Write stays.
            foreach (var file in Directory.EnumerateFiles(ShotsFolder, "*.img"))
                if (!keep.Contains(Path.GetFileName(file)))
                    File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static string ShotPath(int id) => Path.Combine(ShotsFolder, id.ToString(CultureInfo.InvariantCulture) + ".img");

    private static void Write(string path, byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temp file and then moving it over the target means a reader never sees
            // a half-written file; a failure leaves the previous copy in place.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
