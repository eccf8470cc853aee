namespace BellaLor.Elevation;

/// <summary>On-demand broker channel per user.</summary>
/// <remarks>
/// The pipe name carries the user's SID and its DACL only grants access to
/// that SID and LocalSystem, so every request implicitly comes from the right
/// user and nobody else can talk to that broker.
/// </remarks>
public static class BrokerChannel
{
    /// <summary>
    /// The SID suffix gives each user a distinct pipe name, so brokers for different users never
    /// collide.
    /// </summary>
    public static string PipeName(string userSid) => "BellaLor.Broker." + userSid;
}
