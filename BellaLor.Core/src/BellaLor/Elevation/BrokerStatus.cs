namespace BellaLor.Elevation;

/// <summary>
/// How the helper answered a request. Travels on the pipe as a number, so the order is part of the contract.
/// </summary>
public enum BrokerStatus
{
    Ok,
    NotRun,
    Failed,
    BadRequest,
    Throttled,
    Disabled,
}
