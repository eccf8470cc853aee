/*
 * Tests how CopyFilesResolver gathers the files that an install section copies, following Include
 * and Needs from the primary INF into sibling INFs passed by name and into a reference set loaded
 * from an inbox folder, and how it reports needs that no INF defines.
 */
using BellaLor.Parser;
using BellaLor.Tests.Support;

namespace BellaLor.Tests.Parser;

public class CopyFilesResolverTests
{
    /// <summary>
    /// The install section includes helper.inf and machine.inf and needs one section from each.
    /// Lonely needs a section that no INF defines.
    /// </summary>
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

    /// <summary>
    /// Shared.Install has an undecorated and an NTamd64 form, and files from both are collected. An
    /// "@" entry names a single file directly, not a section.
    /// </summary>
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
        // denied.inf is listed when the set loads and then replaced by a folder, so it cannot be
        // read later.
        File.WriteAllText(inbox.File("denied.inf"), "");
        var reference = InfReferenceSet.Load(inbox.Path);
        File.Delete(inbox.File("denied.inf"));
        Directory.CreateDirectory(inbox.File("denied.inf"));
        var resolver = new CopyFilesResolver(Primary, new Dictionary<string, InfDocument> { ["helper.inf"] = Helper }, reference);

        // Sibling files go into Files. inbox.sys comes from the reference set's machine.inf, so it
        // goes into ExternalFiles instead.
        var r = resolver.Resolve("Install", InfArchitecture.X64, 0);

        Assert.Equal(["own.sys", "shared.dll", "shared64.dll"], r.Files.Order());
        Assert.Equal(["inbox.sys"], r.ExternalFiles);
        Assert.True(r.IsComplete);
        // The fallback reads every listed INF; one that can no longer be read (a folder took its place) is absent.
        Assert.Equal(["Nowhere.Install"], resolver.Resolve("Lonely", InfArchitecture.X64, 0).UnresolvedNeeds);
    }

    [Fact]
    public void A_need_no_inf_defines_leaves_the_section_incomplete()
    {
        // With no siblings and no reference set, nothing defines Nowhere.Install.
        var r = new CopyFilesResolver(Primary).Resolve("Lonely", InfArchitecture.X64, 0);

        Assert.Equal(["Nowhere.Install"], r.UnresolvedNeeds);
        Assert.False(r.IsComplete);
    }
}
