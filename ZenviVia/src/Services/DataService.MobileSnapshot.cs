/*
 * Guards new-key creation and builds read models and a mobile snapshot from the same transaction
 * store. Before a new encryption key is made, the staging folder's recovery journals are
 * inspected, and the method refuses unless each matching journal is a plain, strictly decoded text
 * file whose every entry parses. The spending read models share one screening path: resolve the
 * effective partner, load transactions, keep only that partner's visible account IDs when a set is
 * returned, then drop transfer-like and excluded rows. The snapshot gathers desktop reports once
 * and hands them to static builders, each of which returns the first case that matches in a fixed
 * priority order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Konscious.Security.Cryptography;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        // Business activity must never supply a recovery key paired with a
        // journal it did not freshly create. A partner/protect/enable journal
        // may be resumed or discarded only when acknowledged key data matches;
        // otherwise stop while the journals and family data remain untouched.

        private void RefuseUnsafeCommittedImportJournalsBeforeNewKey()
        {
            // Every step sits inside this try so that the listed I/O, parse, access and argument
            // failures all surface as one InvalidOperationException that keeps the original as its
            // inner exception; other exception types pass through untranslated.
            try
            {
                var dir = DataPath("_staging");
                // The link check runs before any probe, so a linked staging folder is refused
                // rather than followed.
                if (!IsLinkFreeDataPath("_staging"))
                    throw new IOException("The import recovery folder is linked.");
                var dirKind = PathProbe.Probe(dir);
                // No staging folder means there are no journals that could block a new key, so the
                // method returns without error.
                if (dirKind == PathKind.Missing) return;
                if (dirKind != PathKind.Directory)
                    throw new IOException("The import recovery folder cannot be inspected.");
                // Entries whose names fail either name check are skipped, not rejected; only names
                // passing both are read and parsed.
                foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
                {
                    // The forward-slash data-relative form is the form the path helpers in this
                    // class take, so each member is re-validated through them rather than opened
                    // by its absolute path.
                    var relative = "_staging/" + Path.GetFileName(entry);
                    if (!IsMarkerSafetyTextName(relative)
                        || !IsMarkerSafetyJournal(relative)) continue;
                    // Name disposition is new-key safety, not fresh import
                    // ownership. Any committed workspace other than this
                    // change's own requires plain, fully parseable bytes;
                    // otherwise a new key could make the next ordinary save
                    // cancel a journal whose original identity was never
                    // proven.
                    var bytes = ReadPlainNewKeyMember(relative)
                        ?? throw new IOException("An import recovery journal changed during inspection.");
                    // A single unparseable trimmed line throws and aborts the whole inspection, so
                    // one bad entry in any journal blocks the new key.
                    foreach (var line in ImportAccountReservationJournal.SplitEntries(bytes))
                    {
                        if (!ImportAccountReservationJournal.TryParseEntry(
                                line.Trim(), out _, out _))
                            throw new InvalidDataException(
                                "A committed import recovery entry cannot be verified.");
                    }
                }
                // The folder is checked again after enumeration to catch it being swapped for a
                // link or a non-directory while the members were read.
                if (!IsLinkFreeDataPath("_staging")
                    || PathProbe.Probe(dir) != PathKind.Directory)
                    throw new IOException("The import recovery folder changed during inspection.");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or UnauthorizedAccessException or System.Security.SecurityException
                or ArgumentException or NotSupportedException)
            {
                // The message states that nothing was written, which holds because every check
                // above only reads.
                throw new InvalidOperationException(
                    "BrimeMex cannot verify a pending import recovery record before creating a new encryption key. Nothing from this enable was written. Keep the data folder and recovery journals unchanged and restore their matching encryption information or an openable backup.",
                    ex);
            }
        }
        /// <summary>
        /// Returns null only when the member is missing. It throws when the path is linked, is not
        /// a regular file, changes kind or gains a link during the read, or when the bytes start
        /// with the encrypted-envelope version byte. The strict decoder (throwOnInvalidBytes true)
        /// throws DecoderFallbackException, an ArgumentException subclass, which the caller's
        /// filter translates.
        /// </summary>
        private string? ReadPlainNewKeyMember(string relative)
        {
            if (!IsLinkFreeDataPath(relative))
                throw new IOException("A business correction path is linked.");
            var path = DataPath(relative);
            var kind = PathProbe.Probe(path);
            if (kind == PathKind.Missing) return null;
            if (kind != PathKind.File)
                throw new IOException("A business correction path cannot be inspected.");
            // The bytes are read first and the path is re-probed afterwards, so the link and
            // file-kind checks also cover the moment of reading.
            var bytes = DurableFile.ReadAllBytesShared(path);
            if (!IsLinkFreeDataPath(relative)
                || PathProbe.Probe(path) != PathKind.File
                || AesGcmEnvelope.BeginsWithVersionByte(bytes))
                throw new InvalidDataException(
                    "A business correction file is not proved plain.");
            // The decoded text is passed through StripBom before it is returned to the caller for
            // splitting into entries.
            return StripBom(new UTF8Encoding(false, true).GetString(bytes));
        }
        /// <summary>
        /// Groups outflows by upper-cased payee and Personal/Business over monthsLookback calendar
        /// months that end with the month of the latest screened transaction, not today. Example:
        /// latest row 17 March, lookback 12, anchor 1 March, minMonth 1 April of the prior year,
        /// twelve Months entries.
        /// </summary>
        public MerchantSummary BuildMerchantSummary(int monthsLookback = 12, string? partnerShortName = null)
        {
            partnerShortName = EffectivePartner(partnerShortName);
            var r = new MerchantSummary();
            var txs = LoadTransactions();
            // Per-person: only this partner's own imported transactions (owned accounts).
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
                // A null ID set means no restriction, so every loaded transaction stays.
                if (visibleIds != null)
                    txs = txs.Where(t => visibleIds.Contains(t.AccountId)).ToList();
            }
            txs = txs.Where(t => !IsTransferLike(t)).ToList();
            // With nothing left after screening, the summary is returned with its default Months
            // and MonthsCovered, not an empty window.
            if (txs.Count == 0) return r;

            var latest = txs.Max(t => t.Date);
            var anchor = new DateTime(latest.Year, latest.Month, 1);
            // With monthsLookback 0, minMonth falls a month after the anchor, so every row is
            // skipped and Months is empty; a negative value makes Enumerable.Range below throw.
            var minMonth = anchor.AddMonths(-(monthsLookback - 1));

            var incomeCats = LoadCategories().Where(c => c.IsIncome).Select(c => c.Name)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var agg = new Dictionary<(string payee, string biz), MerchantStat>();
            foreach (var t in txs)
            {
                if (t.Date < minMonth) continue;
                // Zero amounts are skipped along with inflows; only strictly negative rows count.
                if (t.Amount >= 0) continue; // spend side only — real outflows
                // Same filtering as GetSpendingReport: remove transfers and income/refunds.
                if (string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase)) continue;
                // A row counts as income when its category is a configured income name
                // (case-insensitive) or starts with either income prefix.
                bool isIncCat = incomeCats.Contains(t.Category)
                    || t.Category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
                    || t.Category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);
                if (isIncCat) continue;
                // The displayed payee name comes from the first row seen for its group; later
                // spellings only add to the totals.
                var payee = string.IsNullOrWhiteSpace(t.Payee) ? "(no payee)" : t.Payee.Trim();
                // Any Usage other than Personal, including blank, goes to the Business group.
                var biz = string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase) ? "Personal" : "Business";
                // Upper-casing the key merges "Cafe" and "CAFE" into one merchant row.
                var key = (payee.ToUpperInvariant(), biz);
                if (!agg.TryGetValue(key, out var st))
                {
                    st = new MerchantStat { Payee = payee, BusinessPersonal = biz };
                    agg[key] = st;
                }
                var mo = new DateTime(t.Date.Year, t.Date.Month, 1);
                var spend = Math.Abs(t.Amount);
                st.Total += spend;
                st.TxCount += 1;
                // A month not yet seen yields prev = 0, so the first spend starts that month's
                // bucket.
                st.Amounts.TryGetValue(mo, out var prev);
                st.Amounts[mo] = prev + spend;
                // BusinessShare adds only rows tagged exactly Business, so blank-Usage rows fall
                // in the Business group's Total but not its BusinessShare.
                if (string.Equals(t.Usage, "Business", StringComparison.OrdinalIgnoreCase))
                    st.BusinessShare += spend;
            }
            r.MonthsCovered = monthsLookback;
            r.Months = Enumerable.Range(0, monthsLookback).Select(i => minMonth.AddMonths(i)).ToList();
            // Merchants are ordered by total spend, largest first.
            r.Merchants = agg.Values.OrderByDescending(s => s.Total).ToList();
            return r;
        }
        // Year-to-date spending and earning for a scope ("All" | "Personal" | "Business"),
        // restricted to one partner's visible transactions. Transfers are excluded, and so
        // are uncategorized inflows - a paycheck whose Usage tag was never set (and so
        // defaults to Business) would otherwise inflate the Business income tally.
        public (decimal spent, decimal earned) ComputeSpendingYtd(int year, string scope, string? partnerShortName = null)
        {
            // Rows count only when dated from 1 January of the year through today's local date, so
            // a future year yields (0, 0).
            partnerShortName = EffectivePartner(partnerShortName);
            var jan1 = new DateTime(year, 1, 1);
            var today = DateTime.Today;
            var txs = LoadTransactions();
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var visIds = VisibleAccountIdsForOwner(partnerShortName);
                if (visIds != null) txs = txs.Where(t => visIds.Contains(t.AccountId)).ToList();
            }
            var incomeCats = LoadCategories().Where(c => c.IsIncome).Select(c => c.Name)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            decimal spent = 0, earned = 0;
            foreach (var t in txs)
            {
                // Only rows dated within the year and no later than today count. Future-dated rows
                // in the year are left out.
                if (t.Date < jan1 || t.Date > today || t.Date.Year != year) continue;
                // Transfers are removed before scope filtering so they never reach either tally.
                if (IsTransferLike(t)) continue;
                var biz = string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase)
                    ? "Personal" : "Business";
                // Scope "All" keeps every row; any other value is matched against
                // Personal/Business case-insensitively, and an unknown scope keeps nothing.
                if (!(string.Equals(scope, "All", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(biz, scope, StringComparison.OrdinalIgnoreCase))) continue;
                // An uncategorized inflow (paycheck / deposit / refund the user hasn't
                // classified yet) is left out of every tally here.
                if (IsUncategorizedInflow(t)) continue;
                // Income uses the same test as the merchant summary: a configured income name or
                // either income prefix.
                var isIncome = incomeCats.Contains(t.Category)
                    || t.Category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
                    || t.Category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);
                // The income flag is passed in so the exclusion check can treat income and spend
                // rows differently.
                if (IsExcludedFromSummary(t, isIncome)) continue;
                // Both tallies are signed: a positive non-income row reduces spent. Example: -40
                // groceries plus a +10 grocery refund gives spent 30; an income-category outflow
                // lowers earned.
                if (isIncome) earned += t.Amount; else spent += -t.Amount;
            }
            return (spent, earned);
        }
        // Sum of screened uncategorized inflows in [from..through] - the money
        // a months ledger treats as income pending categorization. Screened
        // the same way as every other read model: partner visibility,
        // transfer-like rows, and deliberate exclusions.
        public decimal SumUncategorizedInflows(DateTime from, DateTime through,
                                               string scope = "All",
                                               string? partnerShortName = null)
        {
            // Uses the same partner screening as the other read models.
            partnerShortName = EffectivePartner(partnerShortName);
            var txs = LoadTransactions();
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var visIds = VisibleAccountIdsForOwner(partnerShortName);
                if (visIds != null) txs = txs.Where(t => visIds.Contains(t.AccountId)).ToList();
            }
            decimal total = 0;
            foreach (var t in txs)
            {
                // Both bounds are inclusive, compared against the transaction's Date value.
                if (t.Date < from || t.Date > through) continue;
                if (!IsUncategorizedInflow(t)) continue;
                // Uncategorized inflows are tested for exclusion as non-income, matching how they
                // are kept out of the income tally in ComputeSpendingYtd.
                if (IsTransferLike(t) || IsExcludedFromSummary(t, false)) continue;
                var biz = string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase)
                    ? "Personal" : "Business";
                if (!(string.Equals(scope, "All", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(biz, scope, StringComparison.OrdinalIgnoreCase))) continue;
                // Amounts are added as stored, signed.
                total += t.Amount;
            }
            return total;
        }
        public MobileSnapshot GetMobileSnapshot(DateTime? asOf = null, DateTimeOffset? generatedAtUtc = null)
        {
            // The time of day is dropped, so every report below sees the same calendar day.
            var day = (asOf ?? DateTime.Today).Date;
            // A caller-supplied offset is converted to UTC, so the stamp is UTC whatever offset
            // was passed.
            var generated = (generatedAtUtc ?? DateTimeOffset.UtcNow).UtcDateTime;
            // A partner-scoped service may reuse only its own request-scoped
            // operational models. Do not sync (mutating) or slice (global) the
            // action queue: the service deliberately withholds those unscoped,
            // partner-private ports from request services.
            var actionQueue = IsRequestScopedToPartner
                ? new ActionQueueSlice()
                : SliceActionQueue(SyncActionQueue(day), day);
            // Each report is built once here and shared with every builder, so trust, freshness,
            // change and learn sections all read the same state.
            var dataSanity = GetDataSanityCheck();
            var capture = GetCaptureSummary();
            var setup = GetSetupCompletion();
            var review = GetTransactionReviewReport(null, day);
            var change = GetMonthlyChangeReport(day);
            var brief = IsRequestScopedToPartner
                ? new DailyTrustBrief { AsOf = day }
                : GetDailyTrustBrief(actionQueue, dataSanity, capture, setup, day);
            // Only the first flag whose Severity is exactly "warn" is used; other severities are
            // ignored here.
            var warnFlag = dataSanity.Flags.FirstOrDefault(f => f.Severity == "warn");
            // The reason is replaced only when it equals the warning title exactly (ordinal), so a
            // brief led by some other action keeps its reason.
            if (warnFlag != null && string.Equals(brief.PrimaryActionReason, warnFlag.Title,
                    StringComparison.Ordinal))
            {
                // The imperative action is the data warning; the trust-state reason
                // must teach why today's read isn't solid, without any figures.
                // (Amount-free by construction - the snapshot holds no money.)
                brief.PrimaryActionReason =
                    "A data warning is flagged — your desktop shows which account and the one-step fix.";
            }
            // This runs after the warning rewrite, so an urgent queue item pointing at the queue
            // overrides it. A partner-scoped service has an empty queue, so this never applies
            // there.
            if (actionQueue.Urgent.Count > 0
                && string.Equals(brief.PrimaryActionHref, "/Actions#queue", StringComparison.OrdinalIgnoreCase))
            {
                brief.PrimaryActionReason =
                    "A time-sensitive desktop queue item is open — review the desktop details before relying on today's read.";
            }

            // The done note is set on the converted brief, not on the desktop brief, and only when
            // it reports done for today.
            var mobileBrief = MobileSnapshotBrief.From(brief);
            if (mobileBrief.IsDoneForToday)
                mobileBrief.DoneNote =
                    "You're caught up — the rest can wait until it actually needs you.";
            // Every snapshot is stamped schema version 1 with source "desktop-local".
            return new MobileSnapshot
            {
                SchemaVersion = 1,
                GeneratedAtUtc = generated,
                AsOf = day,
                Source = "desktop-local",
                Greeting = BuildMobileGreeting(),
                Trust = BuildMobileTrustState(brief, review, change, actionQueue, dataSanity, capture, setup, day),
                Freshness = BuildMobileFreshness(review, day),
                Brief = mobileBrief,
                WhatChanged = BuildMobileChangeSummary(change),
                LearnPlan = BuildMobileLearnCard(brief, review, change, setup),
                OneAction = BuildMobileAction(brief),
                Capture = MobileCaptureSummary.From(capture),
                Privacy = MobileSnapshotPrivacyBoundary.Default
            };
        }
        /// <summary>
        /// Returns the first matching state in this order: captured items awaiting review, a data
        /// warning, a needs-review tone or urgent queue item, stale data, incomplete setup, no
        /// transactions, no comparison history, then current.
        /// </summary>
        private static MobileTrustState BuildMobileTrustState(
            DailyTrustBrief brief, TransactionReviewReport review, MonthlyChangeReport change,
            ActionQueueSlice queue, DataSanityReport sanity, CaptureSummary capture,
            SetupCompletionStatus setup, DateTime today)
        {
            // The reason text is singular only for exactly one item; other counts use the N0
            // format.
            if (capture.NeedsReview)
                return new MobileTrustState
                {
                    State = "waiting_on_desktop",
                    Label = "Waiting on desktop",
                    Reason = capture.ReviewItemCount == 1
                        ? "1 captured item is waiting for desktop review."
                        : $"{capture.ReviewItemCount:N0} captured items are waiting for desktop review.",
                    NextStepLabel = "Review captured data",
                    NextStepHref = "/Captured"
                };

            // The warning's own fix label and link are used when present, else the data-health
            // defaults.
            var warnFlag = sanity.Flags.FirstOrDefault(f => f.Severity == "warn");
            if (warnFlag != null)
                return new MobileTrustState
                {
                    State = "needs_review",
                    Label = "Needs review",
                    Reason = "One data warning could skew today's read — your desktop names the account and the one-step fix.",
                    NextStepLabel = string.IsNullOrWhiteSpace(warnFlag.FixLabel) ? "Review data warning" : warnFlag.FixLabel,
                    NextStepHref = string.IsNullOrWhiteSpace(warnFlag.FixHref) ? "/DataHealth" : warnFlag.FixHref
                };

            // The reason falls back from the brief's action reason to its body to fixed text, via
            // FirstNonEmpty.
            if (brief.Tone == "needs-review" || queue.Urgent.Count > 0)
                return new MobileTrustState
                {
                    State = "needs_review",
                    Label = "Needs review",
                    Reason = FirstNonEmpty(
                        brief.PrimaryActionReason,
                        brief.Body,
                        "A review item is blocking confidence."),
                    NextStepLabel = FirstNonEmpty(brief.PrimaryActionLabel, "Review"),
                    NextStepHref = FirstNonEmpty(brief.PrimaryActionHref, "/Actions#queue")
                };

            // A future-dated newest transaction gives a negative day count, which never reads as
            // stale.
            int? daysSinceNewest = review.NewestTransaction == null
                ? null
                : (today - review.NewestTransaction.Value.Date).Days;
            // Stale starts at 46 days; exactly 45 days old passes on to the later checks. The same
            // 45-day line splits the freshness labels.
            if (daysSinceNewest is > 45)
                return new MobileTrustState
                {
                    State = "stale",
                    Label = "Stale",
                    Reason = $"Newest transaction is {daysSinceNewest:N0} days old.",
                    NextStepLabel = "Import fresh data",
                    NextStepHref = "/Import"
                };

            // The ?? fallbacks replace only null, so a blank step label or link from setup passes
            // through unchanged, unlike the FirstNonEmpty fallbacks elsewhere.
            if (!setup.IsComplete)
                return new MobileTrustState
                {
                    State = "partial",
                    Label = "Partial",
                    Reason = $"{setup.RequiredDone} of {setup.RequiredTotal} essential setup pieces are done.",
                    NextStepLabel = setup.NextStepLabel ?? "Continue setup",
                    NextStepHref = setup.NextStepLink ?? "/Setup"
                };

            // Reached only when setup is complete, so an empty history is reported separately from
            // unfinished setup.
            if (review.TotalTransactions == 0)
                return new MobileTrustState
                {
                    State = "partial",
                    Label = "Partial",
                    Reason = "No transaction history is imported yet.",
                    NextStepLabel = "Import transactions",
                    NextStepHref = "/Import"
                };

            // Needs two comparable windows before the current state can be given.
            if (!change.HasFlowHistory)
                return new MobileTrustState
                {
                    State = "partial",
                    Label = "Partial",
                    Reason = "Two comparable transaction windows are needed before mobile can explain what changed.",
                    NextStepLabel = "Add comparison history",
                    NextStepHref = "/Import"
                };

            // A done-for-today brief gets fixed reassurance text; otherwise its body, else a
            // default.
            return new MobileTrustState
            {
                State = "current",
                Label = "Current",
                Reason = brief.IsDoneForToday
                    ? "The desktop read is clean enough for today's mobile snapshot."
                    : FirstNonEmpty(brief.Body, "The latest desktop snapshot is usable."),
                NextStepLabel = FirstNonEmpty(brief.PrimaryActionLabel, "See what changed"),
                NextStepHref = FirstNonEmpty(brief.PrimaryActionHref, "/Reports")
            };
        }
        /// <summary>
        /// Labels by age of the newest transaction: up to 1 day reads as today (negative counts
        /// included), up to 7 shows the date in current-culture MMM d form, up to 45 shows the day
        /// count, and beyond that the count is marked as an estimate.
        /// </summary>
        private static MobileFreshness BuildMobileFreshness(TransactionReviewReport review, DateTime today)
        {
            DateTime? latest = review.NewestTransaction?.Date;
            int? days = latest == null ? null : (today - latest.Value).Days;
            string label = latest == null
                ? "No transactions imported yet."
                : days <= 1
                    ? "Current through today."
                    : days <= 7
                        ? $"Current through {latest.Value:MMM d}."
                        : days <= 45
                            ? $"Newest transaction is {days:N0} days old."
                            : $"Estimated: newest transaction is {days:N0} days old.";

            return new MobileFreshness
            {
                LatestTransactionDate = latest,
                DaysSinceLatestTransaction = days,
                Label = label
            };
        }
        /// <summary>
        /// Produces at most five items: up to four category movers, or one placeholder, plus an
        /// optional tracked-balance item.
        /// </summary>
        public static MobileChangeSummary BuildMobileChangeSummary(MonthlyChangeReport change)
        {
            var items = new List<MobileChangeItem>();

            if (!change.HasFlowHistory)
            {
                items.Add(new MobileChangeItem
                {
                    Kind = "history-needed",
                    Title = "Needs a prior month",
                    Detail = "Two comparable transaction windows unlock a clean month-over-month read.",
                    Tone = "watch",
                    Href = "/Import"
                });
            }
            else
            {
                // Movers are taken in the order the change report lists them, capped at four.
                foreach (var mover in change.Movers.Take(4))
                {
                    // A zero delta reads "lower" with a good tone, since only a positive delta
                    // counts as higher.
                    string direction = mover.Delta > 0 ? "higher" : "lower";
                    items.Add(new MobileChangeItem
                    {
                        Kind = "category-move",
                        Title = $"{mover.Category} moved {Money0Mobile(Math.Abs(mover.Delta))} {direction}",
                        Detail = $"{change.ThisSpanLabel}: {Money0Mobile(mover.This)}. {change.PriorSpanLabel}: {Money0Mobile(mover.Prior)}.",
                        Tone = mover.Delta > 0 ? "watch" : "good",
                        Href = "/Reports"
                    });
                }

                // With history but no movers, one no-major-move item stands in so the list is
                // never empty.
                if (items.Count == 0)
                {
                    items.Add(new MobileChangeItem
                    {
                        Kind = "no-major-move",
                        Title = "No major category move",
                        Detail = $"Nothing moved more than $25 between {change.ThisSpanLabel} and {change.PriorSpanLabel}.",
                        Tone = "good",
                        Href = "/Reports"
                    });
                }
            }

            // The balance item is added only with balance history and a non-zero move, and only
            // while fewer than five items exist.
            if (change.HasBalanceHistory && change.NetWorthMove != 0 && items.Count < 5)
            {
                string direction = change.NetWorthMove > 0 ? "up" : "down";
                items.Add(new MobileChangeItem
                {
                    Kind = "tracked-balance-move",
                    Title = "Tracked balances moved " + Money0Mobile(Math.Abs(change.NetWorthMove)) + " " + direction,
                    Detail = "Based on the latest and prior balance snapshots, without listing account-level balances.",
                    Tone = change.NetWorthMove >= 0 ? "good" : "watch",
                    Href = "/Reports"
                });
            }

            // The cap of five is applied before the win note is worked out, so the note describes
            // only what is shown.
            var shown = items.Take(5).ToList();
            // Favorable items are counted among category and balance moves; placeholders are
            // ignored.
            var flowItems = shown.Where(i => i.Kind is "category-move" or "tracked-balance-move").ToList();
            int favorableCount = flowItems.Count(i => i.Tone == "good");
            bool spendingWentDown = shown.Any(i => i.Kind == "category-move" && i.Tone == "good");
            // Only a real drop in income may explain away lower spending -
            // never a partial week arithmetic-wiping a small unchanged base.
            bool incomeDroppedMeaningfully = change.IncomeDelta <= -50m;
            // A win note needs flow history, at least one lower category, and an income change
            // above -50. Example: IncomeDelta -30 still shows it, -50 suppresses it; "All" only
            // when every shown flow item is good.
            string winNote = change.HasFlowHistory && spendingWentDown && !incomeDroppedMeaningfully
                ? (favorableCount == flowItems.Count
                    ? "All of this moved in your favor."
                    : "Some of this moved in your favor.")
                : "";

            return new MobileChangeSummary
            {
                ThisSpanLabel = change.ThisSpanLabel,
                PriorSpanLabel = change.PriorSpanLabel,
                Items = shown,
                Explainer = change.HasFlowHistory
                    ? "Partial months are compared with the same day span last month, so a young month is never judged against a finished one."
                    : "",
                WinNote = winNote
            };
        }
        /// <summary>
        /// Picks one lesson in priority order: setup, then imports, then confidence, then how to
        /// read changes, else the daily-loop card.
        /// </summary>
        private static MobileLearnCard BuildMobileLearnCard(
            DailyTrustBrief brief, TransactionReviewReport review, MonthlyChangeReport change, SetupCompletionStatus setup)
        {
            if (!setup.IsComplete)
                return new MobileLearnCard
                {
                    Topic = "setup",
                    Title = "Why setup comes first",
                    Body = "A few household and account basics give every later read the context it needs.",
                    Href = "/Setup"
                };

            if (review.TotalTransactions == 0)
                return new MobileLearnCard
                {
                    Topic = "imports",
                    Title = "Why recent imports matter",
                    Body = "BrimeMex can explain patterns only after it has a recent slice of real activity.",
                    Href = "/Import"
                };

            if (brief.Tone == "needs-review")
                return new MobileLearnCard
                {
                    Topic = "confidence",
                    Title = "What confidence means",
                    Body = "A trust flag means the picture may still be useful, but one input could skew what you see.",
                    Href = "/TransactionReview"
                };

            if (change.HasFlowHistory)
                return new MobileLearnCard
                {
                    Topic = "what-changed",
                    Title = "How to read what changed",
                    Body = "Month-to-date is compared with the same day span last month, so a partial month is not judged against a full one.",
                    Href = "/Reports"
                };

            return new MobileLearnCard
            {
                Topic = "daily-loop",
                Title = "Use mobile for the daily check-in",
                Body = "The mobile loop is to understand what changed, check confidence, handle one small item, and stop.",
                Href = "/Readiness"
            };
        }
        /// <summary>
        /// The policy is derived from the href after its default is applied, so the policy always
        /// matches the link sent to the phone.
        /// </summary>
        private static MobileSnapshotAction BuildMobileAction(DailyTrustBrief brief)
        {
            string href = FirstNonEmpty(brief.PrimaryActionHref, "/Readiness");
            return new MobileSnapshotAction
            {
                Label = FirstNonEmpty(brief.PrimaryActionLabel, "Review"),
                Reason = FirstNonEmpty(brief.PrimaryActionReason, brief.Body),
                Href = href,
                Tone = FirstNonEmpty(brief.Tone, "watch"),
                Policy = MobileActionPolicy.ForHref(href)
            };
        }
        /// <summary>
        /// A partner-scoped service returns an empty greeting before touching the partners file.
        /// </summary>
        private string BuildMobileGreeting()
        {
            // The primary partner's first name, for a warm greeting - empty
            // when no partners are set up yet (the phone then shows no greeting).
            // A partner-scoped service leaves this to its unscoped opener.
            if (IsRequestScopedToPartner) return "";
            // Any failure while loading or reading partners yields an empty greeting rather than
            // failing the snapshot.
            try
            {
                var partners = LoadPartners("partners.csv");
                // Prefers the partner whose role is primary; otherwise the first listed; an empty
                // list leaves me null and the greeting empty.
                var me = partners.FirstOrDefault(p => string.Equals(
                    p.Role, "primary", StringComparison.OrdinalIgnoreCase)) ?? partners.FirstOrDefault();
                // ShortName wins when non-blank; otherwise the first space-separated word of Name.
                // A null Name throws inside the try and yields an empty greeting.
                var first = FirstNonEmpty(me?.ShortName,
                    me?.Name.Split(' ').FirstOrDefault());
                return string.IsNullOrWhiteSpace(first) ? "" : "Hi " + first + ".";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, else an empty string.
        /// Example: (null, "  ", " Ana ") gives "Ana".
        /// </summary>
        private static string FirstNonEmpty(params string?[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
        /// <summary>
        /// Whole-dollar invariant formatting with group separators, e.g. 1234.6 becomes "$1,235";
        /// callers pass absolute values so no sign appears after the dollar sign.
        /// </summary>
        private static string Money0Mobile(decimal value) => "$" + value.ToString("N0", CultureInfo.InvariantCulture);
    }
}
