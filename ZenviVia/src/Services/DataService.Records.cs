
/*
 * Keeps three CSV-backed record lists for a household: insurance policies, tax documents and
 * handoff items. Each list follows the same pattern: a loader maps CSV columns onto the record,
 * drops rows that carry no identity, and sorts the result. A save or delete runs inside
 * WithDataWriteLock, reloads the whole file, changes the list in memory and writes all of it back.
 * The report builders read those lists and derive summary figures for a reference day. The tax
 * checklist also draws on accounts, transactions, snapshots, business data and equity grants to
 * decide which document groups to suggest.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// File names handed to ReadCsv and used by the matching Write methods; each holds one record
    /// type.
    /// </summary>
    private const string InsurancePoliciesFile = "insurance-policies.csv";
    private const string TaxDocumentsFile = "tax-documents.csv";
    private const string HouseholdHandoffFile = "household-handoff.csv";

    /// <summary>
    /// Returns true only when the file exists, has a header line, and that header lacks an
    /// AssetClass column. The out values let the caller rewrite the file without reading it again.
    /// When the file is missing, the lines come back empty and headerIdx is -1.
    /// </summary>
    private bool HoldingsSchemaNeedsUpgrade(string fileName, out List<string> lines, out int headerIdx)
    {
        lines = new List<string>();
        headerIdx = -1;
        if (!DataFileExists(fileName))
            return false;

        lines = ReadDataLines(fileName).ToList();
        // The header is the first line that is neither a '#' comment nor blank. If the file has
        // only comments and blanks, the index is -1 and no upgrade is reported.
        headerIdx = lines.FindIndex(l => !l.StartsWith("#", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(l));
        if (headerIdx < 0)
            return false;

        // The match is a case-insensitive substring test, so any header text that contains
        // "AssetClass" anywhere counts as already upgraded.
        return !lines[headerIdx].Contains("AssetClass", StringComparison.OrdinalIgnoreCase);
    }

    public List<InsurancePolicy> LoadInsurancePolicies()
    {
        // A missing column reads as an empty string before parsing. Missing timestamps become
        // DateTime.MinValue, which SaveInsurancePolicy treats as "never set". Rows with no
        // positive id, provider or name are dropped. Policies with no renewal date sort last
        // because null maps to DateTime.MaxValue.
        return ReadCsv(InsurancePoliciesFile)
            .Select(r => new InsurancePolicy
            {
                PolicyId = ParseHouseholdInt(r.GetValueOrDefault("PolicyId", "")),
                PolicyType = r.GetValueOrDefault("PolicyType", ""),
                Provider = r.GetValueOrDefault("Provider", ""),
                PolicyName = r.GetValueOrDefault("PolicyName", ""),
                RenewalDate = ParseDate(r.GetValueOrDefault("RenewalDate", "")),
                PremiumAmount = ParseMoney(r.GetValueOrDefault("PremiumAmount", "")),
                PremiumCadence = r.GetValueOrDefault("PremiumCadence", ""),
                Deductible = ParseMoney(r.GetValueOrDefault("Deductible", "")),
                CoverageSummary = r.GetValueOrDefault("CoverageSummary", ""),
                AgentOrContact = r.GetValueOrDefault("AgentOrContact", ""),
                DocumentLocation = r.GetValueOrDefault("DocumentLocation", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                CreatedAtUtc = ParseUtc(r.GetValueOrDefault("CreatedAtUtc", "")) ?? DateTime.MinValue,
                UpdatedAtUtc = ParseUtc(r.GetValueOrDefault("UpdatedAtUtc", "")) ?? DateTime.MinValue
            })
            .Where(p => p.PolicyId > 0 || !string.IsNullOrWhiteSpace(p.Provider) || !string.IsNullOrWhiteSpace(p.PolicyName))
            .OrderBy(p => p.RenewalDate ?? DateTime.MaxValue)
            .ThenBy(p => p.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.PolicyName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public InsuranceInventoryReport GetInsuranceInventory(DateTime? asOf = null)
    {
        // Only the date part of asOf is used, so every window below compares whole days.
        var today = (asOf ?? DateTime.Today).Date;
        var policies = SafeList(LoadInsurancePolicies);
        // The "renewal soon" window runs from 30 days before today to 90 days after, both ends
        // inclusive. A renewal 20 days past still counts as soon, but it cannot be NextRenewal,
        // which only considers dates on or after today.
        var soonEnd = today.AddDays(90);
        var soonStart = today.AddDays(-30);
        return new InsuranceInventoryReport
        {
            AsOf = today,
            Policies = policies,
            NextRenewal = policies.Where(p => p.RenewalDate is not null && p.RenewalDate.Value.Date >= today)
                .OrderBy(p => p.RenewalDate)
                .FirstOrDefault(),
            RenewalSoonCount = policies.Count(p => p.RenewalDate is not null
                && p.RenewalDate.Value.Date >= soonStart
                && p.RenewalDate.Value.Date <= soonEnd),
            MissingEssentialsCount = policies.Count(p => p.MissingEssentials),
            AnnualPremiumEstimate = policies.Sum(p => p.AnnualPremium)
        };
    }

    public InsurancePolicy SaveInsurancePolicy(InsurancePolicy policy, DateTime? nowUtc = null)
    {
        // Loading, changing and writing all happen inside the write lock, so two saves cannot both
        // compute the same new id from the same snapshot of the file.
        return WithDataWriteLock(() =>
        {
            var now = nowUtc ?? DateTime.UtcNow;
            var policies = LoadInsurancePolicies();
            var existing = policies.FirstOrDefault(p => p.PolicyId == policy.PolicyId);
            // A non-positive id means a new policy, which gets one more than the highest stored
            // id. With ids 3 and 7 on file the new id is 8; with an empty file it is 1.
            if (policy.PolicyId <= 0)
            {
                policy.PolicyId = policies.Select(p => p.PolicyId).DefaultIfEmpty(0).Max() + 1;
                policy.CreatedAtUtc = now;
            }
            else if (existing is not null)
            {
                // An update keeps the stored creation time and ignores whatever the caller sent,
                // unless the stored value is the MinValue "unset" marker.
                policy.CreatedAtUtc = existing.CreatedAtUtc == DateTime.MinValue ? now : existing.CreatedAtUtc;
            }
            else if (policy.CreatedAtUtc == DateTime.MinValue)
            {
                policy.CreatedAtUtc = now;
            }

            policy.PolicyType = Clean(policy.PolicyType);
            policy.Provider = Clean(policy.Provider);
            policy.PolicyName = Clean(policy.PolicyName);
            // Cadence goes through its own normalizer rather than Clean, so it can be rewritten
            // into a standard form.
            policy.PremiumCadence = NormalizePremiumCadence(policy.PremiumCadence);
            policy.CoverageSummary = Clean(policy.CoverageSummary);
            policy.AgentOrContact = Clean(policy.AgentOrContact);
            policy.DocumentLocation = Clean(policy.DocumentLocation);
            policy.Notes = Clean(policy.Notes);
            policy.UpdatedAtUtc = now;

            // Removing by id and then adding turns a save into an upsert. The caller's object is
            // changed in place and returned, so it carries the assigned id and timestamps.
            policies.RemoveAll(p => p.PolicyId == policy.PolicyId);
            policies.Add(policy);
            WriteInsurancePolicies(policies);
            return policy;
        });
    }

    public bool DeleteInsurancePolicy(int policyId)
    {
        return WithDataWriteLock(() =>
        {
            var policies = LoadInsurancePolicies();
            // When nothing matches, the method returns false before writing, so the file is left
            // untouched.
            var removed = policies.RemoveAll(p => p.PolicyId == policyId);
            if (removed == 0)
                return false;

            WriteInsurancePolicies(policies);
            return true;
        });
    }

    public List<TaxDocumentRecord> LoadTaxDocuments()
    {
        // Status is normalized as it is read, so reports see the same forms a save would write.
        // Records sort newest tax year first, then by category and name, ignoring case.
        return ReadCsv(TaxDocumentsFile)
            .Select(r => new TaxDocumentRecord
            {
                DocumentId = ParseHouseholdInt(r.GetValueOrDefault("DocumentId", "")),
                TaxYear = ParseHouseholdInt(r.GetValueOrDefault("TaxYear", "")),
                Category = r.GetValueOrDefault("Category", ""),
                Name = r.GetValueOrDefault("Name", ""),
                Status = NormalizeTaxStatus(r.GetValueOrDefault("Status", "")),
                Source = r.GetValueOrDefault("Source", ""),
                ReceivedDate = ParseDate(r.GetValueOrDefault("ReceivedDate", "")),
                DocumentLocation = r.GetValueOrDefault("DocumentLocation", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                CreatedAtUtc = ParseUtc(r.GetValueOrDefault("CreatedAtUtc", "")) ?? DateTime.MinValue,
                UpdatedAtUtc = ParseUtc(r.GetValueOrDefault("UpdatedAtUtc", "")) ?? DateTime.MinValue
            })
            .Where(d => d.DocumentId > 0 || !string.IsNullOrWhiteSpace(d.Name) || !string.IsNullOrWhiteSpace(d.Category))
            .OrderByDescending(d => d.TaxYear)
            .ThenBy(d => d.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public TaxDocumentOrganizerReport GetTaxDocumentOrganizer(int? taxYear = null, DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        // With no year given, the year of the reference day is used. The records are re-sorted by
        // category and name, since they all share one year.
        var year = taxYear ?? today.Year;
        var records = SafeList(LoadTaxDocuments)
            .Where(d => d.TaxYear == year)
            .OrderBy(d => d.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new TaxDocumentOrganizerReport
        {
            AsOf = today,
            TaxYear = year,
            Records = records,
            Checklist = BuildTaxDocumentChecklist(records, year)
        };
    }

    public TaxDocumentRecord SaveTaxDocument(TaxDocumentRecord record, DateTime? nowUtc = null)
    {
        // This follows the same locked read-modify-write upsert as SaveInsurancePolicy: new ids
        // are max + 1, and an existing creation time is preserved.
        return WithDataWriteLock(() =>
        {
            var now = nowUtc ?? DateTime.UtcNow;
            var records = LoadTaxDocuments();
            var existing = records.FirstOrDefault(r => r.DocumentId == record.DocumentId);
            if (record.DocumentId <= 0)
            {
                record.DocumentId = records.Select(r => r.DocumentId).DefaultIfEmpty(0).Max() + 1;
                record.CreatedAtUtc = now;
            }
            else if (existing is not null)
            {
                record.CreatedAtUtc = existing.CreatedAtUtc == DateTime.MinValue ? now : existing.CreatedAtUtc;
            }
            else if (record.CreatedAtUtc == DateTime.MinValue)
            {
                record.CreatedAtUtc = now;
            }

            // A missing or non-positive tax year defaults to the year of the local clock's
            // DateTime.Today, not the year of nowUtc.
            record.TaxYear = record.TaxYear <= 0 ? DateTime.Today.Year : record.TaxYear;
            record.Category = Clean(record.Category);
            record.Name = Clean(record.Name);
            record.Status = NormalizeTaxStatus(record.Status);
            record.Source = Clean(record.Source);
            record.DocumentLocation = Clean(record.DocumentLocation);
            record.Notes = Clean(record.Notes);
            record.UpdatedAtUtc = now;

            records.RemoveAll(r => r.DocumentId == record.DocumentId);
            records.Add(record);
            WriteTaxDocuments(records);
            return record;
        });
    }

    public bool DeleteTaxDocument(int documentId)
    {
        return WithDataWriteLock(() =>
        {
            var records = LoadTaxDocuments();
            // This returns false and skips the write when no record has the id.
            var removed = records.RemoveAll(r => r.DocumentId == documentId);
            if (removed == 0)
                return false;

            WriteTaxDocuments(records);
            return true;
        });
    }

    public List<HouseholdHandoffItem> LoadHouseholdHandoffItems()
    {
        // Items sort by the rank that HandoffSectionRank gives their section, then by title.
        // Section order therefore follows that ranking rather than alphabetical order.
        return ReadCsv(HouseholdHandoffFile)
            .Select(r => new HouseholdHandoffItem
            {
                ItemId = ParseHouseholdInt(r.GetValueOrDefault("ItemId", "")),
                Section = r.GetValueOrDefault("Section", ""),
                Title = r.GetValueOrDefault("Title", ""),
                Status = NormalizeHandoffStatus(r.GetValueOrDefault("Status", "")),
                LocationHint = r.GetValueOrDefault("LocationHint", ""),
                ContactName = r.GetValueOrDefault("ContactName", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                CreatedAtUtc = ParseUtc(r.GetValueOrDefault("CreatedAtUtc", "")) ?? DateTime.MinValue,
                UpdatedAtUtc = ParseUtc(r.GetValueOrDefault("UpdatedAtUtc", "")) ?? DateTime.MinValue
            })
            .Where(i => i.ItemId > 0 || !string.IsNullOrWhiteSpace(i.Title) || !string.IsNullOrWhiteSpace(i.Section))
            .OrderBy(i => HandoffSectionRank(i.Section))
            .ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public HouseholdHandoffReport GetHouseholdHandoff(DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        var items = SafeList(LoadHouseholdHandoffItems);
        return new HouseholdHandoffReport
        {
            AsOf = today,
            Items = items,
            Facts = BuildHouseholdHandoffFacts(today)
        };
    }

    public HouseholdHandoffItem SaveHouseholdHandoffItem(HouseholdHandoffItem item, DateTime? nowUtc = null)
    {
        // This is the same locked upsert pattern as the other saves: ids are assigned as max + 1,
        // and an existing creation time wins over the caller's.
        return WithDataWriteLock(() =>
        {
            var now = nowUtc ?? DateTime.UtcNow;
            var items = LoadHouseholdHandoffItems();
            var existing = items.FirstOrDefault(i => i.ItemId == item.ItemId);
            if (item.ItemId <= 0)
            {
                item.ItemId = items.Select(i => i.ItemId).DefaultIfEmpty(0).Max() + 1;
                item.CreatedAtUtc = now;
            }
            else if (existing is not null)
            {
                item.CreatedAtUtc = existing.CreatedAtUtc == DateTime.MinValue ? now : existing.CreatedAtUtc;
            }
            else if (item.CreatedAtUtc == DateTime.MinValue)
            {
                item.CreatedAtUtc = now;
            }

            item.Section = Clean(item.Section);
            item.Title = Clean(item.Title);
            item.Status = NormalizeHandoffStatus(item.Status);
            item.LocationHint = Clean(item.LocationHint);
            item.ContactName = Clean(item.ContactName);
            item.Notes = Clean(item.Notes);
            item.UpdatedAtUtc = now;

            items.RemoveAll(i => i.ItemId == item.ItemId);
            items.Add(item);
            WriteHouseholdHandoffItems(items);
            return item;
        });
    }

    public bool DeleteHouseholdHandoffItem(int itemId)
    {
        return WithDataWriteLock(() =>
        {
            var items = LoadHouseholdHandoffItems();
            // Deleting an unknown id returns false without rewriting the file.
            var removed = items.RemoveAll(i => i.ItemId == itemId);
            if (removed == 0)
                return false;

            WriteHouseholdHandoffItems(items);
            return true;
        });
    }

    /// <summary>
    /// Each data source that shows activity adds one suggested document group, in a fixed order.
    /// BuildTaxChecklistItem receives the stored records along with each group's key, title,
    /// explanation and app link.
    /// </summary>
    private List<TaxDocumentChecklistItem> BuildTaxDocumentChecklist(IReadOnlyList<TaxDocumentRecord> records, int year)
    {
        var items = new List<TaxDocumentChecklistItem>();
        // Closed accounts are excluded, so they neither trigger the refresh-based items nor count
        // toward the monthly-close item.
        var accounts = SafeList(LoadAccounts).Where(a => !a.Closed).ToList();
        var monthlyRefreshAccounts = accounts.Count(IsMonthlyCalendarRefreshAccount);
        var quarterlyRefreshAccounts = accounts.Count(IsQuarterlyCalendarRefreshAccount);
        // Transactions and snapshots are limited to the checklist's calendar year. Dated activity
        // from other years does not add items.
        var yearTransactions = SafeList(LoadTransactions).Where(t => t.Date.Year == year).ToList();
        var yearSnapshots = SafeList(ReadSnapshots).Where(s => s.SnapshotDate.Year == year).ToList();
        var business = Safe(() => GetBusinessSummary(), new BusinessSummary());
        var insurance = SafeList(LoadInsurancePolicies);
        var grants = SafeList(() => LoadEquityGrants("equity-grants.csv"));

        // Bank and card exports are suggested when any open account refreshes monthly, or when the
        // year has any transactions at all.
        if (monthlyRefreshAccounts > 0 || yearTransactions.Count > 0)
        {
            items.Add(BuildTaxChecklistItem(records,
                "Bank/card exports",
                "Bank and card activity",
                "Exports and monthly close records help explain spending, transfers, and deductible categories.",
                "/Import#import-coverage"));
        }

        if (quarterlyRefreshAccounts > 0)
        {
            items.Add(BuildTaxChecklistItem(records,
                "Investment/retirement statements",
                "Investment and retirement statements",
                "Quarterly statements and holdings exports support year-end balances, dividends, gains, and retirement contributions.",
                "/Import#import-coverage"));
        }

        // Any open account is enough to suggest monthly-close support, even if the year has no
        // snapshots.
        if (yearSnapshots.Count > 0 || accounts.Count > 0)
        {
            items.Add(BuildTaxChecklistItem(records,
                "Monthly close support",
                "Monthly close support",
                "Saved balance snapshots give your preparer a clean point-in-time trail when they ask what changed.",
                "/MonthlyClose"));
        }

        // Any business account, monthly row, recurring entry, or non-zero year-to-date revenue or
        // expense triggers the Schedule C item. A negative total also counts.
        if (business.Accounts.Count > 0 || business.Monthly.Count > 0 || business.Recurring.Count > 0 || business.YtdRevenue != 0 || business.YtdExpenses != 0)
        {
            items.Add(BuildTaxChecklistItem(records,
                "Business support",
                "Schedule C support",
                "Business accounts, invoices, mileage, assets, and 1099 notes belong together before tax season.",
                "/Business"));
        }

        if (insurance.Count > 0)
        {
            items.Add(BuildTaxChecklistItem(records,
                "Insurance documents",
                "Insurance documents",
                "Insurance declarations and premiums can matter for homes, vehicles, business use, and household handoff.",
                "/Insurance"));
        }

        if (grants.Count > 0)
        {
            items.Add(BuildTaxChecklistItem(records,
                "Equity/RSU support",
                "Equity and RSU support",
                "Vesting statements, confirmations, and sales records help keep stock-comp income and basis straight.",
                "/Equity"));
        }

        // The starter item appears only when no other rule matched, so the checklist is never
        // empty.
        if (items.Count == 0)
        {
            items.Add(BuildTaxChecklistItem(records,
                "Tax starter",
                "Start with the documents you know you will receive",
                "Add W-2s, 1099s, mortgage interest, charitable giving, business records, and anything your preparer asks for.",
                "/TaxDocuments"));
        }

        return items;
    }
}
