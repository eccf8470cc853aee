namespace BellaLor.Elevation;

/// <summary>
/// What a request asks the elevated helper to do. Travels on the pipe as a number, so the order is part of the contract.
/// </summary>
public enum BrokerVerb
{
    Ping,
    Shutdown,
    CreateRestorePoint,
    CheckSystemProtection,
    ListRestorePoints,
    InstallDriver,
    ApplyUpdate,
    SetAffiliate,
    RevertDriver,
}
