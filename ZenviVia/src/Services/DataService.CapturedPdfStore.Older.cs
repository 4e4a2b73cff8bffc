/*
 * Reads card perks from the perks CSV, summarizes them, and appends new perk rows. LoadCardPerks
 * maps each row through MapCardPerk with a single "today" date, and GetCardPerksSummary passes the
 * same asOf value into it so both work from one date. SaveCardPerk only appends rows. Because the
 * loader keeps the last row it sees for each PerkId, appending a row with an existing id replaces
 * that perk on the next load.
 */
using System.Globalization;

namespace ZenviVia.Services;

public partial class DataService
{
    public List<CardPerk> LoadCardPerks(DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        var byId = new Dictionary<int, CardPerk>();
        foreach (var row in ReadCsv(CardPerksFileName))
        {
            // Rows whose PerkId is missing, not an invariant-culture integer, zero or negative are
            // skipped.
            if (!int.TryParse(row.GetValueOrDefault("PerkId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var perkId) || perkId <= 0)
                continue;
            // A later row with the same PerkId overwrites an earlier one, so the last appended
            // version of a perk is the one returned.
            byId[perkId] = MapCardPerk(row, perkId, today);
        }
        // Perks are ordered by StatusSort, then by deadline with undated perks last
        // (DateTime.MaxValue), then by card name and title ignoring case.
        return byId.Values
            .OrderBy(p => p.StatusSort)
            .ThenBy(p => p.Deadline ?? DateTime.MaxValue)
            .ThenBy(p => p.CardName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public CardPerksSummary GetCardPerksSummary(DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        var all = LoadCardPerks(asOf);
        var active = all.Where(p => p.IsActive).ToList();
        // Only active perks that have a deadline are kept here, earliest first, so both
        // nearest-deadline fields come from the same perk.
        var nearest = active.Where(p => p.Deadline.HasValue).OrderBy(p => p.Deadline).ToList();

        return new CardPerksSummary
        {
            HasAny = all.Count > 0,
            ActiveCount = active.Count,
            UnusedDollarCredits = active.Where(p => p.DollarValue > 0m).Sum(p => p.DollarValue),
            OtherActiveValueCount = active.Count(p => p.DollarValue <= 0m),
            AwaitingPostCount = active.Count(p => p.AwaitingPost || p.PostOverdue),
            NearestDeadline = nearest.FirstOrDefault()?.Deadline,
            NearestDaysRemaining = nearest.FirstOrDefault()?.DaysRemaining,
            FeeValueByCard = all
                .Where(p => !p.IsIgnored)
                .GroupBy(p => p.CardKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => new CardPerkFeeValueSummary
                    {
                        RealizedDollarValuePostedThisYear = g
                            .Where(p => p.Posted.HasValue && p.Posted.Value.Year == today.Year && p.DollarValue > 0m)
                            .Sum(p => p.DollarValue),
                        OtherRealizedUsedCount = g.Count(p => string.Equals(p.Status, "Used", StringComparison.OrdinalIgnoreCase) && !p.Posted.HasValue),
                    },
                    StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Appends one perk row, assigning a PerkId when it has none. Returns the assigned id.
    /// </summary>
    public int SaveCardPerk(CardPerk perk)
    {
        var assigned = 0;
        // The id is chosen and the row appended inside one write-lock callback, so no other locked
        // write can slip in between and take the same next id.
        WithDataWriteLock(() =>
        {
            EnsureCsv(CardPerksFileName, CardPerksHeader);
            assigned = perk.PerkId > 0 ? perk.PerkId : NextCardPerkId();
            perk.PerkId = assigned;
            // A perk with no Added date is stamped with today, and a blank status becomes
            // "Active".
            if (perk.Added == default) perk.Added = DateTime.Today;
            if (string.IsNullOrWhiteSpace(perk.Status)) perk.Status = "Active";
            AppendCsvRow(CardPerksFileName, ToCardPerkRow(perk));
        });
        return assigned;
    }
}
