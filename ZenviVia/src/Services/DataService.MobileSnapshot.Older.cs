/*
 * Serializes insurance policies, tax documents and household handoff items to CSV text in a fixed
 * sort order, and maps their free-text status and cadence values onto fixed labels. It also builds
 * the read-only summaries behind the merchant, spending and mobile snapshot views.
 * GetMobileSnapshot gathers the desktop reports once and adjusts the daily brief's primary reason.
 * It then hands the same brief, review, change, queue, sanity, capture and setup objects to the
 * Build helpers, each of which returns the first matching case in a fixed priority order. The
 * merchant and year-to-date tallies load transactions and categories afresh, narrow them to a
 * partner's visible accounts when one is in effect, and skip income categories matched by name or
 * by prefix.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Rows are ordered by renewal date with undated policies last, because a null date sorts as
    /// DateTime.MaxValue; ties are broken by provider, ignoring case. The header is written by
    /// hand, so a column added to it must be added to the row array in the same place.
    /// </summary>
    private void WriteInsurancePolicies(IEnumerable<InsurancePolicy> policies)
    {
        var sb = new StringWriter();
        sb.WriteLine("PolicyId,PolicyType,Provider,PolicyName,RenewalDate,PremiumAmount,PremiumCadence,Deductible,CoverageSummary,AgentOrContact,DocumentLocation,Notes,CreatedAtUtc,UpdatedAtUtc");
        foreach (var p in policies
                     .OrderBy(r => r.RenewalDate ?? DateTime.MaxValue)
                     .ThenBy(r => r.Provider, StringComparer.OrdinalIgnoreCase))
        {
            // Money is written with the invariant "0.00" format, so 1234.5 becomes 1234.50 with a
            // dot and no thousands separator. A DateTime.MinValue timestamp is passed as null, so
            // FormatUtc treats it as unset rather than as a real time.
            WriteCsvRow(sb, new[]
            {
                p.PolicyId.ToString(CultureInfo.InvariantCulture), p.PolicyType, p.Provider, p.PolicyName,
                FormatDate(p.RenewalDate),
                p.PremiumAmount.ToString("0.00", CultureInfo.InvariantCulture),
                p.PremiumCadence,
                p.Deductible.ToString("0.00", CultureInfo.InvariantCulture),
                p.CoverageSummary, p.AgentOrContact, p.DocumentLocation, p.Notes,
                FormatUtc(p.CreatedAtUtc == DateTime.MinValue ? null : p.CreatedAtUtc),
                FormatUtc(p.UpdatedAtUtc == DateTime.MinValue ? null : p.UpdatedAtUtc),
            });
        }
        // The whole CSV is built in memory and handed over as one string, so the file receives
        // every row in a single write call.
        WriteDataText(InsurancePoliciesFile, sb.ToString());
    }

    /// <summary>
    /// Sorts the newest tax year first, then by category and name ignoring case; the header and
    /// each row both carry eleven columns in the same order.
    /// </summary>
    private void WriteTaxDocuments(IEnumerable<TaxDocumentRecord> records)
    {
        var sb = new StringWriter();
        sb.WriteLine("DocumentId,TaxYear,Category,Name,Status,Source,ReceivedDate,DocumentLocation,Notes,CreatedAtUtc,UpdatedAtUtc");
        foreach (var r in records
                     .OrderByDescending(r => r.TaxYear)
                     .ThenBy(r => r.Category, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            WriteCsvRow(sb, new[]
            {
                r.DocumentId.ToString(CultureInfo.InvariantCulture), r.TaxYear.ToString(CultureInfo.InvariantCulture),
                r.Category, r.Name, r.Status, r.Source, FormatDate(r.ReceivedDate),
                r.DocumentLocation, r.Notes,
                FormatUtc(r.CreatedAtUtc == DateTime.MinValue ? null : r.CreatedAtUtc),
                FormatUtc(r.UpdatedAtUtc == DateTime.MinValue ? null : r.UpdatedAtUtc),
            });
        }
        WriteDataText(TaxDocumentsFile, sb.ToString());
    }

    /// <summary>
    /// Orders items by the fixed section rank, so sections outside the known list fall to the end,
    /// then by title ignoring case.
    /// </summary>
    private void WriteHouseholdHandoffItems(IEnumerable<HouseholdHandoffItem> items)
    {
        var sb = new StringWriter();
        sb.WriteLine("ItemId,Section,Title,Status,LocationHint,ContactName,Notes,CreatedAtUtc,UpdatedAtUtc");
        foreach (var item in items
                     .OrderBy(i => HandoffSectionRank(i.Section))
                     .ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase))
        {
            WriteCsvRow(sb, new[]
            {
                item.ItemId.ToString(CultureInfo.InvariantCulture), item.Section, item.Title, item.Status,
                item.LocationHint, item.ContactName, item.Notes,
                FormatUtc(item.CreatedAtUtc == DateTime.MinValue ? null : item.CreatedAtUtc),
                FormatUtc(item.UpdatedAtUtc == DateTime.MinValue ? null : item.UpdatedAtUtc),
            });
        }
        WriteDataText(HouseholdHandoffFile, sb.ToString());
    }

    /// <summary>
    /// Invariant integer parse that yields 0 for null, empty or non-numeric text and for values
    /// outside the int range, so a failed parse and a stored 0 read the same.
    /// </summary>
    private static int ParseHouseholdInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

    /// <summary>
    /// A null value becomes an empty field; any other value prints as year-month-day in invariant
    /// digits, dropping the time of day.
    /// </summary>
    private static string FormatDate(DateTime? value) => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Maps the cleaned text to one of four cadence labels, ignoring case, and accepts both
    /// Semiannual and Semi-annual. Anything else, including empty input, becomes Annual; for
    /// example, "weekly" is stored as Annual.
    /// </summary>
    private static string NormalizePremiumCadence(string value)
    {
        var cleaned = Clean(value);
        return cleaned.Equals("Monthly", StringComparison.OrdinalIgnoreCase) ? "Monthly"
            : cleaned.Equals("Quarterly", StringComparison.OrdinalIgnoreCase) ? "Quarterly"
            : cleaned.Equals("Semiannual", StringComparison.OrdinalIgnoreCase) || cleaned.Equals("Semi-annual", StringComparison.OrdinalIgnoreCase) ? "Semiannual"
            : "Annual";
    }

    /// <summary>
    /// Falls back to Needed for any text other than Received, Filed or Not expected (case ignored),
    /// so an empty or misspelled status reads as still outstanding.
    /// </summary>
    private static string NormalizeTaxStatus(string value)
    {
        var cleaned = Clean(value);
        return cleaned.Equals("Received", StringComparison.OrdinalIgnoreCase) ? "Received"
            : cleaned.Equals("Filed", StringComparison.OrdinalIgnoreCase) ? "Filed"
            : cleaned.Equals("Not expected", StringComparison.OrdinalIgnoreCase) ? "Not expected"
            : "Needed";
    }

    /// <summary>
    /// Only Ready and Not started are kept as given; every other value, empty included, becomes
    /// Needs update.
    /// </summary>
    private static string NormalizeHandoffStatus(string value)
    {
        var cleaned = Clean(value);
        return cleaned.Equals("Ready", StringComparison.OrdinalIgnoreCase) ? "Ready"
            : cleaned.Equals("Not started", StringComparison.OrdinalIgnoreCase) ? "Not started"
            : "Needs update";
    }

    /// <summary>
    /// Supplies the handoff sort order, matching after cleaning and ignoring case. Every unlisted
    /// section shares rank 6, so such sections end up ordered by title among themselves.
    /// </summary>
    internal static int HandoffSectionRank(string section)
    {
        return Clean(section).ToLowerInvariant() switch
        {
            "access" => 0,
            "people" => 1,
            "accounts" => 2,
            "insurance" => 3,
            "taxes" => 4,
            "estate" => 5,
            _ => 6,
        };
    }
 /// <summary>Aggregates transactions from the last N months by payee.</summary>
    public MerchantSummary BuildMerchantSummary(int monthsLookback = 12, string? partnerShortName = null)
    {
        // The partner filter runs first, so the lookback window and every total come only from
        // accounts that owner can see; a null visible-id set leaves all transactions in place.
        partnerShortName = EffectivePartner(partnerShortName);
        var model = new MerchantSummary();
        var txns = LoadTransactions();
        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            if (visibleIds is not null) txns = txns.Where(t => visibleIds.Contains(t.AccountId)).ToList();
        }
        if (txns.Count == 0) return model;

        // The window is anchored on the latest transaction date, not today. With a 12-month
        // lookback and the newest transaction mid-month, endMonth is the first of that month and
        // minMonth is eleven months earlier, giving twelve calendar months including the partial
        // latest one.
        var endDate = txns.Max(t => t.Date);
        var endMonth = new DateTime(endDate.Year, endDate.Month, 1);
        var minMonth = endMonth.AddMonths(-(monthsLookback - 1));

        var incomeCategoryNames = LoadCategories()
            .Where(c => c.IsIncome)
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var stats = new Dictionary<string, MerchantStat>(StringComparer.OrdinalIgnoreCase);

        foreach (var tx in txns)
        {
            // A skipped row drops out of every total: rows before the window, inflows and zero
            // amounts, rows marked excluded, and rows in income categories matched by name or by
            // either income prefix.
            if (tx.Date < minMonth) continue;
            if (tx.Amount >= 0) continue; // outflows only
            if (string.Equals(tx.Exclusion, "yes", StringComparison.OrdinalIgnoreCase)) continue;
            if (incomeCategoryNames.Contains(tx.Category) ||
                tx.Category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase) ||
                tx.Category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase)) continue;

            // Payees are grouped by trimmed name ignoring case, so " Shop" and "shop" share one
            // entry labelled with the first spelling seen; blank payees pool under one placeholder
            // key.
            var key = string.IsNullOrWhiteSpace(tx.Payee) ? "(no payee)" : tx.Payee.Trim();
            if (!stats.TryGetValue(key, out var stat))
            {
                // This first tag is replaced after the loop by the spend-weighted one.
                stat = new MerchantStat
                {
                    Payee = key,
                    BusinessPersonal = string.Equals(tx.Usage, "Personal", StringComparison.OrdinalIgnoreCase)
                                       ? "Personal" : "Business",
                };
                stats[key] = stat;
            }

            // Spending is stored per calendar month, keyed on the first of the month, as a
            // positive amount; a -40 and a -60 in the same month add up to 100 for that month.
            var monthKey = new DateTime(tx.Date.Year, tx.Date.Month, 1);
            var amt = Math.Abs(tx.Amount);
            stat.Total += amt;
            stat.TxCount++;
            stat.Amounts.TryGetValue(monthKey, out var existing);
            stat.Amounts[monthKey] = existing + amt;

            // Only rows marked Business add to BusinessShare; rows with any other usage value
            // still count toward Total.
            if (string.Equals(tx.Usage, "Business", StringComparison.OrdinalIgnoreCase))
                stat.BusinessShare += amt;
        }

        model.MonthsCovered = monthsLookback;
        // Months lists every month of the window, oldest first, even where no merchant spent, so
        // per-merchant amounts can be lined up by month key.
        model.Months = Enumerable.Range(0, monthsLookback)
            .Select(i => minMonth.AddMonths(i))
            .ToList();

        model.Merchants = stats.Values
            .Select(s =>
            {
                // A merchant is tagged Business only when business spend is strictly over half its
                // total: 50 of 100 stays Personal, while 51 of 100 becomes Business.
                s.BusinessPersonal = s.BusinessShare > s.Total / 2m ? "Business" : "Personal";
                return s;
            })
            .OrderByDescending(s => s.Total)
            .ToList();

        return model;
    }
    /// <summary>
    /// Computes year-to-date outflows in the chosen scope ("Personal", "Business" or "All"), with
    /// positive amounts on income categories tallied separately as credits. Excluded rows and income
    /// categories never count as outflow.
    /// </summary>
    public (decimal Outflow, decimal Credits) ComputeSpendingYtd(int year, string scope, string? partnerShortName = null)
    {
        // The partner filter is applied before any date or scope test, so both totals cover only
        // the accounts that owner can see.
        partnerShortName = EffectivePartner(partnerShortName);
        var start = new DateTime(year, 1, 1);
        // Today comes from the local clock, so the current year's cutoff moves daily, and a year
        // after the current one yields zero for both totals.
        var today = DateTime.Today;
        var txns = LoadTransactions();
        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            var visIds = VisibleAccountIdsForOwner(partnerShortName);
            if (visIds is not null) txns = txns.Where(t => visIds.Contains(t.AccountId)).ToList();
        }
        var incomeCats = LoadCategories().Where(c => c.IsIncome).Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        decimal outflow = 0, credits = 0;
        foreach (var t in txns)
        {
            // Only transactions dated within the given year and no later than today count, so a
            // past year covers its whole year and the current year is cut at today; future-dated
            // rows are always left out.
            if (t.Date < start || t.Date > today || t.Date.Year != year) continue;
            // Any usage other than Personal, including empty, is treated as Business, so scope
            // Business also picks up untagged rows.
            var txScope = string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase) ? "Personal" : "Business";
            if (!(string.Equals(scope, "All", StringComparison.OrdinalIgnoreCase) || string.Equals(txScope, scope, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Income-category rows are handled before the exclusion check. A positive amount there
            // adds to credits even when the row is marked excluded, and a negative one is dropped
            // from both totals.
            if (incomeCats.Contains(t.Category) || t.Category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase) || t.Category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase))
            {
                if (t.Amount > 0) credits += t.Amount;
                continue;
            }
            if (string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase)) continue;
            // Positive amounts outside income categories add to neither total.
            if (t.Amount < 0) outflow += -t.Amount;
        }
        return (outflow, credits);
    }

    public MobileSnapshot GetMobileSnapshot(DateTime? asOf = null, DateTimeOffset? generatedAtUtc = null)
    {
        // The caller can pin both clock inputs so the snapshot is reproducible; asOf is truncated
        // to a date, and every report below is read for that same day.
        var asOfDate = (asOf ?? DateTime.Today).Date;
        var generatedAt = (generatedAtUtc ?? DateTimeOffset.UtcNow).UtcDateTime;
        // A partner-scoped request gets an empty queue slice and a bare brief instead of syncing
        // the action queue, so the urgent-item rules below never fire for it.
        var syncedQueue = IsRequestScopedToPartner ? new ActionQueueSlice() : SliceActionQueue(SyncActionQueue(asOfDate), asOfDate);
        var sanity = GetDataSanityCheck();
        var capture = GetCaptureSummary();
        var setup = GetSetupCompletion();
        var review = GetTransactionReviewReport(null, asOfDate);
        var change = GetMonthlyChangeReport(asOfDate);
        var brief = IsRequestScopedToPartner ? new DailyTrustBrief { AsOf = asOfDate } : GetDailyTrustBrief(syncedQueue, sanity, capture, setup, asOfDate, null);

        // One action at a time on mobile: when a warning card already owns the same surface the
        // desktop reason points at, reword it — otherwise the brief reads "structural warning"
        // next to a card that is the same structural warning.
        var warn = sanity.Flags.FirstOrDefault(f => f.Severity == "warn");
        // Both rewrites change the brief itself before MobileSnapshotBrief.From copies it, so
        // every builder below sees the new reason. When both conditions hold, the queue wording
        // wins because it is applied second.
        if (warn != null && brief.PrimaryActionReason == warn.Title)
            brief.PrimaryActionReason = "A data warning is flagged — your desktop shows which account and the one-step fix.";

        if (syncedQueue.Urgent.Count > 0 && string.Equals(brief.PrimaryActionHref, "/Actions#queue", StringComparison.OrdinalIgnoreCase))
            brief.PrimaryActionReason = "A time-sensitive desktop queue item is open — review the desktop details before relying on today's read.";
        var briefSummary = MobileSnapshotBrief.From(brief);
        // DoneNote is set only when the copied brief is done for today; otherwise it keeps
        // whatever From gave it.
        if (briefSummary.IsDoneForToday)
            briefSummary.DoneNote = "You're caught up — the rest can wait until it actually needs you.";

        // Each section is built from the report instances gathered above, so no report is loaded a
        // second time while the snapshot is assembled.
        return new MobileSnapshot
        {
            SchemaVersion = 1,
            GeneratedAtUtc = generatedAt,
            AsOf = asOfDate,
            Source = "desktop-local",
            Greeting = BuildMobileGreeting(),
            Trust = BuildMobileTrustState(brief, review, change, syncedQueue, sanity, capture, setup, asOfDate),
            Freshness = BuildMobileFreshness(review, asOfDate),
            Brief = briefSummary,
            WhatChanged = BuildMobileChangeSummary(change),
            LearnPlan = BuildMobileLearnCard(brief, review, change, setup),
            OneAction = BuildMobileAction(brief),
            Capture = MobileCaptureSummary.From(capture),
            Privacy = MobileSnapshotPrivacyBoundary.Default,
        };
    }

    /// <summary>
    /// Returns the first matching state in priority order: captured items awaiting review, then a
    /// data warning, then a needs-review brief or urgent queue item. After those come stale data,
    /// incomplete setup, no transactions and missing flow history, and finally current.
    /// </summary>
    private static MobileTrustState BuildMobileTrustState(
        DailyTrustBrief brief,
        TransactionReviewReport review,
        MonthlyChangeReport change,
        ActionQueueSlice queue,
        DataSanityReport sanity,
        CaptureSummary capture,
        SetupCompletionStatus setup,
        DateTime today)
    {
        if (capture.NeedsReview)
        {
            // A count of 1 gets the singular sentence; larger counts are formatted with grouping,
            // so 1200 prints as 1,200 in an English culture.
            return new MobileTrustState
            {
                State = "waiting_on_desktop",
                Label = "Waiting on desktop",
                Reason = capture.ReviewItemCount == 1
                    ? "1 captured item is waiting for desktop review."
                    : $"{capture.ReviewItemCount:N0} captured items are waiting for desktop review.",
                NextStepLabel = "Review captured data",
                NextStepHref = "/Captured",
            };
        }
        // Only the first warn-severity flag is reported, and its own fix label and link are used
        // when they are set.
        var warning = sanity.Flags.FirstOrDefault(f => f.Severity == "warn");
        if (warning is not null)
        {
            return new MobileTrustState
            {
                State = "needs_review",
                Label = "Needs review",
                Reason = "One data warning could skew today's read — your desktop names the account and the one-step fix.",
                NextStepLabel = string.IsNullOrWhiteSpace(warning.FixLabel) ? "Review data warning" : warning.FixLabel,
                NextStepHref = string.IsNullOrWhiteSpace(warning.FixHref) ? "/DataHealth" : warning.FixHref,
            };
        }
        if (brief.Tone == "needs-review" || queue.Urgent.Count > 0)
        {
            return new MobileTrustState
            {
                State = "needs_review",
                Label = "Needs review",
                Reason = FirstNonEmpty(brief.PrimaryActionReason, brief.Body, "A review item is blocking confidence."),
                NextStepLabel = FirstNonEmpty(brief.PrimaryActionLabel, "Review"),
                NextStepHref = FirstNonEmpty(brief.PrimaryActionHref, "/Actions#queue"),
            };
        }

        // Age is counted in whole days from the newest transaction date to today. Stale needs more
        // than 45, so 45 days still passes and 46 does not; a missing date gives null, which never
        // matches.
        int? daysOld = review.NewestTransaction.HasValue
            ? (today - review.NewestTransaction.Value.Date).Days
            : null;

        if (daysOld is > 45)
        {
            return new MobileTrustState
            {
                State = "stale",
                Label = "Stale",
                Reason = $"Newest transaction is {daysOld.Value:N0} days old.",
                NextStepLabel = "Import fresh data",
                NextStepHref = "/Import",
            };
        }

        if (!setup.IsComplete)
        {
            return new MobileTrustState
            {
                State = "partial",
                Label = "Partial",
                Reason = $"{setup.RequiredDone} of {setup.RequiredTotal} essential setup pieces are done.",
                NextStepLabel = setup.NextStepLabel ?? "Continue setup",
                NextStepHref = setup.NextStepLink ?? "/Setup",
            };
        }

        if (review.TotalTransactions == 0)
        {
            return new MobileTrustState
            {
                State = "partial",
                Label = "Partial",
                Reason = "No transaction history is imported yet.",
                NextStepLabel = "Import transactions",
                NextStepHref = "/Import",
            };
        }

        if (!change.HasFlowHistory)
        {
            return new MobileTrustState
            {
                State = "partial",
                Label = "Partial",
                Reason = "Two comparable transaction windows are needed before mobile can explain what changed.",
                NextStepLabel = "Add comparison history",
                NextStepHref = "/Import",
            };
        }

        // Reaching here means none of the blocking cases held; the done-for-today wording takes
        // precedence over the brief body.
        return new MobileTrustState
        {
            State = "current",
            Label = "Current",
            Reason = brief.IsDoneForToday
                ? "The desktop read is clean enough for today's mobile snapshot."
                : FirstNonEmpty(brief.Body, "The latest desktop snapshot is usable."),
            NextStepLabel = FirstNonEmpty(brief.PrimaryActionLabel, "See what changed"),
            NextStepHref = FirstNonEmpty(brief.PrimaryActionHref, "/Reports"),
        };
    }

    private static MobileFreshness BuildMobileFreshness(TransactionReviewReport review, DateTime today)
    {
        // Labels by age: 0 or 1 day, and negative ages from future-dated rows, read as current
        // through today; 2 to 7 days show the month and day; 8 to 45 give the age. Beyond 45 the
        // label is marked as an estimate, matching the stale cutoff in the trust state.
        DateTime? newest = review.NewestTransaction?.Date;
        int? daysSince = newest.HasValue ? (today - newest.Value).Days : null;
        string label = newest.HasValue
            ? daysSince switch
            {
                <= 1 => "Current through today.",
                <= 7 => $"Current through {newest.Value:MMM d}.",
                <= 45 => $"Newest transaction is {daysSince:N0} days old.",
                _ => $"Estimated: newest transaction is {daysSince:N0} days old.",
            }
            : "No transactions imported yet.";

        return new MobileFreshness
        {
            LatestTransactionDate = newest,
            DaysSinceLatestTransaction = daysSince,
            Label = label,
        };
    }

    public static MobileChangeSummary BuildMobileChangeSummary(MonthlyChangeReport change)
    {
        var items = new List<MobileChangeItem>();
        // Without flow history, a single placeholder item stands in for the movers; otherwise the
        // first four movers in the report's order are shown.
        if (!change.HasFlowHistory)
        {
            items.Add(new MobileChangeItem
            {
                Kind = "history-needed",
                Title = "Needs a prior month",
                Detail = "Two comparable transaction windows unlock a clean month-over-month read.",
                Tone = "watch",
                Href = "/Import",
            });
        }
        else
        {
            foreach (var mover in change.Movers.Take(4))
            {
                // Direction and tone follow the sign of Delta: a rise reads higher with a watch
                // tone, anything else lower with a good tone. The amount shown is always the
                // absolute delta.
                var direction = mover.Delta > 0 ? "higher" : "lower";
                items.Add(new MobileChangeItem
                {
                    Kind = "category-move",
                    Title = $"{mover.Category} moved {Money0Mobile(Math.Abs(mover.Delta))} {direction}",
                    Detail = $"{change.ThisSpanLabel}: {Money0Mobile(mover.This)}. {change.PriorSpanLabel}: {Money0Mobile(mover.Prior)}.",
                    Tone = mover.Delta > 0 ? "watch" : "good",
                    Href = "/Reports",
                });
            }

            // An empty movers list still yields one item, so the card is never blank when flow
            // history exists.
            if (items.Count == 0)
            {
                items.Add(new MobileChangeItem
                {
                    Kind = "no-major-move",
                    Title = "No major category move",
                    Detail = $"Nothing moved more than $25 between {change.ThisSpanLabel} and {change.PriorSpanLabel}.",
                    Tone = "good",
                    Href = "/Reports",
                });
            }
        }

        // The balance item is added only when balance history exists and the move is nonzero. At
        // most four items precede it, so the list stays within five.
        if (change.HasBalanceHistory && change.NetWorthMove != 0m && items.Count < 5)
        {
            var direction = change.NetWorthMove > 0 ? "up" : "down";
            items.Add(new MobileChangeItem
            {
                Kind = "tracked-balance-move",
                Title = "Tracked balances moved " + Money0Mobile(Math.Abs(change.NetWorthMove)) + " " + direction,
                Detail = "Based on the latest and prior balance snapshots, without listing account-level balances.",
                Tone = change.NetWorthMove >= 0 ? "good" : "watch",
                Href = "/Reports",
            });
        }

        var sliced = items.Take(5).ToList();

        // The "what changed" card should never be nothing but complaints when something
        // actually got better: call out when the movement is all in the saver's favor.
        var moverItems = sliced.Where(i => i.Kind is "category-move" or "tracked-balance-move").ToList();
        // WinNote needs flow history, at least one improving category move, and income not down by
        // 50 or more. It reads All when every mover item, balance move included, is good; three
        // category moves with two good plus a rising balance gives 3 of 4 good, so Some.
        var goodMovers = moverItems.Count(i => i.Tone == "good");
        var anyGoodMove = sliced.Any(i => i.Kind == "category-move" && i.Tone == "good");
        var incomeDown = change.IncomeDelta <= -50m;
        var winNote = change.HasFlowHistory && anyGoodMove && !incomeDown
            ? goodMovers == moverItems.Count ? "All of this moved in your favor." : "Some of this moved in your favor."
            : "";

        return new MobileChangeSummary
        {
            ThisSpanLabel = change.ThisSpanLabel,
            PriorSpanLabel = change.PriorSpanLabel,
            Items = sliced,
            Explainer = change.HasFlowHistory
                ? "Partial months are compared with the same day span last month, so a young month is never judged against a finished one."
                : "",
            WinNote = winNote,
        };
    }

    /// <summary>
    /// Picks one teaching card in priority order: incomplete setup, no transactions, a needs-review
    /// brief, then available flow history. The daily-loop card is reached only when none of these
    /// holds, which includes having no flow history.
    /// </summary>
    private static MobileLearnCard BuildMobileLearnCard(
        DailyTrustBrief brief,
        TransactionReviewReport review,
        MonthlyChangeReport change,
        SetupCompletionStatus setup)
    {
        if (!setup.IsComplete)
        {
            return new MobileLearnCard
            {
                Topic = "setup",
                Title = "Why setup comes first",
                Body = "A few household and account basics give every later read the context it needs.",
                Href = "/Setup",
            };
        }
        if (review.TotalTransactions == 0)
        {
            return new MobileLearnCard
            {
                Topic = "imports",
                Title = "Why recent imports matter",
                Body = "BrimeMex can explain patterns only after it has a recent slice of real activity.",
                Href = "/Import",
            };
        }
        if (brief.Tone == "needs-review")
        {
            return new MobileLearnCard
            {
                Topic = "confidence",
                Title = "What confidence means",
                Body = "A trust flag means the picture may still be useful, but one input could skew what you see.",
                Href = "/TransactionReview",
            };
        }
        if (change.HasFlowHistory)
        {
            return new MobileLearnCard
            {
                Topic = "what-changed",
                Title = "How to read what changed",
                Body = "Month-to-date is compared with the same day span last month, so a partial month is not judged against a full one.",
                Href = "/Reports",
            };
        }
        return new MobileLearnCard
        {
            Topic = "daily-loop",
            Title = "Use mobile for the daily check-in",
            Body = "The mobile loop is to understand what changed, check confidence, handle one small item, and stop.",
            Href = "/Readiness",
        };
    }

    private static MobileSnapshotAction BuildMobileAction(DailyTrustBrief brief)
    {
        // The href is resolved first so the action policy comes from the link actually shown,
        // fallback included; Reason falls back to the brief body and has no fixed default of its
        // own.
        var href = FirstNonEmpty(brief.PrimaryActionHref, "/Readiness");
        return new MobileSnapshotAction
        {
            Label = FirstNonEmpty(brief.PrimaryActionLabel, "Review"),
            Reason = FirstNonEmpty(brief.PrimaryActionReason, brief.Body),
            Href = href,
            Tone = FirstNonEmpty(brief.Tone, "watch"),
            Policy = MobileActionPolicy.ForHref(href),
        };
    }
}
