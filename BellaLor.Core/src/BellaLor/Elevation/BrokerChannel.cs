using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BellaLor.Elevation;

/// <summary>
/// The named pipe between the app and the elevated broker.
/// </summary>
public static class BrokerChannel
{
    /// <summary>
    /// The per-user pipe name:
    /// <c>BellaLor.Broker.{user-sid}</c>.
    /// </summary>
    public static string PipeName(string userSid)
    {
        // The SID is appended as passed, unchecked, giving each user a separate pipe name.
        return "BellaLor.Broker." + userSid;
    }
}
