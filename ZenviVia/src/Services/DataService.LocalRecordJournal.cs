/*
 * Applies one edit command to a household's encrypted record files, using a request journal that
 * holds a receipt per request and at most one pending write intent. ApplyLocalRecord recovers any
 * earlier intent and checks request-ID replay and the client's expected revision. It then builds
 * the new file content for the operation, seals it as an intent carrying before and after
 * revisions, and saves the journal before writing any record file. Recovery then performs the
 * writes and clears the intent. A revision is a SHA-256 hash over every record file plus optional
 * business-settings, tax-context and category content, so the recovery check catches any change
 * made outside a committed intent.
 */
using ZenviVia.Core;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    public LocalRecordsView ApplyLocalRecord(LocalRecordCommand command)
    {
        ValidateLocalRecordCommand(command);
        using IDisposable lease = AcquireDataWriteLease();
        using IDisposable state = EnterPhoneJournalStateMachine();
        RequireLocalRecords(command.HouseholdId);
        LocalRecordJournal journal = ReadLocalRecordJournal(command.HouseholdId);
        // Finishes an intent left by an interrupted earlier call, or throws if the files no longer
        // hash to the committed revision, so this edit always starts from a settled state.
        journal = RecoverLocalRecordIntent(journal);
        SettlePhonePreparationDependencies(command.HouseholdId);
        // The fingerprint hashes the whole serialized command, so replaying a request ID is
        // accepted only when every field is identical.
        string fingerprint = LocalRecordHash(JsonSerializer.Serialize(command, LocalRecordStorageJsonContext.Default.LocalRecordCommand));
        // Request IDs are unique in a parsed journal, so SingleOrDefault finds at most one
        // receipt.
        LocalRecordReceipt? prior = journal.Receipts.SingleOrDefault(r => r.RequestId == command.RequestId);
        if (prior != null)
        {
            if (prior.Fingerprint != fingerprint) throw new InvalidOperationException("Request ID was reused with different content.");
            // A replayed request changes nothing and returns the current snapshot.
            return LocalRecordsSnapshot(command.HouseholdId, 0);
        }
        // The revision of the files as they are now on disk; it becomes the intent's
        // BeforeRevision, and SetAsidePlanFor also receives it.
        string before = LocalRecordsRevision(command.HouseholdId);
        if (LocalRecordsClientRevision(journal, before) != command.ExpectedRevision)
            throw new InvalidOperationException("The records changed. Reload before saving.");
        var accounts = LoadAccountsFromFlatFile();
        string file;
        string content;
        (string File, string Content)[] rest = [];
        switch (command.Operation)
        {
            case "accounts.rename":
                (accounts.SingleOrDefault(a => a.AccountId == command.AccountId) ?? throw new ArgumentException("Choose an existing account.")).AccountName = command.DisplayName;
                file = "accounts.csv"; content = AccountsCsvText(accounts);
                break;
            case "accounts.create":
                // Creation is refused once 100 accounts exist.
                if (accounts.Count >= 100) throw PhoneCapacityFull(PhoneCapacityLimit.Accounts);
                // The new ID is one above the floor drawn from existing accounts and import
                // reservations (floor 12 gives 13); checked makes int.MaxValue fail rather than
                // wrap.
                int newId = checked(AccountIdFloor(accounts, LoadImportAccountReservations()) + 1);
                // "creditCard" gives type Credit Card with an empty subtype; any other kind is
                // Liquid, with the subtype empty unless the kind is checking, savings or cash.
                accounts.Add(new Account { AccountId = newId, AccountName = command.DisplayName, AccountType = command.Kind == "creditCard" ? "Credit Card" : "Liquid", AccountSubtype = command.Kind switch { "checking" => "Checking", "savings" => "Savings", "cash" => "Cash", _ => "" } });
                file = "accounts.csv"; content = AccountsCsvText(accounts);
                break;
            case "transactions.create" or "transactions.update":
                // Transactions may only be placed in an account that exists and is not closed.
                Account? account = accounts.SingleOrDefault(a => a.AccountId == command.AccountId && !a.Closed) ?? throw new ArgumentException("Choose an open account.");
                var transactions = LoadLedgerTransactions(); decimal transactionAmount = ParseLocalAmount(command.Amount); DateTime transactionDate = ParseLocalDate(command.Date);
                if (command.Operation == "transactions.update")
                {
                    int index = transactions.FindIndex(t => t.TransactionId == command.TransactionId);
                    if (index < 0) throw new ArgumentException("Choose an existing transaction.");
                    var current = transactions[index];
                    // The parent amount is locked while any split references this transaction.
                    if (current.Amount != transactionAmount && LoadAllSplits().Any(s => s.TransactionId == current.TransactionId)) throw new InvalidOperationException("Adjust transaction splits before changing the parent amount.");
                    // The set-aside check runs only when the date actually changes, so editing
                    // other fields of an older transaction is still allowed.
                    if (current.Date.Date != transactionDate) RequireTransactionDateOutsideSetAside(journal, transactionDate);
                    // The list entry is replaced with a modified copy, so the loaded object itself
                    // is not mutated; category fields carry over from the copy.
                    var updated = CopyWorkbenchTransaction(current); updated.AccountId = account.AccountId; updated.AccountName = account.AccountName; updated.Date = ParseLocalDate(command.Date); updated.Payee = command.Payee; updated.Amount = transactionAmount; updated.Notes = command.Notes;
                    transactions[index] = updated;
                }
                else
                {
                    RequireTransactionDateOutsideSetAside(journal, transactionDate);
                    int transactionId = PhoneNextTransactionId(journal, transactions);
                    transactions.Add(new LedgerTransaction { TransactionId = transactionId, AccountId = account.AccountId, AccountName = account.AccountName, Date = ParseLocalDate(command.Date), Payee = command.Payee, Amount = transactionAmount, Notes = command.Notes, Source = "manual" });
                }
                file = "transactions.csv"; content = WorkbenchLedgerCsvText(transactions);
                break;
            case "balances.record":
                if (!accounts.Any(a => a.AccountId == command.AccountId && !a.Closed)) throw new ArgumentException("Choose an open account.");
                var balances = LoadAccountBalancesFromFlatFile();
                // The new balance ID is one above the larger of the highest existing ID and the
                // journal floor: an existing maximum of 7 with a floor of 10 gives 11, and an
                // empty list with floor 0 gives 1.
                balances.Add(new AccountBalance { BalanceId = checked(Math.Max(balances.Select(b => b.BalanceId).DefaultIfEmpty(0).Max(), journal.BalanceIdFloor) + 1), AccountId = command.AccountId, AsOfDate = ParseLocalDate(command.Date), Balance = ParseLocalAmount(command.Amount), Source = "manual" });
                file = "account_balances.csv"; content = AccountBalanceAppendText(balances, true);
                break;
            case "transactions.categorize":
                Category? category = LoadCategories().SingleOrDefault(c => c.CategoryId == command.CategoryId) ?? throw new ArgumentException("Choose a category that exists in this data folder.");
                var categorized = LoadLedgerTransactions(); int categoryIndex = categorized.FindIndex(t => t.TransactionId == command.TransactionId);
                if (categoryIndex < 0) throw new ArgumentException("Choose an existing transaction.");
                // Records the category as manually assigned on a copy of the transaction.
                var assigned = CopyWorkbenchTransaction(categorized[categoryIndex]); assigned.CategoryId = category.CategoryId; assigned.CategorySource = "manual";
                categorized[categoryIndex] = assigned;
                file = "transactions.csv"; content = WorkbenchLedgerCsvText(categorized);
                break;
            case "transactions.setAside" or "balances.setAside" or "accounts.setAside":
                // The plan's first write becomes the main file and the remaining writes go into
                // rest.
                var setAside = SetAsidePlanFor(command, before); file = setAside.Writes[0].Location; content = setAside.Writes[0].Json; rest = setAside.Writes[1..];
                // The set-aside date only moves later, and both ID floors only rise.
                // BalanceIdFloor then raises the next ID in balances.record, and the journal is
                // also passed when the next transaction ID is chosen.
                journal = journal with { TransactionsSetAsideThrough = setAside.ClosesThrough == null ? journal.TransactionsSetAsideThrough : LaterSetAsideThrough(journal.TransactionsSetAsideThrough, setAside.ClosesThrough), TransactionIdFloor = Math.Max(journal.TransactionIdFloor, setAside.TransactionIdFloor), BalanceIdFloor = Math.Max(journal.BalanceIdFloor, setAside.BalanceIdFloor) };
                break;
            case "accounts.remove":
                Account removed = accounts.SingleOrDefault(a => a.AccountId == command.AccountId) ?? throw new ArgumentException("Choose an existing account.");
                // The account whose ID equals the current ID floor is never removed.
                if (removed.AccountId == AccountIdFloor(accounts, LoadImportAccountReservations())) throw new PhoneExitRefusedException(NewestAccountStaysMessage);
                // Removal is refused while any transaction or recorded balance still names the
                // account.
                if (LoadLedgerTransactions().Any(t => t.AccountId == removed.AccountId) || LoadAccountBalancesFromFlatFile().Any(b => b.AccountId == removed.AccountId)) throw new PhoneExitRefusedException("This account has transactions or recorded balances. Set the account aside instead: that copies them into a file you save, then removes the account.");
                accounts.Remove(removed);
                file = "accounts.csv"; content = AccountsCsvText(accounts);
                break;
            default:
                throw new ArgumentException("Unsupported local record command.");
        }
        // Caps the main file at 8 MiB of UTF-8; extra set-aside writes are checked in
        // SealLocalRecordIntent.
        if (Encoding.UTF8.GetByteCount(content) > 8388608)
            throw PhoneCapacityFull(PhoneCapacityLimit.RecordFile);
        // The intent stores the revision before and after the change, so recovery can tell how far
        // the writes got.
        LocalRecordIntent intent = SealLocalRecordIntent(command.HouseholdId, before, file, content, rest);
        journal.Receipts.Add(new(command.RequestId, fingerprint, intent));
        // The journal is saved with the intent before any record file is written. If the process
        // stops after that save, the next call's RecoverLocalRecordIntent completes the change.
        // This call's recovery writes the files and saves the journal again with the after
        // revision.
        RecoverLocalRecordIntent(SaveLocalRecordJournal(journal));
        return LocalRecordsSnapshot(command.HouseholdId, 0);
    }
    /// <summary>
    /// Requires a non-empty household ID that matches the opened household and no pending
    /// account-source recovery. It then reads every record file, which rejects links, directories,
    /// oversize files and unencrypted files before any edit. Tax-context text is also parsed when
    /// that file exists.
    /// </summary>
    private void RequireLocalRecords(Guid householdId)
    {
        if (householdId == Guid.Empty || LoadLocalHousehold()?.HouseholdId != householdId) throw new InvalidOperationException("Open the matching household first.");
        if (AccountSourceRecoveryStillPending()) throw new InvalidOperationException("Finish account source recovery first.");
        foreach (string file in LocalRecordFiles) ReadLocalRecordFile(file);
        ReadLocalRecordFile("categories.csv");
        ReadLocalRecordFile(PhoneBusinessSettingsFile);
        string retirement = ReadLocalRecordFile(PhoneTaxContextFile);
        if (DataFileExists(PhoneTaxContextFile)) ParsePhoneTaxContextText(retirement);
    }
    /// <summary>
    /// Returns decrypted UTF-8 text, or an empty string when the file does not exist.
    /// </summary>
    private string ReadLocalRecordFile(string file)
    {
        string path = Path.Combine(_dataFolder, file);
        if (Directory.Exists(path)) throw new InvalidDataException("A record file is a directory.");
        if (!File.Exists(path)) return "";
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("A record file is a link.");
        // Journal files may reach 64 MiB and other record files 8 MiB; 1024 extra bytes are
        // allowed for the encryption envelope.
        int limit = file == LocalRecordJournalFile || file == CaptureJournalFile || file == LocalBudgetJournalFile
            ? 67108864 : 8388608;
        // Size is checked before reading so an oversized file is not loaded, and checked again on
        // the bytes read in case the file grew in between.
        if (new FileInfo(path).Length > limit + 1024) throw new InvalidDataException("Record file exceeds limit.");
        byte[] raw = DurableFile.ReadAllBytesShared(path);
        if (raw.Length > limit + 1024 || !AesGcmEnvelope.LooksEnveloped(raw)) throw new InvalidDataException("Record file must be encrypted.");
        byte[] plain = MaybeDecrypt(raw, null, null);
        // Decoding throws on invalid UTF-8 instead of substituting characters, and the plaintext
        // buffer is zeroed even when decoding fails.
        try { return new UTF8Encoding(false, true).GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// The optional replacement lets a caller hash a proposed state without writing it; category
    /// content is included only for schema 2 journals.
    /// </summary>
    private string LocalRecordsRevision(Guid householdId, string? replacementFile = null, string? replacement = null)
    {
        return LocalRecordsRevisionWithCategoryBinding(
            householdId, replacementFile, replacement, UsesBoundCategoryRevision());
    }
    /// <summary>
    /// A missing or empty journal counts as schema 1; a journal without schemaVersion throws from
    /// GetProperty.
    /// </summary>
    private bool UsesBoundCategoryRevision()
    {
        string content = ReadLocalRecordFile(LocalRecordJournalFile);
        if (content.Length == 0) return false;
        using JsonDocument document = JsonDocument.Parse(content);
        return document.RootElement.GetProperty("schemaVersion").GetInt32() == 2;
    }
    /// <summary>
    /// The business, tax-context and category parts count as present when the file exists or is the
    /// one being replaced. replacement must be non-null whenever replacementFile is given.
    /// </summary>
    private string LocalRecordsRevisionWithCategoryBinding(
        Guid householdId, string? replacementFile, string? replacement, bool bindCategories)
    {
        bool business = replacementFile == PhoneBusinessSettingsFile || DataFileExists(PhoneBusinessSettingsFile);
        bool retirement = replacementFile == PhoneTaxContextFile || DataFileExists(PhoneTaxContextFile);
        bool categories = bindCategories && (replacementFile == "categories.csv" || DataFileExists("categories.csv"));
        return LocalRecordsRevisionWithCategoriesFromContent(householdId, LocalRecordFiles.Select(f => f == replacementFile ? replacement! : ReadLocalRecordFile(f)).ToArray(),
            business, business ? (replacementFile == PhoneBusinessSettingsFile ? replacement! : ReadLocalRecordFile(PhoneBusinessSettingsFile)) : "",
            retirement, retirement ? (replacementFile == PhoneTaxContextFile ? replacement! : ReadLocalRecordFile(PhoneTaxContextFile)) : "",
            categories, categories ? (replacementFile == "categories.csv" ? replacement! : ReadLocalRecordFile("categories.csv")) : "");
    }
    /// <summary>
    /// Produces the same hash with categories absent, the form used by schema 1 journals.
    /// </summary>
    private static string LocalRecordsRevisionFromContent(
        Guid householdId, IReadOnlyList<string> records, bool businessPresent, string businessContent,
        bool retirementPresent = false, string retirementContent = "") =>
        LocalRecordsRevisionWithCategoriesFromContent(
            householdId, records, businessPresent, businessContent, retirementPresent, retirementContent,
            false, "");
    private static string LocalRecordsRevisionWithCategoriesFromContent(
        Guid householdId, IReadOnlyList<string> records, bool businessPresent, string businessContent,
        bool retirementPresent, string retirementContent, bool categoriesPresent, string categoriesContent)
    {
        // Every record file must be supplied in order, and an absent optional part must carry
        // empty content, so the same inputs always produce the same hash.
        if (records.Count != LocalRecordFiles.Length ||
            !businessPresent && businessContent.Length != 0 ||
            !retirementPresent && retirementContent.Length != 0 ||
            !categoriesPresent && categoriesContent.Length != 0)
            throw new InvalidDataException("Invalid record revision inventory.");
        // Hashing a JSON string array keeps part boundaries unambiguous, and the present markers
        // tell an absent file apart from an empty one.
        var parts = new List<string> { "local-records-v1", householdId.ToString("D") };
        parts.AddRange(records);
        if (businessPresent)
        {
            parts.Add("phone-business-settings-v1:present");
            parts.Add(businessContent);
        }
        if (retirementPresent)
        {
            parts.Add("phone-tax-context-v1:present");
            parts.Add(retirementContent);
        }
        if (categoriesPresent)
        {
            parts.Add("phone-category-catalog-v1:present");
            parts.Add(categoriesContent);
        }
        return LocalRecordHash(JsonSerializer.Serialize(
            parts.ToArray(), LocalRecordStorageJsonContext.Default.StringArray));
    }
    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string LocalRecordHash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private LocalRecordJournal ReadLocalRecordJournal(Guid householdId)
    {
        string content = ReadLocalRecordFile(LocalRecordJournalFile);
        // An empty result is acceptable only when nothing exists yet: a journal file that decrypts
        // to nothing, or any record, business or tax file without a journal, is treated as damage.
        // A new household gets a schema 1 journal bound to the current revision with no receipts.
        if (content.Length == 0)
        {
            if (DataFileExists(LocalRecordJournalFile)) throw new InvalidDataException("Request history is empty.");
            if (LocalRecordFiles.Any(DataFileExists) || DataFileExists(PhoneBusinessSettingsFile) ||
                DataFileExists(PhoneTaxContextFile))
                throw new InvalidDataException("Request history is missing.");
            return new(1, householdId, LocalRecordsRevision(householdId), [], 0, null, 0, 0);
        }
        return ParseLocalRecordJournal(content, householdId);
    }
    private static LocalRecordJournal ParseLocalRecordJournal(string content, Guid householdId)
    {
        using JsonDocument document = JsonDocument.Parse(content);
        // Duplicate property names are rejected first because JsonSerializer would otherwise
        // silently keep one of the values.
        RejectDuplicateRecordProperties(document.RootElement);
        LocalRecordJournal journal = JsonSerializer.Deserialize(content, LocalRecordStorageJsonContext.Default.LocalRecordJournal)
            ?? throw new InvalidDataException("Request history is missing.");
        // Rejects the journal unless it is schema 1 or 2 for this household with a valid revision
        // hash. Receipts must be present, at most 10,000, with unique non-empty IDs and valid
        // fingerprints, and at most one pending intent. Both ID floors must be non-negative.
        if (journal.SchemaVersion is not (1 or 2) || journal.HouseholdId != householdId || !IsLocalHash(journal.Revision) ||
            journal.Receipts == null || journal.Receipts.Count > 10_000 || !IsStoredCompactedCount(journal.CompactedRequests) || journal.Receipts.Any(r => r == null || r.RequestId == Guid.Empty || !IsLocalHash(r.Fingerprint)) ||
            journal.Receipts.Select(r => r.RequestId).Distinct().Count() != journal.Receipts.Count ||
            journal.Receipts.Count(r => r.Intent != null) > 1 ||
            !IsStoredSetAsideThrough(journal.TransactionsSetAsideThrough) ||
            journal.TransactionIdFloor < 0 || journal.BalanceIdFloor < 0)
            throw new InvalidDataException("Invalid request history.");
        return journal;
    }
    /// <summary>
    /// Walks the whole tree, comparing names ordinally, so duplicates nested inside receipts or
    /// intents are caught too.
    /// </summary>
    private static void RejectDuplicateRecordProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Request history contains duplicate fields.");
                RejectDuplicateRecordProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray()) RejectDuplicateRecordProperties(item);
        }
    }
    private LocalRecordJournal SaveLocalRecordJournal(LocalRecordJournal journal)
    {
        // Receipts with a pending intent are passed as the ones that must be kept; the compaction
        // itself happens in CompactPhoneRequestHistory.
        var (retainedReceipts, compactedRequests) = CompactPhoneRequestHistory(
            journal.Receipts, journal.CompactedRequests, r => r.Intent != null);
        LocalRecordJournal compacted = journal with
        {
            Receipts = retainedReceipts, CompactedRequests = compactedRequests
        };
        WriteDataText(LocalRecordJournalFile, JsonSerializer.Serialize(compacted, LocalRecordStorageJsonContext.Default.LocalRecordJournal));
        // Returns the journal as written so the caller continues with the compacted receipt list.
        return compacted;
    }
    private LocalRecordJournal RecoverLocalRecordIntent(LocalRecordJournal journal)
    {
        LocalRecordReceipt? pending = journal.Receipts.SingleOrDefault(r => r.Intent != null);
        LocalRecordIntent? intent = pending?.Intent;
        if (intent == null)
        {
            // With no pending intent, the files on disk must hash exactly to the committed
            // revision.
            if (LocalRecordsRevision(journal.HouseholdId) != journal.Revision)
                throw new InvalidDataException("The official records do not match their committed revision.");
            return journal;
        }
        if (intent.Then != null)
        {
            var pendingWrites = PendingLocalRecordWrites(journal, intent);
            // The flag records whether the journal floor is at least the highest transaction ID on
            // disk; it is set only while the writes run and cleared in finally even if a write
            // throws.
            _transactionFloorInPhoneJournal = journal.TransactionIdFloor >= LoadLedgerTransactions().Select(t => t.TransactionId).DefaultIfEmpty(0).Max();
            try { foreach (var (File, Content) in pendingWrites) WriteDataText(File, Content); }
            finally { _transactionFloorInPhoneJournal = false; }
            // Caches are invalidated only when at least one file was actually written.
            if (pendingWrites.Length > 0) InvalidateLedgerCaches();
        }
        else if (ValidateLocalRecordIntent(journal, intent) == intent.BeforeRevision)
        {
            WriteDataText(intent.File, intent.Content);
            InvalidateLedgerCaches();
        }
        // The receipt keeps its fingerprint without the intent, so a later replay of the same
        // request is still recognised.
        journal.Receipts[journal.Receipts.IndexOf(pending!)] = pending! with { Intent = null };
        return SaveLocalRecordJournal(journal with { Revision = intent.AfterRevision });
    }
    /// <summary>
    /// For a multi-file change, each extra write records the revision expected just before it. With
    /// writes A, B and C, B expects A applied, C expects A and B applied, and the final revision
    /// covers all three.
    /// </summary>
    private LocalRecordIntent SealLocalRecordIntent(
        Guid householdId, string before, string file, string content, (string File, string Content)[] rest)
    {
        if (rest.Length == 0)
            return new(before, LocalRecordsRevision(householdId, file, content), file, content, null);
        var images = new Dictionary<string, string>(StringComparer.Ordinal) { [file] = content };
        var writes = new LocalRecordWrite[rest.Length];
        for (int i = 0; i < rest.Length; i++)
        {
            if (Encoding.UTF8.GetByteCount(rest[i].Content) > 8388608)
                throw PhoneCapacityFull(PhoneCapacityLimit.RecordFile);
            writes[i] = new(rest[i].File, rest[i].Content,
                LocalRecordsRevisionWithRecords(householdId, images));
            images[rest[i].File] = rest[i].Content;
        }
        return new(before, LocalRecordsRevisionWithRecords(householdId, images), file, content, writes);
    }
    /// <summary>
    /// Returns the writes still needed to reach the intent's after revision, resuming after any
    /// that already reached disk.
    /// </summary>
    private (string File, string Content)[] PendingLocalRecordWrites(
        LocalRecordJournal journal, LocalRecordIntent intent)
    {
        var writes = intent.Then!;
        // Only one or two extra writes are accepted. Every step must be a distinct known record
        // file within 8 MiB, with valid revision hashes.
        if (writes.Length is < 1 or > 2 || writes.Any(w => w == null))
            throw new InvalidDataException("Invalid pending record request.");
        var steps = new List<(string BeforeRevision, string File, string Content)>
        {
            (intent.BeforeRevision, intent.File, intent.Content)
        };
        steps.AddRange(writes.Select(w => (w.BeforeRevision, w.File, w.Content)));
        if (!IsLocalHash(intent.AfterRevision) || steps.Any(s =>
                !IsLocalHash(s.BeforeRevision) || s.File == null || s.Content == null ||
                !LocalRecordFiles.Contains(s.File, StringComparer.Ordinal) ||
                Encoding.UTF8.GetByteCount(s.Content) > 8388608) ||
            steps.Select(s => s.File).Distinct(StringComparer.Ordinal).Count() != steps.Count)
            throw new InvalidDataException("Invalid pending record request.");
        if (journal.Revision != intent.BeforeRevision)
            throw new InvalidDataException("Pending record request conflicts with current data.");
        string current = LocalRecordsRevision(journal.HouseholdId);
        // If the disk already matches the after revision nothing remains; otherwise resumption
        // starts at the step whose before revision matches the disk, and no match means the data
        // changed outside the intent.
        int first = current == intent.AfterRevision
            ? steps.Count
            : steps.FindIndex(s => s.BeforeRevision == current);
        if (first < 0) throw new InvalidDataException("Pending record request conflicts with current data.");
        var images = new Dictionary<string, string>(StringComparer.Ordinal);
        // Replays the remaining steps in memory against the disk content, so every stored revision
        // is verified before any file is written.
        for (int i = first; i < steps.Count; i++)
        {
            if (LocalRecordsRevisionWithRecords(journal.HouseholdId, images) != steps[i].BeforeRevision)
                throw new InvalidDataException("Pending record content does not match its revision.");
            images[steps[i].File] = steps[i].Content;
        }
        if (LocalRecordsRevisionWithRecords(journal.HouseholdId, images) != intent.AfterRevision)
            throw new InvalidDataException("Pending record content does not match its revision.");
        return steps.Skip(first).Select(s => (s.File, s.Content)).ToArray();
    }
    /// <summary>
    /// Maps each file the intent writes to its final content; a single-file intent yields one
    /// entry.
    /// </summary>
    private static Dictionary<string, string> LocalRecordIntentAfterImage(
        LocalRecordIntent intent)
    {
        var images = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [intent.File] = intent.Content
        };
        foreach (var write in intent.Then ?? [])
            images[write.File] = write.Content;
        return images;
    }
    /// <summary>
    /// Overlays the given record contents on the files on disk. Business, tax-context and category
    /// parts are always read from disk and cannot be replaced here.
    /// </summary>
    private string LocalRecordsRevisionWithRecords(
        Guid householdId, IReadOnlyDictionary<string, string> records)
    {
        if (records.Keys.Any(f => !LocalRecordFiles.Contains(f, StringComparer.Ordinal)))
            throw new InvalidDataException("Invalid record revision inventory.");
        bool business = DataFileExists(PhoneBusinessSettingsFile);
        bool retirement = DataFileExists(PhoneTaxContextFile);
        bool categories = UsesBoundCategoryRevision() && DataFileExists("categories.csv");
        return LocalRecordsRevisionWithCategoriesFromContent(householdId,
            LocalRecordFiles.Select(f => records.TryGetValue(f, out string? content) ? content : ReadLocalRecordFile(f)).ToArray(),
            business, business ? ReadLocalRecordFile(PhoneBusinessSettingsFile) : "",
            retirement, retirement ? ReadLocalRecordFile(PhoneTaxContextFile) : "",
            categories, categories ? ReadLocalRecordFile("categories.csv") : "");
    }
}
