/*
 * Helper scope objects hold the state that DataService's query predicates and projections read,
 * and they are grouped here by task. The tasks are: picking vested equity income, turning ledger
 * outflows into receipt-check expenses, registering a user-supplied account statement and
 * re-verifying the periods it affects, classifying savings flows and balance pace, building
 * committed import-review records, and computing revision tokens for an import review. The caller
 * fills each scope's fields before calling its members, and several members read those fields
 * directly. Some scopes cache a delegate in a nullable field with ??=, so repeated calls on the
 * same instance reuse one delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    private sealed partial class VestIncomeScope
    {
        /// <summary>
        /// Pairs each vest that counts as recognized income with the grant's normalized ticker. The
        /// query is lazy, so the `when` date and the vest data are read when the result is
        /// enumerated, not when this method is called.
        /// </summary>
        internal IEnumerable<(string Ticker, EquityVest Vest)> SelectRecognizedVests(EquityGrant g)
        {
            GrantScope scope = new GrantScope();
            scope.g = g;
            return scope.g.Vests
                .Where(maq ??= new Func<EquityVest, bool>(IsRecognizedIncomeVest))
                .Select(scope.WithTicker);
        }

        /// <summary>
        /// A vest counts only if it has vested by `when`, has a recorded FMV, and has positive
        /// ordinary income. A null income is read as 0 and is excluded, as is a vest with FMV but
        /// zero income.
        /// </summary>
        internal bool IsRecognizedIncomeVest(EquityVest v)
        {
            if (v.HasVested(when) && v.FmvAtVest.HasValue)
            {
                return v.OrdinaryIncome.GetValueOrDefault() > 0m;
            }

            return false;
        }

        /// <summary>
        /// Counts vests that have already vested but have no recorded FMV, which are the vests that
        /// cannot yet be valued as income.
        /// </summary>
        internal int CountUnvaluedVests(EquityGrant g)
        {
            return g.Vests.Count(mar ??= new Func<EquityVest, bool>(IsUnvaluedVest));
        }

        /// <summary>
        /// Requires positive shares, so a vested, unvalued vest with 0 shares is not counted as
        /// missing a valuation.
        /// </summary>
        internal bool IsUnvaluedVest(EquityVest v)
        {
            if (v.HasVested(when) && !v.FmvAtVest.HasValue)
            {
                return v.Shares > 0m;
            }

            return false;
        }
    }

    private sealed class GrantScope
    {
        public EquityGrant g;

        /// <summary>
        /// A null ticker becomes an empty string before upper-casing, so "abc" gives "ABC" and null
        /// gives "".
        /// </summary>
        internal (string Ticker, EquityVest Vest) WithTicker(EquityVest v)
        {
            return ((g.Ticker ?? "").ToUpperInvariant(), v);
        }
    }

    private sealed class ReceiptCheckScope
    {
        public Dictionary<int, string> categories;

        public BusinessReportPeriod period;

        public HashSet<int> businessAccountIds;

        public HashSet<int> personalAccountIds;

        public Dictionary<int, List<TransactionSplit>> splitsByTxId;

        public ScheduleCLineRules lineRules;

        public Func<int, string>? businessLabelSelector;

        public Func<int, string>? splitLabelSelector;

        /// <summary>
        /// Returns UncategorizedLabel when the id is null, missing from the map, or mapped to a
        /// blank or whitespace-only name.
        /// </summary>
        internal string CategoryLabel(int? categoryId)
        {
            string value;
            if (categoryId.HasValue && categories.TryGetValue(categoryId.Value, out value)
                && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return UncategorizedLabel;
        }

        /// <summary>
        /// Dates are compared without their time of day, and both period ends are inclusive. Only
        /// negative amounts (outflows) that are not report-excluded qualify. An account in neither
        /// the business set nor the personal set is rejected, and so is an amount of exactly 0.
        /// </summary>
        internal bool InWindow(LedgerTransaction transaction)
        {
            if (transaction.Date.Date >= period.Start.Date && transaction.Date.Date <= period.End.Date && !transaction.ReportExclusionOverride.GetValueOrDefault() && transaction.Amount < 0m)
            {
                if (!businessAccountIds.Contains(transaction.AccountId))
                {
                    return personalAccountIds.Contains(transaction.AccountId);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// On an account outside the business set, only the lines that belong to business records
        /// are kept, and null means the transaction has no business share. On a business account
        /// the whole transaction is reported, with one label for a single category or a "Split:"
        /// label for several.
        /// </summary>
        internal ReceiptCheckExpense? ToExpense(LedgerTransaction transaction)
        {
            ReceiptLineScope lineScope = new ReceiptLineScope();
            lineScope.owner = this;
            lineScope.transaction = transaction;
            int transactionId = lineScope.transaction.TransactionId;
            int categoryIdOrZero = lineScope.transaction.CategoryId.GetValueOrDefault();
            decimal amount = lineScope.transaction.Amount;
            // The effective lines are built from the transaction's splits when any exist, with a
            // missing category passed as 0.
            IReadOnlyList<EffectiveCategoryLine> lines = DataService.EffectiveCategoryLines(transactionId, categoryIdOrZero, amount, splitsByTxId);
            if (!businessAccountIds.Contains(lineScope.transaction.AccountId))
            {
                List<EffectiveCategoryLine> businessLines = lines.Where(lineScope.BelongsToBusinessRecords).ToList();
                decimal businessAmount = businessLines.Sum(line => line.AmountDollars);
                // The business share must net to an outflow. For example, business lines of -30
                // and +10 sum to -20 and give an expense of 20, while lines summing to +5 or 0
                // return null.
                if (businessLines.Count == 0 || businessAmount >= 0m)
                {
                    return null;
                }

                List<int> businessCategoryIds = businessLines.Select(line => line.CategoryId).Distinct().ToList();
                // When all business lines share one category, that id is reported. When they span
                // several categories the single id is null, and the full id list is still passed
                // on.
                int? businessCategoryId = businessCategoryIds.Count == 1 ? businessCategoryIds[0] : null;
                return new ReceiptCheckExpense(
                    lineScope.transaction.TransactionId,
                    lineScope.transaction.Date.Date,
                    lineScope.transaction.Payee,
                    Math.Abs(businessAmount),
                    businessCategoryId,
                    "Business share: " + string.Join(" + ", businessCategoryIds.Select(businessLabelSelector ??= new Func<int, string>(BusinessCategoryLabel))),
                    businessCategoryIds);
            }

            // When the first effective line is not split, the transaction is reported at its full
            // absolute amount under its own category, with no category id list.
            if (!lines[0].IsSplit)
            {
                return new ReceiptCheckExpense(
                    lineScope.transaction.TransactionId,
                    lineScope.transaction.Date.Date,
                    lineScope.transaction.Payee,
                    Math.Abs(lineScope.transaction.Amount),
                    lineScope.transaction.CategoryId,
                    CategoryLabel(lineScope.transaction.CategoryId),
                    null);
            }

            List<int> splitCategoryIds = lines.Select(line => line.CategoryId).Distinct().ToList();
            // A split whose lines all use one category gets that category's plain label, with no
            // "Split:" prefix.
            int? uniqueCategoryId = splitCategoryIds.Count == 1 ? splitCategoryIds[0] : null;
            string label;
            if (uniqueCategoryId.HasValue)
            {
                label = CategoryLabel(uniqueCategoryId);
            }
            else
            {
                label = "Split: " + string.Join(" + ", splitCategoryIds.Select(splitLabelSelector ??= new Func<int, string>(SplitCategoryLabel)));
            }

            return new ReceiptCheckExpense(
                lineScope.transaction.TransactionId,
                lineScope.transaction.Date.Date,
                lineScope.transaction.Payee,
                Math.Abs(lineScope.transaction.Amount),
                uniqueCategoryId,
                label,
                splitCategoryIds);
        }

        internal string BusinessCategoryLabel(int id)
        {
            return CategoryLabel(id);
        }

        internal string SplitCategoryLabel(int id)
        {
            return CategoryLabel(id);
        }
    }

    /// <summary>
    /// Binds one transaction to its owning scope so that a line predicate can reach the owner's
    /// Schedule C line rules. It always passes false as the flag argument.
    /// </summary>
    private sealed class ReceiptLineScope
    {
        public LedgerTransaction transaction;
        public ReceiptCheckScope owner;

        internal bool BelongsToBusinessRecords(EffectiveCategoryLine line)
        {
            return DataService.LineBelongsToBusinessRecords(owner.lineRules, false, transaction, line);
        }
    }

    private sealed class StatementRegistrationScope
    {
        public AccountStatementRegistration registration;

        public DataService owner;

        /// <summary>
        /// The registration is checked in order: null, then missing transactions or coverage, then
        /// a source kind other than exactly "user" (ordinal comparison). Only after these checks is
        /// the record built, validated and its stored file verified.
        /// </summary>
        internal AccountStatementVerification Register()
        {
            StatementRegistryScope state = new StatementRegistryScope();
            ArgumentNullException.ThrowIfNull(registration, "registration");
            if (registration.Transactions == null || registration.Coverage == null)
            {
                throw new InvalidDataException("The statement registration evidence is incomplete.");
            }

            if (!string.Equals(registration.SourceKind, "user", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("This Phase 3 path accepts only a user-supplied statement.");
            }

            state.incoming = AccountStatementPeriodRecord.FromRegistration(registration);
            DataService.ValidateAccountStatementPeriod(state.incoming);
            owner.VerifyStoredStatementFile(state.incoming);
            state.registry = owner.LoadAccountStatementRegistry();
            // Overlap fingerprints for every period are taken before the registry changes, so
            // NeedsReevaluation can later detect which periods' overlaps moved. ToDictionary
            // throws if two stored periods share an id.
            state.oldOverlap = state.registry.Periods.ToDictionary((AccountStatementPeriodRecord period) => period.PeriodId, new Func<AccountStatementPeriodRecord, string>(state.OverlapFingerprint), StringComparer.Ordinal);
            int num = state.registry.Periods.FindIndex(state.IsIncomingPeriod);
            if (num >= 0)
            {
                AccountStatementPeriodRecord accountStatementPeriodRecord = state.registry.Periods[num];
                // A period id that is already registered must keep its account. Re-registering it
                // under another account is rejected rather than overwritten.
                if (accountStatementPeriodRecord.AccountId != state.incoming.AccountId)
                {
                    throw new InvalidOperationException("That statement period id already belongs to a different account.");
                }

                // The stored repairs and verdict are copied onto the incoming record before the
                // content comparison, so only the statement content decides whether anything
                // changed.
                state.incoming.Repairs = accountStatementPeriodRecord.Repairs;
                state.incoming.Verdict = accountStatementPeriodRecord.Verdict;
                // Identical content returns the existing verification if it is still current.
                // Otherwise only that one period is re-evaluated and saved, and the other periods
                // are left untouched.
                if (DataService.AccountStatementPeriodContentEquals(accountStatementPeriodRecord, state.incoming))
                {
                    AccountStatementVerification accountStatementVerification = owner.CurrentAccountStatementVerification(accountStatementPeriodRecord, state.registry.Periods);
                    if (accountStatementVerification.IsCurrent)
                    {
                        return accountStatementVerification;
                    }

                    AccountStatementVerification accountStatementVerification2 = owner.EvaluateAccountStatement(accountStatementPeriodRecord, state.registry.Periods);
                    accountStatementPeriodRecord.Verdict = AccountStatementStoredVerdict.FromVerification(accountStatementVerification2);
                    owner.SaveAccountStatementRegistry(state.registry);
                    return accountStatementVerification2;
                }

                state.registry.Periods[num] = state.incoming;
            }
            else
            {
                state.registry.Periods.Add(state.incoming);
            }

            // Sorts by account, end date, start date and then period id (ordinal), so the registry
            // is saved and evaluated in the same order on every run.
            state.registry.Periods = state.registry.Periods
                .OrderBy(period => period.AccountId)
                .ThenBy(period => period.StatementEndDate)
                .ThenBy(period => period.StatementStartDate)
                .ThenBy(period => period.PeriodId, StringComparer.Ordinal)
                .ToList();
            // The periods needing re-evaluation are collected into an array first, so the whole
            // set is fixed before any verdict in the loop is changed.
            AccountStatementPeriodRecord[] array = state.registry.Periods.Where(state.NeedsReevaluation).ToArray();
            foreach (AccountStatementPeriodRecord accountStatementPeriodRecord2 in array)
            {
                AccountStatementVerification accountStatementVerification3 = owner.EvaluateAccountStatement(accountStatementPeriodRecord2, state.registry.Periods);
                accountStatementPeriodRecord2.Verdict = AccountStatementStoredVerdict.FromVerification(accountStatementVerification3);
            }

            owner.SaveAccountStatementRegistry(state.registry);
            // The result is looked up by the incoming period id in the re-sorted list, after the
            // save.
            return DataService.VerificationForPeriod(state.incoming.PeriodId, state.registry.Periods);
        }
    }

    private sealed class StatementRegistryScope
    {
        public AccountStatementRegistry registry;

        public AccountStatementPeriodRecord incoming;

        public Dictionary<string, string> oldOverlap;

        internal string OverlapFingerprint(AccountStatementPeriodRecord period)
        {
            return DataService.AccountStatementOverlapFingerprint(period, registry.Periods);
        }

        internal bool IsIncomingPeriod(AccountStatementPeriodRecord period)
        {
            return string.Equals(period.PeriodId, incoming.PeriodId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The incoming period is always re-evaluated. Any other period is re-evaluated if it had
        /// no fingerprint before this registration or if its overlap fingerprint no longer matches
        /// the earlier one.
        /// </summary>
        internal bool NeedsReevaluation(AccountStatementPeriodRecord period)
        {
            if (string.Equals(period.PeriodId, incoming.PeriodId, StringComparison.Ordinal))
            {
                return true;
            }

            string currentFingerprint = DataService.AccountStatementOverlapFingerprint(period, registry.Periods);
            string value;
            return !oldOverlap.TryGetValue(period.PeriodId, out value) || !DataService.HashesEqual(value, currentFingerprint);
        }
    }

    /// <summary>
    /// Holds the shared inputs for savings evidence: the three-month window, the lookup tables, and
    /// the cached selector and filter delegates that its members back.
    /// </summary>
    private sealed class SavingsEvidenceScope
    {
        public string partnerShortName;

        public DateTime threeMoAgo;

        public DateTime today;

        public Dictionary<int, string> categoryNames;

        public Dictionary<int, List<TransactionSplit>> splitsByTxId;

        public Dictionary<int, Account> accounts;

        public Dictionary<int, AccountBalance> latestBalanceByAccount;

        public HashSet<int> ledgerTrackedAccountIds;

        public Dictionary<int, List<AccountBalance>> balanceSeriesByAccount;

        public Func<int, string>? accountNameOrFallbackSelector;

        public Func<int, AccountBalance?>? latestBalanceSelector;

        public Func<int, bool>? unknownAccountFilter;

        public Func<int, bool>? missingBalanceFilter;

        public Func<int, string>? accountNameSelector;

        public Func<int, bool>? untrackedAccountFilter;

        public Func<int, (int Id, SavingsBalancePace Pace)>? balancePaceSelector;

        public Func<int, bool>? untrackedPaceAccountFilter;

        /// <summary>
        /// Matches accounts owned by the partner short name or by "Joint", ignoring case in both
        /// comparisons.
        /// </summary>
        internal bool IsPartnerOrJointAccount(Account a)
        {
            if (!string.Equals(a.Owner, partnerShortName, StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(a.Owner, "Joint", StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        /// <summary>
        /// Both ends of the window are inclusive, so a transaction dated exactly threeMoAgo or
        /// today is included.
        /// </summary>
        internal bool IsInLastThreeMonths(LedgerTransaction t)
        {
            if (t.Date >= threeMoAgo)
            {
                return t.Date <= today;
            }

            return false;
        }

        /// <summary>
        /// The checks run in a fixed order. A report exclusion override always drops the row. Goal
        /// funding then counts even when the row is excluded from the budget, and only after that
        /// does a budget exclusion drop the row.
        /// </summary>
        internal bool CountsTowardGoal(LedgerTransaction row, EffectiveCategoryLine line, bool soleLinkedAccount)
        {
            if (row.ReportExclusionOverride.GetValueOrDefault())
            {
                return false;
            }

            if (AccountActivityFlow.CountsAsGoalFunding(row))
            {
                return true;
            }

            if (row.ExcludedFromBudget)
            {
                return false;
            }

            // Across every linked account, only transfers between the user's own accounts are
            // dropped, judged by the line's category name and the transfer group. For a sole
            // linked account, any row with a transfer group id is dropped.
            if (!soleLinkedAccount)
            {
                return !TransactionRegisterFilter.IsTransferBetweenOwnAccounts(categoryNames.GetValueOrDefault(line.CategoryId), row.TransferGroupId);
            }

            return string.IsNullOrWhiteSpace(row.TransferGroupId);
        }

        /// <summary>
        /// Each effective line of the row is returned with two flags: EveryLink uses the rule for
        /// all linked accounts, and LinkedLine uses the sole-linked-account rule.
        /// </summary>
        internal IEnumerable<(LedgerTransaction Row, EffectiveCategoryLine Line, bool EveryLink, bool LinkedLine)> LineFlows(LedgerTransaction row)
        {
            SavingsLineScope lineScope = new SavingsLineScope();
            lineScope.owner = this;
            lineScope.row = row;
            return DataService.EffectiveCategoryLines(lineScope.row.TransactionId, lineScope.row.CategoryId.GetValueOrDefault(), lineScope.row.Amount, splitsByTxId)
                .Select(lineScope.ToFlow);
        }

        /// <summary>
        /// Falls back to "Account #42" style text when id 42 has no account record.
        /// </summary>
        internal string AccountNameOrFallback(int id)
        {
            return accounts.GetValueOrDefault(id)?.AccountName ?? $"Account #{id}";
        }

        internal AccountBalance? LatestBalance(int id)
        {
            return latestBalanceByAccount.GetValueOrDefault(id);
        }

        internal bool IsUnknownAccount(int id)
        {
            return !accounts.ContainsKey(id);
        }

        /// <summary>
        /// Only known accounts can count as missing a balance, so an unknown id is reported by
        /// IsUnknownAccount and not by this check as well.
        /// </summary>
        internal bool HasNoBalance(int id)
        {
            if (accounts.ContainsKey(id))
            {
                return !latestBalanceByAccount.ContainsKey(id);
            }

            return false;
        }

        /// <summary>
        /// Unlike AccountNameOrFallback, this indexer throws KeyNotFoundException for an id that is
        /// not in the accounts map.
        /// </summary>
        internal string AccountName(int id)
        {
            return accounts[id].AccountName;
        }

        internal bool IsUntrackedAccount(int id)
        {
            return !ledgerTrackedAccountIds.Contains(id);
        }

        /// <summary>
        /// An account with no balance series passes null to the pace calculation, with the same
        /// three-month start date as the other checks.
        /// </summary>
        internal (int Id, SavingsBalancePace Pace) BalancePace(int id)
        {
            return (id, DataService.SavingsBalanceMonthlyPace(balanceSeriesByAccount.GetValueOrDefault(id), threeMoAgo));
        }

        internal bool IsUntrackedPaceAccount(int id)
        {
            return !ledgerTrackedAccountIds.Contains(id);
        }
    }

    private sealed class SavingsLineScope
    {
        public LedgerTransaction row;
        public SavingsEvidenceScope owner;

        internal (LedgerTransaction Row, EffectiveCategoryLine Line, bool EveryLink, bool LinkedLine) ToFlow(EffectiveCategoryLine line)
        {
            return (row, line, owner.CountsTowardGoal(row, line, soleLinkedAccount: false), owner.CountsTowardGoal(row, line, soleLinkedAccount: true));
        }
    }

    private sealed class LinkedAccountScope
    {
        public List<int> linkedAccountIds;
        public SavingsEvidenceScope owner;

        /// <summary>
        /// Keeps only flows on the linked accounts whose line amount is non-zero.
        /// </summary>
        internal bool IsLinkedNonZeroFlow((LedgerTransaction Row, EffectiveCategoryLine Line, bool EveryLink, bool LinkedLine) flow)
        {
            if (linkedAccountIds.Contains(flow.Row.AccountId))
            {
                return flow.Line.AmountDollars != 0m;
            }

            return false;
        }
    }

    private sealed class GoalPaceScope
    {
        public Dictionary<int, decimal> goalNetFlowByAccount;

        public SavingsPaceCap cap;

        public LinkedAccountScope linkedAccounts;

        /// <summary>
        /// Averages the three-month net goal flow per month, with a missing account counted as 0.
        /// For example, 900 gives 300 and -150 gives -50.
        /// </summary>
        internal decimal MonthlyGoalFlow(int id)
        {
            return goalNetFlowByAccount.GetValueOrDefault(id, 0m) / 3m;
        }

        internal string PaceSentence((int Id, SavingsBalancePace Pace) r)
        {
            // Uses the same "Account #id" fallback as AccountNameOrFallback, read through the
            // linked-account scope's owner.
            string linkedAccountName = linkedAccounts.owner.accounts.GetValueOrDefault(r.Id)?.AccountName ?? $"Account #{r.Id}";
            return DataService.BalancePaceSentence(linkedAccountName, r.Pace, linkedAccounts.owner.threeMoAgo, cap);
        }
    }

    /// <summary>
    /// Turns reviewed import mutations into committed receipt records. When isCommitted is false
    /// each record shows ActualWriteCount 0, and transactions also get TransactionId 0.
    /// </summary>
    private sealed class ImportReceiptScope
    {
        public IReadOnlyDictionary<string, int> destinationAccountIds;

        public bool isCommitted;

        public IReadOnlyList<int> transactionIds;

        public ImportReviewPackage? package;

        public Dictionary<string, ImportReviewCommittedBinding> priorBindings;

        public IReadOnlySet<string>? bindingIdsPresentBeforeReceipt;

        public Dictionary<string, ImportReviewSourceAccount> sourceAccountsByBinding;

        public Dictionary<string, DataService.AccountSourceBindingRecord> currentGenericBindings;

        public IReadOnlyDictionary<string, int> balanceIds;

        /// <summary>
        /// The index must match the position of the new transaction id in transactionIds. Single
        /// throws unless exactly one package destination has this key, compared ordinally.
        /// TransferEvidence copies the source category only when a transfer attention code is set.
        /// </summary>
        internal ImportReviewCommittedTransaction ToCommittedTransaction(ImportReviewTransactionMutation mutation, int index)
        {
            return new ImportReviewCommittedTransaction
            {
                OperationId = mutation.OperationId,
                SourceRowIdentity = mutation.SourceRowIdentity,
                DestinationKey = mutation.DestinationKey,
                AccountId = destinationAccountIds[mutation.DestinationKey],
                TransactionId = (isCommitted ? transactionIds[index] : 0),
                ActualWriteCount = (isCommitted ? 1 : 0),
                Fields = DataService.ImportReviewCommittedTransactionFields(mutation, package.Destinations.Single((ImportReviewDestinationRef destination) => string.Equals(destination.Key, mutation.DestinationKey, StringComparison.Ordinal)).DisplayName),
                TransferAttentionCode = mutation.TransferAttentionCode,
                TransferEvidence = ((mutation.TransferAttentionCode != null) ? mutation.SourceCategory : null)
            };
        }

        /// <summary>
        /// The mutation's fields are copied into new field objects, so the receipt does not share
        /// them with the mutation.
        /// </summary>
        internal ImportReviewCommittedAccount ToCommittedAccount(ImportReviewEntityMutation mutation)
        {
            return new ImportReviewCommittedAccount
            {
                OperationId = mutation.OperationId,
                DestinationKey = mutation.DestinationKey,
                AccountId = destinationAccountIds[mutation.DestinationKey],
                ActualWriteCount = (isCommitted ? 1 : 0),
                Fields = mutation.Fields.Select((ImportReviewMutationField field) => new ImportReviewMutationField
                {
                    Name = field.Name,
                    Value = field.Value
                }).ToList()
            };
        }

        /// <summary>
        /// A binding from a prior receipt keeps its CreatedByReceipt value. Otherwise the binding
        /// counts as created by this receipt unless its id was present before the receipt, and a
        /// null before-set also yields true.
        /// </summary>
        internal ImportReviewCommittedBinding ToCommittedBinding(ImportReviewEntityMutation mutation)
        {
            bool createdByReceipt;
            if (priorBindings.TryGetValue(mutation.OperationId, out ImportReviewCommittedBinding value))
            {
                createdByReceipt = value.CreatedByReceipt;
            }
            else
            {
                bool? presentBefore = bindingIdsPresentBeforeReceipt?.Contains(mutation.OperationId);
                createdByReceipt = !(presentBefore == true);
            }

            // Each descriptive value prefers the prior binding and then falls back. The fallbacks
            // are "file", "ofx-v1", the package's normalization version, the source account
            // display name or "", and a first-seen time taken from the current generic binding or
            // else the package creation time.
            return new ImportReviewCommittedBinding
            {
                OperationId = mutation.OperationId,
                DestinationKey = mutation.DestinationKey,
                AccountId = destinationAccountIds[mutation.DestinationKey],
                ActualWriteCount = (isCommitted ? 1 : 0),
                CreatedByReceipt = createdByReceipt,
                SourceKind = (value?.SourceKind ?? "file"),
                SourceIdentityVersion = (value?.SourceIdentityVersion ?? "ofx-v1"),
                NormalizationVersion = (value?.NormalizationVersion ?? package.NormalizationContractVersion),
                OfficialName = (value?.OfficialName ?? (sourceAccountsByBinding.GetValueOrDefault(mutation.OperationId)?.DisplayName ?? "")),
                FirstSeenUtc = ((value?.FirstSeenUtc) ?? (currentGenericBindings.GetValueOrDefault(mutation.OperationId)?.FirstSeenUtc ?? package.CreatedAtUtc)),
                Fields = mutation.Fields.Select((ImportReviewMutationField field) => new ImportReviewMutationField
                {
                    Name = field.Name,
                    Value = field.Value
                }).ToList()
            };
        }

        /// <summary>
        /// The balance id is looked up by operation id, and the indexer throws if this balance
        /// operation has no recorded id.
        /// </summary>
        internal ImportReviewCommittedBalance ToCommittedBalance(ImportReviewEntityMutation mutation)
        {
            return new ImportReviewCommittedBalance
            {
                OperationId = mutation.OperationId,
                DestinationKey = mutation.DestinationKey,
                AccountId = destinationAccountIds[mutation.DestinationKey],
                BalanceId = balanceIds[mutation.OperationId],
                ActualWriteCount = (isCommitted ? 1 : 0),
                Fields = mutation.Fields.Select((ImportReviewMutationField field) => new ImportReviewMutationField
                {
                    Name = field.Name,
                    Value = field.Value
                }).ToList()
            };
        }
    }

    private sealed partial class RevisionSnapshotScope
    {
        public DataService owner;

        public List<ImportReviewDestinationRef> refs;

        public Func<ImportReviewDestinationRef, ImportReviewTargetRevision> targetRevisionSelector;

        /// <summary>
        /// The account catalog is checked for duplicate ids first, because the ToDictionary call
        /// below would otherwise throw a less specific error. Every existing-account destination
        /// must then be present in the catalog and carry the account's exact name.
        /// </summary>
        internal ImportReviewRevisionSnapshot BuildSnapshot()
        {
            List<Account> accounts = owner.LoadAccountsFromFlatFile();
            if (accounts.Select((Account account) => account.AccountId).Distinct().Count() != accounts.Count)
            {
                throw new InvalidDataException("The account catalog contains duplicate account ids and cannot anchor an import review.");
            }

            Dictionary<int, Account> existingAccountsById = accounts.ToDictionary((Account account) => account.AccountId);
            HashSet<int> existingAccountIds = accounts.Select((Account account) => account.AccountId).ToHashSet();
            ImportReviewDestinationRef importReviewDestinationRef = refs.FirstOrDefault((ImportReviewDestinationRef destination) => destination.Kind == "existing-account" && !existingAccountIds.Contains(destination.ExistingAccountId.Value));
            if (importReviewDestinationRef != null)
            {
                throw new InvalidDataException("Import destination " + importReviewDestinationRef.Key + " is not in the current account catalog.");
            }

            // This indexer access is reached only after the previous check has confirmed that
            // every existing-account id is in the catalog.
            ImportReviewDestinationRef importReviewDestinationRef2 = refs.FirstOrDefault((ImportReviewDestinationRef destination) => destination.Kind == "existing-account" && !string.Equals(destination.DisplayName, existingAccountsById[destination.ExistingAccountId.Value].AccountName, StringComparison.Ordinal));
            if (importReviewDestinationRef2 != null)
            {
                throw new InvalidDataException("Import destination " + importReviewDestinationRef2.Key + " does not use its canonical account name.");
            }

            // The tokens hash the raw file texts under versioned labels. A missing file
            // contributes the same empty text as an empty file.
            string accountCatalogRevisionToken = DataService.HashCanonical("import-review-account-catalog-v1", ReadDataTextOrEmpty("accounts.csv"), ReadDataTextOrEmpty(ImportAccountReservationsFile));
            string importDependenciesRevisionToken = DataService.HashCanonical("import-review-dependencies-v1", ReadDataTextOrEmpty("categories.csv"), ReadDataTextOrEmpty("account_balances.csv"), ReadDataTextOrEmpty(OfxSourceBindingsFile), ReadDataTextOrEmpty("payee-rules.csv"));
            // Targets are ordered by destination key (ordinal) so the snapshot comes out the same
            // for the same set of destinations.
            List<ImportReviewTargetRevision> targets = refs.OrderBy((ImportReviewDestinationRef destination) => destination.Key, StringComparer.Ordinal).Select(new Func<ImportReviewDestinationRef, ImportReviewTargetRevision>(mpq)).ToList();
            return new ImportReviewRevisionSnapshot
            {
                LedgerRevisionToken = owner.LedgerRevisionToken(),
                AccountCatalogRevisionToken = accountCatalogRevisionToken,
                ImportDependenciesRevisionToken = importDependenciesRevisionToken,
                Targets = targets
            };
        }

        /// <summary>
        /// Returns "" for an absent data file instead of failing, so the revision tokens can still
        /// be computed when optional files are missing.
        /// </summary>
        internal string ReadDataTextOrEmpty(string fileName)
        {
            if (!owner.DataFileExists(fileName))
            {
                return "";
            }

            return owner.ReadDataText(fileName);
        }
    }
}
