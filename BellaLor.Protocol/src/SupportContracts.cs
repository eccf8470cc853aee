using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

public enum SupportResult
{
    Ok,
    Rejected,
    TooMany,
    NotFound,
    NetworkError,
}

/// <summary>
/// These go on the wire by name, so renaming a member changes the payload and reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SupportState>))]
public enum SupportState
{
    AwaitingUs,
    AwaitingThem,
    Closed,
}

/// <summary>
/// The five options on the support-reply form. The server wants the text, not the number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SupportCategory>))]
public enum SupportCategory
{
    Question,
    DriverReport,
    Problem,
    Sales,
    PrivacyRequest,
}
