/*
 * Builds candidate items for an action queue from balance transfers, monthly close snapshots,
 * subscriptions, invoices, estimated taxes, transaction imports, backups, goals and loans. Each
 * generator takes only the caller's today and reads data through the class's loaders and file
 * helpers. It returns its own list of ActionQueueItem, each with a SourceType, a SourceId key, a
 * severity of "review", "warn" or "urgent", a link and usually a due date. Each SourceId encodes
 * the entity and often the episode or date, so a condition keeps one key while it lasts and a new
 * episode gets a new key.
 */
using ZenviVia;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    // Balance-transfer source ids end in the episode key: "pace", "ended", or a "dN" milestone band.
    private static bool BtKeyIsCliffEpisode(string sourceId)
    {
        // Takes the text after the last ':'; with no ':' LastIndexOf gives -1, so the whole id is
        // used. For example "bt:12:d30" and "bt:12:ended" match, while "bt:12:closed" and
        // "bt:12:end" do not, because they are the paid-off keys built below.
        var episode = sourceId[(sourceId.LastIndexOf(':') + 1)..];
        return episode is "pace" or "ended" || (episode.Length > 1 && episode[0] == 'd'
            && episode[1..].All(char.IsAsciiDigit));
    }

    /// <summary>
    /// Yields at most one item per transfer: a paid-off closeout or end check, an ended-promo item,
    /// or a milestone or off-pace reminder. Transfers whose promo end date is DateTime.MinValue are
    /// skipped.
    /// </summary>
    private List<ActionQueueItem> GenerateBalanceTransferCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        foreach (var bt in LoadBalanceTransfers())
        {
            if (bt.PromoEndDate == DateTime.MinValue) continue; // no promo end date, nothing to cliff against
            // Positive days means the promo is still running, zero means it ends today, and
            // negative means it has ended.
            var days = (int)(bt.PromoEndDate.Date - today).TotalDays;
            var bal = bt.CurrentBalance;
            var label = !string.IsNullOrWhiteSpace(bt.ToCardName) ? bt.ToCardName! : "card …" + bt.ToCardLast4;
            // Fractional months, for example 61 days gives about 2.0 and 31 days about 1.02.
            var monthsLeft = days / 30.4375m;
            // With no time left, the monthly figure falls back to 0 rather than dividing by zero
            // or a negative count.
            var monthlyNeeded = monthsLeft > 0 ? bal / monthsLeft : 0m;
            // Despite its name, this is the full promo length in days, from transfer date to promo
            // end.
            var elapsed = (double)(bt.PromoEndDate.Date - bt.TransferDate.Date).TotalDays;
            var principal = bt.Amount + bt.Fee;
            decimal curBehind = 0m;
            if (principal > 0 && elapsed > 0)
            {
                // Percent of principal already repaid minus percent of the promo already elapsed.
                // For example, 10,000 principal with 7,000 left is 30% paid; 180 of 360 days is
                // 50% elapsed, so curBehind is -20. Negative means behind a straight-line payoff.
                var expected = (principal - bal) / principal * 100m;
                var actual = (decimal)((today - bt.TransferDate.Date).TotalDays / elapsed * 100.0);
                curBehind = expected - actual;
            }

            // A paid-off transfer: with promo time left, point at the monthly money it frees up;
            // shortly after the promo ends, suggest a statement check for trailing interest.
            if (bt.IsDone)
            {
                // Only saved transfers with days remaining and a positive freed estimate get the
                // closeout item. If days is 0 or less, control falls to the end-check branch.
                if (bt.BTId > 0 && days > 0 && bt.FreedMonthlyEstimate > 0m)
                {
                    // Rounds to whole months but never shows fewer than one. For example, 10 days
                    // gives 0.33, which rounds to 0 and is lifted to 1.
                    var monthsWorthFreed = Math.Max(1, (int)Math.Round(days / 30.4375m));
                    items.Add(new ActionQueueItem
                    {
                        SourceType = "BalanceTransfer",
                        SourceId = $"bt:{bt.BTId}:closed",
                        Reason = $"{label} is paid off with about {monthsWorthFreed} month{(monthsWorthFreed == 1 ? "" : "s")} of promo left — roughly {Money0(bt.FreedMonthlyEstimate)}/mo of paydown money is freed up. The page lists places it could work next.",
                        Severity = "review",
                        DueDate = bt.PromoEndDate.Date,
                        Amount = Math.Round(bt.FreedMonthlyEstimate, 2),
                        PrimaryActionHref = $"/BalanceTransfers#bt-{bt.BTId}-closeout"
                    });
                }
                else if (bt.BTId > 0 && days <= 0 && days >= -35)
                {
                    items.Add(new ActionQueueItem
                    {
                        SourceType = "BalanceTransfer",
                        SourceId = $"bt:{bt.BTId}:end",
                        Reason = $"{label}: the 0% promo ended {bt.PromoEndDate:MMM d} with the balance cleared — a quick statement check confirms no trailing or deferred interest posted.",
                        Severity = "review",
                        DueDate = bt.PromoEndDate.Date,
                        PrimaryActionHref = $"/BalanceTransfers#bt-{bt.BTId}"
                    });
                }
                // Paid-off transfers never reach the ended or pace logic below.
                continue;
            }

            string episodeKey;
            string severity;
            string reason;
            if (days < 0)
            {
                episodeKey = "ended";
                severity = "urgent";
                reason = $"The 0% promo on {label} ended {bt.PromoEndDate:MMM d} — the remaining {Money0(bal)} accrues at {bt.PostPromoAPR.ToString("0.##", CultureInfo.InvariantCulture)}% now.";
            }
            else
            {
                // A null band together with a pace no worse than -5 points means there is nothing
                // to flag, so the transfer is skipped.
                int? band = BtMilestoneBand(days);
                if (band == null && curBehind >= -5m) continue;

                // Each milestone band and the off-pace case is its own episode key, so each fires once.
                episodeKey = band.HasValue ? $"d{band}" : "pace";
                // Near the promo end, or well behind a linear payoff pace, this is urgent.
                if (days < FireDrillStaleBalanceDays || curBehind < -15m)
                {
                    severity = "urgent";
                    // Three wordings. Day zero gets its own line; at 31 or more days monthsLeft is
                    // at least 1 and the monthly amount is shown; otherwise only the day count
                    // appears.
                    reason = days == 0
                        ? label + ": the 0% promo ends today — " + Money0(bal) + " remaining."
                        : monthsLeft >= 1
                            ? $"{label}: {days} days left on the 0% promo, {Money0(bal)} to go — about {Money0(monthlyNeeded)}/mo clears it by the deadline."
                            : $"{label}: {days} day{(days == 1 ? "" : "s")} left on the 0% promo — clearing the remaining {Money0(bal)} before {bt.PromoEndDate:MMM d} keeps it interest-free.";
                }
                else if (days < 120 || curBehind < -5m)
                {
                    severity = "warn";
                    reason = $"{label}: {days} days left on the 0% promo, {Money0(bal)} remaining (≈{Money0(monthlyNeeded)}/mo to clear by the deadline).";
                }
                else
                {
                    severity = "review";
                    reason = $"{label}: about {days} days left on the 0% promo — {Money0(bal)} remaining (≈{Money0(monthlyNeeded)}/mo clears it in time).";
                }
            }

            // Unsaved transfers (BTId 0 or less) are keyed by card last four and promo month
            // instead, so each still gets a distinct, stable key.
            var sourceId = bt.BTId > 0
                ? $"bt:{bt.BTId}:{episodeKey}"
                : $"bt:{bt.ToCardLast4}:{bt.PromoEndDate:yyyy-MM}:{episodeKey}";

            items.Add(new ActionQueueItem
            {
                SourceType = "BalanceTransfer",
                SourceId = sourceId,
                Reason = reason,
                Severity = severity,
                DueDate = bt.PromoEndDate.Date,
                Amount = bal,
                PrimaryActionHref = $"/BalanceTransfers#bt-{bt.BTId}"
            });
        }
        return items;
    }

    /// <summary>
    /// Monthly close reminder: from the 20th of the month on, once accounts exist and an earlier
    /// month has a "Monthly close" balance snapshot, while no such snapshot dates in the current
    /// month. Due at month end, severity "review".
    /// </summary>
    private List<ActionQueueItem> GenerateMonthlyCloseCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        // Nothing is queued before the 20th, whatever the snapshot state.
        if (today.Day < 20) return items;
        if (LoadAccounts().Count == 0) return items; // no accounts, nothing to close
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var closeSnapshots = LoadAccountBalances()
            .Where(b => b.Source == "Monthly close").ToList();
        if (!closeSnapshots.Any(b => b.AsOfDate < monthStart)) return items; // nothing to close INTO yet
        if (closeSnapshots.Any(b => b.AsOfDate >= monthStart)) return items; // this month is closed
        // The last day of the current month; for example, any day from the 20th of February in a
        // leap year gives Feb 29.
        var due = monthStart.AddMonths(1).AddDays(-1);
        items.Add(new ActionQueueItem
        {
            SourceType = "MonthlyClose",
            SourceId = $"close:{today:yyyy-MM}",
            Reason = $"No {today:MMMM} close yet — a balance snapshot keeps the trend charts and net worth current.",
            Severity = "review",
            DueDate = due,
            PrimaryActionHref = "/MonthlyClose"
        });
        return items;
    }

    /// <summary>
    /// Only active subscriptions with a promo end or cancel-by date close to today can produce an
    /// item, with at most one per subscription.
    /// </summary>
    private List<ActionQueueItem> GenerateSubscriptionCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        foreach (var sub in LoadSubscriptions())
        {
            if (!string.Equals(sub.Status, "Active", StringComparison.OrdinalIgnoreCase)) continue;
            DateTime? promoDate = null;
            string? promoReason = null;
            if (sub.PromoEndDate.HasValue)
            {
                var promoDays = (int)(sub.PromoEndDate.Value.Date - today).TotalDays;
                // The promo window reaches 3 days into the past, so a just-ended promo is still
                // reported using the past-tense wording.
                if (promoDays >= -3 && promoDays <= 30)
                {
                    promoDate = sub.PromoEndDate.Value.Date;
                    promoReason = promoDays < 0
                        ? $"{sub.Merchant}: the promo price ended {promoDate:MMM d} — billing is {Money0(sub.PostPromoPrice)}/{sub.BillingCycle.ToLowerInvariant()} now."
                        : $"{sub.Merchant}: the promo price ends {promoDate:MMM d} — billing moves to {Money0(sub.PostPromoPrice)}/{sub.BillingCycle.ToLowerInvariant()} after that.";
                }
            }
            DateTime? cancelDate = null;
            string? cancelReason = null;
            if (sub.CancelByDate.HasValue)
            {
                var cancelDays = (int)(sub.CancelByDate.Value.Date - today).TotalDays;
                // Unlike promos, cancel-by dates that have already passed are dropped.
                if (cancelDays >= 0 && cancelDays <= 30)
                {
                    cancelDate = sub.CancelByDate.Value.Date;
                    cancelReason = $"{sub.Merchant}: the cancel-by date is {cancelDate:MMM d} ({cancelDays} days out).";
                }
            }
            // When both dates apply, the earlier one wins (cancel-by on a tie); one candidate per subscription.
            var eventDate = cancelDate.HasValue && (promoDate == null || cancelDate.Value <= promoDate.Value) ? cancelDate : promoDate;
            // Uses the same condition as the line above, so the date and its reason always come
            // from the same source. For example, promo in 10 days and cancel-by in 12 picks the
            // promo.
            var eventReason = cancelDate.HasValue && (promoDate == null || cancelDate.Value <= promoDate.Value) ? cancelReason : promoReason;
            if (!eventDate.HasValue || eventReason == null) continue;
            // Skip a subscription reviewed within 35 days before the event.
            if (sub.LastReviewedDate.HasValue && sub.LastReviewedDate.Value.Date >= eventDate.Value.AddDays(-35)) continue;
            // This is negative for a promo that ended up to 3 days ago, which also falls under the
            // 7-day warn threshold.
            var daysAway = (int)(eventDate.Value - today).TotalDays;
            items.Add(new ActionQueueItem
            {
                SourceType = "Subscription",
                SourceId = $"sub:{sub.SubscriptionId}",
                Reason = eventReason,
                Severity = daysAway <= 7 ? "warn" : "review",
                DueDate = eventDate,
                Amount = sub.PostPromoPrice > 0 ? sub.PostPromoPrice : null,
                PrimaryActionHref = $"/Subscriptions#sub-{sub.SubscriptionId}"
            });
        }
        return items;
    }

    // Sent or partially paid invoices past their due date; more than 14 days late warns.
    private List<ActionQueueItem> GenerateInvoiceCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        foreach (var inv in LoadInvoicesForQueue())
        {
            // Only records flagged as invoices are considered. Statuses other than Sent or Partial
            // are skipped.
            if (!inv.IsInvoice) continue;
            if (!string.Equals(inv.Status, "Sent", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(inv.Status, "Partial", StringComparison.OrdinalIgnoreCase)) continue;
            // The due date must be strictly before today, so daysLate is at least 1. For example,
            // 14 days late stays "review" and 15 warns.
            if (inv.DueDate == null || inv.DueDate.Value.Date >= today) continue;
            var daysLate = (int)(today - inv.DueDate.Value.Date).TotalDays;
            var lateLabel = daysLate == 1 ? "1 day" : $"{daysLate} days";
            var balance = inv.Balance;
            items.Add(new ActionQueueItem
            {
                SourceType = "Invoice",
                SourceId = "inv:" + inv.Id,
                Reason = $"Invoice #{inv.Number} to {inv.ClientName}: {Money0(balance)} balance was due {inv.DueDate.Value:MMM d} — {lateLabel} past due.",
                Severity = daysLate > 14 ? "warn" : "review",
                DueDate = inv.DueDate.Value.Date,
                Amount = balance,
                PrimaryActionHref = "/Invoices?view=" + inv.Id + "#view"
            });
        }
        return items;
    }

    /// <summary>
    /// Reads invoices.json directly and normalizes each invoice through InvoiceService before
    /// returning it. A missing file gives an empty list.
    /// </summary>
    private List<Invoice> LoadInvoicesForQueue()
    {
        try
        {
            if (!DataFileExists("invoices.json")) return new List<Invoice>();
            var store = JsonSerializer.Deserialize<InvoiceStore>(ReadDataText("invoices.json"));
            var invoices = store?.Invoices ?? new List<Invoice>();
            foreach (var invoice in invoices) InvoiceService.NormalizeInvoice(invoice);
            return invoices;
        }
        catch
        {
            // Any read, parse or normalize failure yields an empty list, so the queue is built
            // without invoice items rather than failing.
            return new List<Invoice>();
        }
    }

    // Federal quarterly estimated-tax reminders, only for households that pay quarterly estimates.
    // A deadline stays flagged until a payment in an estimated-tax category is recorded in the
    // 60 days before it.
    private List<ActionQueueItem> GenerateEstimatedTaxCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        // Households that don't pay quarterly estimates get no tax items at all.
        if (!PaysQuarterlyEstimatedTaxes()) return items;

        // Last year's deadlines are included so a still-unpaid prior-year quarter stays visible.
        var deadlines = new List<(int Year, string Label, DateTime DueDate)>();
        foreach (var d in GetQuarterlyEstimatedTaxDeadlines(today.Year - 1))
            deadlines.Add((today.Year - 1, d.Label, d.DueDate));
        foreach (var d in GetQuarterlyEstimatedTaxDeadlines(today.Year))
            deadlines.Add((today.Year, d.Label, d.DueDate));

        // The earliest deadline on or after today. Deadlines are loaded for both last year and
        // this year.
        var next = deadlines.Where(d => d.DueDate >= today).OrderBy(d => d.DueDate).First();
        // Only the single most recent passed deadline is checked; older passed quarters are not.
        // When none has passed, FirstOrDefault gives the default tuple, whose DueDate is
        // DateTime.MinValue.
        var lastUnpaid = deadlines.Where(d => d.DueDate < today).OrderByDescending(d => d.DueDate).FirstOrDefault();
        // The default-date test separates "no passed deadline" from a real one.
        if (lastUnpaid.DueDate != default && !HasEstimatedTaxPaymentInWindow(lastUnpaid.DueDate, today))
        {
            items.Add(new ActionQueueItem
            {
                SourceType = "BusinessTax",
                SourceId = $"esttax:{lastUnpaid.DueDate:yyyy-MM-dd}",
                Reason = $"{lastUnpaid.Label} estimated taxes: the {lastUnpaid.DueDate:MMM d} federal deadline has passed with no estimated-tax payment recorded. The next deadline is {next.DueDate:MMM d} ({next.Label}).",
                Severity = "urgent",
                DueDate = lastUnpaid.DueDate.Date,
                PrimaryActionHref = "/Business#estimated-tax"
            });
        }
        // Whole days until the next deadline, with 0 meaning it is due today.
        var daysAway = (int)(next.DueDate.Date - today).TotalDays;
        // An upcoming deadline is queued only within MatchWindowPaidDays of it, and only while no
        // qualifying payment is found in its window.
        if (daysAway > MatchWindowPaidDays || HasEstimatedTaxPaymentInWindow(next.DueDate, today)) return items;

        var when = daysAway == 1 ? "tomorrow" : daysAway == 0 ? "today" : $"in {daysAway} days";
        var reason = $"{next.Label} estimated taxes: the federal deadline is {next.DueDate:MMM d} ({when}) and no estimated-tax payment is recorded yet this quarter.";
        decimal? remaining = null;
        // An amount is shown only when the safe-harbor inputs exist and the result says estimates
        // are required; otherwise Amount stays null.
        var safeHarbor = GetEstimatedTaxSafeHarbor(next.Year);
        if (safeHarbor.HasInputs && safeHarbor.Result.EstimatesRequired)
        {
            var jar = GetEstimatedTaxJar(next.Year, safeHarbor.Result.RequiredAnnualPayment, computeRemaining: true);
            reason += $" You've set aside {Money0(jar.PaidToDate)} of your {Money0(jar.Target)} penalty-safe target so far.";
            remaining = jar.Remaining;
        }
        items.Add(new ActionQueueItem
        {
            SourceType = "BusinessTax",
            SourceId = $"esttax:{next.DueDate:yyyy-MM-dd}",
            Reason = reason,
            Severity = daysAway <= 7 ? "warn" : "review",
            DueDate = next.DueDate.Date,
            Amount = remaining,
            PrimaryActionHref = "/Business#estimated-tax"
        });
        return items;
    }

    /// <summary>
    /// Scans transactions.csv and returns true at the first nonzero row in the federal or state
    /// estimated-tax category. The row must fall between 60 days before the deadline and today.
    /// </summary>
    private bool HasEstimatedTaxPaymentInWindow(DateTime deadline, DateTime today)
    {
        var (fedId, stateId) = ResolveEstimatedTaxCategoryIds();
        // With neither category configured, no payment can match, so every checked deadline counts
        // as unpaid.
        if (string.IsNullOrEmpty(fedId) && string.IsNullOrEmpty(stateId)) return false;
        // The window ends at today, not at the deadline, so for a passed deadline a late payment
        // made after it still counts.
        var start = deadline.AddDays(-60);
        foreach (var row in ReadCsv("transactions.csv"))
        {
            // Rows with unparseable dates are skipped rather than failing the scan.
            if (!DateTime.TryParse(row.GetValueOrDefault("Date"), out var date)) continue;
            if (date < start || date > today) continue;
            var categoryId = row.GetValueOrDefault("CategoryId", "");
            // An empty configured id is ignored, so rows with an empty CategoryId never match it.
            if (!(!string.IsNullOrEmpty(fedId) && categoryId == fedId)
                && !(!string.IsNullOrEmpty(stateId) && categoryId == stateId)) continue;
            if (ParseMoney(row.GetValueOrDefault("Amount")) == 0m) continue; // zero-amount row
            return true;
        }
        return false;
    }

    /// <summary>
    /// Queues one item when the newest dated transaction is more than 45 days old; over 90 days
    /// warns.
    /// </summary>
    private List<ActionQueueItem> GenerateImportFreshnessCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        // Undated transactions (DateTime.MinValue) are excluded so they can't count as the newest.
        var dates = LoadTransactions().Where(t => t.Date > DateTime.MinValue).Select(t => t.Date.Date).ToList();
        if (dates.Count == 0) return items;
        var newest = dates.Max();
        var daysBack = (int)(today - newest).TotalDays;
        if (daysBack <= 45) return items;
        items.Add(new ActionQueueItem
        {
            SourceType = "ImportFreshness",
            SourceId = $"import:{newest:yyyy-MM-dd}",
            Reason = $"Newest transaction is {newest:MMM d} — {daysBack} days back; forward runway and actual-vs-plan reads depend on a fresher import check.",
            Severity = daysBack > 90 ? "warn" : "review",
            PrimaryActionHref = "/Import#import-coverage"
        });
        return items;
    }

    // A backup reminder, only once the household has real data to protect: accounts exist and at
    // least 25 transactions are on file. Fires when the newest backup zip is more than 35 days
    // old, or when there is no backup at all.
    private List<ActionQueueItem> GenerateBackupCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        if (LoadAccounts().Count == 0) return items;                      // empty dataset: nothing to protect
        if (LoadTransactions().Count < 25) return items;                  // pre-import: no backup reminder yet
        DateTime? newest = null;
        try
        {
            // Backups are looked for as .zip files in a backups folder under the data folder.
            var folder = Path.Combine(DataFolder, "backups");
            if (Directory.Exists(folder))
            {
                var zips = Directory.EnumerateFiles(folder, "*.zip").ToList();
                if (zips.Count > 0)
                    newest = zips.Max(f => File.GetLastWriteTime(f)).Date;
            }
        }
        catch { }
        if (newest != null)
        {
            var overdue = (int)(today - newest.Value).TotalDays;
            // Backups 35 days old or less need no reminder. For example, 36 days gives "review"
            // and 91 gives "warn".
            if (overdue <= 35) return items;
            items.Add(new ActionQueueItem
            {
                SourceType = "Backup",
                SourceId = $"backup:{newest:yyyy-MM-dd}",
                Reason = $"Last backup was {newest:MMM d} — {overdue} days of changes since then are in no backup.",
                Severity = overdue > 90 ? "warn" : "review",
                PrimaryActionHref = "/Backup"
            });
        }
        else
        {
            items.Add(new ActionQueueItem
            {
                SourceType = "Backup",
                SourceId = "backup:never",
                Reason = "No backup yet — one zip from the Backup page protects the whole data folder.",
                Severity = "review",
                PrimaryActionHref = "/Backup"
            });
        }
        return items;
    }

    // Goals with a target date and amount: a passed target date on an incomplete goal, or a
    // recent pace that misses the target by at least $25/mo, queues a review.
    private List<ActionQueueItem> GenerateGoalPaceCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        // Progress figures (pace, required monthly amount, projection) come from
        // ComputeGoalProgresses for the same today.
        foreach (var p in ComputeGoalProgresses(today: today))
        {
            var goal = p.Goal;
            if (goal.Archived || p.IsComplete) continue;
            if (!goal.TargetDate.HasValue || goal.TargetAmount <= 0) continue;
            var targetDate = goal.TargetDate.Value.Date;
            // A target date of today counts as passed.
            if (targetDate <= today)
            {
                items.Add(new ActionQueueItem
                {
                    SourceType = "Goal",
                    SourceId = $"goal:{goal.GoalId}:{targetDate:yyyy-MM}",
                    Reason = $"{goal.Name}: the {targetDate:MMM d} target date has passed at {Math.Round(p.PercentComplete)}% — {Money0(p.Remaining)} to go.",
                    Severity = "review",
                    DueDate = targetDate,
                    Amount = p.Remaining,
                    PrimaryActionHref = $"/Goals#goal-{goal.GoalId}"
                });
                continue;
            }
            if (p.IsOnTrack || p.MonthlyRequired <= 0) continue;
            // For example, 400/mo required against a 350/mo pace gives a gap of 50 and is queued;
            // a 380 pace gives 20 and is skipped.
            var gap = p.MonthlyRequired - p.MonthlyPace;
            if (gap < 25m) continue; // rounding noise — don't nudge
            var path = p.ProjectedCompletionDate.HasValue
                ? $"lands {p.ProjectedCompletionDate.Value:MMM yyyy} at the recent {Money0(p.MonthlyPace)}/mo pace"
                : $"isn't moving at the recent {Money0(p.MonthlyPace)}/mo pace";
            items.Add(new ActionQueueItem
            {
                SourceType = "Goal",
                SourceId = $"goal:{goal.GoalId}:{targetDate:yyyy-MM}",
                Reason = $"{goal.Name}: the {Money0(goal.TargetAmount)} target {path} — about +{Money0(gap)}/mo reaches it by {targetDate:MMM yyyy}.",
                Severity = "review",
                DueDate = targetDate,
                Amount = p.Remaining,
                PrimaryActionHref = $"/Goals#goal-{goal.GoalId}"
            });
        }
        return items;
    }

    // Loans maturing within 36 months get a queue item; 18 months or less is urgent.
    // One key per loan: `loan:{accountId}`.
    private List<ActionQueueItem> GenerateLoanMaturityCandidates(DateTime today)
    {
        var items = new List<ActionQueueItem>();
        foreach (var loan in LoadLoans())
        {
            if (!loan.MaturityDate.HasValue) continue;
            // A calendar-month difference that ignores the day of the month. For example, today in
            // November and maturity in March next year gives 12 - 8 = 4. Matured loans clamp to 0
            // and so count as urgent.
            var months = Math.Max(0, (loan.MaturityDate.Value.Year - today.Year) * 12
                + (loan.MaturityDate.Value.Month - today.Month));
            if (months > 36) continue;
            string severity;
            if (months <= 18)
            {
                severity = "urgent";
            }
            else
            {
                severity = "warn";
            }
            // Falls back to "Loan {id}" when no account matches the loan's AccountId.
            var acctName = LoadAccounts().FirstOrDefault(a => a.AccountId == loan.AccountId)?.AccountName
                ?? $"Loan {loan.AccountId}";
            items.Add(new ActionQueueItem
            {
                SourceType = "Loan",
                SourceId = $"loan:{loan.AccountId}",
                Reason = $"{acctName}: the loan matures {loan.MaturityDate:MMM yyyy} ({months} months out) — {Money0(loan.MonthlyPayment)}/mo P&I until then.",
                Severity = severity,
                DueDate = loan.MaturityDate.Value.Date,
                PrimaryActionHref = $"/Loans#loan-{loan.AccountId}"
            });
        }
        return items;
    }
}
