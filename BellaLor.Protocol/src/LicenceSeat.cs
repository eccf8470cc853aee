using System;

namespace BellaLor.Protocol;

/// <summary>One seat line in the claimed-PCs list.</summary>
/// <remarks>
/// <para>
/// <see cref="SeatId"/> is the seat-line identifier from the
/// server, which is the value the Pro-removal endpoint expects
/// back in its <c>machineId</c> field.
/// </para>
/// <para>
/// <see cref="ComputerId"/> is the computer identifier.
/// <see cref="ShortId"/> is its trailing-6-char display
/// surrogate, computed locally rather than carried on the wire.
/// </para>
/// <para>
/// <see cref="ProductCode"/> is the licence-level product
/// routing tag the client uses to filter which PCs to show.
/// </para>
/// </remarks>
public sealed record LicenceSeat
{
    /// <summary>
    /// Initialises an empty record. <see cref="ComputerId"/> and
    /// <see cref="ProductCode"/> default to the empty string
    /// rather than <c>null</c>.
    /// </summary>
    public LicenceSeat()
    {
        // ComputerId defaults to empty so ShortId can read Length without a null check. A caller
        // that sets it to null through init makes ShortId throw.
        ComputerId = "";
        ProductCode = "";
    }

    /// <summary>The seat-line identifier, which the server's removal endpoint expects back in its <c>machineId</c> field.</summary>
    public long SeatId { get; init; }

    /// <summary>The computer identifier; empty by default.</summary>
    public string ComputerId { get; init; }

    /// <summary>Whether this seat is the device the request was made from.</summary>
    public bool IsThisPc { get; init; }

    /// <summary>When the seat was first claimed, as a UTC instant.</summary>
    public DateTime ClaimedUtc { get; init; }

    /// <summary>The most recent check-in, or <c>null</c> when the device has never checked in.</summary>
    public DateTime? LastSeenUtc { get; init; }

    /// <summary>Product the seat is bound to; empty by default.</summary>
    public string ProductCode { get; init; }

    /// <summary>Licence expiry, or <c>null</c> when there is no expiry.</summary>
    public DateTime? ExpiresUtc { get; init; }

    /// <summary>Seats purchased on the account.</summary>
    public int Seats { get; init; }

    /// <summary>Seats currently claimed.</summary>
    public int SeatsUsed { get; init; }

    /// <summary>Trailing 6 chars of <see cref="ComputerId"/>, or the whole identifier when it is 6 chars or shorter.</summary>
    public string ShortId
    {
        get
        {
            if (ComputerId.Length <= 6)
            {
                return ComputerId;
            }
            else
            {
                string id = ComputerId;
                // Worked example: a 10-char id "ABCD123456" gives start = 4, and Substring(4, 6)
                // returns "123456".
                int start = id.Length - 6;
                return id.Substring(start, id.Length - start);
            }
        }
    }

    /// <summary>User-editable device name; blank or whitespace means "fall back to <see cref="SeatMachine"/>".</summary>
    /// <remarks>
    /// <see cref="Label"/> prefers this name and falls back to the auto-captured <see cref="SeatMachine"/>.
    /// </remarks>
    public string SeatName { get; init; }

    /// <summary>Computer name captured by check-ins; blank until the seat has checked in at least once.</summary>
    public string SeatMachine { get; init; }

    /// <summary>
    /// The best human-readable label for the seat: <see cref="SeatName"/> when the user has renamed the
    /// device, otherwise <see cref="SeatMachine"/>, or <c>null</c> when neither is known.
    /// </summary>
    public string Label
    {
        get
        {
            string seatName = SeatName;
            // Whitespace-only names count as unset and fall through to SeatMachine. The null check
            // is needed because, unlike ComputerId, SeatName gets no constructor default.
            if (seatName != null && seatName.Length > 0 && seatName.Trim().Length > 0)
            {
                // The trimmed value is returned, so surrounding spaces never reach the display.
                return seatName.Trim();
            }
            else
            {
                string seatMachine = SeatMachine;
                if (seatMachine != null && seatMachine.Length > 0 && seatMachine.Trim().Length > 0)
                {
                    return seatMachine.Trim();
                }
                else
                {
                    // Callers must handle null here, since this never returns an empty string.
                    return null;
                }
            }
        }
    }
}
