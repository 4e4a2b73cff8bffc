using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    private void EnsureBusinessAssetsColumns()
    {
        EnsureCsv("business-assets.csv", "AssetId,AcquiredDate,Description,Cost,Method,DisposedDate,Notes,VehicleClass,BusinessUsePct");
        var comments = new List<string>();
        var header = "";
        foreach (var line in ReadDataLines("business-assets.csv"))
            if (line.StartsWith("#", StringComparison.Ordinal)) comments.Add(line);
            else if (!string.IsNullOrWhiteSpace(line)) { header = line; break; }
        // If the file has only comments, the header is empty. Neither column is found, so the file
        // is rewritten with the full header.
        var cols = header.Split(',').Select(x => x.Trim()).ToList();
        // Both new columns must be present to skip the upgrade. With only one present, rows are
        // rewritten and keep their existing value for it.
        if (cols.Contains("VehicleClass", StringComparer.OrdinalIgnoreCase) && cols.Contains("BusinessUsePct", StringComparer.OrdinalIgnoreCase)) return;
        // Pre-existing file: rewrite with trailing columns, defaulted on upgrade.
        var rows = ReadCsv("business-assets.csv").ToList();
        var sb = new System.Text.StringBuilder();
        // Comment lines above the header are written back first, so they survive the rewrite.
        foreach (var comment in comments) sb.AppendLine(comment);
        sb.AppendLine("AssetId,AcquiredDate,Description,Cost,Method,DisposedDate,Notes,VehicleClass,BusinessUsePct");
        foreach (var r in rows)
        {
            var vehicleClass = r.GetValueOrDefault("VehicleClass", "");
            // Blank classes are stored as None, the value NormalizeVehicleClass produces for
            // anything unrecognised.
            if (string.IsNullOrWhiteSpace(vehicleClass)) vehicleClass = "None";
            var businessUsePct = r.GetValueOrDefault("BusinessUsePct", "");
            if (string.IsNullOrWhiteSpace(businessUsePct)) businessUsePct = "100"; // never silently shrink a deduction
            sb.AppendLine(string.Join(",",
                CsvEscape(r.GetValueOrDefault("AssetId", "")), CsvEscape(r.GetValueOrDefault("AcquiredDate", "")),
                CsvEscape(r.GetValueOrDefault("Description", "")), CsvEscape(r.GetValueOrDefault("Cost", "")),
                CsvEscape(r.GetValueOrDefault("Method", "Section179")), CsvEscape(r.GetValueOrDefault("DisposedDate", "")),
                CsvEscape(r.GetValueOrDefault("Notes", "")), CsvEscape(vehicleClass), CsvEscape(businessUsePct)));
        }
        WriteDataText("business-assets.csv", sb.ToString());
    }

    public AssetDepreciationReport GetAssetDepreciation(int year)
    {
        var report = new AssetDepreciationReport { Year = year };
        var assets = LoadAssets();
        foreach (var asset in assets)
        {
            if (asset.Cost <= 0m) continue;
            if (asset.AcquiredDate.Year > year) continue;
            if (asset.DisposedDate.HasValue && asset.DisposedDate.Value.Year < year) continue;
            var line = BuildAssetLine(asset, year);
            // Skip if no deduction this year AND no remaining depreciation AND not placed in service this year
            if (line.CurrentYearDeduction <= 0m && !line.FullyDepreciated && line.RemainingBasis <= 0m && asset.AcquiredDate.Year != year)
                continue;
            report.Lines.Add(line);
        }
        // Sort: biggest current-year deduction first, then by acquired date
        report.Lines = report.Lines.OrderByDescending(l => l.CurrentYearDeduction).ThenBy(l => l.Asset.AcquiredDate).ToList();
        // This runs after sorting because it appends to each line's ExplanationLine. It must run
        // after BuildAssetLine has set that text, or the text would overwrite the note.
        DiscloseFirstYearMacrsConventions(report.Lines, year);
        report.TotalDeduction = report.Lines.Sum(l => l.CurrentYearDeduction);
        report.Section179Elected = report.Lines.Where(l => l.Asset.Method.Equals("Section179", StringComparison.OrdinalIgnoreCase)).Sum(l => l.CurrentYearDeduction);
        report.MacrsDeduction = report.TotalDeduction - report.Section179Elected;
        // Read-only disclosures — the CPA elects Section 179 and decides every vehicle line.
        report.Section179VehicleCapExcess = report.Lines.Where(l => l.VehicleDeferral == Section179VehicleDeferral.HeavySuvCapExcess).Sum(l => l.RemainingBasis);
        report.PassengerAutoPreparerBasis = report.Lines.Where(l => l.VehicleDeferral == Section179VehicleDeferral.PassengerAutoSection280F).Sum(l => l.RemainingBasis);
        report.LowBusinessUseVehicleBasis = report.Lines.Where(l => l.VehicleDeferral == Section179VehicleDeferral.LowBusinessUseAds).Sum(l => l.RemainingBasis);
        // These defaults hold until ApplySection179Limit runs with business income. Without it,
        // all elected Section 179 counts as allowed and nothing carries forward.
        report.Section179Allowed = report.Section179Elected;
        report.Section179Carryforward = 0m;
        report.DeductibleThisYear = report.TotalDeduction;
        return report;
    }

    // The first-year-convention disclosures the model does not compute.  Bonus depreciation (Section 168(k))
    // applies to qualifying property by default, and the mid-quarter convention trumps the half-year
    // convention when more than 40% of the depreciable basis is placed in service in the last quarter.
    //
    // THIS MODEL DOES NOT COMPUTE EITHER.
    // It produces the no-bonus half-year MACRS estimate and tells the taxpayer, on the asset's own line,
    // what was not modelled.
    /// <summary>The part of an asset's cost that is business use (cost times the business-use percent).</summary>
    private static decimal BusinessUseBasis(BusinessAsset asset) => asset.Cost * asset.BusinessUsePct / 100m;

    private static void DiscloseFirstYearMacrsConventions(IReadOnlyList<AssetDepreciationLine> lines, int year)
    {
        // Only MACRS assets placed in service this year count. An asset placed in service and
        // disposed of in the same year gets no depreciation, so it joins neither the 40% test nor
        // the notes.
        var afterFilter = lines.Where(l => l.Asset.Method is { } m && m.StartsWith("MACRS", StringComparison.OrdinalIgnoreCase) && l.Asset.AcquiredDate.Year == year && (l.Asset.DisposedDate is not { } d || d.Year != year)).ToList();
        var oct = afterFilter.Sum(l => BusinessUseBasis(l.Asset));
        var q4 = afterFilter.Where(l => l.Asset.AcquiredDate.Month >= 10).Sum(l => BusinessUseBasis(l.Asset));
        // Mid-quarter is flagged only when October-to-December basis is strictly over 40% of this
        // year's MACRS basis. With no MACRS basis the flag stays false, so a zero total cannot
        // trigger it.
        var mid = oct > 0m && q4 > oct * 0.40m;
        foreach (var l in afterFilter)
        {
            // Business use is clamped to 0–100 before the comparison, so stored values outside
            // that range are still classed consistently with BuildAssetLine.
            var lowUseVehicle = NormalizeVehicleClass(l.Asset.VehicleClass) != "None" && Math.Clamp(l.Asset.BusinessUsePct, 0m, 100m) <= 50;
            l.ExplanationLine += lowUseVehicle
                ? " · Not modelled: bonus depreciation is unavailable for this vehicle because straight-line ADS is required (IRS Pub. 946). This line is a half-year MACRS estimate; your preparer replaces it with the required ADS deduction."
                : " · Not modelled: bonus depreciation (Section 168(k)) for eligible property, which applies by default unless you elect out, and the mid-quarter convention. This line uses the half-year convention; your preparer confirms eligibility and applies the applicable conventions.";
            // This sentence is appended after the bonus note, so a line can carry both.
            if (mid) l.ExplanationLine += " More than 40% of this year's MACRS basis was placed in service in October–December, so the mid-quarter convention likely applies instead.";
        }
    }

    // The Section 179 dollar and business-income limits, for filers who elect to expense.
    //   dollar cap = cap − dollar-for-dollar phase-out above the threshold (never below zero)
    //   business-income limit = net business income, computed before the deduction (never below zero)
    //   allowed = min(min(elected, dollar cap), income limit)
    //   the income-limited part carries forward; the part over the dollar cap is reported separately
    // Returns: dollar cap, allowed deduction, carryforward amount, amount over the dollar cap, and
    // whether the income limit and the dollar cap bound.
    public static (decimal dollarCap, decimal allowed, decimal carryforward, decimal dollarDisallowed, bool incomeLimited, bool dollarCapped)
        ComputeSection179Limit(decimal elected, decimal s179PropertyCost, decimal incomeBeforeS179, int year)
    {
        var caps = TaxYearTables.For(year);
        // The phase-out reduces the cap dollar for dollar above the threshold, and both Max calls
        // keep it from going negative. With a cap of 1,000 and a threshold of 4,000, property
        // costing 4,300 gives a dollar cap of 700, and property costing 5,200 or more gives 0.
        var dollarCap = Math.Max(0m, caps.Section179DeductionCap - Math.Max(0m, s179PropertyCost - caps.Section179PhaseOutThreshold));
        var income = Math.Max(0m, incomeBeforeS179);
        var allowable = Math.Min(elected, dollarCap);
        // The dollar cap is applied before the income limit. Only the part the income limit
        // removes becomes carryforward. The part over the dollar cap is returned separately and is
        // not carried forward.
        var allowed = Math.Min(allowable, income);
        // With elected 900, a dollar cap of 700 and income of 500: allowable is 700, allowed is
        // 500, carryforward is 200, and 200 is over the dollar cap.
        var pub946Disallowed = elected - allowable;
        var carryforward = allowable - allowed;
        // Both flags are true only when their limit actually cut the figure. A limit that merely
        // equals the amount does not set its flag.
        return (dollarCap, allowed, carryforward, pub946Disallowed, allowed < allowable, allowable < elected);
    }

    private static void ApplySection179Limit(AssetDepreciationReport report, int year, decimal incomeBeforeS179)
    {
        // Phase-out basis: the cost of the Section 179 property placed in service in this tax year.
        var allS179 = report.Lines.Where(l => string.Equals(l.Asset.Method, "Section179", StringComparison.OrdinalIgnoreCase) && l.Asset.AcquiredDate.Year == year).Sum(l => l.Asset.Cost);
        // Section179Elected already holds this year's Section 179 deductions.
        // ComputeSection179Limit must therefore run after GetAssetDepreciation has filled the
        // report.
        var (dollarCap, allowed, carryforward, pub946DollarDisallowed, incomeLimited, dollarCapped) = ComputeSection179Limit(report.Section179Elected, allS179, incomeBeforeS179, year);
        report.Section179DollarCap = dollarCap;
        report.BusinessIncomeLimit = Math.Max(0m, incomeBeforeS179);
        report.Section179Allowed = allowed;
        report.Section179Carryforward = carryforward;
        report.Section179DollarDisallowed = pub946DollarDisallowed;
        report.Section179IncomeLimited = incomeLimited;
        report.Section179DollarCapped = dollarCapped;
        // This replaces the uncapped total that GetAssetDepreciation set. MACRS is never limited
        // here; only the Section 179 part is.
        report.DeductibleThisYear = report.MacrsDeduction + allowed;
    }

    // A description-only heuristic for which assets look like vehicles.  It INFORMS; it never
    // decides, because a declared vehicle class is the decider.
    public static bool LooksLikeVehicle(string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return false;
        var words = description.ToLowerInvariant()
            .Split(new[] { ' ', '-', '/', ',', '.', '(', ')', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Description words are split on spaces and common punctuation and compared lowercase, so
        // "pick-up" matches as separate words.
        return words.Any(w => VehicleWords.Contains(w));
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming. Any other spelling, including the
    /// not-a-vehicle declaration, becomes None.
    /// </summary>
    public static string NormalizeVehicleClass(string? value) => (value ?? "").Trim() switch
    {
        "PassengerAuto" => "PassengerAuto",
        "HeavySuv" => "HeavySuv",
        "HeavyTruckVan" => "HeavyTruckVan",
        _ => "None"
    };

    public static bool IsDeclaredNotVehicle(string? value) => string.Equals((value ?? "").Trim(), DeclaredNotVehicleClass, StringComparison.Ordinal);

    // What a saved business-asset record actually holds, old saves included.
    //
    // NormalizeVehicleClass alone would flatten a NotVehicle declaration to None and leave a
    // vehicle-like description free to override it later.
    public static string NormalizeStoredVehicleClass(string? value) => IsDeclaredNotVehicle(value) ? DeclaredNotVehicleClass : NormalizeVehicleClass(value);

    // A description that reads like a vehicle on an asset with no vehicle class recorded and
    // no not-a-vehicle declaration.
    public static bool IsVehicleByDescriptionOnly(BusinessAsset asset)
        => NormalizeVehicleClass(asset.VehicleClass) == "None" && !IsDeclaredNotVehicle(asset.VehicleClass) && LooksLikeVehicle(asset.Description);

    // Whether a depreciation line counts as a vehicle on the schedule: a declared or
    // description-only vehicle with a deduction this year, or with deferred basis still remaining.
    public static bool IsVehicleOnDepreciationSchedule(AssetDepreciationLine line)
        => (NormalizeVehicleClass(line.Asset.VehicleClass) != "None" || IsVehicleByDescriptionOnly(line.Asset)) && (line.CurrentYearDeduction > 0m || line.VehicleDeferral != Section179VehicleDeferral.None && line.RemainingBasis > 0m);

    private static (decimal current, decimal remaining, string why, Section179VehicleDeferral deferral) ComputeAcquisitionYearSection179(
        BusinessAsset asset, decimal deprBasis, string vehicleClass, bool vehicleLowUse, int acqYear)
    {
        // ComputeAcquisitionYearSection179 re-clamps business use itself, because callers may pass
        // an asset whose raw percentage lies outside 0–100.
        var bizPct = Math.Clamp(asset.BusinessUsePct, 0m, 100m);
        if (vehicleLowUse)
            return (0m, deprBasis, $"Vehicle at {bizPct:0.#}% business use (≤50%): Section 179 and accelerated MACRS are disallowed — straight-line ADS applies (IRC 280F(b)(1)). Your preparer computes the deduction on {deprBasis:C0} of business-use basis.", Section179VehicleDeferral.LowBusinessUseAds);
        // At 50% business use or less, Section 179 is unavailable (IRS Pub. 946); the asset should take
        // MACRS on its business-use basis instead.  The heavy-SUV and passenger-auto forks below are
        // therefore reached only above 50% business use.
        if (bizPct <= 50)
            return (0m, deprBasis, $"Section 179 needs more than 50% business use in the year placed in service (IRS Pub. 946); at {bizPct:0.#}% this asset takes none. Edit it to MACRS 5- or 7-year so its {deprBasis:C0} of business-use basis is depreciated instead.", Section179VehicleDeferral.None);
        // The heavy-SUV cap comes from the acquisition year's table, not from the report year. A
        // later year's line therefore repeats the same split.
        var heavySuvCap = TaxYearTables.For(acqYear).HeavySuvSection179Cap;
        return vehicleClass switch
        {
            // Passenger auto: the Section 280F first-year limit is left to the preparer; $0 here, disclosed.
            "PassengerAuto" => (0m, deprBasis,
                $"Passenger auto (≤6,000 lbs unloaded gross weight for cars; GVWR for trucks/vans): the Section 280F first-year limit governs and depends on your bonus-depreciation election, which this tool does not compute. Your preparer sets the first-year deduction on {deprBasis:C0} of business-use basis.",
                Section179VehicleDeferral.PassengerAutoSection280F),
            "HeavySuv" when deprBasis > heavySuvCap =>
                (heavySuvCap, deprBasis - heavySuvCap,
                    $"Heavy SUV (6,001–14,000 lbs GVWR): Section 179 capped at {heavySuvCap:C0} (IRC 179(b)(5)); remaining {deprBasis - heavySuvCap:C0} of business-use basis depreciates via MACRS / bonus on your preparer's schedule.",
                    Section179VehicleDeferral.HeavySuvCapExcess),
            "HeavySuv" =>
                (deprBasis, 0m,
                    $"Heavy SUV: Section 179 — {deprBasis:C0} of business-use basis expensed (under the {heavySuvCap:C0} §179(b)(5) cap).", Section179VehicleDeferral.None),
            "HeavyTruckVan" =>
                (deprBasis, 0m,
                    $"Heavy truck/van (>14,000 lbs GVWR, or a qualifying pickup/cargo van): full Section 179 on {deprBasis:C0} of business-use basis — the §179(b)(5) heavy-SUV cap does not apply. Confirm the vehicle qualifies.", Section179VehicleDeferral.None),
            // Assets with no vehicle class whose description reads like a vehicle expense in full,
            // and say so.
            _ when IsVehicleByDescriptionOnly(asset) =>
                (deprBasis, 0m,
                    $"Section 179 — {deprBasis:C0} expensed. This looks like a vehicle: if it is, edit the asset and set its vehicle class so the §179(b)(5) / §280F caps apply — they can lower this a lot.", Section179VehicleDeferral.None),
            _ => (deprBasis, 0m,
                    deprBasis < asset.Cost ? $"Section 179 — {deprBasis:C0} expensed ({bizPct:0.#}% business use of {asset.Cost:C0})." : "Section 179 — fully expensed in year of purchase.", Section179VehicleDeferral.None),
        };
    }

    private static AssetDepreciationLine BuildAssetLine(BusinessAsset asset, int year)
    {
        var line = new AssetDepreciationLine { Asset = asset };
        var yearIdx = year - asset.AcquiredDate.Year;
        var bizPct = Math.Clamp(asset.BusinessUsePct, 0m, 100m);
        // Worked example: cost 30,000 at 60% business use gives an 18,000 basis. Every deduction,
        // accumulated amount and remaining amount below is measured against this basis, not
        // against cost.
        var deprBasis = Math.Round(asset.Cost * bizPct / 100m, 2);  // depreciation runs on business-use basis only
        // Routing uses the stored vehicle class only, with no keyword inference.
        var vehicleClass = NormalizeVehicleClass(asset.VehicleClass);
        var vehicleLowUse = vehicleClass != "None" && bizPct <= 50;

        if (string.Equals(asset.Method, "Section179", StringComparison.OrdinalIgnoreCase))
        {
            var acquireYear = asset.AcquiredDate.Year;
            // This is computed for every year, not only the acquisition year, so later years can
            // report what was taken and what remains.
            var (current, remaining, why, deferral) = ComputeAcquisitionYearSection179(asset, deprBasis, vehicleClass, vehicleLowUse, acquireYear);
            line.VehicleDeferral = deferral;
            if (yearIdx == 0)
            {
                line.CurrentYearDeduction = current;
                line.AccumulatedThroughYear = current;
                line.RemainingBasis = remaining;
                // A vehicle line with zero current and zero remaining is not marked fully
                // depreciated in its first year.
                line.FullyDepreciated = remaining <= 0m && current > 0m;
                line.ExplanationLine = why;
            }
            else
            {
                // Acquisition-year expense is a one-time deduction, never re-taken in later years.
                line.CurrentYearDeduction = 0m;
                line.AccumulatedThroughYear = current;
                line.RemainingBasis = remaining;
                line.FullyDepreciated = remaining <= 0m;
                line.ExplanationLine = remaining > 0m ? $"Section 179 of {current:C0} taken in {acquireYear}; remaining {remaining:C0} is on your preparer's MACRS / bonus schedule." : $"Section 179 — fully expensed in {acquireYear}.";
            }
            if (asset.DisposedDate.HasValue && asset.DisposedDate.Value.Year == year)
                line.ExplanationLine += $" · disposed {year} — ask your CPA about Section 179 recapture";
            return line;
        }

        // MACRS column: the only accepted methods are MACRS5 / MACRS7.
        var macrs = string.Equals(asset.Method, "MACRS5", StringComparison.OrdinalIgnoreCase) ? Macrs5HalfYear
                  : string.Equals(asset.Method, "MACRS7", StringComparison.OrdinalIgnoreCase) ? Macrs7HalfYear
                  : null;
        // An unrecognised method produces a line with zero deduction. It is still reported, so the
        // user sees the note.
        if (macrs is null) { line.ExplanationLine = $"Unknown method '{asset.Method}' — defaulting to no deduction"; return line; }

        // A negative yearIdx cannot occur here, because GetAssetDepreciation skips assets acquired
        // after the report year.
        if (yearIdx >= 0 && yearIdx < macrs.Length)
        {
            // Half-year convention in disposition years: no depreciation for property placed in
            // service and disposed of in the same year; a half-year for a later year in which it is
            // disposed of.
            var disposedThisYear = asset.DisposedDate.HasValue && asset.DisposedDate.Value.Year == year;
            var isFirstYear = yearIdx == 0;
            decimal pct;
            if (isFirstYear && disposedThisYear) pct = 0m;
            else if (disposedThisYear) pct = macrs[yearIdx] * 0.5m;
            else pct = macrs[yearIdx];
            line.CurrentYearDeduction = Math.Round(deprBasis * pct, 2);
            decimal cum;
            cum = default;
            // Accumulated depreciation is the sum of the table rates through this year times the
            // basis. Rounding once on the sum avoids drifting from the per-year rounded amounts.
            for (var i = 0; i <= yearIdx; i++) cum += macrs[i];
            if (isFirstYear && disposedThisYear) cum = 0m;               // nothing taken
            else if (disposedThisYear) cum -= macrs[yearIdx] * 0.5m;      // only half taken this year
            line.AccumulatedThroughYear = Math.Round(deprBasis * cum, 2);
            line.RemainingBasis = Math.Max(0m, deprBasis - line.AccumulatedThroughYear);
            // A disposal in the final table year is not marked fully depreciated, because only
            // half of that year was taken.
            line.FullyDepreciated = !disposedThisYear && yearIdx == macrs.Length - 1;
            line.ExplanationLine = isFirstYear && disposedThisYear
                ? $"{asset.Method} · placed in service and disposed in {year} → no depreciation allowed (Reg. 1.168(d)-1; ask your CPA)"
                : disposedThisYear
                    ? $"{asset.Method} · disposed {year} · half-year of depreciation in the year of disposal · {pct:P2} this year"
                    : $"{asset.Method} half-year convention · year {yearIdx + 1} of {macrs.Length} · {pct:P2} this year";
            if (bizPct < 100m) line.ExplanationLine += $" · {bizPct:0.#}% business use of {asset.Cost:C0} = {deprBasis:C0} basis";
            // Vehicle notices: a low-business-use vehicle needs straight-line ADS, and a passenger
            // auto's MACRS figure is also capped by the Section 280F first-year limit.
            if (vehicleLowUse) line.ExplanationLine += " · vehicle ≤50% business use: MACRS must use straight-line ADS (IRC 280F(b)(1)) — your preparer computes it";
            else if (vehicleClass == "PassengerAuto") line.ExplanationLine += " · passenger auto: the §280F first-year limit also caps this MACRS figure — your preparer confirms it";
        } else if (yearIdx >= macrs.Length)
        {
            line.CurrentYearDeduction = 0m;
            // After the table ends, the whole business-use basis counts as taken, whatever
            // rounding produced in earlier years.
            line.AccumulatedThroughYear = deprBasis;
            line.RemainingBasis = 0m;
            line.FullyDepreciated = true;
            line.ExplanationLine = $"{asset.Method} fully depreciated as of {asset.AcquiredDate.Year + macrs.Length - 1}";
        }
        return line;
    }

    // Self-employment tax on the year's Schedule C net profit (never below zero).  When the
    // return handoff reports W-2 wages owned by the Schedule C owner (taxpayer or spouse), those
    // wages offset the Social Security and Medicare computations.
    public SelfEmploymentTaxSummary GetSelfEmploymentTaxSummary(int year)
    {
        var report = GetScheduleCReport(year);
        var ctx = LoadAccountantTaxContext();
        var handoff = LoadScheduleCReturnHandoff(year);
        var filing = ctx.Filing;
        // Wages offset SE tax only when W-2 wages are reported as "yes" and the Schedule C owner
        // is the taxpayer or spouse. Any other attribution passes zero for both wage figures.
        var ownerOwnsQualifyingW2 = handoff.HasW2Wages == "yes" && handoff.ScheduleCOwnerAttribution is "taxpayer" or "spouse";
        var ownerW2SsWages = ownerOwnsQualifyingW2 ? handoff.OwnerW2SocialSecurityWages : 0m;
        var ownerW2MedicareWages = ownerOwnsQualifyingW2 ? handoff.ReturnW2MedicareWages : 0m;
        // A loss is floored at zero before computing SE tax, so a negative profit never yields a
        // negative tax.
        var se = ZenviVia.FinanceCore.SelfEmploymentTaxMath.Compute(Math.Max(0m, report.NetProfit), filing, year, ownerW2SsWages, ownerW2MedicareWages);
        return new SelfEmploymentTaxSummary(
            se,
            filing,
            filing == ZenviVia.FinanceCore.FilingStatus.Single ? "a single filer" : "married filing jointly",
            ctx.FilingStatusChosen,
            UsesW2Wages: ownerOwnsQualifyingW2,
            W2SocialSecurityWages: ownerW2SsWages,
            W2MedicareWages: ownerW2MedicareWages,
            W2WagesAnswer: handoff.HasW2Wages);
    }

    public byte[] BuildAccountantPack(int year, ReceiptCheckResult? receiptCheck = null)
    {
        using var zip = new MemoryStream();
        // The pack is written into memory in full before its bytes are returned.
        WriteAccountantPack(year, zip, receiptCheck);
        return zip.ToArray();
    }
}
