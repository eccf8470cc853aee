/*
 * Immutable record of one file's signature status; matched hash and method default empty.
 */
namespace BellaLor.Parser;

public sealed record FileSignature(
    string FileName,
    SignatureStatus Status,
    string MatchedHash = "",
    string Method = "");
