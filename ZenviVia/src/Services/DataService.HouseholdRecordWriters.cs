/*
 * Persists and summarizes household records, and keeps a registry of accounts reserved for staged
 * imports. The checklist and handoff-fact builders turn loaded reports into display rows with a
 * status or tone. Each CSV writer sorts its records, renders the whole file in memory and saves it
 * with a single WriteDataText call. The import-account methods run under WithDataWriteLock and
 * share the reservation file. A reservation is written before the account it names, so a retry
 * after a partial write can finish or detect the earlier attempt. The duplicate helpers compare
 * transaction hashes for import checks.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Chooses one status from all records in the category, by precedence Filed, then Received,
    /// then Not expected, then Tracking (matches exist but none has those statuses), then Needed
    /// (no matches). The category match ignores case, but the status comparisons are exact. For
    /// example, a "Received" record and a "Filed" record give "Filed" with MatchingRecordCount 2.
    /// </summary>
    private static TaxDocumentChecklistItem BuildTaxChecklistItem(
        IReadOnlyList<TaxDocumentRecord> records,
        string category,
        string title,
        string detail,
        string href)
    {
        var matching = records
            .Where(r => r.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var status = matching.Any(r => r.Status == "Filed")
            ? "Filed"
            : matching.Any(r => r.Status == "Received")
                ? "Received"
                : matching.Any(r => r.Status == "Not expected")
                    ? "Not expected"
                    : matching.Count > 0 ? "Tracking" : "Needed";

        return new TaxDocumentChecklistItem
        {
            Category = category,
            Title = title,
            Detail = detail,
            Href = href,
            Status = status,
            MatchingRecordCount = matching.Count
        };
    }

    /// <summary>
    /// Builds six facts in a fixed order: data folder, backups, financial sites, insurance, taxes
    /// and readiness. Each report load is wrapped in Safe or SafeList with an empty report as the
    /// fallback, so one failing source shows as empty or zero values and the rest of the list is
    /// still built.
    /// </summary>
    private List<HouseholdHandoffFact> BuildHouseholdHandoffFacts(DateTime today)
    {
        var facts = new List<HouseholdHandoffFact>();
        var backup = LatestBackupFact();
        var isDemo = IsDemoData();
        var sites = SafeList(LoadFinancialSites).Count;
        var insurance = Safe(() => GetInsuranceInventory(today), new InsuranceInventoryReport { AsOf = today });
        var taxes = Safe(() => GetTaxDocumentOrganizer(today.Year, today), new TaxDocumentOrganizerReport { AsOf = today, TaxYear = today.Year });
        var readiness = Safe(() => GetHouseholdReadiness(today), new HouseholdReadinessReport { AsOf = today });

        // Directory.Exists is evaluated separately for Value, Detail and Tone, so the three fields
        // could disagree if the folder appears or vanishes between the calls.
        facts.Add(new HouseholdHandoffFact
        {
            Label = "Local data folder",
            Value = Directory.Exists(_dataFolder) ? "Set" : "Missing",
            Detail = Directory.Exists(_dataFolder) ? $"BrimeMex data lives at {_dataFolder}." : "The configured data folder is not reachable right now.",
            Href = "/Settings",
            Tone = Directory.Exists(_dataFolder) ? "good" : "watch"
        });
        // Detail dereferences NewestUtc.Value only when Count is nonzero. LatestBackupFact sets a
        // time whenever it finds at least one file.
        facts.Add(new HouseholdHandoffFact
        {
            Label = "Backups",
            Value = backup.Count == 0 ? "None" : backup.Count.ToString("N0", CultureInfo.InvariantCulture),
            Detail = backup.Count == 0
                ? "No local backup zip found yet. Create one before anyone depends on this handoff."
                : $"Newest backup: {backup.NewestUtc.Value:MMM d, yyyy h:mm tt}.",
            Href = "/Backup",
            Tone = backup.Count == 0 ? "watch" : "good",
            Provenance = backup.NewestUtc is null
                ? null
                : ProvenanceBadge.ForDerived("Newest local backup found on this computer.", backup.NewestUtc, today, isDemo)
        });
        facts.Add(new HouseholdHandoffFact
        {
            Label = "Financial sites",
            Value = sites.ToString("N0", CultureInfo.InvariantCulture),
            Detail = sites == 0 ? "Add login/export launch points so a helper knows where statements come from." : "Saved launch points and export notes help a trusted helper repeat downloads.",
            Href = "/FinancialSites",
            Tone = sites == 0 ? "watch" : "good"
        });
        // Tone stays "watch" until at least one policy exists and no policy is missing an
        // essential field.
        facts.Add(new HouseholdHandoffFact
        {
            Label = "Insurance inventory",
            Value = insurance.Policies.Count.ToString("N0", CultureInfo.InvariantCulture),
            Detail = insurance.Policies.Count == 0
                ? "No policies tracked yet."
                : $"{insurance.MissingEssentialsCount:N0} policy record{(insurance.MissingEssentialsCount == 1 ? "" : "s")} still need a contact, renewal date, or document location.",
            Href = "/Insurance",
            Tone = insurance.Policies.Count == 0 || insurance.MissingEssentialsCount > 0 ? "watch" : "good"
        });
        // Value reads "Covered" whenever MissingCount is zero, even when ChecklistCount is zero
        // and Detail reports that no checklist exists yet.
        facts.Add(new HouseholdHandoffFact
        {
            Label = "Tax organizer",
            Value = taxes.MissingCount == 0 ? "Covered" : $"{taxes.MissingCount:N0} open",
            Detail = taxes.ChecklistCount == 0
                ? "No tax checklist generated yet."
                : $"Tax year {taxes.TaxYear}: {taxes.ReceivedCount:N0} received or filed, {taxes.MissingCount:N0} still open.",
            Href = "/TaxDocuments",
            Tone = taxes.MissingCount == 0 ? "good" : "watch"
        });
        // With no readiness areas, Value is forced to "0%" and Tone falls to "info" even when
        // NextStep is null. "good" needs both areas and no gap.
        facts.Add(new HouseholdHandoffFact
        {
            Label = "Readiness map",
            Value = readiness.Areas.Count == 0 ? "0%" : $"{readiness.CoveragePercent:N0}%",
            Detail = readiness.NextStep is null ? "Core household coverage has no immediate gap." : $"Next setup gap: {readiness.NextStep.Name}.",
            Href = "/Readiness",
            Tone = readiness.NextStep is null && readiness.Areas.Count > 0 ? "good" : "info"
        });

        return facts;
    }

    /// <summary>
    /// Counts the zip files directly inside the set-aside folder under the data folder and returns
    /// the time of the newest one by last write. Any exception during enumeration returns (0,
    /// null), the same result as a missing folder.
    /// </summary>
    private (int Count, DateTime? NewestUtc) LatestBackupFact()
    {
        try
        {
            var setAsideRoot = Path.Combine(_dataFolder, SetAsideParentFolderName);
            if (!Directory.Exists(setAsideRoot))
                return (0, null);

            // Sorting newest first lets FirstOrDefault pick the latest file. An empty list gives a
            // null time alongside a count of 0.
            var files = Directory.EnumerateFiles(setAsideRoot, "*.zip")
                .Select(p => new FileInfo(p))
                .Where(f => f.Exists)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();
            return (files.Count, files.FirstOrDefault()?.LastWriteTime);
        }
        catch
        {
            return (0, null);
        }
    }
    /// <summary>
    /// Rows come out by renewal date with undated policies last (null maps to DateTime.MaxValue),
    /// then by provider ignoring case. Each row's column order must match the header.
    /// </summary>
    private void WriteInsurancePolicies(IEnumerable<InsurancePolicy> policies)
    {
        using var writer = new StringWriter();
        writer.WriteLine("PolicyId,PolicyType,Provider,PolicyName,RenewalDate,PremiumAmount,PremiumCadence,Deductible,CoverageSummary,AgentOrContact,DocumentLocation,Notes,CreatedAtUtc,UpdatedAtUtc");
        foreach (var policy in policies
                     .OrderBy(p => p.RenewalDate ?? DateTime.MaxValue)
                     .ThenBy(p => p.Provider, StringComparer.OrdinalIgnoreCase))
        {
            WriteCsvRow(writer,
            [
                policy.PolicyId.ToString(CultureInfo.InvariantCulture),
                policy.PolicyType,
                policy.Provider,
                policy.PolicyName,
                FormatDate(policy.RenewalDate),
                policy.PremiumAmount.ToString("0.00", CultureInfo.InvariantCulture),
                policy.PremiumCadence,
                policy.Deductible.ToString("0.00", CultureInfo.InvariantCulture),
                policy.CoverageSummary,
                policy.AgentOrContact,
                policy.DocumentLocation,
                policy.Notes,
                FormatUtc(policy.CreatedAtUtc == DateTime.MinValue ? null : policy.CreatedAtUtc),
                FormatUtc(policy.UpdatedAtUtc == DateTime.MinValue ? null : policy.UpdatedAtUtc)
            ]);
        }

        WriteDataText(InsurancePoliciesFile, writer.ToString());
    }

    /// <summary>
    /// Tax documents are written with the newest tax year first, then by category and name ignoring
    /// case. The record fields are written as they stand, with no normalization here.
    /// </summary>
    private void WriteTaxDocuments(IEnumerable<TaxDocumentRecord> records)
    {
        using var writer = new StringWriter();
        writer.WriteLine("DocumentId,TaxYear,Category,Name,Status,Source,ReceivedDate,DocumentLocation,Notes,CreatedAtUtc,UpdatedAtUtc");
        foreach (var record in records
                     .OrderByDescending(r => r.TaxYear)
                     .ThenBy(r => r.Category, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            WriteCsvRow(writer,
            [
                record.DocumentId.ToString(CultureInfo.InvariantCulture),
                record.TaxYear.ToString(CultureInfo.InvariantCulture),
                record.Category,
                record.Name,
                record.Status,
                record.Source,
                FormatDate(record.ReceivedDate),
                record.DocumentLocation,
                record.Notes,
                FormatUtc(record.CreatedAtUtc == DateTime.MinValue ? null : record.CreatedAtUtc),
                FormatUtc(record.UpdatedAtUtc == DateTime.MinValue ? null : record.UpdatedAtUtc)
            ]);
        }

        WriteDataText(TaxDocumentsFile, writer.ToString());
    }

    /// <summary>
    /// Items are grouped by HandoffSectionRank, so known sections keep their fixed order and
    /// unknown sections come last, with titles sorted within each group.
    /// </summary>
    private void WriteHouseholdHandoffItems(IEnumerable<HouseholdHandoffItem> items)
    {
        using var writer = new StringWriter();
        writer.WriteLine("ItemId,Section,Title,Status,LocationHint,ContactName,Notes,CreatedAtUtc,UpdatedAtUtc");
        foreach (var item in items
                     .OrderBy(i => HandoffSectionRank(i.Section))
                     .ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase))
        {
            WriteCsvRow(writer,
            [
                item.ItemId.ToString(CultureInfo.InvariantCulture),
                item.Section,
                item.Title,
                item.Status,
                item.LocationHint,
                item.ContactName,
                item.Notes,
                FormatUtc(item.CreatedAtUtc == DateTime.MinValue ? null : item.CreatedAtUtc),
                FormatUtc(item.UpdatedAtUtc == DateTime.MinValue ? null : item.UpdatedAtUtc)
            ]);
        }

        WriteDataText(HouseholdHandoffFile, writer.ToString());
    }

    /// <summary>
    /// Returns 0 for null, non-numeric or out-of-range text. NumberStyles.Integer allows
    /// surrounding whitespace and a leading sign, so " -3 " parses to -3.
    /// </summary>
    private static int ParseHouseholdInt(string? value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;

    /// <summary>
    /// Null dates become empty strings, matching the empty cells the writers emit for unset values.
    /// </summary>
    private static string FormatDate(DateTime? value)
        => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Any unrecognized or empty cadence becomes "Annual". Both "Semiannual" and "Semi-annual" map
    /// to the single spelling "Semiannual".
    /// </summary>
    private static string NormalizePremiumCadence(string? value)
    {
        var text = Clean(value);
        if (text.Equals("Monthly", StringComparison.OrdinalIgnoreCase)) return "Monthly";
        if (text.Equals("Quarterly", StringComparison.OrdinalIgnoreCase)) return "Quarterly";
        if (text.Equals("Semiannual", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Semi-annual", StringComparison.OrdinalIgnoreCase)) return "Semiannual";
        return "Annual";
    }

    /// <summary>
    /// Unknown text defaults to "Needed", which BuildTaxChecklistItem does not count as received,
    /// filed or not expected.
    /// </summary>
    private static string NormalizeTaxStatus(string? value)
    {
        var text = Clean(value);
        if (text.Equals("Received", StringComparison.OrdinalIgnoreCase)) return "Received";
        if (text.Equals("Filed", StringComparison.OrdinalIgnoreCase)) return "Filed";
        if (text.Equals("Not expected", StringComparison.OrdinalIgnoreCase)) return "Not expected";
        return "Needed";
    }

    /// <summary>
    /// Anything other than "Ready" or "Not started", including empty input, becomes "Needs update".
    /// </summary>
    private static string NormalizeHandoffStatus(string? value)
    {
        var text = Clean(value);
        if (text.Equals("Ready", StringComparison.OrdinalIgnoreCase)) return "Ready";
        if (text.Equals("Not started", StringComparison.OrdinalIgnoreCase)) return "Not started";
        return "Needs update";
    }

    /// <summary>
    /// Lowercasing makes the match case-insensitive, so "Taxes" ranks 4. Any section not in the
    /// list ranks 6 and sorts after "estate".
    /// </summary>
    public static int HandoffSectionRank(string section)
    {
        var normalized = Clean(section).ToLowerInvariant();
        return normalized switch
        {
            "access" => 0,
            "people" => 1,
            "accounts" => 2,
            "insurance" => 3,
            "taxes" => 4,
            "estate" => 5,
            _ => 6
        };
    }

    /// <summary>
    /// Idempotently creates the account reserved for a staged import, or returns it when it
    /// already exists. The reservation is recorded before the account is written.
    /// </summary>
    public int CreateOrLoadImportAccount(
        string operationId,
        string accountName,
        string accountSubtype,
        string institution,
        string notes,
        string accountType = "Business",
        string owner = "Business",
        bool closed = false)
    {
        // The operation id must pass IsLowerHex with CalendarUidSecretBytes before any file is
        // read. Otherwise the call throws without touching the registry.
        if (!IsLowerHex(operationId, CalendarUidSecretBytes))
            throw new InvalidDataException("The staged account-creation operation is invalid.");

        // The whole sequence runs under the data write lock, so a concurrent call with the same
        // operation id cannot reserve a second account.
        return WithDataWriteLock(() =>
        {
            var reservations = LoadImportAccountReservations();
            var reservation = reservations
                .SingleOrDefault(entry => string.Equals(entry.OperationId, operationId, StringComparison.Ordinal));
            var accounts = LoadAccounts();
            // A first call reserves the next id in the "reserved" state and saves the registry
            // before the account exists. For example, an AccountIdFloor of 41 reserves 42. The
            // checked addition throws OverflowException at int.MaxValue instead of wrapping.
            if (reservation is null)
            {
                var accountIdAfterReservation = checked(AccountIdFloor(accounts, reservations) + 1);
                reservation = new ImportAccountReservation(
                    operationId,
                    accountIdAfterReservation,
                    ImportAccountReservedState);
                reservations.Add(reservation);
                RewriteImportAccountReservations(reservations);
            }

            var existing = accounts.FirstOrDefault(account => account.AccountId == reservation.AccountId);
            // The account already exists, for example because a previous call saved accounts but
            // stopped before marking the reservation. That call is finished by flipping the state
            // to "created" and returning the same id.
            if (existing is not null)
            {
                if (!string.Equals(reservation.State, ImportAccountCreatedState, StringComparison.Ordinal))
                {
                    // Reservation records are replaced through with instead of being edited in
                    // place. List position does not matter because the rewrite sorts by account
                    // id.
                    reservations.Remove(reservation);
                    reservations.Add(reservation with { State = ImportAccountCreatedState });
                    RewriteImportAccountReservations(reservations);
                }
                return existing.AccountId;
            }

            // A "created" reservation whose account is gone means the account was deleted or
            // merged after creation. Recreating it under the same id is refused.
            if (string.Equals(reservation.State, ImportAccountCreatedState, StringComparison.Ordinal))
                throw new InvalidOperationException("The account created for this staged import was removed or merged. Cancel this staged import and upload the file again for the account that should receive it.");

            accounts.Add(new Account
            {
                AccountId = reservation.AccountId,
                AccountName = accountName.Trim(),
                Institution = institution?.Trim() ?? "",
                AccountType = accountType,
                AccountSubtype = accountSubtype.Trim(),
                Owner = owner,
                Last4 = "",
                Apy = "",
                OpenedDate = null,
                Notes = notes?.Trim() ?? "",
                Closed = closed,
                LinkedPartnerId = null
            });
            // Accounts are saved before the reservation becomes "created". An interruption between
            // the two writes is repaired by the existing-account branch on the next call.
            RewriteAccountsCsv(accounts);
            reservations.Remove(reservation);
            reservations.Add(reservation with { State = ImportAccountCreatedState });
            RewriteImportAccountReservations(reservations);
            return reservation.AccountId;
        });
    }

    /// <summary>
    /// Returns the reserved account id, or null when the operation has no reservation. The read
    /// runs under the write lock so it cannot interleave with a rewrite.
    /// </summary>
    public int? ImportAccountReservationId(string operationId)
    {
        if (!IsLowerHex(operationId, CalendarUidSecretBytes))
            throw new InvalidDataException("The staged account-creation operation is invalid.");

        return WithDataWriteLock(() =>
            LoadImportAccountReservations()
                .SingleOrDefault(entry => string.Equals(entry.OperationId, operationId, StringComparison.Ordinal))
                ?.AccountId);
    }

    /// <summary>
    /// Drops the reservation entirely once the import is done. An unknown operation id returns
    /// quietly so a repeated completion is harmless, but an id that points to another account
    /// throws.
    /// </summary>
    public void CompleteImportAccountReservation(string operationId, int accountId)
    {
        if (!IsLowerHex(operationId, CalendarUidSecretBytes) || accountId <= 0)
            throw new InvalidDataException("The completed account-creation operation is invalid.");

        WithDataWriteLock(() =>
        {
            var reservations = LoadImportAccountReservations();
            var reservation = reservations
                .SingleOrDefault(entry => string.Equals(entry.OperationId, operationId, StringComparison.Ordinal));
            if (reservation is null)
                return;
            if (reservation.AccountId != accountId)
                throw new InvalidDataException("The completed account-creation operation points to a different account.");
            reservations.Remove(reservation);
            RewriteImportAccountReservations(reservations);
        });
    }

    /// <summary>
    /// A missing file means no reservations. A single bad row (unparsable or non-positive account
    /// id, failing operation id, or unknown state) rejects the whole registry instead of skipping
    /// the row.
    /// </summary>
    private List<ImportAccountReservation> LoadImportAccountReservations()
    {
        if (!DataFileExists(ImportAccountReservationsFile))
            return [];

        var reservations = new List<ImportAccountReservation>();
        foreach (var row in ReadCsv(ImportAccountReservationsFile))
        {
            var operationId = row.GetValueOrDefault("OperationId", "");
            var state = row.GetValueOrDefault("State", "");
            if (!int.TryParse(row.GetValueOrDefault("AccountId", ""), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var accountId) || accountId <= 0 ||
                !IsLowerHex(operationId, CalendarUidSecretBytes) ||
                state is not (ImportAccountReservedState or ImportAccountCreatedState))
            {
                throw new InvalidDataException("The import account reservation registry is malformed. Restore it from backup before creating another account from Import.");
            }

            reservations.Add(new ImportAccountReservation(operationId, accountId, state));
        }

        // Operation ids and account ids must each be unique. Otherwise SingleOrDefault lookups in
        // the callers could match more than one entry.
        if (reservations.Select(entry => entry.OperationId).Distinct(StringComparer.Ordinal).Count() !=
                reservations.Count ||
            reservations.Select(entry => entry.AccountId).Distinct().Count() != reservations.Count)
            throw new InvalidDataException("The import account reservation registry contains duplicate operations or account IDs.");

        return reservations;
    }

    /// <summary>
    /// Materializes the input once, then passes RaiseAccountIdHighWater the ids from both the
    /// stored file and the new list. Ids of reservations dropped by this rewrite are therefore
    /// still reported. Reading the stored file here also throws if it is malformed.
    /// </summary>
    private void RewriteImportAccountReservations(IEnumerable<ImportAccountReservation> reservations)
    {
        reservations = reservations.ToList();
        RaiseAccountIdHighWater(LoadImportAccountReservations().Select(entry => entry.AccountId)
            .Concat(reservations.Select(entry => entry.AccountId)));

        var writer = new StringWriter(CultureInfo.InvariantCulture);
        writer.WriteLine(ImportAccountReservationsHeader);
        // Entries are written by account id, then operation id, so the file content does not
        // depend on list order.
        foreach (var entry in reservations.OrderBy(entry => entry.AccountId)
                     .ThenBy(entry => entry.OperationId, StringComparer.Ordinal))
        {
            WriteCsvRow(writer, [entry.OperationId, entry.AccountId.ToString(CultureInfo.InvariantCulture), entry.State]);
        }
        WriteDataText(ImportAccountReservationsFile, writer.ToString());
    }

    /// <summary>
    /// Seeds the set with the existing transactions' hashes and counts each candidate hash the set
    /// already holds. Candidate hashes are added as they go, so an equal hash later in the
    /// candidates also counts. For example, existing {A,B} and candidates A,C,C give 2.
    /// </summary>
    public static int CountExactDuplicatesAgainst(
        IEnumerable<LedgerTransaction> existing,
        IReadOnlyList<LedgerTransaction> candidates)
    {
        var seen = new HashSet<string>(TransactionHashesWithOccurrences(existing), StringComparer.Ordinal);
        var duplicates = 0;
        foreach (var hash in TransactionHashesWithOccurrences(candidates))
        {
            if (!seen.Add(hash))
                duplicates++;
        }

        return duplicates;
    }

    /// <summary>
    /// Returns one flag per row, aligned by index. Only rows without a SourceRowIdentity are
    /// compared. The first occurrence of a natural hash stays false and each later one is true.
    /// Rows with an identity are never flagged and are not added to the set.
    /// </summary>
    public static bool[] FlagRepeatsWithinBatch(IReadOnlyList<LedgerTransaction> rows)
    {
        var suspicious = new bool[rows.Count];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < rows.Count; index++)
        {
            if (string.IsNullOrEmpty(rows[index].SourceRowIdentity))
                suspicious[index] = !seen.Add(TransactionNaturalHashBase(rows[index]));
        }
        return suspicious;
    }
}
