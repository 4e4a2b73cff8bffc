/*
 * Reads, changes and fingerprints a household's business preparation data (business identity, tax
 * organizer answers, meals review and business account designation) for phone requests. Loads and
 * applies share one path: take the data write lease, enter the phone journal state machine,
 * validate the flat files, finish any pending record intent, settle dependencies, then build a
 * size-limited snapshot. Applies are idempotent by request ID and guarded by a revision hash. Each
 * write is staged as an intent in the local record journal before the file is changed. A separate
 * accountant-pack routine hashes the pack files into one snapshot value after checking their sizes
 * and journal consistency.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Produces one hash over every accountant-pack file, its presence flag and its text. The file
    /// sizes on disk are checked first, so oversized files are rejected before they are read. That
    /// check allows 1 KiB of slack per file above the 2 MiB limit that is applied later to the
    /// UTF-8 text that was actually read. The journal file is left out of both size totals but is
    /// still included in the hash.
    /// </summary>
    private string RequirePhoneAccountantPackSnapshot(Guid householdId, int year)
    {
        // Looks up the tax-year tables for the year before any file work.
        TaxYearTables.ForFilingYear(year);
        RequirePhoneRecoveryFlatFileHost();
        long total = 0;
        foreach (var file in PhoneAccountantPackFiles)
        {
            if (file == LocalRecordJournalFile) continue;
            var path = Path.Combine(_dataFolder, file);
            if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024 + 1024) throw PhoneCapacityFull(PhoneCapacityLimit.AccountantPack);
            if (File.Exists(path)) total += new FileInfo(path).Length;
        }
        // The total allowance grows with the file count. With 5 files it is 2,097,152 + 5,120
        // bytes.
        if (total > 2 * 1024 * 1024 + PhoneAccountantPackFiles.Length * 1024) throw PhoneCapacityFull(PhoneCapacityLimit.AccountantPack);
        RequirePhoneBusiness(householdId, year);
        long bytes = 0;
        var lines = new List<string> { "phone-accountant-pack-v1", householdId.ToString("D"), year.ToString(CultureInfo.InvariantCulture) };
        foreach (var file in PhoneAccountantPackFiles)
        {
            var text = ReadLocalRecordFile(file);
            // The running byte total is checked after every file, including the journal. The
            // journal's own bytes are never added to it.
            if (file != LocalRecordJournalFile) bytes += Encoding.UTF8.GetByteCount(text);
            if (bytes > 2 * 1024 * 1024) throw PhoneCapacityFull(PhoneCapacityLimit.AccountantPack);
            lines.Add(file);
            lines.Add(DataFileExists(file) ? "present" : "absent");
            lines.Add(text);
        }
        var journal = ReadLocalRecordJournal(householdId);
        // An export is refused while any receipt still holds an unsettled intent, or while the
        // journal revision differs from the committed records revision. This keeps the hash from
        // describing a half-applied write.
        if (journal.Receipts.Any(r => r.Intent != null)) throw new InvalidOperationException("Settle pending records before exporting.");
        if (journal.Revision != LocalRecordsRevision(householdId)) throw new InvalidDataException("Records do not match their committed revision.");
        // Serializing through the source-generated string-array context gives a fixed layout for
        // hashing. The layout is the tag, the household ID, the year, and then a
        // name/presence/text triple for each file.
        return LocalRecordHash(JsonSerializer.Serialize(lines.ToArray(), LocalRecordStorageJsonContext.Default.StringArray));
    }

    public PhoneBusinessPreparation LoadPhoneBusinessPreparation(Guid householdId, int taxYear)
    {
        using var lease = AcquireDataWriteLease();
        using var journalState = EnterPhoneJournalStateMachine();
        RequirePhoneBusiness(householdId, taxYear);
        // Finishes any intent left pending in the journal before the snapshot is read, so the
        // response reflects the committed files.
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        SettlePhonePreparationDependencies(householdId);
        return PhoneBusinessSnapshot(householdId, taxYear);
    }

    public PhoneBusinessPreparation ApplyPhoneBusinessPreparation(PhoneBusinessCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Exactly one of Identity, Organizer or DesignateAccountId must be set. For example, a
        // command carrying both Identity and Organizer sums to 2 and is rejected. These checks,
        // and the 16 KiB size check, run before the write lease is taken.
        if (command.RequestId == Guid.Empty || !IsLocalHash(command.ExpectedRevision)
            || (command.Identity != null ? 1 : 0) + (command.Organizer != null ? 1 : 0) + (command.DesignateAccountId != null ? 1 : 0) != 1)
            throw new ArgumentException("Choose exactly one business section and a valid request identity.");
        var serialized = JsonSerializer.Serialize(command, PhoneBusinessJsonContext.Default.PhoneBusinessCommand);
        if (Encoding.UTF8.GetByteCount(serialized) > 16 * 1024) throw new ArgumentException("Business request exceeds its limit.");
        using var lease = AcquireDataWriteLease();
        using var journalState = EnterPhoneJournalStateMachine();
        RequirePhoneBusiness(command.HouseholdId, command.TaxYear);
        var journal = RecoverLocalRecordIntent(ReadLocalRecordJournal(command.HouseholdId));
        SettlePhonePreparationDependencies(command.HouseholdId);
        // The fingerprint is computed after recovery and settling, which the account and meals
        // checks further down also depend on.
        var fingerprint = PhoneBusinessRequestFingerprint(command, serialized);
        // A repeated request ID returns the current snapshot without writing again, even if the
        // revision has moved since then. The same ID with a different fingerprint is rejected.
        // SingleOrDefault throws if the journal somehow holds two receipts with the same ID.
        if (journal.Receipts.SingleOrDefault(r => r.RequestId == command.RequestId) is { } receipt)
        {
            if (receipt.Fingerprint != fingerprint) throw new InvalidOperationException("Request ID was reused with different content.");
            return PhoneBusinessSnapshot(command.HouseholdId, command.TaxYear);
        }
        // Optimistic concurrency check. It runs only for new request IDs, so a retry of a request
        // that already succeeded is not rejected as stale.
        if (PhoneBusinessRevision(command.HouseholdId, command.TaxYear) != command.ExpectedRevision)
            throw new InvalidOperationException("Business preparation changed. Reload before saving.");
        string path; string text;
        // An account designation rewrites the whole accounts CSV. Only an open account with the
        // exact ID qualifies. Identity and organizer changes are instead merged into the business
        // settings file.
        if (command.DesignateAccountId is { } id)
        {
            var accounts = LoadAccountsFromFlatFile();
            ApplyBusinessAccountDesignation(accounts.SingleOrDefault(a => a.AccountId == id && !a.Closed)
                ?? throw new ArgumentException("Choose an existing open account."));
            path = "accounts.csv"; text = AccountsCsvText(accounts);
        }
        else
        {
            var values = command.Identity is { } identity
                ? ComposePhoneBusinessIdentity(identity)
                : ComposePhoneBusinessOrganizer(command.TaxYear, command.Organizer!);
            path = PhoneBusinessSettingsFile;
            text = ComposePhoneBusinessSettings(values);
        }
        if (Encoding.UTF8.GetByteCount(text) > 8 * 1024 * 1024) throw new InvalidOperationException("Business data exceeds its limit.");
        // The intent records the records revision before the write and the revision the records
        // will have once this path holds this text. That lets recovery tell whether the write has
        // already landed.
        var intent = new LocalRecordIntent(LocalRecordsRevision(command.HouseholdId), LocalRecordsRevision(command.HouseholdId, path, text), path, text);
        journal.Receipts.Add(new LocalRecordReceipt(command.RequestId, fingerprint, intent));
        // The receipt and intent are saved into the journal first, then applied through the same
        // recovery call that every entry point makes before its own work. A write that stops after
        // the journal save is finished by the next load or apply.
        RecoverLocalRecordIntent(SaveLocalRecordJournal(journal));
        return PhoneBusinessSnapshot(command.HouseholdId, command.TaxYear);
    }

    /// <summary>
    /// Most commands are fingerprinted by hashing their serialized JSON as-is. A preserve-meals
    /// organizer whose expected gross and fingerprint are both empty is rewritten without the three
    /// meals review properties. It then hashes the same as that command serialized without them.
    /// Property order is kept, and every property other than organizer is copied unchanged.
    /// </summary>
    private static string PhoneBusinessRequestFingerprint(PhoneBusinessCommand command, string serialized)
    {
        // The property pattern matches only an organizer whose review action is exactly "preserve"
        // and whose two expected fields are empty strings. A null organizer falls through to the
        // plain hash.
        if (command.Organizer is not { MealsReviewAction: "preserve", MealsExpectedGrossAmount: "", MealsExpectedSourceFingerprint: "" })
            return LocalRecordHash(serialized);
        using var document = JsonDocument.Parse(serialized);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                writer.WritePropertyName(property.Name);
                if (property.Name != "organizer")
                {
                    property.Value.WriteTo(writer);
                    continue;
                }
                writer.WriteStartObject();
                foreach (var organizerProperty in property.Value.EnumerateObject())
                    if (organizerProperty.Name is not ("mealsReviewAction" or "mealsExpectedGrossAmount" or "mealsExpectedSourceFingerprint")) organizerProperty.WriteTo(writer);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        return LocalRecordHash(Encoding.UTF8.GetString(buffer.ToArray()));
    }

    /// <summary>
    /// Shared precondition for every business load and apply. It checks that the year has tax
    /// tables, that the flat-file host and local records are available, that each readiness file
    /// can be read, that any settings file is well-formed, and that the tax year is not set aside.
    /// </summary>
    private void RequirePhoneBusiness(Guid householdId, int taxYear)
    {
        TaxYearTables.ForFilingYear(taxYear);
        RequirePhoneRecoveryFlatFileHost();
        RequireLocalRecords(householdId);
        foreach (var file in LocalScheduleCReadinessFiles) ReadLocalRecordFile(file);
        if (DataFileExists(PhoneBusinessSettingsFile)) ValidatePhoneBusinessSettingsText(ReadLocalRecordFile(PhoneBusinessSettingsFile));
        RequirePhoneTaxYearNotSetAside(householdId, taxYear);
    }

    /// <summary>
    /// The revision changes whenever the client revision, the year, or the text of any Schedule C
    /// readiness file changes. That is why the ExpectedRevision comparison detects edits made by
    /// any writer.
    /// </summary>
    private string PhoneBusinessRevision(Guid householdId, int year)
        => LocalRecordHash(JsonSerializer.Serialize(new[] { "phone-business-preparation-v1", LocalRecordsClientRevision(householdId), year.ToString(CultureInfo.InvariantCulture) }.Concat(LocalScheduleCReadinessFiles.Select(ReadLocalRecordFile)).ToArray(), LocalRecordStorageJsonContext.Default.StringArray));

    private PhoneBusinessPreparation PhoneBusinessSnapshot(Guid householdId, int year)
    {
        // Closed accounts are left out, and more than 100 open accounts is treated as bad data
        // rather than truncated. The finished snapshot is serialized once only to enforce the 128
        // KiB response limit.
        var accounts = LoadAccountsFromFlatFile().Where(a => !a.Closed).ToArray();
        if (accounts.Length > 100) throw new InvalidDataException("Too many accounts for this phone.");
        var snapshot = new PhoneBusinessPreparation(householdId, year, PhoneBusinessRevision(householdId, year), LoadScheduleCIdentity(), LoadScheduleCTaxOrganizer(year),
            accounts.Select(a => new PhoneBusinessAccount(a.AccountId, a.AccountName, a.AccountType, a.AccountSubtype,
                a.AccountType.Equals("Business", StringComparison.OrdinalIgnoreCase), a.IsLiability)).ToArray(), PhoneBusinessMeals(year));
        if (JsonSerializer.SerializeToUtf8Bytes(snapshot, PhoneBusinessJsonContext.Default.PhoneBusinessPreparation).Length > 128 * 1024)
            throw new InvalidDataException("Business preparation exceeds the phone response limit.");
        return snapshot;
    }

    private PhoneBusinessMealsSnapshot PhoneBusinessMeals(int year)
    {
        // Only the first expense line flagged as meals is used. With no such line the state is
        // "unmapped", and the amount and fingerprint are null.
        var line = GetScheduleCReport(year).Expenses.FirstOrDefault(line => line.IsMealsLine);
        if (line == null) return new(false, null, null, "unmapped");
        var organizer = LoadScheduleCTaxOrganizer(year);
        // Without a confirmed treatment, a stored method means the earlier review no longer holds
        // ("stale"). An empty method means nothing has been reviewed yet ("unconfirmed").
        var state = line.DeductionTreatmentConfirmed ? "confirmed" : organizer.MealsDeductionMethod.Length == 0 ? "unconfirmed" : "stale";
        // The format uses no grouping and drops trailing zeros, so 1250.50m becomes "1250.5".
        // Confirm compares against this exact string and parses it back with the invariant
        // culture.
        return new(true, line.GrossAmount.ToString("0.############################", CultureInfo.InvariantCulture), line.SourceFingerprint, state);
    }

    /// <summary>
    /// Normalizes raw identity fields and never throws. It returns false with a message for a bad
    /// business code or start year. Non-digits are stripped from the code, so "54-1511" becomes
    /// "541511", which passes. Name and description are trimmed and cut to 120 characters. An
    /// accounting method other than cash or accrual is quietly replaced by an empty string rather
    /// than rejected.
    /// </summary>
    public static bool TryNormalizeScheduleCIdentity(string? businessName, string? businessDescription, string? principalBusinessCode, string? accountingMethod, int? startYear, out ScheduleCIdentity identity, out string error)
    {
        var name = (businessName ?? "").Trim();
        var description = (businessDescription ?? "").Trim();
        var code = new string((principalBusinessCode ?? "").Where(char.IsDigit).ToArray());
        var method = (accountingMethod ?? "").Trim().ToLowerInvariant();
        identity = new(); error = "";
        if (code.Length is not (0 or 6)) { error = "Principal business code must be the 6-digit code from the Schedule C instructions (or left blank)."; return false; }
        // The upper bound moves with the current date: the latest allowed start year is next year.
        if (startYear is { } year && (year < 1900 || year > DateTime.Today.Year + 1)) { error = $"Start year must be between 1900 and {DateTime.Today.Year + 1} (or left blank)."; return false; }
        identity = new ScheduleCIdentity { BusinessName = name.Length > 120 ? name[..120] : name,
            BusinessDescription = description.Length > 120 ? description[..120] : description,
            PrincipalBusinessCode = code, AccountingMethod = method is "cash" or "accrual" ? method : "", StartYear = startYear };
        return true;
    }

    private static Dictionary<string, string> ComposePhoneBusinessIdentity(PhoneBusinessIdentityInput input)
    {
        // Raw inputs are length-checked before normalization, and a null field throws here. This
        // means the 120-character truncation in the normalizer never takes effect for phone
        // requests.
        PhoneBusinessText(input.BusinessName, 120); PhoneBusinessText(input.BusinessDescription, 120);
        PhoneBusinessText(input.PrincipalBusinessCode, 32); PhoneBusinessText(input.AccountingMethod, 16);
        if (!TryNormalizeScheduleCIdentity(input.BusinessName, input.BusinessDescription, input.PrincipalBusinessCode, input.AccountingMethod, input.StartYear, out var identity, out var error)) throw new ArgumentException(error);
        // Keys are the settings rows written to the business settings file. A missing start year
        // is stored as an empty string.
        return new(StringComparer.OrdinalIgnoreCase) { ["BusinessName"] = identity.BusinessName, ["BusinessDescription"] = identity.BusinessDescription,
            ["PrincipalBusinessCode"] = identity.PrincipalBusinessCode, ["AccountingMethod"] = identity.AccountingMethod, ["BusinessStartYear"] = identity.StartYear?.ToString(CultureInfo.InvariantCulture) ?? "" };
    }

    /// <summary>
    /// Builds the full organizer from the phone input and turns it into settings rows. Every amount
    /// passes PhoneBusinessAmount before composing. The meals fields are then decided by the review
    /// action.
    /// </summary>
    private Dictionary<string, string> ComposePhoneBusinessOrganizer(int year, PhoneBusinessOrganizerInput input)
    {
        PhoneBusinessText(input.AddressLine1, 160); PhoneBusinessText(input.City, 80); PhoneBusinessText(input.State, 40); PhoneBusinessText(input.PostalCode, 20);
        var organizer = new ScheduleCTaxOrganizer { Year = year, EntityTaxTreatment = input.EntityTaxTreatment, DistinctBusinessScope = input.DistinctBusinessScope,
            AddressLine1 = input.AddressLine1, City = input.City, State = input.State, PostalCode = input.PostalCode, EinHandling = input.EinHandling,
            MaterialParticipation = input.MaterialParticipation, Payments1099Required = input.Payments1099Required, Payments1099Filed = input.Payments1099Filed,
            AllIncomeRecorded = input.AllIncomeRecorded, ReceivedFormsReconciled = input.ReceivedFormsReconciled, ProcessorGrossRecorded = input.ProcessorGrossRecorded,
            Forms1099NecAmount = PhoneBusinessAmount(input.Forms1099NecAmount), Forms1099MiscAmount = PhoneBusinessAmount(input.Forms1099MiscAmount), Forms1099KAmount = PhoneBusinessAmount(input.Forms1099KAmount),
            HasInventory = input.HasInventory, HasEmployees = input.HasEmployees, HasMultiStateActivity = input.HasMultiStateActivity, AtRiskStatus = input.AtRiskStatus, MealsDeductionMethod = input.MealsDeductionMethod, MealsPreparerDeductibleAmount = PhoneBusinessAmount(input.MealsPreparerDeductibleAmount) };
        var values = ComposeScheduleCTaxOrganizerSettings(organizer);
        foreach (var pair in new[] { ("EntityTaxTreatment", input.EntityTaxTreatment), ("DistinctBusinessScope", input.DistinctBusinessScope), ("EinHandling", input.EinHandling),
            ("MaterialParticipation", input.MaterialParticipation), ("Payments1099Required", input.Payments1099Required), ("Payments1099Filed", input.Payments1099Filed),
            ("AllIncomeRecorded", input.AllIncomeRecorded), ("ReceivedFormsReconciled", input.ReceivedFormsReconciled), ("ProcessorGrossRecorded", input.ProcessorGrossRecorded),
            ("HasInventory", input.HasInventory), ("HasEmployees", input.HasEmployees), ("HasMultiStateActivity", input.HasMultiStateActivity), ("AtRiskStatus", input.AtRiskStatus),
            ("MealsDeductionMethod", input.MealsDeductionMethod) })
        {
            PhoneBusinessText(pair.Item2, 64);
            // An answer that is not blank but that the settings composer maps to an empty value
            // counts as unrecognized. The composed dictionary must contain the year-scoped key for
            // every listed answer, or the indexer throws.
            if (pair.Item2.Trim().Length > 0 && values[TaxOrganizerKey(year, pair.Item1)].Length == 0) throw new ArgumentException("Choose a recognized organizer answer.");
        }
        PhoneBusinessText(input.MealsReviewAction, 16); PhoneBusinessText(input.MealsExpectedGrossAmount, 64); PhoneBusinessText(input.MealsExpectedSourceFingerprint, 128);
        var method = ScheduleCMealsTreatment.Normalize(input.MealsDeductionMethod);
        // Preserve keeps the stored meals treatment and review. A caller may echo the stored
        // method and amount, but sending different ones, or any expected gross or fingerprint, is
        // rejected. An empty method with a zero amount always passes.
        if (input.MealsReviewAction == "preserve")
        {
            var existing = LoadScheduleCTaxOrganizer(year);
            if (input.MealsExpectedGrossAmount.Length != 0 || input.MealsExpectedSourceFingerprint.Length != 0
                || ((method.Length != 0 || input.MealsPreparerDeductibleAmount != 0m) && (method != existing.MealsDeductionMethod || input.MealsPreparerDeductibleAmount != existing.MealsPreparerDeductibleAmount)))
                throw new ArgumentException("Use explicit meals confirmation or clearing to change its treatment.");
            organizer.MealsDeductionMethod = existing.MealsDeductionMethod;
            organizer.MealsPreparerDeductibleAmount = existing.MealsPreparerDeductibleAmount;
            organizer.MealsReviewedGrossAmount = existing.MealsReviewedGrossAmount;
            organizer.MealsReviewedSourceFingerprint = existing.MealsReviewedSourceFingerprint;
        }
        else if (input.MealsReviewAction == "clear")
        {
            // Clear takes the empty method and zero amount straight from the input. The reviewed
            // gross and fingerprint are left as the new organizer holds them.
            if (input.MealsDeductionMethod.Length != 0 || input.MealsPreparerDeductibleAmount != 0m || input.MealsExpectedGrossAmount.Length != 0 || input.MealsExpectedSourceFingerprint.Length != 0)
                throw new ArgumentException("Clearing meals requires empty treatment and review fields.");
        }
        else if (input.MealsReviewAction == "confirm")
        {
            var meals = PhoneBusinessMeals(year);
            if (!meals.Mapped) throw new InvalidOperationException("Map the meals category before reviewing its deduction.");
            // Confirm requires the caller to have seen the current meals line: the expected gross
            // string and source fingerprint must match exactly. The confirmed gross and
            // fingerprint are then stored as the reviewed values.
            if (input.MealsExpectedGrossAmount != meals.GrossAmount || input.MealsExpectedSourceFingerprint != meals.SourceFingerprint) throw new InvalidOperationException("Meals changed. Display the current meals before confirming.");
            if (method.Length == 0) throw new ArgumentException("Choose a recognized meals treatment to confirm.");
            var gross = decimal.Parse(meals.GrossAmount, CultureInfo.InvariantCulture);
            // For example, with a gross of 800 a preparer amount of 800.00 is accepted but 800.01
            // is rejected. Any other method must send zero.
            if (method == "preparer-amount" && input.MealsPreparerDeductibleAmount > gross) throw new ArgumentException("The reviewed meals deduction cannot exceed the current gross amount.");
            if (method != "preparer-amount" && input.MealsPreparerDeductibleAmount != 0m) throw new ArgumentException("Only preparer-amount accepts an explicit deduction amount.");
            organizer.MealsReviewedGrossAmount = gross;
            organizer.MealsReviewedSourceFingerprint = meals.SourceFingerprint;
        }
        else throw new ArgumentException("Choose preserve, clear, or confirm for meals review.");
        return ComposeScheduleCTaxOrganizerSettings(organizer);
    }

    /// <summary>
    /// Null, over-length (counted in UTF-16 characters) and any control character, including tab
    /// and newline, are all rejected.
    /// </summary>
    private static void PhoneBusinessText(string? value, int limit)
    { if (value == null || value.Length > limit || value.Any(char.IsControl)) throw new ArgumentException("Business text is missing, too long, or contains control characters."); }
    /// <summary>
    /// Accepts 0 up to 999,999,999,999.99 with at most two decimal places. For example, 12.50m
    /// passes, while 1.005m rounds to 1.00, does not match, and is rejected.
    /// </summary>
    private static decimal PhoneBusinessAmount(decimal value)
    { if (value < 0 || value > 999_999_999_999.99m || decimal.Round(value, 2) != value) throw new ArgumentException("Use a nonnegative amount with at most two decimal places."); return value; }
    private static void ValidatePhoneBusinessSettingsText(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) > 8 * 1024 * 1024) throw new InvalidDataException("Business settings exceed their limit.");
        var table = OwnedCsvReader.Parse(text, false);
        // The Key and Value headers must match exactly, while duplicate headers are detected
        // regardless of case. There may be at most 16 columns and 10,000 rows.
        if (!table.Headers.Contains("Key", StringComparer.Ordinal) || !table.Headers.Contains("Value", StringComparer.Ordinal) || table.Headers.Count > 16 || table.Headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != table.Headers.Count || table.Rows.Count > 10_000) throw new InvalidDataException("Invalid business settings table.");
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in table.Rows)
        { var key = row.GetField("Key"); if (row.FieldCount != table.Headers.Count || string.IsNullOrWhiteSpace(key) || key.Length > 100 || key.Any(char.IsControl) || !keys.Add(key)) throw new InvalidDataException("Invalid or duplicate business setting identity."); }
    }
    /// <summary>
    /// Merges changes into the current settings text, or into a new Key,Value,Notes table, and
    /// returns the new text without writing it. Existing rows keep their key spelling and any other
    /// columns. Unknown keys are added as new rows with the other columns blank.
    /// </summary>
    private string ComposePhoneBusinessSettings(Dictionary<string, string> changes)
    {
        var text = DataFileExists(PhoneBusinessSettingsFile) ? ReadLocalRecordFile(PhoneBusinessSettingsFile) : "Key,Value,Notes\n"; ValidatePhoneBusinessSettingsText(text);
        // Rows are copied into header-ordered arrays, with a missing field stored as an empty
        // string.
        var table = OwnedCsvReader.Parse(text, false); var rows = table.Rows.Select(r => table.Headers.Select(h => r.GetField(h) ?? "").ToArray()).ToList();
        var keyIndex = Array.IndexOf(table.Headers.ToArray(), "Key"); var valueIndex = Array.IndexOf(table.Headers.ToArray(), "Value");
        foreach (var change in changes)
        {
            var row = rows.SingleOrDefault(r => string.Equals(r[keyIndex], change.Key, StringComparison.OrdinalIgnoreCase));
            if (row == null) { row = table.Headers.Select(_ => "").ToArray(); row[keyIndex] = change.Key; rows.Add(row); }
            row[valueIndex] = change.Value;
        }
        var builder = new StringBuilder(); builder.AppendLine(string.Join(',', table.Headers.Select(CsvEscape)));
        foreach (var row in rows) builder.AppendLine(string.Join(',', row.Select(CsvEscape)));
        // The result is validated again, so merges that push the table past the row limit or add
        // an invalid key are rejected before they become an intent. Lines end with the platform
        // newline written by AppendLine.
        var composed = builder.ToString(); ValidatePhoneBusinessSettingsText(composed); return composed;
    }
}
