/*
 * Builds the RetirementInputs used for retirement planning from key/value rows, taken from a
 * personal SQLite snapshot when one can be read and otherwise from a flat CSV. Row values are read
 * through local helpers that prefer a new key and fall back to an older one, and each value lands
 * on top of a seeded default. The result is then overlaid in a fixed order: balances from the
 * accounts summary, then figures from the resolved primary and spouse partner records, then
 * candidate second spouses. Social Security amounts keep both the parsed value and any invalid raw
 * text so malformed input can be reported. Household-type normalization runs last, and only when
 * the caller asks for it.
 */
using System.Globalization;
using ZenviVia.FinanceCore;
using System.Collections;

namespace ZenviVia.Services;

public partial class DataService
{
    // ---------------- Core retirement-planning data ----------------

    private RetirementInputs LoadRetirementInputs(bool normalizeForProjection)
    {
        // One snapshot at a time: retirement inputs come either from the
        // imported profile/plans or from the flat CSV — never a field-level
        // mix of the two.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
            return LoadRetirementInputsFromRows(snapshot.RetirementInputs, normalizeForProjection);

        // Reached only when no personal SQLite snapshot could be read, so every row then comes
        // from the CSV and no snapshot value mixes in.
        return LoadRetirementInputsFromFlatFile(normalizeForProjection);
    }

    /// <summary>
    /// Reads the key/value CSV and hands it to the shared row loader; the default of true means
    /// callers that omit the flag get household-type normalization.
    /// </summary>
    private RetirementInputs LoadRetirementInputsFromFlatFile(bool normalizeForProjection = true)
    {
        var rows = ReadCsv(PhoneTaxContextFile);
        // A CSV row lacking the Key, Value or Notes column yields an empty string for it rather
        // than null, so the row loader always receives strings.
        return LoadRetirementInputsFromRows(rows.Select(r => new PersonalKeyValueRow(
            r.GetValueOrDefault("Key", ""),
            r.GetValueOrDefault("Value", ""),
            r.GetValueOrDefault("Notes", ""))), normalizeForProjection);
    }

    /// <summary>
    /// Overlays sources onto defaults in a fixed order: row values, account balances, partner
    /// records, second-spouse candidates, then optional normalization. Moving a step changes which
    /// source wins a field.
    /// </summary>
    private RetirementInputs LoadRetirementInputsFromRows(IEnumerable<PersonalKeyValueRow> rows, bool normalizeForProjection = true)
    {
        // Materialized once because the rows feed two dictionaries, and a single-use enumerable
        // would be empty on the second pass.
        var materialized = rows.ToList();
        // Keys compare case-insensitively and a null key becomes the empty key; two keys differing
        // only in case, or two null keys, make ToDictionary throw and fail the whole load.
        var dict = materialized.ToDictionary(r => r.Key ?? "", r => r.Value ?? "", StringComparer.OrdinalIgnoreCase);
        // Notes sit in a parallel dictionary under the same keys so the Social Security reader can
        // inspect the note of the exact row it used.
        var notes = materialized.ToDictionary(r => r.Key ?? "", r => r.Notes ?? "", StringComparer.OrdinalIgnoreCase);
        // The new key wins whenever it is present, even with a blank value; the old key is
        // consulted only when the new key is absent, and an absent pair yields the empty string.
        string Raw(string newKey, string oldKey)
            => dict.TryGetValue(newKey, out var v) ? v : (dict.TryGetValue(oldKey, out var old) ? old : "");
        // Unlike D2, a present but blank value is still handed to ParseMoney; the fallback applies
        // only when the key is absent.
        decimal D(string k, decimal fb) => dict.TryGetValue(k, out var v) ? ParseMoney(v) : fb;
        // Blank or whitespace values fall back, so a present new key with an empty value gives fb
        // without consulting the old key, because Raw already returned the blank.
        decimal D2(string newKey, string oldKey, decimal fb)
        {
            var value = Raw(newKey, oldKey);
            return string.IsNullOrWhiteSpace(value) ? fb : ParseMoney(value);
        }
        // Parsing uses NumberStyles.Any with the invariant culture, so text such as "1,000" or "
        // 65 " parses; an absent key or text that fails to parse, including overflow, returns fb.
        int I(string k, int fb) => dict.TryGetValue(k, out var v) && int.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : fb;
        int I2(string newKey, string oldKey, int fb)
            => int.TryParse(Raw(newKey, oldKey), NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : fb;
        // Raw monthly amount for a PIA column + the strict validation result. A 0 amount carrying the
        // legacy "SS monthly" note (one without "blank means unknown") counts as unknown; anything else
        // keeps its validation result.
        SocialSecurityAmountParseResult Pia(string newKey, string oldKey)
        {
            // ParseAmount yields both a value and the invalid raw text; both are carried into
            // RetirementInputs so a malformed amount can be reported instead of silently dropped.
            var result = SocialSecurityInputValidation.ParseAmount(Raw(newKey, oldKey));
            // The note comes from the same key Raw read, the new key when present and otherwise
            // the old one, so the legacy-note test judges the note belonging to the value.
            var note = notes.TryGetValue(dict.ContainsKey(newKey) ? newKey : oldKey, out var n) ? n : "";
            // A null Value makes the lifted comparison false, so only an explicit zero is
            // affected. Example: 0 with note "SS monthly" becomes (null, null), while 0 with "SS
            // monthly, blank means unknown" stays a known zero.
            if (result.Value == 0m && IsPreUnknownSsMonthlyNote(note))
                return new SocialSecurityAmountParseResult(null, null);
            return result;
        }
        // Parse + validate the PIA, the remaining-benefit figure (also a $-amount), the optional receiving
        // flag, and the ages up front, so a bad value anywhere fails the whole import cleanly.
        var pia = Pia("Primary SS Monthly", "Elsavex SS Monthly");
        var spousePia = Pia("Spouse SS Monthly", "Lanveria SS Monthly");
        // These keys pass the same name twice, so Raw performs a single lookup with no older
        // alias.
        var primaryRemaining = SocialSecurityInputValidation.ParseAmount(Raw("Primary Current SS Monthly", "Primary Current SS Monthly"));
        var spouseRemaining = SocialSecurityInputValidation.ParseAmount(Raw("Spouse Current SS Monthly", "Spouse Current SS Monthly"));
        // Receiving flags go through ParseSsReceiving and keep their invalid raw text the same way
        // the amounts do.
        var primaryAlreadyReceiving = ParseSsReceiving(Raw("Primary SS Already Receiving", "Primary SS Already Receiving"));
        var spouseAlreadyReceiving = ParseSsReceiving(Raw("Spouse SS Already Receiving", "Spouse SS Already Receiving"));
        // Raw exact monthly delayed-credit amounts (alongside SS COLAs).
        var primaryDelayed = SocialSecurityInputValidation.ParseAmount(Raw("Primary Current SS Delayed Credits Monthly", "Primary Current SS Delayed Credits Monthly"));
        var spouseDelayed = SocialSecurityInputValidation.ParseAmount(Raw("Spouse Current SS Delayed Credits Monthly", "Spouse Current SS Delayed Credits Monthly"));
        // Claim ages likewise yield a value plus any invalid raw text from ParseSsClaimAge.
        var primaryClaimAge = ParseSsClaimAge(Raw("Primary SS Claim Age", "Elsavex SS Claim Age"));
        var spouseClaimAge = ParseSsClaimAge(Raw("Spouse SS Claim Age", "Lanveria SS Claim Age"));
        // Backbone figures: the canonical per-person birth dates win over the
        // retirement_inputs.csv overlay and the seeded defaults, so changing a
        // spouse's birth date flows through everything.
        var primaryBirthRaw = Raw("Primary Birth Date", "Elsavex Birth Date");
        // The accountant context is built from keys and values only; notes are dropped by passing
        // empty strings.
        var accountantContext = AccountantTaxContextFromRows(dict.Select(r => new PersonalKeyValueRow(r.Key, r.Value, "")));
        // Counts whole years completed as of today; a missing date returns the fallback age taken
        // from the rows. Example: with the birthday still three months away this year, a year
        // difference of 45 drops to 44.
        int AgeFrom(DateTime? dob, int fallback)
        {
            if (dob is not { } d) return fallback;
            var today = DateTime.Today;
            var age = today.Year - d.Year;
            // Handles a birthday not yet reached this year. AddYears maps a 29 February birth to
            // 28 February in non-leap years, so that birthday counts on the 28th.
            if (today < d.AddYears(age)) age--;
            return age;
        }
        var spouseBirthRaw = Raw("Spouse Birth Date", "Lanveria Birth Date");
        // Fallbacks apply when a row is missing, and for D2 and I2 also when it is blank: current
        // ages 40, retirement ages 65, planning age 92, pension start 67, death ages 85, plus the
        // listed return, volatility, inflation and ACA defaults. A parseable birth date replaces
        // the current-age fallback with a computed age. HouseholdType is "joint" unless the
        // accountant context marks filing status as chosen. An unknown PIA reads as 0, and the
        // PiaKnown flag tells it apart from a real zero. AcaBenchmarkQuoted is true only for text
        // bool.TryParse reads as true.
        var retIn = new RetirementInputs
        {
            HouseholdType = accountantContext.FilingStatusChosen ? accountantContext.HouseholdType : "joint",
            HouseholdTypeChosen = accountantContext.FilingStatusChosen,
            StateCode = accountantContext.StateCode,
            PrimaryBirthDate = string.IsNullOrWhiteSpace(primaryBirthRaw) ? null : ParseDate(primaryBirthRaw),
            SpouseBirthDate = string.IsNullOrWhiteSpace(spouseBirthRaw) ? null : ParseDate(spouseBirthRaw),
            PrimaryCurrentAge = AgeFrom(string.IsNullOrWhiteSpace(primaryBirthRaw) ? null : ParseDate(primaryBirthRaw), I2("Primary Current Age", "Elsavex Current Age", 40)),
            SpouseCurrentAge = AgeFrom(string.IsNullOrWhiteSpace(spouseBirthRaw) ? null : ParseDate(spouseBirthRaw), I2("Spouse Current Age", "Lanveria Current Age", 40)),
            PrimaryRetirementAge = I2("Primary Retirement Age", "Elsavex Retirement Age", 65),
            SpouseRetirementAge = I2("Spouse Retirement Age", "Lanveria Retirement Age", 65),
            PlanningAge = I("Planning Age", 92),
            Primary401kBalance = D2("Primary 401k Balance", "Elsavex 401k Balance", 0m),
            Primary401kLoan = D2("Primary 401k Loan Outstanding", "Elsavex 401k Loan Outstanding", 0m),
            PrimaryPensionBalance = D2("Primary Pension Cash Balance", "Elsavex Pension Cash Balance", 0m),
            SpouseSepIra = D2("Spouse SEP IRA Balance", "Lanveria SEP IRA Balance", 0m),
            OtherRetirement = D("Other Retirement Savings", 0m),
            PrimaryAnnualContribution = D2("Primary Annual Contribution", "Elsavex Annual Contribution", 0m),
            SpouseAnnualContribution = D2("Spouse Annual Contribution", "Lanveria Annual Contribution", 0m),
            PrimaryAnnualDeferral = D("Primary Annual Employee Deferral", 0m),
            PreRetReturn = D("Pre-Retirement Return", 7), PostRetReturn = D("Post-Retirement Return", 5), ReturnVolatility = D("Return Volatility", 12), PostRetVolatility = D("Post-Retirement Volatility", 0),
            Inflation = D("Inflation Rate", 3), AnnualSpendingToday = D("Annual Spending Today", 0m),
            AnnualHouseholdIncome = accountantContext.AnnualHouseholdIncome,
            PrimarySsMonthly = pia.Value ?? 0m, PrimarySsPiaKnown = pia.Value.HasValue, PrimarySsMonthlyInvalidRaw = pia.InvalidRaw, PrimarySsAlreadyReceiving = primaryAlreadyReceiving.Value, PrimarySsReceivingInvalidRaw = primaryAlreadyReceiving.InvalidRaw,
            PrimaryCurrentSsMonthly = primaryRemaining.Value, PrimaryCurrentSsMonthlyInvalidRaw = primaryRemaining.InvalidRaw, PrimaryCurrentSsDelayedCreditsMonthly = primaryDelayed.Value, PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw = primaryDelayed.InvalidRaw, PrimarySsClaimAge = primaryClaimAge.Value, PrimarySsClaimAgeInvalidRaw = primaryClaimAge.InvalidRaw, SpouseSsMonthly = spousePia.Value ?? 0m, SpouseSsPiaKnown = spousePia.Value.HasValue, SpouseSsMonthlyInvalidRaw = spousePia.InvalidRaw, SpouseSsAlreadyReceiving = spouseAlreadyReceiving.Value, SpouseSsReceivingInvalidRaw = spouseAlreadyReceiving.InvalidRaw,
            SpouseCurrentSsMonthly = spouseRemaining.Value, SpouseCurrentSsMonthlyInvalidRaw = spouseRemaining.InvalidRaw, SpouseCurrentSsDelayedCreditsMonthly = spouseDelayed.Value, SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw = spouseDelayed.InvalidRaw, SpouseSsClaimAge = spouseClaimAge.Value, SpouseSsClaimAgeInvalidRaw = spouseClaimAge.InvalidRaw,
            PrimaryPensionMonthly = D2("Primary Pension Monthly", "Elsavex Pension Monthly", 0m), PrimaryPensionStartAge = I2("Primary Pension Start Age", "Elsavex Pension Start Age", 67),
            PrimaryDeathAge = I2("Primary Death Age", "Elsavex Death Age", 85), SpouseDeathAge = I2("Spouse Death Age", "Lanveria Death Age", 85),
            SoloSpendingRatio = D("Solo Spending Ratio", 75),
            AcaBenchmarkAnnual = D("ACA Benchmark Annual", 0m),
            AcaBenchmarkQuoted = dict.TryGetValue("ACA Benchmark Quoted", out var quoted) && bool.TryParse(quoted, out var isQuoted) && isQuoted,
            AcaRule = dict.TryGetValue("ACA Rule", out var rule) ? rule : "cliff",
            AcaFplBase = D("ACA FPL Base (2-person)", 21150m),
            AcaCliffMultiple = D("ACA Cliff Multiple", 4m),
            AcaCapRate = D("ACA Cap Rate", 9.96m),
        };
        // Partners are loaded once and reused both to resolve primary and spouse and to build
        // second-spouse candidates below.
        var partners = LoadPartners("partners.csv");
        var (primary, spouse, dependents) = ResolvePlanPartners(partners, false);
        // Short names become owner-matching codes; an empty code never matches, so a missing
        // partner claims no accounts.
        var primCode = primary?.ShortName ?? "";
        var spCode = spouse?.ShortName ?? "";
        var accountsSummary = GetAccountsSummary(null, true);
        // Sum of retirement balances not routed to a named field, kept apart from the
        // OtherRetirement row value.
        decimal autoOther = 0m;
        // Only each row's Type, Account Name, Owner, Balance, Vested Amount, Loan Outstanding and
        // BalanceSource columns are read.
        foreach (var acc in accountsSummary.Rows)
        {
            var type = acc.GetValueOrDefault("Type", "");
            var name = acc.GetValueOrDefault("Account Name", "");
            var owner = acc.GetValueOrDefault("Owner", "");

            // Only types beginning with "Retirement" count, and any type mentioning "loan-out" is
            // skipped entirely.
            if (type.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase) && !type.Contains("loan-out", StringComparison.OrdinalIgnoreCase))
            {
                // Ownership is a case-insensitive substring match on the Owner text; an owner
                // containing both codes sets both flags, and the first matching branch below
                // decides.
                var isPrimary = !string.IsNullOrEmpty(primCode) && owner.Contains(primCode, StringComparison.OrdinalIgnoreCase);
                var isSpouse = !string.IsNullOrEmpty(spCode) && owner.Contains(spCode, StringComparison.OrdinalIgnoreCase);

                var balance = ParseMoney(acc.GetValueOrDefault("Balance"));
                var vested = ParseMoney(acc.GetValueOrDefault("Vested Amount"));
                var loan = ParseMoney(acc.GetValueOrDefault("Loan Outstanding"));
                // Only the literal source "holdings", in any case, marks the balance as computed
                // from holdings.
                var fromHoldings = string.Equals(acc.GetValueOrDefault("BalanceSource"), "holdings", StringComparison.OrdinalIgnoreCase);

                // Assignment, not addition: with several primary 401(k) accounts the last one read
                // sets the balance. Example: a holdings balance of 50,000 gives 50,000; otherwise
                // a vested 40,000 gives 40,000, and a vested 0 falls back to the balance.
                if (isPrimary && name.Contains("401(k)", StringComparison.OrdinalIgnoreCase))
                {
                    // Real imported balances: holdings wins over the legacy vested figure;
                    // a loan comes straight off the statement line.
                    retIn.Primary401kBalance = fromHoldings ? balance : (vested > 0 ? vested : balance);
                    // A zero or missing loan leaves the row value in place rather than clearing
                    // it.
                    if (loan > 0) retIn.Primary401kLoan = loan;
                }
                else if (isPrimary && name.Contains("Pension", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a primary-owned pension lands here; a spouse-owned pension falls
                    // through to the generic total.
                    if (balance > 0) retIn.PrimaryPensionBalance = balance; // imported cash-balance statement value
                }
                else if (isSpouse && (name.Contains("SEP-IRA", StringComparison.OrdinalIgnoreCase) || name.Contains("SEP IRA", StringComparison.OrdinalIgnoreCase)))
                {
                    // A zero or negative balance keeps the value from the rows.
                    if (balance > 0) retIn.SpouseSepIra = balance;
                }
                else
                {
                    // Other retirement accounts — pension, rollover charts, generic retirement — are
                    // still invested money, so the total(s) count. Missing / zero balances contribute
                    // nothing.
                    if (balance > 0) autoOther += balance;
                }
            }
        }
        // Keep the account total apart from the CSV value and flag a possible double entry
        retIn.AutoOtherRetirementFromAccounts = autoOther;
        // Both sources being positive means the same money may be counted twice; the flag is only
        // set, and neither figure is changed.
        retIn.PossibleRetirementDoubleEntry =
            retIn.OtherRetirement > 0m && autoOther > 0m;

        // Partner records are applied after account balances, so they win for birth dates, ages
        // and Social Security fields.
        if (primary is not null)
        {
            // A default birth date means none was recorded; the row-derived date and age then
            // stand.
            if (primary.BirthDate != default)
            {
                retIn.PrimaryBirthDate = primary.BirthDate;
                retIn.PrimaryCurrentAge = primary.CurrentAge;
            }
            // Partner-block figures win over the loose *_* keys — they are what
            // the main app time machine edits, so a backbone age change must
            // move the planning model too. 0 means "no figure in the
            // block", so the legacy retirement_inputs.csv value keeps applying.
            if (primary.RetirementAge > 0) retIn.PrimaryRetirementAge = primary.RetirementAge;
            if (primary.DeathAge > 0) retIn.PrimaryDeathAge = primary.DeathAge;
            // Social Security fields are copied unconditionally once a partner exists, so
            // row-derived SS values and their invalid raw texts are replaced whatever the partner
            // holds.
            retIn.PrimarySsClaimAge = primary.SsClaimAge; // power-user; default FRA
            retIn.PrimarySsClaimAgeInvalidRaw = primary.SsClaimAgeInvalidRaw;
            retIn.PrimarySsMonthly = primary.SsMonthlyAtFra;
            retIn.PrimarySsPiaKnown = primary.SsPiaKnown;
            retIn.PrimarySsMonthlyInvalidRaw = primary.SsMonthlyAtFraInvalidRaw;
            retIn.PrimarySsAlreadyReceiving = primary.SsAlreadyReceiving;
            retIn.PrimarySsReceivingInvalidRaw = primary.SsReceivingInvalidRaw;
            retIn.PrimaryCurrentSsMonthly = primary.CurrentSsMonthly;
            retIn.PrimaryCurrentSsMonthlyInvalidRaw = primary.CurrentSsMonthlyInvalidRaw;
            retIn.PrimaryCurrentSsDelayedCreditsMonthly = primary.CurrentSsDelayedCreditsMonthly; // power-user — blank unless set
            retIn.PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw = primary.CurrentSsDelayedCreditsMonthlyInvalidRaw;
            // Replaced only when the partner marks the contribution known, so a known zero does
            // override the row value.
            if (primary.AnnualContributionKnown) retIn.PrimaryAnnualContribution = primary.AnnualContribution;
        }
        // Mirrors the primary block for the spouse, with the same overwrite rules.
        if (spouse is not null)
        {
            if (spouse.BirthDate != default)
            {
                retIn.SpouseBirthDate = spouse.BirthDate;
                retIn.SpouseCurrentAge = spouse.CurrentAge;
            }
            if (spouse.RetirementAge > 0) retIn.SpouseRetirementAge = spouse.RetirementAge;
            if (spouse.DeathAge > 0) retIn.SpouseDeathAge = spouse.DeathAge;
            retIn.SpouseSsClaimAge = spouse.SsClaimAge;
            retIn.SpouseSsClaimAgeInvalidRaw = spouse.SsClaimAgeInvalidRaw;
            retIn.SpouseSsMonthly = spouse.SsMonthlyAtFra;
            retIn.SpouseSsPiaKnown = spouse.SsPiaKnown;
            retIn.SpouseSsMonthlyInvalidRaw = spouse.SsMonthlyAtFraInvalidRaw;
            retIn.SpouseSsAlreadyReceiving = spouse.SsAlreadyReceiving;
            retIn.SpouseSsReceivingInvalidRaw = spouse.SsReceivingInvalidRaw;
            retIn.SpouseCurrentSsMonthly = spouse.CurrentSsMonthly;
            retIn.SpouseCurrentSsMonthlyInvalidRaw = spouse.CurrentSsMonthlyInvalidRaw;
            retIn.SpouseCurrentSsDelayedCreditsMonthly = spouse.CurrentSsDelayedCreditsMonthly;
            retIn.SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw = spouse.CurrentSsDelayedCreditsMonthlyInvalidRaw;
            if (spouse.AnnualContributionKnown) retIn.SpouseAnnualContribution = spouse.AnnualContribution;
        }

        // Raw SS figures the import left malformed — every household stream carries.
        retIn.HouseholdRecordIssues = (primary is null ? Array.Empty<SocialSecurityInputIssue>().AsEnumerable() : PlanRecordIssues(primary, "Primary"))
            .Concat(spouse is null ? Array.Empty<SocialSecurityInputIssue>().AsEnumerable() : PlanRecordIssues(spouse, "Spouse")).ToArray();

        // A possible second spouse: every dependent WITH a birth date and a
        // known, valid PIA is a candidate (either direction — the engine
        // checks the two households' own ages, so a "role: spouse" label isn't
        // required). RetirementInputs.NormalizeForHouseholdType activates one
        // per the engagement's age tests, and only past a valid single-spouse
        // PIA.
        if (spouse is null)
        {
            // Runs only when no spouse was resolved. With no primary either, every partner whose
            // trimmed role is not "dependent" is considered; with a primary, only that primary is.
            // A candidate needs a birth date, a known PIA and no invalid raw PIA, and is named by
            // trimmed short name, else trimmed full name.
            retIn.SpouseTwinCandidates = (primary is null
                    ? partners.Where(p => !string.Equals((p.Role ?? "").Trim(), "dependent", StringComparison.OrdinalIgnoreCase))
                    : (IEnumerable<Partner>)new[] { primary })
                .Where(p => p.BirthDate != default && p.SsPiaKnown && p.SsMonthlyAtFraInvalidRaw is null)
                .Select(p => new HouseholdMemberFigures(
                    string.IsNullOrWhiteSpace(p.ShortName) ? p.Name.Trim() : p.ShortName.Trim(),
                    p.BirthDate,
                    p.SsMonthlyAtFra))
                .ToArray();
        }

        // Normalization runs last so it sees every overlay; callers passing false get the layered
        // values as they are.
        if (normalizeForProjection)
            retIn.NormalizeForHouseholdType();
        return retIn;
    }

    /// <summary>
    /// True for a note mentioning "SS monthly" in any case but not "blank means unknown"; a null
    /// note gives false. Example: "SS monthly" gives true, "SS monthly (blank means unknown)" gives
    /// false, "Pension" gives false.
    /// </summary>
    internal static bool IsPreUnknownSsMonthlyNote(string note)
        => note != null
           && note.Contains("SS monthly", StringComparison.OrdinalIgnoreCase)
           && !note.Contains("blank means unknown", StringComparison.OrdinalIgnoreCase);
}
