/*
 * Keeps a durable queue of actionable items in a CSV file. The sync rebuilds candidate items from
 * source data each time and matches them to stored rows by SourceType and SourceId. It inserts new
 * rows, refreshes changed ones, reopens rows whose source came back or whose snooze expired, and
 * auto-resolves rows whose source no longer yields a candidate. SetActionItemStatus and the sync
 * each take the data write lease and then _actionQueueGate, load every row, change it in memory
 * and rewrite the whole file. SliceActionQueue is a static read path that sorts rows into display
 * bands.
 */
using System.Globalization;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    // ------------------------------------------------------------------
    // Durable action queue (CSV-backed "tracker").
    //
    // Rows live in action-items.csv, round-tripped through LoadActionItems /
    // WriteActionItems. Two parties touch the queue: the sync (SyncActionQueue +
    // the per-type Generate*Candidates builders) inserts/updates/auto-resolves
    // open rows, and person-driven transitions come from SetActionItemStatus
    // (open / snoozed / done / dismissed). The slicer (SliceActionQueue) is
    // the read path that groups the rows for display.
    // ------------------------------------------------------------------

    private void WriteActionItems(IEnumerable<ActionQueueItem> items, DateTime today)
    {
        // The whole file is built in memory, header first, and handed to WriteDataText in one
        // call.
        var sb = new System.IO.StringWriter();
        sb.WriteLine("Id,SourceType,SourceId,Reason,Severity,Status,DueDate,Amount,PrimaryActionHref,CreatedAt,UpdatedAt,SnoozeUntil,ResolvedAt,ResolutionReason");
        // Open and snoozed rows are always kept. Any other row is kept only if its ResolvedAt (or
        // UpdatedAt when ResolvedAt is null) is within the last 90 days, so a row closed 91 days
        // ago is dropped on the next write. Sorting by Id keeps the file order stable.
        foreach (var it in items
                     .Where(i => i.Status is "open" or "snoozed"
                                 || (i.ResolvedAt ?? i.UpdatedAt) >= today.AddDays(-90))
                     .OrderBy(i => i.Id))
        {
            // Optional dates and amounts become empty fields when null, and a CreatedAt or
            // UpdatedAt of DateTime.MinValue is written as empty. Amounts always carry two
            // decimals in invariant culture, for example 12.5 becomes 12.50.
            WriteCsvRow(sb,
                it.Id.ToString(CultureInfo.InvariantCulture),
                it.SourceType,
                it.SourceId,
                it.Reason,
                it.Severity,
                it.Status,
                it.DueDate?.ToString("yyyy-MM-dd") ?? "",
                it.Amount?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                it.PrimaryActionHref,
                it.CreatedAt == DateTime.MinValue ? "" : it.CreatedAt.ToString("yyyy-MM-dd"),
                it.UpdatedAt == DateTime.MinValue ? "" : it.UpdatedAt.ToString("yyyy-MM-dd"),
                it.SnoozeUntil?.ToString("yyyy-MM-dd") ?? "",
                it.ResolvedAt?.ToString("yyyy-MM-dd") ?? "",
                it.ResolutionReason);
        }
        // A rewritten file must read back fresh, and SetActionItemStatus/the sync
        // call LoadActionItems() many times — invalidate the file-backed cache after the write.
        WriteDataText(ActionItemsFile, sb.ToString());
        _actionItemsCache.Invalidate();
    }

    /// <summary>
    /// Returns false for an unknown status or an id that isn't found, and true after the row is
    /// changed and the file rewritten. snoozeDays only matters when status is "snoozed".
    /// </summary>
    public bool SetActionItemStatus(
        int id,
        string status,
        DateTime? asOf = null,
        int snoozeDays = 7)
    {
        // "auto-resolved" is rejected here, so only the sync can set that status.
        if (status is not ("open" or "snoozed" or "done" or "dismissed"))
            return false;
        // The lease is taken before the gate, in the same order SyncActionQueue uses.
        using var writeLease = AcquireDataWriteLease();

        lock (_actionQueueGate)
        {
            // Any time of day in asOf is dropped, so all stored dates are whole days.
            var today = (asOf ?? DateTime.Today).Date;
            var items = LoadActionItems();
            var existing = items.FirstOrDefault(i => i.Id == id);
            if (existing is null) return false;

            existing.Status = status;
            existing.UpdatedAt = today;
            // Any status other than snoozed clears SnoozeUntil. With the default of 7, a row
            // snoozed today wakes a week later, and the sync reopens it on or after that day if
            // its source still produces a candidate.
            existing.SnoozeUntil = status == "snoozed" ? today.AddDays(snoozeDays) : null;
            if (status == "done")
            {
                existing.ResolvedAt = today;
                existing.ResolutionReason = "Marked done";
            }
            else if (status == "dismissed")
            {
                existing.ResolvedAt = today;
                existing.ResolutionReason = "Dismissed";
            }
            else
            {
                // Reopening or snoozing removes any earlier resolution so the row no longer counts
                // as resolved.
                existing.ResolvedAt = null;
                existing.ResolutionReason = "";
            }

            // Closing a follow-through queue token ends the open rule — see
            // CloseFollowThroughRuleFromSourceId. Done or dismissed only.
            if (existing.SourceType == "FollowThrough"
                && (status == "done" || status == "dismissed"))
            {
                // This runs inside the gate and before the write, so the rule closing and the
                // status change happen under the same lock.
                CloseFollowThroughRuleFromSourceId(existing.SourceId, status, today);
            }

            // The file is rewritten even when the new status equals the old one. UpdatedAt is now
            // today, so the retention filter keeps this row.
            WriteActionItems(items, today);
            return true;
        }
    }

    // -------------------------------------------------------------------
    // Slicer — pure function over a set of items. Open items are split into
    // three bands (Urgent / This week / Later); resolved + snoozed lists are
    // returned separately for the "Done recently" / "Snoozed" sections.
    // Non-urgent items without a DueDate are routed to Later.
    // -------------------------------------------------------------------

    public static ActionQueueSlice SliceActionQueue(IEnumerable<ActionQueueItem> items, DateTime today)
    {
        today = today.Date;
        var slice = new ActionQueueSlice();

        // Open rows are ordered by SeverityRank, then by due date with undated rows last. Each
        // band keeps that order.
        foreach (var i in items
            .Where(i => i.Status == "open")
            .OrderBy(i => i.SeverityRank)
            .ThenBy(i => i.DueDate ?? DateTime.MaxValue))
        {
            // Urgent rows go to Urgent whatever their due date. Other rows due within seven days,
            // including overdue ones, go to ThisWeek. With a due date 7 days ahead a row lands in
            // ThisWeek, and 8 days ahead puts it in Later.
            if (i.Severity == "urgent")
                slice.Urgent.Add(i);
            else if (i.DueDate is not null && i.DueDate.Value.Date <= today.AddDays(7))
                slice.ThisWeek.Add(i);
            else
                slice.Later.Add(i);
        }

        // Dismissed rows are not shown here, only done and auto-resolved rows from the last seven
        // days, newest first with ties broken by higher Id.
        slice.DoneRecently.AddRange(items
            .Where(i => i.Status is "done" or "auto-resolved")
            .Where(i => (i.ResolvedAt ?? i.UpdatedAt) >= today.AddDays(-7))
            .OrderByDescending(i => i.ResolvedAt ?? i.UpdatedAt)
            .ThenByDescending(i => i.Id));

        // Snoozed rows are ordered by wake date, with rows lacking one at the end.
        slice.Snoozed.AddRange(items
            .Where(i => i.Status == "snoozed")
            .OrderBy(i => i.SnoozeUntil ?? DateTime.MaxValue));

        return slice;
    }

    /// <summary>
    /// Callers receive the Clone() result of each row rather than the list SyncActionQueueCore
    /// worked on.
    /// </summary>
    public List<ActionQueueItem> SyncActionQueue(DateTime? asOf = null)
    {
        using var writeLease = AcquireDataWriteLease();
        lock (_actionQueueGate)
        {
            var today = (asOf ?? DateTime.Today).Date;
            return SyncActionQueueCore(today).Select(item => item.Clone()).ToList();
        }
    }

    /// <summary>
    /// Assumes the caller already holds the write lease and _actionQueueGate, as SyncActionQueue
    /// does.
    /// </summary>
    private List<ActionQueueItem> SyncActionQueueCore(DateTime today)
    {
        var items = LoadActionItems();
        bool changed = false;

        var candidates = new List<ActionQueueItem>();
        candidates.AddRange(GenerateBalanceTransferCandidates(today));
        candidates.AddRange(GenerateMonthlyCloseCandidates(today));
        candidates.AddRange(GenerateSubscriptionCandidates(today));
        candidates.AddRange(GenerateInvoiceCandidates(today));
        candidates.AddRange(GenerateEstimatedTaxCandidates(today));
        candidates.AddRange(GenerateImportFreshnessCandidates(today));
        candidates.AddRange(GenerateBackupCandidates(today));
        candidates.AddRange(GenerateGoalPaceCandidates(today));
        candidates.AddRange(GenerateLoanMaturityCandidates(today));
        candidates.AddRange(GenerateCardPerkCandidates(today));
        candidates.AddRange(GenerateFollowThroughCandidates(today));

        // These keys are taken before the handoff below. The final auto-resolve pass uses them to
        // find rows whose source has vanished.
        var candidateKeys = new HashSet<string>(candidates.Select(c => c.SourceType + "|" + c.SourceId));

        // Cliff episode successor handoff (before key matching of new candidates):
        // if an existing BT queue item still carries the bare stable key and a candidate
        // is a cliff-episode successor of it (stable key + ":d<N>", ":pace" or ":ended"),
        // and no item holds that successor key yet, rewrite the existing item's SourceId
        // to the episode key so the open item persists across the cliff transition
        // instead of double-filing.
        foreach (var item in items)
        {
            // Only balance-transfer rows take part. An example handoff: an existing row keyed
            // "bt:12" would be rekeyed to a candidate "bt:12:d30".
            if (item.SourceType != "BalanceTransfer") continue;
            // BtKeyHasEpisodeSuffix also counts "end" and "closed", so rows on those keys are
            // never rekeyed.
            if (BtKeyHasEpisodeSuffix(item.SourceId)) continue;
            var successor = candidates.FirstOrDefault(c =>
                c.SourceType == "BalanceTransfer"
                && BtKeyIsCliffEpisode(c.SourceId)
                && c.SourceId.StartsWith(item.SourceId + ":", StringComparison.Ordinal));
            if (successor is null) continue;
            // Skips the rewrite when another row already owns the successor key, so two rows never
            // share one key.
            if (items.Any(i => i.SourceType == "BalanceTransfer" && i.SourceId == successor.SourceId)) continue;
            item.SourceId = successor.SourceId;
            changed = true;
        }

        foreach (var c in candidates)
        {
            var existing = items.FirstOrDefault(i => i.SourceType == c.SourceType && i.SourceId == c.SourceId);
            if (existing is null)
            {
                // New ids are one above the current maximum, or 1 for an empty queue.
                c.Id = items.Count == 0 ? 1 : items.Max(i => i.Id) + 1;
                c.Status = "open";
                c.CreatedAt = today;
                c.UpdatedAt = today;
                items.Add(c);
                changed = true;
                continue;
            }

            // Rows closed by the person stay closed and are not refreshed, even while their source
            // still yields a candidate.
            if (existing.Status is "done" or "dismissed") continue;

            // The source produced a candidate again, so an auto-resolved row reopens instead of
            // being filed twice.
            if (existing.Status == "auto-resolved")
            {
                existing.Status = "open";
                existing.ResolvedAt = null;
                existing.ResolutionReason = "";
                existing.UpdatedAt = today;
                changed = true;
            }

            // Snooze expiry is only checked for rows that still have a candidate. A row whose wake
            // date has passed reopens here and then falls through to the field refresh.
            if (existing.Status == "snoozed"
                && existing.SnoozeUntil is not null
                && existing.SnoozeUntil.Value <= today)
            {
                existing.Status = "open";
                existing.SnoozeUntil = null;
                existing.UpdatedAt = today;
                changed = true;
            }

            // Nothing in the content changed. Any status change above has already set changed, so
            // the file is still written.
            if (existing.Reason == c.Reason && existing.Severity == c.Severity
                && existing.DueDate == c.DueDate && existing.Amount == c.Amount
                && existing.PrimaryActionHref == c.PrimaryActionHref)
                continue;

            existing.Reason = c.Reason;
            existing.Severity = c.Severity;
            existing.DueDate = c.DueDate;
            existing.Amount = c.Amount;
            existing.PrimaryActionHref = c.PrimaryActionHref;
            existing.UpdatedAt = today;
            changed = true;
        }

        // Items whose source no longer produces a candidate → move to
        // auto-resolved rather than deleted, so the user still sees them in
        // the Done-recently history with an honest reason.
        foreach (var item in items.Where(i => i.Status is "open" or "snoozed"))
        {
            // Snoozed rows whose source disappeared are auto-resolved too, not only open ones.
            if (candidateKeys.Contains(item.SourceType + "|" + item.SourceId)) continue;

            item.Status = "auto-resolved";
            item.ResolvedAt = today;
            item.ResolutionReason = ComputeAutoResolveReason(item, today);
            item.UpdatedAt = today;
            changed = true;
        }

        // The file is rewritten only when something changed, but the loaded list is returned
        // either way.
        if (changed) WriteActionItems(items, today);
        return items;
    }

    /// <summary>
    /// For example, 1234.4 formats as "$1,234", with no decimals and comma grouping.
    /// </summary>
    private static string Money0(decimal v)
        => "$" + v.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the first entry in BtMilestoneBands, in the array's order, that is at least days.
    /// Returns null when days is above every entry.
    /// </summary>
    private static int? BtMilestoneBand(int days)
    {
        foreach (var band in BtMilestoneBands)
        {
            if (days <= band) return band;
        }
        return null;
    }

    private static bool BtKeyHasEpisodeSuffix(string sourceId)
    {
        // The suffix is the text after the last colon, or the whole id when there is none. "d"
        // followed by at least one digit, such as "d30", counts, but "d" alone does not.
        var suffix = sourceId.Substring(sourceId.LastIndexOf(':') + 1);
        if (suffix is "pace" or "ended" or "end" or "closed") return true;
        return suffix.Length > 1 && suffix[0] == 'd' && suffix.Substring(1).All(char.IsAsciiDigit);
    }

    private static bool BtKeyIsCliffEpisode(string sourceId)
    {
        // Unlike BtKeyHasEpisodeSuffix, this leaves out "end" and "closed", so only band, pace and
        // ended keys can be handoff successors.
        var suffix = sourceId.Substring(sourceId.LastIndexOf(':') + 1);
        if (suffix is "pace" or "ended") return true;
        return suffix.Length > 1 && suffix[0] == 'd' && suffix.Substring(1).All(char.IsAsciiDigit);
    }

    // -------------------------------------------------------------------
    // Candidate builders feeding SyncActionQueueCore.
    // -------------------------------------------------------------------

    private List<ActionQueueItem> GenerateBalanceTransferCandidates(DateTime today)
    {
        var candidates = new List<ActionQueueItem>();
        foreach (var bt in LoadBalanceTransfers())
        {
            // Transfers with no promo end date produce nothing.
            if (bt.PromoEndDate == DateTime.MinValue) continue;

            // Both dates are whole days, so this is an exact day count, negative once the promo
            // has passed.
            int daysLeft = (int)(bt.PromoEndDate.Date - today).TotalDays;
            var card = !string.IsNullOrWhiteSpace(bt.ToCardName) ? bt.ToCardName : "card …" + bt.ToCardLast4;

            if (bt.IsDone)
            {
                // Paid-off transfers need a positive BTId because their keys are built from it.
                if (bt.BTId <= 0) continue;
                if (daysLeft > 0 && bt.FreedMonthlyEstimate > 0m)
                {
                    // 100 days left gives 100/30.4375 ≈ 3.29, rounded to 3 months. 10 days left
                    // rounds to 0 and is raised to 1.
                    int promoMonthsLeft = Math.Max(1, (int)Math.Round(daysLeft / 30.4375m));
                    candidates.Add(new ActionQueueItem
                    {
                        SourceType = "BalanceTransfer",
                        SourceId = $"bt:{bt.BTId}:closed",
                        Reason = $"{card} is paid off with about {promoMonthsLeft} month{(promoMonthsLeft == 1 ? "" : "s")} of promo left — roughly {Money0(bt.FreedMonthlyEstimate)}/mo of paydown money is freed up. The page lists places it could work next.",
                        Severity = "review",
                        DueDate = bt.PromoEndDate.Date,
                        Amount = Math.Round(bt.FreedMonthlyEstimate, 2),
                        PrimaryActionHref = $"/BalanceTransfers#bt-{bt.BTId}-closeout",
                    });
                }
                else if (daysLeft <= 0 && daysLeft >= -35)
                {
                    // Covers a promo that ended up to 35 days ago: -35 still qualifies and -36
                    // does not. A paid-off transfer with promo time left but no freed estimate
                    // yields nothing.
                    candidates.Add(new ActionQueueItem
                    {
                        SourceType = "BalanceTransfer",
                        SourceId = $"bt:{bt.BTId}:end",
                        Reason = $"{card}: the 0% promo ended {bt.PromoEndDate:MMM d} with the balance cleared — a quick statement check confirms no trailing or deferred interest posted.",
                        Severity = "review",
                        DueDate = bt.PromoEndDate.Date,
                        PrimaryActionHref = $"/BalanceTransfers#bt-{bt.BTId}",
                    });
                }
                // Paid-off transfers never reach the pace and milestone logic below.
                continue;
            }

            decimal monthsLeft = daysLeft / 30.4375m;
            // For a 3,000 balance with 152 days left, monthsLeft is about 4.99, which gives about
            // $601/mo.
            decimal monthlyToClear = monthsLeft > 0m ? bt.CurrentBalance / monthsLeft : 0m;
            decimal paceGap = 0m;
            double promoDays = (bt.PromoEndDate.Date - bt.TransferDate.Date).TotalDays;
            decimal startBalance = bt.Amount + bt.Fee;
            // Pace is judged only after 14 days with a known transfer date. paceGap is percent
            // paid minus percent of promo elapsed: from 5,000 down to 4,000 is 20% paid, and 180
            // of 360 days is 50% elapsed, so the gap is -30.
            if (bt.TransferDateKnown
                && (today - bt.TransferDate.Date).TotalDays >= 14
                && startBalance > 0m
                && promoDays > 0)
            {
                decimal paidPct = (startBalance - bt.CurrentBalance) / startBalance * 100m;
                decimal elapsedPct = (decimal)((today - bt.TransferDate.Date).TotalDays / promoDays * 100);
                paceGap = paidPct - elapsedPct;
            }

            string episode, severity, reason;
            // Once the end date has passed the item is always urgent, whatever the pace.
            if (daysLeft < 0)
            {
                episode = "ended";
                severity = "urgent";
                reason = $"The 0% promo on {card} ended {bt.PromoEndDate:MMM d} — the remaining {Money0(bt.CurrentBalance)} accrues at {bt.PostPromoAPR.ToString("0.##", CultureInfo.InvariantCulture)}% now.";
            }
            else
            {
                var band = BtMilestoneBand(daysLeft);
                // With no milestone band and pace no more than 5 points behind, no item is raised.
                if (band is null && paceGap >= -5m) continue;
                // The key changes when the band changes. The previous band's row then stops
                // matching any candidate and is auto-resolved by the sync.
                episode = band is not null ? $"d{band.Value}" : "pace";

                // Under 60 days, or more than 15 points behind pace, makes the item urgent. The
                // gap of -30 in the example above would qualify.
                if (daysLeft < 60 || paceGap < -15m)
                {
                    severity = "urgent";
                    // The wording depends on the time left: ends today, under one month, or
                    // longer.
                    if (daysLeft == 0)
                        reason = card + ": the 0% promo ends today — " + Money0(bt.CurrentBalance) + " remaining.";
                    else if (monthsLeft < 1m)
                        reason = $"{card}: {daysLeft} day{(daysLeft == 1 ? "" : "s")} left on the 0% promo — clearing the remaining {Money0(bt.CurrentBalance)} before {bt.PromoEndDate:MMM d} keeps it interest-free.";
                    else
                        reason = $"{card}: {daysLeft} days left on the 0% promo, {Money0(bt.CurrentBalance)} to go — about {Money0(monthlyToClear)}/mo clears it by the deadline.";
                }
                else if (daysLeft < CardPromoAttentionDays || paceGap < -5m)
                {
                    // Between 60 days and CardPromoAttentionDays, or 5 to 15 points behind pace,
                    // gives a warning.
                    severity = "warn";
                    reason = $"{card}: {daysLeft} days left on the 0% promo, {Money0(bt.CurrentBalance)} remaining (≈{Money0(monthlyToClear)}/mo to clear by the deadline).";
                }
                else
                {
                    severity = "review";
                    reason = $"{card}: about {daysLeft} days left on the 0% promo — {Money0(bt.CurrentBalance)} remaining (≈{Money0(monthlyToClear)}/mo clears it in time).";
                }
            }

            // Without a BTId the key falls back to card digits and promo month, so it stays
            // distinct per promo.
            var sourceId = bt.BTId > 0
                ? $"bt:{bt.BTId}:{episode}"
                : $"bt:{bt.ToCardLast4}:{bt.PromoEndDate:yyyy-MM}:{episode}";
            candidates.Add(new ActionQueueItem
            {
                SourceType = "BalanceTransfer",
                SourceId = sourceId,
                Reason = reason,
                Severity = severity,
                DueDate = bt.PromoEndDate.Date,
                Amount = bt.CurrentBalance,
                PrimaryActionHref = $"/BalanceTransfers#bt-{bt.BTId}",
            });
        }
        return candidates;
    }

    private List<ActionQueueItem> GenerateMonthlyCloseCandidates(DateTime today)
    {
        var candidates = new List<ActionQueueItem>();
        // Closing prompts start only from day 20 of the month.
        if (today.Day < 20) return candidates;   // not close time
        if (LoadAccounts().Count == 0) return candidates; // no accounts yet — nothing to close

        var monthStart = new DateTime(today.Year, today.Month, 1);
        var mine = LoadAccountBalances()
            .Where(b => b.Source == "Monthly close")
            .ToList();

        // At least one earlier monthly-close snapshot is required, so someone who has never closed
        // is not prompted.
        if (!mine.Any(b => b.AsOfDate < monthStart)) return candidates; // no prior close
        if (mine.Any(b => b.AsOfDate >= monthStart)) return candidates; // closed this month

        // Due on the last day of the current month, for example the 30th in a 30-day month.
        var dueDate = monthStart.AddMonths(1).AddDays(-1);
        // The key is per month, so next month's candidate is a new row, and this one auto-resolves
        // once a close is recorded or the month ends.
        candidates.Add(new ActionQueueItem
        {
            SourceType = "MonthlyClose",
            SourceId = $"close:{today:yyyy-MM}",
            Reason = $"No {today:MMMM} close yet — a balance snapshot keeps the trend charts and net worth current.",
            Severity = "review",
            DueDate = dueDate,
            PrimaryActionHref = "/MonthlyClose",
        });
        return candidates;
    }
}
