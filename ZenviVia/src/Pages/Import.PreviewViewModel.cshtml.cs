/*
 * Part of the import page model: it turns a staged manual account inventory file into editable
 * rows, checks and keys those rows, defines the column-mapping choices for each import target, and
 * undoes a recorded import. The undo handler reads the import log, marks the entry undo-pending,
 * rewrites the log, runs the removal, and then drops, restores or leaves the entry pending
 * depending on how removal ends. All of that happens under one static lock. The nested view model
 * carries the preview step's choices and counts, with derived totals and labels.
 */
using System.Text.RegularExpressions;
using ZenviVia.Services;
using static ZenviVia.Services.Account;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>
    /// Throws InvalidDataException unless the staged file was detected as the manual account
    /// inventory workflow and its headers equal the expected headers exactly, in order and
    /// case-sensitively. When FindAccountKind recognizes a row's account type, the type is replaced
    /// by that choice's canonical value; unrecognized types stay as typed. The list is then padded
    /// with blank rows up to six, so a two-row file yields six rows and a nine-row file keeps nine.
    /// </summary>
    private static List<ManualAccountInventoryRowInput> ParseManualAccountInventoryRows(
        StagedFile staged)
    {
        if (!IsManualAccountInventory(staged)
            || !staged.Headers.SequenceEqual(
                ManualAccountInventoryRowInput.Headers,
                StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The manual account inventory contract is not recognized.");
        }

        var rows = staged.Rows
            .Select(ManualAccountInventoryRowInput.FromStagedRow)
            .ToList();
        foreach (var row in rows)
        {
            if (FindAccountKind(row.AccountType, ManualAccountInventoryTypeChoices)
                is AccountKindChoice choice)
            {
                row.AccountType = choice.Value;
            }
        }

        while (rows.Count < 6)
        {
            rows.Add(new ManualAccountInventoryRowInput());
        }

        return rows;
    }

    /// <summary>
    /// A null staged file counts as not the inventory, and the detected format must match exactly
    /// under ordinal comparison.
    /// </summary>
    private static bool IsManualAccountInventory(StagedFile staged)
        => staged is not null
           && string.Equals(staged.DetectedFormat, ManualAccountInventoryWorkflowKind,
               StringComparison.Ordinal);

    /// <summary>
    /// All three must hold: length within maxLength, no control characters (so a tab or line break
    /// fails), and, unless allowBlank, at least one non-whitespace character. A null value throws,
    /// since Length is read first.
    /// </summary>
    private static bool ValidManualText(
        string value, int maxLength, bool allowBlank)
        => value.Length <= maxLength
           && !value.Any(char.IsControl)
           && (allowBlank || !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Static, so undo requests in this process that take this lock run one at a time against the
    /// import log.
    /// </summary>
    private static readonly object ImportLogGate = new();

    /// <summary>
    /// Trims both parts and joins them with a line feed, so " Bank " with "Checking" and "Bank"
    /// with "Checking " give the same key. The overload below builds keys the same way, so an input
    /// row can be matched to a stored account; case still matters.
    /// </summary>
    private static string AccountIdentityKey(ManualAccountInventoryRowInput row)
        => row.Institution.Trim() + "\n" + row.AccountName.Trim();

    private static string AccountIdentityKey(Account account)
        => account.Institution.Trim() + "\n" + account.AccountName.Trim();

    /// <summary>
    /// Six blank rows, the same minimum that ParseManualAccountInventoryRows pads to.
    /// </summary>
    private static List<ManualAccountInventoryRowInput> BlankManualAccountInventoryRows()
        => Enumerable.Range(0, 6)
            .Select(_ => new ManualAccountInventoryRowInput()).ToList();

    // The mapping targets a CSV/XLSX column can use.
    public static readonly string[] FieldTypes =
    {
        "(ignore)", "Date", "Account", "Amount (signed)", "Amount (inflow)", "Amount (outflow)",
        "Direction (debit/credit)", "Description", "Payee", "Category", "Notes"
    };

    /// <summary>
    /// Mapping targets for mileage, equity and holdings columns; like FieldTypes, each starts with
    /// "(ignore)".
    /// </summary>
    public static readonly string[] MileageFieldTypes =
    {
        "(ignore)", "Date", "Miles", "Distance (km)", "Start", "End", "Purpose", "Notes", "Trip type"
    };

    public static readonly string[] EquityFieldTypes =
    {
        "(ignore)", "Ticker", "Grant date", "Grant type", "Total shares", "Strike price", "FMV at grant",
        "Employer", "Award code", "Vest date", "Vested shares", "FMV at vest", "Shares withheld"
    };

    public static readonly string[] HoldingsFieldTypes =
    {
        "(ignore)", "Symbol", "Name", "Quantity", "Price", "Market value", "Cost basis", "Asset class",
        "As of date", "Notes"
    };

    /// <summary>
    /// Keys ignore case, so "checking" maps to "Business Checking"; kinds not listed have no
    /// business subtype here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BusinessSubtypeByAccountKind =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Checking"] = "Business Checking",
            ["Savings"] = "Business Savings",
            ["Money market"] = "Business Money Market",
            ["Certificate of deposit"] = "Business Certificate of Deposit",
            ["Credit line"] = "Business Line of Credit",
            ["Credit card"] = "Business Credit Card",
            ["Bank account"] = "Business Bank Account",
        };

    /// <summary>
    /// Matches "business" after a negation: non, not or no, optionally followed by for, a or an, or
    /// else "unrelated to", with any non-letter separators. So "non-business", "nonbusiness", "not
    /// a business" and "unrelated to business" match, while "business" alone does not. The
    /// lookbehind stops "no" from matching inside a word, so "casino business" does not match.
    /// There is no check after "business", so "businesses" still matches.
    /// </summary>
    private static readonly Regex NegatedBusiness = new(
        @"(?<!\p{L})(?:(?:non|not|no)(?:[^\p{L}]+(?:for|a|an))?[^\p{L}]*|unrelated[^\p{L}]+to[^\p{L}]+)business",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly IReadOnlyList<(string Column, int Order)> NoReservations =
        Array.Empty<(string, int)>();

    /// <summary>
    /// Merges one count pair into the tally under id. A (0, 0) pair is skipped, so it never creates
    /// an entry. The first pair for an id is stored as given. Later pairs always add the second
    /// items, but add the first items only while both are known. For example, (3, 1) followed by
    /// (null, 2) gives (null, 3), and the first count stays unknown from then on.
    /// </summary>
    private static void AddFoundCounts(string id, (int?, int) counts, ref FoundCountTally tally)
    {
        if (counts.Item1 == 0 && counts.Item2 == 0) return;
        if (!tally.found.TryGetValue(id, out var before)) { tally.found[id] = counts; return; }
        tally.found[id] = (before.Item1 is { } b && counts.Item1 is { } afterCount ? b + afterCount : null,
                           before.Item2 + counts.Item2);
    }

    /// <summary>
    /// An empty string becomes the word "blank". A value over 30 characters is cut to its first 29
    /// plus an ellipsis, so a 45-character value shows as 30 characters.
    /// </summary>
    internal static string TruncateForDisplay(string value)
    {
        if (value.Length == 0) return "blank";
        return value.Length > 30 ? value[..29] + "…" : value;
    }

    /// <summary>
    /// Undoes one settled import from its Recent Imports row, named by its ledger source: a reviewed
    /// import through its commit receipt, an older one by removing the rows tagged with its source.
    /// The entry is marked undo-pending while the removal runs and leaves the log once it is done. A
    /// refused undo changes nothing; one the data folder stopped keeps waiting, offered again.
    /// </summary>
    public IActionResult OnPostUndoImport(string importSource)
    {
        lock (ImportLogGate)
        {
            var imports = ReadImportLog();
            // Undo-pending entries are accepted as well as undoable ones, which is how an
            // interrupted undo gets offered again; the source must match exactly and
            // case-sensitively.
            var receipt = imports.FirstOrDefault(i => (i.CanUndo || i.IsUndoPending)
                && string.Equals(i.ImportSource, importSource, StringComparison.Ordinal));
            if (receipt is null)
            {
                ErrorMessage = "That import can no longer be undone.";
                return RedirectToPage();
            }
            // Saved before any removal starts, so the log shows the undo as pending rather than
            // committed while the removal runs.
            receipt.CommitState = RecentImport.UndoPendingState;
            WriteImportLog(imports);
            try
            {
                // A non-empty review package id selects the receipt-based undo. Otherwise every
                // loaded ledger row whose Source equals the import source is deleted.
                if (receipt.ImportReviewPackageId.Length > 0)
                    _data.UndoImportReviewCommitReceipt(receipt.ImportReviewPackageId, receipt.ImportReviewReceiptHash);
                else
                    DeleteTransactionsBySource(receipt.ImportSource);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FileNotFoundException)
            {
                // A refusal (a row changed since the import, a receipt gone) comes before anything is removed.
                receipt.CommitState = RecentImport.CommittedState;
                // Restoring the committed state and saving it puts the entry back as an ordinary
                // undoable import.
                WriteImportLog(imports);
                ErrorMessage = ex.Message;
                return RedirectToPage();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                           or System.Security.Cryptography.CryptographicException)
            {
                // Here the entry is left undo-pending in the saved log, so a later post for the
                // same source can retry it; only a notice is set.
                _log.LogWarning(ex, "An import undo could not finish");
                NoteInterruptedUndo(receipt, ex.Message);
                return RedirectToPage();
            }
            // Reached only when the removal returned without throwing; the entry then leaves the
            // log and the log is saved.
            imports.Remove(receipt);
            WriteImportLog(imports);
            SuccessMessage = $"Undid the import of {receipt.FileName}.";
        }
        return RedirectToPage();
    }

    /// <summary>
    /// The deletes run while Count enumerates, one per transaction whose Source matches exactly;
    /// the result counts only those that report Success.
    /// </summary>
    private int DeleteTransactionsBySource(string source) =>
        _data.LoadLedgerTransactions().Where(t => string.Equals(t.Source, source, StringComparison.Ordinal))
            .Count(t => _data.DeleteLedgerTransaction(t.TransactionId).Success);

    /// <summary>
    /// ??= keeps any notice already set in this request rather than replacing it.
    /// </summary>
    private void NoteInterruptedUndo(RecentImport receipt, string reason)
    {
        UndoPendingNotice ??=
            $"⚠ An undo of {receipt.FileName} was interrupted and is still waiting: {reason} Nothing was removed; it will finish once that is fixed.";
    }

    private sealed record CoreReviewRowEvidence(
        string SourceRowKey,
        string SourceAccountRef,
        string SourceDisplayName,
        int DestinationAccountId,
        string DestinationDisplayName,
        string SourceCategory);

    // Preview fields and route choices needed to continue a draft.
    public sealed record PendingMappingState(
        string StagingId,
        string[] FieldMapping,
        string DateFormat,
        string TargetType,
        string EquityShape,
        string[] RouteNames,
        string[] RouteTargets);

    // The user's choices on the review step.
    public sealed record ReviewDraftState(
        string StagingId,
        int AccountId,
        bool SaveProfile,
        string ProfileName,
        string NewBusinessAccountName,
        string NewBusinessInstitution);

    public partial class ImportPreviewVm
    {
        public string StagingId { get; set; } = "";
        public string BatchId { get; set; } = "";
        public int AccountId { get; set; }
        public string FileName { get; set; } = "";
        public string TargetType { get; set; } = "transactions";   // transactions | balances | mileage | equity | holdings
        public string AccountName { get; set; } = "";
        public bool SaveProfile { get; set; }
        public string ProfileName { get; set; }
        public string DateFormat { get; set; } = "auto";
        public string[] FieldMapping { get; set; } = Array.Empty<string>();
        public string ReturnTo { get; set; }
        public bool BusinessQuickStart { get; set; }
        public bool CreateBusinessAccount { get; set; }
        public string EquityShape { get; set; } = "grants";
        public string NewBusinessAccountName { get; set; } = "";
        public string NewBusinessInstitution { get; set; } = "";
        public bool ConfirmSourceAccount { get; set; }
        public bool ConfirmSourceHistory { get; set; }
        public string SourceAccountSummary { get; set; } = "";
        public string SourceCurrency { get; set; } = "";
        public string LedgerRevisionToken { get; set; } = "";
        public string ImportReviewPackageId { get; set; } = "";
        public string ImportReviewPackageHash { get; set; } = "";
        public bool HasLockedImportContract { get; set; }
        /// <summary>
        /// Both the package id and its hash must be non-empty for the review-package path to apply.
        /// </summary>
        public bool UsesImportReviewPackage =>
            ImportReviewPackageId.Length > 0 && ImportReviewPackageHash.Length > 0;
        public bool FinalizesCoreOverlapChoices { get; set; }
        public bool UsesStandardRowRemoval { get; set; }
        public int? SignQuestionColumn { get; set; }
        public string SignQuestionCurrentField { get; set; } = "";
        public string SignQuestionColumnLabel { get; set; } = "";
        public int WouldAdd { get; set; }
        public int WouldCreateAccounts { get; set; }
        public int WouldAddBalances { get; set; }
        /// <summary>
        /// Sum of the three add counts; for example, 10 rows, 2 new accounts and 1 balance give 13.
        /// </summary>
        public int WouldChange =>
            WouldAdd + WouldCreateAccounts + WouldAddBalances;
        /// <summary>
        /// True only when TargetType exactly equals the inventory target type under ordinal
        /// comparison.
        /// </summary>
        public bool IsAccountInventory =>
            string.Equals(TargetType, ManualAccountInventoryTargetType, StringComparison.Ordinal);
        public int WouldSkipDuplicate { get; set; }
        public int Unreadable { get; set; }
        public decimal TotalMiles { get; set; }
        public int NotBusinessSkipped { get; set; }
        public bool TripTypeFiltered { get; set; }
        public List<string> TripTypeNotes { get; } = new();
        public int TotalRows { get; set; }
        public DateTime? MinDate { get; set; }
        public DateTime? MaxDate { get; set; }
        public decimal NetAmount { get; set; }
        public decimal Inflow { get; set; }
        public decimal Outflow { get; set; }
        public List<AccountReviewSummary> AccountSummaries { get; set; } = new();
        public List<ManualAccountInventoryReviewRow> ManualAccountInventory { get; set; } = new();
        public List<SampleRow> Samples { get; set; } = new();
        public List<PossibleOverlapRow> PossibleOverlaps { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public List<string> LedgerNotes { get; } = new();
        public string[] RouteNames { get; set; } = Array.Empty<string>();
        public string[] RouteTargets { get; set; } = Array.Empty<string>();

        public bool IsTransactions => TargetType == "transactions";
        public bool IsBalances => TargetType == "balances";
        /// <summary>
        /// Any other target type, transactions included, labels its value column "Amount".
        /// </summary>
        public string ValueLabel => TargetType switch
        {
            "balances" => "Balance",
            "mileage" => "Miles",
            "equity" => "Shares",
            "holdings" => "Market value",
            _ => "Amount"
        };

        /// <summary>
        /// One preview line; the two flags mark rows found as duplicates or as possible overlaps.
        /// </summary>
        public class SampleRow
        {
            public string Date { get; set; } = "";
            public string Payee { get; set; } = "";
            public decimal Amount { get; set; }
            public bool IsDuplicate { get; set; }
            public bool IsPossibleOverlap { get; set; }
        }
    }
}
