/*
 * Tests ArchiveReader.Read on zips written by TestPackage: what it reports about INFs, hardware
 * ids, per-architecture completeness, file sizes and PE machine types, and, when its second
 * argument is true, the signature verdicts checked against the package catalog.
 */
using System.IO.Compression;
using BellaLor.Parser;
using BellaLor.Tests.Support;
using static BellaLor.Tests.Support.TestPackage;

namespace BellaLor.Tests.Parser;

public class ArchiveReaderTests
{
    const string Hwid = @"PCI\VEN_8086&DEV_1234";

    [Fact]
    public void Read_describes_infs_hardware_ids_completeness_files_and_machines()
    {
        using var dir = new TempDir();
        var result = ArchiveReader.Read(new TestPackage().Write(dir.Path));

        // FailureDetail serves as the assertion message if reading fails.
        Assert.True(result.Ok, result.FailureDetail);
        var package = Assert.Single(result.Packages);
        Assert.Equal(("pkg.inf", "1.0.0.0", "Test Maker"), (package.InfName, package.DriverVersion, package.Provider));
        // One hardware id row is listed per architecture, x86 before x64.
        Assert.Equal([(InfArchitecture.X86, Hwid), (InfArchitecture.X64, Hwid)], package.HardwareIds.Select(h => (h.Architecture, h.Hwid)));
        Assert.Equal([(InfArchitecture.X86, Completeness.Buildable), (InfArchitecture.X64, Completeness.Buildable)],
            result.Completeness.Select(c => (c.Architecture, c.State)));
        Assert.Equal(["pkg.cat", "pkg.inf", "pkgx64.sys", "pkgx86.sys"], result.Files.Select(f => f.Path).Order());
        // 0x014C and 0x8664 are the PE machine types for i386 and AMD64, read from each driver
        // file's header.
        Assert.Equal(new Dictionary<string, ushort> { ["pkgx86.sys"] = 0x014C, ["pkgx64.sys"] = 0x8664 }, result.FileMachines);
    }

    [Fact]
    public void A_copied_file_the_zip_lacks_breaks_its_hardware_id_unless_its_compressed_form_is_there()
    {
        using var dir = new TempDir();
        // WithSys false leaves out both .sys files, and only the compressed form pkgx64.sy_ is
        // added.
        var zip = new TestPackage { WithSys = false, Extra = new Dictionary<string, string> { ["pkgx64.sy_"] = "SZDD" } }.Write(dir.Path);

        var rows = ArchiveReader.Read(zip).Completeness;

        // x86 is broken and names its missing file, while x64 is buildable because the compressed
        // form counts as present.
        Assert.Equal([(InfArchitecture.X86, Completeness.BrokenDescriptor, "pkgx86.sys"), (InfArchitecture.X64, Completeness.Buildable, "")],
            rows.Select(c => (c.Architecture, c.State, string.Join(",", c.MissingFiles))));
    }

    [Fact]
    public void A_hardware_id_whose_install_section_does_not_exist_is_unknown()
    {
        using var dir = new TempDir();
        // The model points at NoSuchSection, which the INF never defines.
        var other = """
            [Version]
            DriverVer=01/01/2024,1.0.0.0
            [Manufacturer]
            Maker=Models
            [Models]
            Device=NoSuchSection,PCI\VEN_1&DEV_2
            """;
        var zip = new TestPackage { Extra = new Dictionary<string, string> { ["other.inf"] = other } }.Write(dir.Path);

        var rows = ArchiveReader.Read(zip).Completeness.Where(c => c.InfName == "other.inf");

        Assert.All(rows, c => Assert.Equal(Completeness.Unknown, c.State));
        // Guards against an empty sequence, for which Assert.All would pass.
        Assert.NotEmpty(rows);
    }

    [Fact]
    public void Files_carry_compressed_and_uncompressed_sizes()
    {
        using var dir = new TempDir();
        var zip = new TestPackage().Write(dir.Path);
        long compressed;
        using (var archive = ZipFile.OpenRead(zip))
            compressed = archive.GetEntry("pkgx64.sys")!.CompressedLength;

        var file = ArchiveReader.Read(zip).Files.Single(f => f.Path == "pkgx64.sys");

        Assert.Equal((compressed, Pe(0x8664).Length), (file.Compressed, file.Uncompressed));
    }

    [Fact]
    public void Read_with_signatures_rules_every_file_signed_by_the_catalog()
    {
        using var dir = new TempDir();
        // The true argument turns on signature checking.
        var result = ArchiveReader.Read(new TestPackage().Write(dir.Path), true);

        // The catalog itself is not in this list; the three files it covers are.
        Assert.Equal(["pkg.inf", "pkgx64.sys", "pkgx86.sys"], result.Signatures.Select(s => s.FileName).Order());
        Assert.All(result.Signatures, s => Assert.Equal(SignatureStatus.SignedAuthenticode, s.Status));
        Assert.Equal([InfArchitecture.X86, InfArchitecture.X64], result.SignedArchitectures.Order());
        Assert.True(result.IsFullySigned);
        Assert.Equal(("CN=Test Maker", 1), (result.CatalogSigner, result.CatalogCount));
        Assert.Contains("pkgx64.sys", result.CatalogMemberNames);
    }

    [Fact]
    public void Read_with_signatures_rules_a_file_whose_pe_header_offset_lies_past_its_end_not_in_catalog()
    {
        using var dir = new TempDir();
        // This catalog leaves out the .sys files, so the rewritten file must come out as
        // NotInCatalog.
        var zip = new TestPackage { Catalog = CatalogKind.NotListingSys }.Write(dir.Path);
        var sys = Pe(0x8664);
        // 0x3C is the DOS header field holding the PE header offset. It is set far past the file's
        // end, and Read must still succeed.
        BitConverter.TryWriteBytes(sys.AsSpan(0x3C), int.MaxValue - 8);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            archive.GetEntry("pkgx64.sys")!.Delete();
            using var stream = archive.CreateEntry("pkgx64.sys").Open();
            stream.Write(sys);
        }

        var result = ArchiveReader.Read(zip, true);

        Assert.True(result.Ok, result.FailureDetail);
        Assert.Contains(result.Signatures, s => s is { FileName: "pkgx64.sys", Status: SignatureStatus.NotInCatalog });
    }

    [Theory]
    [InlineData(CatalogKind.NotListingSys, null, "pkgx64.sys", SignatureStatus.NotInCatalog)]
    [InlineData(CatalogKind.None, null, "", SignatureStatus.NoCatalogDeclared)]
    [InlineData(CatalogKind.Missing, null, "pkg.cat", SignatureStatus.CatalogMissing)]
    [InlineData(CatalogKind.Missing, "not a catalog", "not a PKCS#7", SignatureStatus.CatalogInvalid)]
    public void Read_with_signatures_gives_unsigned_packages_their_own_verdict(CatalogKind kind, string? catText, string file, SignatureStatus status)
    {
        using var dir = new TempDir();
        // When catText is set, it is written as pkg.cat, in place of a real catalog.
        var extra = catText is null ? new Dictionary<string, string>() : new() { ["pkg.cat"] = catText };
        var result = ArchiveReader.Read(new TestPackage { Catalog = kind, Extra = extra }.Write(dir.Path), true);

        Assert.Contains(result.Signatures, s => s.Status == status && s.FileName.StartsWith(file));
        Assert.False(result.IsFullySigned);
    }
}
