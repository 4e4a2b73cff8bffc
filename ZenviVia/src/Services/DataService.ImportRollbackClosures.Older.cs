/*
 * Holds the state behind predicates and callbacks that DataService passes to LINQ queries and CSV
 * row updates. CardBalanceShareScope finds the payment rows that target one card, groups them by
 * BTId and writes each group's share of the card balance back through a CardBalanceShareUpdate.
 * ImportRollbackScope and ImportRollbackIds remove the transactions of one import source while
 * keeping rows linked to invoices or expense receipts, prune their splits and rewrite
 * transactions.csv. BulkEditScope validates a bulk edit, applies it row by row, audits the rows
 * that changed and writes the ledger. The remaining classes hold the values their predicates test,
 * such as a date window, a median band, Schedule C lookups and account names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Service class for all data access operations.
/// Handles both Personal and Business data loading, editing, saving, and calculations.
/// </summary>
public partial class DataService
{
    private sealed class CardBalanceShareScope
    {
        public string cardLast4;
        public string cardName;
        public DataService owner;
        public string fileName;
        public decimal cardBalance;
        /// <summary>
        /// ApplyShares fills these two delegates with MatchesPaymentRow and ToPaymentShare through
        /// ??= on first use, so a delegate assigned beforehand replaces the default filter or
        /// projection.
        /// </summary>
        public Func<OwnedCsvRow, bool> paymentRowFilter;
        public Func<OwnedCsvRow, (string Id, decimal Balance, decimal Outflow)> paymentRowShare;

        /// <summary>
        /// A payment into this card: the last four match case-insensitively, the name
        /// matches when both names are known, and the row is not paid off.
        /// </summary>
        internal bool MatchesCard(
            string toLast4, string toName, string status)
        {
            // A null status becomes empty, so only an explicit "paid-off" status excludes a row.
            var status2 = status ?? "";
            // The last-four check ignores case, and callers pass "" for a missing field, so an
            // empty card last-four matches only rows with no ToCardLast4.
            if (!string.Equals(toLast4, this.cardLast4, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The name check applies only when the card name is known and the row names a card,
            // and it is case-sensitive, so a row naming "Visa" does not match a card named "VISA".
            if (this.cardName != null
                && !string.IsNullOrWhiteSpace(toName)
                && !string.Equals(toName, this.cardName, StringComparison.Ordinal))
            {
                return false;
            }
            return !string.Equals(status2, "paid-off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets each matching payment row's CurrentBalance to its share of the card's
        /// balance, written with two decimals. Returns silently when no payment rows match.
        /// </summary>
        internal void ApplyShares()
        {
            // The update object points back to this scope so its ShouldUpdate applies the same
            // MatchesCard test when the file is rewritten.
            var update = new CardBalanceShareUpdate();
            update.scope = this;
            // With no data file there is nothing to share, and nothing is written.
            if (!owner.DataFileExists(this.fileName))
            {
                return;
            }

            var rows = OwnedCsvReader.Parse(owner.ReadDataText(this.fileName), true).Rows;
            // Rows with the same trimmed BTId collapse into one entry: the highest CurrentBalance
            // and the summed outflow. For example, two rows with BTId "A", balances 300 and 250,
            // amounts 100 and 50 and a fee of 5 give (A, 300, 155). Rows with a blank BTId all
            // fall into the "" group.
            var matching = rows
                .Where(
                    paymentRowFilter ??= MatchesPaymentRow)
                .Select(
                    paymentRowShare ??= ToPaymentShare)
                .GroupBy(
                    k => k.Id, StringComparer.Ordinal)
                .Select(
                    g => (Id: g.Key,
                        Balance: g.Max(
                            x => x.Balance),
                        Outflow: g.Sum(
                            x => x.Outflow)))
                .ToList();
            if (matching.Count == 0)
            {
                return;
            }

            // The shares list lines up by index with matching, so shares[ri] belongs to the group
            // matching[ri].Id.
            var shares = ShareCardBalance(this.cardBalance, matching.Select(x => (x.Balance, x.Outflow)).ToList());
            update.shareById = new Dictionary<string, decimal>(StringComparer.Ordinal);
            for (var ri = 0; ri < matching.Count; ri++)
            {
                update.shareById[matching[ri].Id] = shares[ri];
            }

            // Every row of one BTId group gets the same share, because the update looks the share
            // up by BTId.
            owner.UpdateCsvRows(this.fileName, update.ShouldUpdate, update.Update);
        }

        internal bool MatchesPaymentRow(OwnedCsvRow r)
        {
            return this.MatchesCard(
                r.GetField("ToCardLast4")
                    ?? "",
                r.GetField("ToCardName")
                    ?? "",
                r.GetField("Status")
                    ?? "");
        }

        internal (string Id, decimal Balance, decimal Outflow) ToPaymentShare(OwnedCsvRow r)
        {
            // The id is trimmed so " A" and "A" group together. The outflow is Amount plus Fee.
            return ((r.GetField("BTId")
                    ?? "").Trim(), owner.ParseMoney(r.GetField("CurrentBalance")), owner.ParseMoney(r.GetField("Amount"))
                    + owner.ParseMoney(
                        r.GetField("Fee")));
        }
    }

    /// <summary>
    /// Carries the per-BTId shares into the row callbacks of UpdateCsvRows.
    /// </summary>
    private sealed class CardBalanceShareUpdate
    {
        public Dictionary<string,
            decimal> shareById;
        public CardBalanceShareScope scope;

        internal bool ShouldUpdate(
            Dictionary<string,
                string> row)
        {
            // A row is updated only when it still matches the card and its trimmed BTId has a
            // share, which keeps the dictionary lookup in Update from failing on a missing key.
            return this.scope.MatchesCard(row.GetValueOrDefault("ToCardLast4", ""), row.GetValueOrDefault("ToCardName", ""), row.GetValueOrDefault("Status", "")) && this.shareById.ContainsKey(row.GetValueOrDefault("BTId", "").Trim());
        }

        internal void Update(
            Dictionary<string,
                string> row)
        {
            // The share is written with two decimals in invariant culture, so 123.4 becomes
            // "123.40" whatever the current culture.
            row[
                "CurrentBalance"] = this.shareById[
                row.
                    GetValueOrDefault("BTId",
                        "").
                    Trim()].ToString(
                        "0.00",
                        System.Globalization.CultureInfo.
                        InvariantCulture);
        }
    }

    /// <summary>
    /// Holds the values for splitting a magnitude in proportion to weights.
    /// </summary>
    private sealed class ProRataShareScope
    {
        public decimal magnitude;
        public decimal total;
        public decimal[] exact;
        public decimal[] parts;

        internal decimal WeightedShare(
            decimal w)
        {
            // With magnitude 100, total 3 and weight 1, the share is 33.333…; a total of zero
            // throws DivideByZeroException.
            return this.magnitude * w / this.total;
        }

        internal decimal FractionalRemainder(
            int i)
        {
            // The difference between the exact value and the stored part at index i; exact 33.333…
            // and part 33.33 give 0.00333….
            return this.exact[
                    i] - this
                .parts[
                    i];
        }
    }

    private sealed class TransactionWindowFilter
    {
        public DateTime windowStart;

        internal bool IsInWindow(Transaction t)
        {
            // The start is inclusive, so a transaction dated exactly at windowStart is in the
            // window.
            return t.Date >= windowStart;
        }
    }

    private sealed class MedianBandFilter
    {
        public decimal median;

        internal bool IsWithinTwentyPercent((DateTime Date, decimal Amount, string Text) t)
        {
            // The band is inclusive. With median 100, amounts from 80 to 120 pass. A negative
            // median makes the right side negative, so nothing passes, and a median of 0 passes
            // only an amount of exactly 0.
            return Math.Abs(t.Amount - median) <= median * 0.2m;
        }

        internal bool IsWithinFifteenPercent((DateTime Date, decimal Amount, string Text) t)
        {
            // Same test with a narrower band: median 100 admits 85 to 115.
            return Math.Abs(t.Amount - median) <= median * 0.15m;
        }
    }

    /// <summary>
    /// Undoes an import by source name. The counts it keeps report how many rows from that source
    /// stayed because they are linked to invoices or receipts.
    /// </summary>
    private sealed class ImportRollbackScope
    {
        /// <summary>
        /// The rewritten file has exactly these columns in this order. A column missing from a row
        /// is written empty, and a column not listed here is not written.
        /// </summary>
        private static readonly string[] TransactionColumns =
        {
            "TransactionId", "Date", "AccountId", "AccountName", "Amount", "Description", "Payee",
            "CategoryId", "Subcategory", "Tags", "TransferGroupId", "Source", "Notes",
            "ExcludedFromBudget", "CategorySource", "SourceRowIdentity", "ReportExclusionOverride"
        };

        public DataService owner;
        public string source;
        /// <summary>
        /// Set by RemoveImportedRows before it knows whether anything is removed. An invoice-linked
        /// row counts only here, never under receipts.
        /// </summary>
        public int keptForInvoiceCount;
        public int keptForReceiptCount;

        internal int RemoveImportedRows()
        {
            var ids = new ImportRollbackIds();
            ids.rollback = this;
            // A missing file or blank source returns 0 without writing and leaves both counts as
            // they were.
            if (!owner.DataFileExists("transactions.csv") || string.IsNullOrWhiteSpace(source))
            {
                return 0;
            }

            var rows = owner.ReadCsv("transactions.csv");
            // Returns before loading any link data when no row carries this source.
            if (!rows.Any(IsFromSource))
            {
                return 0;
            }

            ids.invoiceLinkedIds = owner.InvoiceLinkedTransactionIds();
            // Only the receipt lookup is wrapped. A read failure there becomes an
            // InvalidDataException with the ExpenseReceiptsUnreadableForUndo message, so the
            // method stops before anything is written.
            try
            {
                ids.receiptLinkedIds = owner.ExpenseReceiptLinkedTransactionIdsForRollback();
            }
            catch (Exception ex) when (IsDataReadFailure(ex))
            {
                throw ex as InvalidDataException ?? new InvalidDataException(ExpenseReceiptsUnreadableForUndo, ex);
            }

            keptForInvoiceCount = rows.Count(ids.IsKeptForInvoice);
            keptForReceiptCount = rows.Count(ids.IsKeptForReceipt);
            var kept = rows.Where(ids.IsKept).ToList();
            // Counts rows, not ids, so source rows whose TransactionId does not parse are removed
            // and counted too.
            var removedCount = rows.Count - kept.Count;
            if (removedCount == 0)
            {
                // When every source row is linked, nothing is written, although the kept counts
                // are already set.
                return 0;
            }

            // Ids that do not parse come out as 0 and are left out of the set.
            ids.keptIds = kept
                .Select(ParseTransactionId)
                .Where(id => id > 0)
                .ToHashSet();
            // An id on a removed row that also appears on a kept row is not treated as removed, so
            // splits under that shared id survive.
            ids.removedIds = rows
                .Except(kept)
                .Select(ParseTransactionId)
                .Where(ids.IsRemovedId)
                .ToHashSet();
            if (ids.removedIds.Count > 0)
            {
                var splits = owner.LoadAllSplits();
                // Splits are rewritten only if some belong to removed ids. Both caches are
                // invalidated after the write so later loads re-read the files.
                if (splits.Any(ids.BelongsToRemoved))
                {
                    owner.WriteSplits(splits.Where(ids.BelongsToKept));
                    owner._splitsCache.Invalidate();
                    owner._txCache.Invalidate();
                }
            }

            var writer = new StringWriter();
            // The header is written even when no rows remain.
            writer.WriteLine(TransactionsCsvHeader);
            foreach (var row in kept)
            {
                WriteCsvRow(writer, TransactionColumns.Select(column => row.GetValueOrDefault(column, "")).ToArray());
            }

            // Returns the number of removed rows, not the number of distinct ids.
            owner.WriteKnownLedgerMutation("transactions.csv", writer.ToString());
            return removedCount;
        }

        internal bool IsFromSource(Dictionary<string, string> r)
        {
            // The source match is ordinal and case-sensitive.
            return string.Equals(r.GetValueOrDefault("Source", ""), source, StringComparison.Ordinal);
        }

        internal static int ParseTransactionId(Dictionary<string, string> r)
        {
            // An empty or non-numeric id becomes 0, which the rollback treats as no id.
            return int.TryParse(r.GetValueOrDefault("TransactionId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
        }
    }

    /// <summary>
    /// Link and id sets that ImportRollbackScope fills before calling these predicates.
    /// invoiceLinkedIds and receiptLinkedIds must be set before IsKept runs, and keptIds and
    /// removedIds before the split predicates.
    /// </summary>
    private sealed class ImportRollbackIds
    {
        public HashSet<int> invoiceLinkedIds;
        public HashSet<int> receiptLinkedIds;
        public HashSet<int> keptIds;
        public HashSet<int> removedIds;
        public ImportRollbackScope rollback;

        internal bool IsInvoiceLinked(Dictionary<string, string> r)
        {
            return int.TryParse(r.GetValueOrDefault("TransactionId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && invoiceLinkedIds.Contains(id);
        }

        internal bool IsReceiptLinked(Dictionary<string, string> r)
        {
            return int.TryParse(r.GetValueOrDefault("TransactionId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && receiptLinkedIds.Contains(id);
        }

        internal bool IsKeptForInvoice(Dictionary<string, string> r)
        {
            return rollback.IsFromSource(r) && IsInvoiceLinked(r);
        }

        internal bool IsKeptForReceipt(Dictionary<string, string> r)
        {
            return rollback.IsFromSource(r) && !IsInvoiceLinked(r) && IsReceiptLinked(r);
        }

        internal bool IsKept(Dictionary<string, string> r)
        {
            // Rows from other sources are always kept. Rows from this source stay only when linked
            // to an invoice or a receipt.
            return !rollback.IsFromSource(r) || IsInvoiceLinked(r) || IsReceiptLinked(r);
        }

        internal bool IsRemovedId(int id)
        {
            // Id 0 comes from an unparsable TransactionId and never counts as removed.
            return id > 0 && !keptIds.Contains(id);
        }

        internal bool BelongsToRemoved(TransactionSplit s)
        {
            return removedIds.Contains(s.TransactionId);
        }

        internal bool BelongsToKept(TransactionSplit s)
        {
            // Splits with no removed transaction id are kept, including splits whose transaction
            // is not in the file.
            return !removedIds.Contains(s.TransactionId);
        }
    }

    private sealed class CategoryGroupTotal
    {
        public IEnumerable<Transaction> group;

        internal decimal CategoryTotal(string category)
        {
            // Sums absolute amounts, so -40 and 15 give 55. Only the transaction side is
            // normalized, so the caller passes an already normalized category; the comparison
            // ignores case.
            return group
                .Where(t => string.Equals(NormalizeCategoryName(t.Category), category, StringComparison.OrdinalIgnoreCase))
                .Sum(t => Math.Abs(t.Amount));
        }
    }

    private sealed class BulkEditScope
    {
        public DataService owner;
        public IReadOnlyCollection<int> transactionIds;
        public TransactionBulkWorkbenchInput input;

        /// <summary>
        /// Checks run in a fixed order and each failure returns before any file is written: partner
        /// scope, an empty selection, no chosen field, an unknown category, then split rows.
        /// </summary>
        internal TransactionMutationResult Apply()
        {
            if (owner.IsRequestScopedToPartner)
            {
                return TransactionMutationResult.Failed("The account holder manages household transactions.");
            }

            // Non-positive ids are dropped, and duplicates collapse into one.
            var ids = transactionIds
                .Where(id => id > 0)
                .Distinct()
                .ToHashSet();
            if (ids.Count == 0)
            {
                return TransactionMutationResult.Failed("Select at least one transaction row.");
            }
            if (!input.HasChanges)
            {
                return TransactionMutationResult.Failed("Choose at least one field to apply to the selected rows.");
            }

            // A null category id after normalization clears the category, and the existence check
            // is skipped for it.
            var categoryId = NormalizeCategoryId(input.CategoryId);
            if (input.SetCategory
                && categoryId.HasValue
                && !owner.LoadCategories().Any(c => c.CategoryId == categoryId.Value))
            {
                return TransactionMutationResult.Failed("Choose a category that exists in this data folder.");
            }

            // The whole ledger is loaded, not just the selected rows, because WriteWorkbenchLedger
            // receives the full list.
            var ledger = owner.LoadLedgerTransactions()
                .Select(CopyWorkbenchTransaction)
                .ToList();
            var allSplits = owner.LoadAllSplits();
            // Selected rows that already have the target category are exempt. Any other selected
            // row with splits fails the entire request, so no row is changed.
            if (input.SetCategory
                && ledger
                    .Where(row => ids.Contains(row.TransactionId) && row.CategoryId != categoryId)
                    .Any(row => allSplits.Any(split => split.TransactionId == row.TransactionId)))
            {
                return TransactionMutationResult.Failed("One or more selected transactions are split. Change those category allocations in the split editor, then apply this bulk category change to the remaining rows.");
            }

            var mutationId = NewTransactionMutationId();
            var audit = new List<TransactionAuditEntry>();
            for (var i = 0; i < ledger.Count; i++)
            {
                var row = ledger[i];
                if (!ids.Contains(row.TransactionId))
                {
                    continue;
                }

                var splits = allSplits
                    .Where(s => s.TransactionId == row.TransactionId)
                    .ToList();
                var before = Snapshot(row, splits);
                var edited = CopyWorkbenchTransaction(row);
                if (input.SetCategory)
                {
                    edited.CategoryId = categoryId;
                    edited.CategorySource = "manual";
                }
                if (input.SetSubcategory)
                {
                    edited.Subcategory = NormalizeWorkbenchText(input.Subcategory);
                }
                if (input.SetTags)
                {
                    edited.Tags = NormalizeTags(input.Tags);
                }
                if (input.SetNotes)
                {
                    edited.Notes = NormalizeWorkbenchText(input.Notes);
                }
                if (input.SetExcludedFromBudget)
                {
                    ApplyExplicitReportExclusion(edited, input.ExcludedFromBudget);
                }

                var after = Snapshot(edited, splits);
                // Rows whose snapshot fingerprint is unchanged are neither audited nor replaced in
                // the ledger.
                if (SnapshotFingerprint(before) == SnapshotFingerprint(after))
                {
                    continue;
                }

                audit.Add(Audit(mutationId, edited.TransactionId, "bulk-edit", before, after));
                ledger[i] = edited;
            }

            // If no selected row changed, the request fails and nothing is written.
            if (audit.Count == 0)
            {
                return TransactionMutationResult.Failed("The selected rows already match those values.");
            }

            // The invoice deposit link check runs before the audit and ledger writes, so its
            // warning reflects the rows before the edit.
            var linkCheck = owner.CheckInvoiceDepositLinksBefore(audit.Select(entry => entry.TransactionId));
            owner.AppendTransactionAudit(audit);
            owner.WriteWorkbenchLedger(ledger);
            // The message pluralizes by count and formats it in the current culture: 1 gives
            // "Updated 1 transaction row." and 1200 gives "Updated 1,200 transaction rows." under
            // en-US.
            return TransactionMutationResult.Succeeded(
                mutationId,
                audit.Count,
                $"Updated {audit.Count:N0} transaction row{(audit.Count == 1 ? "" : "s")}.",
                owner.InvoiceDepositLinkWarning(linkCheck));
        }
    }

    private sealed class BulkEditCategoryScope
    {
        public int? categoryId;
        public HashSet<int> ids;
        public List<TransactionSplit> allSplits;

        /// <summary>
        /// Reads categoryId.Value, so it must only be called when a category id is set.
        /// </summary>
        internal bool IsExistingCategory(Category c)
        {
            return c.CategoryId == categoryId.Value;
        }

        internal bool IsSelectedWithOtherCategory(LedgerTransaction row)
        {
            // A null row category compared with a null target counts as equal, so that row is not
            // selected for the split guard.
            return ids.Contains(row.TransactionId) && row.CategoryId != categoryId;
        }

        internal bool HasSplits(LedgerTransaction row)
        {
            return allSplits.Any(split => split.TransactionId == row.TransactionId);
        }
    }

    private sealed class SplitOwnerScope
    {
        public LedgerTransaction row;

        internal bool BelongsToRow(TransactionSplit s)
        {
            return s.TransactionId == row.TransactionId;
        }
    }

    private sealed class VisibleBusinessAccountFilter
    {
        public HashSet<int> visibleBiz;

        internal bool IsVisible(Account a)
        {
            return visibleBiz.Contains(a.AccountId);
        }
    }

    private sealed class ScheduleCScope
    {
        public HashSet<(string Bucket, int TxKey)> countedInBucket;
        public HashSet<int> personalShareAccountIds;
        public Dictionary<int, string> categoryNames;
        public Dictionary<int, (string, string, string, string, string)> mapping;
        public HashSet<int> accountsActiveInYear;

        /// <summary>
        /// Returns true only the first time a bucket and transaction key pair is seen, so a
        /// transaction counts at most once per bucket.
        /// </summary>
        internal bool CountOnce(string bucket, int txKey)
        {
            return countedInBucket.Add((bucket, txKey));
        }

        internal bool IsPersonalShareAccount(Account a)
        {
            return personalShareAccountIds.Contains(a.AccountId);
        }

        internal ScheduleCHeldOut ToHeldOut(KeyValuePair<(int CategoryId, ScheduleCHeldOutReason Reason), (decimal MoneyIn, decimal MoneyOut, int TxCount)> pair)
        {
            var categoryId = pair.Key.CategoryId;
            // A category counts as named only if it has a non-blank name.
            var hasName = categoryNames.TryGetValue(categoryId, out var name) && !string.IsNullOrWhiteSpace(name);
            // Amount is MoneyIn plus MoneyOut. Category 0 is labelled uncategorized and counts as
            // existing, while an unnamed id such as 42 becomes "Category #42" with CategoryExists
            // false.
            return new ScheduleCHeldOut
            {
                CategoryId = categoryId,
                CategoryName = categoryId == 0
                    ? "Uncategorized (no category)"
                    : hasName ? name : $"Category #{categoryId}",
                CategoryExists = categoryId == 0 || hasName,
                Reason = pair.Key.Reason,
                Amount = pair.Value.MoneyIn + pair.Value.MoneyOut,
                MoneyIn = pair.Value.MoneyIn,
                MoneyOut = pair.Value.MoneyOut,
                TxCount = pair.Value.TxCount
            };
        }

        internal ScheduleCOtherExpenseItem ToOtherExpenseItem(KeyValuePair<int, (decimal Amount, int TxCount)> pair)
        {
            var item = new ScheduleCOtherExpenseItem { CategoryId = pair.Key };
            // A category missing from mapping yields the default tuple, whose fifth item is null.
            var mappedName = mapping.GetValueOrDefault(pair.Key).Item5;
            // A name in categoryNames wins even if blank, then the mapped name, then "Category
            // #id".
            item.Type = categoryNames.GetValueOrDefault(pair.Key, !string.IsNullOrEmpty(mappedName) ? mappedName : $"Category #{pair.Key}");
            // The sign is flipped, so a stored -250 becomes 250.
            item.Amount = -pair.Value.Amount;
            item.TxCount = pair.Value.TxCount;
            return item;
        }

        internal bool IsClosedButActiveInYear(Account a)
        {
            // Picks closed accounts that still had activity in the year.
            return a.Closed && accountsActiveInYear.Contains(a.AccountId);
        }
    }

    private sealed class AccountNameMatcher
    {
        public HashSet<string> accountNamesNormalized;
        public HashSet<string> accountLast4s;

        /// <summary>
        /// A category names an account if its normalized text equals an account name, or if any
        /// four consecutive digits inside a run of digits equal an account's last four. For "Card
        /// 123456" the windows are 1234, 2345 and 3456, and a run shorter than four digits gives no
        /// window.
        /// </summary>
        internal bool NamesAccount(string categoryName)
        {
            if (string.IsNullOrEmpty(categoryName))
            {
                return false;
            }
            if (accountNamesNormalized.Contains(NormalizeForMatch(categoryName)))
            {
                return true;
            }

            var start = 0;
            while (start < categoryName.Length)
            {
                // char.IsDigit also accepts non-ASCII decimal digits.
                if (!char.IsDigit(categoryName[start]))
                {
                    start++;
                    continue;
                }

                var end = start;
                while (end < categoryName.Length && char.IsDigit(categoryName[end]))
                {
                    end++;
                }
                for (var i = start; i + 4 <= end; i++)
                {
                    if (accountLast4s.Contains(categoryName.Substring(i, 4)))
                    {
                        return true;
                    }
                }
                // Scanning resumes after the run, so no digit is read twice.
                start = end;
            }
            return false;
        }

        internal bool NamesAccount(KeyValuePair<int, string> kv)
        {
            return NamesAccount(kv.Value);
        }
    }

    private sealed class HomeOfficeHistoryScope
    {
        public int year;
        public List<Dictionary<string, string>> rows;
        public int from;

        internal bool IsOnOrBeforeYear(int y)
        {
            // The year bound is inclusive.
            return y <= year;
        }

        internal string SettingValue(string name)
        {
            // The key is built from the from year, not from year, so values come from that earlier
            // entry.
            return FindBusinessSettingValue(rows, HomeOfficeKey(from, name));
        }
    }

    private sealed partial class HomeOfficeDeductionScope
    {
        /// <summary>
        /// Values HomeOfficeDeductionScope holds for the home-office deduction: square footage,
        /// annual expenses, the method and months of use.
        /// </summary>
        public DataService owner;
        public int year;
        public decimal officeSqft;
        public decimal homeSqft;
        public decimal annualExpenses;
        public string method;
        public int monthsUsed;
    }
}
