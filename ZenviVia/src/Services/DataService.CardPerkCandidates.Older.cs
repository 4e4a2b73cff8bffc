/*
 * Builds Action Queue candidates for card perks and for follow-through rules. Card-perk candidates
 * come from active, non-benefit perks. A bonus past its expected post date yields a review item.
 * Otherwise, a deadline inside a lead window yields a spend-remaining item for signup bonuses or
 * an unused-value item for credits. Follow-through candidates come from each active
 * after-next-import rule once the newest transaction date is past the rule's anchor.
 * ComputeAutoResolveReason splits the SourceId keys built here on ':', so changes to their shape
 * must be made on both sides.
 */
namespace ZenviVia.Services
{
    public partial class DataService
    {
        // Cards Monitor

        private List<ActionQueueItem> GenerateCardPerkCandidates(DateTime today)
        {
            var candidates = new List<ActionQueueItem>();
            var perks = LoadCardPerks(today);

            // Inactive perks and benefit-type perks never produce a queue item; every other perk
            // is checked first for an overdue post and then for a deadline.
            foreach (var perk in perks.Where(p => p.IsActive && !p.IsBenefit))
            {
                var href = CardPerkHref(perk);
                var cardLabel = CardPerkCardLabel(perk);
                // A blank or missing title falls back to a generic label so the reason text never
                // shows an empty name.
                var title = string.IsNullOrWhiteSpace(perk.Title) ? "Card perk" : perk.Title.Trim();

                // A bonus past its expected post date surfaces without calendar gating,
                // even though that date already lies in the past.
                if (perk.PostOverdue && perk.ExpectedPost is DateTime overduePostDate)
                {
                    // The key's third segment is "post", not "deadline", so the deadline-passed
                    // check in ComputeAutoResolveReason does not apply to this item. A zero or
                    // negative DollarValue leaves Amount null.
                    candidates.Add(new ActionQueueItem
                    {
                        SourceType = "CardPerk",
                        SourceId = $"perk:{perk.PerkId}:post:{overduePostDate:yyyy-MM-dd}",
                        Reason = $"{cardLabel}: {title} expected post date was {overduePostDate:MMM d}; check the statement entry.",
                        Severity = "review",
                        DueDate = overduePostDate.Date,
                        Amount = perk.DollarValue > 0 ? perk.DollarValue : null,
                        PrimaryActionHref = href
                    });
                    // An overdue perk gets only this item in a pass, even if it also has a
                    // deadline inside the lead window.
                    continue;
                }

                if (perk.Deadline is not DateTime deadline)
                {
                    continue;
                }

                var deadlineDate = deadline.Date;
                // The cast truncates toward zero. A deadline 9 days after today gives 9, and a
                // deadline of today gives 0.
                var daysLeft = (int)(deadlineDate - today).TotalDays;
                var isMonthlyPerk = string.Equals(perk.Frequency, "Monthly", StringComparison.OrdinalIgnoreCase);
                // Monthly perks surface 10 days out and turn "warn" at 3 days left; every other
                // frequency surfaces 45 days out and turns "warn" at 14. For example, an annual
                // credit with 20 days left is "review", with 14 days left it is "warn", and with
                // 50 days left it is skipped.
                var leadTimeDays = isMonthlyPerk ? 10 : 45;
                var escalateDays = isMonthlyPerk ? 3 : 14;

                // A deadline already passed, or still beyond the lead window, yields nothing. A
                // deadline of today (daysLeft 0) is still included.
                if (daysLeft < 0 || daysLeft > leadTimeDays)
                {
                    continue;
                }

                // Both spend figures must be positive, so a bonus whose remaining spend has
                // reached zero stops surfacing.
                if (string.Equals(perk.Type, "SignupBonus", StringComparison.OrdinalIgnoreCase) && perk.SpendRequired > 0 && perk.SpendRemaining > 0)
                {
                    candidates.Add(new ActionQueueItem
                    {
                        SourceType = "CardPerk",
                        SourceId = $"perk:{perk.PerkId}:deadline:{deadlineDate:yyyy-MM-dd}",
                        Reason = $"{cardLabel}: {title} has {Money0(perk.SpendRemaining)} spend remaining before {deadlineDate:MMM d}.",
                        Severity = daysLeft <= escalateDays ? "warn" : "review",
                        DueDate = deadlineDate,
                        Amount = perk.SpendRemaining,
                        PrimaryActionHref = href
                    });
                }
                else if (string.Equals(perk.Type, "Credit", StringComparison.OrdinalIgnoreCase) && perk.DollarValue > 0)
                {
                    candidates.Add(new ActionQueueItem
                    {
                        SourceType = "CardPerk",
                        SourceId = $"perk:{perk.PerkId}:deadline:{deadlineDate:yyyy-MM-dd}",
                        Reason = $"{cardLabel}: {title} has {Money0(perk.DollarValue)} unused before {deadlineDate:MMM d}.",
                        Severity = daysLeft <= escalateDays ? "warn" : "review",
                        DueDate = deadlineDate,
                        Amount = perk.DollarValue,
                        PrimaryActionHref = href
                    });
                }
            }

            return candidates;
        }

        private List<ActionQueueItem> GenerateFollowThroughCandidates(DateTime today)
        {
            var candidates = new List<ActionQueueItem>();
            var newestTx = NewestTransactionDate();
            if (!newestTx.HasValue)
            {
                // With no transactions at all there is no import to react to, so no rule can fire.
                return candidates;
            }

            foreach (var rule in LoadFollowThroughRules())
            {
                if (!rule.IsActive || !IsAfterNextImportFollowThroughTrigger(rule.Trigger))
                {
                    continue;
                }

                // Only fires when the newest transaction is strictly after the rule's anchor.
                if (rule.AnchorDate.HasValue && newestTx.Value.Date <= rule.AnchorDate.Value.Date)
                {
                    // For example, an anchor and a newest transaction on the same day skip the
                    // rule, and a newest transaction one day later fires it. A rule with no anchor
                    // fires whenever any transaction exists.
                    continue;
                }

                // The newest import date is part of the key, so the key for a rule changes each
                // time a later transaction date appears.
                candidates.Add(new ActionQueueItem
                {
                    SourceType = "FollowThrough",
                    SourceId = $"follow:{rule.RuleId}:import:{newestTx.Value:yyyy-MM-dd}",
                    Reason = $"New import landed: {rule.Action}",
                    Severity = "review",
                    DueDate = newestTx.Value.Date,
                    PrimaryActionHref = FollowThroughPrimaryActionHref(rule.Trigger)
                });
            }

            return candidates;
        }

        /// <summary>
        /// Points at the card's anchor on the Cards page when the last four digits are known;
        /// otherwise it points at the page itself.
        /// </summary>
        private static string CardPerkHref(CardPerk perk)
        {
            if (!string.IsNullOrWhiteSpace(perk.Last4))
            {
                return "/Cards#card-" + perk.Last4.Trim();
            }

            return "/Cards";
        }

        /// <summary>
        /// Prefers the card name, then "Card" plus the last four digits, then a generic label.
        /// </summary>
        private static string CardPerkCardLabel(CardPerk perk)
        {
            if (!string.IsNullOrWhiteSpace(perk.CardName))
            {
                return perk.CardName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(perk.Last4))
            {
                return "Card " + perk.Last4.Trim();
            }

            return "Card perk";
        }
    }
}
