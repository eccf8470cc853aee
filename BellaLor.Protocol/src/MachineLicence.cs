using System;

namespace BellaLor.Protocol;

/// <summary>Per-machine licence summary.</summary>
/// <remarks>
/// A null <see cref="ExpiresUtc"/> means indefinite Pro.
/// </remarks>
public sealed record MachineLicence
{
    /// <summary>
    /// Initialises an empty record. <see cref="ProductCode"/> defaults to the empty string
    /// rather than <c>null</c>.
    /// </summary>
    public MachineLicence()
    {
        // Only ProductCode gets a default. WindowState starts as null, so readers must allow for
        // it.
        ProductCode = "";
    }

    /// <summary>Internal licence identifier.</summary>
    public long LicenceId { get; init; }

    /// <summary>The product the licence grants.</summary>
    public string ProductCode { get; init; }

    /// <summary>Pro expiry, or <c>null</c> for an indefinite licence.</summary>
    public DateTime? ExpiresUtc { get; init; }

    /// <summary>Seats purchased on the account.</summary>
    public int Seats { get; init; }

    /// <summary>Seats currently claimed.</summary>
    public int SeatsUsed { get; init; }

    /// <summary>Whether the matching account has auto-renew enabled, when known.</summary>
    public bool? AutoRenews { get; init; }

    /// <summary>
    /// Renewal-window state reported by the server, such as <c>"approaching"</c>, <c>"grace"</c> or <c>"lapsed"</c>;
    /// empty or <c>null</c> outside every window.
    /// </summary>
    public string WindowState { get; init; }

    /// <summary>Whether this is Pro right now; a null <see cref="ExpiresUtc"/> means indefinite Pro.</summary>
    public bool IsPro
    {
        get
        {
            if (ExpiresUtc.HasValue)
            {
                DateTime? expiresUtc = ExpiresUtc;
                DateTime uTCNow = DateTime.UtcNow;
                if (expiresUtc.HasValue)
                {
                    // Each read compares against the live UTC clock, so the result can change
                    // between reads. An expiry equal to the current instant already counts as not
                    // Pro. DateTime comparison ignores Kind, so ExpiresUtc must already be UTC.
                    return expiresUtc.GetValueOrDefault() > uTCNow;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // No expiry date means Pro with no end.
                return true;
            }
        }
    }
}
