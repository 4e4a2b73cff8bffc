/*
 * Turns a household-basics snapshot into an ordered list of quiet routes, each telling a room that
 * certain prompts need not lead. Build keeps only active facts of inferred or confirmed confidence
 * and passes each to QuietRoute. QuietRoute matches the fact key plus a wording test on the
 * trimmed value, and Item fills in the route record. Facts with no matching rule drop out, and the
 * rest sort by the fixed rank each rule assigns.
 */
using ZenviVia.Core;

namespace ZenviVia.Services;

public static class HouseholdBasicsQuieting
{
    /// <summary>
    /// A null snapshot, a null fact list or an empty list all yield an empty array rather than
    /// null.
    /// </summary>
    public static IReadOnlyList<HouseholdBasicsQuietRoute> Build(HouseholdBasicsSnapshot? householdBasics)
    {
        if (householdBasics?.Facts == null || householdBasics.Facts.Count == 0)
        {
            return Array.Empty<HouseholdBasicsQuietRoute>();
        }

        // Facts sharing a key are not merged, so each can produce its own route; equal ranks fall
        // back to a case-insensitive title order.
        return householdBasics.Facts
            .Where(IsActiveKnownFact)
            .Select(QuietRoute)
            .Where(item => item != null)
            .Select(item => item!)
            .OrderBy(item => item.Rank)
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Both tests ignore case, so "Active" with "Confirmed" passes, while a null status or any
    /// other confidence is dropped.
    /// </summary>
    private static bool IsActiveKnownFact(HouseholdBasicFact fact)
        => string.Equals(fact.Status, "active", StringComparison.OrdinalIgnoreCase)
           && (string.Equals(fact.Confidence, "inferred", StringComparison.OrdinalIgnoreCase)
               || string.Equals(fact.Confidence, "confirmed", StringComparison.OrdinalIgnoreCase));

    private static HouseholdBasicsQuietRoute? QuietRoute(HouseholdBasicFact fact)
    {
        var value = fact.Value?.Trim() ?? "";
        // Key matching is exact and case-sensitive; a known key whose value fails its when test
        // returns null, so hsa_scope with "Yes, family plan" gives no route.
        switch (fact.Key)
        {
            case "employment_income_mix" when ContainsAny(value, "W-2 payroll visible"):
                return Item(fact, "Business", "/Business", "Review Business", "Business tax prompts can stay quiet", "The current income evidence reads as W-2 payroll only, so Schedule C and self-employment prompts do not need to lead.", 10);
            case "business_owner_scope" when IsNegative(value):
                return Item(fact, "Business", "/Business", "Review Business", "Business room can stay quiet", "This household basic says business records do not apply right now.", 12);
            case "spouse_context" when ContainsAny(value, "Single household"):
                return Item(fact, "Plan", "/Retirement", "Review plan", "Joint-planning prompts can stay quiet", "The household is currently marked single, so spouse, survivor, and joint-tax prompts should not lead.", 20);
            case "dependent_context" when IsNegative(value):
                return Item(fact, "Household", "/Vault", "Review household", "Dependent handoff prompts can stay quiet", "The current basis says dependent, daycare, education, or 529 prompts do not apply.", 30);
            case "hsa_scope" when IsNegative(value):
                return Item(fact, "Plan", "/Hsa", "Review HSA", "HSA prompts can stay quiet", "The current basis says an HSA does not apply to this household.", 40);
            case "taxable_brokerage_scope" when IsNegative(value):
                return Item(fact, "Plan", "/TaxLossHarvest", "Review taxable lots", "Taxable-lot prompts can stay quiet", "The current basis says taxable brokerage or loss-harvesting checks do not apply.", 42);
            // A negative phrase or the word Debt-free is enough here, so "Debt-free since payoff"
            // qualifies.
            case "debt_footprint_scope" when IsNegative(value) || ContainsAny(value, "Debt-free"):
                return Item(fact, "Accounts", "/Loans", "Review debts", "Debt prompts can stay quiet", "The current basis says loans or mortgages do not apply right now.", 50);
            // Cadence must equal Current in full, so "Current as of last import" does not match.
            case "import_cadence" when string.Equals(value, "Current", StringComparison.OrdinalIgnoreCase):
                return Item(fact, "Trust & Data", "/Import#import-coverage", "Review imports", "Import catch-up can stay quiet", "The newest visible transaction evidence is current, so import catch-up should not lead.", 60);
        }

        return null;
    }

    private static HouseholdBasicsQuietRoute Item(HouseholdBasicFact fact, string room, string href, string actionLabel, string title, string summary, int rank)
    {
        var value = string.IsNullOrWhiteSpace(fact.Value) ? "Applies" : fact.Value.Trim();
        return new HouseholdBasicsQuietRoute
        {
            Key = fact.Key,
            Room = room,
            Title = title,
            Summary = summary,
            Evidence = $"{fact.Label}: {value}",
            Href = string.IsNullOrWhiteSpace(href) ? "/TrustCenter#household-basics" : href,
            ActionLabel = actionLabel,
            Threshold = "Only an active inferred or confirmed fact keeps a route quiet; missing, stale, ignored, or ask-later facts do not.",
            Rank = rank
        };
    }

    /// <summary>
    /// Matching is by substring ignoring case: "No dependents" matches through "No " with its
    /// trailing space, but a bare "No" does not.
    /// </summary>
    private static bool IsNegative(string value)
        => ContainsAny(value, "Does not apply", "Not applicable", "No ", "None");

    /// <summary>
    /// An empty or whitespace value matches no needle.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
        => !string.IsNullOrWhiteSpace(value)
           && needles.Any(n => value.Contains(n, StringComparison.OrdinalIgnoreCase));
}
