/*
 * Checks the rules the clients rest on: device filtering and vendor ID parsing, driver version
 * comparison and the upgrade rule, the Hmd5 and configuration hashes, the check for a driver
 * Windows would keep, and the PHP serializer's output.
 */
using System.Security.Cryptography;
using System.Text;
using BellaLor.Protocol;
using static BellaLor.Tests.Protocol.Wire;

namespace BellaLor.Tests.Protocol;

/// <summary>The rules the clients rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Partition_sets_aside_excluded_connectors_and_reads_the_vendor_ids()
    {
        var pci = Device(@"PCI\VEN_8086&DEV_15B8&SUBSYS_00001028&REV_01");
        var usb = Device(@"USB\VID_046D&PID_C52B&REV_1200", connection: "usb");
        // A device with an empty connection, or with a GUID as its connection, is excluded as an
        // excluded connector, and a phantom device is excluded too.
        var noBus = Device(@"VEN_1&DEV_2", connection: "");
        var guidBus = Device(@"{4D36E972-E325-11CE-BFC1-08002BE10318}\X", connection: "{4D36E972-E325-11CE-BFC1-08002BE10318}");
        var phantom = Device(@"PCI\VEN_1&DEV_3");
        phantom.IsPhantom = true;

        var (submittable, excluded) = DeviceFilter.Partition([pci, usb, noBus, guidBus, phantom]);

        Assert.Equal([pci, usb], submittable);
        // Reasons are flags, so single bits are masked or tested rather than whole values
        // compared.
        Assert.Equal([ExclusionReason.ExcludedConnector, ExclusionReason.ExcludedConnector],
            excluded.Take(2).Select(e => e.Reason & ExclusionReason.ExcludedConnector));
        Assert.True(excluded[2].Reason.HasFlag(ExclusionReason.Phantom));
        // IDs come from VEN_/DEV_/REV_ for PCI and from VID_/PID_/REV_ for USB.
        Assert.Equal(("8086", "15B8", "01", "046D", "C52B", "1200"), (pci.Vid, pci.Pid, pci.Rev, usb.Vid, usb.Pid, usb.Rev));
    }

    [Theory]
    [InlineData("6.0.6000.9999", "6.0.6000.10000", null, null, -1)]
    [InlineData("2.0", "2.0.0.0", null, null, 0)]
    [InlineData("9.18.13.697", "8.17.12.9573", "10DE", "Display", -1)]
    [InlineData("1.2.512.2007", "5.0.0.0", "8086", "Net", 1)]
    public void Versions_compare_as_numbers_after_the_vendor_rules(string a, string b, string? vendor, string? cls, int sign)
    {
        Assert.Equal(sign, Math.Sign(DriverVersionComparer.Compare(a, b, vendor, cls)));
    }

    [Theory]
    [InlineData("1.0.0.0", "2020-01-01", "2.0.0.0", "2024-01-01", false, true)]
    [InlineData("2.0.0.0", "2024-01-01", "3.0.0.0", "2023-01-01", false, false)]
    [InlineData("2.0.0.0", "2024-01-01", "2.0.0.0", "2024-01-01", false, false)]
    [InlineData("1.0.0.0", "1968-07-18", "1.0.0.0", "2019-01-01", false, false)]
    [InlineData("1.0.0.0", "1968-07-18", "1.0.0.1", "2019-01-01", false, true)]
    [InlineData("10.0.0.1", "2006-06-21", "1.0.0.0", "2023-01-01", false, true)]
    [InlineData("10.0.0.1", "2022-12-01", "1.0.0.0", "2022-09-01", true, false)]
    [InlineData("10.0.0.1", "2023-06-01", "1.0.0.0", "2023-01-01", true, true)]
    public void Upgrade_rule_weighs_dates_versions_and_in_box_drivers(string iv, string id, string ov, string od, bool inBox, bool upgrade)
    {
        Assert.Equal(upgrade, DriverVersionComparer.IsUpgrade(iv, id, ov, od, inBox, osBuild: 19045));
    }

    [Fact]
    public void Hmd5_and_configuration_hash_follow_their_canonical_text()
    {
        // Each ID is trimmed, lowercased and has its backslashes turned into slashes. It is
        // written as an H= line for a hardware ID or a C= line for a compatible ID, each ending in
        // CRLF. The digest is lowercase MD5 hex.
        var expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("H=pci/ven_1&dev_2\r\nC=pci/cc_0200\r\n"))).ToLowerInvariant();
        Assert.Equal(expected, HardwareIdentity.ComputeHmd5([@" PCI\Ven_1&Dev_2 "], [@"PCI\CC_0200"]));

        ScannedDevice[] devices = [Device(@"PCI\VEN_1&DEV_2"), Device(@"PCI\VEN_3&DEV_4", "2.0")];
        var hash = ConfigurationHash.Compute(devices, "10.0", "x64", "18.0.339");
        // The configuration hash ignores device order and the case of the architecture, but it
        // changes with the last argument.
        Assert.Equal(hash, ConfigurationHash.Compute(devices.Reverse(), "10.0", "X64", "18.0.339"));
        Assert.NotEqual(hash, ConfigurationHash.Compute(devices, "10.0", "x64", "18.0.340"));
    }

    [Theory]
    [InlineData(5001, @"PCI\VEN_1&DEV_2", true)]
    [InlineData(0, @"pci\ven_1&dev_2 ", false)]
    [InlineData(5001, @"PCI\CC_0200", false)]
    [InlineData(5001, @"PCI\SOMETHING_ELSE", false)]
    public void Windows_keeps_a_better_ranked_driver(int ourRank, string installed, bool keeps)
    {
        Assert.Equal(keeps, OfferRules.WindowsWouldKeepWhatItHas(ourRank, installed, [@"PCI\VEN_1&DEV_2"], [@"PCI\CC_1", @"PCI\CC_0200"]));
    }

    [Fact]
    public void Php_serializer_writes_byte_lengths_and_big_numbers_as_doubles()
    {
        var root = new PhpArray().Add("é", "ü").Add(PhpKey.Of(0), 5000000000L).Add("n", PhpNode.Null).Add("b", true);
        // String lengths count UTF-8 bytes, so é is 2. The long 5000000000 is written as a d:
        // double.
        Assert.Equal("a:4:{s:2:\"é\";s:2:\"ü\";i:0;d:5000000000;s:1:\"n\";N;s:1:\"b\";b:1;}", PhpSerializer.SerializeToString(root));
        var doubles = new PhpArray().Add(0, 0.12345).Add(1, 1e-5).Add(2, double.NegativeInfinity);
        // Doubles keep PHP's spelling: 1e-5 is written 1E-05 and negative infinity -INF.
        Assert.Equal("a:3:{i:0;d:0.12345;i:1;d:1E-05;i:2;d:-INF;}", PhpSerializer.SerializeToString(doubles));
    }
}
