/*
 * ParseDecoration splits an INF decoration into an architecture and a numeric OS floor. Parse
 * expands the [Manufacturer] models into hardware IDs for each architecture and picks, per
 * architecture, the install section with the matching decoration.
 */
using BellaLor.Parser;

namespace BellaLor.Tests.Parser;

public class InfPackageTests
{
    [Theory]
    [InlineData("", InfArchitecture.Any, 0L)]
    [InlineData("NTamd64", InfArchitecture.X64, 0L)]
    [InlineData("ntx86.10.0", InfArchitecture.X86, 100_000_000_000L)]
    [InlineData("NTAMD64.10.0...16299", InfArchitecture.X64, 100_000_016_299L)]
    [InlineData("NT.10.0.1..22000", InfArchitecture.Any, 100_000_022_000L)]
    [InlineData("NTamd64.10.0.3", InfArchitecture.X64, 100_000_000_000L)]
    public void ParseDecoration_reads_architecture_and_os_floor(string decoration, InfArchitecture arch, long minOs)
    {
        Assert.Equal((arch, minOs), InfPackage.ParseDecoration(decoration));
    }

    [Fact]
    public void Bare_models_serve_only_undecorated_architectures_and_install_sections_pick_their_own_decoration()
    {
        var doc = InfDocument.Parse("""
            [Manufacturer]
            Maker = Models, NTamd64
            [Models]
            Device = Inst, ID_BARE
            [Models.NTamd64]
            Device = Inst, ID_X64, ID_COMPAT
            [Inst]
            CopyFiles = @generic.sys
            [Inst.NTamd64]
            CopyFiles = @x64.sys
            [Inst.NTarm64]
            CopyFiles = @arm64.sys
            """);

        var package = InfPackage.Parse(doc, "a.inf");

        // Models.NTamd64 exists, so the bare Models line serves only the other four architectures.
        // ID_COMPAT, listed after ID_X64 on its line, is read as a compatible ID.
        Assert.Equal([("ID_BARE", InfArchitecture.X86), ("ID_X64", InfArchitecture.X64), ("ID_COMPAT", InfArchitecture.X64),
                ("ID_BARE", InfArchitecture.Arm), ("ID_BARE", InfArchitecture.Arm64), ("ID_BARE", InfArchitecture.Ia64)],
            package.HardwareIds.Select(h => (h.Hwid, h.Architecture)).OrderBy(h => h.Architecture));
        Assert.Equal(HwidKind.CompatibleId, package.HardwareIds.Single(h => h.Hwid == "ID_COMPAT").Kind);
        // X64 and Arm64 take their decorated Inst sections and X86 falls back to bare Inst. The @
        // prefix is dropped from CopyFiles names.
        Assert.Equal(["x64.sys"], package.Requirements[("Inst", InfArchitecture.X64, 0)].Files);
        Assert.Equal(["arm64.sys"], package.Requirements[("Inst", InfArchitecture.Arm64, 0)].Files);
        Assert.Equal(["generic.sys"], package.Requirements[("Inst", InfArchitecture.X86, 0)].Files);
    }
}
