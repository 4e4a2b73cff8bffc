/*
 * Builds the data behind the home screens: short lists of recent transactions and a daily brief
 * made of one headline plus four supporting signals. GetRecentTransactions reads the raw
 * transaction and category CSVs, while GetLatestLedgerRows works from already loaded transactions.
 * Both limit results to the partner's visible accounts, and a null visible set means no account
 * filter. GetDailyTrustBrief fetches a transaction review and a monthly change report, then turns
 * them and the caller's queue, sanity and capture inputs into signals. The signals must exist
 * before SetPrimaryRead runs, because its last fallback reads their SoftensDone flags.
 */
using ZenviVia.Models;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Recent non-internal transactions, newest first. Powers Home + Dashboard's "Recent
    /// transactions" card. Picked by date (most recent first), with absolute amount as the
    /// tie-break so a group of same-day transactions surfaces the bigger ones first.
    /// </summary>
    public List<RecentTransaction> GetRecentTransactions(int days = 7, int limit = 12, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        // The cutoff is midnight of the day `days` days ago, and the comparison below is strict.
        // With the default of 7, every row dated on or after that midnight is kept, so the window
        // spans eight calendar dates including today.
        var cutoff = DateTime.Today.AddDays(-days);
        // The account name from the accounts table takes precedence over the name stored on the
        // transaction row.
        var accountById = LoadAccounts().ToDictionary(a => a.AccountId, a => a.AccountName);
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        // Rows whose CategoryId does not parse are dropped before building the map. A missing Name
        // becomes an empty string.
        var catNames = ReadCsv("categories.csv")
            .Where(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out _))
            .ToDictionary(r => int.Parse(r["CategoryId"]), r => r.GetValueOrDefault("Name", ""));

        var rows = new List<RecentTransaction>();
        foreach (var r in ReadCsv("transactions.csv"))
        {
            // Dates are parsed with the invariant culture so the result does not depend on the
            // machine's locale. A row with an unreadable date is skipped rather than treated as
            // old.
            if (!DateTime.TryParse(r.GetValueOrDefault("Date"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dt)) continue;
            if (dt < cutoff) continue;
            var amount = ParseMoney(r.GetValueOrDefault("Amount"));
            // Zero-amount rows carry no spending signal and would only crowd out real rows when
            // the limit is applied.
            if (amount == 0) continue;
            var trGroup = r.GetValueOrDefault("TransferGroupId");
            if (!string.IsNullOrWhiteSpace(trGroup)) continue; // skip internal transfers
            // A failed parse leaves accId and catId at 0. When a visible set exists, an account id
            // of 0 is filtered out unless it is in that set. A category id of 0 resolves to an
            // empty name unless categories.csv defines id 0.
            int.TryParse(r.GetValueOrDefault("AccountId"), out var accId);
            int.TryParse(r.GetValueOrDefault("CategoryId"), out var catId);
            if (visibleIds is not null && !visibleIds.Contains(accId)) continue;
            // Falls back to the row's own AccountName column, then to "?", when the id is not in
            // the accounts table.
            var accName = accountById.GetValueOrDefault(accId, r.GetValueOrDefault("AccountName", "?"));
            rows.Add(new RecentTransaction {
                Date = dt,
                AccountName = accName,
                Payee = (r.GetValueOrDefault("Payee") ?? "").Trim(),
                Category = catNames.GetValueOrDefault(catId, ""),
                Amount = amount,
            });
        }
        // Sorts newest first, then by size. For example, two rows on the same date with amounts
        // -80 and 30 come out as -80, then 30, because ties compare absolute values. The limit is
        // applied only after sorting.
        return rows.OrderByDescending(r => r.Date).ThenByDescending(r => Math.Abs(r.Amount))
            .Take(limit).ToList();
    }

    /// <summary>
    /// Latest transaction rows from the system ledger, excluding transfer-group rows.
    /// Used by household control lists where "what just hit the books?" should be direct.
    /// </summary>
    public List<RecentTransaction> GetLatestLedgerRows(int limit = 6, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        // Unlike GetRecentTransactions, there is no date window here. Dropping DateTime.MinValue
        // removes rows whose date was never set. Account and category names come straight from the
        // loaded transactions, with no lookups. Math.Max clamps a negative limit to zero, which
        // yields an empty list.
        return LoadTransactions()
            .Where(t => t.Date > DateTime.MinValue)
            .Where(t => t.Amount != 0m)
            .Where(t => string.IsNullOrWhiteSpace(t.TransferGroupId))
            .Where(t => visibleIds is null || visibleIds.Contains(t.AccountId))
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => Math.Abs(t.Amount))
            .Take(Math.Max(0, limit))
            .Select(t => new RecentTransaction {
                Date = t.Date,
                AccountName = t.Account,
                Payee = t.Payee,
                Category = t.Category,
                Amount = t.Amount,
            })
            .ToList();
    }

    // ---------------------------------------------------------------------
    // Focus tab — daily trust brief
    // ---------------------------------------------------------------------

    /// <summary>
    /// Builds the app's front-door read: one primary signal plus supporting
    /// badges/detail for confidence, month-over-month change, plan status, and
    /// protection. This method is read-only; every link points at an existing
    /// page so the successor can reuse it without inventing a new pipeline.
    /// </summary>
    public DailyTrustBrief GetDailyTrustBrief(
        ActionQueueSlice queue,
        DataSanityReport sanity,
        CaptureSummary capture,
        SetupCompletionStatus setup,
        DateTime? asOf = null,
        string? partnerShortName = null)
    {
        // Dropping any time component makes the age arithmetic below count whole days.
        var today = (asOf ?? DateTime.Today).Date;
        // Only the review report receives the partner. The monthly change report is called with
        // the date alone.
        var review = GetTransactionReviewReport(partnerShortName, today);
        var change = GetMonthlyChangeReport(today);

        var brief = new DailyTrustBrief { AsOf = today };
        // The four signals are built first because SetPrimaryRead may fall back to the first one
        // that has SoftensDone set.
        brief.Confidence = BuildConfidenceSignal(review, today);
        brief.WhatChanged = BuildChangeSignal(change);
        brief.PlanStatus = BuildPlanSignal(queue);
        brief.Protection = BuildProtectionSignal(queue, sanity);

        // Fills the headline fields on the brief itself: Kicker, Title, Body, primary action and
        // Tone.
        SetPrimaryRead(brief, review, queue, sanity, capture, setup);

        // Signals are added in the same order that SetPrimaryRead scans them: confidence, change,
        // plan, protection.
        brief.SupportingSignals.AddRange(new[]
        {
            brief.Confidence,
            brief.WhatChanged,
            brief.PlanStatus,
            brief.Protection,
        });

        return brief;
    }

    private static DailyTrustSignal BuildConfidenceSignal(TransactionReviewReport review, DateTime today)
    {
        // With no transactions at all, there is nothing to score. A fixed import prompt is
        // returned, and it always softens the done state.
        if (review.TotalTransactions == 0)
        {
            return new DailyTrustSignal
            {
                Kicker = "Data confidence",
                Label = "Needs transaction history",
                Detail = "Import one recent export before BrimeMex can explain spending with any confidence.",
                Href = "/Import",
                Tone = "needs-review",
                SoftensDone = true,
            };
        }

        // The age is measured in whole days between the newest transaction's date and today. It is
        // null when the review has no newest transaction, and in that case the freshness text is
        // empty.
        var age = review.NewestTransaction is null ? (int?)null : (today - review.NewestTransaction.Value.Date).Days;
        // Future-dated transactions give a negative age and fall into the "Current through today."
        // case. An age of 30 gives "Newest transaction is 30 days old.", and an age of 60 adds the
        // "Estimated:" prefix.
        var freshness = age switch
        {
            null => "",
            <= 1 => "Current through today.",
            <= 7 => $"Current through {review.NewestTransaction:MMM d}.",
            <= 45 => $"Newest transaction is {age} days old.",
            _ => $"Estimated: newest transaction is {age} days old.",
        };
        // Any uncategorized row forces needs-review regardless of score. Otherwise, "good" needs a
        // score of at least 90 and an age of no more than 45 days, where a null age counts as 0.
        // For example, a score of 92 with an age of 60 drops to "watch", and a score of 70 gives
        // needs-review.
        var tone = review.UncategorizedTransactions > 0
            ? "needs-review"
            : review.QualityScore >= 90 && age.GetValueOrDefault() <= 45
                ? "good"
                : review.QualityScore >= 75 ? "watch" : "needs-review";
        // Uncategorized rows take precedence over category drift, so only one caveat is shown. The
        // caveat starts with a space so it reads naturally after the freshness text, and the Trim
        // below removes that space when freshness is empty.
        var caveat = review.UncategorizedTransactions > 0
            ? $" {review.UncategorizedTransactions:N0} uncategorized row{(review.UncategorizedTransactions == 1 ? "" : "s")} still need a category."
            : review.CategoryDriftPayees.Count > 0
                ? $" {(review.CategoryDriftPayees.Count == 1 ? "1 merchant shows category drift." : $"{review.CategoryDriftPayees.Count:N0} merchants show category drift.")}"
                : "";
        // SoftensDone is set whenever the tone is not "good", which lets the headline's last
        // fallback point at this signal.
        return new DailyTrustSignal
        {
            Kicker = "Data confidence",
            Label = $"{review.QualityScore}/100 · {review.QualityLabel}",
            Detail = (freshness + caveat).Trim(),
            Href = review.NextStepHref,
            Tone = tone,
            SoftensDone = tone != "good",
        };
    }

    private static DailyTrustSignal BuildChangeSignal(MonthlyChangeReport change)
    {
        if (!change.HasFlowHistory)
        {
            return new DailyTrustSignal
            {
                Kicker = "What changed",
                Label = "Needs a prior month",
                Detail = "Two comparable transaction windows unlock a clean month-over-month read.",
                Href = "/Import",
                Tone = "watch",
                SoftensDone = true,
            };
        }

        // Only the first entry in Movers is reported. An empty list produces the "no major
        // category move" signal.
        var mover = change.Movers.FirstOrDefault();
        if (mover is null)
        {
            return new DailyTrustSignal
            {
                Kicker = "What changed",
                Label = "No major category move",
                Detail = $"Nothing moved more than $25 between {change.ThisSpanLabel} and {change.PriorSpanLabel}.",
                Href = "/Reports",
                Tone = "good",
            };
        }

        // A positive Delta reads as "higher" with a watch tone. Zero or negative reads as "lower"
        // with a good tone. For example, a Delta of -120 gives "moved $120 lower" in the current
        // culture's currency format.
        var direction = mover.Delta > 0 ? "higher" : "lower";
        var amount = Math.Abs(mover.Delta).ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
        return new DailyTrustSignal
        {
            Kicker = "What changed",
            Label = $"{mover.Category} moved {amount} {direction}",
            Detail = $"{change.ThisSpanLabel}: {mover.This:C0}. {change.PriorSpanLabel}: {mover.Prior:C0}.",
            Href = "/Reports",
            Tone = mover.Delta > 0 ? "watch" : "good",
        };
    }

    private static DailyTrustSignal BuildPlanSignal(ActionQueueSlice queue)
    {
        // Only the first urgent item is described. Its link falls back to the queue page when it
        // has none.
        var urgent = queue.Urgent.FirstOrDefault();
        if (urgent is not null)
        {
            return new DailyTrustSignal
            {
                Kicker = "Plan status",
                Label = "A time-sensitive item is open",
                Detail = urgent.Reason,
                Href = string.IsNullOrWhiteSpace(urgent.PrimaryActionHref)
                    ? "/Actions#queue"
                    : urgent.PrimaryActionHref,
                Tone = "needs-review",
                SoftensDone = true,
            };
        }

        // Reached only when nothing is urgent but items are still open.
        if (queue.OpenCount > 0)
        {
            return new DailyTrustSignal
            {
                Kicker = "Plan status",
                Label = $"{queue.OpenCount} item{(queue.OpenCount == 1 ? "" : "s")} on the watch list",
                Detail = "Nothing is urgent, but a few inputs or decisions would make the picture cleaner.",
                Href = "/Actions#queue",
                Tone = "watch",
                SoftensDone = true,
            };
        }

        return new DailyTrustSignal
        {
            Kicker = "Plan status",
            Label = "No time-sensitive action",
            Detail = "The queue is clear. Keeping imports and balances current is all it takes to stay ready.",
            Href = "/Readiness",
            Tone = "good",
        };
    }

    private static DailyTrustSignal BuildProtectionSignal(ActionQueueSlice queue, DataSanityReport sanity)
    {
        // Matches a severity of exactly "warn", using an ordinal, case-sensitive string
        // comparison.
        var warning = sanity.Flags.FirstOrDefault(f => f.Severity == "warn");
        if (warning is not null)
        {
            return new DailyTrustSignal
            {
                Kicker = "Protection",
                Label = "Data warning",
                Detail = warning.Title + ". Check this before leaning on affected charts.",
                Href = string.IsNullOrWhiteSpace(warning.FixHref) ? "/DataHealth" : warning.FixHref,
                Tone = "needs-review",
                SoftensDone = true,
            };
        }

        // Searches urgent items first, then this week's, then later ones, and takes the first item
        // whose source type is "Backup". Its href is used as is, with no fallback link.
        var backup = queue.Urgent.Concat(queue.ThisWeek).Concat(queue.Later)
            .FirstOrDefault(i => i.SourceType == "Backup");
        if (backup is not null)
        {
            return new DailyTrustSignal
            {
                Kicker = "Protection",
                Label = "Backup needs a look",
                Detail = backup.Reason,
                Href = backup.PrimaryActionHref,
                Tone = "watch",
                SoftensDone = true,
            };
        }

        // Soft checks alone give a watch tone but do not set SoftensDone, so they never redirect
        // the headline.
        if (sanity.InfoCount > 0)
        {
            return new DailyTrustSignal
            {
                Kicker = "Protection",
                Label = $"{sanity.InfoCount} soft check{(sanity.InfoCount == 1 ? "" : "s")}",
                Detail = "No blocking warning, but a few small data-quality notes are available.",
                Href = "/DataHealth",
                Tone = "watch",
            };
        }

        return new DailyTrustSignal
        {
            Kicker = "Protection",
            Label = "No blocking data issue",
            Detail = "BrimeMex does not see a data warning that should stop today's read.",
            Href = "/DataHealth",
            Tone = "good",
        };
    }

    private static void SetPrimaryRead(
        DailyTrustBrief brief,
        TransactionReviewReport review,
        ActionQueueSlice queue,
        DataSanityReport sanity,
        CaptureSummary capture,
        SetupCompletionStatus setup)
    {
        // Branches run in priority order: captured data, setup, data warning, transaction
        // confidence, urgent queue, open queue, a softening signal, and finally done for today.
        // Each branch returns, so the first match wins.
        if (capture.NeedsReview)
        {
            brief.Kicker = "Start here";
            brief.Title = "Review captured data before trusting the read.";
            brief.Body = "New imports and statements are useful only after you confirm where they belong. Clear this first so the rest of the app reads from tidy data.";
            brief.PrimaryActionLabel = "Review captured data";
            brief.PrimaryActionHref = "/Captured";
            brief.PrimaryActionReason = capture.ReviewItemCount == 1
                ? "1 captured item needs review."
                : $"{capture.ReviewItemCount:N0} captured items need review.";
            brief.Tone = "needs-review";
            return;
        }

        if (!setup.IsComplete)
        {
            brief.Kicker = "Next setup step";
            // Null setup labels and links fall back to generic setup text and to "/Setup".
            brief.Title = setup.NextStepLabel ?? "Finish the essentials.";
            brief.Body = $"{setup.RequiredDone} of {setup.RequiredTotal} essential setup pieces are done. Finish the next one so BrimeMex has enough context to explain the numbers.";
            brief.PrimaryActionLabel = "Continue setup";
            brief.PrimaryActionHref = setup.NextStepLink ?? "/Setup";
            brief.PrimaryActionReason = "A clearer setup makes every later read more useful.";
            brief.Tone = "watch";
            return;
        }

        // Uses the same "warn" match as BuildProtectionSignal, so the headline and the protection
        // badge point at the same flag.
        var warning = sanity.Flags.FirstOrDefault(f => f.Severity == "warn");
        if (warning is not null)
        {
            brief.Kicker = "Check this first";
            brief.Title = "One data issue could skew today's read.";
            brief.Body = "A data warning can distort downstream charts and plans. BrimeMex is calling it out before asking you to rely on those numbers.";
            brief.PrimaryActionLabel = string.IsNullOrWhiteSpace(warning.FixLabel) ? "Review data warning" : warning.FixLabel;
            brief.PrimaryActionHref = string.IsNullOrWhiteSpace(warning.FixHref) ? "/DataHealth" : warning.FixHref;
            brief.PrimaryActionReason = warning.Title;
            brief.Tone = "needs-review";
            return;
        }

        // The threshold of 75 matches the boundary between watch and needs-review in the
        // confidence signal. A score of 80 with no uncategorized rows and some history passes
        // through this branch.
        if (review.TotalTransactions == 0 || review.QualityScore < 75 || review.UncategorizedTransactions > 0)
        {
            brief.Kicker = "Build confidence";
            brief.Title = review.TotalTransactions == 0
                ? "Import transactions to start the money picture."
                : "Clean up transaction confidence before leaning on the charts.";
            brief.Body = review.NextStepBody;
            brief.PrimaryActionLabel = review.NextStepTitle;
            brief.PrimaryActionHref = review.NextStepHref;
            brief.PrimaryActionReason = "Spending, budgets, and cash flow are only as useful as the categories underneath them.";
            // An empty history is a setup gap, so it gets a watch tone. Weak quality on existing
            // data gets needs-review.
            brief.Tone = review.TotalTransactions == 0 ? "watch" : "needs-review";
            return;
        }

        if (queue.Urgent.Count > 0)
        {
            // Indexing is safe here because of the Count check above. The first urgent item's
            // reason becomes the action reason.
            var urgent = queue.Urgent[0];
            brief.Kicker = "Needs a look";
            brief.Title = queue.Urgent.Count == 1 ? "One time-sensitive item is open." : $"{queue.Urgent.Count} time-sensitive items are open.";
            brief.Body = "The Action Queue keeps deadline-driven items in one place and says what data will make each item clear.";
            brief.PrimaryActionLabel = "Review Action Queue";
            brief.PrimaryActionHref = "/Actions#queue";
            brief.PrimaryActionReason = urgent.Reason;
            brief.Tone = "needs-review";
            return;
        }

        if (queue.OpenCount > 0)
        {
            brief.Kicker = "Worth reviewing";
            brief.Title = queue.OpenCount == 1 ? "One item is waiting in the queue." : $"{queue.OpenCount} items are waiting in the queue.";
            brief.Body = "Nothing needs immediate action, but these are the places where fresh data or a quick decision would make the picture cleaner.";
            brief.PrimaryActionLabel = "Review queue";
            brief.PrimaryActionHref = "/Actions#queue";
            brief.PrimaryActionReason = "A few small checks keep the read trustworthy.";
            brief.Tone = "watch";
            return;
        }

        // Scans the signals in the same order they were added to SupportingSignals. The switch
        // below has no plan-status case, so a plan signal would get the "Review detail" label.
        var soften = new[] { brief.Confidence, brief.WhatChanged, brief.PlanStatus, brief.Protection }
            .FirstOrDefault(s => s.SoftensDone);
        if (soften is not null)
        {
            brief.Kicker = "Nothing urgent";
            brief.Title = "Your main read is usable.";
            brief.Body = "Nothing time-sensitive is waiting. One background check could make the picture clearer when you have a minute.";
            brief.PrimaryActionLabel = soften.Kicker switch
            {
                "Data confidence" => "Improve data confidence",
                "What changed" => "Add comparison history",
                "Protection" => "Review protection note",
                _ => "Review detail",
            };
            // An empty signal link falls back to the readiness page.
            brief.PrimaryActionHref = string.IsNullOrWhiteSpace(soften.Href) ? "/Readiness" : soften.Href;
            brief.PrimaryActionReason = soften.Detail;
            brief.Tone = "watch";
            return;
        }

        // This is the only path that sets IsDoneForToday. It is reached only when every earlier
        // check passed and no signal softens the done state.
        brief.Kicker = "Done for today";
        brief.Title = "You're clear for today.";
        brief.Body = "The money picture is current enough for today's read, no data warning is asking for attention, and nothing time-sensitive is waiting.";
        brief.PrimaryActionLabel = "See what changed";
        brief.PrimaryActionHref = "/Reports";
        brief.PrimaryActionReason = "Optional: use the clean read to understand what moved since last month.";
        brief.Tone = "good";
        brief.IsDoneForToday = true;
    }
}
