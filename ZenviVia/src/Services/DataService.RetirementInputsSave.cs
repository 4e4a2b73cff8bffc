using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        public void SaveRetirementInputs(RetirementInputs i, bool writeHouseholdType = true)
        {
            // All of the work runs inside RunFinancialWrite. The lambda returns true only after
            // both writes have run; a throw anywhere above skips them.
            RunFinancialWrite(() =>
            {
            // Preserve the plan-modal no-op contract: the modal drops the hidden
            // household control when its plan is not current, while the full page
            // writes it. Spouse-specific inputs stay in the separate Partners
            // control regardless of that scope.
            var storedHouseholdType = writeHouseholdType && AccountantTaxContext.IsSupportedHouseholdType(i.HouseholdType)
                ? (
                    Label: "Household Type",
                    Value: i.HouseholdType.Trim().ToLowerInvariant(),
                    Note: "'joint' (MFJ + spouse) or 'single' (no spouse) — drives tax brackets, deduction, SS thresholds, ACA FPL")
                : StoredRetirementSettingRow("Household Type");
            // The page-global form identity is not the Partners save authority.
            // A stale split/combined workspace may leave this request named
            // spouse=true beside loaded spouse fields. Re-derive that identity
            // and every partner section from authoritative partners.csv below.
            i = i.Clone();
            // The household type is taken from the stored row rather than from the request. When
            // the caller does not write it, or the stored value is missing or unsupported, it
            // falls back to "joint". Everything after this, including the IsSingle checks and the
            // spouse copy, follows that value.
            i.HouseholdType = storedHouseholdType.HasValue && AccountantTaxContext.IsSupportedHouseholdType(storedHouseholdType.Value.Item2)
                ? storedHouseholdType.Value.Item2
                : "joint";
            // Partners are loaded once, before the clone's edits. The same instances are mutated
            // below and written back, so later code must not reload them.
            var partners = LoadPartners();

            // Phone-like household context always writes to its dedicated file,
            // including Solo. Do not retain single/spouse Partners rows merely
            // to derive identity, and do not overwrite a broader canonical
            // settings file with a partial household slice. Spouse fields
            // accepted for a multi-person scenario may omit an omitted context
            // row, and legacy empty Age fields retain their zero sentinel.
            // Net-worth settings have no setting-key row here, so their dedicated
            // file remains authoritative.
            //
            // A non-spousal Solo write is not a throwaway profile transport. It
            // may accept omitted spouse values, so it must carry forward the
            // dormant person rather than erasing it through the context-file
            // replacement below. The spouse values remain preserved below.
            if (i.IsSingle && (DataFileExists(PhoneTaxContextFile) || partners.Count > 0))
                CopyDormantSpouseInputs(LoadRetirementInputsForEditing(), i);

            // Age is recomputed from the birth date as of today on every save. A stored current
            // age only survives when no birth date is present.
            if (i.PrimaryBirthDate.HasValue)
                // A present DOB is authoritative even when invalid. Never preserve a
                // stale running age under an active FieldIssue.
                i.PrimaryCurrentAge = Partner.AgeOn(i.PrimaryBirthDate.Value, DateTime.Today);
            if (i.SpouseBirthDate.HasValue)
                i.SpouseCurrentAge = Partner.AgeOn(i.SpouseBirthDate.Value, DateTime.Today);

            // Re-check the multi-signal validator at the persistence boundary
            // rather than trusting every caller to have already called it. The
            // persist path below can remove a prior valid SS PIA during an
            // unknown transition. Split errors are surfaced; a claim age at its
            // current provenance transition is not its own error.
            var ownBenefitErrors = ZenviVia.FinanceCore.SocialSecurityInputValidation.Assess(i).Errors;
            // This throws before anything is written. A rejected request leaves both the context
            // file and partners.csv untouched.
            if (ownBenefitErrors.Count > 0)
                throw new ArgumentException(string.Join(" ", ownBenefitErrors.Select(e => e.Message)), nameof(i));

            // The spouse contribution is only checked for non-single households. A dormant
            // negative spouse value copied in for Solo does not block the save.
            if (i.PrimaryAnnualContribution < 0 || (!i.IsSingle && i.SpouseAnnualContribution < 0))
                throw new ArgumentException(NegativeContributionMessage, nameof(i));

            // SS amount rows store the raw invalid text when one exists. An unknown PIA is passed
            // as null so that it reads back as blank.
            var rows = new[]
            {
                ("State", (i.StateCode ?? "").ToUpperInvariant(),
                    "Two-letter state of residence (e.g. IL) — drives the equity supplemental-withholding estimate on /Equity"),
                ("Primary Birth Date", i.PrimaryBirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                    "Primary partner DOB (current age derived from this)"),
                ("Spouse Birth Date", i.SpouseBirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                    "Spouse DOB (current age derived from this)"),
                ("Primary Current Age", i.PrimaryCurrentAge.ToString(CultureInfo.InvariantCulture),
                    "Current age when no birth date is supplied"),
                ("Spouse Current Age", i.SpouseCurrentAge.ToString(CultureInfo.InvariantCulture),
                    "Current age when no birth date is supplied"),
                ("Primary Retirement Age", i.PrimaryRetirementAge.ToString(CultureInfo.InvariantCulture),
                    "Age primary plans to stop working"),
                ("Spouse Retirement Age", i.SpouseRetirementAge.ToString(CultureInfo.InvariantCulture),
                    "Age spouse plans to stop working"),
                ("Planning Age", i.PlanningAge.ToString(CultureInfo.InvariantCulture),
                    "Money must last until both reach this age"),
                ("Primary 401k Balance", i.Primary401kBalance.ToString("0", CultureInfo.InvariantCulture),
                    "Vested 401k investments"),
                ("Primary 401k Loan Outstanding", i.Primary401kLoan.ToString("0", CultureInfo.InvariantCulture),
                    "401k loan — counted as part of retirement balance"),
                ("Primary Pension Cash Balance", i.PrimaryPensionBalance.ToString("0", CultureInfo.InvariantCulture),
                    "Defined-benefit pension cash balance"),
                ("Spouse SEP IRA Balance", i.SpouseSepIra.ToString("0", CultureInfo.InvariantCulture),
                    "Spouse SEP-IRA"),
                ("Other Retirement Savings", i.OtherRetirement.ToString("0", CultureInfo.InvariantCulture),
                    "Any taxable brokerage / Roth / HSA earmarked for retirement"),
                ("Primary Annual Contribution", i.PrimaryAnnualContribution.ToString("0", CultureInfo.InvariantCulture),
                    "Primary 401k contribution per year (incl. employer match)"),
                ("Primary Annual Employee Deferral", i.PrimaryAnnualDeferral.ToString("0", CultureInfo.InvariantCulture),
                    "Primary's OWN 401k elective deferral per year, EXCLUDING employer match (optional; 0 = not stated) - only this counts against the 402(g) limit"),
                ("Spouse Annual Contribution", i.SpouseAnnualContribution.ToString("0", CultureInfo.InvariantCulture),
                    "Spouse SEP-IRA contribution per year"),
                ("Pre-Retirement Return", i.PreRetReturn.ToString("0.##", CultureInfo.InvariantCulture),
                    "Expected annual return while accumulating (%)"),
                ("Post-Retirement Return", i.PostRetReturn.ToString("0.##", CultureInfo.InvariantCulture),
                    "Expected annual return after retirement (%)"),
                ("Return Volatility", i.ReturnVolatility.ToString("0.##", CultureInfo.InvariantCulture),
                    "Accumulation-phase annual std-dev for Monte Carlo (%)"),
                ("Post-Retirement Volatility", i.PostRetVolatility.ToString("0.##", CultureInfo.InvariantCulture),
                    "Decumulation-phase std-dev (%); 0 = use the same volatility for both phases"),
                ("Inflation Rate", i.Inflation.ToString("0.##", CultureInfo.InvariantCulture),
                    "Annual inflation (%)"),
                ("Annual Spending Today", i.AnnualSpendingToday.ToString("0", CultureInfo.InvariantCulture),
                    "Target retirement spending in today's dollars"),
                ("Annual Household Income", i.AnnualHouseholdIncome.ToString("0", CultureInfo.InvariantCulture),
                    "Gross household income (drives Fidelity savings benchmarks + Stanley-Danko net-worth benchmark — leave 0 to hide both)"),
                ("Primary SS Monthly", SsStoredAmount(i.PrimarySsPiaKnown ? i.PrimarySsMonthly : null, i.PrimarySsMonthlyInvalidRaw),
                    "Primary's own SS monthly benefit at full retirement age (PIA); blank means unknown"),
                ("Primary SS Claim Age", i.PrimarySsClaimAgeInvalidRaw ?? i.PrimarySsClaimAge.ToString(CultureInfo.InvariantCulture),
                    "Age primary claims SS"),
                ("Primary SS Already Receiving", i.PrimarySsReceivingInvalidRaw ?? i.PrimarySsAlreadyReceiving.ToString(),
                    "True when the primary currently receives their own retirement benefit"),
                ("Primary Current SS Monthly", SsStoredAmount(i.PrimaryCurrentSsMonthly, i.PrimaryCurrentSsMonthlyInvalidRaw),
                    "Current own gross monthly benefit; never converted into PIA"),
                ("Primary Current SS Delayed Credits Monthly", SsStoredAmount(i.PrimaryCurrentSsDelayedCreditsMonthly, i.PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw),
                    "Documented delayed-credit portion of the current own monthly benefit; blank means unknown"),
                ("Spouse SS Monthly", SsStoredAmount(i.SpouseSsPiaKnown ? i.SpouseSsMonthly : null, i.SpouseSsMonthlyInvalidRaw),
                    "Spouse's own SS monthly benefit at full retirement age (PIA); blank means unknown"),
                ("Spouse SS Claim Age", i.SpouseSsClaimAgeInvalidRaw ?? i.SpouseSsClaimAge.ToString(CultureInfo.InvariantCulture),
                    "Age spouse claims SS"),
                ("Spouse SS Already Receiving", i.SpouseSsReceivingInvalidRaw ?? i.SpouseSsAlreadyReceiving.ToString(),
                    "True when the spouse currently receives their own retirement benefit"),
                ("Spouse Current SS Monthly", SsStoredAmount(i.SpouseCurrentSsMonthly, i.SpouseCurrentSsMonthlyInvalidRaw),
                    "Current own gross monthly benefit; never converted into PIA"),
                ("Spouse Current SS Delayed Credits Monthly", SsStoredAmount(i.SpouseCurrentSsDelayedCreditsMonthly, i.SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw),
                    "Documented delayed-credit portion of the current own monthly benefit; blank means unknown"),
                ("Primary Pension Monthly", i.PrimaryPensionMonthly.ToString("0.00", CultureInfo.InvariantCulture),
                    "Primary's defined-benefit pension monthly"),
                ("Primary Pension Start Age", i.PrimaryPensionStartAge.ToString(CultureInfo.InvariantCulture),
                    "Age primary starts receiving pension"),
                ("Primary Death Age", i.PrimaryDeathAge.ToString(CultureInfo.InvariantCulture),
                    "Life expectancy assumption for primary"),
                ("Spouse Death Age", i.SpouseDeathAge.ToString(CultureInfo.InvariantCulture),
                    "Life expectancy assumption for spouse"),
                ("Solo Spending Ratio", i.SoloSpendingRatio.ToString("0.##", CultureInfo.InvariantCulture),
                    "Surviving spouse's spending as % of joint (typical: 70-80%)"),
                ("ACA Benchmark Annual", i.AcaBenchmarkAnnual.ToString("0.00", CultureInfo.InvariantCulture),
                    "Benchmark silver plan annual cost for this household in your area (today's $)"),
                ("ACA Benchmark Quoted", i.AcaBenchmarkQuoted.ToString(), "True when the household entered its own benchmark quote; prevents legacy default adjustment"),
                ("ACA Rule", i.AcaRule,
                    "'cap' = 8.5% MAGI cap (IRA-era, expired 12/31/2025), 'cliff' = statutory pre-ARPA / post-IRA hard 400% FPL cutoff — default for 2026+"),
                ("ACA FPL Base (2-person)", i.AcaFplBase.ToString("0", CultureInfo.InvariantCulture),
                    "Federal Poverty Level for 2-person household (2025: $21,150 continental US — used for 2026 plan year)"),
                ("ACA Cliff Multiple", i.AcaCliffMultiple.ToString("0.##", CultureInfo.InvariantCulture),
                    "Cliff threshold as multiple of FPL (4.0 = 400%; cliff reinstated for 2026)"),
                ("ACA Cap Rate", i.AcaCapRate.ToString("0.##", CultureInfo.InvariantCulture),
                    "Max % of MAGI household pays for benchmark plan (9.96% = statutory top-band post-IRA-expiration; was 8.5% during IRA 2021-2025)"),
            };
            // Prepending puts Household Type directly under the header. When the stored lookup
            // returns no value, no Household Type row is written at all. That differs from writing
            // a blank row.
            if (storedHouseholdType is var stored && stored.HasValue)
            {
                // Compatibility note: a true omitted field remains preserved.
                // A present blank normalizes to the joint default on next read.
                rows = rows.Prepend(stored.Value).ToArray();
            }

            // The header row must stay Key,Value,Notes. Rows follow in array order, with Household
            // Type first when present.
            var sb = new StringBuilder();
            sb.AppendLine("Key,Value,Notes");
            foreach (var (k, v, n) in rows)
            {
                // A value with a comma, quote, CR or LF is wrapped in quotes, and inner quotes are
                // doubled. For example, 1,2 "a" is written as "1,2 ""a""". Values with none of
                // these are written bare, so a reader must accept both forms.
                var ve = v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                    ? "\"" + v.Replace("\"", "\"\"") + "\""
                    : v;
                // Notes are quoted only for commas or quotes. These are the fixed literals above,
                // not user input.
                var ne = n.Contains(',') || n.Contains('"')
                    ? "\"" + n.Replace("\"", "\"\"") + "\""
                    : n;
                // Keys are written unquoted, so any new key must not contain a comma or a quote.
                sb.Append(k).Append(',').Append(ve).Append(',').AppendLine(ne);
            }

            // Spouse exists only in the official Partners model. A single save
            // must never write a replacement spouse row. A multi-person save
            // may receive omitted spouse fields from a context-only client and
            // therefore may not have a row to update.
            var (primary, spouse, _) = ResolvePlanPartners(partners);
            // With no resolvable primary, no primary partner fields change. The context file is
            // still written below.
            if (primary is not null)
            {
                // The birth date is updated only when the partner row holds no invalid raw birth
                // date. A row with an invalid raw keeps both its date and its raw text. The
                // retirement and SS fields below are assigned unconditionally, so a null raw value
                // in the request clears the row's raw value.
                if (i.PrimaryBirthDate.HasValue && primary.BirthDateInvalidRaw is null)
                    primary.BirthDate = i.PrimaryBirthDate.Value;
                primary.RetirementAge = i.PrimaryRetirementAge;
                primary.DeathAge = i.PrimaryDeathAge;
                // The claim age and its raw text are copied as a pair. This keeps the partner
                // row's value and provenance from disagreeing after the save.
                primary.SsClaimAge = i.PrimarySsClaimAge;
                primary.SsClaimAgeInvalidRaw = i.PrimarySsClaimAgeInvalidRaw;
                primary.SsMonthlyAtFra = i.PrimarySsMonthly;
                primary.SsPiaKnown = i.PrimarySsPiaKnown;
                primary.SsMonthlyAtFraInvalidRaw = i.PrimarySsMonthlyInvalidRaw;
                primary.SsAlreadyReceiving = i.PrimarySsAlreadyReceiving;
                primary.SsReceivingInvalidRaw = i.PrimarySsReceivingInvalidRaw;
                primary.CurrentSsMonthly = i.PrimaryCurrentSsMonthly;
                primary.CurrentSsMonthlyInvalidRaw = i.PrimaryCurrentSsMonthlyInvalidRaw;
                primary.CurrentSsDelayedCreditsMonthly = i.PrimaryCurrentSsDelayedCreditsMonthly;
                primary.CurrentSsDelayedCreditsMonthlyInvalidRaw = i.PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw;
                // The context-only Retirement page posts no contribution.
                // Absent must preserve the Partners input, not erase it.
                // A present invalid retirement field is active provenance, so
                // a nonnumeric mirror from another form must not replace it.
                if (primary.AnnualContributionInvalidRaw is null)
                    primary.AnnualContribution = i.PrimaryAnnualContribution;
            }
            // The ReferenceEquals guard matters when ResolvePlanPartners returns the same object
            // for both roles. Without it, the spouse fields would overwrite the primary's values
            // that were just assigned. A single household never touches the spouse row here, even
            // if one exists.
            if (!i.IsSingle && spouse is not null && !ReferenceEquals(spouse, primary))
            {
                // Defense in depth for a capability-scoped post: an absent
                // invalid birth-date indicator must not erase the normal Partner
                // row's invalid birth-date provenance. A valid submitted date,
                // including a legacy fields-without-key 0001-01-01, is canonical.
                if (i.SpouseBirthDate.HasValue && spouse.BirthDateInvalidRaw is null)
                    spouse.BirthDate = i.SpouseBirthDate.Value;
                // Retirement, death and SS fields always replace the row's values. Only the birth
                // date and the contribution are guarded against overwriting invalid provenance.
                spouse.RetirementAge = i.SpouseRetirementAge;
                spouse.DeathAge = i.SpouseDeathAge;
                spouse.SsClaimAge = i.SpouseSsClaimAge;
                spouse.SsClaimAgeInvalidRaw = i.SpouseSsClaimAgeInvalidRaw;
                spouse.SsMonthlyAtFra = i.SpouseSsMonthly;
                spouse.SsPiaKnown = i.SpouseSsPiaKnown;
                spouse.SsMonthlyAtFraInvalidRaw = i.SpouseSsMonthlyInvalidRaw;
                spouse.SsAlreadyReceiving = i.SpouseSsAlreadyReceiving;
                spouse.SsReceivingInvalidRaw = i.SpouseSsReceivingInvalidRaw;
                spouse.CurrentSsMonthly = i.SpouseCurrentSsMonthly;
                spouse.CurrentSsMonthlyInvalidRaw = i.SpouseCurrentSsMonthlyInvalidRaw;
                spouse.CurrentSsDelayedCreditsMonthly = i.SpouseCurrentSsDelayedCreditsMonthly;
                spouse.CurrentSsDelayedCreditsMonthlyInvalidRaw = i.SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw;
                // The contribution is replaced only when the spouse row has no invalid raw
                // contribution, matching the primary rule above.
                if (spouse.AnnualContributionInvalidRaw is null)
                    spouse.AnnualContribution = i.SpouseAnnualContribution;
            }

            // Phone writes the separate canonical household-context CSV rather
            // than retirement_inputs.csv. SaveRetirementPlan and preserved
            // operational records read this slice; the empty legacy key file
            // must never replace the phone values or identity.
            WriteDataText(PhoneTaxContextFile, sb.ToString());

            // The context file has already been written at this point. partners.csv is rewritten
            // only when partners existed at load time, so a save with no partners never creates
            // that file.
            if (partners.Count > 0)
                // The accepted Partners row is the official per-person age and
                // SS authority. Read-time validation/migration can repair an
                // existing invalid row, but save must not launder a newly
                // submitted invalid verdict into age 0 or a pension sentinel.
                RewritePartnersCsv(partners);
            return true;
            });
        }
        /// <summary>
        /// Copies structured dormant-spouse inputs from one persisted canonical
        /// form to its replacement without reinterpreting raw semantics.
        /// </summary>
        private static void CopyDormantSpouseInputs(RetirementInputs source, RetirementInputs target)
        {
            // Only spouse fields are copied. Primary fields and the household type on the target
            // keep the values from the request.
            target.SpouseBirthDate = source.SpouseBirthDate;
            target.SpouseCurrentAge = source.SpouseCurrentAge;
            target.SpouseRetirementAge = source.SpouseRetirementAge;
            target.SpouseDeathAge = source.SpouseDeathAge;
            target.SpouseSepIra = source.SpouseSepIra;
            target.SpouseAnnualContribution = source.SpouseAnnualContribution;

            // Raw invalid SS text is copied alongside each parsed value, so a dormant invalid
            // entry is kept rather than turned into a number.
            target.SpouseSsClaimAge = source.SpouseSsClaimAge;
            target.SpouseSsClaimAgeInvalidRaw = source.SpouseSsClaimAgeInvalidRaw;
            target.SpouseSsMonthly = source.SpouseSsMonthly;
            target.SpouseSsPiaKnown = source.SpouseSsPiaKnown;
            target.SpouseSsMonthlyInvalidRaw = source.SpouseSsMonthlyInvalidRaw;
            target.SpouseSsAlreadyReceiving = source.SpouseSsAlreadyReceiving;
            target.SpouseSsReceivingInvalidRaw = source.SpouseSsReceivingInvalidRaw;
            target.SpouseCurrentSsMonthly = source.SpouseCurrentSsMonthly;
            target.SpouseCurrentSsMonthlyInvalidRaw = source.SpouseCurrentSsMonthlyInvalidRaw;
            target.SpouseCurrentSsDelayedCreditsMonthly = source.SpouseCurrentSsDelayedCreditsMonthly;
            target.SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw = source.SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw;
        }

        // --- Year-by-year projection ---
        private (decimal primaryGross, decimal spouseGross, decimal total) YearCashFlows(RetirementInputs i,
            int y, decimal primaryPia, decimal spousePia, decimal primaryOwn, decimal spouseOwn) =>
            RetirementProjectionEngine.YearCashFlows(i, y, primaryPia, spousePia, primaryOwn, spouseOwn);

        /// <summary>
        /// Map of yearly RSU take-home value used as portfolio upside in the
        /// projection. Sources, in priority order:
        ///   1. /equity Charles Schwab grant blend — per-grant per-share value
        ///      times <c>(1 - marginalRate)</c> times shares, bucketed by vest
        ///      year. Populated when the household has uploaded a Schwab
        ///      Benefit Details PDF.
        ///   2. <c>imports/PotentialIncomeForecastExport.csv</c> — legacy fallback.
        /// </summary>
        public IReadOnlyDictionary<int, decimal> GetRsuUpsideMap(DateTime? asOf = null)
            => BuildRsuYearMap(asOf);

        /// <summary>
        /// Yearly take-home RSU value used by the retirement projection. /equity
        /// Schwab grants are the household's actual grant record; once any PDF
        /// has been uploaded, that blend is the sole authoritative career RSU
        /// source. The legacy forecast CSV is only a migration fallback when no
        /// equity grants exist, so uploading grants cannot double-count it.
        /// </summary>
        private Dictionary<int, decimal> BuildRsuYearMap(DateTime? asOf = null)
        {
            // The time is stripped, so a vest dated today counts as vested whatever the time of
            // the call.
            var now = (asOf ?? DateTime.Today).Date;
            var byYear = new Dictionary<int, decimal>();

            // The summary lists retired grants too, so they still add any unvested tranches they have.
            var equity = GetEquitySummary(now);
            foreach (var g in equity.Grants)
            {
                // Grants with a non-positive per-share value add nothing. They still count toward
                // the check below that turns off the CSV fallback.
                if (g.PerShareValue <= 0) continue;
                // Skip grants already fully vested as of today (no future upside).
                foreach (var v in g.Grant.Vests)
                {
                    // Only unvested tranches count. The map holds future upside and never revisits
                    // past vests.
                    if (v.HasVested(now)) continue;
                    var gross = v.Shares * g.PerShareValue;
                    if (gross <= 0) continue;
                    // Tranches are summed by calendar vest year. For example, 100 shares at 50 and
                    // 40 shares at 50, both vesting in 2027, give 2027 → 7000.
                    byYear[v.VestDate.Year] = byYear.GetValueOrDefault(v.VestDate.Year) + gross;
                }
            }
            // Once any grant exists, the forecast CSV is never consulted, even when the map is
            // empty. That happens when every vest has passed or no grant has a positive per-share
            // value. An empty map is then a real answer, not a cue to fall back.
            if (equity.Grants.Count > 0) return byYear;

            // No uploaded grant records: retain the older CSV-only fallback.
            // Value = estimated per-share price * unvested shares + cash dividends,
            // both already take-home after company withholding.
            var forecast = LoadRsuForecast("imports/PotentialIncomeForecastExport.csv");
            foreach (var e in forecast.Events)
            {
                // Events on or before the as-of date are skipped, matching the grant path's rule
                // that only future vests count.
                if (e.VestDate.Date <= now) continue;
                // Dividends are added to the estimated value. For example, 1200 plus 80 gives 1280
                // for that year; a total of zero or less is dropped.
                var v = e.EstimatedValue + e.CashDividends;
                if (v <= 0) continue;
                byYear[e.VestDate.Year] = byYear.GetValueOrDefault(e.VestDate.Year) + v;
            }
            return byYear;
        }

        /// <summary>
        /// Without upside, the shared empty map is passed instead of building one. The projection's
        /// base year is always the current calendar year.
        /// </summary>
        public RetirementProjection ProjectRetirement(RetirementInputs i, bool includeRsuUpside = false)
            => RetirementProjectionEngine.ProjectRetirement(
                i,
                includeRsuUpside ? BuildRsuYearMap() : EmptyRsuMap,
                DateTime.Today.Year);

        // --------------------- High-confidence retirement assessment ---------------
        //
        // Deterministic, presentation-neutral acceptance verdict for A31c.
        // Stochastic probability, P50/P90, coverage and inflation display remain
        // separate model/presenter concerns.
        public RetirementConfidence AssessRetirementConfidence(RetirementInputs i)
            => RetirementConfidenceAssessor.Assess(i);

        // --------------------- Monte Carlo ---------------------

        public MonteCarloResult RunMonteCarlo(RetirementInputs i, int trials = 1000, int? seed = null,
            bool includeRsuUpside = false)
            => RetirementProjectionEngine.RunMonteCarlo(
                i,
                includeRsuUpside ? BuildRsuYearMap() : EmptyRsuMap,
                DateTime.Today.Year,
                trials,
                seed);

        // ============================================================
        //  Social Security (FRA math, cap, 50%/100% rules)
        // ============================================================

        /// <summary>
        /// Full retirement age based on birth year.
        ///
        /// 1943-1954: 66
        /// 1955-1959: 66 + (birthYear - 1954) × 2 months
        /// 1960+: 67
        /// </summary>
        public static decimal FraForBirthYear(int birthYear)
            => ZenviVia.FinanceCore.SocialSecurityMath.FraForBirthYear(birthYear);

        /// <summary>Convenience overload: pull birth year from a Partner's BirthDate.</summary>
        public static decimal FraFor(DateTime? birthDate)
            => ZenviVia.FinanceCore.SocialSecurityMath.FraFor(birthDate);

        /// <summary>
        /// Multiplier on PIA for claiming at age <paramref name="claimAge"/>.
        ///
        /// - Before FRA: subtract 5/9 of 1% per month for the first 36 months,
        ///               then 5/12 of 1% per month for any additional months
        ///               (NOT a linear 0.5%/month — that's a common mistake).
        /// - After  FRA: +2/3 of 1% per month up to age 70 (8%/year).
        /// </summary>
        public decimal SsBenefitMultiplier(int claimAge, decimal fra = 67m)
            => ZenviVia.FinanceCore.SocialSecurityMath.SsBenefitMultiplier(claimAge, fra);
    }
}
