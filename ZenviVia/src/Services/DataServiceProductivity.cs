/*
 * Works out estimated-tax views for one tax year: a payment jar with even-pace tracking and
 * per-quarter totals, and a safe-harbor plan built from saved business settings. It also holds CSV
 * cell escaping, a Schedule C line sort key, and readers that turn business data into string rows
 * or asset lists. Every reader tries the SQLite read snapshot first and falls back to the flat
 * files when that fails. Migration, shadow writes and deletion clear the snapshot cache before and
 * after touching the SQLite file, so later reads do not use an old snapshot. SQLite is used only
 * while encryption is on, not in error and unlocked.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Dapper;
using ZenviVia.Models;
using ZenviVia.FinanceCore;
using static ZenviVia.Services.AuditQualityArchitecture;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Starts one zero-total bucket per deadline, then puts each payment in the first bucket whose
    /// window runs from 60 days before its due date to 7 days after it. Payments outside every
    /// window are dropped. For a deadline of Apr 15, a payment on Feb 20 counts toward it, but one
    /// on Apr 25 counts only if another deadline's window covers it.
    /// </summary>
    private List<(string Quarter, DateTime Due, decimal Fed, decimal State)> BucketEstimatedTaxByQuarter(int year, List<(DateTime Paid, decimal Amount, bool Federal)> payments)
    {
        var buckets = GetQuarterlyEstimatedTaxDeadlines(year)
            .Select(dl => (Quarter: dl.Quarter, Due: dl.Due, Fed: 0m, State: 0m))
            .ToList();

        foreach (var p in payments)
        {
            // When windows overlap, FindIndex returns the earliest bucket in deadline-list order.
            var idx = buckets.FindIndex(b => p.Paid >= b.Due.AddDays(-60) && p.Paid <= b.Due.AddDays(7));
            if (idx < 0) continue;
            // The buckets are value tuples, so the copy must be written back into the list.
            // Changing b alone would leave the list unchanged.
            var b = buckets[idx];
            if (p.Federal) b.Fed += p.Amount; else b.State += p.Amount;
            buckets[idx] = b;
        }
        return buckets;
    }

        /// <summary>
        /// Compares the amount paid so far with a straight-line pace toward the target. With a
        /// target of 8000 and two deadlines passed, the pace is 4000. A payment total of 3000 then
        /// gives a delta of -1000 and 5000 remaining.
        /// </summary>
        public EstimatedTaxJar GetEstimatedTaxJar(int year, decimal target, bool federalOnly = false)
        {
            var (fedId, stateId) = ResolveEstimatedTaxCategoryIds(federalOnly);
            var payments = GetEstimatedTaxPayments(year, federalOnly);
            // When federalOnly is set, state payments are filtered out again here, so both the
            // total and the quarter buckets show only federal amounts.
            if (federalOnly) payments = payments.Where(p => p.Federal).ToList();
            var paid = payments.Sum(p => p.Amount);

            // A negative target is clamped to zero, so Remaining and the pace never go negative
            // because of the target.
            var t = Math.Max(0m, target);
            var deadlines = GetQuarterlyEstimatedTaxDeadlines(year);
            var today = DateTime.Today;
            // A deadline that falls today counts as elapsed.
            var quartersElapsed = deadlines.Count(d => d.Due.Date <= today);
            // The pace always divides by four, whatever number of deadlines was returned.
            var evenPace = t * quartersElapsed / 4m;

            return new EstimatedTaxJar
            {
                Year = year,
                FederalOnly = federalOnly,
                Target = t,
                PaidToDate = paid,
                Remaining = Math.Max(0m, t - paid),
                EvenPaceToDate = evenPace,
                AheadBehindDelta = paid - evenPace,
                QuartersElapsed = quartersElapsed,
                HasCategory = federalOnly
                    ? !string.IsNullOrEmpty(fedId)
                    : !string.IsNullOrEmpty(fedId) || !string.IsNullOrEmpty(stateId),
                ByQuarter = BucketEstimatedTaxByQuarter(year, payments).Select(b => new EstimatedTaxQuarter
                {
                    Quarter = b.Quarter,
                    Due = b.Due,
                    Paid = b.Fed + b.State
                }).ToList()
            };
        }

        // ---- Estimated tax safe harbor + next installment (planning only — issues no payment instructions) ----

        public EstimatedTaxSafeHarborPlan GetEstimatedTaxSafeHarbor(int year)
        {
            // -1 is the "not set" value, so a saved prior-year tax of zero still counts as
            // present.
            var priorTax = ReadBusinessSetting("PriorYearTax", -1m);
            var planYear = (int)ReadBusinessSetting("EstimatedTaxPlanYear", -1m);
            var hasPrior = priorTax >= 0m;
            // Prior inputs saved for a different plan year are reported as stale and not used, so
            // the tax, AGI and withholding passed on all become zero.
            var stale = hasPrior && planYear != year;
            var usablePrior = hasPrior && planYear == year;
            var usablePriorTax = usablePrior ? Math.Max(0m, priorTax) : 0m;

            // AGI is read only when prior inputs are usable. Otherwise it stays -1, which makes
            // hasAgi false and usableAgi 0.
            var priorAgi = usablePrior ? ReadBusinessSetting("PriorYearAgi", -1m) : -1m;
            var hasAgi = priorAgi >= 0m;
            var usableAgi = Math.Max(0m, priorAgi);
            var expectedWithholding = usablePrior ? Math.Max(0m, ReadBusinessSetting("ExpectedWithholding", 0m)) : 0m;

            var rin = LoadRetirementInputs();
            // The safe-harbor filing status comes from the retirement inputs. The projection below
            // reads its own filing setting, so the two can differ.
            var filing = rin.IsSingle ? FilingStatus.Single : FilingStatus.Mfj;

            var projPlanYear = (int)ReadBusinessSetting("ProjectionPlanYear", -1m);
            var projIncome = ReadBusinessSetting("ProjectedCurrentYearIncome", -1m);
            var projProfit = ReadBusinessSetting("ProjectedCurrentYearProfit", -1m);
            // A projection needs income above zero and profit of zero or more. Zero income counts
            // as no projection.
            var hasProjectionInputs = projIncome > 0m && projProfit >= 0m;
            // Flagged stale only when a positive saved year differs from this year. An unset year
            // (-1) is neither stale nor usable.
            var projectionStale = hasProjectionInputs && projPlanYear > 0 && projPlanYear != year;
            // A projection is used only when the prior-year inputs are also usable for this year.
            var hasProjection = usablePrior && hasProjectionInputs && projPlanYear == year;
            // Any value other than "joint" (case-insensitive, trimmed), including a missing
            // setting, gives Single.
            var projFilingStr = (FindBusinessSettingValue(ReadBusinessSettingsRows(), "ProjectionFilingStatus") ?? "").Trim();
            var projJoint = string.Equals(projFilingStr, "joint", StringComparison.OrdinalIgnoreCase);
            var projectionKind = projJoint ? FilingStatus.Mfj : FilingStatus.Single;
            decimal? projectedCurrentYearTax = null;
            // Stays at its default when no projection is computed, and its fields are still copied
            // into the plan below.
            var projectionFullYear = default(CurrentYearTaxProjection);
            if (hasProjection)
            {
                projectionFullYear = CurrentYearTaxProjectionMath.Project(projIncome, Math.Max(0m, projProfit), projectionKind, year, 0m);
                projectedCurrentYearTax = projectionFullYear.ProjectedTotalTax;
            }

            // Passes clamped amounts plus separate flags, so Compute can tell missing inputs
            // (hasPrior false) from stale ones (hasPrior true, usable false).
            var result = EstimatedTaxMath.Compute(
                priorYearTax: usablePriorTax,
                priorYearAgi: usableAgi,
                status: filing,
                expectedWithholding: expectedWithholding,
                projectedCurrentYearTax: projectedCurrentYearTax,
                hasPriorYear: hasPrior,
                hasUsablePriorYearInputs: usablePrior,
                priorYearAgiProvided: hasAgi);

            var (nextDeadline, nextLabel) = NextDeadlineForTaxYear(year, DateTime.Today);
            var deadlines = GetQuarterlyEstimatedTaxDeadlines(year);
            // The amount due to date is the per-installment amount times the deadlines passed, for
            // example 1500 × 3 = 4500.
            var quartersElapsed = deadlines.Count(d => d.Due.Date <= DateTime.Today);
            var dueToDate = result.PerInstallmentAmount * quartersElapsed;

            return new EstimatedTaxSafeHarborPlan
            {
                Year = year,
                HasInputs = usablePrior,
                InputsStale = stale,
                SavedPlanYear = planYear,
                PriorYearTax = usablePriorTax,
                PriorYearAgi = usableAgi,
                PriorYearAgiProvided = hasAgi,
                ExpectedWithholding = expectedWithholding,
                Result = result,
                NextDeadline = nextDeadline,
                NextDeadlineLabel = nextLabel,
                QuartersElapsed = quartersElapsed,
                DueToDate = dueToDate,
                HasProjection = hasProjection,
                ProjectionStale = projectionStale,
                ProjectionFilingJoint = projJoint,
                ProjectedCurrentYearIncome = hasProjectionInputs ? projIncome : 0m,
                ProjectedCurrentYearProfit = hasProjectionInputs ? Math.Max(0m, projProfit) : 0m,
                ProjectedCurrentYearTotalTax = projectionFullYear.ProjectedTotalTax,
                ProjectedIncomeTax = projectionFullYear.OrdinaryIncomeTax,
                ProjectedSeTax = projectionFullYear.SelfEmploymentTax,
            };
        }

        /// <summary>
        /// Prefixes an apostrophe when the first non-whitespace character is =, +, - or @, or when
        /// the very first character is a tab, CR or LF. Spreadsheets then read the cell as text,
        /// and the result is CSV-escaped. " =SUM(A1)" becomes "' =SUM(A1)". A plain "-5.00" also
        /// gets the prefix.
        /// </summary>
        private static string CsvSpreadsheetSafe(string? value)
        {
            var v = value ?? "";
            // For an empty or all-whitespace value FirstOrDefault returns '\0', which matches none
            // of the formula characters.
            var firstVisible = v.FirstOrDefault(ch => !char.IsWhiteSpace(ch));
            var formulaStart = firstVisible is '=' or '+' or '-' or '@';
            if (formulaStart || (v.Length > 0 && v[0] is '\t' or '\r' or '\n')) v = "'" + v;
            return CsvEsc(v);
        }

        /// <summary>
        /// Wraps the value in double quotes and doubles any inner quotes when it contains a comma,
        /// quote, CR or LF. For example, a"b,c becomes "a""b,c". Null and empty both give an empty
        /// field.
        /// </summary>
        private static string CsvEsc(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;
        }

        /// <summary>
        /// Builds a sort key from the leading digits times ten plus the position of the first
        /// letter after them. "24b" gives 242, which sorts after "24a" (241) and before "25" (250).
        /// Null, empty or values without leading digits give 999.
        /// </summary>
        private static int ParseScheduleCLineOrder(string? line)
        {
            if (string.IsNullOrEmpty(line)) return 999;
            var digits = new string(line.TakeWhile(char.IsDigit).ToArray());
            if (!int.TryParse(digits, out var n)) return 999;
            // The tail is trimmed and lowercased, so "24 B" also gives 242. Only its first
            // character is used.
            var tail = line.Substring(digits.Length).Trim().ToLowerInvariant();
            var sub = tail.Length == 0 ? 0 : (tail[0] - 'a' + 1);
            return n * 10 + sub;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so "Office-Supplies " and "office supplies"
        /// both become "officesupplies".
        /// </summary>
        private static string NormalizeForMatch(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Both sources produce the same Key/Value/Notes columns, so callers do not depend on where
        /// the data came from.
        /// </summary>
        private List<Dictionary<string, string>> ReadBusinessSettingsRows()
        {
            if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
                return snapshot.Settings.Select(s => Row(
                    ("Key", s.Key), ("Value", s.Value), ("Notes", s.Notes))).ToList();
            return LoadBusinessSettingsFromFlatFile().Select(s => Row(
                ("Key", s.Key), ("Value", s.Value), ("Notes", s.Notes))).ToList();
        }

        /// <summary>
        /// Amounts become invariant two-decimal text, so 1234.5 is read back as "1234.50" from
        /// either source.
        /// </summary>
        private List<Dictionary<string, string>> ReadBusinessMonthlyRows()
        {
            if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
                return snapshot.Monthly.Select(m => Row(
                    ("Month", m.Month), ("Revenue", MoneyText(m.Revenue)), ("Expenses", MoneyText(m.Expenses)),
                    ("Net Cash Margin", MoneyText(m.NetCashMargin)), ("Notes", m.Notes))).ToList();
            return LoadBusinessMonthlyFromFlatFile().Select(m => Row(
                ("Month", m.Month), ("Revenue", MoneyText(m.Revenue)), ("Expenses", MoneyText(m.Expenses)),
                ("Net Cash Margin", MoneyText(m.NetCashMargin)), ("Notes", m.Notes))).ToList();
        }

        private List<Dictionary<string, string>> ReadScheduleCMappingRows()
        {
            if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
                return snapshot.ScheduleCMapping.Select(m => Row(
                    ("ScheduleCLine", m.ScheduleCLine), ("LineLabel", m.LineLabel), ("Section", m.Section),
                    ("CategoryId", m.CategoryId.ToString(CultureInfo.InvariantCulture)),
                    ("CategoryName", m.CategoryName), ("Notes", m.Notes))).ToList();
            return LoadScheduleCMappingFromFlatFile().Select(m => Row(
                ("ScheduleCLine", m.ScheduleCLine), ("LineLabel", m.LineLabel), ("Section", m.Section),
                ("CategoryId", m.CategoryId.ToString(CultureInfo.InvariantCulture)),
                ("CategoryName", m.CategoryName), ("Notes", m.Notes))).ToList();
        }

        /// <summary>
        /// The Miles format drops trailing zeros but keeps up to 29 fractional digits, so 12.50
        /// becomes "12.5".
        /// </summary>
        private List<Dictionary<string, string>> ReadBusinessMileageRows()
        {
            if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
                return snapshot.Mileage.Select(m => Row(
                    ("Id", m.Id.ToString(CultureInfo.InvariantCulture)), ("Date", DateText(m.TripDate)),
                    ("StartLocation", m.StartLocation), ("EndLocation", m.EndLocation), ("Purpose", m.Purpose),
                    ("Miles", m.Miles.ToString("0.#############################", CultureInfo.InvariantCulture)),
                    ("Notes", m.Notes))).ToList();
            return LoadBusinessMileageFromFlatFile().Select(m => Row(
                ("Id", m.Id.ToString(CultureInfo.InvariantCulture)), ("Date", DateText(m.TripDate)),
                ("StartLocation", m.StartLocation), ("EndLocation", m.EndLocation), ("Purpose", m.Purpose),
                ("Miles", m.Miles.ToString("0.#############################", CultureInfo.InvariantCulture)),
                ("Notes", m.Notes))).ToList();
        }

        private List<Dictionary<string, string>> ReadBusinessContractorPaymentRows()
        {
            if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
                return snapshot.ContractorPayments.Select(p => Row(
                    ("Id", p.Id.ToString(CultureInfo.InvariantCulture)), ("Date", DateText(p.PaidOn)),
                    ("Vendor", p.Vendor), ("Amount", MoneyText(p.Amount)), ("Purpose", p.Purpose),
                    ("Notes", p.Notes))).ToList();
            return LoadContractorPaymentsFromFlatFile().Select(p => Row(
                ("Id", p.Id.ToString(CultureInfo.InvariantCulture)), ("Date", DateText(p.PaidOn)),
                ("Vendor", p.Vendor), ("Amount", MoneyText(p.Amount)), ("Purpose", p.Purpose),
                ("Notes", p.Notes))).ToList();
        }

        /// <summary>
        /// Copies each asset into a new BusinessAsset, so SQLite and flat-file reads return the
        /// same type.
        /// </summary>
        private List<BusinessAsset> LoadBusinessAssetsFromReadPath()
        {
            if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
                return snapshot.Assets.Select(a => new BusinessAsset
                {
                    AssetId = a.AssetId,
                    AcquiredDate = a.AcquiredDate,
                    Description = a.Description,
                    Cost = a.Cost,
                    Method = a.Method,
                    DisposedDate = a.DisposedDate,
                    Notes = a.Notes,
                    VehicleClass = a.VehicleClass,
                    BusinessUsePct = a.BusinessUsePct
                }).ToList();
            return LoadBusinessAssetsForReadFromFlatFile();
        }

        private List<BusinessAsset> LoadBusinessAssetsForReadFromFlatFile()
        {
            return LoadBusinessAssetsFromFlatFile().Select(a => new BusinessAsset
            {
                AssetId = a.AssetId,
                AcquiredDate = a.AcquiredDate,
                Description = a.Description,
                Cost = a.Cost,
                Method = a.Method,
                DisposedDate = a.DisposedDate,
                Notes = a.Notes,
                VehicleClass = a.VehicleClass,
                BusinessUsePct = a.BusinessUsePct
            }).ToList();
        }

        /// <summary>
        /// Column lookups ignore case and null values become empty strings. A repeated column name
        /// would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> Row(params (string Column, string? Value)[] values) =>
            values.ToDictionary(v => v.Column, v => v.Value ?? "", StringComparer.OrdinalIgnoreCase);

        private static string MoneyText(decimal value) =>
            value.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// An unset DateTime is written as an empty cell, not as year 0001.
        /// </summary>
        private static string DateText(DateTime value) =>
            value == default ? "" : value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public string BusinessSqlitePath => Path.Combine(DataFolder, BusinessSqliteFileName);

    /// <summary>
    /// Migration and shadow writes share one sync path and differ only in the reason label on the
    /// report.
    /// </summary>
    public BusinessSqliteParityReport MigrateBusinessSqliteFromFlatFiles() =>
        SyncBusinessSqliteFromFlatFiles("migration");

    public BusinessSqliteParityReport ShadowBusinessSqliteAfterBusinessWrite(string reason) =>
        SyncBusinessSqliteFromFlatFiles($"shadow-write:{reason}");

    /// <summary>
    /// Compares the flat files with the SQLite contents without writing anything. A missing file or
    /// any exception is returned as a diverged report instead of being thrown.
    /// </summary>
    public BusinessSqliteParityReport CheckBusinessSqliteParity()
    {
        if (!TryUseBusinessSqlite(out var skipReason))
            return BusinessSqliteParityReport.Skip(skipReason);
        if (!File.Exists(BusinessSqlitePath))
            return BusinessSqliteParityReport.Diverged("parity-check",
                new[] { "business.sqlite is missing; run the flat-to-SQLite migration." },
                Array.Empty<BusinessSqliteParityMetric>());
        try
        {
            var staged = BuildBusinessSqliteSnapshotFromFlatFiles();
            var sqlite = OpenBusinessSqliteStore().LoadSnapshot();
            return CompareBusinessSqliteSnapshots("parity-check", staged, sqlite);
        }
        catch (Exception ex)
        {
            return BusinessSqliteParityReport.Diverged("parity-check",
                new[] { $"parity check failed: {ex.GetType().Name}: {ex.Message}" },
                Array.Empty<BusinessSqliteParityMetric>());
        }
    }

    public BusinessSqliteReadSourceStatus GetBusinessSqliteReadSourceStatus()
    {
        // Only the status out value is wanted; the snapshot itself is discarded.
        TryLoadBusinessSqliteReadSnapshot(out _, out var status);
        return status;
    }

    public void DeleteBusinessSqliteShadowIfExists()
    {
        // The cache is cleared before the delete and again in finally, so no snapshot of the
        // removed file survives even if the delete throws.
        InvalidateBusinessSqliteReadSnapshotCache();
        try
        {
            var path = BusinessSqlitePath;
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Disable/rollback must not be impossible just because a stale shadow
            // could not be removed. The flat-file path does not read business.sqlite.
        }
        finally
        {
            InvalidateBusinessSqliteReadSnapshotCache();
        }
    }

    /// <summary>
    /// Replaces the SQLite contents with a snapshot staged from the flat files, then reloads it and
    /// compares the two. The report therefore reflects what the store actually holds after the
    /// write. Failures become diverged reports.
    /// </summary>
    private BusinessSqliteParityReport SyncBusinessSqliteFromFlatFiles(string reason)
    {
        // Clearing the cache on both sides of the write keeps readers from seeing a snapshot taken
        // before or during the replace.
        InvalidateBusinessSqliteReadSnapshotCache();
        try
        {
            if (!TryUseBusinessSqlite(out var skipReason))
                return BusinessSqliteParityReport.Skip(skipReason);
            var staged = BuildBusinessSqliteSnapshotFromFlatFiles();
            var store = OpenBusinessSqliteStore();
            store.ReplaceSnapshot(staged);
            var sqlite = store.LoadSnapshot();
            return CompareBusinessSqliteSnapshots(reason, staged, sqlite);
        }
        catch (Exception ex)
        {
            return BusinessSqliteParityReport.Diverged(reason,
                new[] { $"sync failed: {ex.GetType().Name}: {ex.Message}" },
                Array.Empty<BusinessSqliteParityMetric>());
        }
        finally
        {
            InvalidateBusinessSqliteReadSnapshotCache();
        }
    }

    /// <summary>
    /// The checks run in the order off, error, locked, and the first one that fails supplies the
    /// skip reason.
    /// </summary>
    private bool TryUseBusinessSqlite(out string reason)
    {
        if (!EncryptionEnabled)
        {
            reason = "data encryption is off; no DEK is available for the keyed business SQLite shadow.";
            return false;
        }
        if (EncryptionError)
        {
            reason = "data encryption is in an error state; refusing to open the keyed business SQLite shadow.";
            return false;
        }
        if (EncryptionLocked)
        {
            reason = "data encryption is locked; unlock before syncing the keyed business SQLite shadow.";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// A new store is created on each call, bound to this service and the current path.
    /// </summary>
    private BusinessSqliteStore OpenBusinessSqliteStore() =>
        new(new BusinessSqliteConnectionFactory(this, BusinessSqlitePath));
}
