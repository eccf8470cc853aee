/*
 * Tests the rules and error paths behind the Core jobs: update history, free-tier counting,
 * pending installs, scan snapshots, support threads, download pruning, the more-apps cache,
 * load-failure detection, post-restart classification, scan parsing, the app log and the machine
 * profile. Each test builds its own input, either in a TempDir or, for stores whose paths are
 * fixed in the user's local data, under a LocalData that moves those folders for the test. The
 * class joins the local-data collection, which runs with parallelization disabled, so no other
 * test touches the moved folders. Row comes from the statically imported JobTests.
 */
using System.Reflection;
using System.Text.Json;
using BellaLor.Core;
using BellaLor.Protocol;
using BellaLor.Tests.Support;
using static BellaLor.Tests.Core.JobTests;

namespace BellaLor.Tests.Core;

/// <summary>The rules and error paths the Core jobs rest on.</summary>
[Collection(LocalDataCollection.Name)]
public class RuleTests
{
    [Fact]
    public void A_damaged_history_reads_empty_and_is_written_over_while_an_outcome_without_a_row_is_dropped()
    {
        using var dir = new TempDir();
        var path = dir.File("history.json");
        // The JSON is cut off mid-object, so LoadFrom has to come back with an empty history
        // rather than throw.
        File.WriteAllText(path, "[{\"Hmd5\":");

        var history = UpdateHistory.LoadFrom(path);
        Assert.Empty(history.Entries);
        // Recording writes the file over the damaged content, which is why the reload at the end
        // reads a valid list.
        history.RecordFound([Row("aa", "1.0", "2.0")]);
        // No row for "zz" exists, so this outcome has nothing to attach to and is not stored.
        history.RecordOutcome("zz", "9.9", UpdateOutcome.Installed);

        Assert.Equal(("aa", UpdateOutcome.Found), UpdateHistory.LoadFrom(path).Entries.Select(e => (e.Hmd5, e.Outcome)).Single());
    }

    [Fact]
    public void Only_the_latest_install_of_a_device_to_another_version_can_go_back()
    {
        var now = DateTime.UtcNow;
        // An InstalledButFaulty row counts as an install, and this is the latest one for "a", so
        // it beats the older "a" install.
        var faulty = Row("a", "1.0", "2.0", UpdateOutcome.InstalledButFaulty, now);
        // Case by case: "b" is followed by a rollback under "B", so the hash match ignores case
        // and "b" drops out; "c" goes from 1.02 to 1.2, which counts as the same version; "d"
        // keeps its install row because the later row failed; "e" has no previous version to
        // return to.
        var rows = new[]
        {
            Row("a", "0.9", "1.5", UpdateOutcome.Installed, now.AddDays(-2)), faulty,
            Row("b", "1.0", "2.0", UpdateOutcome.Installed, now.AddDays(-2)), Row("B", "2.0", "1.0", UpdateOutcome.RolledBack, now),
            Row("c", "1.02", "1.2", UpdateOutcome.Installed, now),
            Row("d", "1.0", "2.0", UpdateOutcome.Installed, now.AddDays(-1)), Row("d", "2.0", "3.0", UpdateOutcome.Failed, now),
            Row("e", "", "2.0", UpdateOutcome.Installed, now),
        };

        var candidates = UpdateHistory.GoBackCandidates(rows);

        // Only the "a" and "d" rows are left, so the count is 2.
        Assert.Equal(2, candidates.Count);
        Assert.Contains(faulty, candidates);
        Assert.Contains(rows[5], candidates);
    }

    [Fact]
    public void Only_installs_in_the_last_31_days_count_and_nothing_counts_against_pro()
    {
        var now = DateTime.UtcNow;
        // Row "a" is 31 days old and falls outside the window, while "b" at 30 days counts; Found,
        // Failed and RolledBack rows never count.
        var history = UpdateHistory.ForSample([
            Row("a", "1", "2", UpdateOutcome.Installed, now.AddDays(-31)), Row("b", "1", "2", UpdateOutcome.Installed, now.AddDays(-30)),
            Row("c", "1", "2", UpdateOutcome.Found), Row("d", "1", "2", UpdateOutcome.Failed, now), Row("e", "1", "2", UpdateOutcome.RolledBack, now)]);

        // As the verdict shows, the first limit applies per day and the second per month: nothing
        // today, and "b" uses up the single monthly install.
        var free = new FreeTierLimit(2, 1).Check(history, false, now);
        // A limit of -1 means no cap, so three installs today are allowed. Check also takes a bare
        // list of install times.
        var unlimited = new FreeTierLimit(-1, -1).Check([now, now, now], false, now);
        // Limits of 0 would block everything, but with pro set nothing is counted, so
        // UsedThisMonth stays 0.
        var pro = new FreeTierLimit(0, 0).Check(history, true, now);

        Assert.Equal((FreeTierVerdict.MonthUsedUp, 0, 1), (free.Verdict, free.UsedToday, free.UsedThisMonth));
        Assert.Equal((FreeTierVerdict.Allowed, 3), (unlimited.Verdict, unlimited.UsedToday));
        Assert.Equal((FreeTierVerdict.Allowed, 0), (pro.Verdict, pro.UsedThisMonth));
    }

    [Fact]
    public void Pending_installs_expire_after_30_days_replace_their_own_and_fall_due_after_a_restart()
    {
        using var dir = new TempDir();
        var path = dir.File("pending.json");
        // At 30.5 days this entry is past the 30-day expiry, so the load drops it.
        File.WriteAllText(path, JsonSerializer.Serialize(new[] { new PendingInstall { PackageId = 1, Hmd5 = "old", InstalledAtUtc = DateTime.UtcNow.AddDays(-30.5) } }));
        var store = PendingInstallStore.LoadFrom(path);
        Assert.Empty(store.Entries);

        // Both package 2 entries share an id, so the second add replaces the first. Package 3 has
        // the same hash "h" as the first entry but stays, which shows that entries are replaced by
        // PackageId and not by hash.
        store.Add(new PendingInstall { PackageId = 2, Hmd5 = "h", ExpectedVersion = "1", InstalledAtUtc = DateTime.UtcNow, BootTimeAtInstallUtc = PendingInstallStore.BootTimeUtc.AddHours(-1) });
        store.Add(new PendingInstall { PackageId = 2, Hmd5 = "H", ExpectedVersion = "2", InstalledAtUtc = DateTime.UtcNow, BootTimeAtInstallUtc = PendingInstallStore.BootTimeUtc.AddHours(-1) });
        // This boot time is only one minute before the current boot, and the store treats it as
        // the same boot. The package 2 entries are an hour earlier, which counts as a restart.
        store.Add(new PendingInstall { PackageId = 3, Hmd5 = "h", InstalledAtUtc = DateTime.UtcNow, BootTimeAtInstallUtc = PendingInstallStore.BootTimeUtc.AddMinutes(-1) });

        var read = PendingInstallStore.LoadFrom(path);
        // A fresh load reads what Add wrote. ExpectedVersion comes back as "" for the entry that
        // never set it.
        Assert.Equal([(2L, "2"), (3L, "")], read.Entries.Select(e => (e.PackageId, e.ExpectedVersion)).Order());
        // Only package 2 passed a restart, so it is the only entry that is due.
        Assert.Equal(2, read.Due().Single().PackageId);
        read.Remove(read.Entries.Single(e => e.PackageId == 3));
        // Remove writes the file, so a new load no longer sees package 3.
        Assert.Equal(2, PendingInstallStore.LoadFrom(path).Entries.Single().PackageId);
    }

    [Fact]
    public void A_snapshot_of_another_pc_an_empty_scan_or_a_stale_one_is_not_used()
    {
        using var local = new LocalData();
        var device = new ScannedDevice { InstanceId = @"PCI\X\1" };

        // The snapshot is two hours old: a 3-hour limit accepts it, a 1-hour limit rejects it, and
        // a different ComputerId rejects it at any age.
        ScanSnapshot.Save(new ScanSnapshot { ComputerId = "PC1", TakenUtc = DateTime.UtcNow.AddHours(-2), Devices = [device] });
        Assert.NotNull(ScanSnapshot.Load("PC1", TimeSpan.FromHours(3)));
        Assert.Null(ScanSnapshot.Load("PC1", TimeSpan.FromHours(1)));
        Assert.Null(ScanSnapshot.Load("PC2", TimeSpan.MaxValue));
        // Saving replaces the earlier snapshot. One with no devices is never returned, even with
        // no age limit.
        ScanSnapshot.Save(new ScanSnapshot { ComputerId = "PC1", TakenUtc = DateTime.UtcNow });
        Assert.Null(ScanSnapshot.Load("PC1", TimeSpan.MaxValue));
    }

    [Fact]
    public void Support_threads_count_only_growth_for_tracked_threads_and_own_replies_as_seen()
    {
        using var dir = new TempDir();
        var path = dir.File("requests.json");
        var store = new SupportRequestStore(path);
        // Builds a server-side view of a thread with the given id, subject and message count.
        SupportThreadView View(string id, int messages, string subject = "") =>
            new() { Id = id, Subject = subject, State = SupportState.AwaitingThem, UpdatedUtc = DateTime.UtcNow, Messages = Enumerable.Repeat("m", messages).ToList() };
        store.Add("t1", "Printer", SupportCategory.Question, DateTime.UtcNow);

        // An id that the store does not track adds nothing and counts no growth.
        Assert.Equal(0, store.Update(View("elsewhere", 5)));
        // Zero messages means no growth, but the new subject is still taken.
        Assert.Equal(0, store.Update(View("t1", 0, "Printer offline")));
        // One message more than the store had seen counts as one.
        Assert.Equal(1, store.Update(View("t1", 1)));
        // The user's own reply adds a message that is counted as seen and hands the turn to the
        // support side, which gives the totals and state checked below: 2 messages, 0 unread,
        // AwaitingUs.
        store.NoteOwnReply("t1");

        var thread = Assert.Single(store.All());
        Assert.Equal(("Printer offline", SupportState.AwaitingUs, 2, 0), (thread.Subject, thread.State, thread.TotalMessages, thread.Unread));
        // All reads the file again instead of a held copy, so damaged content there gives an empty
        // list.
        File.WriteAllText(path, "not json");
        Assert.Empty(store.All());
    }

    [Theory]
    [InlineData("a.zip.part", 7)]
    [InlineData("a.PART.ETAG", 7)]
    [InlineData("a.ZIP", 30)]
    [InlineData("a.dmx", 30)]
    [InlineData("a.etag", null)]
    [InlineData("a.exe", null)]
    public void Downloads_are_kept_by_kind(string name, int? days)
    {
        // Suffix matching ignores case: partial downloads, with or without .etag, get 7 days, and
        // finished archives get 30. A bare .etag or an unknown kind gets no limit (null).
        Assert.Equal(days is null ? null : TimeSpan.FromDays(days.Value), DownloadPruner.AgeLimitFor(name));
    }

    [Fact]
    public void Pruning_deletes_at_the_limit_keeps_future_files_and_leaves_subfolders_and_missing_folders_alone()
    {
        using var dir = new TempDir();
        // A fixed clock makes the ages exact.
        var now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        // Writes a two-byte file under the TempDir, creating any subfolder first, and stamps its
        // last-write time.
        void Put(string name, DateTime written) { Directory.CreateDirectory(Path.GetDirectoryName(dir.File(name))!); File.WriteAllBytes(dir.File(name), [1, 2]); File.SetLastWriteTimeUtc(dir.File(name), written); }
        // Exactly KeepFinished old, so the limit is inclusive and this file goes.
        Put("at-limit.zip", now - DownloadPruner.KeepFinished);
        Put("future.zip", now.AddDays(1));
        Put(Path.Combine("sub", "old.zip"), now.AddDays(-100));

        // Only the top level is walked: sub/old.zip is 100 days old and is still left alone, and
        // the future-dated file stays.
        Assert.Equal(new PruneResult(1, 2), DownloadPruner.PruneFolder(dir.Path, now));
        Assert.Equal(["future.zip"], Directory.GetFiles(dir.Path).Select(Path.GetFileName));
        Assert.True(File.Exists(dir.File(Path.Combine("sub", "old.zip"))));
        // A folder that does not exist is not an error; the result just reports nothing removed.
        Assert.False(DownloadPruner.PruneFolder(dir.File("absent"), now).Removed);
    }

    [Fact]
    public void Screenshots_of_the_wrong_size_are_not_kept_or_used_and_only_listed_ones_stay()
    {
        using var local = new LocalData();
        // The shot's second value is the byte count a saved image must have; here that is 2,
        // matching the two bytes saved.
        var kept = new MemberOfferShot(1, 2);
        MoreAppsCache.SaveShot(kept, [1, 2]);
        // Five bytes are expected but two are given, so this shot is not stored.
        MoreAppsCache.SaveShot(new MemberOfferShot(2, 5), [1, 2]);
        // The size fits, but id 3 is not in the list passed to KeepOnly below, so the shot is
        // deleted there.
        MoreAppsCache.SaveShot(new MemberOfferShot(3, 1), [9]);

        MoreAppsCache.KeepOnly([1, 2]);

        Assert.Equal([1, 2], MoreAppsCache.Shot(kept));
        // The same id with a different expected size does not return the file stored for size 2.
        Assert.Null(MoreAppsCache.Shot(new MemberOfferShot(1, 3)));
        Assert.Null(MoreAppsCache.Shot(new MemberOfferShot(2, 5)));
        Assert.Null(MoreAppsCache.Shot(new MemberOfferShot(3, 1)));
        MoreAppsCache.SaveOffers([], "a");
        // Forgetting removes saved offers, so LoadOffers has nothing to return.
        MoreAppsCache.ForgetOffers();
        Assert.Null(MoreAppsCache.LoadOffers());
        Directory.CreateDirectory(MoreAppsCache.Folder);
        // An offers file cut off mid-object loads as null rather than throwing.
        File.WriteAllText(Path.Combine(MoreAppsCache.Folder, "offers.json"), "{\"FetchedUtc\":");
        Assert.Null(MoreAppsCache.LoadOffers());
    }

    [Fact]
    public void An_assembly_that_would_not_load_is_named_from_deep_in_the_chain_and_a_nameless_one_is_not()
    {
        // The file name sits two wrappers deep, under a TargetInvocationException and a
        // TypeInitializationException.
        var wrapped = new TargetInvocationException(new TypeInitializationException("X", new FileNotFoundException("gone", "BellaLor.Parser, Version=1.0.0.0")));

        // The chain is walked down to the FileNotFoundException, and its FileName comes back as
        // the assembly name.
        Assert.True(InstallationInventory.LooksLikeAnAssemblyThatWouldNotLoad(wrapped, out var name));
        Assert.Equal("BellaLor.Parser, Version=1.0.0.0", name);
        // A FileNotFoundException without a file name is not a match, and name is set to "".
        Assert.False(InstallationInventory.LooksLikeAnAssemblyThatWouldNotLoad(new InvalidOperationException("x", new FileNotFoundException("no name")), out name));
        Assert.Equal("", name);
    }

    [Fact]
    public void After_a_restart_a_problem_code_is_faulty_an_older_driver_rolled_back_and_the_rest_installed()
    {
        // Only ExpectedVersion is compared against what the device reports after the restart.
        var pending = new PendingInstall { ExpectedVersion = "2.0.0.0" };

        // The expected version is in place but problem code 10 is set, so the install counts as
        // faulty.
        Assert.Equal(InstallResult.InstalledButFaulty, PostRestartReporter.Classify(new ScannedDevice { Problem = 10, DriverVersion = "2.0.0.0" }, pending));
        // A version older than expected reads as a rollback, even though a problem code is set.
        Assert.Equal(InstallResult.RolledBack, PostRestartReporter.Classify(new ScannedDevice { Problem = 22, DriverVersion = "1.9.0.0" }, pending));
        // A version newer than expected with no problem counts as installed, as does a device
        // reporting no version at all.
        Assert.Equal(InstallResult.Installed, PostRestartReporter.Classify(new ScannedDevice { DriverVersion = "2.1.0.0" }, pending));
        Assert.Equal(InstallResult.Installed, PostRestartReporter.Classify(new ScannedDevice(), pending));
    }

    [Fact]
    public void The_scan_reads_dates_problem_codes_and_instance_ids()
    {
        // Month-day-year dates with dashes or slashes become yyyy-MM-dd, blank input becomes "",
        // and text that does not parse comes back unchanged.
        Assert.Equal(("2006-06-21", "2024-01-02", "", "n/a"), (DeviceScanner.NormalizeDriverDate("6-21-2006"),
            DeviceScanner.NormalizeDriverDate("1/2/2024"), DeviceScanner.NormalizeDriverDate(" "), DeviceScanner.NormalizeDriverDate("n/a")));
        // The problem code lands in the first slot only when the status carries 0x400; otherwise
        // the same code lands in the second slot.
        Assert.Equal((28L, 0L), DeviceScanner.ReadProblem(0x400 | 0x8, 28));
        Assert.Equal((0L, 28L), DeviceScanner.ReadProblem(0x8, 28));
        // The instance id splits at the first two backslashes, and any further backslashes stay in
        // the third part.
        Assert.Equal(("PCI", "VEN_10DE&DEV_2184", @"4&2\X"), DeviceScanner.SplitInstanceId(@"PCI\VEN_10DE&DEV_2184\4&2\X"));
        // With no backslash, the whole id is the first part and the others are "".
        Assert.Equal(("ROOT", "", ""), DeviceScanner.SplitInstanceId("ROOT"));
    }

    [Fact]
    public void The_log_is_read_back_whole_lines_last_with_connection_trouble_picked_out_and_codes_masked()
    {
        using var local = new LocalData();
        AppLog.Info(LogArea.Scan, "first line");
        AppLog.Warn(LogArea.Upload, "the download of pkg.zip stalled");
        AppLog.Warn(LogArea.Scan, "a device could not be read");
        AppLog.Error(LogArea.Install, "the server did not answer", new TimeoutException("30 s"), important: true);
        AppLog.Info(LogArea.General, "connected");

        // 1 << 20 characters is far more than five lines, so the whole log comes back.
        var all = AppLog.Tail(1 << 20);
        Assert.Matches(@"^\d{4}-\d\d-\d\d ", all);
        // The five writes give five lines, oldest first, each starting with a date.
        var lines = all.TrimEnd().Split(Environment.NewLine);
        Assert.Equal(5, lines.Length);
        Assert.EndsWith("first line", lines[0]);
        // The budget is the last line, its newline and 3 extra characters. The extra characters
        // reach only part of the line before it, and that partial line is dropped, so only whole
        // lines come back.
        Assert.Equal(lines[^1] + Environment.NewLine, AppLog.Tail(lines[^1].Length + Environment.NewLine.Length + 3));
        // The Upload warning and the Install error are picked out. The Scan warning and the Info
        // lines are not.
        var trouble = AppLog.ConnectionAndDownloadTrouble(200).Split(Environment.NewLine);
        Assert.Equal(2, trouble.Length);
        Assert.Contains("WARN   Upload   the download of pkg.zip stalled", trouble[0]);
        // An exception is appended to the message as ": type: message".
        Assert.Contains("ERROR! Install  the server did not answer: System.TimeoutException: 30 s", trouble[1]);
        // With 1 as the argument, only the latest trouble line is returned.
        Assert.Equal(trouble[1], AppLog.ConnectionAndDownloadTrouble(1));
        // Surrounding spaces are trimmed, the first group is kept, and every character in the
        // later groups becomes "*".
        Assert.Equal("ABCD-****-****", AppLog.Masked(" ABCD-EFGH-1234 "));
    }

    [Fact]
    public void The_machine_profile_takes_processor_memory_and_video_from_wmi()
    {
        // Wraps name and value pairs as one WMI entry.
        static WmiEntry Entry(params (string, string)[] values) => new(values);
        // VideoRamReal is set in advance so the test can show that it survives.
        var profile = new MachineProfile { VideoRamReal = "kept" };

        // The first processor entry supplies name, speed, id and vendor, with the name trimmed.
        // The logical processor counts of both entries are added, 8 + 8 = 16.
        ComputerInfoCollector.Populate(profile, [
            new WmiClass("Win32_Processor", [Entry(("Name", " Intel Core i7 "), ("MaxClockSpeed", "2600"), ("NumberOfLogicalProcessors", "8"), ("ProcessorId", "BFEB"), ("Manufacturer", "GenuineIntel")),
                                             Entry(("Name", "second"), ("NumberOfLogicalProcessors", "8"))]),
            new WmiClass("Win32_ComputerSystem", [Entry(("TotalPhysicalMemory", "17179869184"))]),
            new WmiClass("Win32_VideoController", [Entry(("AdapterRAM", ""))]),
        ]);

        // RamSize keeps the raw byte count, 17179869184 (16 × 2^30). The empty AdapterRAM leaves
        // VideoRamReal as "kept".
        Assert.Equal(("Intel Core i7", "16", "2600", "BFEB", "GenuineIntel", "17179869184", "kept"),
            (profile.ProcessorName, profile.ProcessorCount, profile.ProcessorSpeed, profile.ProcessorId, profile.ProcessorVendor, profile.RamSize, profile.VideoRamReal));
    }
}
