using BellaLor.Parser;
using BellaLor.Tests.Support;

namespace BellaLor.Tests.Parser;

public class CopyFilesResolverTests
{
    static readonly InfDocument Primary = InfDocument.Parse("""
        [Install.NTamd64]
        Include = helper.inf, machine.inf
        Needs = Shared.Install, Inbox.Install
        CopyFiles = Own.Files
        [Own.Files]
        own.sys
        [Lonely.NTamd64]
        Needs = Nowhere.Install
        """);

    static readonly InfDocument Helper = InfDocument.Parse("""
        [Shared.Install]
        CopyFiles = Shared.Files
        [Shared.Install.NTamd64]
        CopyFiles = @shared64.dll
        [Shared.Files]
        shared.dll
        """);

    [Fact]
    public void Resolve_follows_include_and_needs_into_sibling_and_inbox_infs()
    {
        using var inbox = new TempDir();
        File.WriteAllText(inbox.File("machine.inf"), "[Inbox.Install]\nCopyFiles = @inbox.sys\n");
        var resolver = new CopyFilesResolver(Primary, new Dictionary<string, InfDocument> { ["helper.inf"] = Helper }, InfReferenceSet.Load(inbox.Path));

        var r = resolver.Resolve("Install", InfArchitecture.X64, 0);

        Assert.Equal(["own.sys", "shared.dll", "shared64.dll"], r.Files.Order());
        Assert.Equal(["inbox.sys"], r.ExternalFiles);
        Assert.True(r.IsComplete);
    }

    [Fact]
    public void A_need_no_inf_defines_leaves_the_section_incomplete()
    {
        var r = new CopyFilesResolver(Primary).Resolve("Lonely", InfArchitecture.X64, 0);

        Assert.Equal(["Nowhere.Install"], r.UnresolvedNeeds);
        Assert.False(r.IsComplete);
    }
}
