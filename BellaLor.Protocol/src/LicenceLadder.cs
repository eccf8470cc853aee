namespace BellaLor.Protocol;

/// <summary>Picks the tier to recommend: with three or more tiers it is the middle rung; below three there is no middle to
/// recommend.</summary>
public static class LicenceLadder
{
    /// <summary>The middle rung of a tier list, or <see langword="null"/> when there is no middle to speak of. Integer
    /// halving is deliberate: a five-rung list recommends index two.</summary>
    public static int? RecommendedIndex(int rungs) =>
        rungs >= 3 ? rungs / 2 : null;
}
