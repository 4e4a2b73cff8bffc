/*
 * Stores three kinds of household records (insurance policies, tax documents and handoff items) in
 * CSV-backed lists, and builds two reports from them. Each save or delete runs inside
 * WithDataWriteLock and rewrites the whole list: it loads every record, removes any with the same
 * id, adds the new one and writes the list back, so the id lookup, id assignment and write happen
 * under one lock. The tax organizer takes one year's records and builds a checklist based on which
 * other data exists. The handoff report combines the stored items with facts drawn from the data
 * folder, backups, sites and the insurance, tax and readiness reports, most fetched through Safe
 * or SafeList with fallbacks.
 */
using System.Globalization;
using ZenviVia.FinanceCore.Aggregation;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Inserts or replaces a policy by PolicyId and returns the same instance after changing it
        /// in place. nowUtc lets a caller pin the clock; it sets UpdatedAtUtc and, where needed,
        /// CreatedAtUtc.
        /// </summary>
        public InsurancePolicy SaveInsurancePolicy(InsurancePolicy policy, DateTime? nowUtc = null)
        {
            return WithDataWriteLock(() =>
            {
                var now = nowUtc ?? DateTime.UtcNow;
                var policies = LoadInsurancePolicies();
                var existing = policies.FirstOrDefault(p => p.PolicyId == policy.PolicyId);

                // An id of zero or below marks a new record, which gets the current maximum plus
                // one: ids {2, 7} give 8, and an empty list gives 1 through DefaultIfEmpty(0). If
                // the highest record is deleted, its id can be issued again.
                if (policy.PolicyId <= 0)
                {
                    policy.PolicyId = policies.Select(p => p.PolicyId).DefaultIfEmpty(0).Max() + 1;
                    policy.CreatedAtUtc = now;
                }
                else if (existing != null)
                {
                    // An existing record keeps its stored CreatedAtUtc and the caller's value is
                    // ignored. A stored MinValue, which is what the loader yields for a missing or
                    // unparsable timestamp, is replaced with now.
                    policy.CreatedAtUtc = existing.CreatedAtUtc == DateTime.MinValue ? now : existing.CreatedAtUtc;
                }
                else if (policy.CreatedAtUtc == DateTime.MinValue)
                {
                    policy.CreatedAtUtc = now;
                }

                policy.PolicyType = Clean(policy.PolicyType);
                policy.Provider = Clean(policy.Provider);
                policy.PolicyName = Clean(policy.PolicyName);
                // Cadence goes through its own normalizer instead of Clean, so stored values
                // follow that normalizer's form.
                policy.PremiumCadence = NormalizePremiumCadence(policy.PremiumCadence);
                policy.CoverageSummary = Clean(policy.CoverageSummary);
                policy.AgentOrContact = Clean(policy.AgentOrContact);
                policy.DocumentLocation = Clean(policy.DocumentLocation);
                policy.Notes = Clean(policy.Notes);
                policy.UpdatedAtUtc = now;

                // Removing by id before adding turns the save into an upsert with no duplicates.
                // The replaced record moves to the end of the list that gets written.
                policies.RemoveAll(p => p.PolicyId == policy.PolicyId);
                policies.Add(policy);
                WriteInsurancePolicies(policies);

                return policy;
            });
        }

        /// <summary>
        /// Returns false and skips the write when no record has the id, so the file is left
        /// untouched in that case.
        /// </summary>
        public bool DeleteInsurancePolicy(int policyId)
        {
            return WithDataWriteLock(() =>
            {
                var policies = LoadInsurancePolicies();
                var removed = policies.RemoveAll(p => p.PolicyId == policyId);
                if (removed == 0)
                {
                    return false;
                }

                WriteInsurancePolicies(policies);
                return true;
            });
        }

        /// <summary>
        /// Builds one record per CSV row. Missing columns read as empty strings and unparsable
        /// timestamps become MinValue. Rows with no positive id, no name and no category are
        /// treated as blank and dropped. Results are sorted newest tax year first, then by category
        /// and name, ignoring case.
        /// </summary>
        public List<TaxDocumentRecord> LoadTaxDocuments()
        {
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

        /// <summary>
        /// The date part of asOf (default today) sets the report date, and the tax year defaults to
        /// that date's year. Because the records share one year, they are sorted again by category
        /// and name only. The checklist compares these records against the other data the household
        /// has.
        /// </summary>
        public TaxDocumentOrganizerReport GetTaxDocumentOrganizer(int? taxYear = null, DateTime? asOf = null)
        {
            var today = (asOf ?? DateTime.Today).Date;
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

        /// <summary>
        /// Uses the same upsert, id and CreatedAtUtc rules as SaveInsurancePolicy, applied to
        /// DocumentId.
        /// </summary>
        public TaxDocumentRecord SaveTaxDocument(TaxDocumentRecord record, DateTime? nowUtc = null)
        {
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
                else if (existing != null)
                {
                    record.CreatedAtUtc = existing.CreatedAtUtc == DateTime.MinValue ? now : existing.CreatedAtUtc;
                }
                else if (record.CreatedAtUtc == DateTime.MinValue)
                {
                    record.CreatedAtUtc = now;
                }

                // A missing year falls back to DateTime.Today's local year, not the year of
                // nowUtc, so pinning nowUtc does not pin this default.
                record.TaxYear = record.TaxYear <= 0 ? DateTime.Today.Year : record.TaxYear;
                record.Category = Clean(record.Category);
                record.Name = Clean(record.Name);
                // Status is normalized here as well as on load. BuildTaxChecklistItem compares
                // statuses to exact strings, so both paths must produce the same spellings.
                record.Status = NormalizeTaxStatus(record.Status);
                record.Source = Clean(record.Source);
                record.DocumentLocation = Clean(record.DocumentLocation);
                record.Notes = Clean(record.Notes);
                record.UpdatedAtUtc = now;

                // The order of the written list does not matter to readers that use
                // LoadTaxDocuments, because that method sorts on every read.
                records.RemoveAll(r => r.DocumentId == record.DocumentId);
                records.Add(record);
                WriteTaxDocuments(records);

                return record;
            });
        }

        /// <summary>
        /// Returns false without writing when the id is absent.
        /// </summary>
        public bool DeleteTaxDocument(int documentId)
        {
            return WithDataWriteLock(() =>
            {
                var records = LoadTaxDocuments();
                var removed = records.RemoveAll(r => r.DocumentId == documentId);
                if (removed == 0)
                {
                    return false;
                }

                WriteTaxDocuments(records);
                return true;
            });
        }

        /// <summary>
        /// Loads handoff rows with the same blank-row filter as tax documents. The order comes from
        /// HandoffSectionRank on the section, then the title ignoring case.
        /// </summary>
        public List<HouseholdHandoffItem> LoadHouseholdHandoffItems()
        {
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

        /// <summary>
        /// Combines the stored items with computed facts. Both parts use the same date-only today.
        /// </summary>
        public HouseholdHandoffReport GetHouseholdHandoff(DateTime? asOf = null)
        {
            var today = (asOf ?? DateTime.Today).Date;
            return new HouseholdHandoffReport
            {
                AsOf = today,
                Items = SafeList(LoadHouseholdHandoffItems),
                Facts = BuildHouseholdHandoffFacts(today)
            };
        }

        /// <summary>
        /// Upserts a handoff item by ItemId with the same id assignment and CreatedAtUtc rules as
        /// the other save methods.
        /// </summary>
        public HouseholdHandoffItem SaveHouseholdHandoffItem(HouseholdHandoffItem item, DateTime? nowUtc = null)
        {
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
                else if (existing != null)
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

        /// <summary>
        /// Returns false without writing when no item has the id.
        /// </summary>
        public bool DeleteHouseholdHandoffItem(int itemId)
        {
            return WithDataWriteLock(() =>
            {
                var items = LoadHouseholdHandoffItems();
                var removed = items.RemoveAll(i => i.ItemId == itemId);
                if (removed == 0)
                {
                    return false;
                }

                WriteHouseholdHandoffItems(items);
                return true;
            });
        }

        /// <summary>
        /// Adds one checklist item for each kind of supporting data that exists, in a fixed order.
        /// If none applies, it adds a single starter item instead. Every item's status comes from
        /// the records whose Category matches the item's category string.
        /// </summary>
        private List<TaxDocumentChecklistItem> BuildTaxDocumentChecklist(IReadOnlyList<TaxDocumentRecord> records, int year)
        {
            var checklist = new List<TaxDocumentChecklistItem>();
            // Closed accounts are excluded before both account counts, so a closed brokerage
            // account alone does not produce the statements item.
            var accounts = SafeList(LoadAccounts).Where(a => !a.Closed).ToList();
            var exportAccounts = accounts.Count(IsMonthlyCalendarRefreshAccount);
            var investmentAccounts = accounts.Count(IsQuarterlyCalendarRefreshAccount);
            // Transactions and snapshots are filtered by the calendar year of their date to match
            // the organizer year.
            var yearlyTransactions = SafeList(LoadTransactions).Where(t => t.Date.Year == year).ToList();
            var yearlySnapshots = SafeList(ReadSnapshots).Where(s => s.SnapshotDate.Year == year).ToList();
            var businessSummary = Safe(() => GetBusinessSummary(), new BusinessSummary());
            var insurancePolicies = SafeList(LoadInsurancePolicies);
            // Equity grants are read from a fixed file name rather than one passed in.
            var equityGrants = SafeList(() => LoadEquityGrants("equity-grants.csv"));

            // Open export accounts or any transaction in the year is enough for this item.
            if (exportAccounts > 0 || yearlyTransactions.Count > 0)
            {
                checklist.Add(BuildTaxChecklistItem(
                    records,
                    "Bank/card exports",
                    "Bank and card activity",
                    "Exports and monthly close records help explain spending, transfers, and deductible categories.",
                    "/Import#import-coverage"));
            }

            if (investmentAccounts > 0)
            {
                checklist.Add(BuildTaxChecklistItem(
                    records,
                    "Investment/retirement statements",
                    "Investment and retirement statements",
                    "Quarterly statements and holdings exports support year-end balances, dividends, gains, and retirement contributions.",
                    "/Import#import-coverage"));
            }

            // Any open account triggers this item, even with no snapshot in the year.
            if (yearlySnapshots.Count > 0 || accounts.Count > 0)
            {
                checklist.Add(BuildTaxChecklistItem(
                    records,
                    "Monthly close support",
                    "Monthly close support",
                    "Saved balance snapshots give your preparer a clean point-in-time trail when they ask what changed.",
                    "/MonthlyClose"));
            }

            // Any business accounts, monthly rows or recurring rows, or a nonzero revenue or
            // expense total, is enough for this item.
            if (businessSummary.Accounts.Count > 0 || businessSummary.Monthly.Count > 0 || businessSummary.Recurring.Count > 0 || businessSummary.YtdRevenue != 0 || businessSummary.YtdExpenses != 0)
            {
                checklist.Add(BuildTaxChecklistItem(
                    records,
                    "Business support",
                    "Schedule C support",
                    "Business accounts, invoices, mileage, assets, and 1099 notes belong together before tax season.",
                    "/Business"));
            }

            if (insurancePolicies.Count > 0)
            {
                checklist.Add(BuildTaxChecklistItem(
                    records,
                    "Insurance documents",
                    "Insurance documents",
                    "Insurance declarations and premiums can matter for homes, vehicles, business use, and household handoff.",
                    "/Insurance"));
            }

            if (equityGrants.Count > 0)
            {
                checklist.Add(BuildTaxChecklistItem(
                    records,
                    "Equity/RSU support",
                    "Equity and RSU support",
                    "Vesting statements, confirmations, and sales records help keep stock-comp income and basis straight.",
                    "/Equity"));
            }

            // Appears only when nothing above matched. Its category, "Tax starter", still picks up
            // records filed under that name.
            if (checklist.Count == 0)
            {
                checklist.Add(BuildTaxChecklistItem(
                    records,
                    "Tax starter",
                    "Start with the documents you know you will receive",
                    "Add W-2s, 1099s, mortgage interest, charitable giving, business records, and anything your preparer asks for.",
                    "/TaxDocuments"));
            }

            return checklist;
        }

        /// <summary>
        /// Status follows a precedence: Filed, then Received, then Not expected, then Tracking if
        /// any record matches, else Needed. For example, matching records with statuses Received
        /// and Filed give "Filed", and a single record with another status gives "Tracking".
        /// </summary>
        private static TaxDocumentChecklistItem BuildTaxChecklistItem(
            IReadOnlyList<TaxDocumentRecord> records,
            string category,
            string title,
            string detail,
            string href)
        {
            // Category matching ignores case, but the status comparisons below are exact and
            // case-sensitive.
            var matching = records.Where(r => r.Category.Equals(category, StringComparison.OrdinalIgnoreCase)).ToList();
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
        /// Always returns six facts in a fixed order: data folder, backups, financial sites,
        /// insurance, tax organizer and readiness. Tone is "good", "watch" or "info".
        /// </summary>
        private List<HouseholdHandoffFact> BuildHouseholdHandoffFacts(DateTime today)
        {
            var facts = new List<HouseholdHandoffFact>();
            var latestBackup = LatestBackupFact();
            var isDemoData = IsDemoData();
            var siteCount = SafeList(LoadFinancialSites).Count;
            var insuranceInventory = Safe(() => GetInsuranceInventory(today), new InsuranceInventoryReport { AsOf = today });
            // Calls GetTaxDocumentOrganizer for today's year, which in turn builds the checklist,
            // so this fact reads accounts, transactions, snapshots and other data again. The
            // fallback report only fills in the date and year.
            var taxOrganizer = Safe(() => GetTaxDocumentOrganizer(today.Year, today), new TaxDocumentOrganizerReport
            {
                AsOf = today,
                TaxYear = today.Year
            });
            var readiness = Safe(() => GetHouseholdReadiness(today), new HouseholdReadinessReport { AsOf = today });

            // Directory.Exists is checked separately for Value, Detail and Tone, so the three
            // could disagree if the folder appears or disappears between calls.
            facts.Add(new HouseholdHandoffFact
            {
                Label = "Local data folder",
                Value = Directory.Exists(_dataFolder) ? "Set" : "Missing",
                Detail = Directory.Exists(_dataFolder)
                    ? $"BrimeMex data lives at {_dataFolder}."
                    : "The configured data folder is not reachable right now.",
                Href = "/Settings",
                Tone = Directory.Exists(_dataFolder) ? "good" : "watch"
            });

            // A Count above zero means at least one file was found, so LastWriteTime has a value
            // in the Detail branch. Provenance is attached only when a timestamp exists.
            facts.Add(new HouseholdHandoffFact
            {
                Label = "Backups",
                Value = latestBackup.Count == 0 ? "None" : latestBackup.Count.ToString("N0", CultureInfo.InvariantCulture),
                Detail = latestBackup.Count == 0
                    ? "No local backup zip found yet. Create one before anyone depends on this handoff."
                    : $"Newest backup: {latestBackup.LastWriteTime!.Value:MMM d, yyyy h:mm tt}.",
                Href = "/Backup",
                Tone = latestBackup.Count == 0 ? "watch" : "good",
                Provenance = latestBackup.LastWriteTime.HasValue
                    ? ProvenanceBadge.ForDerived("Newest local backup found on this computer.", latestBackup.LastWriteTime, today, isDemoData)
                    : null
            });

            facts.Add(new HouseholdHandoffFact
            {
                Label = "Financial sites",
                Value = siteCount.ToString("N0", CultureInfo.InvariantCulture),
                Detail = siteCount == 0
                    ? "Add login/export launch points so a helper knows where statements come from."
                    : "Saved launch points and export notes help a trusted helper repeat downloads.",
                Href = "/FinancialSites",
                Tone = siteCount == 0 ? "watch" : "good"
            });

            // Tone is "watch" when no policies exist or any policy lacks essentials. The plural
            // follows the count: 1 gives "record", while 0 or 2 give "records".
            facts.Add(new HouseholdHandoffFact
            {
                Label = "Insurance inventory",
                Value = insuranceInventory.Policies.Count.ToString("N0", CultureInfo.InvariantCulture),
                Detail = insuranceInventory.Policies.Count == 0
                    ? "No policies tracked yet."
                    : $"{insuranceInventory.MissingEssentialsCount:N0} policy record{(insuranceInventory.MissingEssentialsCount == 1 ? "" : "s")} still need a contact, renewal date, or document location.",
                Href = "/Insurance",
                Tone = insuranceInventory.Policies.Count == 0 || insuranceInventory.MissingEssentialsCount > 0 ? "watch" : "good"
            });

            // Value reads "Covered" whenever MissingCount is zero, including when no checklist
            // exists. Detail is the part that tells those two cases apart.
            facts.Add(new HouseholdHandoffFact
            {
                Label = "Tax organizer",
                Value = taxOrganizer.MissingCount == 0 ? "Covered" : $"{taxOrganizer.MissingCount:N0} open",
                Detail = taxOrganizer.ChecklistCount == 0
                    ? "No tax checklist generated yet."
                    : $"Tax year {taxOrganizer.TaxYear}: {taxOrganizer.ReceivedCount:N0} received or filed, {taxOrganizer.MissingCount:N0} still open.",
                Href = "/TaxDocuments",
                Tone = taxOrganizer.MissingCount == 0 ? "good" : "watch"
            });

            // Tone is "good" only when areas exist and there is no next step. Otherwise it is
            // "info", never "watch".
            facts.Add(new HouseholdHandoffFact
            {
                Label = "Readiness map",
                Value = readiness.Areas.Count == 0 ? "0%" : $"{readiness.CoveragePercent:N0}%",
                Detail = readiness.NextStep != null
                    ? "Next setup gap: " + readiness.NextStep.Name + "."
                    : "Core household coverage has no immediate gap.",
                Href = "/Readiness",
                Tone = readiness.NextStep == null && readiness.Areas.Count > 0 ? "good" : "info"
            });

            return facts;
        }

        /// <summary>
        /// Counts the .zip files directly inside the data folder's backups subfolder and returns
        /// that count with the newest file's local write time. Files are ranked by UTC write time,
        /// which avoids ordering errors across clock changes.
        /// </summary>
        private (int Count, DateTime? LastWriteTime) LatestBackupFact()
        {
            try
            {
                var backupFolder = Path.Combine(_dataFolder, "backups");
                if (!Directory.Exists(backupFolder))
                {
                    // A missing folder and any exception both give (0, null), so callers cannot
                    // tell them apart.
                    return (0, null);
                }

                var files = Directory.EnumerateFiles(backupFolder, "*.zip")
                    .Select(path => new FileInfo(path))
                    .Where(file => file.Exists)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .ToList();

                // With no files, FirstOrDefault returns null and the time is null along with a
                // count of 0.
                return (files.Count, files.FirstOrDefault()?.LastWriteTime);
            }
            catch
            {
                return (0, null);
            }
        }
    }
}
