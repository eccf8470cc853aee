namespace BellaLor.Core;

public sealed partial class DriverUploader
{
    /// <summary>
    /// <c>Y</c> when the archived driver is signed for at least one architecture - every file its INFs install for it covered
    /// by a verified catalog (the Parser's reading of the archive) - otherwise <c>N</c>.
    /// </summary>
    private static string SignedFlag(string archiveName) =>
        BellaLor.Parser.ArchiveReader.Read(DriverArchiver.ZipPathOf(archiveName), verifySignatures: true).IsFullySigned ? "Y" : "N";
}
