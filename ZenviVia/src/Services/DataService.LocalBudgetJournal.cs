using System.Globalization;
using System.Text.Json;

namespace ZenviVia.Services;

/// <summary>
/// The phone budget request journal (local-budget.jsonl) beside budget-months.csv: reading it,
/// finishing a request left pending by an interrupted save, and the budget's content revision.
/// </summary>
public partial class DataService
{
    private string LocalBudgetRevision(Guid householdId) =>
        LocalBudgetRevisionFromContent(householdId, ReadLocalRecordFile(BudgetMonthsFile));

    private LocalBudgetJournal ReadLocalBudgetJournal(Guid householdId)
    {
        string content = ReadLocalRecordFile(LocalBudgetJournalFile);
        if (content.Length == 0)
        {
            // A journal file that is present but empty is corruption, not a fresh start. With no
            // journal yet, history starts settled at the budget file's current revision.
            if (DataFileExists(LocalBudgetJournalFile))
                throw new InvalidDataException("Budget request history is empty.");
            return new LocalBudgetJournal(1, householdId, LocalBudgetRevision(householdId),
                null, new List<LocalBudgetReceipt>(), 0L);
        }
        return ParsePhoneRecoveryBudgetJournal(householdId, content);
    }

    private LocalBudgetJournal SaveLocalBudgetJournal(LocalBudgetJournal journal)
    {
        var (receipts, compacted) = CompactPhoneRequestHistory(
            journal.Receipts, journal.CompactedRequests, static _ => false);
        var next = journal with { Receipts = receipts, CompactedRequests = compacted };
        WriteDataText(LocalBudgetJournalFile,
            JsonSerializer.Serialize(next, LocalBudgetStorageJsonContext.Default.LocalBudgetJournal));
        return next;
    }

    private LocalBudgetJournal RecoverLocalBudgetIntent(LocalBudgetJournal journal)
    {
        LocalBudgetPendingRequest? pending = journal.Pending;
        if (pending == null)
        {
            // With nothing pending, the budget on disk must hash to the last committed revision;
            // a change made outside the journal stops further writes.
            if (LocalBudgetRevision(journal.HouseholdId) != journal.Revision)
                throw new InvalidDataException("Budget revision does not match request history.");
            return journal;
        }

        // The pending request replaces its whole month, so applying it again after a crash that
        // came after the budget write gives the same file.
        DateTime month = ParseBudgetMonth(pending.Month);
        var rows = LoadStoredBudgetMonthRows().Where(row => row.Month != month).ToList();
        foreach (LocalBudgetCategoryInput category in pending.Categories)
        {
            rows.Add(new StoredBudgetMonthRow
            {
                Month = month,
                Category = NormalizeBudgetCategory(category.Category),
                Group = category.Group,
                Target = ParseLocalAmount(category.Target),
                Rollover = category.Rollover,
                Notes = category.Notes
            });
        }
        WriteStoredBudgetMonthRows(rows);

        // The request is settled only after its write has landed.
        var receipts = new List<LocalBudgetReceipt>(journal.Receipts)
        {
            new(pending.RequestId, pending.Fingerprint, true, "Budget saved.")
        };
        return SaveLocalBudgetJournal(journal with
        {
            Revision = LocalBudgetRevision(journal.HouseholdId),
            Pending = null,
            Receipts = receipts
        });
    }

    private static void ValidateLocalBudgetCommand(LocalBudgetSaveCommand command)
    {
        if (command.HouseholdId == Guid.Empty || command.RequestId == Guid.Empty)
            throw new ArgumentException("Invalid budget request identity.");
        if (!IsLocalHash(command.ExpectedRevision))
            throw new ArgumentException("Invalid budget revision.");
        ParseBudgetMonth(command.Month);
        if (command.Categories == null || command.Categories.Length > 10_000)
            throw new ArgumentException("Invalid budget categories.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LocalBudgetCategoryInput category in command.Categories)
        {
            // The same rules budget-months.csv rows are held to on recovery.
            if (category == null || string.IsNullOrWhiteSpace(category.Category) ||
                category.Category.Length > 120 || category.Category.Any(char.IsControl) ||
                !seen.Add(NormalizeBudgetCategory(category.Category)) ||
                category.Group is not ("Fixed" or "Flexible" or "Variable" or "Other") ||
                category.Notes == null || category.Notes.Length > 240 || category.Notes.Any(char.IsControl))
                throw new ArgumentException("Invalid budget category.");
            decimal target = ParseLocalAmount(category.Target);
            if (target < 0 || target > 1_000_000_000)
                throw new ArgumentException("Budget targets run from 0 to 1,000,000,000.");
        }
    }
}
