/*
 * Submission kinds; NotLoaded is zero, so it is the default.
 */
namespace BellaLor.Protocol;

public enum SubmissionType
{
    NotLoaded,
    Normal,
    Unknown,
    Both,
}
