/*
 * Builds two dashboard views: lists of recent non-transfer ledger rows, and a daily trust brief
 * that combines a transaction review, a monthly change report, the action queue, a sanity report,
 * the capture summary and the setup status. The brief holds four supporting signals and one
 * primary read. The signals must be built before the primary read, because the primary read falls
 * back to the first signal marked SoftensDone. The file also tracks data-folder generations. A
 * stamp file holding a random GUID is rewritten under the write lease whenever the folder is
 * replaced, so a build can compare the folder path and stamp before and after it runs and retry
 * once.
 */
using ZenviVia.Core;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Sits under the set-aside parent folder inside the data folder; both the stamp reader and
    /// RecordDataFolderReplacement resolve it through this property, so they always agree on the
    /// location.
    /// </summary>
    private string DataFolderReplacementStampPath =>
        Path.Combine(_dataFolder, SetAsideParentFolderName, DataFolderReplacementStampFile);

    /// <summary>
    /// Reads the CSV files directly rather than going through LoadTransactions. Example: with days
    /// = 7, the cutoff is midnight seven days ago, and a row dated exactly on that day is kept
    /// because the test below is strictly less-than.
    /// </summary>
    public List<RecentTransaction> GetRecentTransactions(int days = 7, int limit = 12, string? partnerShortName = null)
    {
        // The partner name is passed through EffectivePartner before it is used to pick the
        // visible accounts.
        partnerShortName = EffectivePartner(partnerShortName);
        // Banking-inspired dashboard preview: latest non-transfer transactions.
        var cutoff = DateTime.Today.AddDays(-days);
        // Maps account id to display name; ToDictionary throws if two accounts share an AccountId.
        var accounts = LoadAccounts().ToDictionary(a => a.AccountId, a => a.AccountName);
        // A null set means no owner filter, which the check in the loop treats as every account
        // being visible.
        var visible = VisibleAccountIdsForOwner(partnerShortName);
        // Category rows whose id is not an integer are dropped, so the int.Parse that follows
        // cannot fail; a duplicate id would make ToDictionary throw.
        var categories = ReadCsv("categories.csv")
            .Where(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out _))
            .ToDictionary(r => int.Parse(r["CategoryId"]), r => r.GetValueOrDefault("Name", ""));
        var rows = new List<RecentTransaction>();
        foreach (var row in ReadCsv("transactions.csv"))
        {
            // An unparsable date becomes DateTime.MinValue, which is earlier than any cutoff and
            // is therefore skipped on the next line.
            var date = DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.MinValue;
            if (date < cutoff) continue;
            var amount = ParseMoney(row.GetValueOrDefault("Amount"));
            // Zero-amount rows are excluded from the preview.
            if (amount == 0) continue;
            // Any row carrying a TransferGroupId is one leg of a transfer and is left out.
            if (!string.IsNullOrWhiteSpace(row.GetValueOrDefault("TransferGroupId"))) continue;
            // A failed parse leaves the id at 0. The account name then falls back to the row's
            // AccountName (or "?"), and the category to "" unless a category with id 0 exists.
            int.TryParse(row.GetValueOrDefault("AccountId"), out var accountId);
            int.TryParse(row.GetValueOrDefault("CategoryId"), out var categoryId);
            if (visible is not null && !visible.Contains(accountId)) continue;
            var account = accounts.GetValueOrDefault(accountId, row.GetValueOrDefault("AccountName", "?"));
            rows.Add(new RecentTransaction {
                Date = date,
                AccountName = account,
                Payee = (row.GetValueOrDefault("Payee") ?? "").Trim(),
                Category = categories.GetValueOrDefault(categoryId, ""),
                Amount = amount
            });
        }
        // Sorts newest first and breaks ties by larger absolute amount, so a -500 row outranks a
        // +20 row on the same day. The limit is applied only after sorting.
        return rows.OrderByDescending(r => r.Date).ThenByDescending(r => Math.Abs(r.Amount)).Take(limit).ToList();
    }

    /// <summary>The newest single transaction rows from the working data, not an average and not
    /// reduced by the daily lookback — these can be many days old.</summary>
    public List<RecentTransaction> GetLatestLedgerRows(int limit = 6, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var visible = VisibleAccountIdsForOwner(partnerShortName);
        // Applies the same filters as GetRecentTransactions but has no date cutoff, and reads
        // typed rows from LoadTransactions instead of raw CSV. Math.Max turns a negative limit
        // into an empty result.
        return LoadTransactions()
            .Where(t => t.Date > DateTime.MinValue)
            .Where(t => t.Amount != 0)
            .Where(t => string.IsNullOrWhiteSpace(t.TransferGroupId))
            .Where(t => visible is null || visible.Contains(t.AccountId))
            .OrderByDescending(t => t.Date).ThenByDescending(t => Math.Abs(t.Amount))
            .Take(Math.Max(0, limit))
            .Select(t => new RecentTransaction { Date = t.Date, AccountName = t.Account, Payee = t.Payee, Category = t.Category, Amount = t.Amount })
            .ToList();
    }

    public DailyTrustBrief GetDailyTrustBrief(
        ActionQueueSlice queue,
        DataSanityReport sanity,
        CaptureSummary capture,
        SetupCompletionStatus setup,
        DateTime? asOf = null,
        string? partnerShortName = null)
    {
        // Any time of day in asOf is dropped, so staleness is counted in whole calendar days.
        var today = (asOf ?? DateTime.Today).Date;
        var review = GetTransactionReviewReport(partnerShortName, today);
        var change = GetMonthlyChangeReport(today);
        var brief = new DailyTrustBrief { AsOf = today };

        // These four signals must be assigned before SetPrimaryRead runs, because its last
        // fallback reads them from the brief.
        brief.Confidence = BuildConfidenceSignal(review, today);
        brief.WhatChanged = BuildChangeSignal(change);
        brief.PlanStatus = BuildPlanSignal(queue);
        brief.Protection = BuildProtectionSignal(queue, sanity);
        SetPrimaryRead(brief, review, queue, sanity, capture, setup);
        // Signals are appended in a fixed order: confidence, change, plan, protection.
        brief.SupportingSignals.AddRange(new[] { brief.Confidence, brief.WhatChanged, brief.PlanStatus, brief.Protection });
        return brief;
    }

    private static DailyTrustSignal BuildConfidenceSignal(TransactionReviewReport review, DateTime today)
    {
        // With no transactions, no score or freshness can be computed, so the signal sends the
        // user to import.
        if (review.TotalTransactions == 0)
        {
            return new DailyTrustSignal
            {
                Kicker = "Data confidence",
                Label = "Needs transaction history",
                Detail = "Import one recent export before BrimeMex can explain spending with any confidence.",
                Href = "/Import",
                Tone = "needs-review",
                SoftensDone = true
            };
        }

        // Counts whole days between the newest transaction's date and today. It is null when the
        // review has no newest date, and the freshness text is then empty.
        var staleDays = review.NewestTransaction is null ? (int?)null : (today - review.NewestTransaction.Value.Date).Days;
        // Cases are tested in order. Example: today Mar 10 with newest Mar 3 gives 7 and "Current
        // through Mar 3."; a future-dated newest row gives a negative count, which still matches
        // "<= 1".
        var freshness = staleDays switch
        {
            null => "",
            <= 1 => "Current through today.",
            <= 7 => $"Current through {review.NewestTransaction:MMM d}.",
            <= 45 => $"Newest transaction is {staleDays} days old.",
            _ => $"Estimated: newest transaction is {staleDays} days old."
        };
        var sameNameMoves = review.CategoryVariations.Count;
        // Any uncategorized row forces needs-review. Otherwise "good" needs a score of at least 90
        // and data no more than 45 days old. Example: a score of 92 with 60-day-old data falls
        // through to "watch" because the score is still at least 75.
        var tone = review.UncategorizedTransactions > 0
            ? "needs-review"
            : review.QualityScore >= 90 && (staleDays ?? 0) <= 45 ? "good"
            : review.QualityScore >= 75 ? "watch" : "needs-review";
        // Uncategorized rows take precedence over same-description category conflicts; only one of
        // the two messages is ever shown.
        var categoryDetail = review.UncategorizedTransactions > 0
            ? $" {review.UncategorizedTransactions:N0} uncategorized row{(review.UncategorizedTransactions == 1 ? "" : "s")} still need a category."
            : sameNameMoves > 0
                ? sameNameMoves == 1
                    ? " 1 same-description group uses different categories."
                    : $" {sameNameMoves:N0} same-description groups use different categories."
                : "";

        // SoftensDone is set for every non-good tone, which lets SetPrimaryRead offer this signal
        // as an optional next step.
        return new DailyTrustSignal
        {
            Kicker = "Data confidence",
            Label = $"{review.QualityScore}/100 · {review.QualityLabel}",
            Detail = (freshness + categoryDetail).Trim(),
            Href = review.NextStepHref,
            Tone = tone,
            SoftensDone = tone != "good"
        };
    }

    private static DailyTrustSignal BuildChangeSignal(MonthlyChangeReport change)
    {
        // Without flow history there is nothing to compare, so the signal asks for more imports.
        if (!change.HasFlowHistory)
        {
            return new DailyTrustSignal
            {
                Kicker = "What changed",
                Label = "Needs a prior month",
                Detail = "Two comparable transaction windows unlock a clean month-over-month read.",
                Href = "/Import",
                Tone = "watch",
                SoftensDone = true
            };
        }

        // Takes the first mover as the headline, so the result depends on the order in which the
        // report lists its movers.
        var top = change.Movers.FirstOrDefault();
        if (top is null)
        {
            return new DailyTrustSignal
            {
                Kicker = "What changed",
                Label = "No major category move",
                Detail = $"Nothing moved more than $25 between {change.ThisSpanLabel} and {change.PriorSpanLabel}.",
                Href = "/Reports",
                Tone = "good"
            };
        }

        // A positive delta means the category rose this span; rises are marked "watch" and falls
        // "good".
        var direction = top.Delta > 0 ? "higher" : "lower";
        // Formatted as whole currency units in the current culture, with the sign removed because
        // the direction word carries it.
        var amount = Math.Abs(top.Delta).ToString("C0", CultureInfo.CurrentCulture);
        return new DailyTrustSignal
        {
            Kicker = "What changed",
            Label = $"{top.Category} moved {amount} {direction}",
            Detail = $"{change.ThisSpanLabel}: {top.This:C0}. {change.PriorSpanLabel}: {top.Prior:C0}.",
            Href = "/Reports",
            Tone = top.Delta > 0 ? "watch" : "good"
        };
    }

    private static DailyTrustSignal BuildPlanSignal(ActionQueueSlice queue)
    {
        // Urgent items outrank the open count; only the first urgent item's reason is shown.
        var urgent = queue.Urgent.FirstOrDefault();
        if (urgent != null)
        {
            return new DailyTrustSignal
            {
                Kicker = "Plan status",
                Label = "A time-sensitive item is open",
                Detail = urgent.Reason,
                Href = string.IsNullOrWhiteSpace(urgent.PrimaryActionHref) ? "/Actions#queue" : urgent.PrimaryActionHref,
                Tone = "needs-review",
                SoftensDone = true
            };
        }

        // This branch is reached only when nothing is urgent, so the open count here describes
        // non-urgent items.
        if (queue.OpenCount > 0)
        {
            return new DailyTrustSignal
            {
                Kicker = "Plan status",
                Label = $"{queue.OpenCount} item{(queue.OpenCount == 1 ? "" : "s")} on the watch list",
                Detail = "Nothing is urgent, but a few inputs or decisions would make the picture cleaner.",
                Href = "/Actions#queue",
                Tone = "watch",
                SoftensDone = true
            };
        }

        return new DailyTrustSignal
        {
            Kicker = "Plan status",
            Label = "No time-sensitive action",
            Detail = "The queue is clear. Keeping imports and balances current is all it takes to stay ready.",
            Href = "/Readiness",
            Tone = "good"
        };
    }

    private static DailyTrustSignal BuildProtectionSignal(ActionQueueSlice queue, DataSanityReport sanity)
    {
        // The first flag with severity "warn" wins; this is the same test SetPrimaryRead uses for
        // its own sanity check.
        var sanityWarning = sanity.Flags.FirstOrDefault(f => f.Severity == "warn");
        if (sanityWarning != null)
        {
            return new DailyTrustSignal
            {
                Kicker = "Protection",
                Label = "Data warning",
                Detail = sanityWarning.Title + ". Check this before leaning on affected charts.",
                Href = string.IsNullOrWhiteSpace(sanityWarning.FixHref) ? "/DataHealth" : sanityWarning.FixHref,
                Tone = "needs-review",
                SoftensDone = true
            };
        }

        // Searches the Urgent, ThisWeek and Later buckets in that order and takes the first item
        // whose source type is "Backup".
        var backupItem = queue.Urgent.Concat(queue.ThisWeek).Concat(queue.Later)
            .FirstOrDefault(i => i.SourceType == "Backup");
        if (backupItem != null)
        {
            return new DailyTrustSignal
            {
                Kicker = "Protection",
                Label = "Backup needs a look",
                Detail = backupItem.Reason,
                Href = backupItem.PrimaryActionHref,
                Tone = "watch",
                SoftensDone = true
            };
        }

        // Info-level notes produce a watch tone but leave SoftensDone unset, so on their own they
        // never trigger the softened fallback in SetPrimaryRead.
        if (sanity.InfoCount > 0)
        {
            return new DailyTrustSignal
            {
                Kicker = "Protection",
                Label = $"{sanity.InfoCount} soft check{(sanity.InfoCount == 1 ? "" : "s")}",
                Detail = "No blocking warning, but a few small data-quality notes are available.",
                Href = "/DataHealth",
                Tone = "watch"
            };
        }

        return new DailyTrustSignal
        {
            Kicker = "Protection",
            Label = "No blocking data issue",
            Detail = "BrimeMex does not see a data warning that should stop today's read.",
            Href = "/DataHealth",
            Tone = "good"
        };
    }

    /// <summary>
    /// Rules are checked in priority order and the first match sets every field and returns:
    /// captured data to review, then incomplete setup, a sanity warning, weak transaction
    /// confidence, urgent queue items, other open queue items, a softened signal, and finally "done
    /// for today".
    /// </summary>
    private static void SetPrimaryRead(
        DailyTrustBrief brief,
        TransactionReviewReport review,
        ActionQueueSlice queue,
        DataSanityReport sanity,
        CaptureSummary capture,
        SetupCompletionStatus setup)
    {
        if (capture.NeedsReview)
        {
            brief.Kicker = "Start here";
            brief.Title = "Review captured data before trusting the read.";
            brief.Body = "New imports and statements are useful only after you confirm where they belong. Clear this first so the rest of the app reads from tidy data.";
            brief.PrimaryActionLabel = "Review captured data";
            brief.PrimaryActionHref = "/Captured";
            // Singular and plural wording is chosen from the count, and the N0 format adds digit
            // grouping for large counts.
            brief.PrimaryActionReason = capture.ReviewItemCount == 1
                ? "1 captured item needs review."
                : $"{capture.ReviewItemCount:N0} captured items need review.";
            brief.Tone = "needs-review";
            return;
        }

        if (!setup.IsComplete)
        {
            brief.Kicker = "Next setup step";
            // Uses the setup's own next-step label and link when present, otherwise a generic
            // title and /Setup.
            brief.Title = setup.NextStepLabel ?? "Finish the essentials.";
            brief.Body = $"{setup.RequiredDone} of {setup.RequiredTotal} essential setup pieces are done. Finish the next one so BrimeMex has enough context to explain the numbers.";
            brief.PrimaryActionLabel = "Continue setup";
            brief.PrimaryActionHref = setup.NextStepLink ?? "/Setup";
            brief.PrimaryActionReason = "A clearer setup makes every later read more useful.";
            brief.Tone = "watch";
            return;
        }

        var sanityWarning = sanity.Flags.FirstOrDefault(f => f.Severity == "warn");
        if (sanityWarning != null)
        {
            brief.Kicker = "Check this first";
            brief.Title = "One data issue could skew today's read.";
            brief.Body = "A data warning can distort downstream charts and plans. BrimeMex is calling it out before asking you to rely on those numbers.";
            // The warning's own fix label and link are used when present, with generic fallbacks
            // otherwise.
            brief.PrimaryActionLabel = string.IsNullOrWhiteSpace(sanityWarning.FixLabel) ? "Review data warning" : sanityWarning.FixLabel!;
            brief.PrimaryActionHref = string.IsNullOrWhiteSpace(sanityWarning.FixHref) ? "/DataHealth" : sanityWarning.FixHref!;
            brief.PrimaryActionReason = sanityWarning.Title;
            brief.Tone = "needs-review";
            return;
        }

        // The 75 threshold matches the score below which BuildConfidenceSignal stops giving
        // "watch", so a brief that reaches the queue checks always has a confidence score of at
        // least 75.
        if (review.TotalTransactions == 0 || review.QualityScore < 75 || review.UncategorizedTransactions > 0)
        {
            brief.Kicker = "Build confidence";
            brief.Title = review.TotalTransactions == 0
                ? "Import transactions to start the money picture."
                : "Some transactions still need review, so the charts read less cleanly for now.";
            brief.Body = review.NextStepBody;
            brief.PrimaryActionLabel = review.NextStepTitle;
            brief.PrimaryActionHref = review.NextStepHref;
            brief.PrimaryActionReason = "Spending, budgets, and cash flow are only as useful as the categories underneath them.";
            brief.Tone = review.TotalTransactions == 0 ? "watch" : "needs-review";
            return;
        }

        // Checked after data quality, so urgent queue items only lead the brief once the
        // underlying data looks sound.
        var urgent = queue.Urgent.FirstOrDefault();
        if (urgent != null)
        {
            brief.Kicker = "Needs a look";
            brief.Title = queue.Urgent.Count == 1
                ? "One time-sensitive item is open."
                : $"{queue.Urgent.Count} time-sensitive items are open.";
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
            brief.Title = queue.OpenCount == 1
                ? "One item is waiting in the queue."
                : $"{queue.OpenCount} items are waiting in the queue.";
            brief.Body = "Nothing needs immediate action, but these are the places where fresh data or a quick decision would make the picture cleaner.";
            brief.PrimaryActionLabel = "Review queue";
            brief.PrimaryActionHref = "/Actions#queue";
            brief.PrimaryActionReason = "A few small checks keep the read trustworthy.";
            brief.Tone = "watch";
            return;
        }

        // Scans the signals in a fixed order. Plan status can never match here, because any state
        // that softens it has already returned above; that is why the switch has no plan case and
        // would fall to "Review detail".
        var softenedSignal = new[] { brief.Confidence, brief.WhatChanged, brief.PlanStatus, brief.Protection }
            .FirstOrDefault(s => s.SoftensDone);
        if (softenedSignal is not null)
        {
            // Nothing is actively wrong and nothing is urgent, but one check could still
            // make the picture clearer. Present that as an optional choice, not an
            // implied problem and not a missing completion.
            brief.Kicker = "Nothing urgent";
            brief.Title = "Your main read is usable.";
            brief.Body = "Nothing time-sensitive is waiting. One background check could make the picture clearer when you have a minute.";
            brief.PrimaryActionLabel = softenedSignal.Kicker switch
            {
                "Data confidence" => "Improve data confidence",
                "What changed" => "Add comparison history",
                "Protection" => "Review protection note",
                _ => "Review detail"
            };
            // Falls back to /Readiness when the chosen signal has no link.
            brief.PrimaryActionHref = string.IsNullOrWhiteSpace(softenedSignal.Href) ? "/Readiness" : softenedSignal.Href;
            brief.PrimaryActionReason = softenedSignal.Detail;
            brief.Tone = "watch";
            return;
        }

        // Reached only when no rule above matched and no signal softens, which is the only path
        // that sets IsDoneForToday.
        brief.Kicker = "Done for today";
        brief.Title = "You're clear for today.";
        brief.Body = "The money picture is current enough for today's read, no data warning is asking for attention, and nothing time-sensitive is waiting.";
        brief.PrimaryActionLabel = "See what changed";
        brief.PrimaryActionHref = "/Reports";
        brief.PrimaryActionReason = "Optional: use the clean read to understand what moved since last month.";
        brief.Tone = "good";
        brief.IsDoneForToday = true;
    }

    public DataFolderGeneration CaptureDataFolderGeneration()
    {
        // Holding the write lease keeps a replacement from landing between reading the folder path
        // and reading the stamp.
        using var _ = AcquireDataWriteLease();
        return new DataFolderGeneration(_dataFolder, ReadDataFolderReplacementStamp());
    }

    public DataFolderChange DataFolderChangedSince(DataFolderGeneration captured)
    {
        using var _ = AcquireDataWriteLease();
        // An unfinished restore is reported before any path or stamp comparison, because neither
        // can be trusted until the restore completes.
        if (HasAccountSourceRestoreIncompleteMarker)
            return DataFolderChange.RestoreDidNotFinish;

        // The path is compared case-insensitively and the stamp exactly. A missing stamp file
        // reads as "", so two reads with no file count as unchanged.
        return !string.Equals(captured.Folder, _dataFolder, StringComparison.OrdinalIgnoreCase)
            ? DataFolderChange.Replaced
            : string.Equals(captured.Stamp, ReadDataFolderReplacementStamp(), StringComparison.Ordinal)
                ? DataFolderChange.None
                : DataFolderChange.Replaced;
    }

    public void RecordDataFolderReplacement()
    {
        // The caller must already hold the lease, so the stamp write cannot race a concurrent
        // capture or compare.
        if (!OwnsDataWriteLease)
            throw new InvalidOperationException("A data-folder replacement is recorded under the data-folder lease.");

        // Clears the cached interrupted-save state, since it describes the folder contents that
        // were just replaced.
        _interruptedFinancialSaveFinished = null;
        var path = DataFolderReplacementStampPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh GUID in "N" format makes every replacement's stamp differ from the last, and the
        // atomic write keeps readers from seeing a partly written stamp.
        DurableFile.WriteAllTextAtomic(path, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// The build runs outside the lease, between a capture and a check. If the folder is replaced
    /// during the first attempt, that result is discarded and the build runs once more; a second
    /// replacement or an unfinished restore throws instead of returning data from mixed
    /// generations.
    /// </summary>
    public T BuildFromOneDataFolderGeneration<T>(Func<T> build)
    {
        ArgumentNullException.ThrowIfNull(build);

        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var captured = CaptureDataFolderGeneration();
            var result = build();

            switch (DataFolderChangedSince(captured))
            {
                case DataFolderChange.None:
                    return result;
                case DataFolderChange.RestoreDidNotFinish:
                    throw DataFolderChangedDuringBuildException.RestoreDidNotFinish();
                case DataFolderChange.Replaced when attempt == 1:
                    continue;
                case DataFolderChange.Replaced:
                    throw DataFolderChangedDuringBuildException.ReplacedTwice();
            }
        }

        // Every switch case returns, continues or throws, so this line is reached only if
        // DataFolderChangedSince returns a value the switch does not list.
        throw new InvalidOperationException("The bounded generation loop ended without returning or throwing.");
    }

    private string ReadDataFolderReplacementStamp()
    {
        var path = DataFolderReplacementStampPath;
        // Trimming keeps stray whitespace or a trailing newline in the file from changing the
        // compared stamp.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }
}
