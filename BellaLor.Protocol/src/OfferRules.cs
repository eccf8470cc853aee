namespace BellaLor.Protocol;

/// <summary>Decisions about offers that compare our driver's rank with what Windows has installed.</summary>
public static class OfferRules
{
    /// <summary>Where a compatible ID ranks under the hardware IDs that beat it.</summary>
    public const int CompatibleOffset = 5000;

    /// <summary>Whether Windows would leave what is installed where it is: our rank number is strictly greater (a weaker match) than the rank of the driver's current matching id. Unknown rank → false.</summary>
    public static bool WindowsWouldKeepWhatItHas(
        int ourRank,
        string? installedMatchingId,
        IReadOnlyList<string> hardwareIds,
        IReadOnlyList<string> compatibleIds)
    {
        var installed = RankOf(installedMatchingId, hardwareIds, compatibleIds);
        // Equal ranks count as not keeping, so a tie lets our driver through; an installed id
        // found in neither list also gives false.
        return installed is int rank && ourRank > rank;
    }

    /// <summary>Where an id sits in Windows's preference order: its index among the hardware ids, else offset by the compatible ids. Null when the id is in neither list.</summary>
    public static int? RankOf(string? id, IReadOnlyList<string> hardwareIds, IReadOnlyList<string> compatibleIds)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // Trimmed so the id matches list entries, which are trimmed the same way.
        var wanted = id.Trim();
        // A hardware match wins even if the same id also appears among the compatible ids.
        if (IndexIn(hardwareIds, wanted) is int hardware)
        {
            return hardware;
        }

        // Compatible ids rank after every hardware id, e.g. the third compatible id (index 2)
        // ranks 5002, which assumes fewer than 5000 hardware ids.
        return IndexIn(compatibleIds, wanted) is int compatible ? compatible + CompatibleOffset : null;
    }

    /// <summary>The id at <paramref name="rank"/>, the other way round from <see cref="RankOf"/>: the one the catalogue matched, which the install binds. The first hardware id when the rank names none; null when there is none.</summary>
    public static string? MatchedId(int rank, IReadOnlyList<string> hardwareIds, IReadOnlyList<string> compatibleIds)
    {
        var (ids, index) = rank >= CompatibleOffset ? (compatibleIds, rank - CompatibleOffset) : (hardwareIds, rank);
        return index >= 0 && index < ids.Count && !string.IsNullOrWhiteSpace(ids[index]) ? ids[index].Trim()
            : hardwareIds.Count > 0 ? hardwareIds[0] : null;
    }

    private static int? IndexIn(IReadOnlyList<string> ids, string wanted)
    {
        if (ids is null)
        {
            return null;
        }

        for (var index = 0; index < ids.Count; index++)
        {
            // Blank entries are skipped and the comparison ignores surrounding whitespace and
            // case; with duplicates, the first index wins.
            if (!string.IsNullOrWhiteSpace(ids[index]) && string.Equals(ids[index].Trim(), wanted, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return null;
    }
}
