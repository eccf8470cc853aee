namespace BellaLor.Protocol;

/// <summary>
/// The place an offer is showing when a click on it comes back.
/// </summary>
public static class OfferSurface
{
    /// <summary>Top right of the main window.</summary>
    public const string TitleBar = "title-bar";

    /// <summary>The Settings tab.</summary>
    public const string Settings = "settings";

    /// <summary>Under the Account tab while signed out.</summary>
    public const string SignIn = "sign-in";

    /// <summary>Inside the notice that closes a batch of installs.</summary>
    public const string AfterBatch = "after-batch";

    /// <summary>Once the monthly allowance is spent.</summary>
    public const string AllowanceWall = "allowance-wall";

    /// <summary>On a driver row.</summary>
    public const string Card = "card";

    /// <summary>Inside the expanded view of a record already kept in History.</summary>
    public const string HistoryGoBack = "history-go-back";
}
