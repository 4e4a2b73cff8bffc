using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Konscious.Security.Cryptography;
using SQLitePCL;

namespace ZenviVia.Services;

public partial class DataService
{
    private static bool IsSafeReceiptAttachmentFileName(string? fileName)
    {
        // I accept only one canonical shape: a numbered file under the receipt-evidence directory.
        var value = (fileName ?? "").Replace('\\', '/');
        const string prefix = "receipt-evidence/";
        if (!value.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var remainder = value.AsSpan(prefix.Length);
        // LastIndexOf makes "12.tar" the base of "12.tar.x", which then fails the digit check; no
        // dot (-1) or a dot first (0) is rejected on the next line.
        var dot = remainder.LastIndexOf('.');
        if (dot <= 0) return false;
        var baseName = remainder[..dot];
        // I reject a leading zero and anything that grows beyond a signed 32-bit identifier.
        if (baseName.Length == 0 || baseName.Length > 10 || baseName[0] == '0') return false;
        foreach (var ch in baseName)
            if (ch is < '0' or > '9') return false;
        if (!long.TryParse(baseName, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id is <= 0 || id > int.MaxValue) return false;
        // I then accept only the extensions this app produces.
        var extension = remainder[dot..].ToString();
        // The extension keeps its leading dot and must equal one of the map's values exactly, case
        // included.
        return ReceiptAttachmentExtensionsByContentType.Values.Contains(extension, StringComparer.Ordinal);
    }
    /// <summary>
    /// Ids that are blank, unparsable or not positive get fresh ids counting up from the largest
    /// parsed id plus one; with ids 3, blank and 5, the blank row becomes 6. Of duplicate ids, only
    /// the first row in file order is kept.
    /// </summary>
    private List<NoteEntry> LoadNotesFromFlatFile() { var list = new List<NoteEntry>(); var rows = ReadCsv("notes.csv").ToList(); var nextId = rows.Select(r => IntOrZero(r.GetValueOrDefault("Id", ""))).DefaultIfEmpty(0).Max() + 1; foreach (var row in rows) { var id = IntOrZero(row.GetValueOrDefault("Id", "")); list.Add(new NoteEntry(id <= 0 ? nextId++ : id, ParseLocalDate(row.GetValueOrDefault("Date", "")), row.GetValueOrDefault("Text", ""))); } return list.GroupBy(r => r.Id).Select(g => g.First()).ToList(); }
    private static string NotesCsvText(IEnumerable<NoteEntry> notes) { var sb = new StringWriter(CultureInfo.InvariantCulture); sb.WriteLine("Id,Date,Text"); foreach (var n in notes) WriteCsvRow(sb, n.Id.ToString(CultureInfo.InvariantCulture), n.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), n.Text); return sb.ToString(); }
    /// <summary>
    /// Miles are written with one decimal place, so a value with more digits is rounded on output.
    /// </summary>
    private static string MileageCsvText(IEnumerable<BusinessMileageTripDto> trips) { var sb = new StringWriter(CultureInfo.InvariantCulture); sb.WriteLine("Id,Date,StartLocation,EndLocation,Purpose,Miles,Notes"); foreach (var t in trips) WriteCsvRow(sb, t.Id.ToString(CultureInfo.InvariantCulture), t.TripDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), t.StartLocation, t.EndLocation, t.Purpose, t.Miles.ToString("0.0", CultureInfo.InvariantCulture), t.Notes); return sb.ToString(); }
    private static void RequireSupportedMileageYear(DateTime date) { if (!TaxYearTables.IsSupportedYear(date.Year)) throw new ArgumentException("This tax year is not supported for a mileage deduction."); }
    /// <summary>
    /// The deduction is miles times the rate for the trip date, rounded to cents away from zero;
    /// 12.25 miles at a rate of 0.5 gives 6.125, stored as 6.13. An unsupported year throws before
    /// any rate lookup.
    /// </summary>
    private static LocalMileageTripView MileageTripSnapshot(BusinessMileageTripDto t) { RequireSupportedMileageYear(t.TripDate); var rate = TaxYearTables.MileageRateForDate(t.TripDate); var deduction = Math.Round(t.Miles * rate, 2, MidpointRounding.AwayFromZero); return new LocalMileageTripView(t.Id, t.TripDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), t.StartLocation, t.EndLocation, t.Purpose, t.Miles.ToString("0.0", CultureInfo.InvariantCulture), LocalAmount(deduction), LocalMoneyDisplay(deduction), t.Notes); }
    private List<LocalReceiptEntry> LoadReceiptsFromFlatFile()
    {
        var list = new List<LocalReceiptEntry>();
        var rows = ReadCsv("receipt-evidence.csv").ToList();
        // This is computed from the parsed ids before the loop, so assigned ids start above every
        // explicit id; with ids 2 and 9, the first row without an id becomes 10.
        var nextId = rows.Select(r => IntOrZero(r.GetValueOrDefault("Id", ""))).DefaultIfEmpty(0).Max() + 1;
        foreach (var row in rows)
        {
            var id = IntOrZero(row.GetValueOrDefault("Id", ""));
            var amountText = row.GetValueOrDefault("Amount", "");
            var attachmentFileName = row.GetValueOrDefault("AttachmentFileName", "");
            var contentType = row.GetValueOrDefault("ContentType", "");
            // The attachment check gets the id as read from the row, before any replacement id is
            // assigned; rows without a file name skip it.
            if (attachmentFileName.Length > 0) RequireCanonicalReceiptAttachmentFileName(attachmentFileName, id, contentType);
            // A blank Amount becomes null, while a malformed one makes decimal.Parse throw. The
            // SizeBytes and CreatedAtUtc defaults apply only when the column is absent; the
            // CreatedAtUtc default is the Unix epoch.
            list.Add(new LocalReceiptEntry(
                id <= 0 ? nextId++ : id,
                ParseLocalDate(row.GetValueOrDefault("Date", "")),
                row.GetValueOrDefault("Vendor", ""),
                amountText.Length == 0 ? null : decimal.Parse(amountText, CultureInfo.InvariantCulture),
                row.GetValueOrDefault("Notes", ""),
                attachmentFileName,
                contentType,
                long.Parse(row.GetValueOrDefault("SizeBytes", "0"), CultureInfo.InvariantCulture),
                DateTimeOffset.Parse(row.GetValueOrDefault("CreatedAtUtc", "1970-01-01T00:00:00.0000000+00:00"), CultureInfo.InvariantCulture)));
        }
        return list.GroupBy(r => r.Id).Select(g => g.First()).ToList();
    }
    /// <summary>
    /// Null amounts are written as empty fields so they load back as null, amounts use two
    /// decimals, and CreatedAtUtc uses the round-trip "O" format.
    /// </summary>
    private static string ReceiptsCsvText(IEnumerable<LocalReceiptEntry> receipts)
    {
        var sb = new StringWriter(CultureInfo.InvariantCulture);
        sb.WriteLine("Id,Date,Vendor,Amount,Notes,AttachmentFileName,ContentType,SizeBytes,CreatedAtUtc");
        foreach (var r in receipts)
            WriteCsvRow(sb, r.Id.ToString(CultureInfo.InvariantCulture), r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.Vendor,
                r.Amount?.ToString("0.00", CultureInfo.InvariantCulture) ?? "", r.Notes, r.AttachmentFileName, r.ContentType,
                r.SizeBytes.ToString(CultureInfo.InvariantCulture), r.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        return sb.ToString();
    }
    /// <summary>
    /// The view carries the content type and size but no attachment file name; a null amount gives
    /// null for both the amount and its display text.
    /// </summary>
    private static LocalReceiptView ReceiptSnapshot(LocalReceiptEntry r) =>
        new(r.Id, r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.Vendor,
            r.Amount is null ? null : LocalAmount(r.Amount.Value), r.Amount is null ? null : LocalMoneyDisplay(r.Amount.Value),
            r.Notes, r.ContentType, r.SizeBytes, r.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
    /// <summary>
    /// Surrounding whitespace and a sign are allowed; anything unparsable, overflow included,
    /// returns 0, which the loaders treat as needing a new id.
    /// </summary>
    private static int IntOrZero(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
    private static void Text(string value, int min, int max) { if (value is null || value.Length < min || value.Length > max || value != value.Trim() || value.Any(char.IsControl)) throw new ArgumentException("Invalid record text."); new UTF8Encoding(false, true).GetByteCount(value); }

    public LocalCategoryEditorView LoadLocalCategoryEditor(Guid householdId)
    {
        // Even loading takes the write lease and enters the journal state machine, because journal
        // recovery and dependency settling run before the snapshot is built.
        using var _ = AcquireDataWriteLease();
        using var journalTransition = EnterPhoneJournalStateMachine();
        RequireLocalRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        SettlePhonePreparationDependencies(householdId);
        return LocalCategoryEditorSnapshot(householdId);
    }

    public LocalCategoryEditorView CreateLocalCategory(LocalCategoryCreateCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var name = NormalizeNewCategoryName(command.Name);
        // Normalization runs before the control-character check, and a bad id or revision hash is
        // rejected before any lock is taken.
        if (name.Any(char.IsControl) || command.HouseholdId == Guid.Empty || command.RequestId == Guid.Empty ||
            !IsLocalHash(command.ExpectedRevision) || !IsLocalHash(command.ExpectedCatalogRevision)) throw new ArgumentException("Invalid category command.");
        // The whole command is hashed, so reusing a request id with any changed field, even
        // IsIncome alone, gives a different fingerprint.
        var fingerprint = LocalRecordHash(JsonSerializer.Serialize(command, LocalCategoryEditorJsonContext.Default.LocalCategoryCreateCommand));
        using var _ = AcquireDataWriteLease();
        using var journalTransition = EnterPhoneJournalStateMachine();
        RequireLocalRecords(command.HouseholdId);
        var journal = ReadLocalRecordJournal(command.HouseholdId);
        var receipt = journal.Receipts.SingleOrDefault(r => r.RequestId == command.RequestId);
        // This comparison runs before recovery, so a conflicting reuse fails without touching any
        // file.
        if (receipt is not null && receipt.Fingerprint != fingerprint) throw new InvalidOperationException("Request ID was reused with different content.");
        journal = RecoverLocalRecordIntent(journal);
        SettlePhonePreparationDependencies(command.HouseholdId);
        var current = LocalCategoryEditorSnapshot(command.HouseholdId);
        // A replay returns the current snapshot without the revision check, so a retried request
        // succeeds even after later edits.
        if (receipt is not null) return current;
        if (current.Revision != command.ExpectedRevision || current.CatalogRevision != command.ExpectedCatalogRevision)
            throw new InvalidOperationException("The records or category catalog changed. Reload before saving.");
        // I return an existing category unchanged, and reject a request that
        // would change its income classification.
        var existing = current.Categories.SingleOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Names match case-insensitively, so "Rent" reuses an existing "rent". When IsIncome
        // agrees, the text stays unchanged, but an intent and a receipt are still journaled.
        if (existing is not null && existing.IsIncome != command.IsIncome)
            throw new InvalidOperationException("An existing category has a different income classification.");
        // The limit of 200 applies only to a new name; a match with an existing category passes at
        // any count.
        if (existing is null && current.Categories.Length >= 200) throw PhoneCapacityFull(PhoneCapacityLimit.Categories);
        var columnsPresent = DataFileExists("categories.csv");
        var categoriesText = ReadLocalRecordFile("categories.csv");
        if (existing is null)
        {
            var existingTable = OwnedCsvReader.Parse(categoriesText, true);
            var columns = columnsPresent ? existingTable.Headers.ToArray() : ["CategoryId", "Name", "ParentCategoryId", "IsIncome", "Color", "Icon", "Notes"];
            // checked turns an id past int.MaxValue into an OverflowException; with ids 1, 4 and 7
            // the new id is 8, and an empty catalog starts at 1.
            var nextId = checked(current.Categories.Select(c => c.CategoryId).DefaultIfEmpty(0).Max() + 1);
            var extension = new StringWriter(CultureInfo.InvariantCulture);
            // I create the file with its canonical header on the first creation.
            if (!columnsPresent) WriteCsvRow(extension, columns);
            else if (categoriesText.Length > 0 && categoriesText[^1] is not '\n' and not '\r') extension.WriteLine();
            // Values follow the existing header order; only CategoryId, Name and IsIncome are
            // filled, and every other column, ParentCategoryId included, stays empty.
            WriteCsvRow(extension, columns.Select(h => h switch
            {
                "CategoryId" => nextId.ToString(CultureInfo.InvariantCulture), "Name" => name, "IsIncome" => command.IsIncome ? "true" : "false", _ => ""
            }).ToArray());
            categoriesText += extension.ToString();
        }
        // The full new text is validated before anything is journaled, so an invalid catalog
        // throws with nothing written.
        ValidatePhoneCategoryCatalog(categoriesText, true);
        // expectedRevision covers the files as they stand; committedRevision covers them with
        // categories.csv replaced by the new text.
        var expectedRevision = LocalRecordsRevisionWithCategoryBinding(command.HouseholdId, null, null, true);
        var committedRevision = LocalRecordsRevisionWithCategoryBinding(command.HouseholdId, "categories.csv", categoriesText, true);
        journal = journal with { SchemaVersion = 2, Revision = expectedRevision };
        journal.Receipts.Add(new LocalRecordReceipt(command.RequestId, fingerprint, new LocalRecordIntent(expectedRevision, committedRevision, "categories.csv", categoriesText)));
        // The journal holding the intent is saved before recovery runs on the saved result.
        RecoverLocalRecordIntent(SaveLocalRecordJournal(journal));
        return LocalCategoryEditorSnapshot(command.HouseholdId);
    }

    /// <summary>
    /// I delete one category from categories.csv, atomically with the
    /// revision that stale editors are checked against. A category that
    /// anything still uses is refused.
    /// </summary>
    public LocalCategoryEditorView RemoveLocalCategory(LocalCategoryRemoveCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Category ids must be positive; the other fields get the same checks as in creation.
        if (command.HouseholdId == Guid.Empty || command.RequestId == Guid.Empty ||
            command.CategoryId <= 0 || !IsLocalHash(command.ExpectedRevision) || !IsLocalHash(command.ExpectedCatalogRevision))
            throw new ArgumentException("Invalid category command.");
        var fingerprint = LocalRecordHash(JsonSerializer.Serialize(command, LocalCategoryEditorJsonContext.Default.LocalCategoryRemoveCommand));
        using var _ = AcquireDataWriteLease();
        using var journalTransition = EnterPhoneJournalStateMachine();
        RequireLocalRecords(command.HouseholdId);
        var journal = ReadLocalRecordJournal(command.HouseholdId);
        var receipt = journal.Receipts.SingleOrDefault(r => r.RequestId == command.RequestId);
        if (receipt is not null && receipt.Fingerprint != fingerprint) throw new InvalidOperationException("Request ID was reused with different content.");
        journal = RecoverLocalRecordIntent(journal);
        SettlePhonePreparationDependencies(command.HouseholdId);
        var current = LocalCategoryEditorSnapshot(command.HouseholdId);
        if (receipt is not null) return current;
        if (current.Revision != command.ExpectedRevision || current.CatalogRevision != command.ExpectedCatalogRevision)
            throw new InvalidOperationException("The records or category catalog changed. Reload before saving.");
        if (!DataFileExists("categories.csv")) throw new ArgumentException("Choose an existing category.");
        var table = OwnedCsvReader.Parse(ReadLocalRecordFile("categories.csv"), true);
        var idText = command.CategoryId.ToString(CultureInfo.InvariantCulture);
        // The id is matched as the exact text of its invariant integer form, so a row written as
        // "07" does not match 7.
        var target = table.Rows.SingleOrDefault(row => string.Equals(row.GetField("CategoryId"), idText, StringComparison.Ordinal))
            ?? throw new ArgumentException("Choose an existing category.");
        // Ids only grow upward, so removing the highest assigned id would let
        // the next creation reuse it for another category.
        if (command.CategoryId == current.Categories.Max(c => c.CategoryId)) throw new PhoneExitRefusedException("The category added most recently stays on the phone, so its number is never given to another category. Remove a different category.");
        // Budget months refer to categories by name, so the name is normalized here and compared
        // case-insensitively below.
        var name = NormalizeBudgetCategory(target.GetField("Name"));
        // A budget-month or mapping file that does not exist counts as having no references.
        var budgetMonths = DataFileExists(BudgetMonthsFile) ? OwnedCsvReader.Parse(ReadLocalRecordFile(BudgetMonthsFile), true).Rows : Array.Empty<OwnedCsvRow>();
        var mappings = DataFileExists("schedule-c-mapping.csv") ? OwnedCsvReader.Parse(ReadLocalRecordFile("schedule-c-mapping.csv"), true).Rows : Array.Empty<OwnedCsvRow>();
        // I refuse anything still referenced: a ledger transaction, a split,
        // another category's parent, a tax mapping, or a budget month.
        if (LoadLedgerTransactions().Any(t => t.CategoryId == command.CategoryId) ||
            LoadAllSplits().Any(s => s.CategoryId == command.CategoryId) ||
            table.Rows.Any(row => row.GetField("ParentCategoryId") == idText) ||
            mappings.Any(row => row.GetField("CategoryId") == idText) ||
            budgetMonths.Any(row => row.GetField("Category").Equals(name, StringComparison.OrdinalIgnoreCase))) throw new PhoneExitRefusedException("Only a category that nothing uses can be removed.");

        // The new text keeps the existing header and every other row, with each row rewritten
        // field by field through WriteCsvRow rather than copied as raw text.
        var categoriesBuilder = new StringWriter(CultureInfo.InvariantCulture);
        WriteCsvRow(categoriesBuilder, table.Headers.ToArray());
        foreach (var row in table.Rows.Where(row => row.GetField("CategoryId") != idText))
            WriteCsvRow(categoriesBuilder, Enumerable.Range(0, row.FieldCount).Select(i => row.GetField(i)).ToArray());
        var categoriesText = categoriesBuilder.ToString();
        ValidatePhoneCategoryCatalog(categoriesText, true);
        var expectedRevision = LocalRecordsRevisionWithCategoryBinding(command.HouseholdId, null, null, true);
        var committedRevision = LocalRecordsRevisionWithCategoryBinding(command.HouseholdId, "categories.csv", categoriesText, true);
        journal = journal with { SchemaVersion = 2, Revision = expectedRevision };
        journal.Receipts.Add(new LocalRecordReceipt(command.RequestId, fingerprint, new LocalRecordIntent(expectedRevision, committedRevision, "categories.csv", categoriesText)));
        // This follows the same journal-then-recover order as creation, with the remaining rows as
        // the intent's text.
        RecoverLocalRecordIntent(SaveLocalRecordJournal(journal));
        return LocalCategoryEditorSnapshot(command.HouseholdId);
    }

    private LocalCategoryEditorView LocalCategoryEditorSnapshot(Guid householdId)
    {
        var columnsPresent = DataFileExists("categories.csv");
        var categoriesText = ReadLocalRecordFile("categories.csv");
        ValidatePhoneCategoryCatalog(categoriesText, columnsPresent);
        // Categories are ordered by name ignoring case, with only id, name and income flag carried
        // into the view.
        var categories = LoadCategories().OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(c => new LocalCategoryOptionView(c.CategoryId, c.Name, c.IsIncome)).ToArray();
        // The hash covers a fixed tag, the household id in "D" format, whether the file exists,
        // and its full text. An absent file and a present one with the same text therefore hash
        // differently, and any change to the text changes the revision.
        var revision = LocalRecordHash(JsonSerializer.Serialize(new[] { "phone-category-editor-v1", householdId.ToString("D"), columnsPresent ? "present" : "absent", categoriesText }, LocalRecordStorageJsonContext.Default.StringArray));
        // The view pairs the client revision from LocalRecordsClientRevision with this catalog
        // hash.
        return new LocalCategoryEditorView(householdId, LocalRecordsClientRevision(householdId), revision, categories);
    }
}
