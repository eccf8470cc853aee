using BellaLor.Tests.Support;

namespace BellaLor.Tests.Core;

/// <summary>
/// Points the user's local application data and documents folders (XDG_DATA_HOME, XDG_DOCUMENTS_DIR on Linux) at a
/// TempDir for one test, for the stores whose paths are fixed there.
/// </summary>
public sealed class LocalData : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _documents = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");

    public LocalData()
    {
        // The folders must exist: GetFolderPath answers "" for one that does not.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(_dir.File("data")).FullName);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(_dir.File("documents")).FullName);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", _documents);
        _dir.Dispose();
    }
}

/// <summary>The tests that move the data folders run alone, so no other test reads or writes under the moved ones.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LocalDataCollection
{
    public const string Name = "Core local data";
}
