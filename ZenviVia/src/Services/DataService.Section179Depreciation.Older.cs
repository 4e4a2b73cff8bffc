/*
 * Saves home-office settings and business assets to CSV data files, works out each asset's
 * depreciation and the Section 179 limits for a tax year, computes self-employment tax, and builds
 * a zip pack for the accountant. Each write runs inside WithDataWriteLock, adds or updates rows,
 * and then calls ShadowBusinessSqliteAfterBusinessWrite for the changed file. For depreciation,
 * LoadAssets feeds BuildAssetLine, which takes the business-use share of cost and then either
 * applies the acquisition-year Section 179 rules or looks up a half-year MACRS table by years
 * held. GetAssetDepreciation then filters, sorts and totals those lines. BuildAccountantPack
 * gathers the report data and passes every zip entry through RedactTaxIdentifiers.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CsvHelper;
using ZenviVia.FinanceCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using FcMarginalStackMath = ZenviVia.FinanceCore.MarginalStackMath;
using FcMarginalIncomeType = ZenviVia.FinanceCore.MarginalIncomeType;
using FcRetirementInputs = ZenviVia.FinanceCore.RetirementInputs;
using FcFilingStatus = ZenviVia.FinanceCore.FilingStatus;

namespace ZenviVia.Services;

public partial class DataService
{
    // --------------------------------------------------------------------
    // Home office deduction.
    // --------------------------------------------------------------------

    public void SaveHomeOffice(decimal officeSqft, decimal homeSqft, decimal annualExpenses, string method)
    {
        // Single-writer for business-settings.csv.
        WithDataWriteLock(() =>
        {
            // Any method other than exactly "simplified" or "actual" is stored as "auto". The
            // match is case-sensitive, so "Simplified" also becomes "auto".
            var normalized = method is "simplified" or "actual" ? method : "auto";
            // Invariant culture keeps the decimal point a period in the CSV whatever the machine's
            // locale. The "0.##" format drops trailing zeros, so 150.50 is stored as "150.5".
            UpsertSetting("HomeOfficeSqft", officeSqft.ToString("0.##", CultureInfo.InvariantCulture));
            UpsertSetting("HomeTotalSqft", homeSqft.ToString("0.##", CultureInfo.InvariantCulture));
            UpsertSetting("HomeAnnualExpenses", annualExpenses.ToString("0.00", CultureInfo.InvariantCulture));
            UpsertSetting("HomeOfficeMethod", normalized);
            // The mirror runs once, after all four settings are written, and stays inside the lock
            // so no other writer can change the file between the CSV writes and the mirror.
            ShadowBusinessSqliteAfterBusinessWrite("business-settings.csv");
        });
    }

    /// <summary>
    /// Reads the whole settings file on every call, so each of the four upserts in SaveHomeOffice
    /// re-reads the file and sees the rows written just before it. Callers must already hold the
    /// write lock.
    /// </summary>
    private void UpsertSetting(string key, string value)
    {
        // Keys are matched case-insensitively, so "homeofficesqft" and "HomeOfficeSqft" count as
        // the same setting.
        var rows = ReadCsv("business-settings.csv");
        if (rows.Any(r => string.Equals(r.GetValueOrDefault("Key"), key, StringComparison.OrdinalIgnoreCase)))
        {
            // The predicate rewrites every row whose key matches, so if a key appears more than
            // once, all copies get the new value.
            UpdateCsvRows("business-settings.csv",
                row => string.Equals(row.GetValueOrDefault("Key"), key, StringComparison.OrdinalIgnoreCase),
                row => row["Value"] = value);
        }
        else
        {
            // Only Key and Value are written for a new setting.
            AppendCsvRow("business-settings.csv", new Dictionary<string, string>
            {
                ["Key"] = key,
                ["Value"] = value,
            });
        }
    }

    // --------------------------------------------------------------------
    // Assets + depreciation.
    // --------------------------------------------------------------------

    /// <summary>
    /// Half-year convention MACRS rate tables for 5- and 7-year property,
    /// one rate per year held.
    /// </summary>
    private static readonly decimal[] Macrs5HalfYear = { 0.20m, 0.32m, 0.192m, 0.1152m, 0.1152m, 0.0576m };
    /// <summary>
    /// Each table's rates add up to exactly 1.0. Because of the half-year convention the final half
    /// year spills into an extra year, so the 5-year table has 6 entries and the 7-year table has
    /// 8. BuildAssetLine uses years held as the index.
    /// </summary>
    private static readonly decimal[] Macrs7HalfYear = { 0.1429m, 0.2449m, 0.1749m, 0.1249m, 0.0893m, 0.0892m, 0.0893m, 0.0446m };

    /// <summary>
    /// Assets nobody picked a class for are read against this title keyword
    /// list — a signal to look, never an assumption.
    /// </summary>
    private static readonly string[] VehicleWords =
    {
        "car", "truck", "van", "pickup", "jeep", "suv", "vehicle", "auto", "automobile", "crossover", "sedan",
    };

    public List<BusinessAsset> LoadAssets()
    {
        // This reads through the general read path. AppendAsset, by contrast, takes its next ID
        // from the flat CSV file directly.
        return LoadBusinessAssetsFromReadPath();
    }

    public void AppendAsset(BusinessAsset a)
    {
        // The migration, the ID lookup, the append and the mirror all run under one lock, so two
        // concurrent appends cannot be given the same AssetId.
        WithDataWriteLock(() =>
        {
        // Migrate first so rows written before VehicleClass/BusinessUsePct
        // existed get those columns — and valid defaults — before we append.
        EnsureBusinessAssetsColumns();

        // This reads after the migration, so every row it parses already has the new columns.
        var existing = LoadBusinessAssetsForReadFromFlatFile();
        // The next ID is the current maximum plus one, and 1 when the file has no assets. With IDs
        // 1, 2 and 7, the new asset gets 8.
        var nextId = existing.Count == 0 ? 1 : existing.Max(x => x.AssetId) + 1;
        // A blank VehicleClass is stored as "None", matching the default that
        // NormalizeVehicleClass falls back to.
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
            ["BusinessUsePct"] = a.BusinessUsePct.ToString("0.###", CultureInfo.InvariantCulture),
        });
        // The mirror runs after the append so it reflects the new row.
        ShadowBusinessSqliteAfterBusinessWrite("business-assets.csv");
        });
    }

    /// <summary>
    /// One-time migration for business-assets.csv (locked write path): files
    /// written before vehicle support lack the VehicleClass/BusinessUsePct
    /// columns, so this rewrites the whole file with defaults (VehicleClass
    /// None, BusinessUsePct 100) on every existing row — preserving any
    /// comment-header lines verbatim. Idempotent: does nothing once the
    /// columns are present.
    /// </summary>
    private void EnsureBusinessAssetsColumns()
    {
        // If the file doesn't exist, there is nothing to migrate; the later append is left to
        // create it.
        if (!DataFileExists("business-assets.csv"))
        {
            return;
        }

        // Comment lines that start with "#" before the header are collected so the rebuilt file
        // can put them back in the same order.
        var comments = new List<string>();
        var header = "";
        foreach (var l in ReadDataLines("business-assets.csv"))
        {
            // Only "#" lines that come before the header are kept. Blank lines are skipped, and
            // scanning stops at the first other line, which is taken as the header.
            if (l.StartsWith("#"))
            {
                comments.Add(l);
            }
            else if (!string.IsNullOrWhiteSpace(l))
            {
                header = l;
                break;
            }
        }

        // If the file has only comments or blank lines, the header stays "" and neither column is
        // found. The file is then rewritten with just the comments and the new header.
        var cols = header.Split(',').Select(h => h.Trim()).ToList();
        if (cols.Contains("VehicleClass", StringComparer.OrdinalIgnoreCase)
            && cols.Contains("BusinessUsePct", StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // The rows are read fully before the rebuild starts, because WriteDataText below
        // overwrites the same file.
        var rows = ReadCsv("business-assets.csv").ToList();
        var rebuilt = new StringBuilder();
        foreach (var c in comments)
        {
            rebuilt.AppendLine(c);
        }

        // The header is written in a fixed column order, so any columns the file had that are not
        // in this list are dropped.
        rebuilt.AppendLine("AssetId,AcquiredDate,Description,Cost,Method,DisposedDate,Notes,VehicleClass,BusinessUsePct");
        foreach (var r in rows)
        {
            // A present but blank value is replaced too; the default passed to GetValueOrDefault
            // only covers a missing column.
            var vehicleClass = r.GetValueOrDefault("VehicleClass", "");
            if (string.IsNullOrWhiteSpace(vehicleClass))
            {
                vehicleClass = "None";
            }

            var businessUsePct = r.GetValueOrDefault("BusinessUsePct", "");
            if (string.IsNullOrWhiteSpace(businessUsePct))
            {
                businessUsePct = "100";
            }

            // Method falls back to "Section179" only when the column is missing entirely. An empty
            // Method cell stays empty, and BuildAssetLine later reports it as an unknown method.
            rebuilt.AppendLine(string.Join(",", new[]
            {
                CsvEscape(r.GetValueOrDefault("AssetId", "")),
                CsvEscape(r.GetValueOrDefault("AcquiredDate", "")),
                CsvEscape(r.GetValueOrDefault("Description", "")),
                CsvEscape(r.GetValueOrDefault("Cost", "")),
                CsvEscape(r.GetValueOrDefault("Method", "Section179")),
                CsvEscape(r.GetValueOrDefault("DisposedDate", "")),
                CsvEscape(r.GetValueOrDefault("Notes", "")),
                CsvEscape(vehicleClass),
                CsvEscape(businessUsePct),
            }));
        }

        // Writes the whole file in one step, replacing its old contents.
        WriteDataText("business-assets.csv", rebuilt.ToString());
    }

    /// <summary>
    /// All assets in scope for a given tax year, with per-asset depreciation
    /// calculations for the year. Disposed assets are excluded unless they
    /// were active during the year.
    /// </summary>
    public AssetDepreciationReport GetAssetDepreciation(int year)
    {
        // Each asset is looked at exactly once. A zero or negative cost skips the asset before any
        // calculation.
        var report = new AssetDepreciationReport { Year = year };
        foreach (var a in LoadAssets())
        {
            if (a.Cost <= 0)
            {
                continue;
            }

            // Only include if acquired in or before the tax year and not
            // fully disposed before January 1 of the tax year.
            if (a.AcquiredDate.Year > year)
            {
                continue;
            }

            // An asset disposed of during the tax year itself stays in, so BuildAssetLine can
            // apply the disposal-year rules.
            if (a.DisposedDate.HasValue && a.DisposedDate.Value.Year < year)
            {
                continue;
            }

            // Every asset that reaches this point was acquired no later than the tax year, so
            // yearsHeld in BuildAssetLine is never negative here.
            var line = BuildAssetLine(a, year);
            // Assets acquired this year are always listed, even with a zero deduction. Examples
            // are a passenger auto or a vehicle at 50% business use or less, where the figure is
            // left to the preparer.
            if (line.CurrentYearDeduction > 0 || line.FullyDepreciated || line.RemainingBasis > 0
                || a.AcquiredDate.Year == year)
            {
                report.Lines.Add(line);
            }
        }

        // Lines are sorted by largest current-year deduction first, with ties ordered by oldest
        // acquisition date.
        report.Lines = report.Lines.OrderByDescending(l => l.CurrentYearDeduction).ThenBy(l => l.Asset.AcquiredDate).ToList();
        report.TotalDeduction = report.Lines.Sum(l => l.CurrentYearDeduction);
        // Only Section 179 assets acquired in the report year count here; in later years their
        // deduction is already 0 in BuildAssetLine.
        report.Section179Elected = report.Lines
            .Where(l => string.Equals(l.Asset.Method, "Section179", StringComparison.OrdinalIgnoreCase) && l.Asset.AcquiredDate.Year == year)
            .Sum(l => l.CurrentYearDeduction);
        // Everything that is not this year's Section 179 counts as MACRS. That includes Section
        // 179 assets from earlier years, which contribute 0.
        report.MacrsDeduction = report.TotalDeduction - report.Section179Elected;
        // Basis of this year's Section 179 assets that the vehicle caps left for MACRS.
        report.Section179VehicleCapExcess = report.Lines
            .Where(l => string.Equals(l.Asset.Method, "Section179", StringComparison.OrdinalIgnoreCase) && l.Asset.AcquiredDate.Year == year)
            .Sum(l => l.RemainingBasis);
        // Until the business-income limit is applied, Section 179 is presumed fully allowed.
        report.Section179Allowed = report.Section179Elected;
        // These are placeholders until ApplySection179Limit overwrites them with the limited
        // figures. Up to then, DeductibleThisYear equals the unlimited total.
        report.Section179Carryforward = 0;
        report.DeductibleThisYear = report.TotalDeduction;
        return report;
    }

    /// <summary>
    /// IRC 179(b) annual ceiling on Section 179 (property-value cap reduced dollar-for-dollar
    /// over the phase-out, floored at $0), then the 179(b)(3)(A) business-income limit: the
    /// allowance can't exceed the business income passed in. What the income limit holds back
    /// is returned as carryforward.
    /// </summary>
    public static (decimal dollarCap, decimal allowed, decimal carryforward, decimal dollarDisallowed, bool incomeLimited, bool dollarCapped) ComputeSection179Limit(
        decimal elected, decimal s179PropertyCost, decimal incomeBeforeS179, int year)
    {
        // The cap and phase-out threshold come from the table for the given year.
        var tax = TaxYearTables.For(year);
        // The cap drops by one dollar for each dollar of Section 179 property cost over the
        // threshold, and never goes below 0. For example, cost 30,000 over the threshold cuts the
        // cap by 30,000; cost at or under the threshold leaves the full cap.
        var dollarCap = Math.Max(0m, tax.Section179DeductionCap - Math.Max(0m, s179PropertyCost - tax.Section179PhaseOutThreshold));
        var income = Math.Max(0m, incomeBeforeS179);
        var afterDollarCap = Math.Min(elected, dollarCap);
        // The dollar cap is applied first, then the income limit. Negative income is treated as 0,
        // so a loss year allows nothing and the whole capped amount is carried forward.
        var allowed = Math.Min(afterDollarCap, income);
        // The amount the dollar cap removes is reported separately and is not part of the
        // carryforward; only the income limit produces a carryforward.
        var dollarDisallowed = elected - afterDollarCap;

        // Example with a cap above 50,000: elected 50,000 and income 20,000 give allowed 20,000,
        // carryforward 30,000, dollarDisallowed 0, incomeLimited true and dollarCapped false.
        return (dollarCap, allowed, afterDollarCap - allowed, dollarDisallowed, allowed < afterDollarCap, afterDollarCap < elected);
    }

    /// <summary>
    /// Applies the IRC 179(b) limits and replaces the provisional DeductibleThisYear
    /// with the real number: MACRS + the Section 179 the limits allow.
    /// </summary>
    private static void ApplySection179Limit(AssetDepreciationReport report, int year, decimal incomeBeforeS179)
    {
        // For the phase-out, this uses the gross Cost of this year's Section 179 assets, not their
        // business-use basis.
        var s179PropertyCost = report.Lines
            .Where(l => string.Equals(l.Asset.Method, "Section179", StringComparison.OrdinalIgnoreCase) && l.Asset.AcquiredDate.Year == year)
            .Sum(l => l.Asset.Cost);
        var (cap, allowed, carryforward, dollarDisallowed, incomeLimited, dollarCapped) =
            ComputeSection179Limit(report.Section179Elected, s179PropertyCost, incomeBeforeS179, year);
        report.Section179DollarCap = cap; report.BusinessIncomeLimit = Math.Max(0m, incomeBeforeS179); report.Section179Allowed = allowed;
        report.Section179Carryforward = carryforward; report.Section179DollarDisallowed = dollarDisallowed;
        report.Section179IncomeLimited = incomeLimited; report.Section179DollarCapped = dollarCapped;
        // This replaces the provisional total from GetAssetDepreciation, so the disallowed and
        // carried-forward Section 179 amounts drop out of this year's deduction.
        report.DeductibleThisYear = report.MacrsDeduction + allowed;
    }

    /// <summary>
    /// Best-effort check of whether a class=None asset looks like it could be a
    /// self-propelled vehicle. Only drives the description note — the user decides.
    /// </summary>
    public static bool LooksLikeVehicle(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        // Splitting on spaces and punctuation means only whole words match. For example, "Used
        // pickup-truck" yields "pickup" and "truck", while "carpet" or "cars" do not match "car".
        var words = description.ToLowerInvariant()
            .Split(new[] { ' ', '-', '/', ',', '.', '(', ')', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // The description is lowercased above and every entry in VehicleWords is lowercase, so the
        // match is in effect case-insensitive.
        return words.Any(w => VehicleWords.Contains(w));
    }

    /// <summary>
    /// The match is exact and case-sensitive after trimming, so "heavysuv", blank or null all
    /// become "None".
    /// </summary>
    public static string NormalizeVehicleClass(string? value) => (value ?? "").Trim() switch
    {
        "PassengerAuto" => "PassengerAuto",
        "HeavySuv" => "HeavySuv",
        "HeavyTruckVan" => "HeavyTruckVan",
        _ => "None",
    };

    /// <summary>
    /// Acquisition-year Section 179 rules for ONE asset, applied to its
    /// business-use basis (deprBasis = cost × BusinessUsePct). Returns the
    /// portion claimed under Section 179 in the acquisition year, the
    /// remainder left for MACRS/bonus, and a note. Vehicles at ≤ 50%
    /// business use get no Section 179 (IRC 280F(b)(1)); heavy SUVs are held
    /// to the §179(b)(5) cap; passenger autos are left to the preparer.
    /// </summary>
    private static (decimal section179, decimal remainingBasis, string note) ComputeAcquisitionYearSection179(
        BusinessAsset asset, decimal deprBasis, string vehicleClass, bool vehicleLowUse, int acqYear)
    {
        // The percentage is clamped only for the note text; the caller has already applied the
        // same clamp to deprBasis.
        var pct = Math.Clamp(asset.BusinessUsePct, 0m, 100m);
        // Low business use is checked before the vehicle class, so a heavy truck at 50% still gets
        // no Section 179.
        if (vehicleLowUse)
        {
            return (0m, deprBasis,
                $"Vehicle at {pct:0.#}% business use (≤50%): Section 179 and accelerated MACRS are disallowed — " +
                $"straight-line ADS applies (IRC 280F(b)(1)). Your preparer computes the deduction on {deprBasis:C0} of business-use basis.");
        }

        // The heavy-SUV cap comes from the acquisition year's table, so an asset keeps the same
        // split when the report year changes.
        var heavyCap = TaxYearTables.For(acqYear).HeavySuvSection179Cap;

        // Only the three vehicle classes return here; "None" falls through to full expensing.
        switch (vehicleClass)
        {
            case "PassengerAuto":
                return (0m, deprBasis,
                    $"Passenger auto (≤6,000 lbs GVWR): the Section 280F first-year limit governs and depends on " +
                    $"your bonus-depreciation election, which this tool does not compute. Your preparer sets the " +
                    $"first-year deduction on {deprBasis:C0} of business-use basis.");
            case "HeavySuv" when deprBasis > heavyCap:
                return (heavyCap, deprBasis - heavyCap,
                    $"Heavy SUV (6,001–14,000 lbs GVWR): Section 179 capped at {heavyCap:C0} (IRC 179(b)(5)); " +
                    $"remaining {deprBasis - heavyCap:C0} of business-use basis depreciates via MACRS / bonus on your preparer's schedule.");
            case "HeavySuv":
                return (deprBasis, 0m, $"Heavy SUV: Section 179 — {deprBasis:C0} of business-use basis expensed (under the {heavyCap:C0} §179(b)(5) cap).");
            case "HeavyTruckVan":
                return (deprBasis, 0m,
                    $"Heavy truck/van (>14,000 lbs GVWR, or a qualifying pickup/cargo van): full Section 179 on " +
                    $"{deprBasis:C0} of business-use basis — the §179(b)(5) heavy-SUV cap does not apply. Confirm the vehicle qualifies.");
        }

        // For a non-vehicle asset, the whole business-use basis is expensed and nothing is left
        // for MACRS.
        var section179 = deprBasis;
        var remainingBasis = 0m;

        string note;
        // The vehicle hint takes priority over the partial-use note, so a vehicle-like description
        // hides the percentage detail.
        if (LooksLikeVehicle(asset.Description))
        {
            note = $"Section 179 — {section179:C0} expensed. This looks like a vehicle: if it is, edit the asset and " +
                   $"set its vehicle class so the §179(b)(5) / §280F caps apply — they can lower this a lot.";
        }
        else if (section179 < asset.Cost)
        {
            note = $"Section 179 — {section179:C0} expensed ({pct:0.#}% business use of {asset.Cost:C0}).";
        }
        else
        {
            note = "Section 179 — fully expensed in year of purchase.";
        }
        return (section179, remainingBasis, note);
    }

    private static AssetDepreciationLine BuildAssetLine(BusinessAsset asset, int year)
    {
        var line = new AssetDepreciationLine { Asset = asset };
        // This is a calendar-year difference: an asset acquired in December and reported for the
        // next year has yearsHeld 1.
        var yearsHeld = year - asset.AcquiredDate.Year;

        // Vehicle business-use basis (IRC 280F). Cost is the asset's gross basis and never
        // changes; deprBasis is the share placed in business use, with BusinessUsePct
        // clamped to 0–100.
        var pct = Math.Clamp(asset.BusinessUsePct, 0m, 100m);
        // Example: cost 30,000 at 60% business use gives a basis of 18,000. A percentage above 100
        // is treated as 100, and a negative one as 0.
        var deprBasis = Math.Round(asset.Cost * pct / 100m, 2);
        var vehicleClass = NormalizeVehicleClass(asset.VehicleClass);
        // Assets with class "None" are never low-use, whatever their percentage, so partial
        // business use of ordinary equipment only scales the basis.
        var vehicleLowUse = vehicleClass != "None" && pct <= 50m;

        // The method name is compared case-insensitively; "section179" takes this branch too.
        if (string.Equals(asset.Method, "Section179", StringComparison.OrdinalIgnoreCase))
        {
            var acqYear = asset.AcquiredDate.Year;
            var (s179, remaining, s179Note) = ComputeAcquisitionYearSection179(asset, deprBasis, vehicleClass, vehicleLowUse, acqYear);

            // The split is calculated for every year, but only the acquisition year reports it as
            // a current deduction.
            if (yearsHeld == 0)
            {
                line.CurrentYearDeduction = s179;
                line.AccumulatedThroughYear = s179;
                line.RemainingBasis = remaining;
                // If the Section 179 amount is 0, for example for a passenger auto, the line is
                // not marked fully depreciated even when nothing remains.
                line.FullyDepreciated = remaining <= 0 && s179 > 0;
                line.ExplanationLine = s179Note;
            }
            else
            {
                // In later years the acquisition-year split is recalculated and carried as
                // accumulated, so remaining basis stays the amount handed to the preparer's MACRS
                // schedule.
                line.CurrentYearDeduction = 0m;
                line.AccumulatedThroughYear = s179;
                line.RemainingBasis = remaining;
                line.FullyDepreciated = remaining <= 0;
                line.ExplanationLine = remaining > 0
                    ? $"Section 179 of {s179:C0} taken in {acqYear}; remaining {remaining:C0} is on your preparer's MACRS / bonus schedule."
                    : $"Section 179 — fully expensed in {acqYear}.";
            }

            // The disposal note is appended on both paths, including a disposal in the acquisition
            // year.
            if (asset.DisposedDate.HasValue && asset.DisposedDate.Value.Year == year)
            {
                line.ExplanationLine += $" · disposed {year} — ask your CPA about Section 179 recapture";
            }

            return line;
        }

        // Any other method, including an empty one, leaves the schedule null.
        var schedule = string.Equals(asset.Method, "MACRS5", StringComparison.OrdinalIgnoreCase)
            ? Macrs5HalfYear
            : string.Equals(asset.Method, "MACRS7", StringComparison.OrdinalIgnoreCase)
                ? Macrs7HalfYear
                : null;

        // This returns a line with only an explanation set; none of the deduction fields are
        // assigned.
        if (schedule is null)
        {
            line.ExplanationLine = "Unknown method '" + asset.Method + "' — defaulting to no deduction";
            return line;
        }

        // yearsHeld is the table index. For 5-year property, yearsHeld 0 to 5 is covered, and from
        // 6 on the asset falls into the fully depreciated branch.
        if (yearsHeld >= 0 && yearsHeld < schedule.Length)
        {
            var rate = schedule[yearsHeld];
            var isDisposalYear = asset.DisposedDate.HasValue && asset.DisposedDate.Value.Year == year;
            // A disposal in the acquisition year overrides the half-year rule and allows nothing.
            var sameYearDisposal = isDisposalYear && yearsHeld == 0;

            // Reg. 1.168(d)-1: no depreciation in the year of acquisition when the
            // property is disposed of in that same year. In a later disposal year
            // the half-year convention applies: ½ × table rate.
            var yearMultiplier = sameYearDisposal
                ? 0m
                : isDisposalYear
                    ? rate * 0.5m
                    : rate;

            // Example: basis 10,000 on MACRS5 in yearsHeld 1 gives 0.32 and a deduction of 3,200.
            // If the asset is disposed of that year, the rate is 0.16 and the deduction 1,600.
            line.CurrentYearDeduction = Math.Round(deprBasis * yearMultiplier, 2);

            decimal accumulated;
            accumulated = 0m;
            // The accumulated figure adds the table rates up to and including this year. In the
            // example, 0.20 + 0.32 = 0.52, so 5,200 accumulated and 4,800 remaining.
            for (var i = 0; i <= yearsHeld; i++)
            {
                accumulated += schedule[i];
            }

            // The accumulated figure is adjusted the same way as the current deduction. In the
            // disposal-year example, 0.52 − 0.16 = 0.36, so 3,600 accumulated and 6,400 remaining.
            if (sameYearDisposal)
            {
                accumulated = 0m;
            }
            else if (isDisposalYear)
            {
                accumulated -= rate * 0.5m; // only half the disposal year's rate is taken
            }

            // The accumulated amount is rounded once from the summed rate rather than year by
            // year, so it can differ by a cent from the sum of the yearly deductions.
            line.AccumulatedThroughYear = Math.Round(deprBasis * accumulated, 2);
            line.RemainingBasis = Math.Max(0m, deprBasis - line.AccumulatedThroughYear);
            // Only the last table year without a disposal counts as fully depreciated; a disposal
            // in that year leaves half the rate untaken.
            line.FullyDepreciated = !isDisposalYear && yearsHeld == schedule.Length - 1;

            line.ExplanationLine = sameYearDisposal
                ? $"{asset.Method} · placed in service and disposed in {year} → no depreciation allowed (Reg. 1.168(d)-1; ask your CPA)"
                : isDisposalYear
                    ? $"{asset.Method} · disposed {year} · half-year of depreciation in the year of disposal · {yearMultiplier:P2} this year"
                    : $"{asset.Method} half-year convention · year {yearsHeld + 1} of {schedule.Length} · {rate:P2} this year";

            // The basis breakdown is shown only when business use is below 100%.
            if (pct < 100m)
            {
                line.ExplanationLine += $" · {pct:0.#}% business use of {asset.Cost:C0} = {deprBasis:C0} basis";
            }

            if (vehicleLowUse)
            {
                line.ExplanationLine += " · vehicle ≤50% business use: MACRS must use straight-line ADS (IRC 280F(b)(1)) — your preparer computes it";
            }
            else if (vehicleClass == "PassengerAuto")
            {
                line.ExplanationLine += " · passenger auto: the §280F first-year limit also caps this MACRS figure — your preparer confirms it";
            }
        }
        else if (yearsHeld >= schedule.Length)
        {
            // Past the end of the table, the whole basis counts as accumulated and nothing is
            // deducted. The final year shown is the acquisition year plus the table length minus
            // one.
            line.CurrentYearDeduction = 0m;
            line.AccumulatedThroughYear = deprBasis;
            line.RemainingBasis = 0m;
            line.FullyDepreciated = true;
            line.ExplanationLine = $"{asset.Method} fully depreciated as of {asset.AcquiredDate.Year + schedule.Length - 1}";
        }

        return line;
    }

    /// <summary>
    /// Schedule SE (Section 1401) self-employment tax on the business's net
    /// profit. W-2 wages count toward the wage coordination only when the
    /// return handoff reports W-2 wages attributed to the taxpayer or spouse.
    /// </summary>
    public SelfEmploymentTaxSummary GetSelfEmploymentTaxSummary(int year)
    {
        // The SE tax is based on the Schedule C report's net profit for the same year.
        var report = GetScheduleCReport(year);
        var retirement = LoadRetirementInputs();
        var returnHandoff = LoadScheduleCReturnHandoff(year);
        var fs = retirement.IsSingle ? FilingStatus.Single : FilingStatus.Mfj;
        // W-2 wages count only when the handoff says "yes" and the Schedule C owner is the
        // taxpayer or the spouse; any other attribution passes zero wages.
        var ownerWagesCounted = returnHandoff.HasW2Wages == "yes"
            && returnHandoff.ScheduleCOwnerAttribution is "taxpayer" or "spouse";
        // Social Security wages come from the owner's W-2 figure, while Medicare wages come from
        // the return-level W-2 figure.
        var ssWages = ownerWagesCounted ? returnHandoff.OwnerW2SocialSecurityWages : 0m;
        var medWages = ownerWagesCounted ? returnHandoff.ReturnW2MedicareWages : 0m;
        // A loss is floored at 0, so a negative net profit is computed as no SE income.
        var result = SelfEmploymentTaxMath.Compute(Math.Max(0m, report.NetProfit), fs, year, ssWages, medWages);
        return new SelfEmploymentTaxSummary(
            result,
            fs,
            fs == FilingStatus.Single ? "a single filer" : "married filing jointly");
    }

    // --------------------------------------------------------------------
    // Backup export (accountant pack).
    // --------------------------------------------------------------------

    /// <summary>
    /// Packages the selected tax year's Schedule C, organizers, handoff files
    /// and ledger into one zip for the accountant. Every entry passes through
    /// tax-ID redaction; receipt coverage is included only when a receipt
    /// check is ready.
    /// </summary>
    public byte[] BuildAccountantPack(int year, ReceiptCheckResult? receiptCheck = null)
    {
        // The report's Depreciation is dereferenced with the null-forgiving operator, so this code
        // relies on GetScheduleCReport always filling it.
        var report = GetScheduleCReport(year);
        var home = LoadHomeOffice();
        var depreciation = report.Depreciation!;
        var seSummary = GetSelfEmploymentTaxSummary(year);
        var retirement = LoadRetirementInputs();
        var prefillFilingStatus = retirement.IsSingle ? FilingStatus.Single : FilingStatus.Mfj;
        decimal? prefillMarginalRate = null;
        var prefillStateTax = false;
        // The marginal rate is computed only when both household income and net profit are
        // positive; otherwise the README gets a null rate and no state tax flag.
        if (retirement.AnnualHouseholdIncome > 0m && report.NetProfit > 0m)
        {
            var prefillStack = MarginalStackMath.RateForNextDollar(
                MarginalIncomeType.SelfEmployment,
                retirement.AnnualHouseholdIncome,
                retirement.AnnualHouseholdIncome,
                0m,
                retirement.AnnualHouseholdIncome,
                report.NetProfit,
                prefillFilingStatus,
                retirement.StateCode,
                year,
                0m);
            prefillMarginalRate = prefillStack.TotalRatePct;
            prefillStateTax = prefillStack.HasState;
        }
        var identity = LoadScheduleCIdentity();
        var organizer = LoadScheduleCTaxOrganizer(year);
        var handoff = LoadScheduleCReturnHandoff(year);
        var readiness = GetScheduleCTaxReadiness(year, report);
        var ledgerCsv = BusinessReportService.BuildBusinessLedgerCsv(this, BusinessReportPeriod.ForYear(year));

        // leaveOpen keeps the memory stream usable after the archive is disposed.
        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray, because disposing writes the zip's central
        // directory; reading the stream earlier would give an incomplete zip.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteTextEntry(zip, "README.txt", BuildReadme(year, report, depreciation, home, prefillFilingStatus, seSummary.Result, prefillMarginalRate, prefillStateTax, identity, organizer, handoff, readiness, receiptCheck));
            WriteTextEntry(zip, $"TaxAuthority-{year}.txt", WithTextDisclaimer(BuildTaxAuthorityText(year), year));
            WriteTextEntry(zip, $"ScheduleC-{year}.html", BuildScheduleCHtml(year, report, home, depreciation, identity, organizer));
            WriteTextEntry(zip, $"ScheduleC-{year}.csv", WithCsvDisclaimer(BuildScheduleCCsv(year, report, home, depreciation, identity, organizer), year));
            WriteTextEntry(zip, $"OtherExpenses-{year}.csv", WithCsvDisclaimer(BuildOtherExpensesCsv(year, report), year));
            WriteTextEntry(zip, $"BusinessLedger-{year}.csv", WithCsvDisclaimer(ledgerCsv, year));
            WriteTextEntry(zip, $"ReviewItems-{year}.csv", WithCsvDisclaimer(BuildReviewItemsCsv(readiness), year));
            WriteTextEntry(zip, $"EligibilityScope-{year}.csv", WithCsvDisclaimer(BuildEligibilityScopeCsv(organizer), year));
            WriteTextEntry(zip, $"SensitiveData-{year}.txt", WithTextDisclaimer(BuildSensitiveDataText(year, organizer), year));
            WriteTextEntry(zip, $"HomeOffice-{year}.txt", WithTextDisclaimer(BuildHomeOfficeText(year, home, report), year));
            WriteTextEntry(zip, $"HomeOfficeOrganizer-{year}.csv", WithCsvDisclaimer(BuildHomeOfficeOrganizerCsv(year, home), year));
            WriteTextEntry(zip, $"Assets-Depreciation-{year}.csv", WithCsvDisclaimer(BuildDepreciationCsv(year, depreciation), year));
            WriteTextEntry(zip, $"AssetOrganizer-{year}.csv", WithCsvDisclaimer(BuildAssetOrganizerCsv(year), year));
            WriteTextEntry(zip, $"CogsOrganizer-{year}.csv", WithCsvDisclaimer(BuildCogsOrganizerCsv(year, report), year));
            WriteTextEntry(zip, $"AccrualHandoff-{year}.csv", WithCsvDisclaimer(BuildAccrualHandoffCsv(year, report, identity), year));
            WriteTextEntry(zip, $"ReturnHandoff-{year}.csv", WithCsvDisclaimer(BuildReturnHandoffCsv(year, handoff), year));
            WriteTextEntry(zip, $"SalesTaxHandoff-{year}.csv", WithCsvDisclaimer(BuildSalesTaxHandoffCsv(year, handoff), year));
            WriteTextEntry(zip, $"Mileage-{year}.csv", WithCsvDisclaimer(BuildMileageCsv(year), year));
            WriteTextEntry(zip, $"Contractors-1099-{year}.csv", WithCsvDisclaimer(BuildContractorsCsv(year), year));
            WriteTextEntry(zip, $"ContractorOrganizer-{year}.csv", WithCsvDisclaimer(BuildContractorOrganizerCsv(year), year));
            WriteTextEntry(zip, $"VehicleOrganizer-{year}.csv", WithCsvDisclaimer(BuildVehicleOrganizerCsv(year), year));
            WriteTextEntry(zip, $"QuarterlyTaxes-{year}.csv", WithCsvDisclaimer(BuildQuarterlyTaxesCsv(year), year));
            // Receipt coverage is added only for a check whose status is Ready; a null or
            // unfinished check leaves the entry out.
            if (receiptCheck is { Status: ReceiptCheckStatus.Ready })
            {
                WriteTextEntry(zip, $"ReceiptCoverage-{year}.csv", WithCsvDisclaimer(BuildReceiptCoverageCsv(year, receiptCheck), year));
            }
        }
        // This runs after the archive's using block has closed, so the bytes form a complete zip.
        return stream.ToArray();
    }

    private static void WriteTextEntry(ZipArchive zip, string name, string content)
    {
        // Entries are compressed with CompressionLevel.Optimal. The entry stream is disposed after
        // the writer, in reverse order of declaration.
        using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // Text is written as UTF-8 without a byte-order mark.
        using var writer = new StreamWriter(entry, new UTF8Encoding(false));
        // Redaction happens at this single point, so every entry, README included, is redacted
        // with no extra work by the builders.
        writer.Write(RedactTaxIdentifiers(content));
    }

    private static string RedactTaxIdentifiers(string content)
    {
        // Redacts EIN/SSN-shaped numbers whose groups are separated by a hyphen,
        // any Unicode dash, a space or a non-breaking space, and numbers that
        // follow a tax-ID label (the label itself is kept).
        var dashChars = @"\-\u2010\u2011\u2012\u2013\u2014\u2212 \u00A0";
        // This bracket class matches any one separator: a hyphen, Unicode dashes, the minus sign,
        // a space or a non-breaking space.
        var dashArity = $"[{dashChars}]";
        string[] patterns =
        {
            $@"(?<!\d)(?:\d{{2}}{dashArity}\d{{7}}|\d{{3}}{dashArity}\d{{2}}{dashArity}\d{{4}})(?!\d)",
            $@"\b(EIN|FEIN|TIN|ITIN|SSN|TAX(?:\s|{dashArity})*ID)(\s*[:#.{dashChars}]?\s*)(?:\d{dashArity}?){{8}}\d(?!\d)",
        };
        // The first pattern replaces digit groups shaped 2-7 or 3-2-4 with one separator between
        // groups, as long as no digit sits right before or after. For example, "12-3456789" and
        // "123 45 6789" are replaced, while "12-34567890" is not.
        var redacted = Regex.Replace(content, patterns[0], "[REDACTED TAX ID]", RegexOptions.CultureInvariant);
        // The second pattern runs on text already redacted by the first. It catches nine digits
        // following a label, with optional single separators between digits. Groups $1 and $2 keep
        // the label and its punctuation, so "EIN: 123456789" becomes "EIN: [REDACTED TAX ID]".
        redacted = Regex.Replace(redacted, patterns[1], "$1$2[REDACTED TAX ID]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return redacted;
    }
}
