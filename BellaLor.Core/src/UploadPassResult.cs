namespace BellaLor.Core;

/// <summary>
/// What one upload pass did, so the caller can log it.
/// </summary>
public sealed record UploadPassResult(
    int Candidates,
    int New,
    int Prechecked,
    int Archived,
    int Uploaded,
    long BytesUploaded,
    int Deferred,
    string Summary)
{
    /// <summary>
    /// All counts are zero, and why becomes the Summary the caller logs.
    /// </summary>
    public static UploadPassResult Nothing(string why) => new(0, 0, 0, 0, 0, 0, 0, why);
}
