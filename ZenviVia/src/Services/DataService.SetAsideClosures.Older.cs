/*
 * Small helper classes hold captured values and expose predicate and lookup methods that
 * DataService queries pass as filters or selectors. They cover import-review target revisions, the
 * scoped import rollback run, category removal, as-of-date and spending-period filters, import
 * account resolution, phone set-aside planning and card identity matching. Every field is a public
 * field that the caller must fill before any method runs; an unset collection or object field
 * throws on first use. The set-aside filters each point at one shared PhoneSetAsideScope, so its
 * date, account and kind drive every filter and the final plan hash.
 */
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
namespace ZenviVia.Services;

public partial class DataService
{
    private sealed partial class nj
    {
        /// <summary>
        /// Builds a revision token for one import destination. An "existing-account" destination
        /// hashes a fixed tag with that account's transaction and balance tokens. Any other Kind
        /// takes the create-account branch, which hashes the creation operation id with values from
        /// a fixed list of data files. An existing-account destination must carry
        /// ExistingAccountId, because reading Value on an empty nullable throws.
        /// </summary>
        internal ImportReviewTargetRevision BuildTargetRevision(ImportReviewDestinationRef destination)
        {
            return new ImportReviewTargetRevision
            {
                DestinationKey = destination.Key,
                RevisionToken = destination.Kind == "existing-account"
                    ? DataService.HashCanonical(new[]
                    {
                        "import-review-existing-target-v1",
                        mpm.TransactionImportRevisionToken(destination.ExistingAccountId.Value),
                        mpm.BalanceImportRevisionToken(destination.ExistingAccountId.Value)
                    })
                    : DataService.HashCanonical(new[]
                    {
                        "import-review-create-account-v1",
                        destination.CreationOperationId,
                        mpp("accounts.csv"),
                        mpp(ImportAccountReservationsFile),
                        mpp("transactions.csv"),
                        mpp("account_balances.csv"),
                        mpp("categories.csv"),
                        mpp(OfxSourceBindingsFile),
                        mpp("payee-rules.csv")
                    })
            };
        }
    }

    /// <summary>
    /// Both fields must describe the same set of current accounts, because each predicate reads
    /// only one of them.
    /// </summary>
    private sealed class ExistingDestinationFilter
    {
        public HashSet<int> existingAccountIds;
        public Dictionary<int, Account> existingAccountsById;

        internal bool IsMissingAccount(ImportReviewDestinationRef destination)
        {
            return destination.Kind == "existing-account" && !existingAccountIds.Contains(destination.ExistingAccountId.Value);
        }

        /// <summary>
        /// Indexes the dictionary directly, so an existing-account destination whose id is absent
        /// throws KeyNotFoundException. Screen such destinations with IsMissingAccount first. The
        /// comparison is ordinal, so a change in case alone counts as a rename.
        /// </summary>
        internal bool IsRenamedAccount(ImportReviewDestinationRef destination)
        {
            return destination.Kind == "existing-account"
                && !string.Equals(destination.DisplayName, existingAccountsById[destination.ExistingAccountId.Value].AccountName, StringComparison.Ordinal);
        }
    }

    private sealed class ScopedRollbackContext
    {
        public string packageId;
        public DataService service;
        public string expectedReceiptHash;
        public string expectedPlanHash;
        public bool retainCompletionReceipt;
        public bool includeChanged;

        /// <summary>
        /// A saved intent file means an earlier run got past planning, so that run is resumed
        /// rather than re-evaluated. Otherwise the rollback is validated from scratch, and the
        /// intent is saved before any data file changes, so an interruption after that point
        /// resumes instead of starting over.
        /// </summary>
        internal ImportReviewScopedRollbackResult Run()
        {
            ImportReviewScopedRollbackIntent intent;
            string intentFile = DataService.ImportReviewRollbackIntentFile(packageId);
            if (service.DataFileExists(intentFile))
            {
                intent = service.LoadImportReviewScopedRollbackIntent(packageId);
                // A leftover intent is used only if it belongs to the same receipt and plan that
                // the user reviewed.
                if (!DataService.HashesEqual(intent.ReceiptHash, expectedReceiptHash) || !DataService.HashesEqual(intent.PlanHash, expectedPlanHash))
                    throw new InvalidOperationException("The pending scoped rollback does not match this reviewed preview.");
                var completed = intent.CompletedResult;
                // An intent with a stored result has already finished, so its result is returned
                // without applying anything again. An intent without a result falls through and is
                // applied again.
                if (completed is not null)
                {
                    if (!retainCompletionReceipt)
                        service.DeleteDataFile(intentFile);
                    return completed;
                }
            }
            else
            {
                var receipt = service.LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
                if (receipt.Receipt.CommitState != "committed")
                    throw new InvalidOperationException("Only a committed import can be rolled back.");
                // The plan hash is compared with the one the user saw. Any difference means the
                // data moved since the preview, and nothing is touched.
                var evaluation = service.EvaluateImportReviewRollback(receipt, false, includeChanged);
                if (!DataService.HashesEqual(evaluation.Preview.PlanHash, expectedPlanHash))
                    throw new InvalidOperationException(includeChanged
                        ? "This import changed after this page loaded, so nothing was removed. Review the rows listed now, then confirm again."
                        : "The rollback preview changed. Review the current preserved records before continuing.");
                // Changed-rows mode needs at least one changed row. The plain scoped mode is
                // refused while a full undo is still possible.
                if (includeChanged)
                {
                    if (evaluation.Changed.Count == 0)
                        throw new InvalidOperationException("No row from this import was changed after import, so nothing was removed. Use Review undo instead.");
                }
                else if (evaluation.Preview.CanFullUndo)
                {
                    throw new InvalidOperationException("Full undo is still safe. Use full undo instead of leaving a partial receipt history.");
                }
                // The checkpoint callbacks are optional hooks that fire at named stages between
                // persisted steps. A null callback is skipped.
                service.ImportReviewRollbackCheckpoint?.Invoke("before-rollback-intent");
                intent = service.BuildImportReviewScopedRollbackIntent(receipt, evaluation);
                service.SaveImportReviewScopedRollbackIntent(intent);
                service.ImportReviewRollbackCheckpoint?.Invoke("after-rollback-intent");
            }

            var outcome = service.ApplyImportReviewRollbackIntent(intent);
            service.ImportReviewRollbackCheckpoint?.Invoke("after-rollback-files");
            // The commit receipt is removed only after the files are rewritten. A missing receipt
            // is tolerated, because a resumed run may already have deleted it.
            if (service.DataFileExists(DataService.ImportReviewCommitReceiptFile(packageId)))
                service.DeleteDataFile(DataService.ImportReviewCommitReceiptFile(packageId));
            service.ImportReviewRollbackCheckpoint?.Invoke("after-rollback-receipt");

            // RemovedChangedTransactions keeps only the changed transactions whose ids the apply
            // step confirmed it removed. It is null when the intent recorded no changed
            // transactions.
            var result = new ImportReviewScopedRollbackResult(outcome.TransactionsRemoved, outcome.BalancesRemoved, outcome.BindingsRemoved, outcome.AccountsRemoved, outcome.UnreversibleRecords)
            {
                RemovedChangedTransactions = intent.ChangedTransactions?
                    .Where(item => outcome.ConfirmedTransactionIds.Contains(item.TransactionId))
                    .ToList()
            };
            // The result is saved into the intent before the intent file is deleted. A crash
            // between these steps then returns this stored result on the next run instead of
            // applying again.
            intent.CompletedResult = result;
            service.SaveImportReviewScopedRollbackIntent(intent);
            service.ImportReviewRollbackCheckpoint?.Invoke("after-rollback-completion");
            if (!retainCompletionReceipt)
                service.DeleteDataFile(intentFile);
            return result;
        }
    }

    private sealed class LegacyPlaintextFilter
    {
        public string root;

        /// <summary>
        /// Besides adoptable legacy plaintext files, the restore-incomplete marker is accepted by a
        /// case-insensitive name comparison.
        /// </summary>
        internal bool IsAdoptable(string relative, string full)
        {
            return DataService.IsAdoptableLegacyPlaintextOnDisk(relative, full, root)
                || string.Equals(relative, AccountSourceRestoreIncompleteMarkerFile, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Each predicate compares one record id with the matching id on the command.
    /// </summary>
    private sealed class LocalRecordMatch
    {
        public LocalRecordCommand command;

        internal bool IsSameRequest(LocalCaptureReceipt r) => r.RequestId == command.RequestId;

        internal bool IsNote(NoteEntry n) => n.Id == command.NoteId;

        internal bool IsTrip(BusinessMileageTripDto t) => t.Id == command.MileageId;

        internal bool IsReceipt(LocalReceiptEntry r) => r.Id == command.ReceiptId;
    }

    /// <summary>
    /// CSV rows are compared through the string id and name fields, and typed transactions and
    /// splits through command.CategoryId. The caller must keep the two in agreement.
    /// </summary>
    private sealed class CategoryRemoveMatch
    {
        public LocalCategoryRemoveCommand command;
        public string id;
        public string name;
        public OwnedCsvRow target;

        internal bool IsSameRequest(LocalRecordReceipt r) => r.RequestId == command.RequestId;

        internal bool HasCategoryId(OwnedCsvRow r) => r.GetField("CategoryId") == id;

        internal bool TransactionUsesCategory(LedgerTransaction t) => t.CategoryId == command.CategoryId;

        internal bool SplitUsesCategory(TransactionSplit s) => s.CategoryId == command.CategoryId;

        internal bool IsChildCategory(OwnedCsvRow r) => r.GetField("ParentCategoryId") == id;

        internal bool IsCategoryRow(OwnedCsvRow r) => r.GetField("CategoryId") == id;

        /// <summary>
        /// The budget's category text is normalized before the comparison, so name must already
        /// hold the normalized form.
        /// </summary>
        internal bool IsBudgetRow(OwnedCsvRow r) => DataService.NormalizeBudgetCategory(r.GetField("Category")) == name;

        /// <summary>
        /// Uses reference identity. A different row object with identical fields still counts as
        /// not the target.
        /// </summary>
        internal bool IsNotTarget(OwnedCsvRow r) => !ReferenceEquals(r, target);
    }

    private sealed class RowFieldReader
    {
        public OwnedCsvRow row;

        /// <summary>
        /// A null field reads as an empty string.
        /// </summary>
        internal string FieldOrEmpty(int i) => row.GetField(i) ?? "";
    }

    /// <summary>
    /// The date fields are compared against date, so date should be a day value with no time part
    /// for "on or before" to include the whole day.
    /// </summary>
    private sealed class AsOfDateFilter
    {
        public DateTime date;
        public Dictionary<int, Category[]> categories;
        public HashSet<int> splitParents;

        internal bool IsOnOrBefore(LedgerTransaction t) => t.Date.Date <= date;

        /// <summary>
        /// Returns empty when the transaction has no category, the id is unknown, or the id maps to
        /// more than one category. For example, an id listed with two categories yields "".
        /// </summary>
        internal string CategoryName(LedgerTransaction row)
        {
            if (!row.CategoryId.HasValue || !categories.TryGetValue(row.CategoryId.Value, out var matches) || matches.Length != 1)
                return "";
            return matches[0].Name;
        }

        internal bool IsUncategorized(LedgerTransaction t)
        {
            // Split parents count as uncategorized whatever their own category is.
            return splitParents.Contains(t.TransactionId)
                || DataService.IsUncategorized(new Transaction { Category = CategoryName(t) });
        }

        /// <summary>
        /// Only unlinked transactions that are not excluded from the budget are checked. The amount
        /// is passed as an absolute value, so a debit and a credit of the same size test alike.
        /// </summary>
        internal bool LooksLikeTransfer(LedgerTransaction t)
        {
            return string.IsNullOrWhiteSpace(t.TransferGroupId)
                && !t.ExcludedFromBudget
                && DataService.LooksLikeTransferNoise(t.Payee, CategoryName(t), Math.Abs(t.Amount));
        }

        /// <summary>
        /// A null BalanceAsOf is never stale. The cutoff is strict, so a balance 30 days before
        /// date is fresh and one 31 days before is stale.
        /// </summary>
        internal bool IsStale(LocalAccountView a)
        {
            return a.BalanceAsOf != null && DataService.ParseLocalDate(a.BalanceAsOf) < date.AddDays(-30d);
        }

        internal bool QueueItemOnOrBefore(ActionQueueItem q)
        {
            // Both the creation date and the last update must fall on or before the date.
            return q.CreatedAt.Date <= date && q.UpdatedAt.Date <= date;
        }

        internal bool CloseOnOrBefore(MoneyStateCloseRecord c)
        {
            return c.CloseDate.Date <= date && c.ArchivedAtLocal.Date <= date;
        }
    }

    private sealed class PeriodSpendingFilter
    {
        public DateTime priorStart;
        public DateTime today;
        public HashSet<int> vis;
        public DateTime thisStart;
        public DateTime priorEnd;
        public HashSet<string> incomeCategories;

        /// <summary>
        /// The window spans priorStart through today, inclusive. A null vis allows every account.
        /// </summary>
        internal bool InWindow(Transaction t)
        {
            return t.Date >= priorStart
                && t.Date <= today
                && !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase)
                && (vis == null || vis.Contains(t.AccountId));
        }

        /// <summary>
        /// There is no upper bound, so this relies on InWindow having been applied first.
        /// </summary>
        internal bool InThisPeriod(Transaction t) => t.Date >= thisStart;

        internal bool InPriorPeriod(Transaction t) => t.Date < thisStart && t.Date <= priorEnd;

        /// <summary>
        /// Income is excluded in two ways: by an exact name in incomeCategories, and by the two
        /// "Income" prefixes compared case-insensitively.
        /// </summary>
        internal bool IsSpending(Transaction t)
        {
            return !DataService.IsTransferLike(t)
                && !DataService.IsUncategorizedInflow(t)
                && !incomeCategories.Contains(t.Category)
                && !t.Category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
                && !t.Category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ImportAccountResolver
    {
        public string[] headers;
        public int chosenId;
        public Dictionary<string, int> overridesByName;
        public Dictionary<string, int?> resolvedByName;
        public (int, string)[] openAccounts;
        public int? targetAccountId;
        public List<Account> existingAccounts;

        internal string[] RowValues(OwnedCsvRow r)
        {
            // Produces one value per header index, with null fields read as empty strings.
            return Enumerable.Range(0, headers.Length)
                .Select(i => r.GetField(i))
                .Select(v => v ?? "")
                .ToArray();
        }

        internal bool IsChosen(Account a) => a.AccountId == chosenId;

        /// <summary>
        /// Lookup order is override, then cached answer, then exact case-insensitive name match
        /// among open accounts, then a unique fuzzy match. The fuzzy match is tried only when no
        /// exact name matched. Two open accounts both named "Checking" give two exact hits, so the
        /// result is null.
        /// </summary>
        internal int? ResolveAccountId(string name)
        {
            if (overridesByName.TryGetValue(name, out var overrideId))
                return overrideId;
            if (resolvedByName.TryGetValue(name, out var cached))
                return cached;
            var exact = openAccounts
                .Where(a => string.Equals(a.Item2, name, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Item1)
                .ToArray();
            int? resolved = exact.Length == 1
                ? exact[0]
                : exact.Length == 0 ? AccountNameMatcher.TryFindUniqueMatch(name, openAccounts) : null;
            // Null answers are cached too, so an unresolved name is not scanned again. Overrides
            // are checked before the cache and always win.
            resolvedByName[name] = resolved;
            return resolved;
        }

        /// <summary>
        /// A null targetAccountId never equals an account id, so this returns false.
        /// </summary>
        internal bool IsTarget(Account a) => a.AccountId == targetAccountId;

        internal bool IsCardDestination(int id)
        {
            // SingleOrDefault passes null when no account has the id, and it throws when two
            // accounts share the id.
            return ImportSignConvention.IsCardDestination(existingAccounts.SingleOrDefault(a => a.AccountId == id));
        }
    }

    private sealed class BalanceTransferMatch
    {
        public string baseId;

        /// <summary>
        /// A positive BTId matches the "bt:{id}" form, so BTId 12 matches "bt:12". A zero or
        /// negative BTId falls back to the card's last four digits plus the promo end month as
        /// yyyy-MM.
        /// </summary>
        internal bool Matches(BalanceTransfer b)
        {
            return (b.BTId > 0 && baseId == $"bt:{b.BTId}")
                || (b.BTId <= 0 && baseId == $"bt:{b.ToCardLast4}:{b.PromoEndDate:yyyy-MM}");
        }
    }

    private sealed class MonthlyCloseMatch
    {
        public DateTime monthStart;
        public DateTime monthEnd;

        internal bool IsMonthlyClose(AccountBalance b)
        {
            // The window is half-open: monthStart is included and monthEnd is excluded. The source
            // label must match exactly, including case.
            return b.Source == "Monthly close" && b.AsOfDate >= monthStart && b.AsOfDate < monthEnd;
        }
    }

    private sealed class SubscriptionMatch
    {
        public int sid;

        internal bool Matches(Subscription s) => s.SubscriptionId == sid;
    }

    private sealed class InvoiceMatch
    {
        public string idPart;

        internal bool Matches(Invoice i) => i.Id == idPart;
    }

    private sealed class GoalMatch
    {
        public int goalId;

        internal bool IsGoal(Goal g) => g.GoalId == goalId;

        internal bool IsGoalProgress(GoalProgress p) => p.Goal.GoalId == goalId;
    }

    private sealed class LoanMatch
    {
        public int lid;

        internal bool IsLoan(Loan l) => l.AccountId == lid;

        internal bool IsAccount(Account a) => a.AccountId == lid;

        internal bool IsBalance(AccountBalance b) => b.AccountId == lid;
    }

    private sealed class CardPerkMatch
    {
        public int perkId;

        internal bool Matches(CardPerk p) => p.PerkId == perkId;
    }

    private sealed class FollowThroughRuleMatch
    {
        public int ruleId;

        internal bool Matches(FollowThroughRule r) => r.RuleId == ruleId;
    }

    /// <summary>
    /// One instance is shared by the note, trip, receipt, transaction and balance filters, so
    /// through and accountId set the scope for all of them.
    /// </summary>
    private sealed class PhoneSetAsideScope
    {
        public DateTime through;
        public int accountId;
        public string kind;
        public Guid householdId;
        public string revision;
        public DataService service;

        internal bool IsAccount(Account a) => a.AccountId == accountId;

        internal bool IsAccountTransaction(LedgerTransaction t) => t.AccountId == accountId;

        internal bool IsAccountBalance(AccountBalance b) => b.AccountId == accountId;

        internal bool IsOtherAccount(Account a) => a.AccountId != accountId;

        internal bool IsSelectedAccount(Account a) => a.AccountId == accountId;

        internal bool IsSelectedBalance(AccountBalance b) => b.AccountId == accountId;

        /// <summary>
        /// Uses the same file as both write and export target. The remaining count is total minus
        /// picked, so picking 4 of 10 leaves 6.
        /// </summary>
        internal DataService.PhoneSetAsidePlan PlanSingleFile(string file, string remaining, string export, int picked, int total, string[] attachments)
        {
            return Plan(new[] { (file, remaining) }, new[] { (file, export) }, picked, total - picked, attachments, true);
        }

        internal DataService.PhoneSetAsidePlan Plan((string, string)[] writes, (string, string)[] exports, int picked, int remaining, string[] attachments, bool requireItems = true)
        {
            // With requireItems set, an empty selection is refused before any hashing happens.
            if (requireItems && picked == 0)
                throw new PhoneExitRefusedException("Nothing dated on or before that day can be set aside.");
            DataService.ut state;
            // File names go into the hash only for the "account" kind. Other kinds hash the
            // contents alone.
            bool includeFileNames = kind == "account";
            state.digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            try
            {
                // The values go in a fixed order: tag, household, kind, day, account id, revision,
                // exports, writes, then each attachment's name and SHA-256 hex. Changing this
                // order changes the resulting plan hash.
                DataService.bmn("phone-set-aside-v1", ref state);
                DataService.bmn(householdId.ToString("D"), ref state);
                DataService.bmn(kind, ref state);
                DataService.bmn(through.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ref state);
                DataService.bmn(accountId.ToString(CultureInfo.InvariantCulture), ref state);
                DataService.bmn(revision, ref state);
                foreach (var (exportFile, exportText) in exports)
                {
                    if (includeFileNames)
                        DataService.bmn(exportFile, ref state);
                    DataService.bmn(exportText, ref state);
                }
                foreach (var (writeFile, writeText) in writes)
                {
                    if (includeFileNames)
                        DataService.bmn(writeFile, ref state);
                    DataService.bmn(writeText, ref state);
                }
                foreach (string attachment in attachments)
                {
                    byte[] bytes = service.ReadDataBytes(attachment);
                    try
                    {
                        DataService.bmn(attachment, ref state);
                        DataService.bmn(Convert.ToHexString(SHA256.HashData(bytes)), ref state);
                    }
                    finally
                    {
                        // The attachment bytes are wiped after hashing, even when bmn throws.
                        CryptographicOperations.ZeroMemory(bytes);
                    }
                }
                return new DataService.PhoneSetAsidePlan(writes, exports, picked, remaining, attachments, Convert.ToHexString(state.digest.GetHashAndReset()), null, 0, 0, null);
            }
            finally
            {
                // Disposes the hash object on every path, including the early throw inside the
                // try.
                state.digest?.Dispose();
            }
        }
    }

    private sealed class NoteSetAsideFilter
    {
        public int newest;
        public HashSet<int> ids;
        public PhoneSetAsideScope scope;

        /// <summary>
        /// The newest note is never set aside, even when its date is in range.
        /// </summary>
        internal bool IsSetAside(NoteEntry n) => n.Date <= scope.through && n.Id != newest;

        /// <summary>
        /// ids must hold the notes chosen by IsSetAside, so kept means not chosen.
        /// </summary>
        internal bool IsKept(NoteEntry n) => !ids.Contains(n.Id);
    }

    private sealed class TripSetAsideFilter
    {
        public int newest;
        public HashSet<int> ids;
        public PhoneSetAsideScope scope;

        /// <summary>
        /// As with notes, the newest trip stays, and IsKept is the complement of the chosen ids.
        /// </summary>
        internal bool IsSetAside(BusinessMileageTripDto t) => t.TripDate <= scope.through && t.Id != newest;

        internal bool IsKept(BusinessMileageTripDto t) => !ids.Contains(t.Id);
    }

    private sealed class ReceiptSetAsideFilter
    {
        public int newest;
        public HashSet<int> ids;
        public PhoneSetAsideScope scope;

        /// <summary>
        /// The newest receipt is kept regardless of its date.
        /// </summary>
        internal bool IsSetAside(LocalReceiptEntry r) => r.Date <= scope.through && r.Id != newest;

        internal bool IsKept(LocalReceiptEntry r) => !ids.Contains(r.Id);
    }

    private sealed class TransactionSetAsideFilter
    {
        public int newest;
        public HashSet<int> ids;
        public HashSet<string> transfers;
        public PhoneSetAsideScope scope;

        internal bool IsSetAside(LedgerTransaction t)
        {
            // An accountId of 0 in the scope selects transactions from every account.
            return t.Date <= scope.through
                && (scope.accountId == 0 || t.AccountId == scope.accountId)
                && t.TransactionId != newest;
        }

        /// <summary>
        /// Finds transactions that stay behind but share a transfer group with the transfers set.
        /// </summary>
        internal bool IsKeptTransferLeg(LedgerTransaction t) => !ids.Contains(t.TransactionId) && transfers.Contains(t.TransferGroupId);

        /// <summary>
        /// A split follows its parent transaction through the ids set.
        /// </summary>
        internal bool IsSetAsideSplit(TransactionSplit s) => ids.Contains(s.TransactionId);

        internal bool IsKept(LedgerTransaction t) => !ids.Contains(t.TransactionId);
    }

    /// <summary>
    /// The sets are filled by the caller. This class only tests membership in them.
    /// </summary>
    private sealed class AccountSetAsideFilter
    {
        public HashSet<string> transfers;
        public HashSet<int> ids;
        public HashSet<int> balanceIds;

        internal bool IsTransferLeg(LedgerTransaction t) => transfers.Contains(t.TransferGroupId);

        internal bool IsKeptTransaction(LedgerTransaction t) => !ids.Contains(t.TransactionId);

        internal bool IsSetAsideSplit(TransactionSplit s) => ids.Contains(s.TransactionId);

        internal bool IsKept(LedgerTransaction t) => !ids.Contains(t.TransactionId);

        internal bool IsKeptBalance(AccountBalance b) => !balanceIds.Contains(b.BalanceId);
    }

    private sealed class BalanceSetAsideFilter
    {
        public int newest;
        public int? latest;
        public HashSet<int> ids;
        public PhoneSetAsideScope scope;

        /// <summary>
        /// Both newest and latest are protected. A null latest never equals an id, so it protects
        /// nothing extra.
        /// </summary>
        internal bool IsSetAside(AccountBalance b)
        {
            return b.AccountId == scope.accountId
                && b.AsOfDate <= scope.through
                && b.BalanceId != newest
                && b.BalanceId != latest;
        }

        internal bool IsKept(AccountBalance b) => !ids.Contains(b.BalanceId);
    }

    private sealed class CardIdentityMatch
    {
        public string name;
        public string digits;
        public string key;
        public List<(string, string)> trackerIdentities;
        public List<Dictionary<string, string>> tracker;
        public int thisRow;
        public string last4;

        internal bool IsThisCardRow(Dictionary<string, string> row) => DataService.IsThisCard(row, name, digits);

        internal bool IsCardPerk(CardPerk p) => string.Equals(p.CardKey, key, StringComparison.OrdinalIgnoreCase);

        internal bool IsThisCardTrackerRow(Dictionary<string, string> row) => DataService.IsThisCard(row, name, digits);

        /// <summary>
        /// A match on the leg's own digits decides at once. If the digits do not match, the leg is
        /// matched through the tracker identities, and if that finds no unique row, through a
        /// unique last-four tracker match. The leg belongs to this card only when the resulting row
        /// index equals thisRow. A null row never matches.
        /// </summary>
        internal bool IsThisCardLeg(string legName, string legLast4)
        {
            string legDigits = Account.DigitsOnly(legLast4);
            if (digits.Length > 0 && legDigits == digits)
                return true;
            int? row = DataService.MatchUniqueBalanceTransferCards(new[] { DataService.BtCardIdentity(legName, legLast4) }, trackerIdentities).TryGetValue(0, out var matched)
                ? matched
                : DataService.UniqueLastFourTrackerCard(legName, legLast4, tracker);
            return row == thisRow;
        }

        internal bool TouchesThisCard(BalanceTransfer bt)
        {
            // A transfer touches the card if either its source leg or its destination leg resolves
            // to this card.
            return IsThisCardLeg(bt.FromCardName, bt.FromCardLast4) || IsThisCardLeg(bt.ToCardName, bt.ToCardLast4);
        }

        internal bool IsMatchingAccount(Account a)
        {
            // The account must have a credit-card type and identify as the same card by name and
            // last four digits.
            return Account.IsCreditCardShape(a.AccountType) && Account.SameCard(a.AccountName, a.Last4, name, last4);
        }
    }
}
