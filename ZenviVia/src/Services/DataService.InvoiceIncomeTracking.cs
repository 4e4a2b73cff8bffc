using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    // Returns every category id that corresponds to an account's
    // "<account name> Transfer" category, or that starts with an
    // account's last 4 digits.
    private static HashSet<int> AccountTransferCategoryIds(
        IReadOnlyDictionary<int, string> categoryNames,
        IEnumerable<Account> accounts)
    {
        var accountList = accounts.ToList();
        // Names that normalize to empty are dropped, so a blank account name can't turn a bare "
        // TRANSFER" category into a match.
        var accountNamesNormalized = accountList.Select(a => NormalizeForMatch(a.AccountName))
            .Where(n => !string.IsNullOrEmpty(n)).ToHashSet();
        // Only exactly four digits count after trimming. A null, short or alphanumeric Last4 adds
        // nothing, so it can't match every category through an empty prefix.
        var accountLast4s = accountList.Select(a => (a.Last4 ?? "").Trim())
            .Where(s => s.Length == 4 && s.All(char.IsDigit)).ToHashSet();

        return categoryNames.Where(kv =>
        {
            var normalized = NormalizeForMatch(kv.Value);
            // && binds tighter than ||, so a category starting with a known last-4 plus a space
            // matches even without the " TRANSFER" suffix. The account-name test needs both the
            // suffix and an exact "<name> TRANSFER" match.
            return normalized.EndsWith(" TRANSFER")
                   && accountNamesNormalized.Any(n => normalized.Equals($"{n} TRANSFER"))
                   || accountLast4s.Any(last4 => normalized.StartsWith($"{last4} "));
        }).Select(kv => kv.Key).ToHashSet();
    }

    // ----- Income tracking / invoice-driven deposit categorization ---

    /// <summary>
    /// The scheduleCMapping line whose account is gross receipts or sales,
    /// in scheduleCMapping row order — "first wins". This is what
    /// gets tagged on an invoice's paid/deposited transaction, so the
    /// payment actually counts toward the business's gross income.
    /// </summary>
    public int? ResolveGrossReceiptsCategoryId()
    {
        foreach (var row in ReadScheduleCMappingRows())
        {
            // The first row whose trimmed line is exactly "1" wins. Later rows for line 1 are
            // ignored, and rows whose CategoryId doesn't parse are skipped rather than ending the
            // search.
            if (string.Equals(row.GetValueOrDefault("ScheduleCLine", "").Trim(), "1", StringComparison.Ordinal) &&
                int.TryParse(row.GetValueOrDefault("CategoryId"), out var id))
            {
                return id;
            }
        }
        return null;
    }

    /// <summary>
    /// Adds a scheduleCMapping.csv row if one doesn't already exist for that
    /// categoryId.
    /// </summary>
    public void AppendScheduleCMapping(int categoryId, string scheduleCLine, string lineLabel, string section, string categoryName)
    {
        WithDataWriteLock(() =>
        {
            // The duplicate check uses the category id only. A second mapping for the same
            // category with a different line is silently not added.
            if (ReadCsv("schedule-c-mapping.csv").Any(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out var id) && id == categoryId))
            {
                return;
            }

            // The header is written only when the file is empty, so appending never puts a header
            // in the middle of the rows.
            var writeHeader = ReadDataText("schedule-c-mapping.csv").Length == 0;
            using var writer = new StringWriter();
            if (writeHeader)
            {
                writer.WriteLine("ScheduleCLine,LineLabel,Section,CategoryId,CategoryName,Notes");
            }

            WriteCsvRow(writer, new[]
            {
                scheduleCLine,
                lineLabel,
                section,
                categoryId.ToString(CultureInfo.InvariantCulture),
                categoryName,
                ""
            });
            AppendDataText("schedule-c-mapping.csv", writer.ToString());
            ShadowBusinessSqliteAfterBusinessWrite("schedule-c-mapping.csv");
        });
    }

    /// <summary>
    /// Creates — or reuses — the category an invoice's paid/deposited
    /// transaction is tagged with: resolves the existing scheduleCMapping
    /// gross receipts line if there is one, otherwise creates the first of
    /// "Business Income" / "Business Income — Invoice payments" not already a
    /// category name (suffixing a counter if needed) and maps it to the
    /// gross receipts line.
    /// </summary>
    public int EnableInvoiceIncomeTracking()
    {
        return WithDataWriteLock(() =>
        {
            // Resolving first makes repeat calls return the same category rather than creating
            // another "Business Income".
            if (ResolveGrossReceiptsCategoryId() is { } existing)
            {
                return existing;
            }

            var existingNames = LoadCategories()
                .Select(c => CategoryNameIdentity.TrimEdges(c.Name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var baseName = "Business Income";
            var name = baseName;
            // Names are compared case-insensitively after trimming. If "Business Income" is taken,
            // the next name tried is "… Invoice payments", then "… Invoice payments 2", "… 3" and
            // so on, until a name is free.
            if (existingNames.Contains(name))
            {
                name = "Business Income — Invoice payments";
                var n = 2;
                while (existingNames.Contains(name))
                {
                    name = $"Business Income — Invoice payments {n++}";
                }
            }

            var category = AppendCategory(name, true);
            // "1" is the ScheduleCLine value that ResolveGrossReceiptsCategoryId looks for, so the
            // new category is what later calls resolve to.
            AppendScheduleCMapping(category.CategoryId, "1", "Gross receipts or sales", "Income", name);
            return category.CategoryId;
        });
    }

    /// <summary>
    /// Finds ledger transactions that plausibly are the deposit/payment of
    /// an invoice: positive amounts equal to the invoice amount, in open
    /// business accounts, within the date window, and not split, transfer,
    /// owner-equity or excluded-from-budget transactions. Newest first.
    /// </summary>
    public List<DepositCandidate> FindInvoiceDepositMatches(decimal amount, DateTime issueDate, DateTime? paidDate)
    {
        var results = new List<DepositCandidate>();
        if (amount <= 0)
        {
            return results;
        }

        var businessAccountIds = LoadAccounts()
            .Where(a => string.Equals(a.AccountType, "Business", StringComparison.OrdinalIgnoreCase) && !a.Closed)
            .Select(a => a.AccountId)
            .ToHashSet();
        if (businessAccountIds.Count == 0)
        {
            return results;
        }

        DateTime from;
        DateTime to;
        if (paidDate is { } paid)
        {
            // A paid invoice is searched three weeks either side. For example, paid March 15 gives
            // Feb 22 through April 5, both ends inclusive.
            from = paid.Date.AddDays(-21);
            to = paid.Date.AddDays(21);
        }
        else
        {
            // Not paid yet: from a week before the issue date up to today.
            from = issueDate.Date.AddDays(-7);
            // With no paid date, the window ends at today's local date. If the issue date is more
            // than a week in the future, the window is empty.
            to = DateTime.Today;
        }

        var categoryNames = ReadCsv("categories.csv")
            .Where(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out _))
            .ToDictionary(r => int.Parse(r["CategoryId"]), r => r.GetValueOrDefault("Name", ""));
        var knownBalanceAccountNames = LoadAccounts();
        var accountTransferCategoryIds = AccountTransferCategoryIds(categoryNames, knownBalanceAccountNames);
        var transactionsWithSplits = LoadAllSplits().Select(s => s.TransactionId).ToHashSet();

        // Both sides are rounded to cents, so 100.004 and 100.00 compare equal.
        var roundedAmount = Math.Round(amount, 2);
        foreach (var row in ReadCsv("transactions.csv"))
        {
            if (!int.TryParse(row.GetValueOrDefault("AccountId"), out var accountId) || !businessAccountIds.Contains(accountId))
            {
                continue;
            }

            // Split transactions are skipped because their category is held per split, and tagging
            // the parent would not categorize the pieces.
            if (!int.TryParse(row.GetValueOrDefault("TransactionId"), out var transactionId) || transactionsWithSplits.Contains(transactionId))
            {
                continue;
            }

            var txAmount = ParseMoney(row.GetValueOrDefault("Amount"));
            if (txAmount <= 0 || Math.Round(txAmount, 2) != roundedAmount)
            {
                continue;
            }

            if (!DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date.Date < from || date.Date > to)
            {
                continue;
            }

            // An unparsable CategoryId leaves 0, which looks up an empty name. The row is then
            // judged only on its TransferGroupId and on whether 0 is a transfer id.
            int.TryParse(row.GetValueOrDefault("CategoryId"), out var categoryId);
            var categoryName = categoryNames.GetValueOrDefault(categoryId, "");
            if (TransactionRegisterFilter.IsTransferLike(categoryName, row.GetValueOrDefault("TransferGroupId", "")) ||
                IsTransferCategory(categoryName) ||
                ClassifyOwnerEquityCategory(categoryName) != OwnerEquityFlow.None ||
                accountTransferCategoryIds.Contains(categoryId))
            {
                continue;
            }

            if (bool.TryParse(row.GetValueOrDefault("ExcludedFromBudget", ""), out var excluded) && excluded)
            {
                continue;
            }

            results.Add(new DepositCandidate
            {
                TransactionId = transactionId,
                Date = date,
                Payee = row.GetValueOrDefault("Payee", ""),
                Amount = txAmount,
                CurrentCategoryId = categoryId,
                CurrentCategory = categoryName
            });
        }

        // The newest deposit comes first, so the likeliest recent payment is shown on top.
        return results.OrderByDescending(r => r.Date).ToList();
    }

    /// <summary>
    /// Re-checks eligibility, then tags the transaction with the
    /// gross-receipts category. Returns false if the given category isn't
    /// the gross-receipts category or the transaction isn't eligible anymore.
    /// </summary>
    public bool TryCategorizeInvoiceDeposit(int transactionId, decimal amount, DateTime issueDate, DateTime? paidDate, int categoryId)
    {
        return WithDataWriteLock(() =>
        {
            // The category must still be the gross-receipts line at write time. A stale id from
            // the UI is refused instead of being tagged.
            if (ResolveGrossReceiptsCategoryId() != categoryId)
            {
                return false;
            }

            // Matching is re-run inside the write lock with the same inputs. A transaction that
            // was split, recategorized as a transfer or moved out of the window since it was
            // listed is no longer tagged.
            if (!FindInvoiceDepositMatches(amount, issueDate, paidDate).Any(m => m.TransactionId == transactionId))
            {
                return false;
            }

            UpdateLedgerTransactionCategories(new Dictionary<int, int> { [transactionId] = categoryId }, "manual");
            return true;
        });
    }

    // ----- Mileage / Schedule C vehicle organizer ------------------

    /// <summary>
    /// Imports mileage rows. Re-runnable: a row already recorded — same date,
    /// miles, locations and purpose — is skipped, and a row matching a
    /// corrected trip's earlier values is counted as unchanged and not re-added.
    /// Non-positive-miles rows are ignored. Returns
    /// (imported, alreadyRecorded, unchangedAgainstCorrectionHistory).
    /// </summary>
    public (int Imported, int Skipped, int Unchanged) ImportMileageTrips(IEnumerable<MileageImportRow> rows)
    {
        return WithDataWriteLock(() =>
        {
            // Correction history is loaded before EnsureCsv so that its keys reflect earlier
            // edits. Trips whose old values match an import row are not re-added.
            var correctionHistory = LoadMileageCorrectionHistoryForImport();
            EnsureCsv("business-mileage.csv", "Date,StartLocation,EndLocation,Purpose,Miles,Notes");
            // Existing rows are keyed with ParseDistance, and incoming rows with row.Miles, so
            // "12.5 mi" on disk matches 12.5 being imported.
            var existing = new HashSet<string>(
                ReadCsv("business-mileage.csv").Select(r => MileageTrip(r.GetValueOrDefault("Date", ""), ParseDistance(r.GetValueOrDefault("Miles", "")), r.GetValueOrDefault("StartLocation", ""), r.GetValueOrDefault("EndLocation", ""), r.GetValueOrDefault("Purpose", ""))));
            var unchangedHistory = new HashSet<string>(
                correctionHistory.Select(receipt => MileageTrip(receipt.Before.GetValueOrDefault("Date", ""), ParseDistance(receipt.Before.GetValueOrDefault("Miles", "")), receipt.Before.GetValueOrDefault("StartLocation", ""), receipt.Before.GetValueOrDefault("EndLocation", ""), receipt.Before.GetValueOrDefault("Purpose", ""))));
            var imported = 0;
            var skipped = 0;
            var unchanged = 0;

            foreach (var row in rows)
            {
                if (row.Miles <= 0)
                {
                    continue;
                }

                // The date is written as yyyy-MM-dd so its key matches the keys built from the
                // stored rows.
                var dateText = row.Date.ToString("yyyy-MM-dd");
                var key = MileageTrip(dateText, row.Miles, row.Start, row.End, row.Purpose);
                // Already-recorded takes priority over correction history: a row present in both
                // is counted as skipped, not unchanged.
                if (existing.Contains(key))
                {
                    skipped++;
                    continue;
                }

                if (unchangedHistory.Contains(key))
                {
                    unchanged++;
                    continue;
                }

                // Newly added rows are not put into existing, so duplicate rows within one import
                // are all appended.
                AppendCsvRow("business-mileage.csv", new Dictionary<string, string>
                {
                    ["Date"] = dateText,
                    ["StartLocation"] = row.Start ?? "",
                    ["EndLocation"] = row.End ?? "",
                    ["Purpose"] = row.Purpose ?? "",
                    ["Miles"] = row.Miles.ToString("0.0", CultureInfo.InvariantCulture),
                    ["Notes"] = row.Notes ?? ""
                });
                imported++;
            }

            // This runs even when nothing was imported.
            ShadowBusinessSqliteAfterBusinessWrite("business-mileage.csv");
            return (imported, skipped, unchanged);
        });
    }

    /// <summary>Year summary for the Mileage tab header.</summary>
    public StandardMileageSummary GetStandardMileage(int year)
    {
        // The year's tables are selected before any per-date mileage rate is looked up.
        TaxYearTables.ForFilingYear(year);
        var trips = new List<StandardMileageTrip>();
        foreach (var row in ReadBusinessMileageRows())
        {
            if (DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date.Year == year)
            {
                trips.Add(new StandardMileageTrip(
                    date,
                    row.GetValueOrDefault("StartLocation", ""),
                    row.GetValueOrDefault("EndLocation", ""),
                    row.GetValueOrDefault("Purpose", ""),
                    ParseMoney(row.GetValueOrDefault("Miles")),
                    row.GetValueOrDefault("Notes", ""),
                    TaxYearTables.MileageRateForDate(date)));
            }
        }

        var totalMiles = trips.Sum(t => t.Miles);
        // The exact per-trip deductions are summed first and rounded once, away from zero, so
        // rounding errors don't build up trip by trip.
        var totalDeduction = Math.Round(trips.Sum(t => t.ExactDeduction), 2, MidpointRounding.AwayFromZero);
        return new StandardMileageSummary(trips, totalMiles, totalDeduction);
    }

    /// <summary>
    /// True when the year has at least one Schedule C vehicle and every one
    /// of them uses the standard mileage method.
    /// </summary>
    public bool StandardMileageMethodRecorded(int year)
    {
        var vehicles = LoadScheduleCVehicles(year);
        // No vehicles gives false, never an empty-set true. The comparison is case-sensitive
        // "standard".
        return vehicles.Count > 0 && vehicles.All(v => v.DeductionMethod == "standard");
    }

    public static decimal ParseDistance(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return 0m;
        }

        // Every character other than a digit, '.' or '-' is removed, so "12.5 mi" parses as 12.5.
        // Unparsable input, such as "1.2.3", gives 0.
        var numeric = new string(s.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        return decimal.TryParse(numeric, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    // The duplicate key of one mileage trip: date, miles to one decimal, and the start, end and
    // purpose trimmed and lower-cased, so a re-imported trip matches the row already stored.
    private static string MileageTrip(string date, decimal miles, string? start, string? end, string? purpose) =>
        string.Join('|', date, miles.ToString("0.0", CultureInfo.InvariantCulture),
            (start ?? "").Trim().ToLowerInvariant(), (end ?? "").Trim().ToLowerInvariant(),
            (purpose ?? "").Trim().ToLowerInvariant());

    // The flat key the office square footage was stored under before settings were kept per year.
    private const string LegacyHomeOfficeSqftKey = "HomeOfficeSqft";

    private static string HomeOfficeKey(int year, string field) =>
        $"HomeOffice:{year.ToString(CultureInfo.InvariantCulture)}:{field}";

    private static string? GetHomeOfficeSetting(int year, string field, List<Dictionary<string, string>> rows) =>
        FindBusinessSettingValue(rows, HomeOfficeKey(year, field));

    // A missing or unparseable setting reads as 0.
    private static decimal ParseSettingDecimal(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;

    public ZenviVia.Core.HomeOfficeCalculation LoadHomeOffice(int year)
    {
        return LoadHomeOffice(year, ReadBusinessSettingsRows());
    }

    private static ZenviVia.Core.HomeOfficeCalculation LoadHomeOffice(
        int year,
        List<Dictionary<string, string>> rows)
    {
        // Uses the latest year up to this one that has settings; months used
        // only apply when that is this exact year, otherwise a full year.
        // Without any per-year settings, the legacy flat keys are read.
        if (HomeOfficeSettingYears(rows).Where(y => y <= year).Select(y => (int?)y).Max() is { } from)
        {
            var monthsText = GetHomeOfficeSetting(from, "MonthsUsed", rows);
            return new ZenviVia.Core.HomeOfficeCalculation
            {
                OfficeSqft = ParseSettingDecimal(GetHomeOfficeSetting(from, "OfficeSqft", rows)),
                HomeSqft = ParseSettingDecimal(GetHomeOfficeSetting(from, "HomeSqft", rows)),
                AnnualHomeExpenses = ParseSettingDecimal(GetHomeOfficeSetting(from, "AnnualExpenses", rows)),
                Method = GetHomeOfficeSetting(from, "Method", rows) ?? "auto",
                MonthsUsed = Math.Clamp(
                    from == year && int.TryParse(monthsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var months)
                        ? months
                        : 12,
                    0,
                    12),
                SettingsYear = from
            };
        }

        return new ZenviVia.Core.HomeOfficeCalculation
        {
            OfficeSqft = ParseSettingDecimal(FindBusinessSettingValue(rows, LegacyHomeOfficeSqftKey)),
            HomeSqft = ParseSettingDecimal(FindBusinessSettingValue(rows, "HomeTotalSqft")),
            AnnualHomeExpenses = ParseSettingDecimal(FindBusinessSettingValue(rows, "HomeAnnualExpenses")),
            Method = FindBusinessSettingValue(rows, "HomeOfficeMethod") ?? "auto",
            SettingsYear = null
        };
    }

    /// <summary>The years that have a stored per-year office square footage.</summary>
    private static IEnumerable<int> HomeOfficeSettingYears(List<Dictionary<string, string>> rows)
    {
        const string prefix = "HomeOffice:";
        const string suffix = ":OfficeSqft";
        foreach (var row in rows)
        {
            var key = row.GetValueOrDefault("Key", "");
            // The key must be longer than prefix plus suffix, so the slice between them is never
            // empty. Without this, a key like "HomeOffice::OfficeSqft" would reach the parse with
            // nothing between the colons.
            if (key.Length <= prefix.Length + suffix.Length ||
                !key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (int.TryParse(
                    key[prefix.Length..^suffix.Length],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var year))
            {
                yield return year;
            }
        }
    }

    public void SaveHomeOffice(
        int year,
        decimal officeSqft,
        decimal homeSqft,
        decimal annualExpenses,
        string method,
        int monthsUsed = 12)
    {
        WithDataWriteLock(() => WriteHomeOfficeYear(year, officeSqft, homeSqft, annualExpenses, method, monthsUsed));
    }

    /// <summary>
    /// Writes a year's home-office settings key by key; the office square
    /// footage goes last, as it marks the year as having settings.
    /// </summary>
    private void WriteHomeOfficeYear(
        int year,
        decimal officeSqft,
        decimal homeSqft,
        decimal annualExpenses,
        string method,
        int monthsUsed)
    {
        // Any method other than "simplified" or "actual", including null or a different case, is
        // stored as "auto".
        var normalizedMethod = method == "simplified" || method == "actual" ? method : "auto";
        UpsertBusinessSetting(HomeOfficeKey(year, "HomeSqft"), homeSqft.ToString("0.##", CultureInfo.InvariantCulture));
        UpsertBusinessSetting(HomeOfficeKey(year, "AnnualExpenses"), annualExpenses.ToString("0.00", CultureInfo.InvariantCulture));
        UpsertBusinessSetting(HomeOfficeKey(year, "Method"), normalizedMethod);
        // Months used, capped at a full year.
        UpsertBusinessSetting(
            HomeOfficeKey(year, "MonthsUsed"),
            Math.Clamp(monthsUsed, 0, 12).ToString(CultureInfo.InvariantCulture));
        // The office square footage must be written last. HomeOfficeSettingYears finds a year only
        // through this key, so a write that stops earlier leaves the year unseen rather than
        // half-read.
        UpsertBusinessSetting(HomeOfficeKey(year, "OfficeSqft"), officeSqft.ToString("0.##", CultureInfo.InvariantCulture));
    }

    public List<ZenviVia.Core.BusinessAsset> LoadAssets()
    {
        return LoadBusinessAssetsFromReadPath();
    }

    public void AppendAsset(ZenviVia.Core.BusinessAsset a)
    {
        WithDataWriteLock(() =>
        {
            EnsureBusinessAssetsColumns();
            var current = LoadBusinessAssetsForReadFromFlatFile();
            // The next id comes from the flat file read inside the lock, so two appends can't take
            // the same id.
            var nextId = NextBusinessAssetId(current);
            AppendCsvRow("business-assets.csv", new Dictionary<string, string>
            {
                ["AssetId"] = nextId.ToString(CultureInfo.InvariantCulture),
                ["AcquiredDate"] = a.AcquiredDate.ToString("yyyy-MM-dd"),
                ["Description"] = a.Description,
                ["Cost"] = a.Cost.ToString("0.00", CultureInfo.InvariantCulture),
                ["Method"] = a.Method,
                ["DisposedDate"] = a.DisposedDate?.ToString("yyyy-MM-dd") ?? "",
                ["Notes"] = a.Notes,
                ["VehicleClass"] = string.IsNullOrWhiteSpace(a.VehicleClass) ? "None" : a.VehicleClass,
                ["BusinessUsePct"] = a.BusinessUsePct.ToString("0.###", CultureInfo.InvariantCulture)
            });
            ShadowBusinessSqliteAfterBusinessWrite("business-assets.csv");
        });
    }
}
