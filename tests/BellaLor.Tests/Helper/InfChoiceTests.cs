/*
 * Tests how DriverInstaller.ChooseInf picks the INF inside a package zip, which ArchiveReader
 * reads from a TestPackage, for a hardware id, an architecture and an OS version. It also tests
 * how OfferRules.MatchedId turns the catalogue's match index back into the id that is handed to
 * ChooseInf.
 */
using BellaLor.Helper;
using BellaLor.Parser;
using BellaLor.Protocol;
using BellaLor.Tests.Support;

namespace BellaLor.Tests.Helper;

public class InfChoiceTests
{
    const string Hwid = @"PCI\VEN_8086&DEV_1234";
    /// <summary>
    /// Passed as ChooseInf's OS argument. Windows11 is the larger of the two, and that is what
    /// admits the INF that needs a later build.
    /// </summary>
    const long Windows10 = 100_000_019_041, Windows11 = 100_000_022_631;

    [Fact]
    public void The_inf_that_binds_the_hardware_id_on_this_architecture_is_chosen()
    {
        using var dir = new TempDir();
        var archive = ArchiveReader.Read(new TestPackage().Write(dir.Path));

        // The id is given in lower case and still matches, so the comparison ignores case.
        Assert.Equal("pkg.inf", DriverInstaller.ChooseInf(archive, Hwid.ToLowerInvariant(), InfArchitecture.X64, Windows10)?.InfName);
        // The package binds the id only for x86 and x64, so Arm64 finds nothing.
        Assert.Null(DriverInstaller.ChooseInf(archive, Hwid, InfArchitecture.Arm64, Windows10));
        Assert.Null(DriverInstaller.ChooseInf(archive, @"PCI\VEN_10DE&DEV_2184", InfArchitecture.X64, Windows10));
    }

    [Fact]
    public void The_newest_inf_wins_unless_its_files_are_missing_or_it_needs_a_later_windows()
    {
        using var dir = new TempDir();
        // Version 3.0 is the highest, but its models decoration asks for build 22000 or later.
        var later = new TestPackage { Name = "later", Version = "3.0.0.0" }.Inf.Replace("NTamd64", "NTamd64.10.0...22000");
        // Besides pkg.inf at 1.0, the zip holds newer.inf at 1.5 with its x64 file, broken.inf at
        // 2.0 with no brokenx64.sys entry, and later.inf with its file.
        var archive = ArchiveReader.Read(new TestPackage
        {
            Extra = new Dictionary<string, string>
            {
                ["newer.inf"] = new TestPackage { Name = "newer", Version = "1.5.0.0" }.Inf,
                ["newerx64.sys"] = "",
                ["broken.inf"] = new TestPackage { Name = "broken", Version = "2.0.0.0" }.Inf,
                ["later.inf"] = later,
                ["laterx64.sys"] = "",
            },
        }.Write(dir.Path));

        // On Windows10, later.inf is ruled out and broken.inf lacks its file, so newer.inf at 1.5
        // beats pkg.inf at 1.0.
        Assert.Equal("newer.inf", DriverInstaller.ChooseInf(archive, Hwid, InfArchitecture.X64, Windows10)?.InfName);
        // On Windows11, the decoration is met and the 3.0 INF wins.
        Assert.Equal("later.inf", DriverInstaller.ChooseInf(archive, Hwid, InfArchitecture.X64, Windows11)?.InfName);
    }

    [Fact]
    public void The_helper_is_given_the_id_the_catalogue_matched_and_finds_its_inf()
    {
        string[] hardware = [Hwid + "&SUBSYS_00011AB4&REV_01", Hwid + "&SUBSYS_00011AB4", Hwid + "&CC_020000", Hwid];
        string[] compatible = [@"PCI\VEN_8086&CC_020000", @"PCI\CC_0200"];
        using var dir = new TempDir();
        var archive = ArchiveReader.Read(new TestPackage().Write(dir.Path));

        // Indexes below CompatibleOffset pick from the hardware ids, and indexes from the offset
        // on pick from the compatible ids; -1 falls back to the first hardware id.
        Assert.Equal(hardware[0], OfferRules.MatchedId(0, hardware, compatible));
        Assert.Equal(@"PCI\CC_0200", OfferRules.MatchedId(OfferRules.CompatibleOffset + 1, hardware, compatible));
        Assert.Equal(hardware[0], OfferRules.MatchedId(-1, hardware, compatible));
        // Index 3 gives the bare Hwid, which pkg.inf binds.
        Assert.Equal("pkg.inf", DriverInstaller.ChooseInf(archive, OfferRules.MatchedId(3, hardware, compatible)!, InfArchitecture.X64, Windows10)?.InfName);
    }
}
