/*
 * Builds the candidate items for the action queue from subscriptions, overdue invoices, federal
 * quarterly estimated taxes, import staleness, backups, goal pace, loan maturity, card perks and
 * follow-through rules. Each generator takes the caller's today, loads its own data through other
 * DataService members, filters it against day or month thresholds and returns new ActionQueueItem
 * objects carrying a reason sentence, a severity of "urgent", "warn" or "review", an optional due
 * date and amount, and a link. SourceId is the item's key; many keys embed a date or month, so a
 * new occurrence of the same source gets a new key. The estimated-tax path asks
 * EstimatedTaxDeadlineStatus for each deadline's state, which reads an allocated installment row
 * when safe-harbor inputs exist and otherwise falls back to a 60-day payment-window check.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;
public partial class DataService
{
    /// <summary>
    /// Lists a card for each active subscription whose attention date is known and whose review has
    /// not been acknowledged as of today, worded by the kind of attention due.
    /// </summary>
    private List<ActionQueueItem> GenerateSubscriptionCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        foreach (Subscription subscription in LoadSubscriptions())
        {
            // The status match ignores case, so "active" and "ACTIVE" also pass; any other status
            // is skipped.
            if (!string.Equals(subscription.Status, "Active", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A null reference date means nothing needs attention as of today, and an acknowledged
            // review silences the card until the subscription's own rules report otherwise.
            DateTime? referenceDate = subscription.AttentionReferenceDateAsOf(today);
            if (referenceDate is null || subscription.ReviewAcknowledgedAsOf(today))
            {
                continue;
            }

            // Casting TotalDays to int truncates toward zero, so 6.9 days reads as 6; the value is
            // negative once the reference date has passed, which the promo wording below relies
            // on.
            int days = (int)(referenceDate.Value - today).TotalDays;
            SubscriptionAttentionKind? kind = subscription.AttentionKindAsOf(today);
            // Any kind other than CancelBy and Renewal, including a null kind, takes the promo
            // wording, which chooses past or future tense from the sign of days.
            string reason = kind switch
            {
                SubscriptionAttentionKind.CancelBy =>
                    $"{subscription.Merchant}: the cancel-by date is {referenceDate:MMM d} ({days} days out).",
                SubscriptionAttentionKind.Renewal =>
                    subscription.RenewalPriceOn(referenceDate.Value) is decimal renewalPrice
                        ? $"{subscription.Merchant}: the {subscription.RenewalCycleLabel} renewal is {referenceDate:MMM d} ({days} days out) at {Money0(renewalPrice)}."
                        : $"{subscription.Merchant}: the {subscription.RenewalCycleLabel} renewal is {referenceDate:MMM d} ({days} days out), still at the promo price, which isn't recorded.",
                _ => days < 0
                    ? $"{subscription.Merchant}: the promo price ended {referenceDate:MMM d} — billing is {Money0(subscription.PostPromoPrice)}/{subscription.BillingCycle.ToLowerInvariant()} now."
                    : $"{subscription.Merchant}: the promo price ends {referenceDate:MMM d} — billing moves to {Money0(subscription.PostPromoPrice)}/{subscription.BillingCycle.ToLowerInvariant()} after that.",
            };
            // The amount is the renewal price for renewals and the post-promo price otherwise; a
            // null or non-positive value is stored as null, because a null compared with 0m is
            // false.
            decimal? candidateAmount = kind == SubscriptionAttentionKind.Renewal
                ? subscription.RenewalPriceOn((DateTime)referenceDate!)
                : subscription.PostPromoPrice;
            // Renewal keys include the renewal date, so each renewal is a separate item; every
            // other kind reuses one key per subscription. Severity is "warn" at 7 days or fewer,
            // which also covers dates already passed.
            candidates.Add(new ActionQueueItem
            {
                SourceType = "Subscription",
                SourceId = kind == SubscriptionAttentionKind.Renewal
                    ? $"sub:{subscription.SubscriptionId}:renewal:{referenceDate:yyyy-MM-dd}"
                    : $"sub:{subscription.SubscriptionId}",
                Reason = reason,
                Severity = days <= 7 ? "warn" : "review",
                DueDate = referenceDate,
                Amount = candidateAmount > 0m ? candidateAmount : null,
                PrimaryActionHref = $"/Subscriptions#sub-{subscription.SubscriptionId}",
            });
        }

        return candidates;
    }

    /// <summary>
    /// Lists every sent or partly paid invoice whose due date is strictly before today as a
    /// past-due item carrying its balance.
    /// </summary>
    private List<ActionQueueItem> GenerateInvoiceCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        foreach (Invoice invoice in LoadInvoicesForQueue())
        {
            // Records that are not invoices, such as those with IsInvoice false, never produce
            // items.
            if (!invoice.IsInvoice)
            {
                continue;
            }

            if (!string.Equals(invoice.Status, "Sent", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(invoice.Status, "Partial", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An invoice due today, or with no due date, is not yet past due and is skipped.
            if (invoice.DueDate is null || invoice.DueDate.Value.Date >= today)
            {
                continue;
            }

            // Example: due on the 1st and today the 16th gives 15 days past due, which is above 14
            // and so rates "warn"; 14 days or fewer rates "review".
            int pastDays = (int)(today - invoice.DueDate.Value.Date).TotalDays;
            string dayWord = pastDays == 1 ? "1 day" : $"{pastDays} days";
            decimal balance = invoice.Balance;
            // The balance is used as the amount as it stands, with no filter on zero.
            candidates.Add(new ActionQueueItem
            {
                SourceType = "Invoice",
                SourceId = $"inv:{invoice.Id}",
                Reason = $"Invoice #{invoice.Number} to {invoice.ClientName}: {Money0(balance)} balance was due {invoice.DueDate.Value:MMM d} — {dayWord} past due.",
                Severity = pastDays > 14 ? "warn" : "review",
                DueDate = invoice.DueDate.Value.Date,
                Amount = balance,
                PrimaryActionHref = $"/Invoices?view={invoice.Id}#view",
            });
        }

        return candidates;
    }

    /// <summary>
    /// The invoice list behind the work queue.
    /// </summary>
    private List<Invoice> LoadInvoicesForQueue()
    {
        // A missing store file yields an empty list, and so does any exception while reading,
        // deserializing or normalizing, so a damaged invoice store only empties the invoice part
        // of the queue.
        try
        {
            if (!DataFileExists(InvoiceStoreFileName))
            {
                return [];
            }

            // A null store or a null Invoices list both become an empty list.
            List<Invoice> invoices = JsonSerializer
                .Deserialize(ReadDataText(InvoiceStoreFileName), DataServiceDefaultJsonContext.Default.InvoiceStore)
                ?.Invoices ?? [];
            foreach (Invoice invoice in invoices)
            {
                // Each invoice is normalized before it is returned, so the status, balance and
                // date checks in GenerateInvoiceCandidates see normalized values.
                InvoiceNormalization.NormalizeInvoice(invoice);
            }

            return invoices;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Produces at most two items: an urgent one for the most recent passed deadline left
    /// unsatisfied, and one for the next deadline once it is 21 days or fewer away and unsatisfied.
    /// </summary>
    private List<ActionQueueItem> GenerateEstimatedTaxCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        // Nothing is raised for a profile that does not pay quarterly estimated taxes.
        if (!PaysQuarterlyEstimatedTaxes())
        {
            return candidates;
        }

        // Always the NEXT federal quarterly deadline, not merely any deadline inside a radar window.
        var deadlines = GetQuarterlyEstimatedTaxDeadlines(today.Year - 1)
            .Select(d => (TaxYear: today.Year - 1, d.Quarter, d.Due))
            .Concat(GetQuarterlyEstimatedTaxDeadlines(today.Year)
                .Select(d => (TaxYear: today.Year, d.Quarter, d.Due)))
            .ToList();
        // First requires at least one pooled deadline on or after today; a deadline falling on
        // today counts as next, not passed.
        var next = deadlines.Where(d => d.Due >= today).OrderBy(d => d.Due).First();
        // When no pooled deadline has passed, FirstOrDefault returns the default tuple, and its
        // default Due is what marks "no passed deadline" below.
        var lastPassed = deadlines.Where(d => d.Due < today).OrderByDescending(d => d.Due).FirstOrDefault();

        // Status is only computed for a real passed deadline; the default state stands in
        // otherwise and is never read because the next check tests Due first.
        EstimatedTaxDeadlineState lastPassedStatus = lastPassed.Due == default
            ? default
            : EstimatedTaxDeadlineStatus(lastPassed.Due, lastPassed.TaxYear, today);
        // Only the single most recent passed deadline is checked, however long ago it was, and an
        // unsatisfied one is always "urgent".
        if (lastPassed.Due != default && !lastPassedStatus.Satisfied)
        {
            candidates.Add(new ActionQueueItem
            {
                SourceType = "BusinessTax",
                SourceId = $"esttax:{lastPassed.Due:yyyy-MM-dd}",
                Reason = lastPassedStatus.HasRecordedEvidence
                    ? $"{lastPassed.Quarter} estimated taxes: the {lastPassed.Due:MMM d} federal deadline has passed and {OpenInstallmentClause(lastPassedStatus, lastPassed.Quarter)}. "
                      + $"The next deadline is {next.Due:MMM d} ({next.Quarter})."
                    : $"{lastPassed.Quarter} estimated taxes: the {lastPassed.Due:MMM d} federal deadline has passed with no estimated-tax payment recorded. "
                      + $"The next deadline is {next.Due:MMM d} ({next.Quarter}).",
                Severity = "urgent",
                DueDate = lastPassed.Due.Date,
                PrimaryActionHref = "/Business#estimated-tax",
            });
        }

        // nextDays is never negative here, because next was chosen from deadlines on or after
        // today.
        int nextDays = (int)(next.Due.Date - today).TotalDays;
        EstimatedTaxDeadlineState nextStatus = EstimatedTaxDeadlineStatus(next.Due, next.TaxYear, today);
        // The upcoming deadline is only raised once it is within 21 days.
        if (nextDays <= 21 && !nextStatus.Satisfied)
        {
            // 0 reads "today", 1 reads "tomorrow", and any larger count reads "in N days".
            string when = nextDays == 0 ? "today" : nextDays == 1 ? "tomorrow" : $"in {nextDays} days";
            string reason = nextStatus.HasRecordedEvidence
                ? $"{next.Quarter} estimated taxes: the federal deadline is {next.Due:MMM d} ({when}) and {OpenInstallmentClause(nextStatus, next.Quarter)}."
                : $"{next.Quarter} estimated taxes: the federal deadline is {next.Due:MMM d} ({when}) and no estimated-tax payment is recorded yet this quarter.";
            decimal? nextAmount = null;
            // The set-aside sentence and the amount appear only when the safe-harbor plan for the
            // deadline's tax year has inputs and says estimates are required; otherwise the item
            // carries no amount.
            if (GetEstimatedTaxSafeHarbor(next.TaxYear) is { HasInputs: true } nextPlan
                && nextPlan.Result.EstimatesRequired)
            {
                EstimatedTaxJar nextJar = GetEstimatedTaxJar(
                    next.TaxYear, nextPlan.Result.RequiredAnnualPayment);
                reason += $" You've set aside {Money0(nextJar.PaidToDate)} of your {Money0(nextJar.Target)} penalty-safe target so far.";
                // The amount is the jar's whole remaining balance toward the penalty-safe target,
                // not the open part of this one installment.
                nextAmount = nextJar.Remaining;
            }

            // Both estimated-tax items are keyed by their deadline date, so the passed and the
            // next deadline never share a key.
            candidates.Add(new ActionQueueItem
            {
                SourceType = "BusinessTax",
                SourceId = $"esttax:{next.Due:yyyy-MM-dd}",
                Reason = reason,
                Severity = nextDays <= 7 ? "warn" : "review",
                DueDate = next.Due.Date,
                Amount = nextAmount,
                PrimaryActionHref = "/Business#estimated-tax",
            });
        }

        return candidates;
    }

    /// <summary>
    /// True only when the installment due on <paramref name="deadline"/> is satisfied — a payment in
    /// the 60 days before the deadline alone doesn't count if it went to an earlier installment that
    /// was still open (otherwise it clears the deadline and every later one together, hiding real
    /// remaining balance). Without safe-harbor inputs to allocate against, falls back to the prior
    /// simple recognized-payment-in-window check so a renter/retiree profile isn't penalized for an
    /// unanswerable question.
    /// </summary>
    private bool IsEstimatedTaxDeadlineMet(DateTime deadline, int deadlineTaxYear, DateTime today)
    {
        return EstimatedTaxDeadlineStatus(deadline, deadlineTaxYear, today).Satisfied;
    }

    /// <summary>
    /// The same allocated per-installment truth <see cref="IsEstimatedTaxDeadlineMet"/> reads,
    /// kept in full so an incomplete quarter can say WHICH installment is open and how much — and
    /// why — not just that it is open. The satisfied verdict is not changed by this; it is the
    /// allocator's own.
    /// </summary>
    private EstimatedTaxDeadlineState EstimatedTaxDeadlineStatus(DateTime deadline, int deadlineTaxYear, DateTime today)
    {
        // The allocator path is used only when the plan has inputs, has a safe harbor and requires
        // estimates; any other profile gets the payment-window fallback.
        if (GetEstimatedTaxSafeHarbor(deadlineTaxYear) is { HasInputs: true } plan
            && plan.Result.HasSafeHarbor
            && plan.Result.EstimatesRequired)
        {
            // The installment row is matched on calendar date alone, so any time part of the
            // deadline does not matter.
            EstimatedTaxInstallmentRow? row = GetEstimatedTaxInstallments(plan, today).Value.Installments
                .FirstOrDefault(r => r.DueDate.Date == deadline.Date);
            // A deadline with no matching installment row also drops to the fallback instead of
            // being treated as unpaid.
            if (row is not null)
            {
                // The installment counts as satisfied once its remaining dollars reach zero or
                // below; the remaining, covered and paid-in-period figures are passed on for the
                // wording.
                return new EstimatedTaxDeadlineState(
                    row.RemainingDollars <= 0m, true,
                    row.RemainingDollars, row.CoveredDollars, row.PaidInPeriodDollars);
            }
        }

        // The fallback has no allocation to report, so all three dollar figures are zero and only
        // the window check decides Satisfied.
        return new EstimatedTaxDeadlineState(
            HasEstimatedTaxPaymentInWindow(deadline, deadlineTaxYear, today), false, 0m, 0m, 0m);
    }

    /// <summary>
    /// The incomplete-quarter wording, split on whether this window's own payments are the reason
    /// the installment is open: paid-in-window but misallocated vs genuinely nothing this quarter.
    /// </summary>
    private static string OpenInstallmentClause(EstimatedTaxDeadlineState s, string quarter)
        => s.PaidInPeriodDollars > s.CoveredDollars
            ? $"the {Money0(s.PaidInPeriodDollars)} recorded this quarter went first to an earlier installment that was still open, so {Money0(s.RemainingDollars)} of the {quarter} installment is still open"
            : $"{Money0(s.RemainingDollars)} of the {quarter} installment is still open";

    /// <summary>
    /// Reports whether any recognized positive payment is dated on or after the start of the 60-day
    /// window before the deadline.
    /// </summary>
    private bool HasEstimatedTaxPaymentInWindow(DateTime deadline, int deadlineTaxYear, DateTime today)
    {
        // Example: a deadline on June 15 gives a window starting April 16; there is no upper
        // bound, so a payment made after the deadline also counts.
        DateTime windowStart = deadline.AddDays(-60).Date;
        AttributeEstimatedTaxPaymentsToTaxYears(false, out var recognized, today);
        // A payment whose application is guaranteed counts only toward a deadline of its own tax
        // year; any other positive payment in the window counts for whichever deadline is being
        // checked.
        return recognized.Any(p =>
            p.Date.Date >= windowStart
            && p.Amount > 0m
            && (!p.GuaranteedApplication || p.YearIndex == deadlineTaxYear));
    }

    /// <summary>
    /// A due date listed among the prior year's quarterly deadlines belongs to the prior tax year;
    /// every other date is assigned to its own calendar year.
    /// </summary>
    private int EstimatedTaxYearOfDeadline(DateTime due) =>
        GetQuarterlyEstimatedTaxDeadlines(due.Year - 1).Any(d => d.Due.Date == due.Date)
            ? due.Year - 1
            : due.Year;

    /// <summary>
    /// Raises one item when the newest dated transaction is more than 45 days older than today,
    /// rating "warn" past 90 days.
    /// </summary>
    private List<ActionQueueItem> GenerateImportFreshnessCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        // Transactions left at DateTime.MinValue are excluded, so undated rows cannot hide or
        // cause staleness.
        List<DateTime> dates = LoadTransactions()
            .Where(t => t.Date > DateTime.MinValue)
            .Select(t => t.Date.Date)
            .ToList();
        if (dates.Count == 0)
        {
            return candidates;
        }

        DateTime newest = dates.Max();
        int days = (int)(today - newest).TotalDays;
        if (days <= 45)
        {
            return candidates;
        }

        // The key holds the newest transaction's date, so a fresher import replaces this item with
        // a new key, or removes it entirely once the gap is 45 days or fewer.
        candidates.Add(new ActionQueueItem
        {
            SourceType = "ImportFreshness",
            SourceId = $"import:{newest:yyyy-MM-dd}",
            Reason = $"Newest transaction is {newest:MMM d} — {days} days back; forward runway and actual-vs-plan reads depend on a fresher import check.",
            Severity = days > 90 ? "warn" : "review",
            PrimaryActionHref = "/Import#import-coverage",
        });
        return candidates;
    }

    /// <summary>
    /// Raises a backup reminder only once there is data worth protecting: at least one account and
    /// 25 or more transactions.
    /// </summary>
    private List<ActionQueueItem> GenerateBackupCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        if (LoadAccounts().Count == 0)
        {
            return candidates;
        }

        if (LoadTransactions().Count < 25)
        {
            return candidates;
        }

        // The app's own backup area only: a loose zip dropped in the data folder is the user's
        // arrangement, not a backup the app made.
        DateTime? newest = null;
        try
        {
            string parentFolder = Path.Combine(DataFolder, SetAsideParentFolderName);
            if (Directory.Exists(parentFolder))
            {
                List<string> existing = Directory.EnumerateFiles(parentFolder, "*.zip").ToList();
                if (existing.Count > 0)
                {
                    // The newest backup is the latest file-write time among the zip files, cut to
                    // a date in local time.
                    newest = existing.Max(f => File.GetLastWriteTime(f)).Date;
                }
            }
        }
        catch
        {
            // Unreadable folder: stay silent rather than invent a backup problem.
        }

        // A backup 35 days old or newer raises nothing; older ones rate "warn" past 90 days,
        // otherwise "review".
        if (newest.HasValue)
        {
            int days = (int)(today - newest.Value).TotalDays;
            if (days <= 35)
            {
                return candidates;
            }

            candidates.Add(new ActionQueueItem
            {
                SourceType = "Backup",
                SourceId = $"backup:{newest:yyyy-MM-dd}",
                Reason = $"Last backup was {newest:MMM d} — {days} days of changes since then are in no backup.",
                Severity = days > 90 ? "warn" : "review",
                PrimaryActionHref = "/Backup",
            });
        }
        else
        {
            // With no backup zip found, or when the folder could not be read, the item says no
            // backup exists and uses the fixed key "backup:never".
            candidates.Add(new ActionQueueItem
            {
                SourceType = "Backup",
                SourceId = "backup:never",
                Reason = "No backup yet — one zip from the Backup page protects the files stored in the data folder.",
                Severity = "review",
                PrimaryActionHref = "/Backup",
            });
        }

        return candidates;
    }

    /// <summary>
    /// Raises items for measurable, unarchived, incomplete goals that have a target date and a
    /// positive target amount, either because the date has arrived or because recent pace falls
    /// short.
    /// </summary>
    private List<ActionQueueItem> GenerateGoalPaceCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        IReadOnlyList<GoalProgress> progresses = ComputeGoalProgresses(includeArchived: false, asOf: today);
        foreach (GoalProgress progress in progresses)
        {
            Goal goal = progress.Goal;
            // Archived goals are skipped here too, even though archived ones were already excluded
            // from the computation.
            if (goal.Archived || progress.IsComplete)
            {
                continue;
            }

            // Behind-pace (and overdue) goals only, and only measurable ones.
            if (goal.TargetDate is null || goal.TargetAmount <= 0m || !progress.IsMeasurable)
            {
                continue;
            }

            DateTime due = goal.TargetDate.Value.Date;
            // A target date equal to today already counts as passed and uses the overdue wording.
            if (due <= today)
            {
                // Both goal items use the same key of goal id plus target year and month, so
                // moving the target to another month creates a new key.
                candidates.Add(new ActionQueueItem
                {
                    SourceType = "Goal",
                    SourceId = $"goal:{goal.GoalId}:{due:yyyy-MM}",
                    Reason = $"{goal.Name}: the {due:MMM d} target date has passed at {Math.Round(progress.PercentComplete)}% — {Money0(progress.Remaining)} to go.",
                    Severity = "review",
                    DueDate = due,
                    Amount = progress.Remaining,
                    PrimaryActionHref = $"/Goals#goal-{goal.GoalId}",
                });

                continue;
            }

            // Goals on track, or with no positive monthly requirement, raise nothing.
            if (progress.IsOnTrack || progress.MonthlyRequired <= 0m)
            {
                continue;
            }

            decimal deficit = progress.MonthlyRequired - progress.MonthlyPace;
            // Small shortfalls are ignored: needing 300 a month at a 260 pace gives 40 and raises
            // an item, while a 290 pace gives 10 and does not.
            if (deficit < 25m)
            {
                continue;
            }

            // A missing projected completion date is worded as the goal not moving at the recent
            // pace.
            string projection = progress.ProjectedCompletionDate is null
                ? $"isn't moving at the recent {Money0(progress.MonthlyPace)}/mo pace"
                : $"lands {progress.ProjectedCompletionDate.Value:MMM yyyy} at the recent {Money0(progress.MonthlyPace)}/mo pace";
            candidates.Add(new ActionQueueItem
            {
                SourceType = "Goal",
                SourceId = $"goal:{goal.GoalId}:{due:yyyy-MM}",
                Reason = $"{goal.Name}: the {Money0(goal.TargetAmount)} target {projection} — about +{Money0(deficit)}/mo reaches it by {due:MMM yyyy}.",
                Severity = "review",
                DueDate = due,
                Amount = progress.Remaining,
                PrimaryActionHref = $"/Goals#goal-{goal.GoalId}",
            });
        }

        return candidates;
    }

    /// <summary>
    /// Raises one item per open loan whose maturity falls within 36 calendar months, rated "urgent"
    /// at 18 months or fewer and "warn" above that.
    /// </summary>
    private List<ActionQueueItem> GenerateLoanMaturityCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        foreach (OpenLoan open in LoadOpenLoans())
        {
            Loan loan = open.Loan;
            if (loan.MaturityDate is null)
            {
                continue;
            }

            // Months are counted from year and month only, ignoring the day, and clamped at zero,
            // so a loan already past maturity reads 0 months and rates "urgent"; a maturity one
            // year and six months ahead gives 18, still "urgent".
            int months = Math.Max(0, (loan.MaturityDate.Value.Year - today.Year) * 12 + (loan.MaturityDate.Value.Month - today.Month));
            string severity;
            if (months <= 18)
            {
                severity = "urgent";
            }
            else if (months <= 36)
            {
                severity = "warn";
            }
            else
            {
                continue;
            }

            // The loan item carries the maturity date but no amount; the monthly payment only
            // appears in the reason text.
            string accountName = open.Account.AccountName;
            candidates.Add(new ActionQueueItem
            {
                SourceType = "Loan",
                SourceId = $"loan:{loan.AccountId}",
                Reason = $"{accountName}: the loan matures {loan.MaturityDate.Value:MMM yyyy} ({months} months out) — {Money0(loan.MonthlyPayment)}/mo P&I until then.",
                Severity = severity,
                DueDate = loan.MaturityDate.Value.Date,
                PrimaryActionHref = $"/Loans#loan-{loan.AccountId}",
            });
        }

        return candidates;
    }

    /// <summary>
    /// Raises card-perk items for active non-benefit perks: an overdue expected post, or a
    /// signup-bonus spend or unused credit whose deadline is near.
    /// </summary>
    private List<ActionQueueItem> GenerateCardPerkCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        foreach (CardPerk perk in LoadCardPerks(asOf: today))
        {
            // Inactive perks and those flagged IsBenefit never produce items.
            if (!perk.IsActive || perk.IsBenefit)
            {
                continue;
            }

            string primaryActionHref = CardPerkHref(perk);
            string cardLabel = CardPerkCardLabel(perk);
            string titleText = string.IsNullOrWhiteSpace(perk.Title) ? "Card perk" : perk.Title.Trim();

            // An overdue expected post takes precedence; that perk then raises nothing about its
            // deadline.
            if (perk.PostOverdue && perk.ExpectedPost is not null)
            {
                candidates.Add(new ActionQueueItem
                {
                    SourceType = "CardPerk",
                    SourceId = $"perk:{perk.PerkId}:post:{perk.ExpectedPost:yyyy-MM-dd}",
                    Reason = $"{cardLabel}: {titleText} expected post date was {perk.ExpectedPost:MMM d}; check the statement entry.",
                    Severity = "review",
                    DueDate = perk.ExpectedPost.Value.Date,
                    Amount = perk.DollarValue > 0m ? perk.DollarValue : null,
                    PrimaryActionHref = primaryActionHref,
                });
                continue;
            }

            if (perk.Deadline is null)
            {
                continue;
            }

            DateTime deadline = perk.Deadline.Value.Date;
            int days = (int)(deadline - today).TotalDays;
            bool isMonthly = string.Equals(perk.Frequency, "Monthly", StringComparison.OrdinalIgnoreCase);
            // Monthly perks look 10 days ahead and rate "warn" within 3 days; every other
            // frequency looks 45 days ahead and rates "warn" within 14.
            int horizonDays = isMonthly ? 10 : 45;
            int warnWithinDays = isMonthly ? 3 : 14;
            // A deadline already passed or beyond the horizon is skipped, so a deadline today (0
            // days) still shows.
            if (days < 0 || days > horizonDays)
            {
                continue;
            }

            // Signup bonuses appear only while a positive spend requirement still has spend
            // remaining, and the remaining spend becomes the amount.
            if (string.Equals(perk.Type, "SignupBonus", StringComparison.OrdinalIgnoreCase)
                && perk.SpendRequired > 0m
                && perk.SpendRemaining > 0m)
            {
                candidates.Add(new ActionQueueItem
                {
                    SourceType = "CardPerk",
                    SourceId = $"perk:{perk.PerkId}:deadline:{deadline:yyyy-MM-dd}",
                    Reason = $"{cardLabel}: {titleText} has {Money0(perk.SpendRemaining)} spend remaining before {deadline:MMM d}.",
                    Severity = days <= warnWithinDays ? "warn" : "review",
                    DueDate = deadline,
                    Amount = perk.SpendRemaining,
                    PrimaryActionHref = primaryActionHref,
                });
                continue;
            }

            // Credits appear only with a positive dollar value; perk types other than SignupBonus
            // and Credit raise no deadline item.
            if (string.Equals(perk.Type, "Credit", StringComparison.OrdinalIgnoreCase) && perk.DollarValue > 0m)
            {
                candidates.Add(new ActionQueueItem
                {
                    SourceType = "CardPerk",
                    SourceId = $"perk:{perk.PerkId}:deadline:{deadline:yyyy-MM-dd}",
                    Reason = $"{cardLabel}: {titleText} has {Money0(perk.DollarValue)} unused before {deadline:MMM d}.",
                    Severity = days <= warnWithinDays ? "warn" : "review",
                    DueDate = deadline,
                    Amount = perk.DollarValue,
                    PrimaryActionHref = primaryActionHref,
                });
            }
        }

        return candidates;
    }

    /// <summary>
    /// Raises one item per active after-next-import rule each time a newer transaction date
    /// appears, keyed by rule and that date.
    /// </summary>
    private List<ActionQueueItem> GenerateFollowThroughCandidates(DateTime today)
    {
        List<ActionQueueItem> candidates = [];
        // The trigger is the newest imported activity, so the rule presents itself the first time
        // the console opens after that fresher data landed — not on every reopen of the same data.
        DateTime? newestTransaction = NewestTransactionDate();
        // With no transactions there is no import to react to, so no rule fires.
        if (newestTransaction is null)
        {
            return candidates;
        }

        foreach (FollowThroughRule rule in LoadFollowThroughRules())
        {
            if (!rule.IsActive || !IsAfterNextImportFollowThroughTrigger(rule.Trigger))
            {
                continue;
            }

            // A rule takes effect for imports landing after it was entered: one whose stamped day
            // already covers the newest activity waits for the next fresher day instead of presenting
            // against yesterday's data the moment it is saved.
            if (rule.AnchorDate is { } anchor && newestTransaction.Value.Date <= anchor.Date)
            {
                continue;
            }

            // The key pairs the rule with the newest transaction date, so the same data keeps the
            // same key and a fresher import makes a new one.
            candidates.Add(new ActionQueueItem
            {
                SourceType = "FollowThrough",
                SourceId = $"follow:{rule.RuleId}:import:{newestTransaction:yyyy-MM-dd}",
                Reason = "New import landed: " + rule.Action,
                Severity = "review",
                DueDate = newestTransaction.Value.Date,
                PrimaryActionHref = FollowThroughPrimaryActionHref(rule.Trigger),
            });
        }

        return candidates;
    }

    /// <summary>
    /// Resolves the card's link by matching the perk's card name and last four digits against the
    /// credit-card tracker CSV, which is read again on every call, once per perk shown.
    /// </summary>
    private string CardPerkHref(CardPerk perk)
        => CardPanelLinks.HrefForIdentity(ReadCsv("credit-card-tracker.csv"), perk.CardName, perk.Last4);

}
