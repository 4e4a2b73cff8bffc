/*
 * Checks the business settings text used for phone recovery, trims the phone's list of past
 * requests, and builds the revision strings the phone compares against. It also previews and
 * prepares set-aside zip files. Preview and prepare share one path: validate the selection, take
 * the data write lease, enter the phone journal state machine, settle pending journal intents,
 * then plan against the settled content revision. Prepare also builds the file bytes and reports
 * the plan digest. SetAsidePlanFor later rebuilds the plan from a command and rejects it unless
 * that digest still matches.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Globalization;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    private static void ValidatePhoneRecoveryBusinessSettings(string text)
    {
        // The general settings check runs before any key-specific parsing below.
        ValidatePhoneBusinessSettingsText(text);
        var file = OwnedCsvReader.Parse(text, false);
        // ToDictionary throws ArgumentException when two rows share a key differing only by case,
        // because the comparer is case-insensitive.
        var settings = file.Rows.ToDictionary(r => r.GetField("Key"), r => r.GetField("Value") ?? "",
            StringComparer.OrdinalIgnoreCase);
        int? startYear = null;
        string yearText = settings.GetValueOrDefault("BusinessStartYear", "");
        // An absent or empty year leaves startYear null rather than failing.
        if (yearText != null && yearText.Length > 0)
        {
            // NumberStyles.None accepts digits only, so "2021" parses but " 2021" and "-1" are
            // rejected.
            if (!int.TryParse(yearText, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedYear))
                throw new InvalidDataException("Recovery business start year is invalid.");
            startYear = parsedYear;
        }
        // Only success matters here; the normalized identity and the error text are both
        // discarded.
        if (!TryNormalizeScheduleCIdentity(
                settings.GetValueOrDefault("BusinessName"),
                settings.GetValueOrDefault("BusinessDescription"),
                settings.GetValueOrDefault("PrincipalBusinessCode"),
                settings.GetValueOrDefault("AccountingMethod"),
                startYear, out _, out string normalizationError))
            throw new InvalidDataException("Recovery business identity is invalid.");
        foreach (var row in file.Rows)
        {
            string key = row.GetField("Key");
            string value = row.GetField("Value") ?? "";
            string[] parts = key.Split(':');
            // Only keys of exactly three colon-separated parts are checked. The last part must
            // match one of these names exactly, with case-sensitive pattern constants.
            if (parts.Length == 3 && parts[0].Equals("TaxOrganizer", StringComparison.OrdinalIgnoreCase)
                && parts[2] is "Forms1099NecAmount" or "Forms1099MiscAmount" or "Forms1099KAmount"
                    or "MealsPreparerDeductibleAmount" or "MealsReviewedGrossAmount")
            {
                // AllowDecimalPoint permits no sign or thousands separator, so "12.50" passes but
                // "1,000" and "-5" fail.
                if (!decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                        out decimal amount) || amount < 0)
                    throw new InvalidDataException("Recovery organizer amount is invalid.");
            }
            // Any row that is not a non-blank TaxOrganizer:…Json value is skipped; other keys are
            // not validated further here.
            if (!key.StartsWith("TaxOrganizer:", StringComparison.OrdinalIgnoreCase) ||
                !key.EndsWith("Json", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(value)) continue;
            // Malformed JSON makes Parse throw JsonException, which is not wrapped in
            // InvalidDataException.
            using var document = JsonDocument.Parse(value);
            RejectDuplicateRecordProperties(document.RootElement);
            if (document.RootElement.ValueKind is not (JsonValueKind.Array or JsonValueKind.Object))
                throw new InvalidDataException("Recovery organizer JSON is invalid.");
            // The suffix is lowercased, so the Json suffix is matched case-insensitively. Unknown
            // suffixes fall through and accept any array or object.
            string suffix = parts[^1].ToLowerInvariant();
            object? recognized = suffix switch
            {
                "contractorsjson" => JsonSerializer.Deserialize(value, DataServiceCaseInsensitiveJsonContext.Default
                    .ListScheduleCContractorOrganizer),
                "vehiclesjson" => JsonSerializer.Deserialize(value, DataServiceCaseInsensitiveJsonContext.Default
                    .ListScheduleCVehicleOrganizer),
                "assetsjson" => JsonSerializer.Deserialize(value, DataServiceCaseInsensitiveJsonContext.Default
                    .ListScheduleCAssetOrganizer),
                "homeofficejson" => JsonSerializer.Deserialize(value, DataServiceCaseInsensitiveJsonContext.Default
                    .ScheduleCHomeOfficeOrganizer),
                "cogsjson" => JsonSerializer.Deserialize(value, DataServiceCaseInsensitiveJsonContext.Default
                    .ScheduleCCogsOrganizer),
                "accrualjson" => JsonSerializer.Deserialize(value, DataServiceCaseInsensitiveJsonContext.Default
                    .ScheduleCAccrualOrganizer),
                _ => document.RootElement
            };
            // Deserialization yielding null counts as missing; a shape that does not fit the
            // target type throws from the deserializer instead.
            if (recognized is null)
                throw new InvalidDataException("Recovery organizer JSON is missing.");
        }
    }

    /// <summary>
    /// Lists of 10000 or fewer receipts are returned unchanged. For example, with 10001 receipts
    /// firstKept is 9001, so indices 9001–10000 are kept. Earlier receipts are kept only if a write
    /// is still unfinished. With none unfinished, the compacted count grows by 9001, and checked
    /// turns any overflow into OverflowException.
    /// </summary>
    private static (List<T> Receipts, long CompactedRequests) CompactPhoneRequestHistory<T>(
        List<T> receipts, long compactedRequests, Func<T, bool> hasUnfinishedWrite)
    {
        if (compactedRequests < 0)
            throw new InvalidDataException("The list of past saves on this phone is damaged.");
        if (receipts.Count <= 10000) return (receipts, compactedRequests);
        int firstKept = receipts.Count - 1000;
        var retained = receipts.Where((receipt, index) => index >= firstKept || hasUnfinishedWrite(receipt)).ToList();
        return (retained, checked(compactedRequests + (receipts.Count - retained.Count)));
    }

    /// <summary>
    /// The accepted range is inclusive at both ends, and negative values are rejected.
    /// </summary>
    private static bool IsStoredCompactedCount(long value) => value is >= 0 and <= 4611686018427387903;

    /// <summary>
    /// Without compaction the content revision passes through unchanged. Otherwise the label, the
    /// revision and the total request count (receipts plus compacted, e.g. 1000 + 9001 = "10001")
    /// are serialized as a string array and hashed. So either count changing alters the result.
    /// </summary>
    private static string PhoneRequestWindowRevision(string contentRevision, int receiptCount, long compactedRequests)
    {
        if (compactedRequests == 0) return contentRevision;
        return LocalRecordHash(JsonSerializer.Serialize(new[]
        {
            "phone-request-window-v1", contentRevision,
            checked(receiptCount + compactedRequests).ToString(CultureInfo.InvariantCulture)
        }, LocalRecordStorageJsonContext.Default.StringArray));
    }

    /// <summary>
    /// Pairs the journal's request window with the current records revision for the phone.
    /// </summary>
    private string LocalRecordsClientRevision(Guid householdId) =>
        LocalRecordsClientRevision(ReadLocalRecordJournal(householdId), LocalRecordsRevision(householdId, null, null));

    private static string LocalRecordsClientRevision(LocalRecordJournal journal, string contentRevision) =>
        PhoneRequestWindowRevision(contentRevision, journal.Receipts.Count, journal.CompactedRequests);

    /// <summary>
    /// Same pairing as the records variant, but over the capture journal and capture revision.
    /// </summary>
    private string LocalCaptureClientRevision(Guid householdId) =>
        LocalCaptureClientRevision(ReadCaptureJournal(householdId), LocalCaptureRevision(householdId, null, null));

    private static string LocalCaptureClientRevision(LocalCaptureJournal journal, string contentRevision) =>
        PhoneRequestWindowRevision(contentRevision, journal.Receipts.Count, journal.CompactedRequests);

    /// <summary>
    /// The budget revision takes only the household, unlike the other two.
    /// </summary>
    private string LocalBudgetClientRevision(Guid householdId) =>
        LocalBudgetClientRevision(ReadLocalBudgetJournal(householdId), LocalBudgetRevision(householdId));

    private static string LocalBudgetClientRevision(LocalBudgetJournal journal, string contentRevision) =>
        PhoneRequestWindowRevision(contentRevision, journal.Receipts.Count, journal.CompactedRequests);

    /// <summary>
    /// Returns counts and the journal revision only; no file is built. The selection is validated
    /// before the household check, so a bad kind or account ID is reported first.
    /// </summary>
    public PhoneSetAsidePreview PreviewPhoneSetAside(Guid householdId, string kind, string throughDate,
        int accountId)
    {
        var date = ValidatePhoneSetAsideSelection(kind, throughDate, accountId);
        if (householdId == Guid.Empty) throw new ArgumentException("Invalid household.");
        using var writeLease = AcquireDataWriteLease(null);
        using var _ = EnterPhoneJournalStateMachine();
        // Settling must precede planning so the plan sees recovered intents and the settled
        // content revision.
        var (contentRevision, journalRevision) = SettleForPhoneSetAside(householdId, kind);
        var plan = PlanPhoneSetAside(householdId, kind, date, accountId, contentRevision);
        return new PhoneSetAsidePreview(householdId, kind, throughDate, accountId, journalRevision,
            plan.ItemCount, plan.RemainingCount, plan.ClosesThrough);
    }

    public PhoneSetAsideSnapshot PreparePhoneSetAside(Guid householdId, string kind, string throughDate,
        int accountId)
    {
        var date = ValidatePhoneSetAsideSelection(kind, throughDate, accountId);
        if (householdId == Guid.Empty) throw new ArgumentException("Invalid household.");
        using var writeLease = AcquireDataWriteLease(null);
        using var _ = EnterPhoneJournalStateMachine();
        var (contentRevision, journalRevision) = SettleForPhoneSetAside(householdId, kind);
        var plan = PlanPhoneSetAside(householdId, kind, date, accountId, contentRevision);
        byte[] bytes = BuildPhoneSetAsideFile(kind, date, plan);
        // Account files name the account ID and other kinds name the kind. throughDate appears
        // verbatim, having already parsed as a local date.
        string fileName = kind == "account"
            ? $"BrimeMex-set-aside-account-{accountId.ToString(CultureInfo.InvariantCulture)}-through-{throughDate}.zip"
            : $"BrimeMex-set-aside-{kind}-through-{throughDate}.zip";
        var info = new PhoneSetAsideInfo(householdId, kind, throughDate, accountId, journalRevision,
            plan.ItemCount, plan.RemainingCount, plan.Digest, fileName, "application/zip", bytes.LongLength,
            plan.ClosesThrough);
        return new PhoneSetAsideSnapshot(bytes, info);
    }

    /// <summary>
    /// Returns the content revision used for planning and the client revision that includes the
    /// request window.
    /// </summary>
    private (string ContentRevision, string JournalRevision) SettleForPhoneSetAside(Guid householdId, string kind)
    {
        // Capture kinds recover the record and budget journals before the capture journal and its
        // attachments.
        if (IsPhoneCaptureSetAside(kind))
        {
            RequireLocalCaptureRecords(householdId);
            RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
            RecoverLocalBudgetIntent(ReadLocalBudgetJournal(householdId));
            RecoverCaptureJournalAndReconcileAttachments(householdId);
            return (LocalCaptureRevision(householdId, null, null), LocalCaptureClientRevision(householdId));
        }

        RequireLocalRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        SettlePhonePreparationDependencies(householdId);
        return (LocalRecordsRevision(householdId, null, null), LocalRecordsClientRevision(householdId));
    }

    private PhoneSetAsidePlan SetAsidePlanFor(LocalRecordCommand command, string contentRevision)
    {
        // "accounts.setAside" maps to "account"; otherwise the text before the first dot is the
        // kind, e.g. "notes.setAside" → "notes". An operation with no dot makes the range throw.
        string kind = command.Operation == "accounts.setAside"
            ? "account" : command.Operation[..command.Operation.IndexOf('.')];
        var date = ValidatePhoneSetAsideSelection(kind, command.Date, command.AccountId);
        var plan = PlanPhoneSetAside(command.HouseholdId, kind, date, command.AccountId, contentRevision);
        // An ordinal digest comparison ensures the file prepared earlier still describes the same
        // items after later changes.
        if (!string.Equals(plan.Digest, command.SetAsideDigest, StringComparison.Ordinal))
            throw new InvalidOperationException("The set-aside file does not match these items. Prepare it again.");
        return plan;
    }

    private static bool IsPhoneCaptureSetAside(string kind) =>
        kind is "notes" or "mileage" or "receipts";

    private static DateTime ValidatePhoneSetAsideSelection(string kind, string throughDate, int accountId)
    {
        // Capture kinds require account 0, transactions allow 0 or more, and balances or account
        // need a positive ID. Unknown kinds pass this check and are rejected below.
        if (kind is "notes" or "mileage" or "receipts" ? accountId != 0
            : kind is "transactions" ? accountId < 0
            : kind is "balances" or "account" && accountId <= 0)
        {
            throw new ArgumentException("Invalid account ID.");
        }

        return kind is "notes" or "mileage" or "receipts" or "balances" or "account" or "transactions"
            ? ParseLocalDate(throughDate) : throw new ArgumentException("Unsupported set-aside kind.");
    }
}
