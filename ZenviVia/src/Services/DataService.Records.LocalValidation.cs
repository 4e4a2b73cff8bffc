/*
 * Validates phone-side record commands and pending intents, and builds the read views the phone
 * host returns. Commands are checked field by field through canonical parsers for dates, amounts
 * and mileage. An intent is checked against its allowed files, a size bound, per-file content
 * rules and the revisions held in its journal. LocalRecordsSnapshot pages the ledger newest first
 * with account summaries, and LoadLocalScheduleCReadiness builds a Schedule C checklist under the
 * data write lease and phone journal state machine, with a revision hashed from the inputs it
 * read.
 */
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// The floor keeps ids above any the journal has handed out: a ledger whose next id is 12 with
    /// a floor of 20 gives 21; with a floor of 5 it gives 12.
    /// </summary>
    private int PhoneNextTransactionId(
        LocalRecordJournal journal,
        IReadOnlyCollection<LedgerTransaction> ledger) =>
        Math.Max(NextTransactionId(ledger), journal.TransactionIdFloor + 1);

    private static void RequireTransactionDateOutsideSetAside(
        LocalRecordJournal journal,
        DateTime date)
    {
        // With no set-aside limit any date passes; otherwise dates on or before it are refused, so
        // a limit of day D refuses D and allows the day after.
        if (journal.TransactionsSetAsideThrough is { } throughText &&
            date <= ParseLocalDate(throughText))
            throw new PhoneSetAsidePeriodException(SetAsideClosedMessage(
                "Transactions", throughText));
    }

    /// <summary>Validates a persisted phone record intent by its bounded file
        /// contract and by matching the journal-held record revisions.</summary>
    private string ValidateLocalRecordIntent(LocalRecordJournal journal, LocalRecordIntent intent)
    {
        // && binds tighter than ||: the file must be a listed record file, the business settings
        // or tax context file, or categories.csv under schema 2. Both revisions must be local
        // hashes, and the content must be present and at most 8 MiB (8,388,608 bytes) once encoded
        // as UTF-8.
        if (Array.IndexOf(LocalRecordFiles, intent.File) < 0 &&
            intent.File != PhoneBusinessSettingsFile &&
            intent.File != PhoneTaxContextFile &&
            (journal.SchemaVersion != 2 ||
             intent.File != "categories.csv") ||
            !IsLocalHash(intent.BeforeRevision) || !IsLocalHash(intent.AfterRevision) ||
            intent.Content is null ||
            System.Text.Encoding.UTF8.GetByteCount(intent.Content) >
                8 * 1024 * 1024)
            throw new System.IO.InvalidDataException("Invalid pending record request.");
        // Cross-file checks see the proposed content in place of its file and read the others from
        // disk; the file under change counts as existing even before it is written.
        if (intent.File == PhoneBusinessSettingsFile)
        {
            ValidatePhoneBusinessSettingsText(intent.Content);
            ValidatePhoneRecoveryBusinessSettings(intent.Content);
            ValidatePhoneRecoveryPackMembers(
                PhoneRecoveryPlanningNames.Select(file =>
                    file == intent.File || DataFileExists(file)).ToArray(),
                PhoneRecoveryPlanningNames.Select(file =>
                    file == intent.File ? intent.Content : ReadLocalRecordFile(file))
                    .ToArray());
        }
        if (intent.File == PhoneTaxContextFile) ParsePhoneTaxContextText(intent.Content);
        if (intent.File == "categories.csv")
        {
            ValidatePhoneCategoryCatalog(intent.Content, true);
            ValidatePhoneRecoveryCategoryReferences(
                intent.Content, ReadLocalRecordFile("transactions.csv"));
            ValidatePhoneRecoveryPackMembers(
                PhoneRecoveryPlanningNames.Select(file =>
                    file == intent.File || DataFileExists(file)).ToArray(),
                PhoneRecoveryPlanningNames.Select(file =>
                    file == intent.File ? intent.Content : ReadLocalRecordFile(file))
                    .ToArray());
        }

        // The journal must still be at the before revision, while disk may be at either end, so
        // the same intent validates both before and after it has been written.
        var currentRevision = LocalRecordsRevision(journal.HouseholdId);
        if (journal.Revision != intent.BeforeRevision ||
            (currentRevision != intent.BeforeRevision &&
             currentRevision != intent.AfterRevision))
            throw new System.IO.InvalidDataException(
                "Pending record request conflicts with current data.");
        // Recomputing the revision with the proposed content substituted must give the after
        // revision, which ties the content to the hash it claims.
        if (LocalRecordsRevision(
                journal.HouseholdId, intent.File, intent.Content) != intent.AfterRevision)
            throw new System.IO.InvalidDataException(
                "Pending record content does not match its revision.");
        // Returning the on-disk revision tells the caller which of the two states the files are
        // in.
        return currentRevision;
    }

    private LocalRecordsView LocalRecordsSnapshot(
        System.Guid householdId, int offset)
    {
        var accounts = LoadAccountsFromFlatFile();
        // More than 100 accounts is refused outright rather than truncated.
        if (accounts.Count > 100)
            throw new System.IO.InvalidDataException(
                "Too many accounts for this phone host.");
        var balances = LoadAccountBalancesFromFlatFile();
        // Categories with non-positive ids are dropped. An id that appears twice maps to null, as
        // does a blank name, one over 120 characters or one with control characters; Take(2) is
        // enough to see a duplicate.
        var categoryNames = LoadCategoriesFromFlatFile()
            .Where(c => c.CategoryId > 0)
            .GroupBy(c => c.CategoryId)
            .ToDictionary(group => group.Key, group =>
            {
                var rows = group.Take(2).ToArray();
                var name = rows[0].Name;
                return rows.Length == 1 &&
                    !string.IsNullOrWhiteSpace(name) &&
                    name.Length <= 120 &&
                    !name.Any(char.IsControl)
                        ? name
                        : null;
            });
        // Newest date first, with ties broken by the higher transaction id, so offset paging gives
        // a fixed order for unchanged data.
        var ledger = LoadLedgerTransactions()
            .OrderByDescending(t => t.Date).ThenByDescending(t => t.TransactionId).ToArray();
        // Only positive category ids are shown; the name is null when the id is unknown or its
        // name failed the checks above.
        var page = ledger.Skip(offset).Take(LocalCapturePageSize).Select(t =>
            new LocalTransactionView(
                t.TransactionId, t.AccountId,
                t.Date.ToString(
                    "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                t.Payee,
                LocalAmount(t.Amount), LocalMoneyDisplay(t.Amount), t.Notes,
                t.CategoryId is > 0 ? t.CategoryId : null,
                t.CategoryId is int id && id > 0 &&
                    categoryNames.TryGetValue(id, out var name) ? name : null)).ToArray();
        // The sum is taken as long so an offset near int.MaxValue cannot overflow; e.g. 45
        // transactions at offset 40 give 5 rows, 45 < 45 is false, and no next offset is sent.
        var hasMore = (long)offset + page.Length < ledger.Length;
        // Each account is paired with its latest balance, or with null when it has none.
        return new LocalRecordsView(
            householdId,
            LocalRecordsClientRevision(householdId),
            accounts.Select(a => LocalAccountSnapshot(a, OrderAccountBalancesLatestFirst(
                balances.Where(b => b.AccountId == a.AccountId))
                    .FirstOrDefault())).ToArray(),
            page, hasMore, hasMore ? offset + page.Length : null);
    }

    private static LocalAccountView LocalAccountSnapshot(
        Account account, AccountBalance? balance)
    {
        // Credit Card as account type wins over any subtype; subtypes other than the three listed
        // become 'other'.
        var kind = account.AccountType == "Credit Card"
            ? "creditCard"
            : account.AccountSubtype switch
            {
                "Checking" => "checking",
                "Savings" => "savings",
                "Cash" => "cash",
                _ => "other"
            };
        // A missing balance nulls the amount, the display text and the as-of date together.
        return new LocalAccountView(account.AccountId, account.AccountName, kind,
            balance is null ? null : LocalAmount(balance.Balance),
            balance is null ? null : LocalMoneyDisplay(balance.Balance),
            balance?.AsOfDate.ToString(
                "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            account.IsLiability);
    }

    /// <summary>
    /// Invariant '0.00' gives no grouping and exactly two decimals, e.g. -1234.5 becomes
    /// '-1234.50'; ParseLocalAmount compares its input against this form.
    /// </summary>
    private static string LocalAmount(decimal amount) =>
        amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private static string LocalMoneyDisplay(decimal amount) =>
        amount.ToString("C2", UsCulture.Instance);

    /// <summary>
    /// Only uppercase hex of exact SHA-256 length passes, so lowercase digests are rejected.
    /// </summary>
    // A command's text field: present, with a length inside the bounds, else the command is refused.
    private static void RequireDbString(string? value, int minLength, int maxLength)
    {
        // Bounds are inclusive, and null is refused even when the minimum is 0.
        if (value is null || value.Length < minLength || value.Length > maxLength)
            throw new System.ArgumentException(
                $"A text field must be {minLength} to {maxLength} characters.");
    }

    /// <summary>
    /// A null value fails the length pattern.
    /// </summary>
    private static bool IsLocalHash(string? value) =>
        value is { Length: Sha256HexLength } &&
        value.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    private static System.DateTime ParseLocalDate(string value)
    {
        // Only the exact yyyy-MM-dd form passes, so a one-digit month or day is refused; years
        // 1900 to 2199 inclusive are accepted.
        if (!System.DateTime.TryParseExact(value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date) ||
            date.Year is < 1900 or > 2199)
            throw new System.ArgumentException(
                "Use a date between 1900 and 2199.");
        return date;
    }

    private static decimal ParseLocalAmount(string value)
    {
        // The parsed value must format back to the input, so only canonical text passes: '-12.50'
        // is accepted, while '12.5', '+12.50', '012.50' and '1,000.00' are refused. The
        // 16-character cap bounds the input before parsing.
        if (value is null || value.Length > 16 || !decimal.TryParse(value,
                System.Globalization.NumberStyles.AllowDecimalPoint |
                    System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var amount) ||
            LocalAmount(amount) != value || System.Math.Abs(amount) > 999_999_999_999.99m)
            throw new System.ArgumentException(
                "Use a canonical decimal amount with two fractional digits.");
        return amount;
    }

    private static decimal ParseLocalMiles(string value)
    {
        // No sign is allowed and the value must round-trip through '0.0': '12.0' passes, '12' and
        // '12.00' do not, and '0.0' fails the positive check.
        if (value is null || value.Length > 8 || !decimal.TryParse(value,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var miles) ||
            miles.ToString("0.0",
                System.Globalization.CultureInfo.InvariantCulture) != value ||
            miles <= 0m || miles > 9999.9m)
            throw new System.ArgumentException(
                "Use a positive mileage amount with one fractional digit, up to 9999.9.");
        return miles;
    }

    private static void ValidateLocalRecordCommand(LocalRecordCommand command)
    {
        // Identity and expected revision are checked before the operation, for every command.
        if (command.RequestId == System.Guid.Empty ||
            command.HouseholdId == System.Guid.Empty ||
            !IsLocalHash(command.ExpectedRevision))
            throw new System.ArgumentException(
                "Invalid command identity or revision.");
        switch (command.Operation)
        {
            case "accounts.rename":
                RequireDbString(command.DisplayName, 1, 80);
                if (command.AccountId <= 0)
                    throw new System.ArgumentException("Invalid account ID.");
                break;
            case "accounts.create":
                RequireDbString(command.DisplayName, 1, 80);
                if (command.Kind is not ("checking" or "savings" or "cash"
                    or "creditCard"))
                    throw new System.ArgumentException("Invalid account kind.");
                break;
            case "transactions.create":
                RequireDbString(command.Payee, 1, 120);
                RequireDbString(command.Notes, 0, 500);
                // Zero is refused for transactions, while balances.record below accepts a zero
                // amount.
                if (ParseLocalAmount(command.Amount) == 0m)
                    throw new System.ArgumentException(
                        "A transaction amount cannot be zero.");
                // The parsers are called here only for their throwing checks; their values are
                // discarded.
                ParseLocalDate(command.Date);
                if (command.AccountId <= 0)
                    throw new System.ArgumentException("Invalid account ID.");
                break;
            case "transactions.update":
                if (command.TransactionId <= 0)
                    throw new System.ArgumentException("Invalid transaction ID.");
                RequireDbString(command.Payee, 1, 120);
                RequireDbString(command.Notes, 0, 500);
                if (ParseLocalAmount(command.Amount) == 0m)
                    throw new System.ArgumentException(
                        "A transaction amount cannot be zero.");
                ParseLocalDate(command.Date);
                if (command.AccountId <= 0)
                    throw new System.ArgumentException("Invalid account ID.");
                break;
            case "balances.record":
                ParseLocalAmount(command.Amount);
                ParseLocalDate(command.Date);
                if (command.AccountId <= 0)
                    throw new System.ArgumentException("Invalid account ID.");
                break;
            case "transactions.categorize":
                if (command.TransactionId <= 0)
                    throw new System.ArgumentException("Invalid transaction ID.");
                if (command.CategoryId <= 0)
                    throw new System.ArgumentException("Invalid category ID.");
                break;
            case "transactions.setAside":
                // This operation accepts account id 0; the other account checks require a positive
                // id.
                if (command.AccountId < 0)
                    throw new System.ArgumentException("Invalid account ID.");
                ParseLocalDate(command.Date);
                if (!IsLocalHash(command.SetAsideDigest))
                    throw new System.ArgumentException("Invalid set-aside digest.");
                break;
            case "balances.setAside":
            case "accounts.setAside":
                if (command.AccountId <= 0)
                    throw new System.ArgumentException("Invalid account ID.");
                ParseLocalDate(command.Date);
                if (!IsLocalHash(command.SetAsideDigest))
                    throw new System.ArgumentException("Invalid set-aside digest.");
                break;
            case "accounts.remove":
                if (command.AccountId <= 0)
                    throw new System.ArgumentException("Invalid account ID.");
                break;
            // Any other operation text, null included, is refused.
            default:
                throw new System.ArgumentException("Unsupported record command.");
        }
    }

    public LocalScheduleCReadinessView LoadLocalScheduleCReadiness(
        System.Guid householdId,
        int taxYear)
    {
        // Validate the requested year before any household or mutation state.
        TaxYearTables.ForFilingYear(taxYear);
        // If any SQLite read or shadow-write path is on, the request is refused before the lease
        // is taken.
        if (_businessSqliteReadPathEnabled || _personalSqliteReadPathEnabled ||
            _personalSqliteShadowWriteEnabled)
            throw new System.InvalidOperationException(
                "Use the official phone flat-file configuration.");
        // The lease is taken before the journal state machine, and both are released in reverse
        // order when the method returns.
        using var stateLease = AcquireDataWriteLease();
        using var lifecycle = EnterPhoneJournalStateMachine();
        // The household's record revision is captured before pending preparation dependencies are
        // settled, and this earlier revision is the one hashed below.
        var before = LoadLocalRecords(householdId, 0);
        SettlePhonePreparationDependencies(householdId);
        RequirePhoneTaxYearNotSetAside(householdId, taxYear);
        var contentBytes = LocalScheduleCReadinessFiles.Select(ReadLocalRecordFile)
            .ToArray();
        var schedule = GetScheduleCReport(taxYear);
        var tax = GetScheduleCTaxReadiness(taxYear, schedule);
        var model = PhoneScheduleCReadinessPresentation.Build(
            schedule,
            tax);
        // The revision hashes a tagged array of the pre-settle revision, the year and each
        // readiness file's text read before the report was built, so any change to those inputs
        // gives a different revision.
        var revision = LocalRecordHash(System.Text.Json.JsonSerializer.Serialize(
            new[] { "local-schedule-c-readiness-v1", before.Revision,
                taxYear.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            .Concat(contentBytes).ToArray(),
            LocalRecordStorageJsonContext.Default.StringArray));
        var result = new LocalScheduleCReadinessView(1, householdId, revision, model);
        // The limit is measured on the UTF-8 JSON the phone would receive.
        if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                result,
                LocalScheduleCReadinessJsonContext.Default.LocalScheduleCReadinessView)
                .Length > PhoneTaxContextLimit)
            throw new System.IO.InvalidDataException(
                "Schedule C checklist exceeds the phone response limit.");
        return result;
    }
}
