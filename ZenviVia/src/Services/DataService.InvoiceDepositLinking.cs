using ZenviVia.FinanceCore;
using System.Globalization;
using System.Runtime.InteropServices;
using ZenviVia;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    private sealed partial record ImportReviewRollbackApplyOutcome;

    /// <summary>
    /// One committed transfer row the owner could choose to mark as
    /// external. <paramref name="OperationId"/> is the operation id the
    /// staged transfer detection uses when it stages counterpart details
    /// for the row, which is how the caller reduces a selection to one
    /// attempt per operation.
    /// </summary>
    /// <remarks>
    /// Positional by design: the detection result is matched against the
    /// selection by the exact feed tuple, and every field is part of
    /// that key, so equality and the positional pattern both matter.
    /// </remarks>
    private sealed record CommittedTransferCandidate(
        string PackageId,
        string OperationId,
        LedgerTransaction Row,
        string AttentionCode,
        string TransferEvidence);
    /// <summary>The invoice name and printed payment amount a checked
    /// deposit vouches for. Named fields instead of <c>Item1</c> and
    /// <c>Item2</c>: the maps built from these answer adjacent yes-or-no
    /// questions, and a swapped pair still compiled and still answered.</summary>
    private readonly record struct InvoiceDepositClaim(
        string Label,
        decimal? PaymentAmount);

    /// <summary>The result of one review of checked invoice deposits,
    /// carrying what the cleanup step acts on: each live deposit's claim
    /// and how the store answered. The two unreadable flags keep apart
    /// the file that could not be read (nothing it held can be acted on)
    /// from the ledger that could not be (rows the file still vouches
    /// for cannot be peeled, which must stop the write as well as say
    /// so).</summary>
    private sealed class InvoiceDepositLinkCheck
    {
        public InvoiceDepositLinkCheck(
            Dictionary<int, InvoiceDepositClaim> liveClaims,
            bool storeUnreadable,
            Dictionary<int, decimal> lineOneBefore,
            bool ledgerUnreadable = false)
        {
            LiveClaims = liveClaims;
            StoreUnreadable = storeUnreadable;
            LineOneBefore = lineOneBefore;
            LedgerUnreadable = ledgerUnreadable;
        }

        /// <summary>LedgerTransactions.csv could not be read, so the
        /// transactions the checked deposits vouch for cannot be peeled.
        /// The cleanup is reachable from the invoice save path with no
        /// catch, so this has to surface as a result rather than abort
        /// the save mid-rewrite.</summary>
        public bool LedgerUnreadable { get; }

        /// <summary>Live rows only (not deleted, not manually overridden).</summary>
        public Dictionary<int, InvoiceDepositClaim> LiveClaims { get; }

        /// <summary>InvoiceDepositLinks.csv could not be read or parsed, so LiveClaims could not be built.</summary>
        public bool StoreUnreadable { get; }

        /// <summary>Each claimed row's effective-Line-1 amount before any write, so the caller can report what the cleanup did.</summary>
        public Dictionary<int, decimal> LineOneBefore { get; }

        /// <summary>
        /// This is the empty result: no claims, both stores readable. Because nothing was flagged
        /// unreadable, a caller cannot mistake it for a failed read.
        /// </summary>
        public static readonly InvoiceDepositLinkCheck None = new(new(), false, new(), false);
    }

    /// <summary>Per-pass snapshot a claimed deposit is judged against: the
    /// ledger and account indexes, the Schedule C mapping file already in
    /// its corrected shape, and the rule tables built from it. Building it
    /// once per pass turns the per-row checks (the store's, the caller's,
    /// the ledger governor's) from a whole-ledger and whole-codebook read
    /// each into dictionary lookups.</summary>
    private sealed class InvoiceDepositLinkContext
    {
        private readonly Dictionary<int, LedgerTransaction> _ledgerById;
        private readonly Dictionary<int, Account> _accountsById;
        private readonly IReadOnlyList<Dictionary<string, string>> _mappingRows;
        private readonly ScheduleCLineRules _rules;
        private readonly Func<LedgerTransaction, IReadOnlyList<EffectiveCategoryLine>> _effectiveLines;
        /// <summary>
        /// This memo is filled lazily, one entry per tax year asked for.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _grossReceiptsByYear = new();

        private InvoiceDepositLinkContext(
            Dictionary<int, LedgerTransaction> ledgerById,
            Dictionary<int, Account> accountsById,
            IReadOnlyList<Dictionary<string, string>> mappingRows,
            ScheduleCLineRules rules,
            Func<LedgerTransaction, IReadOnlyList<EffectiveCategoryLine>> effectiveLines)
        {
            _ledgerById = ledgerById;
            _accountsById = accountsById;
            _mappingRows = mappingRows;
            _rules = rules;
            _effectiveLines = effectiveLines;
        }

        public static InvoiceDepositLinkContext Build(DataService data)
        {
            var splitsByTxId = data.LoadSplitsByTxId();
            var accounts = data.LoadAccounts();
            var mappingRows = data.ReadScheduleCMappingRows();
            // Category rows whose id does not parse are dropped before grouping, so int.Parse
            // inside GroupBy cannot throw. Duplicate ids keep the first name.
            var categoryNames = data.ReadCsv("categories.csv")
                .Where(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out _))
                .GroupBy(r => int.Parse(r["CategoryId"]))
                .ToDictionary(g => g.Key, g => g.First().GetValueOrDefault("Name", ""));
            // When the ledger holds duplicate transaction ids, the last row wins. When accounts
            // repeat an id, the first one wins. Either way each lookup sees exactly one row.
            return new InvoiceDepositLinkContext(
                data.LoadLedgerTransactions().GroupBy(t => t.TransactionId)
                    .ToDictionary(g => g.Key, g => g.Last()),
                accounts.GroupBy(a => a.AccountId).ToDictionary(g => g.Key, g => g.First()),
                mappingRows,
                BuildScheduleCLineRules(categoryNames, accounts, mappingRows),
                row => EffectiveCategoryLines(row.TransactionId, row.CategoryId ?? 0, row.Amount, splitsByTxId));
        }

        private HashSet<int> GrossReceiptsCategoryIds(int taxYear)
        {
            // The set is cached per tax year, because mapping rows resolve differently by year.
            // The context is built once per pass, so the cache never outlives the mapping it was
            // read from.
            if (_grossReceiptsByYear.TryGetValue(taxYear, out var cached))
                return cached;
            var set = new HashSet<int>();
            foreach (var mapping in _mappingRows)
                if (TryResolveScheduleCMappingRow(taxYear, mapping, out var categoryId, out var line)
                    && line.Line == "1")
                    set.Add(categoryId);
            _grossReceiptsByYear[taxYear] = set;
            return set;
        }

        private List<(EffectiveCategoryLine Line, ScheduleCLineOutcome Outcome)> Dispositions(
            LedgerTransaction row, Account account)
        {
            // These three inputs mirror what ScheduleCDisposition weighs per line. The
            // report-exclusion override, when set, replaces the budget exclusion flag rather than
            // combining with it.
            var onBusinessAccount = CountsInBusinessHistory(account);
            var pairedTransfer = !string.IsNullOrWhiteSpace(row.TransferGroupId);
            var excludedFromReports = row.ReportExclusionOverride ?? row.ExcludedFromBudget;
            return _effectiveLines(row)
                .Select(line => (line, ScheduleCDisposition(_rules, onBusinessAccount, line,
                    pairedTransfer, excludedFromReports).Outcome))
                .ToList();
        }

        /// <summary>True when the row is still live in the ledger.</summary>
        public bool HasRow(int transactionId) => _ledgerById.ContainsKey(transactionId);

        /// <summary>The row's current amount, or zero when it is gone.</summary>
        public decimal RowAmount(int transactionId)
            => _ledgerById.TryGetValue(transactionId, out var row) ? row.Amount : 0m;

        /// <summary>Gross receipts the row's effective line mapping contributes,
        /// under the live mapping and the account the row sits in now.</summary>
        public decimal LineOneAmount(int transactionId)
        {
            // A missing row and a row whose account is gone both contribute nothing. The caller
            // sees zero instead of an exception.
            if (!_ledgerById.TryGetValue(transactionId, out var row) || !_accountsById.TryGetValue(row.AccountId, out var account))
                return 0m;
            return LineOneAmount(row, Dispositions(row, account));
        }

        /// <summary>What a row's dispositions contribute to Line 1: the lines
        /// that Count and whose category <i>currently</i> maps to Line 1.</summary>
        private decimal LineOneAmount(LedgerTransaction row,
            List<(EffectiveCategoryLine Line, ScheduleCLineOutcome Outcome)> dispositions)
        {
            var grossReceipts = GrossReceiptsCategoryIds(row.Date.Year);
            // A row counts toward Line 1 only through lines whose outcome is Counts. When no
            // mapping row resolves to Line 1 for that year, the category filter is dropped and
            // every counting line is summed. With a 100.00 deposit split 60.00/40.00 and both
            // halves counting, an empty set yields 100.00, while a set holding only the first
            // category yields 60.00.
            return dispositions
                .Where(d => d.Outcome == ScheduleCLineOutcome.Counts
                            && (grossReceipts.Count == 0 || grossReceipts.Contains(d.Line.CategoryId)))
                .Sum(d => d.Line.AmountDollars);
        }

        /// <summary>The plain-language reason a destination-checked deposit
        /// now matches what it was checked against nothing, given the amount
        /// the printed bill bound it to (null when the store gave no amount,
        /// which is where the amount clause cannot speak).</summary>
        public string? LossReason(int transactionId, decimal? paymentAmount)
        {
            // A deleted row and a missing account are checked before any disposition is computed.
            // Dispositions need the account to decide business membership.
            if (!_ledgerById.TryGetValue(transactionId, out var row))
                return "the deposit was deleted from the ledger";
            if (!_accountsById.TryGetValue(row.AccountId, out var account))
                return "the deposit's account is no longer in your account list";
            var dispositions = Dispositions(row, account);
            var lineOne = LineOneAmount(row, dispositions);
            // Both sides are rounded to cents before comparing, so a sub-cent drift in the ledger
            // amount does not read as a shrink. A null payment amount never counts as shrunk.
            var amountShrank = paymentAmount is { } printed
                               && Math.Round(row.Amount, 2) < Math.Round(printed, 2);
            // A healthy deposit gives no reason: positive Line 1 and an amount not below the
            // printed one. Every later branch runs only when one of those fails.
            if (lineOne > 0m && !amountShrank)
                return null;
            // The reasons are checked in a fixed order, most structural first. A deposit that is
            // both moved to a non-business account and paired as a transfer is reported as moved.
            if (dispositions.All(d => d.Outcome == ScheduleCLineOutcome.NotBusiness))
                return "the deposit was moved to " + account.AccountName
                    + ", which is not a business account";
            if (!string.IsNullOrWhiteSpace(row.TransferGroupId))
                return "the deposit was paired as a transfer";
            if (row.ReportExclusionOverride ?? row.ExcludedFromBudget)
                return "the deposit is excluded from budgets and reports";
            // Reaching here with nonzero Line 1 means either the amount shrank or Line 1 is
            // negative. A rounded amount at or below zero is reported as outgoing money. A
            // positive amount with negative Line 1 means the split itself pushes gross receipts
            // below zero.
            if (lineOne != 0m)
                return amountShrank
                    ? $"{DepositAmountChangedReasonPrefix} from {paymentAmount!.Value.ToString("C2", CultureInfo.CurrentCulture)} to {row.Amount.ToString("C2", CultureInfo.CurrentCulture)}"
                    : Math.Round(row.Amount, 2) <= 0m
                        ? "the deposit's amount changed to " + row.Amount.ToString("C2", CultureInfo.CurrentCulture)
                          + ", which is money going out, not a deposit"
                        : "the deposit's split puts " + lineOne.ToString("C2", CultureInfo.CurrentCulture)
                          + " on business income (gross receipts), which is money going out";
            // Line 1 is zero here. The message depends only on whether any effective line came
            // from a split.
            if (!dispositions.Any(d => d.Line.IsSplit))
                return "the deposit is no longer categorized as business income (gross receipts)";
            return "the deposit was split, and none of the split allocations is categorized as business income (gross receipts)";
        }
    }

    /// <summary>One computation's memo: which folder the signatures are
    /// for, the Markerless load's generation when the memo was started,
    /// and the markerless half once computed. The half is written only
    /// when no InvoiceDepositLinks.csv writer has advanced the generation
    /// meanwhile (LoadMarkerlessSignature), so a save signature that
    /// includes it can only capture markers the loader never saw.</summary>
    private sealed class MarkerlessSignatureMemo(DataService owner)
    {
        public readonly DataService Owner = owner;
        /// <summary>
        /// The memo's fields are guarded by this lock, so the generation check and the signature
        /// write happen as one step.
        /// </summary>
        public readonly object Gate = new();
        public string? Folder;
        /// <summary>
        /// This is the loader generation captured when the memo started. A signature is stored only
        /// while that generation is still current.
        /// </summary>
        public long Generation;
        public string? Signature;
    }

    /// <summary>Restores the previous memo on dispose, so a nested request
    /// (none exist today) cannot leak its memo into the enclosing one.</summary>
    private sealed class SignatureScope(MarkerlessSignatureMemo? previous) : IDisposable
    {
        /// <summary>
        /// This puts back whatever memo was active before the scope, including null, rather than
        /// clearing it.
        /// </summary>
        public void Dispose() => RequestSignatureMemo.Value = previous;
    }

    private sealed partial record OfxSourceBinding(
        string BindingId,
        int AccountId,
        string SourceAccountKey,
        string InstitutionKey);
}
