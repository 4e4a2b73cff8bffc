/*
 * Re-encrypts leftover plaintext files after an interrupted encryption change, keeps a stored
 * high-water mark for transaction ids, and builds the transaction review report from which single
 * spot-checked groups can be confirmed. During resealing, a file that cannot be shown to be
 * plaintext sets `_encMigrationStoppedOn` and aborts the pass. The high-water file holds a header
 * line and one integer. `PreserveTransactionIdsBeforeWrite` raises that value when the incoming
 * ledger text would drop ids still on disk. `ConfirmTransactionReviewImportLabel` rebuilds the
 * full report and repeats its import spot-check filters, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    /// <summary>
    /// Reads historical transactions from a BrimeMex data directory.
    /// </summary>
    public partial class DataService
    {
        /// <summary>
        /// Walks the data files under the gateway-owned subtrees that count as clutter and have
        /// link-free paths, optionally leaving out anything under imports/pdfs/. The list is built
        /// with ToList first so every path is known before any file is rewritten. Files resealed
        /// before a throw stay resealed, and a rerun skips them because they already open under the
        /// key.
        /// </summary>
        private void ResealOldFormatClutterLocked(byte[] dek, HashSet<string> recorded, bool skipStatementFolder)
        {
            foreach (var relative in GatewayOwnedSubtrees
                         .SelectMany(EnumerateDataFilesRecursive)
                         .Where(IsGatewaySubtreeClutter)
                         .Where(IsLinkFreeDataPath)
                         .Where(relative => !skipStatementFolder
                             || !relative.StartsWith("imports/pdfs/", StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                string path = DataPath(relative);
                var info = new FileInfo(path);
                // A path listed during enumeration may have gone by now; it is skipped, not
                // treated as an error.
                if (!info.Exists)
                {
                    continue;
                }
                // The size is checked before the whole file is read into memory. A single
                // oversized file aborts the entire pass, not just that file.
                if (info.Length > SealedClutterMaxBytes)
                {
                    throw new InvalidDataException("The interrupted encryption change cannot check " + relative
                        + " within its file limit; restore a complete backup before retrying.");
                }
                byte[] text = DurableFile.ReadAllBytesShared(path);
                // Content that already decrypts under this key is sealed and is left untouched.
                if (OpensUnder(dek, text))
                {
                    continue;
                }
                // Bytes that start like an envelope but do not open under this key may be
                // ciphertext under some other key. They are sealed as-is only when `recorded`
                // holds the matching entry from `SealAsIsEntry` for this path and content.
                // Otherwise the stop is recorded with cause `DoesNotOpen` before throwing.
                if (AesGcmEnvelope.BeginsWithVersionByte(text)
                    && !recorded.Contains(SealAsIsEntry(relative, text)))
                {
                    _encMigrationStoppedOn = new EncryptionMigrationStop(
                        relative,
                        EncryptionMigrationStopCause.DoesNotOpen);
                    throw new InvalidDataException("The interrupted encryption change cannot prove " + relative
                        + " was plaintext; restore a complete backup before retrying.");
                }
                // Every remaining file is treated as plaintext, encrypted under the key and
                // replaced atomically.
                WriteRawAtomic(relative, AesGcmEnvelope.Encrypt(dek, text));
            }
        }

        /// <summary>
        /// Returns 0 when the registry has no non-blank lines. Otherwise it needs exactly two
        /// non-blank lines: the header, then an integer. `NumberStyles.None` rejects signs and
        /// separators, so "-5", "1,000" or a value beyond int range makes the registry malformed
        /// and throws.
        /// </summary>
        private int ReadTransactionIdHighWater()
        {
            // Refuses while encryption is locked, so callers fail before any ledger change.
            if (EncryptionLocked)
            {
                throw new InvalidOperationException("Unlock data encryption before changing the ledger.");
            }
            var lines = ReadDataLines(TransactionIdHighWaterFile).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            if (lines.Length == 0)
            {
                return 0;
            }
            if (lines.Length != 2
                || lines[0].Trim() != TransactionIdHighWaterHeader
                || !int.TryParse(lines[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int highest))
            {
                throw new InvalidDataException("The transaction id registry is malformed. Restore transaction-id-high-water.csv from backup before changing the ledger.");
            }
            return highest;
        }

        /// <summary>
        /// When the incoming ledger text tops out at a lower id than transactions.csv on disk,
        /// records the disk maximum, unless the stored value already matches or exceeds it.
        /// Example: stored 40, disk 57, incoming 52 means 57 is written. With incoming 60, or with
        /// a stored 57 or more, nothing is written.
        /// </summary>
        private void PreserveTransactionIdsBeforeWrite(string after)
        {
            static int HighestId(string text)
            {
                int highest = 0;
                // Rows whose TransactionId is blank or non-numeric are ignored, so text with no
                // valid ids yields 0.
                foreach (var row in OwnedCsvReader.Parse(text).Rows)
                    if (int.TryParse(row.GetField("TransactionId"), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                    {
                        highest = Math.Max(highest, id);
                    }
                return highest;
            }
            // Reading the registry first makes a locked or malformed registry throw before any
            // write happens.
            int persisted = ReadTransactionIdHighWater();
            int disk = HighestId(ReadDataText("transactions.csv"));
            // The BOM is stripped so the first header field still parses as TransactionId.
            int incoming = HighestId(StripBom(after));
            if (disk > incoming && disk > persisted)
            {
                WriteDataText(TransactionIdHighWaterFile, TransactionIdHighWaterHeader + "\n"
                    + disk.ToString(CultureInfo.InvariantCulture) + "\n");
            }
        }

        /// <summary>
        /// Every figure is computed over the transactions visible to the effective partner. The
        /// quality score, label, next step and area confidences come last because they read the
        /// fields filled above.
        /// </summary>
        public TransactionReviewReport GetTransactionReviewReport(string partnerShortName = null, DateTime? asOf = null)
        {
            partnerShortName = EffectivePartner(partnerShortName);
            // Any time of day in `asOf` is dropped. Without it, the local current date is used.
            DateTime today = (asOf ?? DateTime.Today).Date;
            var report = new TransactionReviewReport
            {
                AsOf = today,
                Pulse = GetTransactionPulse(today, partnerShortName)
            };

            var allTransactions = LoadTransactions();
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            // A null set means no account restriction applies.
            if (visibleIds != null)
            {
                allTransactions = allTransactions.Where(t => visibleIds.Contains(t.AccountId)).ToList();
            }
            report.TotalTransactions = allTransactions.Count;

            // With no visible transactions, the report gets a fixed score of 0 and points to the
            // import page. Area confidences are still built, and the remaining lists keep their
            // initial values.
            if (allTransactions.Count == 0)
            {
                report.QualityScore = 0;
                report.QualityLabel = "Needs transaction history";
                report.NextStepTitle = "Import transactions";
                report.NextStepBody = "Bring in one recent export so BrimeMex can start showing where the money goes.";
                report.NextStepHref = "/Import";
                report.AreaConfidences = BuildAreaConfidences(report, today);
                return report;
            }

            // Income category names are matched case-insensitively and are passed on to the
            // variation, top-category and top-merchant calculations.
            var incomeNames = LoadCategories().Where(c => c.IsIncome).Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            report.OldestTransaction = allTransactions.Min(t => t.Date);
            report.NewestTransaction = allTransactions.Max(t => t.Date);
            // These counts overlap: one transaction can be uncategorized, excluded and unsourced
            // all at once.
            report.TransactionsNeedingReview = allTransactions.Count(NeedsCategoryReview);
            report.UncategorizedTransactions = allTransactions.Count(IsUncategorized);
            report.UncategorizedDollars = allTransactions.Where(IsUncategorized).Sum(t => Math.Abs(t.Amount));
            report.ExcludedTransactions = allTransactions.Count(t => string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase));
            report.RuleBackedTransactions = allTransactions.Count(t => IsSource(t, "rule", "manual", "ai", "heuristic"));
            report.ImportSourcedTransactions = allTransactions.Count(t => IsSource(t, "import"));
            report.UnsourcedTransactions = allTransactions.Count(t => string.IsNullOrWhiteSpace(t.CategorySource));

            // Sources are trimmed and lower-cased, and blank ones are grouped as "unsourced".
            // Dollars sum absolute amounts, so a refund and a charge both add to a slice.
            report.SourceMix = allTransactions
                .GroupBy(t => string.IsNullOrWhiteSpace(t.CategorySource) ? "unsourced" : t.CategorySource.Trim().ToLowerInvariant(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new CategorySourceSlice
                {
                    Source = g.Key,
                    Count = g.Count(),
                    Dollars = g.Sum(t => Math.Abs(t.Amount))
                })
                .OrderByDescending(s => s.Count)
                .ToList();

            // Groups are keyed by normalized payee, and groups with a blank key are dropped. The
            // suggested action and reason are taken from the group's first row only. At most 12
            // groups are kept, largest absolute total first.
            report.UncategorizedPayees = allTransactions
                .Where(IsUncategorized)
                .GroupBy(t => NormalizePayeeSmartOrLegacy(t.Payee), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                .Select(g => new ReviewPayeeRollup
                {
                    PayeeKey = g.Key,
                    DisplayPayee = MostRecentPayee(g),
                    Count = g.Count(),
                    AbsTotal = g.Sum(t => Math.Abs(t.Amount)),
                    LatestDate = g.Max(t => t.Date),
                    CurrentCategory = UncategorizedLabel,
                    SuggestedAction = SuggestedActionFor(g.First()),
                    ActionHref = "/Uncategorized",
                    Reason = ReasonForUncategorized(g.First())
                })
                .OrderByDescending(p => p.AbsTotal)
                .Take(12)
                .ToList();

            // Only non-split, categorized, non-excluded rows that `LooksLikeTransferNoise` flags
            // are considered, capped at 10 groups by absolute total. The link searches by the most
            // recent raw payee text, not by the normalized key.
            report.TransferCandidates = allTransactions
                .Where(t => !t.IsSplit)
                .Where(t => !IsUncategorized(t))
                .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
                .Where(t => LooksLikeTransferNoise(t.Payee, t.Category, Math.Abs(t.Amount)))
                .GroupBy(t => NormalizePayeeSmartOrLegacy(t.Payee), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                .Select(g => new ReviewPayeeRollup
                {
                    PayeeKey = g.Key,
                    DisplayPayee = MostRecentPayee(g),
                    Count = g.Count(),
                    AbsTotal = g.Sum(t => Math.Abs(t.Amount)),
                    LatestDate = g.Max(t => t.Date),
                    CurrentCategory = MostCommon(g.Select(t => t.Category)),
                    Accounts = g.Select(t => t.Account).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList(),
                    SuggestedAction = "Check exclude/transfer",
                    ActionHref = "/Transactions?Q=" + Uri.EscapeDataString(MostRecentPayee(g)),
                    Reason = "Looks like a payment or transfer that may be inflating spending."
                })
                .OrderByDescending(p => p.AbsTotal)
                .Take(10)
                .ToList();

            // Within each payee, rows are regrouped by account key and normalized description, and
            // rows whose description normalizes to blank are dropped. A group is reported when it
            // holds more than one distinct non-blank category. Example: three matching rows in
            // Groceries, Groceries and Dining give two categories, so the group is listed. This
            // list is not capped.
            report.CategoryVariations = allTransactions
                .Where(t => IsCategoryVariationCandidate(t, incomeNames))
                .GroupBy(t => NormalizePayeeSmartOrLegacy(t.Payee), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                .SelectMany(payeeGroup => payeeGroup
                    .Where(t => !string.IsNullOrWhiteSpace(NormalizeReviewDescription(t.Description)))
                    .GroupBy(t => new { AccountKey = NormalizeReviewAccount(t), DescriptionKey = NormalizeReviewDescription(t.Description) })
                    .Select(descriptionGroup => new
                    {
                        PayeeKey = payeeGroup.Key,
                        descriptionGroup.Key.AccountKey,
                        descriptionGroup.Key.DescriptionKey,
                        Group = descriptionGroup,
                        Categories = descriptionGroup.Select(t => NormalizeCategoryName(t.Category))
                            .Where(c => !string.IsNullOrWhiteSpace(c))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList()
                    }))
                .Where(x => x.Categories.Count > 1)
                .Select(x =>
                {
                    // The most recent description may be blank; in that case the rollup shows a
                    // placeholder text instead. Categories are ordered by their absolute dollar
                    // share within the group.
                    var description = MostRecentDescription(x.Group);
                    var displayPayee = MostRecentPayee(x.Group);
                    return new CategoryVariationRollup
                    {
                        PayeeKey = x.PayeeKey,
                        AccountKey = x.AccountKey,
                        Account = MostRecentAccount(x.Group),
                        DescriptionKey = x.DescriptionKey,
                        DisplayPayee = displayPayee,
                        Description = string.IsNullOrWhiteSpace(description) ? "No transaction description" : description,
                        Count = x.Group.Count(),
                        AbsTotal = x.Group.Sum(t => Math.Abs(t.Amount)),
                        LatestDate = x.Group.Max(t => t.Date),
                        CurrentCategory = MostCommon(x.Group.Select(t => t.Category)),
                        Categories = x.Categories.OrderByDescending(c => x.Group.Where(t => string.Equals(NormalizeCategoryName(t.Category), c, StringComparison.OrdinalIgnoreCase)).Sum(t => Math.Abs(t.Amount))).ToList(),
                        ActionHref = "/Transactions?ReviewPayee=" + Uri.EscapeDataString(x.PayeeKey)
                            + "&ReviewDescription=" + Uri.EscapeDataString(x.DescriptionKey)
                            + "&ReviewAccount=" + Uri.EscapeDataString(x.AccountKey)
                            + "#browse",
                        Reason = "These rows share a transaction description but use different categories. Some variation is intentional; change only the rows that are wrong."
                    };
                })
                .OrderByDescending(p => p.AbsTotal)
                .ToList();

            // Spot checks cover outflows (amount below zero) that are non-split, import-sourced,
            // categorized and not excluded. They are grouped by payee and category, both of which
            // must be non-blank, and at most 8 groups are kept.
            report.ImportSpotChecks = allTransactions
                .Where(t => !t.IsSplit)
                .Where(t => IsSource(t, "import"))
                .Where(t => !IsUncategorized(t))
                .Where(t => t.Amount < 0m)
                .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
                .GroupBy(t => new
                {
                    PayeeKey = NormalizePayeeSmartOrLegacy(t.Payee),
                    CategoryKey = NormalizeCategoryName(t.Category)
                })
                .Where(g => !string.IsNullOrWhiteSpace(g.Key.PayeeKey) && !string.IsNullOrWhiteSpace(g.Key.CategoryKey))
                .Select(g => new ReviewPayeeRollup
                {
                    PayeeKey = g.Key.PayeeKey,
                    CategoryKey = g.Key.CategoryKey,
                    DisplayPayee = MostRecentPayee(g),
                    Count = g.Count(),
                    AbsTotal = g.Sum(t => Math.Abs(t.Amount)),
                    LatestDate = g.Max(t => t.Date),
                    CurrentCategory = g.Key.CategoryKey,
                    SuggestedAction = "Spot-check imported category",
                    ActionHref = "/Transactions?Q=" + Uri.EscapeDataString(MostRecentPayee(g)),
                    Reason = "Imported categories are useful starters, but these high-dollar rows deserve a quick look."
                })
                .OrderByDescending(p => p.AbsTotal)
                .Take(8)
                .ToList();

            report.TopSpendingCategories = BuildTopSpendingCategories(allTransactions, incomeNames);
            report.TopMerchants = BuildTopSpendingMerchants(allTransactions, incomeNames);
            report.Recurring = BuildRecurringReview(DetectRecurring(allTransactions, 3, 0.15m), today);
            // The score is read from the report as filled so far, which is why it runs after every
            // rollup. Example: a score of 80 gets "Trustworthy with light review", while 54 falls
            // through to the last label.
            report.QualityScore = CalculateTransactionQualityScore(report);
            report.QualityLabel = report.QualityScore >= 90 ? "Planning-grade"
                : report.QualityScore >= 75 ? "Trustworthy with light review"
                : report.QualityScore >= 55 ? "Useful, but needs cleanup"
                : "Needs review before charts can be trusted";
            // The next step and area confidences are set after the score and label, which both are
            // computed from.
            SetNextStep(report);
            report.AreaConfidences = BuildAreaConfidences(report, today);

            return report;
        }

        /// <summary>
        /// Confirms the imported category of a spot-checked payee: every import-sourced,
        /// negative, non-split, categorized, non-excluded transaction for that
        /// <paramref name="payeeKey"/> whose category matches <paramref name="categoryKey"/>
        /// gets CategorySource <c>manual</c> through
        /// <c>UpdateLedgerTransactionReviewMetadata</c>.
        /// </summary>
        public TransactionReviewResolutionResult ConfirmTransactionReviewImportLabel(string payeeKey, string categoryKey)
        {
            // Partner-scoped requests are refused before any lookup.
            if (IsRequestScopedToPartner)
            {
                return TransactionReviewResolutionResult.Failed("Transaction cleanup is holder-only.");
            }

            // A null payee becomes empty and fails the check below. The category is compared only
            // in normalized form.
            var key = (payeeKey ?? "").Trim();
            var category = NormalizeCategoryName(categoryKey);
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(category))
            {
                return TransactionReviewResolutionResult.Failed("Choose a merchant and category to confirm.");
            }

            // Re-derive at confirm time so a stale rendered group can neither
            // promote nor name the wrong payee-or-category.
            var group = GetTransactionReviewReport().ImportSpotChecks
                .FirstOrDefault(p => string.Equals(p.PayeeKey, key, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.CategoryKey, category, StringComparison.OrdinalIgnoreCase));
            // The pair must still be among the capped spot-check groups of a freshly built report;
            // otherwise nothing is changed.
            if (group == null)
            {
                return TransactionReviewResolutionResult.Failed("That merchant no longer needs an imported-label spot check.");
            }

            // These filters repeat the report's spot-check filters plus a category match. Changing
            // one set without the other lets a confirm touch rows the report never showed.
            var eligible = ReviewRowsForPayee(key)
                .Where(t => !t.IsSplit)
                .Where(t => IsSource(t, "import"))
                .Where(t => !IsUncategorized(t))
                .Where(t => string.Equals(NormalizeCategoryName(t.Category), category, StringComparison.OrdinalIgnoreCase))
                .Where(t => t.Amount < 0m)
                .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The returned count comes from the ledger update. When it is zero, a failure message
            // is set but the result is still returned. AbsTotal sums every eligible row, whether
            // or not that row changed.
            int updated = UpdateLedgerTransactionReviewMetadata(eligible.Select(t => t.LedgerTransactionId), null, "manual");
            return new TransactionReviewResolutionResult
            {
                DisplayPayee = group.DisplayPayee,
                CategoryName = group.CurrentCategory,
                UpdatedRows = updated,
                AbsTotal = eligible.Sum(t => Math.Abs(t.Amount)),
                FailureMessage = updated > 0 ? "" : "No imported rows changed."
            };
        }
    }
}
