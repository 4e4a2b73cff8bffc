/*
 * Builds the retirement-planning inputs from key/value rows, saves them back, and maps future RSU
 * vest value by calendar year. Loading reads rows from the SQLite snapshot when one is available,
 * otherwise from retirement-inputs.csv. It fills defaults, then overlays retirement account
 * balances and the primary/spouse partner records, and normalizes for household type last. Saving
 * rewrites the CSV and pushes the person-level fields back into partners.csv under the data write
 * lock. The RSU map counts unvested shares from entered grants and falls back to the forecast
 * import only when no grants exist.
 */
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using CsvHelper;
using CsvHelper.Configuration;
using Dapper;
using Markdig;
using Microsoft.Data.Sqlite;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Reads the arguments as (bool, string) pairs and keeps each string whose bool is true. A pair
    /// of another shape is skipped, and an odd trailing argument is ignored. When nothing is kept,
    /// it returns what Items builds from the "no gap" message, so callers never get an empty list.
    /// </summary>
    private static List<string> ImprovementItems(params object[] pairs)
    {
        var items = new List<string>();
        for (var i = 0; i + 1 < pairs.Length; i += 2)
        {
            if (pairs[i] is bool condition && condition && pairs[i + 1] is string item)
            {
                items.Add(item);
            }
        }

        return items.Count > 0 ? items : Items("No immediate gap found for this area.");
    }

    /// <summary>
    /// Swallows any exception from read and returns fallback instead, so a failed read cannot be
    /// told apart from one that really returned the fallback value.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch { return fallback; }
    }

    /// <summary>
    /// The empty fallback list is created on every call, even when read succeeds.
    /// </summary>
    private static List<T> SafeList<T>(Func<List<T>> read) => Safe(read, new List<T>());

    public RetirementInputs LoadRetirementInputs()
    {
        // The snapshot wins whenever it can be read; its failure reason is discarded and the CSV
        // is used silently.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return LoadRetirementInputsFromRows(snapshot.RetirementInputs);
        }

        return LoadRetirementInputsFromFlatFile();
    }

    private RetirementInputs LoadRetirementInputsFromFlatFile()
    {
        // Missing Key/Value/Notes columns become empty strings, so a row lacking a Key ends up
        // under the empty key.
        var rows = ReadCsv("retirement-inputs.csv");
        return LoadRetirementInputsFromRows(rows.Select(r => new PersonalKeyValueRow(
            r.GetValueOrDefault("Key", ""),
            r.GetValueOrDefault("Value", ""),
            r.GetValueOrDefault("Notes", ""))));
    }

    private RetirementInputs LoadRetirementInputsFromRows(IEnumerable<PersonalKeyValueRow> rows)
    {
        // Keys match case-insensitively and a null key becomes "". Two rows whose keys differ only
        // in case make ToDictionary throw, so keys must be unique.
        var dict = rows.ToDictionary(r => r.Key ?? "", r => r.Value ?? "", StringComparer.OrdinalIgnoreCase);
        // Returns the value under newKey when that key exists, even if it is blank, so a blank new
        // key hides a filled old one. D2 then treats the blank as missing and uses its fallback.
        string Raw(string newKey, string oldKey) =>
            dict.TryGetValue(newKey, out var v) ? v :
            dict.TryGetValue(oldKey, out var v2) ? v2 : "";
        // Unlike D2, a key that is present is always handed to ParseMoney, even when its value is
        // blank.
        decimal D(string key, decimal fallback) =>
            dict.TryGetValue(key, out var v) ? ParseMoney(v) : fallback;
        decimal D2(string newKey, string oldKey, decimal fallback)
        {
            var raw = Raw(newKey, oldKey);
            return !string.IsNullOrWhiteSpace(raw) ? ParseMoney(raw) : fallback;
        }
        // Any unparsable value falls back, and so does a missing key; parsing uses the invariant
        // culture.
        int I(string key, int fallback) =>
            dict.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        int I2(string newKey, string oldKey, int fallback) =>
            int.TryParse(Raw(newKey, oldKey), NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        // A known birth date always wins over the stored age. Example: born in June and checked in
        // March, 40 calendar years later, AddYears gives a June date still ahead, so the age is
        // 39.
        int AgeFrom(DateTime? ft, int fallback)
        {
            if (ft is null) return fallback;
            var today = DateTime.Today;
            var years = today.Year - ft.Value.Year;
            if (today < ft.Value.AddYears(years)) years--;
            return years;
        }

        // The second key name is consulted only when the first is absent from the rows.
        var primaryBirth = Raw("Primary Birth Date", "Elsavex Birth Date");
        var spouseBirth = Raw("Spouse Birth Date", "Lanveria Birth Date");
        var primaryBirthDate = !string.IsNullOrWhiteSpace(primaryBirth) ? ParseDate(primaryBirth) : null;
        var spouseBirthDate = !string.IsNullOrWhiteSpace(spouseBirth) ? ParseDate(spouseBirth) : null;
        // Defaults apply when keys are missing: joint household, ages 40, retirement 65, planning
        // 92, SS claim and pension start 67, death 85, and 7/5/12/3 percent for returns,
        // volatility and inflation. AcaRule is kept untrimmed, and "cliff" is used only when the
        // key is absent.
        var inputs = new RetirementInputs
        {
            HouseholdType = dict.TryGetValue("Household Type", out var ht) && !string.IsNullOrWhiteSpace(ht) ? ht.Trim().ToLowerInvariant() : "joint",
            StateCode = dict.TryGetValue("State", out var sc) && !string.IsNullOrWhiteSpace(sc) ? sc.Trim().ToUpperInvariant() : "",
            PrimaryBirthDate = primaryBirthDate,
            SpouseBirthDate = spouseBirthDate,
            PrimaryCurrentAge = AgeFrom(primaryBirthDate, I2("Primary Current Age", "Elsavex Current Age", 40)),
            SpouseCurrentAge  = AgeFrom(spouseBirthDate,  I2("Spouse Current Age",  "Lanveria Current Age",  40)),
            PrimaryRetirementAge = I2("Primary Retirement Age", "Elsavex Retirement Age", 65),
            SpouseRetirementAge  = I2("Spouse Retirement Age",  "Lanveria Retirement Age", 65),
            PlanningAge = I("Planning Age", 92),
            Primary401kBalance   = D2("Primary 401k Balance",            "Elsavex 401k Balance",            0),
            Primary401kLoan      = D2("Primary 401k Loan Outstanding",   "Elsavex 401k Loan Outstanding",   0),
            PrimaryPensionBalance = D2("Primary Pension Cash Balance",   "Elsavex Pension Cash Balance",    0),
            SpouseSepIra         = D2("Spouse SEP IRA Balance",          "Lanveria SEP IRA Balance",         0),
            OtherRetirement      = D("Other Retirement Savings", 0),
            PrimaryAnnualContribution = D2("Primary Annual Contribution", "Elsavex Annual Contribution", 0),
            SpouseAnnualContribution  = D2("Spouse Annual Contribution",  "Lanveria Annual Contribution",  0),
            PreRetReturn  = D("Pre-Retirement Return", 7m),
            PostRetReturn = D("Post-Retirement Return", 5m),
            ReturnVolatility = D("Return Volatility", 12m),
            PostRetVolatility = D("Post-Retirement Volatility", 0m),
            Inflation = D("Inflation Rate", 3m),
            AnnualSpendingToday = D("Annual Spending Today", 0),
            AnnualHouseholdIncome = D("Annual Household Income", 0),
            PrimarySsMonthly  = D2("Primary SS Monthly",    "Elsavex SS Monthly",    0),
            PrimarySsClaimAge = I2("Primary SS Claim Age",  "Elsavex SS Claim Age",  67),
            SpouseSsMonthly   = D2("Spouse SS Monthly",     "Lanveria SS Monthly",    0),
            SpouseSsClaimAge  = I2("Spouse SS Claim Age",   "Lanveria SS Claim Age",  67),
            PrimaryPensionMonthly  = D2("Primary Pension Monthly",    "Elsavex Pension Monthly",    0),
            PrimaryPensionStartAge = I2("Primary Pension Start Age",  "Elsavex Pension Start Age",  67),
            PrimaryDeathAge = I2("Primary Death Age", "Elsavex Death Age", 85),
            SpouseDeathAge  = I2("Spouse Death Age",  "Lanveria Death Age", 85),
            SoloSpendingRatio = D("Solo Spending Ratio", 75m),
            AcaBenchmarkAnnual = D("ACA Benchmark Annual", 0m),
            AcaRule        = dict.TryGetValue("ACA Rule", out var ar) ? ar : "cliff",
            AcaFplBase     = D("ACA FPL Base (2-person)", 21150m),
            AcaCliffMultiple = D("ACA Cliff Multiple", 4.00m),
            AcaCapRate     = D("ACA Cap Rate", 9.96m),
        };

        // Enrich with partner data from the partners table.
        var partners = LoadPartners("partners.csv");
        // A partner is picked by Role, falling back to list position. With one unlabeled partner
        // the spouse is null, and with a single "spouse" record that record is also used as
        // primary.
        var primary = partners.FirstOrDefault(p => p.Role.Equals("primary", StringComparison.OrdinalIgnoreCase))
                      ?? partners.FirstOrDefault();
        var spouse  = partners.FirstOrDefault(p => p.Role.Equals("spouse",  StringComparison.OrdinalIgnoreCase))
                      ?? partners.Skip(1).FirstOrDefault();

        // Partner ShortName values drive name-based account matching below:
        // a retirement account is credited to whichever owner's name it mentions.
        var primaryName = primary?.ShortName ?? "";
        // A partner without a ShortName gets "", and the checks below treat "" as matching no
        // owner.
        var spouseName  = spouse?.ShortName ?? "";

        var accounts = GetAccountsSummary(null, true);

        // Sums retirement balances that none of the specific slots below claim.
        decimal extraRetirement = 0m;
        foreach (var row in accounts.Rows)
        {
            var typ = row.GetValueOrDefault("Type", "");
            var name = row.GetValueOrDefault("Account Name", "");
            var owner = row.GetValueOrDefault("Owner", "");
            // Only types beginning with "Retirement" count, and types mentioning loan-out are
            // dropped, so a loan is not counted as a second balance.
            if (!typ.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)) continue;
            if (typ.Contains("loan-out", StringComparison.OrdinalIgnoreCase)) continue;

            // This is a substring match on Owner. If both names appear, the branch order below
            // favors primary, because the primary checks come first.
            bool isPrimary = !string.IsNullOrEmpty(primaryName) && owner.Contains(primaryName, StringComparison.OrdinalIgnoreCase);
            bool isSpouse  = !string.IsNullOrEmpty(spouseName)  && owner.Contains(spouseName,  StringComparison.OrdinalIgnoreCase);
            var balance    = ParseMoney(row.GetValueOrDefault("Balance"));
            var vested     = ParseMoney(row.GetValueOrDefault("Vested Amount"));
            var loanOut    = ParseMoney(row.GetValueOrDefault("Loan Outstanding"));
            // BalanceSource "holdings" means Balance is used directly instead of preferring Vested
            // Amount.
            var fromHoldings = string.Equals(row.GetValueOrDefault("BalanceSource"), "holdings", StringComparison.OrdinalIgnoreCase);

            // A primary 401(k) always overwrites the loaded value, even with zero, and the last
            // matching account wins. The pension and SEP branches only replace the loaded value
            // when the balance is positive. Anything else with a positive balance, such as a
            // spouse 401(k) or a primary IRA, lands in extraRetirement.
            if (isPrimary && name.Contains("401(k)", StringComparison.OrdinalIgnoreCase))
            {
                // When the balance comes from holdings, use it as is; otherwise
                // prefer Vested Amount when it is set and fall back to Balance.
                inputs.Primary401kBalance = fromHoldings ? balance : (vested > 0 ? vested : balance);
                // A zero loan leaves the value read from the inputs in place.
                if (loanOut > 0) inputs.Primary401kLoan = loanOut;
            }
            else if (isPrimary && name.Contains("Pension", StringComparison.OrdinalIgnoreCase))
            {
                // A zero or negative pension balance keeps the loaded or default value.
                if (balance > 0) inputs.PrimaryPensionBalance = balance;
            }
            else if (isSpouse && (name.Contains("SEP-IRA", StringComparison.OrdinalIgnoreCase) || name.Contains("SEP IRA", StringComparison.OrdinalIgnoreCase)))
            {
                // Only the spouse's SEP IRA is mapped here; the name may be spelled with a hyphen
                // or a space.
                if (balance > 0) inputs.SpouseSepIra = balance;
            }
            else if (balance > 0)
            {
                // Example: a spouse Roth of 20000 and a primary IRA of 5000 add up to 25000 of
                // auto-detected savings.
                extraRetirement += balance;
            }
        }

        // The auto-detected total is stored apart from OtherRetirement, which stays as entered.
        inputs.AutoOtherRetirementFromAccounts = extraRetirement;
        // This flags a possible double count: the entered other savings and the auto-detected
        // accounts are both positive.
        inputs.PossibleRetirementDoubleEntry = inputs.OtherRetirement > 0m && extraRetirement > 0m;

        // Partner records override the key/value data, but only for fields that are set. Zero ages
        // or amounts leave the earlier value alone.
        if (primary is not null)
        {
            // The birth date and the partner's CurrentAge move together, so the age always matches
            // the birth date it came from.
            if (primary.BirthDate != default) { inputs.PrimaryBirthDate = primary.BirthDate; inputs.PrimaryCurrentAge = primary.CurrentAge; }
            if (primary.RetirementAge > 0)    inputs.PrimaryRetirementAge   = primary.RetirementAge;
            if (primary.DeathAge > 0)         inputs.PrimaryDeathAge        = primary.DeathAge;
            if (primary.SsClaimAge > 0)       inputs.PrimarySsClaimAge      = primary.SsClaimAge;
            if (primary.SsMonthlyAtFra > 0m)  inputs.PrimarySsMonthly       = primary.SsMonthlyAtFra;
            if (primary.AnnualContribution > 0m) inputs.PrimaryAnnualContribution = primary.AnnualContribution;
        }
        if (spouse is not null)
        {
            if (spouse.BirthDate != default)  { inputs.SpouseBirthDate = spouse.BirthDate; inputs.SpouseCurrentAge = spouse.CurrentAge; }
            if (spouse.RetirementAge > 0)     inputs.SpouseRetirementAge    = spouse.RetirementAge;
            if (spouse.DeathAge > 0)          inputs.SpouseDeathAge         = spouse.DeathAge;
            if (spouse.SsClaimAge > 0)        inputs.SpouseSsClaimAge       = spouse.SsClaimAge;
            if (spouse.SsMonthlyAtFra > 0m)   inputs.SpouseSsMonthly        = spouse.SsMonthlyAtFra;
            if (spouse.AnnualContribution > 0m) inputs.SpouseAnnualContribution = spouse.AnnualContribution;
        }

        // Runs after every overlay so it sees the merged values.
        inputs.NormalizeForHouseholdType();
        return inputs;
    }

    /// <summary>
    /// Writes every input back as key/value rows, then copies the person-level fields into the
    /// partner records.
    /// </summary>
    public void SaveRetirementInputs(RetirementInputs i)
    {
        // The CSV rewrite and both partner saves all run inside one call under the data write
        // lock.
        WithDataWriteLock(() =>
        {
        // Current ages are written too. On reload a saved birth date takes priority over them, and
        // they default to 40 when neither is saved.
        var rows = new (string, string, string)[]
        {
            ("Household Type", i.HouseholdType ?? "joint", "'joint' (MFJ + spouse) or 'single' (no spouse) — drives tax brackets, deduction, SS thresholds, ACA FPL"),
            ("State", (i.StateCode ?? "").ToUpperInvariant(), "Two-letter state of residence (e.g. IL) — drives the equity supplemental-withholding estimate on /Equity"),
            ("Primary Birth Date",  i.PrimaryBirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", "Primary partner DOB (current age derived from this)"),
            ("Spouse Birth Date",   i.SpouseBirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", "Spouse DOB (current age derived from this)"),
            ("Primary Current Age", i.PrimaryCurrentAge.ToString(CultureInfo.InvariantCulture), "Primary current age (used when no birth date is set)"),
            ("Spouse Current Age",  i.SpouseCurrentAge.ToString(CultureInfo.InvariantCulture), "Spouse current age (used when no birth date is set)"),
            ("Primary Retirement Age", i.PrimaryRetirementAge.ToString(CultureInfo.InvariantCulture), "Age primary plans to stop working"),
            ("Spouse Retirement Age",  i.SpouseRetirementAge.ToString(CultureInfo.InvariantCulture), "Age spouse plans to stop working"),
            ("Planning Age", i.PlanningAge.ToString(CultureInfo.InvariantCulture), "Money must last until both reach this age"),
            ("Primary 401k Balance", i.Primary401kBalance.ToString("0", CultureInfo.InvariantCulture), "Vested 401k investments"),
            ("Primary 401k Loan Outstanding", i.Primary401kLoan.ToString("0", CultureInfo.InvariantCulture), "401k loan — counted as part of retirement balance"),
            ("Primary Pension Cash Balance", i.PrimaryPensionBalance.ToString("0", CultureInfo.InvariantCulture), "Defined-benefit pension cash balance"),
            ("Spouse SEP IRA Balance", i.SpouseSepIra.ToString("0", CultureInfo.InvariantCulture), "Spouse SEP-IRA"),
            ("Other Retirement Savings", i.OtherRetirement.ToString("0", CultureInfo.InvariantCulture), "Any taxable brokerage / Roth / HSA earmarked for retirement"),
            ("Primary Annual Contribution", i.PrimaryAnnualContribution.ToString("0", CultureInfo.InvariantCulture), "Primary 401k contribution per year (incl. employer match)"),
            ("Spouse Annual Contribution", i.SpouseAnnualContribution.ToString("0", CultureInfo.InvariantCulture), "Spouse SEP-IRA contribution per year"),
            ("Pre-Retirement Return", i.PreRetReturn.ToString("0.##", CultureInfo.InvariantCulture), "Expected annual return while accumulating (%)"),
            ("Post-Retirement Return", i.PostRetReturn.ToString("0.##", CultureInfo.InvariantCulture), "Expected annual return after retirement (%)"),
            ("Return Volatility", i.ReturnVolatility.ToString("0.##", CultureInfo.InvariantCulture), "Accumulation-phase annual std-dev for Monte Carlo (%)"),
            ("Post-Retirement Volatility", i.PostRetVolatility.ToString("0.##", CultureInfo.InvariantCulture), "Decumulation-phase std-dev (%); 0 = use the same volatility for both phases"),
            ("Inflation Rate", i.Inflation.ToString("0.##", CultureInfo.InvariantCulture), "Annual inflation (%)"),
            ("Annual Spending Today", i.AnnualSpendingToday.ToString("0", CultureInfo.InvariantCulture), "Target retirement spending in today's dollars"),
            ("Annual Household Income", i.AnnualHouseholdIncome.ToString("0", CultureInfo.InvariantCulture), "Gross household income (drives Fidelity savings benchmarks + Stanley-Danko net-worth benchmark — leave 0 to hide both)"),
            ("Primary SS Monthly",   i.PrimarySsMonthly.ToString("0", CultureInfo.InvariantCulture), "Primary's estimated SS monthly benefit at claim age"),
            ("Primary SS Claim Age", i.PrimarySsClaimAge.ToString(CultureInfo.InvariantCulture), "Age primary claims SS"),
            ("Spouse SS Monthly",   i.SpouseSsMonthly.ToString("0", CultureInfo.InvariantCulture), "Spouse's estimated SS monthly at claim age"),
            ("Spouse SS Claim Age", i.SpouseSsClaimAge.ToString(CultureInfo.InvariantCulture), "Age spouse claims SS"),
            ("Primary Pension Monthly",  i.PrimaryPensionMonthly.ToString("0.00", CultureInfo.InvariantCulture), "Primary's defined-benefit pension monthly"),
            ("Primary Pension Start Age", i.PrimaryPensionStartAge.ToString(CultureInfo.InvariantCulture), "Age primary starts receiving pension"),
            ("Primary Death Age", i.PrimaryDeathAge.ToString(CultureInfo.InvariantCulture), "Life expectancy assumption for primary"),
            ("Spouse Death Age", i.SpouseDeathAge.ToString(CultureInfo.InvariantCulture), "Life expectancy assumption for spouse"),
            ("Solo Spending Ratio", i.SoloSpendingRatio.ToString("0.##", CultureInfo.InvariantCulture), $"Surviving spouse's spending as % of joint (typical: 70-80%)"),
            ("ACA Benchmark Annual", i.AcaBenchmarkAnnual.ToString("0", CultureInfo.InvariantCulture), "Benchmark silver plan annual cost for 2 adults age 62 in your area (today's $)"),
            ("ACA Rule", i.AcaRule, "'cap' = 8.5% MAGI cap (IRA-era, expired 12/31/2025), 'cliff' = statutory pre-ARPA / post-IRA hard 400% FPL cutoff — default for 2026+"),
            ("ACA FPL Base (2-person)", i.AcaFplBase.ToString("0", CultureInfo.InvariantCulture), "Federal Poverty Level for 2-person household (2025: $21,150 continental US — used for 2026 plan year)"),
            ("ACA Cliff Multiple", i.AcaCliffMultiple.ToString("0.##", CultureInfo.InvariantCulture), "Cliff threshold as multiple of FPL (4.0 = 400%; cliff reinstated for 2026)"),
            ("ACA Cap Rate", i.AcaCapRate.ToString("0.##", CultureInfo.InvariantCulture), "Max % of MAGI household pays for benchmark plan (9.96% = statutory top-band post-IRA-expiration; was 8.5% during IRA 2021-2025)"),
        };
        // The header and key names match what LoadRetirementInputsFromFlatFile reads. Only the new
        // key names are written, so older keys vanish after a save.
        var sb = new StringBuilder();
        sb.AppendLine("Key,Value,Notes");
        foreach (var (k, v, note) in rows)
        {
            // A note containing a comma or a quote is quoted and its inner quotes doubled, so say
            // "x" becomes "say ""x""". Keys and values are appended unchanged.
            var escapedNote = note.Contains(',') || note.Contains('"') ? "\"" + note.Replace("\"", "\"\"") + "\"" : note;
            sb.Append(k).Append(',').Append(v).Append(',').AppendLine(escapedNote);
        }
        // The CSV is written before the partners are touched.
        WriteDataText("retirement-inputs.csv", sb.ToString());

        // Also sync partner records so the partners page stays consistent.
        var partners = LoadPartners("partners.csv");
        // Uses the same role-then-position lookup as loading, so the records updated here are the
        // ones loading reads from.
        var primary = partners.FirstOrDefault(p => p.Role.Equals("primary", StringComparison.OrdinalIgnoreCase))
                      ?? partners.FirstOrDefault();
        var spouse  = partners.FirstOrDefault(p => p.Role.Equals("spouse",  StringComparison.OrdinalIgnoreCase))
                      ?? partners.Skip(1).FirstOrDefault();

        if (primary is not null)
        {
            // A missing birth date leaves the partner's stored date alone.
            if (i.PrimaryBirthDate.HasValue) primary.BirthDate = i.PrimaryBirthDate.Value;
            // These fields are copied even when zero. Loading ignores zero partner values, so a
            // zero here falls back to the CSV value on the next load.
            primary.RetirementAge  = i.PrimaryRetirementAge;
            primary.DeathAge       = i.PrimaryDeathAge;
            primary.SsClaimAge     = i.PrimarySsClaimAge;
            primary.SsMonthlyAtFra = i.PrimarySsMonthly;
            primary.AnnualContribution = i.PrimaryAnnualContribution;
            // When primary and spouse are the same record, it is saved twice and the spouse's
            // values are written last.
            SavePartner(primary, "partners.csv");
        }
        if (spouse is not null)
        {
            if (i.SpouseBirthDate.HasValue) spouse.BirthDate = i.SpouseBirthDate.Value;
            spouse.RetirementAge  = i.SpouseRetirementAge;
            spouse.DeathAge       = i.SpouseDeathAge;
            spouse.SsClaimAge     = i.SpouseSsClaimAge;
            spouse.SsMonthlyAtFra = i.SpouseSsMonthly;
            spouse.AnnualContribution = i.SpouseAnnualContribution;
            // Each partner is saved on its own, so a failure here leaves the CSV already
            // rewritten.
            SavePartner(spouse, "partners.csv");
        }
        });
    }

    // ---- Retirement projection (shared engine: FinanceCore.RetirementProjectionEngine) ----
    // Year-by-year cash flows (income / living / taxes) from the shared projection engine.
    private (decimal Income, decimal Living, decimal Taxes) YearCashFlows(RetirementInputs i, int y,
        decimal primaryPia, decimal spousePia, decimal primaryOwn, decimal spouseOwn) => ZenviVia.FinanceCore.RetirementProjectionEngine.YearCashFlows(i, y, primaryPia, spousePia, primaryOwn, spouseOwn);

    /// <summary>
    /// Gives callers a read-only view of the per-year map built below.
    /// </summary>
    public IReadOnlyDictionary<int, decimal> GetRsuUpsideMap(DateTime? asOf = null) =>
        BuildRsuYearMap(asOf);

    /// <summary>
    /// Maps each vest year to the value still to come, with grants taking priority over the
    /// forecast import.
    /// </summary>
    private Dictionary<int, decimal> BuildRsuYearMap(DateTime? asOf = null)
    {
        // The time of day is dropped so vest checks compare whole dates.
        var asOfDate = (asOf ?? DateTime.Today).Date;
        var map = new Dictionary<int, decimal>();

        // Entered grants are authoritative: count only unvested shares.
        var equity = GetEquitySummary(asOfDate, null, true);
        // Grants come already valued from the equity summary at asOfDate.
        foreach (var gv in equity.Grants)
        {
            // A grant without a positive per-share value adds nothing.
            if (gv.PerShareValue <= 0m) continue;
            foreach (var v in gv.Grant.Vests)
            {
                // Vests already vested by asOfDate are skipped, leaving only future value.
                if (v.HasVested(asOfDate)) continue;
                var val = v.Shares * gv.PerShareValue;
                if (val <= 0m) continue;
                // Values are summed by the vest's calendar year. Example: two unvested vests of
                // 100 shares each at 50 in the same year give 10000 for that year.
                map[v.VestDate.Year] = map.GetValueOrDefault(v.VestDate.Year) + val;
            }
        }

        // Once any grant exists, the forecast file is ignored, even if every grant added nothing
        // to the map.
        if (equity.Grants.Count > 0) return map;

        // Fallback path: estimated RSU events from the imported forecast file.
        foreach (var e in LoadRsuForecast("imports/PotentialIncomeForecastExport.csv").Events)
        {
            // Only events dated strictly after asOfDate count; one vesting that day is treated as
            // already received.
            if (e.VestDate.Date <= asOfDate) continue;
            // Forecast value includes cash dividends along with the estimated share value.
            var val = e.EstimatedValue + e.CashDividends;
            if (val <= 0m) continue;
            map[e.VestDate.Year] = map.GetValueOrDefault(e.VestDate.Year) + val;
        }
        return map;
    }
}
