/*
 * Checks the updater's rules one at a time, without a server: how fresh an installing marker must
 * be, when a saved report answers a check request, and when a partial download may be resumed.
 */
using BellaLor.Tests.Support;
using BellaLor.Updater;
using BellaLor.Updating;

namespace BellaLor.Tests.Updater;

/// <summary>The rules the updater's jobs rest on.</summary>
public sealed class UpdaterRuleTests
{
    [Fact]
    public void An_installing_marker_counts_only_while_fresh_and_an_unreadable_installer_counts_busy()
    {
        var now = DateTime.UtcNow;

        // A marker 2.1 hours old no longer counts even with the installer busy. A five-minute-old
        // one counts when the installer check gives null or true, but not false.
        Assert.False(UpdateState.InstallUnderWay(now - TimeSpan.FromHours(2.1), now, () => true));
        Assert.True(UpdateState.InstallUnderWay(now - TimeSpan.FromMinutes(5), now, () => null));
        Assert.False(UpdateState.InstallUnderWay(now - TimeSpan.FromMinutes(5), now, () => false));
    }

    [Fact]
    public void Only_a_report_written_after_the_request_answers_it()
    {
        var asked = DateTime.UtcNow;
        var patience = TimeSpan.FromMinutes(3);
        var current = new UpdaterSnapshot("up to date", "", asked.AddSeconds(1));

        // The report is one second after the request, so it answers it. A request two seconds in
        // is newer, so it reads Checking until four minutes have passed, beyond the three minutes
        // of patience.
        Assert.Equal(UpdateLineState.UpToDate, UpdateLine.Decide(current, asked, asked.AddSeconds(5), patience));
        Assert.Equal(UpdateLineState.Checking, UpdateLine.Decide(current, asked.AddSeconds(2), asked.AddSeconds(5), patience));
        Assert.Equal(UpdateLineState.NoAnswer, UpdateLine.Decide(current, asked.AddSeconds(2), asked.AddMinutes(4), patience));
    }

    [Fact]
    public void A_partial_file_resumes_only_for_the_download_it_belongs_to()
    {
        using var dir = new TempDir();
        var path = dir.File("BellaLor-1.2.0.msi");
        File.WriteAllBytes(path, new byte[1000]);

        // Mark records the name and full size a partial file belongs to; Resumable then gives the
        // bytes on disk, 1000.
        Api.Mark(path, "BellaLor-1.2.0.msi", 3000);
        Assert.Equal(1000, Api.Resumable(path, "BellaLor-1.2.0.msi", 3000));

        Api.Mark(path, "BellaLor-1.1.0.msi", 3000);
        // Under another download's mark the partial file is deleted and nothing is resumed.
        Assert.Equal(0, Api.Resumable(path, "BellaLor-1.2.0.msi", 3000));
        Assert.False(File.Exists(path));
    }
}
