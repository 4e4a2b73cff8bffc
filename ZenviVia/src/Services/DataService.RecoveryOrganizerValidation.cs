/*
 * Validates recovery data supplied from a phone host and throws InvalidDataException at the first
 * problem. It covers three capture CSV tables, three account CSV tables and tax organizer settings
 * stored as Key/Value CSV rows. The account tables are checked in order, because balance and
 * transaction rows may only name accounts collected from the first table. Each JSON organizer
 * value is deserialized, passed through its Clean* normalizer and serialized again. The result is
 * compared element by element with the supplied JSON, so any value that cleaning would change or
 * drop is rejected. Scalar organizer fields are rebuilt into a ScheduleCTaxOrganizer, recomposed,
 * and compared in the same way.
 */
using ZenviVia.Core;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Expects exactly three capture texts in a fixed order, and the index j selects that table's
    /// row in required. An empty text means the table is absent and is skipped.
    /// </summary>
    private static void ValidatePhoneRecoveryCaptureRows(string[] texts)
    {
        if (texts.Length != 3) throw new InvalidDataException("Capture recovery member count is invalid.");
        // In each list the first name is the ID column and the second is the date column; both are
        // used by position below.
        string[][] required = [["Id", "Date", "Text"],["Id", "Date", "StartLocation", "EndLocation", "Purpose", "Miles"],["Id", "Date", "Vendor", "AttachmentFileName", "ContentType", "SizeBytes"]];
        for (int j = 0; j < texts.Length; j++)
        {
            if (texts[j].Length == 0) continue;
            // Headers must be non-empty, distinct under ordinal comparison and include every
            // required name; extra columns are accepted.
            var table = OwnedCsvReader.Parse(texts[j]); if (table.Headers.Count == 0 || table.Headers.Distinct(StringComparer.Ordinal).Count() != table.Headers.Count || required[j].Any(name => !table.Headers.Contains(name, StringComparer.Ordinal))) throw new InvalidDataException("Recovery capture record headers are invalid.");
            var seen = new HashSet<int>();
            foreach (var row in table.Rows)
            {
                if (row.FieldCount != table.Headers.Count) throw new InvalidDataException("Recovery capture record row is incomplete.");
                // NumberStyles.None rejects signs, spaces and separators, so "+5", " 5" or "1,000"
                // fail. IDs must be positive and unique within one table, but may repeat across
                // tables.
                if (!int.TryParse(row.GetField(required[j][0]), NumberStyles.None, CultureInfo.InvariantCulture, out int id) || id <= 0 || !seen.Add(id)) throw new InvalidDataException("Recovery capture record ID is invalid or duplicated.");
                // Every table's date is parsed, but only the table at index 1 passes the result on
                // for a further check.
                var date = ParseLocalDate(row.GetField(required[j][1]) ?? "");
                if (j == 1) RequireSupportedMileageYear(date);
                if (j == 2)
                {
                    var name = row.GetField("AttachmentFileName") ?? "";
                    var contentType = row.GetField("ContentType") ?? "";
                    var size = row.GetField("SizeBytes") ?? "";
                    // Attachment fields are all or nothing. With a file name, the content type
                    // must be a known key, the name must be canonical for this ID and type, and
                    // the size must be 1 to 15,728,640 bytes (15 MiB). Without a name, the type
                    // and size must both be blank.
                    if (name.Length > 0)
                    {
                        if (!ReceiptAttachmentExtensionsByContentType.ContainsKey(contentType)) throw new InvalidDataException("Recovery capture attachment content type is invalid.");
                        RequireCanonicalReceiptAttachmentFileName(name, id, contentType);
                        if (!long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out long bytes) || bytes < 1 || bytes > 15 * 1024 * 1024) throw new InvalidDataException("Recovery capture attachment size is invalid.");
                    }
                    else if (contentType.Length > 0 || size.Length > 0) throw new InvalidDataException("Recovery capture attachment metadata without an attachment is invalid.");
                }
            }
        }
    }

    private static void ValidatePhoneRecoveryRows(string[] texts)
    {
        // Every text is parsed up front, including empty ones, which the loop then skips.
        var tables = texts.Select(t => OwnedCsvReader.Parse(t)).ToArray();
        string[][] required = [["AccountId", "AccountName"],["BalanceId", "AccountId", "AsOfDate", "Balance"],["TransactionId", "AccountId", "Date", "Amount"]];
        // Holds account IDs from table 0 only. If the account text is empty, any balance or
        // transaction row fails the lookup below.
        var accounts = new HashSet<int>();
        for (int j = 0; j < tables.Length; j++)
        {
            if (texts[j].Length == 0) continue;
            var table = tables[j];
            if (table.Headers.Count == 0 || table.Headers.Distinct(StringComparer.Ordinal).Count() != table.Headers.Count || required[j].Any(name => !table.Headers.Contains(name, StringComparer.Ordinal))) throw new InvalidDataException("Recovery record headers are invalid.");
            var seen = new HashSet<int>();
            foreach (var row in table.Rows)
            {
                if (row.FieldCount != table.Headers.Count) throw new InvalidDataException("Recovery record row is incomplete.");
                // Local helper bound to the current row; it applies the same strict
                // positive-integer rule to any named column.
                int Id(string name)
                {
                    if (!int.TryParse(row.GetField(name), NumberStyles.None, CultureInfo.InvariantCulture, out int id) || id <= 0) throw new InvalidDataException("Recovery record ID is invalid.");
                    return id;
                }
                // Checks uniqueness of the table's own ID column. For table 0 that column is
                // AccountId, so the same value is parsed again on the next line.
                if (!seen.Add(Id(required[j][0]))) throw new InvalidDataException("Recovery record IDs are duplicated.");
                int accountId = Id("AccountId");
                if (j == 0) accounts.Add(accountId);
                else
                {
                    if (!accounts.Contains(accountId)) throw new InvalidDataException("Recovery record account is missing.");
                    // Indices 2 and 3 of required are the date and amount columns. The parsed
                    // values are discarded, so these calls only serve as checks.
                    ParseLocalDate(row.GetField(required[j][2]) ?? "");
                    ParseLocalAmount(row.GetField(required[j][3]) ?? "");
                }
            }
        }
        // Counts distinct account IDs, and only after every table has been read.
        if (accounts.Count > 100) throw new InvalidDataException("Too many accounts for this phone host.");
    }

    /// <summary>
    /// assetIds lists the asset IDs that the assets organizer entries may reference.
    /// </summary>
    private static void ValidatePhoneRecoveryOrganizerLinks(string businessSettingsText, HashSet<int> assetIds)
    {
        if (businessSettingsText.Length == 0) return;
        ValidatePhoneRecoveryBusinessSettings(businessSettingsText);
        // Keys are matched case-insensitively, so organizer keys below are recognized in any
        // casing.
        var values = OwnedCsvReader.Parse(businessSettingsText, false).Rows.ToDictionary(r => r.GetField("Key"), r => r.GetField("Value") ?? "", StringComparer.OrdinalIgnoreCase);
        var years = new HashSet<int>();
        foreach (var pair in values)
        {
            // Only keys of the form TaxOrganizer:year:field are considered; for example
            // "TaxOrganizer:2024:CogsJson" yields field "cogsjson".
            var parts = pair.Key.Split(':');
            if (parts.Length != 3 || !parts[0].Equals("TaxOrganizer", StringComparison.OrdinalIgnoreCase)) continue;
            string field = parts[2].ToLowerInvariant();
            bool recovered = field is "contractorsjson" or "vehiclesjson" or "assetsjson" or "homeofficejson" or "cogsjson" or "accrualjson" or "returnhandoffjson";
            bool recoveredScalar = RecoveryScalarOrganizerFields.Contains(field);
            if (!recovered && !recoveredScalar) continue;
            // The round-trip comparison rejects forms such as "02024" that int.TryParse would
            // accept. The year is recorded for scalar fields too, so scalar validation runs for
            // every year that has any recognized field.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int year) || year is < 1900 or > 2199 || parts[1] != year.ToString(CultureInfo.InvariantCulture)) throw new InvalidDataException("Recovery organizer year is invalid.");
            years.Add(year);
            // Blank JSON values are allowed, and scalar fields carry no JSON, so neither is parsed
            // here.
            if (!recovered || string.IsNullOrWhiteSpace(pair.Value)) continue;
            using var document = JsonDocument.Parse(pair.Value);
            // Rejects names that differ only by case on the raw document, because the
            // case-insensitive deserializer would otherwise merge them into one property.
            RejectRecoveryOrganizerDuplicates(document.RootElement);
            switch (field)
            {
                case "contractorsjson":
                    // Each list lambda checks identities before cleaning. Contractors are keyed by
                    // VendorKey, case-insensitively.
                    ValidateRecoveryOrganizerJson(pair.Value, DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCContractorOrganizer, items =>
                    {
                        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var item in items)
                        {
                            if (item is null || string.IsNullOrWhiteSpace(item.VendorName) || !identities.Add(VendorKey(item.VendorName))) throw new InvalidDataException("Recovery contractor identity is missing or duplicated.");
                        }
                        return items.Select(CleanContractor).ToList();
                    });
                    break;
                case "vehiclesjson":
                    ValidateRecoveryOrganizerJson(pair.Value, DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCVehicleOrganizer, items =>
                    {
                        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var item in items)
                        {
                            // Vehicle IDs are trimmed and compared case-insensitively, so " A1"
                            // and "a1" count as duplicates.
                            if (item is null || string.IsNullOrWhiteSpace(item.Id) || !identities.Add(item.Id.Trim())) throw new InvalidDataException("Recovery vehicle identity is missing or duplicated.");
                        }
                        return items.Select(item => CleanVehicle(item, generateId: false)).ToList();
                    });
                    break;
                case "assetsjson":
                    ValidateRecoveryOrganizerJson(pair.Value, DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCAssetOrganizer, items =>
                    {
                        var identities = new HashSet<int>();
                        foreach (var item in items)
                        {
                            // Each asset entry must reference an ID in assetIds and appear at most
                            // once.
                            if (item is null || item.AssetId <= 0 || !assetIds.Contains(item.AssetId) || !identities.Add(item.AssetId)) throw new InvalidDataException("Recovery asset organizer identity is missing or duplicated.");
                        }
                        return items.Select(CleanAsset).ToList();
                    });
                    break;
                case "homeofficejson":
                    ValidateRecoveryOrganizerJson(pair.Value, DataServiceCaseInsensitiveJsonContext.Default.ScheduleCHomeOfficeOrganizer, CleanHomeOffice);
                    break;
                case "cogsjson":
                    ValidateRecoveryOrganizerJson(pair.Value, DataServiceCaseInsensitiveJsonContext.Default.ScheduleCCogsOrganizer, CleanCogs);
                    break;
                case "accrualjson":
                    ValidateRecoveryOrganizerJson(pair.Value, DataServiceCaseInsensitiveJsonContext.Default.ScheduleCAccrualOrganizer, CleanAccrual);
                    break;
                case "returnhandoffjson":
                    // The handoff cleaner receives the year taken from the settings key.
                    ValidateRecoveryOrganizerJson(pair.Value, DataServiceCaseInsensitiveJsonContext.Default.ScheduleCReturnHandoff, item => CleanReturnHandoff(item, year));
                    break;
            }
        }
        // Scalar checks run once per year found among the recognized keys.
        foreach (var year in years)
        {
            ValidateRecoveryScalarOrganizer(values, year);
        }
    }

    /// <summary>
    /// The raw text is parsed a second time as a JsonDocument so that the original shape can be
    /// compared with the cleaned element.
    /// </summary>
    private static void ValidateRecoveryOrganizerJson<T>(string raw, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, Func<T, T> clean) where T : class
    {
        // A body of literal null is rejected.
        var value = JsonSerializer.Deserialize(raw, typeInfo) ?? throw new InvalidDataException("Recovery organizer body is null.");
        using var document = JsonDocument.Parse(raw);
        var cleaned = JsonSerializer.SerializeToElement(clean(value), typeInfo);
        ValidateRecoveryOrganizerSuppliedFacts(document.RootElement, cleaned);
    }

    /// <summary>
    /// Walks the supplied and cleaned trees in parallel. field carries the nearest property name so
    /// that strings under keys ending in "Date" are compared as dates; array elements get an empty
    /// field and are compared as text.
    /// </summary>
    private static void ValidateRecoveryOrganizerSuppliedFacts(JsonElement supplied, JsonElement clean, string field = "")
    {
        if (supplied.ValueKind != clean.ValueKind) throw new InvalidDataException("Recovery organizer field has an unsupported type.");
        switch (supplied.ValueKind)
        {
            case JsonValueKind.Object:
                // Supplied properties that are missing from the cleaned output are skipped, so
                // unknown keys pass; names are matched case-insensitively.
                var cleanValues = clean.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                foreach (var property in supplied.EnumerateObject())
                    if (cleanValues.TryGetValue(property.Name, out var cleanProperty)) ValidateRecoveryOrganizerSuppliedFacts(property.Value, cleanProperty, property.Name);
                break;
            case JsonValueKind.Array:
                // Arrays must keep their length, so a cleaner that drops rows fails. 10000 matches
                // the cap used by the duplicate check.
                if (supplied.GetArrayLength() > 10000 || supplied.GetArrayLength() != clean.GetArrayLength()) throw new InvalidDataException("Recovery organizer list exceeds its limit or loses rows.");
                for (int j = 0; j < supplied.GetArrayLength(); j++) ValidateRecoveryOrganizerSuppliedFacts(supplied[j], clean[j]);
                break;
            case JsonValueKind.Number:
                // Compared as decimals, so 1.50 and 1.5 are equal. The value must lie within
                // ±999,999,999.99, and numbers that do not fit a decimal fail TryGetDecimal.
                if (!supplied.TryGetDecimal(out decimal suppliedAmount) || !clean.TryGetDecimal(out decimal cleanAmount) || suppliedAmount != cleanAmount || suppliedAmount < -999999999.99m || suppliedAmount > 999999999.99m)
                    throw new InvalidDataException("Recovery organizer amount is invalid or would be changed.");
                break;
            case JsonValueKind.String:
                var text = supplied.GetString()!; var normal = clean.GetString()!;
                if (field.EndsWith("Date", StringComparison.OrdinalIgnoreCase))
                {
                    // Compared by DateTime value, so "2024-03-01" and "2024-03-01T00:00:00" are
                    // equal; only the supplied year is range-checked.
                    if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var suppliedDate) || !DateTime.TryParse(normal, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var cleanDate) || suppliedDate.Year is < 1900 or > 2199 || suppliedDate != cleanDate)
                        throw new InvalidDataException("Recovery organizer date is invalid or would be changed.");
                }
                else if (!text.Trim().Equals(normal.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Recovery organizer answer is unsupported or would be discarded.");
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
            // The kind check at the top has already matched these, and they carry no further
            // value, so an equal kind means an equal value.
            case JsonValueKind.Null:
                break;
            default: throw new InvalidDataException("Recovery organizer field is invalid.");
        }
    }

    /// <summary>
    /// Property names are compared case-insensitively, so "Amount" and "amount" in one object are
    /// treated as duplicates. The check recurses through nested objects and arrays.
    /// </summary>
    private static void RejectRecoveryOrganizerDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Recovery organizer properties are ambiguous.");
                RejectRecoveryOrganizerDuplicates(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            if (value.GetArrayLength() > 10000) throw new InvalidDataException("Recovery organizer list exceeds its limit.");
            foreach (var item in value.EnumerateArray()) RejectRecoveryOrganizerDuplicates(item);
        }
    }

    /// <summary>
    /// Rebuilds the organizer for one year from the settings and recomposes it. Every supplied,
    /// non-blank scalar field must then equal its composed form.
    /// </summary>
    private static void ValidateRecoveryScalarOrganizer(Dictionary<string, string> settings, int year)
    {
        // A missing key reads as an empty string.
        string Read(string name) => settings.GetValueOrDefault(TaxOrganizerKey(year, name), "");
        decimal Amount(string name)
        {
            string raw = Read(name); if (string.IsNullOrWhiteSpace(raw)) return 0m;
            // AllowDecimalPoint alone rejects signs, thousands separators and exponents, so "-5"
            // and "1,000" fail; a blank value counts as 0.
            if (!decimal.TryParse(raw, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value) || value is < 0 or > 999999999.99m) throw new InvalidDataException("Recovery scalar organizer amount is invalid.");
            return value;
        }
        var organizer = new ScheduleCTaxOrganizer { Year = year, EntityTaxTreatment = Read("EntityTaxTreatment"), DistinctBusinessScope = Read("DistinctBusinessScope"), AddressLine1 = Read("AddressLine1"), City = Read("City"), State = Read("State"), PostalCode = Read("PostalCode"), EinHandling = Read("EinHandling"), MaterialParticipation = Read("MaterialParticipation"), Payments1099Required = Read("Payments1099Required"), Payments1099Filed = Read("Payments1099Filed"), AllIncomeRecorded = Read("AllIncomeRecorded"), ReceivedFormsReconciled = Read("ReceivedFormsReconciled"), ProcessorGrossRecorded = Read("ProcessorGrossRecorded"), Forms1099NecAmount = Amount("Forms1099NecAmount"), Forms1099MiscAmount = Amount("Forms1099MiscAmount"), Forms1099KAmount = Amount("Forms1099KAmount"), HasInventory = Read("HasInventory"), HasEmployees = Read("HasEmployees"), HasMultiStateActivity = Read("HasMultiStateActivity"), AtRiskStatus = Read("AtRiskStatus"), MealsDeductionMethod = Read("MealsDeductionMethod"), MealsPreparerDeductibleAmount = Amount("MealsPreparerDeductibleAmount"), MealsReviewedGrossAmount = Amount("MealsReviewedGrossAmount"), MealsReviewedSourceFingerprint = Read("MealsReviewedSourceFingerprint") };
        var expected = ComposeScheduleCTaxOrganizerSettings(organizer);
        foreach (string field in RecoveryScalarOrganizerFields)
        {
            string key = TaxOrganizerKey(year, field);
            // Absent or blank fields are not compared.
            if (!settings.TryGetValue(key, out string? raw) || string.IsNullOrWhiteSpace(raw)) continue;
            string normalized = expected.GetValueOrDefault(key, "");
            // Amount fields are compared numerically, so a supplied "12.5" matches a composed
            // "12.50". Other fields must match as text after trimming and ignoring case.
            if (field.EndsWith("amount", StringComparison.OrdinalIgnoreCase))
            {
                if (!decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal expectedAmount) || Amount(field) != expectedAmount)
                    throw new InvalidDataException("Recovery scalar amount would be changed.");
            }
            else if (!raw.Trim().Equals(normalized.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Recovery scalar organizer answer is unsupported.");
        }
        // A non-empty fingerprint is trimmed and upper-cased before IsLocalHash checks it.
        if (organizer.MealsReviewedSourceFingerprint.Length > 0 && organizer.MealsReviewedSourceFingerprint.Trim().ToUpperInvariant() is var hash && !IsLocalHash(hash)) throw new InvalidDataException("Recovery meals source fingerprint is invalid.");
    }
}
