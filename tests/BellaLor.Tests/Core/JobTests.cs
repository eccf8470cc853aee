/*
 * Tests the Core jobs that run off Windows, one job per test, by feeding each one small inputs and
 * asserting on what it returns or writes to disk. Tests for jobs with their own file paths use a
 * TempDir, which is disposed at the end. Tests for jobs that keep per-user data at fixed locations
 * run inside a LocalData scope, and the shared collection keeps them from running in parallel. Row
 * builds the history entries that both the history test and the free-tier test use.
 * RenderThreadLoss keeps static state, so its test resets that state before and after.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BellaLor.Core;
using BellaLor.Core.Extraction;
using BellaLor.Protocol;
using BellaLor.Tests.Support;

namespace BellaLor.Tests.Core;

/// <summary>One test per job of the Core part that runs off Windows.</summary>
[Collection(LocalDataCollection.Name)]
public class JobTests
{
    /// <summary>
    /// Derives the device name from the hash and sets first-seen three days back; when no time is
    /// given, OutcomeAtUtc stays at DateTime's default.
    /// </summary>
    internal static UpdateHistoryEntry Row(string hmd5, string installed, string available, UpdateOutcome outcome = default, DateTime? at = null) =>
        new() { Hmd5 = hmd5, DeviceName = hmd5 + " device", InstalledVersion = installed, AvailableVersion = available,
                FirstSeenUtc = DateTime.UtcNow.AddDays(-3), Outcome = outcome, OutcomeAtUtc = at ?? default };

    [Fact]
    public void UpdateHistory_keeps_offers_and_outcomes_in_history_json_and_says_which_can_go_back()
    {
        using var dir = new TempDir();
        var path = dir.File("history.json");
        var history = UpdateHistory.LoadFrom(path);
        // The upper-case "AA" row duplicates "aa", and only three entries come back, so entries
        // are matched without regard to case; the "BB" lookup below relies on the same rule.
        history.RecordFound([Row("aa", "1.0", "2.0"), Row("bb", "3.0", "3.1"), Row("cc", "", "1.0"), Row("AA", "1.0", "2.0")]);
        history.RecordOutcome("aa", "2.0", UpdateOutcome.Installed);
        history.RecordOutcome("bb", "3.1", UpdateOutcome.Failed, "error 5");

        // Reloading from the path, with no explicit save, shows that RecordFound and RecordOutcome
        // write the file themselves.
        var read = UpdateHistory.LoadFrom(path);

        Assert.Equal(3, read.Entries.Count);
        Assert.Equal(UpdateOutcome.Found, read.Entries.Single(e => e.Hmd5 == "cc").Outcome);
        Assert.Equal("error 5", read.Entries.Single(e => e.Hmd5 == "bb").Detail);
        Assert.True(read.HasFailed("BB", "3.1"));
        Assert.False(read.HasFailed("aa", "2.0"));
        // Only the installed update can be gone back on; the failed one and the one still only
        // found are excluded.
        Assert.Equal(["aa"], read.GoBackCandidates().Select(e => e.Hmd5));
        // Outcomes are stored in the JSON by name, not by number.
        Assert.Contains("\"Installed\"", File.ReadAllText(path));
    }

    [Fact]
    public void FreeTierLimit_judges_the_day_and_month_allowance_from_the_history()
    {
        var now = DateTime.UtcNow;
        // Each entry gets its own device hash and an install time the given number of hours before
        // now.
        UpdateHistory Installs(params double[] hoursAgo) => UpdateHistory.ForSample(
            hoursAgo.Select((h, i) => Row("d" + i, "1", "2", UpdateOutcome.Installed, now.AddHours(-h))));
        // Allows two installs a day and ten a month.
        var limit = new FreeTierLimit(2, 10);

        // Installs at 1 and 30 hours ago: the test expects one of them to count for today and both
        // for the month, so the check passes with an empty message.
        var allowed = limit.Check(Installs(1, 30), false, now);
        // Two installs in the last two hours use up the day allowance of two.
        var day = limit.Check(Installs(1, 2), false, now);
        // Range(2, 10) gives installs 2 to 11 days back: none today, ten this month, which reaches
        // the monthly cap of ten.
        var month = limit.Check(Installs(Enumerable.Range(2, 10).Select(d => d * 24.0).ToArray()), false, now);
        // A day allowance of zero refuses even an empty history.
        var none = new FreeTierLimit(0, 10).Check(Installs(), false, now);

        Assert.Equal((FreeTierVerdict.Allowed, 1, 2, ""), (allowed.Verdict, allowed.UsedToday, allowed.UsedThisMonth, allowed.Message));
        Assert.Equal((FreeTierVerdict.DayUsedUp, 2), (day.Verdict, day.UsedToday));
        Assert.Equal((FreeTierVerdict.MonthUsedUp, 10), (month.Verdict, month.UsedThisMonth));
        Assert.Equal(FreeTierVerdict.NoneAllowed, none.Verdict);
        // Every refusal explains itself, while the allowed case at 90 has an empty message.
        Assert.All([day, month, none], d => Assert.NotEmpty(d.Message));
    }

    [Fact]
    public void PendingInstallStore_and_ScanSnapshot_save_load_and_read_a_damaged_file_as_empty()
    {
        using var local = new LocalData();
        PendingInstallStore.Load().Add(new PendingInstall { PackageId = 7, Hmd5 = "h1", Hwid = @"PCI\VEN_1", InstalledAtUtc = DateTime.UtcNow, ExpectedVersion = "2.0" });
        ScanSnapshot.Save(new ScanSnapshot { ComputerId = "PC1", TakenUtc = DateTime.UtcNow, Devices = [new ScannedDevice { InstanceId = @"PCI\X\1", HardwareIds = [@"PCI\X"] }] });

        Assert.Equal((7L, "2.0"), PendingInstallStore.Load().Entries.Select(e => (e.PackageId, e.ExpectedVersion)).Single());
        // The snapshot was saved for "PC1" and is found with "pc1", and it is well inside the
        // one-hour age limit.
        Assert.Equal(@"PCI\X", ScanSnapshot.Load("pc1", TimeSpan.FromHours(1))!.Devices.Single().HardwareIds.Single());

        // Truncated or invalid JSON must load as an empty store or a missing snapshot instead of
        // throwing.
        File.WriteAllText(PendingInstallStore.FilePath, "[{\"PackageId\":");
        File.WriteAllText(ScanSnapshot.FilePath, "{ damaged");
        Assert.Empty(PendingInstallStore.Load().Entries);
        // TimeSpan.MaxValue rules out age, so the null here comes from the damaged file alone.
        Assert.Null(ScanSnapshot.Load("PC1", TimeSpan.MaxValue));
    }

    [Fact]
    public void SupportRequestStore_tracks_threads_and_counts_what_the_server_added()
    {
        using var dir = new TempDir();
        var store = new SupportRequestStore(dir.File("requests.json"));
        store.Add("t1", "Printer", SupportCategory.Problem, DateTime.UtcNow.AddHours(-1));
        Assert.Equal(SupportState.AwaitingUs, store.All().Single().State);

        // The server's view carries three messages; the test expects two of them to count as added
        // and as unread.
        var added = store.Update(new SupportThreadView { Id = "t1", State = SupportState.AwaitingThem, UpdatedUtc = DateTime.UtcNow, Messages = ["q", "a1", "a2"] });

        // A fresh store on the same file proves that Update saved its changes.
        var thread = new SupportRequestStore(dir.File("requests.json")).All().Single();
        Assert.Equal(2, added);
        Assert.Equal(("Printer", SupportState.AwaitingThem, 2), (thread.Subject, thread.State, thread.Unread));
        store.MarkRead("t1");
        Assert.Equal(0, store.UnreadTotal());

        // Holding the file with FileShare.None makes the write for "t2" fail; Add must not throw,
        // and afterwards the store lists only "t1".
        using (new FileStream(dir.File("requests.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            store.Add("t2", "Camera", SupportCategory.Question, DateTime.UtcNow);
        Assert.Equal("t1", store.All().Single().Id);
    }

    [Fact]
    public void DownloadPruner_removes_old_packages_and_partials_from_both_folders()
    {
        using var local = new LocalData();
        // Writes a zero-filled file of the given size and backdates its last-write time by the
        // given number of days.
        string Put(string folder, string name, double daysOld, int bytes = 10)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }
        // A package at 29 days, an etag sidecar at 6 days, and a text file, which is not a package
        // type, must all stay whatever their age.
        var kept = new[]
        {
            Put(DownloadPaths.Current, "new.dmx", 29), Put(DownloadPaths.Current, "b.part.etag", 6),
            Put(DownloadPaths.Current, "notes.txt", 400),
        };
        // A package at 31 days, a partial download at 8 days, and an upper-case package in the
        // legacy folder must go.
        var gone = new[]
        {
            Put(DownloadPaths.Current, "old.zip", 31, 100), Put(DownloadPaths.Current, "x.zip.part", 8, 5),
            Put(DownloadPaths.Legacy, "older.DMX", 90, 1),
        };

        var result = DownloadPruner.Run();

        // Three files removed, with 100 + 5 + 1 = 106 bytes freed.
        Assert.Equal(new PruneResult(3, 106), result);
        Assert.All(kept, p => Assert.True(File.Exists(p)));
        Assert.All(gone, p => Assert.False(File.Exists(p)));
    }

    [Fact]
    public void MoreAppsCache_keeps_offers_and_screenshots_for_the_next_start()
    {
        using var local = new LocalData();
        var shot = new MemberOfferShot(42, 3);
        var offer = new MemberOffer(5, "Backup Pro", "1 year", "https://example.test/backup", 19.99m, 29.99m, "EUR", Screenshots: [shot]);

        // Offers are saved under an account key, and screenshot bytes are saved separately under
        // their shot.
        MoreAppsCache.SaveOffers([offer], "account-1");
        MoreAppsCache.SaveShot(shot, [1, 2, 3]);

        var saved = MoreAppsCache.LoadOffers();
        Assert.Equal("account-1", saved!.AccountKey);
        Assert.Equal(("Backup Pro", 19.99m, 42), (saved.Offers.Single().Name, saved.Offers.Single().Price, saved.Offers.Single().Screenshots![0].Id));
        Assert.Equal([1, 2, 3], MoreAppsCache.Shot(shot));
    }

    [Fact]
    public void InstallationInventory_lists_the_missing_files_and_describes_the_placement()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("BellaLor.exe"), "");
        File.WriteAllText(dir.File("BellaLor.Core.dll"), "");

        // Only two of the expected files exist in the folder, so the other two are reported in
        // this order.
        Assert.Equal(["BellaLor.Helper.exe", "BellaLor.Parser.dll"], InstallationInventory.MissingFrom(dir.Path));
        var (placement, files) = InstallationInventory.Placement();
        // The test host's base directory is not an installation, so the placement is "elsewhere"
        // and the count is simply that directory's files.
        Assert.Equal("elsewhere", placement);
        Assert.Equal(Directory.GetFiles(AppContext.BaseDirectory).Length, files);
        // The description names the folder and the file asked for, has a missing line that
        // includes the main executable, and lists the files present, indented.
        var text = InstallationInventory.Describe("BellaLor.Helper.exe");
        Assert.Contains("installation: " + AppContext.BaseDirectory, text);
        Assert.Contains("looking for : BellaLor.Helper.exe", text);
        Assert.Matches(@"missing     : .*BellaLor\.exe", text);
        Assert.Contains("  BellaLor.Core.dll", text);
    }

    [Fact]
    public void RenderThreadLoss_survives_ten_per_session_and_more_just_after_a_display_install()
    {
        RenderThreadLoss.ResetForTests();
        try
        {
            // A loss is recognised through the inner COMException and its code; a COMException
            // with another code at 205 is not survived.
            var loss = new InvalidOperationException("draw", new COMException("render thread", unchecked((int)0x88980406)));
            Assert.False(RenderThreadLoss.ShouldCarryOn(new COMException("other", 5)));
            // Ten survivals are allowed per session, and the eleventh is refused.
            Assert.All(Enumerable.Range(0, 10), _ => Assert.True(RenderThreadLoss.ShouldCarryOn(loss)));
            Assert.False(RenderThreadLoss.ShouldCarryOn(loss));

            long now = 0;
            // Swaps in a controllable clock in milliseconds, as the multiples of 60_000 show.
            RenderThreadLoss.Clock = () => now;
            // Spaces around the class name do not stop it from matching.
            Assert.True(RenderThreadLoss.IsDisplayClass(" display "));
            RenderThreadLoss.NoteDisplayInstall();
            // Nine minutes after a display install the grace period still allows a survival past
            // the session cap; at eleven minutes it has ended.
            now = 9 * 60_000;
            Assert.True(RenderThreadLoss.ShouldCarryOn(loss));
            now = 11 * 60_000;
            Assert.False(RenderThreadLoss.ShouldCarryOn(loss));
            Assert.Equal((12, 1), (RenderThreadLoss.SurvivedThisSession, RenderThreadLoss.SurvivedInGrace));
        }
        finally
        {
            RenderThreadLoss.ResetForTests();
        }
    }

    [Fact]
    public void EntitlementBadge_and_AccountFacts_describe_the_licence()
    {
        // Uses a fixed UTC expiry so the expected text does not depend on the day the test runs.
        var until = new DateTime(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        var free = EntitlementBadge.Describe(false, null, 1, 10);
        var pro = EntitlementBadge.Describe(true, until, 2, 10);

        Assert.Equal(("Free", false, "The free version installs one driver update a day, up to 10 a month."), (free.Badge, free.IsPro, free.Explanation));
        Assert.Equal(("Pro", true), (pro.Badge, pro.IsPro));
        Assert.Equal($"Your Pro licence runs until {until.ToLocalTime().InSentence()}.", pro.Explanation);
        Assert.Equal("Your Pro licence never expires.", EntitlementBadge.Describe(true, null, 2, 10).Explanation);
        // A MaxPcs of -1 reads as unlimited, ProForever outweighs ProUntil, and a missing origin
        // gets the fallback phrase.
        Assert.Equal("PRO until 2027-03-01, 3 PC(s), a BellaLor 17 account, checked against BellaLor 17 just now",
            AccountFacts.Describe(new AccountEntitlement { ProUntil = until, MaxPcs = 3, Origin = "bellalor17", Verified = "dmx4" }));
        Assert.Equal("PRO, no expiry, unlimited PCs, the server did not say where this account came from",
            AccountFacts.Describe(new AccountEntitlement { ProForever = true, ProUntil = until, MaxPcs = -1 }));
    }

    [Fact]
    public void ArchiveIdentity_names_the_extraction_folder_the_sidecar_and_the_package()
    {
        // Lower-case hex MD5 of the ASCII bytes, the form the identities are expected in.
        static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(text))).ToLowerInvariant();

        // The extraction name is the hash of the seven values joined in argument order with no
        // separator.
        Assert.Equal(Md5("VEN_10DE&DEV_218431.0.15.1PCIDisplay2024-01-02GeForce GTX 1660NVIDIA"),
            ArchiveIdentity.ExtractionName("VEN_10DE&DEV_2184", "31.0.15.1", "PCI", "Display", "2024-01-02", "GeForce GTX 1660", "NVIDIA"));
        // The sidecar name is the hash of "Y" plus the language code, followed by that same text.
        Assert.Equal(Md5("Y0409") + "Y0409", ArchiveIdentity.LanguageSidecar(true, "0409"));
        // Only the text after the last semicolon is kept.
        Assert.Equal("Intel_R)_Corporation", ArchiveIdentity.IndirectStringLiteral("@oem4.inf,%people%;Intel_R)_Corporation"));
        // Only the driver file counts: the descriptor, the .PNF and the file in a subfolder are
        // skipped, and the name is upper-cased with its value in hex and a CRLF.
        Assert.Equal(Md5("NVDISP.SYS=1F\r\n"), ArchiveIdentity.PackageIdentity(
            [new("pkg/_innodesc.xml", 1), new("pkg/nvdisp.sys", 0x1F), new("pkg/nvdisp.PNF", 2), new("pkg/setup/log.txt", 3)]));
        // When no file counts, there is no identity.
        Assert.Null(ArchiveIdentity.PackageIdentity([new("a.PNF", 1)]));
    }

    [Fact]
    public void SupportBundle_lists_the_device_problems_of_the_last_scan()
    {
        var snapshot = new ScanSnapshot
        {
            TakenUtc = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc),
            Devices = [new ScannedDevice { Description = "Mouse" }, new ScannedDevice { Problem = 28, FriendlyName = "Camera", InstanceId = @"USB\CAM\1" }],
        };

        // Only the device with a problem code is listed, and the header gives the count and the
        // scan time in UTC.
        Assert.Equal("== device problems (1) — from the scan of 2026-12-01 08:30 UTC ==\ncode 28  Camera  [USB\\CAM\\1]\n",
            SupportBundle.DeviceProblemsSection(snapshot).ReplaceLineEndings("\n"));
        // A missing snapshot still produces the header, followed by a placeholder line.
        Assert.Equal("== device problems ==\n(no scan on file)\n", SupportBundle.DeviceProblemsSection(null!).ReplaceLineEndings("\n"));
        // 2048 characters are shown as "2 KB", and smaller sizes are given in bytes.
        Assert.Equal(("2 KB", "12 bytes"), (new BundleItem("a", "b", new string('x', 2048)).Size, new BundleItem("a", "b", "twelve chars").Size));
    }
}
