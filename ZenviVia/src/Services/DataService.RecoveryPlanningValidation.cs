/*
 * Validates the business-planning and budget files that travel with a phone recovery, whether they
 * come from local data files (InspectPhoneRecoveryPlanning) or from a recovery archive
 * (ValidatePhoneRecoveryPlanningArchive). Both paths build slot-indexed presence and content
 * arrays and run the same pack-member checks over them. They then check category references,
 * categories and business settings, and finally check budget rows against the budget request
 * journal. The local path tolerates a pending budget request; the archive path rejects one.
 * PhoneRecoveryRecordCommitment hashes the same slots together with a record revision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Works on fixed slot indexes: 0 supplies category names, 3 organizer links, 4 Schedule C
    /// mappings, 5 assets, 6 contractor payments and 7 tax context. Slot 0 is read without checking
    /// its presence flag and only serves as a lookup. The asset ids gathered from slot 5 feed the
    /// organizer-link check, so slot 3 must stay last.
    /// </summary>
    private static void ValidatePhoneRecoveryPackMembers(bool[] present, string[] content)
    {
        // Every later access uses a fixed index, so a short array would otherwise fail with an
        // index error instead of a data error.
        if (present.Length != 8 || content.Length != 8)
        {
            throw new InvalidDataException("Incomplete recovery extension inventory.");
        }
        if (present[7]) ParsePhoneTaxContextText(content[7]);
        if (present[4])
        {
            OwnedCsvTable mappings = StrictRecoveryBusinessTable(
                content[4], "CategoryId", "ScheduleCLine", "LineLabel", "Section", "CategoryName");
            // ToDictionary throws on a repeated CategoryId key, including two rows whose id is
            // missing and so both map to "".
            Dictionary<string, string> categoryNames = OwnedCsvReader.Parse(content[0], true).Rows
                .ToDictionary(r => r.GetField("CategoryId") ?? "",
                              r => r.GetField("Name") ?? "", StringComparer.Ordinal);
            HashSet<int> mappedCategoryIds = new();
            foreach (OwnedCsvRow mapping in mappings.Rows)
            {
                // Rejects a second mapping for the same category through the shared set.
                int mappedCategoryId = RecoveryPositiveId(mapping.GetField("CategoryId"), mappedCategoryIds);
                // RecoveryPositiveId has already required canonical digits, so "7" matches only
                // the key "7" and never "07".
                if (!categoryNames.ContainsKey(mappedCategoryId.ToString(CultureInfo.InvariantCulture)))
                {
                    throw new InvalidDataException("Recovery Schedule C mapping category is missing or ambiguous.");
                }
                string line = mapping.GetField("ScheduleCLine") ?? "";
                string label = mapping.GetField("LineLabel") ?? "";
                // Notes is not a required header, so a null field falls back to empty.
                string notes = mapping.GetField("Notes") ?? "";
                // A mapping passes if any one of the three catalog years resolves the line, label
                // and notes triple.
                if (!new[] { 2024, 2025, 2026 }.Any(year => ScheduleCLineCatalog.TryResolveMappedLine(
                        year, line, label, notes, out _)))
                {
                    throw new InvalidDataException("Recovery Schedule C mapping has no supported canonical meaning.");
                }
            }
        }
        // Stays empty when slot 5 is absent, so the organizer check then sees no known assets.
        HashSet<int> assetIds = new();
        if (present[5])
        {
            foreach (OwnedCsvRow asset in StrictRecoveryBusinessTable(content[5], "AssetId",
                "AcquiredDate", "Description", "Cost", "Method", "DisposedDate").Rows)
            {
                RecoveryPositiveId(asset.GetField("AssetId"), assetIds);
                DateTime acquired = RecoveryBusinessDate(asset.GetField("AcquiredDate"));
                string? disposed = asset.GetField("DisposedDate");
                // An empty DisposedDate is accepted, and so is a disposal on the acquisition day;
                // only a strictly earlier date fails.
                if (!string.IsNullOrEmpty(disposed) && RecoveryBusinessDate(disposed) < acquired)
                    throw new InvalidDataException("Recovery asset disposition precedes acquisition.");
                // Only the format and range of Cost are checked; the parsed value is discarded.
                RecoveryBusinessAmount(asset.GetField("Cost"));
                string description = asset.GetField("Description") ?? "";
                string method = asset.GetField("Method") ?? "";
                if (string.IsNullOrWhiteSpace(description) || method is not ("Section179" or "MACRS5" or "MACRS7"))
                    throw new InvalidDataException("Recovery asset facts are unsupported.");
                // VehicleClass is not a required header; an empty value passes the list below.
                string vehicleClass = asset.GetField("VehicleClass") ?? "";
                if (vehicleClass is not ("" or "None" or DeclaredNotVehicleClass or "PassengerAuto" or "HeavySuv" or "HeavyTruckVan"))
                    throw new InvalidDataException("Recovery asset facts are unsupported.");
                string usage = asset.GetField("BusinessUsePct") ?? "";
                // The percentage is optional; both 0 and 100 are accepted. NumberStyles.Number
                // admits a sign, so "-5" parses and then fails the range test.
                if (usage.Length > 0 && (!decimal.TryParse(usage, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out decimal percent) || percent < 0 || percent > 100))
                    throw new InvalidDataException("Recovery asset business-use percentage is invalid.");
            }
        }
        if (present[6])
        {
            OwnedCsvTable payments = StrictRecoveryBusinessTable(content[6], "Date",
                "Vendor", "Amount", "Purpose", "Notes");
            HashSet<int> paymentIds = new();
            foreach (OwnedCsvRow payment in payments.Rows)
            {
                // The Id column is optional, but when the header exists every row must carry a
                // distinct positive id.
                if (payments.Headers.Contains("Id"))
                    RecoveryPositiveId(payment.GetField("Id"), paymentIds);
                RecoveryBusinessDate(payment.GetField("Date"));
                RecoveryBusinessAmount(payment.GetField("Amount"));
                if (string.IsNullOrWhiteSpace(payment.GetField("Vendor")))
                    throw new InvalidDataException("Recovery contractor payment lacks its vendor.");
            }
        }
        // Runs after the asset loop so the link check receives the complete asset id set.
        if (present[3]) ValidatePhoneRecoveryOrganizerLinks(content[3], assetIds);
    }

    /// <summary>
    /// For example, "12" returns 12, while "012" fails the round-trip comparison, "+12" fails
    /// NumberStyles.None, "0" fails the positivity test, and a repeated "12" fails seen.Add.
    /// Because of the short-circuit, an invalid id never enters the set.
    /// </summary>
    private static int RecoveryPositiveId(string? text, HashSet<int> seen)
    {
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int id) ||
            id <= 0 || id.ToString(CultureInfo.InvariantCulture) != text || !seen.Add(id))
            throw new InvalidDataException("Recovery business identity is invalid or duplicated.");
        return id;
    }

    private static DateTime RecoveryBusinessDate(string? value)
    {
        // The exact pattern rejects "2025-3-1" and impossible dates such as "2025-02-30".
        if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime date))
            throw new InvalidDataException("Recovery business date is invalid.");
        return date;
    }

    private static decimal RecoveryBusinessAmount(string? value)
    {
        // Strips dollar signs, commas and tildes first, so "~$1,234.50" parses as 1234.50.
        string cleaned = (value ?? "").Replace("$", "")
            .Replace(",", "").Replace("~", "").Trim();
        // NumberStyles.Any also admits parentheses and exponents: "(5)" becomes -5 and is
        // rejected, while "1e3" becomes 1000 and passes. A value such as 12.345 fails the
        // two-decimal test, but 12.30 passes.
        if (!decimal.TryParse(cleaned, NumberStyles.Any,
                CultureInfo.InvariantCulture, out decimal amount) ||
            amount < 0 || amount > 999_999_999_999.99m || decimal.Round(amount, 2) != amount)
            throw new InvalidDataException("Recovery business amount is invalid.");
        return amount;
    }

    private static OwnedCsvTable StrictRecoveryBusinessTable(string text, params string[] required)
    {
        // The 2 MiB limit is measured in UTF-8 bytes, not characters.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 2097152)
        {
            throw new InvalidDataException("Recovery business table exceeds its limit.");
        }
        // The quote syntax is checked before parsing, so malformed quoting is rejected no matter
        // how OwnedCsvReader would treat it.
        ValidateRecoveryBusinessCsvSyntax(text);

        // Empty text skips the required-header check and is parsed without a header row.
        return text.Length == 0
            ? OwnedCsvReader.Parse(text, false)
            : RecoveryPlanningTable(text, required);
    }

    /// <summary>
    /// The scan skips a leading BOM and allows '#' comment lines only before the first data line.
    /// Each field is either quoted, with "" as an escaped quote and optional surrounding spaces, or
    /// unquoted and free of quote characters. For example, a,"b""c" ,d passes, while a,b"c and "x"y
    /// both fail.
    /// </summary>
    private static void ValidateRecoveryBusinessCsvSyntax(string text)
    {
        int i = text.StartsWith('\uFEFF') ? 1 : 0;
        bool firstLine = true;
        while (i < text.Length)
        {
            // Blank lines and stray line terminators between records are skipped.
            if (text[i] is '\n' or '\r') SkipTaxNewline(text, ref i);
            else if (firstLine && text[i] == '#')
            {
                while (i < text.Length && text[i] is not '\n' and not '\r') i++;
            }
            else
            {
                // After the first data line, a later line starting with '#' is scanned as data.
                firstLine = false;
                while (true)
                {
                    while (i < text.Length && text[i] == ' ') i++;
                    if (i < text.Length && text[i] == '"')
                    {
                        i++;
                        bool foundClosing = false;
                        while (i < text.Length)
                        {
                            // A quoted field may span line breaks because only quote characters
                            // end it.
                            if (text[i++] == '"')
                            {
                                // A doubled quote is an escaped quote, so the scan stays inside
                                // the field.
                                if (i < text.Length && text[i] == '"') i++;
                                else
                                {
                                    foundClosing = true;
                                    break;
                                }
                            }
                        }
                        if (!foundClosing)
                        {
                            throw new InvalidDataException("Recovery business CSV quote is incomplete.");
                        }
                        while (i < text.Length && text[i] == ' ') i++;
                        if (i < text.Length && text[i] is not '\n' and not '\r' and not ',')
                        {
                            throw new InvalidDataException("Recovery business CSV quote is malformed.");
                        }
                    }
                    else
                    {
                        while (i < text.Length && text[i] is not '\n' and not '\r' and not ',')
                        {
                            if (text[i++] == '"')
                            {
                                throw new InvalidDataException("Recovery business CSV quote is malformed.");
                            }
                        }
                    }
                    // A newline or the end of text ends the record; a comma starts another field,
                    // so a trailing comma yields an empty last field.
                    if (i >= text.Length || text[i] != ',')
                    {
                        break;
                    }
                    i++;
                }
                // Consumes the terminator of the finished record before the next line is scanned.
                SkipTaxNewline(text, ref i);
            }
        }
    }

    /// <summary>
    /// With no slot present the bare revision is returned. Otherwise the hash covers a versioned
    /// tag, the revision, and a name, present/absent marker and content triple for each slot, so an
    /// absent file and a present empty file commit differently.
    /// </summary>
    private static string PhoneRecoveryRecordCommitment(string recordRevision, bool[] present, string[] content)
    {
        if (!present.Any(p => p))
            return recordRevision;
        return LocalRecordHash(JsonSerializer.Serialize(new[] { "phone-recovery-planning-v3", recordRevision }
            .Concat(present.SelectMany((p, i) => new[] {
                PhoneRecoveryPlanningNames[i], p ? "present" : "absent", content[i] })).ToArray(),
            LocalRecordStorageJsonContext.Default.StringArray));
    }

    /// <summary>
    /// Reads presence and content in PhoneRecoveryPlanningNames order, matching the slot indexes
    /// used in validation.
    /// </summary>
    private string PhoneRecoveryRecordCommitment(string recordRevision)
    {
        return PhoneRecoveryRecordCommitment(recordRevision,
            PhoneRecoveryPlanningNames.Select(DataFileExists).ToArray(),
            PhoneRecoveryPlanningNames.Select(ReadLocalRecordFile).ToArray());
    }

    /// <summary>
    /// Including the household id means identical budget content under another household yields a
    /// different revision.
    /// </summary>
    private static string LocalBudgetRevisionFromContent(Guid householdId, string content) =>
        LocalRecordHash(JsonSerializer.Serialize(
            new[] { "local-budget-v1", householdId.ToString("D"), content },
            LocalRecordStorageJsonContext.Default.StringArray));

    private static LocalBudgetJournal ParsePhoneRecoveryBudgetJournal(Guid householdId, string text)
    {
        // System.Text.Json accepts the last value of a duplicate property. A
        // recovery input is an authority boundary, so duplicate keys are not
        // merely unusual formatting: another parser might honor the earlier
        // value. Reject them before materializing the typed receipt journal.
        using (JsonDocument document = JsonDocument.Parse(text))
            RejectDuplicateRecordProperties(document.RootElement);
        // A JSON null deserializes to null and is reported as missing history.
        LocalBudgetJournal journal = JsonSerializer.Deserialize(
            text, LocalBudgetStorageJsonContext.Default.LocalBudgetJournal) ??
            throw new InvalidDataException("Budget request history is missing.");
        // Requires schema 1, the expected household, a hash-shaped revision, at most 10,000
        // receipts, unique request ids, and receipt messages of at most 4096 characters.
        if (journal.SchemaVersion != 1 || journal.HouseholdId != householdId ||
            !IsLocalHash(journal.Revision) || journal.Receipts == null ||
            journal.Receipts.Count > 10_000 || !IsStoredCompactedCount(journal.CompactedRequests) ||
            journal.Receipts.Any(r => r == null || r.RequestId == Guid.Empty ||
                !IsLocalHash(r.Fingerprint) || r.Message == null || r.Message.Length > 4096) ||
            journal.Receipts.Select(r => r.RequestId).Distinct().Count() != journal.Receipts.Count)
            throw new InvalidDataException("Invalid budget request history.");
        LocalBudgetPendingRequest? pending = journal.Pending;
        if (pending != null)
        {
            // A pending request may not reuse a settled receipt's id; it is then rebuilt as a save
            // command against the journal revision so the ordinary command checks apply.
            if (!IsLocalHash(pending.Fingerprint) ||
                journal.Receipts.Any(r => r.RequestId == pending.RequestId))
                throw new InvalidDataException("Invalid pending budget identity.");
            ValidateLocalBudgetCommand(new LocalBudgetSaveCommand(
                householdId, journal.Revision, pending.RequestId,
                pending.Month, pending.Categories));
        }
        return journal;
    }

    /// <summary>
    /// If a budget file exists, a journal must exist too. If neither exists, an empty settled
    /// journal is synthesized whose revision is the hash of the budget text passed in. A journal
    /// without a budget file is accepted and compared against that hash.
    /// </summary>
    private static LocalBudgetJournal ValidatePhoneRecoveryBudget(
        Guid householdId, bool budgetPresent, string budget,
        bool journalPresent, string history, bool allowPending)
    {
        if (budgetPresent) ValidatePhoneRecoveryBudgetRows(budget);
        string expectedRevision = LocalBudgetRevisionFromContent(householdId, budget);
        if (!journalPresent)
        {
            if (budgetPresent)
                throw new InvalidDataException("Budget request history is missing.");
            return new LocalBudgetJournal(1, householdId, expectedRevision,
                null, new List<LocalBudgetReceipt>(), 0L);
        }
        // Empty history is rejected before JSON parsing is attempted.
        if (history.Length == 0)
            throw new InvalidDataException("Budget request history is empty.");
        LocalBudgetJournal journal = ParsePhoneRecoveryBudgetJournal(householdId, history);
        // With a pending request the revision comparison is skipped; only allowPending decides
        // whether such a journal is accepted.
        if (journal.Pending != null)
        {
            if (!allowPending)
                throw new InvalidDataException("Portable recovery requires settled budget request history.");
        }
        else if (journal.Revision != expectedRevision)
        {
            throw new InvalidDataException("Budget revision does not match request history.");
        }
        return journal;
    }

    /// <summary>
    /// Returns the validated journal and accepts a pending budget request, unlike the archive path.
    /// </summary>
    private LocalBudgetJournal InspectPhoneRecoveryPlanning(Guid householdId)
    {
        bool[] present = PhoneRecoveryPlanningNames.Select(DataFileExists).ToArray();
        string[] content = PhoneRecoveryPlanningNames.Select(ReadLocalRecordFile).ToArray();
        ValidatePhoneRecoveryPackMembers(present, content);
        if (DataFileExists("categories.csv"))
            ValidatePhoneRecoveryCategories(ReadLocalRecordFile("categories.csv"));
        // Here the category/transaction cross-check runs only when some planning file exists,
        // whereas the archive path always runs it.
        if (PhoneRecoveryPlanningNames.Any(DataFileExists))
        {
            string categories = ReadLocalRecordFile("categories.csv");
            string transactions = ReadLocalRecordFile("transactions.csv");
            ValidatePhoneRecoveryCategoryReferences(categories, transactions);
        }
        if (DataFileExists(PhoneBusinessSettingsFile))
            ValidatePhoneRecoveryBusinessSettings(ReadLocalRecordFile(PhoneBusinessSettingsFile));
        return ValidatePhoneRecoveryBudget(householdId,
            DataFileExists(BudgetMonthsFile), ReadLocalRecordFile(BudgetMonthsFile),
            DataFileExists(LocalBudgetJournalFile), ReadLocalRecordFile(LocalBudgetJournalFile), true);
    }

    private void SettlePhonePreparationDependencies(Guid householdId)
    {
        // Recovers the capture journal and attachments first, then reads the budget journal and
        // passes it to budget-intent recovery.
        RecoverCaptureJournalAndReconcileAttachments(householdId);
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(householdId));
    }

    private static void ValidatePhoneRecoveryPlanningArchive(ZenviVia.Core.PhoneRecoveryArchiveContents contents,
        Guid householdId)
    {
        // Archive file enum values from 9 onward must line up, in order, with
        // PhoneRecoveryPlanningNames; the slot mapping depends on that layout.
        bool[] present = Enumerable.Range(9, PhoneRecoveryPlanningNames.Length)
            .Select(i => contents.IsPresent((ZenviVia.Core.PhoneRecoveryFile)i)).ToArray();
        string[] content = Enumerable.Range(9, PhoneRecoveryPlanningNames.Length)
            .Select(i => PhoneRecoveryUtf8.GetString(contents.GetContent((ZenviVia.Core.PhoneRecoveryFile)i))).ToArray();
        ValidatePhoneRecoveryPackMembers(present, content);
        ValidatePhoneRecoveryCategoryReferences(
            PhoneRecoveryUtf8.GetString(contents.GetContent(ZenviVia.Core.PhoneRecoveryFile.Categories)),
            PhoneRecoveryUtf8.GetString(contents.GetContent(ZenviVia.Core.PhoneRecoveryFile.Transactions)));
        if (contents.IsPresent(ZenviVia.Core.PhoneRecoveryFile.Categories))
            ValidatePhoneRecoveryCategories(
                PhoneRecoveryUtf8.GetString(contents.GetContent(ZenviVia.Core.PhoneRecoveryFile.Categories)));
        if (contents.IsPresent(ZenviVia.Core.PhoneRecoveryFile.BusinessSettings))
            ValidatePhoneRecoveryBusinessSettings(
                PhoneRecoveryUtf8.GetString(contents.GetContent(ZenviVia.Core.PhoneRecoveryFile.BusinessSettings)));
        // Passes false, so an archive carrying a pending budget request is rejected.
        ValidatePhoneRecoveryBudget(householdId,
            contents.IsPresent(ZenviVia.Core.PhoneRecoveryFile.BudgetMonths),
            PhoneRecoveryUtf8.GetString(contents.GetContent(ZenviVia.Core.PhoneRecoveryFile.BudgetMonths)),
            contents.IsPresent(ZenviVia.Core.PhoneRecoveryFile.BudgetJournal),
            PhoneRecoveryUtf8.GetString(contents.GetContent(ZenviVia.Core.PhoneRecoveryFile.BudgetJournal)),
            false);
    }

    private static void ValidatePhoneRecoveryCategoryReferences(string categories, string transactions)
    {
        // Ids are compared as raw text with ordinal comparison, so "07" in a transaction does not
        // match "7".
        HashSet<string> ids = OwnedCsvReader.Parse(categories, true).Rows
            .Select(r => r.GetField("CategoryId")).ToHashSet(StringComparer.Ordinal);
        foreach (OwnedCsvRow transaction in OwnedCsvReader.Parse(transactions, true).Rows)
        {
            string category = transaction.GetField("CategoryId") ?? "";
            // An empty CategoryId or "0" on a transaction counts as no category and needs no
            // match.
            if (category.Length > 0 && category != "0" && !ids.Contains(category))
            {
                throw new InvalidDataException("Recovery transaction category is missing.");
            }
        }
    }

    private static OwnedCsvTable RecoveryPlanningTable(string text, params string[] required)
    {
        OwnedCsvTable table = OwnedCsvReader.Parse(text, true);
        // Requires 1 to 64 headers and at most 10,000 rows. Headers must be unique ignoring case,
        // while required headers must match case exactly. Every row must have the header's field
        // count.
        if (table.Headers.Count is 0 or > 64 || table.Rows.Count > 10_000 ||
            table.Headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != table.Headers.Count ||
            required.Any(h => !table.Headers.Contains(h, StringComparer.Ordinal)) ||
            table.Rows.Any(r => r.FieldCount != table.Headers.Count))
        {
            throw new InvalidDataException("Recovery planning table is incomplete or ambiguous.");
        }
        return table;
    }

    /// <summary>
    /// Ids must be positive and unique. Names must be non-blank, at most 120 characters, free of
    /// control characters, and unique after NormalizeBudgetCategory under case-insensitive
    /// comparison. IsIncome must parse as a boolean.
    /// </summary>
    private static void ValidatePhoneRecoveryCategories(string text)
    {
        OwnedCsvTable table = RecoveryPlanningTable(text, "CategoryId", "Name", "IsIncome");
        HashSet<int> ids = new();
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        List<int> parents = new();
        foreach (OwnedCsvRow category in table.Rows)
        {
            string name = category.GetField("Name") ?? "";
            if (!int.TryParse(category.GetField("CategoryId"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int id) || id <= 0 || !ids.Add(id) ||
                string.IsNullOrWhiteSpace(name) || name.Length > 120 ||
                name.Any(char.IsControl) || !names.Add(NormalizeBudgetCategory(name)) ||
                !bool.TryParse(category.GetField("IsIncome"), out _))
                throw new InvalidDataException("Recovery category identity is invalid or ambiguous.");
            string parent = category.GetField("ParentCategoryId") ?? "";
            if (parent.Length > 0)
            {
                // A category may not name itself as its parent.
                if (!int.TryParse(parent, NumberStyles.None, CultureInfo.InvariantCulture, out int parentId) ||
                    parentId <= 0 || parentId == id) throw new InvalidDataException("Recovery category parent is invalid.");
                parents.Add(parentId);
            }
        }
        // Parents are checked only after all rows are read, so a parent may appear later in the
        // file.
        if (parents.Any(p => !ids.Contains(p)))
            throw new InvalidDataException("Recovery category parent is missing.");
    }

    /// <summary>
    /// Each month and category pair must be unique ignoring case, and targets must run from 0 to
    /// one billion with at most two decimals. Group must be one of four names and Rollover a
    /// boolean, and notes may have at most 240 characters.
    /// </summary>
    private static void ValidatePhoneRecoveryBudgetRows(string text)
    {
        OwnedCsvTable budgets = RecoveryPlanningTable(text, "Month", "Category", "Group", "Target", "Rollover", "Notes");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (OwnedCsvRow budget in budgets.Rows)
        {
            DateTime month = ParseBudgetMonth(budget.GetField("Month") ?? "");
            string category = budget.GetField("Category") ?? "";
            decimal target = ParseLocalAmount(budget.GetField("Target") ?? "");
            if (!seen.Add(BudgetMonthKey(month, category)) ||
                string.IsNullOrWhiteSpace(category) || category.Length > 120 ||
                category.Any(char.IsControl) || target < 0 ||
                target > 1_000_000_000 || decimal.Round(target, 2) != target ||
                budget.GetField("Group") is not ("Fixed" or "Flexible" or "Variable" or "Other") ||
                !bool.TryParse(budget.GetField("Rollover"), out _) ||
                (budget.GetField("Notes") ?? "").Length > 240)
                throw new InvalidDataException("Recovery budget row is invalid or ambiguous.");
        }
    }
}
