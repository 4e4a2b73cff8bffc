/*
 * Builds the household's known-facts snapshot by combining facts inferred from saved accounts,
 * transactions, subscriptions, loans, financial sites and retirement inputs with answers stored in
 * household-basics.json. GetSnapshot loads the profile and gathers inputs through DataService,
 * with every loader falling back to an empty value on failure. It then runs the static inference
 * rules in BuildInferredFacts and hands both lists to MergeFacts, where saved answers can hide,
 * snooze or replace inferred facts. Reads and writes of the profile hold a DataService write lease
 * and then the instance lock _gate. Read paths treat an unreadable profile as empty, while
 * SaveFact and ClearFact refuse to write and return false.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

// Reads the known facts the household has already answered — optional, never a gate —
// so the same answer never has to be re-typed on each page.
public class HouseholdBasicsService
{
    /// <summary>
    /// Name of the answers file inside the data folder; every read and write of the profile passes
    /// this name to DataService.
    /// </summary>
    public const string ProfileFile = "household-basics.json";
    /// <summary>
    /// Status values are stored lowercase. NormalizeStatus maps anything other than ignored or
    /// ask_later to active, so these three are the only statuses a normalized fact can carry.
    /// </summary>
    public const string StatusActive = "active";
    public const string StatusIgnored = "ignored";
    public const string StatusAskLater = "ask_later";
    /// <summary>
    /// Confidence values, also lowercase; NormalizeConfidence turns unknown text into inferred.
    /// FactRank orders them missing, stale, inferred, confirmed, so gaps sort ahead of settled
    /// facts in a snapshot.
    /// </summary>
    public const string ConfidenceConfirmed = "confirmed";
    public const string ConfidenceInferred = "inferred";
    public const string ConfidenceMissing = "missing";
    public const string ConfidenceStale = "stale";
    private readonly DataService _data;
    private readonly ILogger<HouseholdBasicsService> _log;
    // Shown to the user when a save is refused because the answers file exists but
    // can't be read back — worded like every other plain-English fix note in the product.
    public const string ProfileUnreadableMessage =
        "⚠ Household Basics couldn't be saved: the file that keeps your answers " +
        "(household-basics.json) can't be read, so nothing was changed and the file was left " +
        "as it is. To start fresh, move that file out of your data folder; to get your answers " +
        "back, copy the file out of a backup.";
    /// <summary>
    /// Per-instance lock. Both LoadProfileForWrite and SaveProfile take the DataService lease first
    /// and this lock second.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching on read;
    /// indented output keeps the saved file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public HouseholdBasicsService(DataService data, ILogger<HouseholdBasicsService> log)
    {
        _data = data;
        _log = log;
    }

    /// <summary>
    /// asOf is cut to a date so every day-window rule (120, 240 and 370 days) and the snooze check
    /// compare whole days; with no argument the local date is used. The profile is loaded first but
    /// only merged at the end, after inference from the gathered inputs.
    /// </summary>
    public HouseholdBasicsSnapshot GetSnapshot(DateTime? asOf = null)
    {
        var date = (asOf ?? DateTime.Today).Date;
        var profile = LoadProfile();
        var inputs = GatherInputs(date);
        var inferred = BuildInferredFacts(inputs);
        return MergeFacts(inferred, profile.Facts, date);
    }

    /// <summary>
    /// Read path. It delegates to LoadProfileForWrite and turns its InvalidDataException into an
    /// empty profile, so callers of GetSnapshot see inferred facts only. A missing file already
    /// returns an empty profile without reaching the catch.
    /// </summary>
    public HouseholdBasicsProfile LoadProfile()
    {
        try
        {
            return LoadProfileForWrite();
        }
        catch (InvalidDataException ex)
        {
            // A corrupt household-basics.json must never crash a page that only reads
            // inferred facts from it (the Household page, the assistant, the nav).
            _log.LogWarning("Failed to load household basics ({Msg}); using inferred basics only.",
                ex.InnerException?.Message ?? ex.Message);
            return new HouseholdBasicsProfile();
        }
    }

    // True when the answers file exists but reads as corrupt (not when it's absent).
    // Read paths degrade silently to inferred basics (LoadProfile); an operator who
    // asked to look at that page must not be shown an all-blank Household page with
    // no explanation.
    public bool IsProfileUnreadable()
    {
        // Calls the throwing loader only for its exception and discards the loaded profile. Each
        // call reads the whole file again under the lease and the lock.
        try
        {
            LoadProfileForWrite();
            return false;
        }
        catch (InvalidDataException)
        {
            return true;
        }
    }

    // Unlike LoadProfile, an answers file that exists but can't be read throws here,
    // so a write never replaces the household's saved answers with an empty profile.
    private HouseholdBasicsProfile LoadProfileForWrite()
    {
        // The lease and then _gate stay held across both the existence check and the read, so
        // within this instance SaveProfile can't run between those two steps.
        using (_data.AcquireDataWriteLease())
        lock (_gate)
        {
            // An absent file is the normal first-run case, not corruption: it yields an empty
            // profile and never throws.
            if (!_data.DataFileExists(ProfileFile))
                return new HouseholdBasicsProfile();

            try
            {
                var json = _data.ReadDataText(ProfileFile);
                // A file holding the JSON literal null deserializes to null and becomes an empty
                // profile. A missing or null facts property gets an empty list, so callers can use
                // RemoveAll and Add on Facts without a null check.
                var profile = JsonSerializer.Deserialize<HouseholdBasicsProfile>(json, JsonOptions)
                              ?? new HouseholdBasicsProfile();
                profile.Facts ??= new List<HouseholdBasicFact>();
                return profile;
            }
            catch (Exception ex)
            {
                // Any failure here, whether in the read itself or from malformed JSON, is wrapped
                // as InvalidDataException with the original kept as InnerException. The log
                // messages in LoadProfile and TryLoadProfileForWrite prefer that inner message.
                throw new InvalidDataException("household-basics.json exists but could not be read.", ex);
            }
        }
    }

    /// <summary>
    /// Changes the passed profile in place (schema version, UTC timestamp, facts list) before
    /// serializing it, so the caller's object matches what was written.
    /// </summary>
    public void SaveProfile(HouseholdBasicsProfile profile)
    {
        using (_data.AcquireDataWriteLease())
        lock (_gate)
        {
            profile.SchemaVersion = 1;
            profile.UpdatedAtUtc = DateTime.UtcNow;
            // Each fact is normalized and facts with blank keys are dropped. For duplicates by
            // case-insensitive key, only the first in list order is kept, and the result is sorted
            // by key. Example: facts keyed HSA_Scope and then hsa_scope both clean to hsa_scope,
            // and only the first is written.
            profile.Facts = profile.Facts
                .Select(NormalizeProfileFact)
                .Where(f => !string.IsNullOrWhiteSpace(f.Key))
                .GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The whole file is rewritten from the serialized profile; nothing is appended.
            _data.WriteDataText(ProfileFile, JsonSerializer.Serialize(profile, JsonOptions));
        }
    }

    /// <summary>
    /// Returns true when nothing needed writing or the write went through, and false only when the
    /// existing file couldn't be loaded. A fact whose key cleans to blank is accepted as a no-op
    /// without touching the file.
    /// </summary>
    public bool SaveFact(HouseholdBasicFact fact)
    {
        var normalized = NormalizeProfileFact(fact);
        if (string.IsNullOrWhiteSpace(normalized.Key))
            return true;

        // A corrupt profile can't be merged into — loading it as empty and saving
        // would silently erase every existing answer. Back out without writing.
        if (!TryLoadProfileForWrite(out var profile))
            return false;

        // Saved entries whose key equals the cleaned key, ignoring case, are removed and the new
        // fact is appended; SaveProfile then deduplicates and sorts the list.
        profile.Facts.RemoveAll(f => string.Equals(f.Key, normalized.Key, StringComparison.OrdinalIgnoreCase));
        profile.Facts.Add(normalized);
        SaveProfile(profile);
        return true;
    }

    /// <summary>
    /// Same return contract as SaveFact. A key that is blank after cleaning returns true without
    /// reading or writing the file.
    /// </summary>
    public bool ClearFact(string key)
    {
        var cleanKey = CleanToken(key);
        if (string.IsNullOrWhiteSpace(cleanKey))
            return true;

        // Same corrupt-profile guard as SaveFact: never "clear" the answers file.
        if (!TryLoadProfileForWrite(out var profile))
            return false;

        // Stored keys are cleaned before comparing, so an entry saved as " HSA_Scope " still
        // matches hsa_scope. When nothing matches, the file is not rewritten, which also leaves
        // its UpdatedAtUtc unchanged.
        var removed = profile.Facts.RemoveAll(f => string.Equals(CleanToken(f.Key), cleanKey, StringComparison.OrdinalIgnoreCase));
        if (removed > 0)
            SaveProfile(profile);
        return true;
    }

    // The write paths (unlike the read path's silent fallback) fail visibly — but
    // not with a raw exception: a corrupt profile is a normal, workable state the
    // household can clear by hand, so it is logged and reported as `false`, which
    // means the profile could not be loaded to write.
    private bool TryLoadProfileForWrite(out HouseholdBasicsProfile profile)
    {
        try
        {
            profile = LoadProfileForWrite();
            return true;
        }
        catch (InvalidDataException ex)
        {
            _log.LogWarning("Household basics not changed: {Msg} The file was left as it is.",
                ex.InnerException?.Message ?? ex.Message);
            // The out value must be assigned on every path. This empty profile is never written,
            // because both callers stop on false.
            profile = new HouseholdBasicsProfile();
            return false;
        }
    }

    /// <summary>
    /// Public and static, so it can merge any two fact lists without touching files. Inferred facts
    /// start as the visible set, keyed by case-insensitive key. Profile facts are then applied in
    /// order, and each can hide, snooze or replace the visible fact with the same key.
    /// </summary>
    public static HouseholdBasicsSnapshot MergeFacts(
        IEnumerable<HouseholdBasicFact> inferredFacts,
        IEnumerable<HouseholdBasicFact> profileFacts,
        DateTime? asOf = null)
    {
        var date = (asOf ?? DateTime.Today).Date;
        // Duplicate inferred keys keep the first fact. Facts whose key is blank after cleaning are
        // dropped here and in the profile loop below.
        var visibleByKey = inferredFacts
            .Select(NormalizeInferredFact)
            .Where(f => !string.IsNullOrWhiteSpace(f.Key))
            .GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Collects the facts hidden by an answer, each reshaped by SuppressedFact; despite its
        // name it is a list, and it is deduplicated by key at the end.
        var hiddenByKey = new List<HouseholdBasicFact>();

        foreach (var rawProfile in profileFacts.Select(NormalizeProfileFact)
                     .Where(f => !string.IsNullOrWhiteSpace(f.Key)))
        {
            // Ignored removes the key from the visible set even when nothing was inferred for it,
            // so it also hides a confirmed answer placed earlier in profileFacts for the same key.
            // A hidden entry is recorded only when some fact was visible under that key at that
            // point.
            if (string.Equals(rawProfile.Status, StatusIgnored, StringComparison.OrdinalIgnoreCase))
            {
                if (visibleByKey.TryGetValue(rawProfile.Key, out var inferred))
                    hiddenByKey.Add(SuppressedFact(inferred, rawProfile));
                visibleByKey.Remove(rawProfile.Key);
                continue;
            }

            // Ask-later hides the fact only while SnoozeUntil is a later date than the snapshot
            // date. Example: snoozed until the 10th, a snapshot on the 9th hides it and one on the
            // 10th shows it again. With no SnoozeUntil, the entry falls through to the confirmed
            // check below.
            if (string.Equals(rawProfile.Status, StatusAskLater, StringComparison.OrdinalIgnoreCase)
                && rawProfile.SnoozeUntil.HasValue
                && rawProfile.SnoozeUntil.Value.Date > date)
            {
                if (visibleByKey.TryGetValue(rawProfile.Key, out var inferred))
                    hiddenByKey.Add(SuppressedFact(inferred, rawProfile));
                visibleByKey.Remove(rawProfile.Key);
                continue;
            }

            // Only confirmed answers replace or add visible facts. Profile entries that are active
            // or whose snooze has run out, and whose confidence is missing, stale or inferred,
            // have no effect. A confirmed answer whose key was never inferred is added as a new
            // visible fact.
            if (string.Equals(rawProfile.Confidence, ConfidenceConfirmed, StringComparison.OrdinalIgnoreCase))
            {
                // A confirmed retirement_assumptions answer must not mute the inferred
                // tile while the saved inputs can't actually be used.
                if (string.Equals(rawProfile.Key, "retirement_assumptions", StringComparison.OrdinalIgnoreCase)
                    && visibleByKey.TryGetValue(rawProfile.Key, out var inferredAssumptions)
                    && inferredAssumptions.IsMissing)
                    continue;
                visibleByKey[rawProfile.Key] = rawProfile;
            }
        }

        // Visible facts sort by FactRank, so missing facts come first and confirmed ones last, and
        // then by label ignoring case.
        var facts = visibleByKey.Values
            .OrderBy(FactRank)
            .ThenBy(f => f.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Deduplication keeps the first hidden entry per key, which comes from the earliest hiding
        // answer in profileFacts order.
        var hidden = hiddenByKey
            .GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(FactRank)
            .ThenBy(f => f.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new HouseholdBasicsSnapshot
        {
            AsOf = date,
            Facts = facts,
            HiddenFacts = hidden
        };
    }

    /// <summary>
    /// Runs every inference rule once over the same filtered inputs. Closed accounts are left out,
    /// as are transactions with no date (DateTime.MinValue) or with Exclusion set to yes in any
    /// case. Sixteen facts are always produced, plus a seventeenth only when InferHealthcareBridge
    /// returns one.
    /// </summary>
    public static IReadOnlyList<HouseholdBasicFact> BuildInferredFacts(HouseholdBasicsInputs inputs)
    {
        var facts = new List<HouseholdBasicFact>();
        var accounts = inputs.Accounts.Where(a => !a.Closed).ToList();
        var transactions = inputs.Transactions
            .Where(t => t.Date > DateTime.MinValue && !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .ToList();

        facts.Add(InferMainChecking(accounts, transactions, inputs.AsOf));
        facts.Add(InferIncomeRhythm(transactions, inputs.AsOf));
        facts.Add(InferRecurringObligations(inputs.Subscriptions, inputs.Loans));
        facts.Add(InferBusinessScope(accounts, transactions, inputs.AsOf));
        facts.Add(InferEmploymentIncomeMix(accounts, transactions, inputs.AsOf));
        facts.Add(InferSpouseContext(inputs.RetirementInputs));
        facts.Add(InferDependentContext(accounts, transactions));
        facts.Add(InferTaxableBrokerageScope(accounts));
        facts.Add(InferHsaScope(accounts));
        facts.Add(InferRetirementAccountScope(accounts));
        facts.Add(InferDebtFootprint(accounts, inputs.Loans));
        facts.Add(InferFinancialSites(inputs.FinancialSites));
        facts.Add(InferImportCadence(transactions, inputs.AsOf));
        facts.Add(InferMonthlyImportExpectation(accounts, inputs.FinancialSites));
        facts.Add(InferQuarterlyImportExpectation(accounts, inputs.FinancialSites));
        facts.Add(InferRetirementAssumptions(inputs.RetirementInputs, accounts));
        var healthcare = InferHealthcareBridge(inputs.RetirementInputs);
        if (healthcare is not null)
            facts.Add(healthcare);

        foreach (var fact in facts)
        {
            // Stamps the snapshot date before normalization, because NormalizeInferredFact would
            // otherwise fill a missing AsOf with today's date.
            fact.AsOf ??= inputs.AsOf.Date;
        }

        // Normalization makes each key trimmed and lowercase, keeps only site-relative hrefs, and
        // limits status and confidence to the known values.
        return facts.Where(f => !string.IsNullOrWhiteSpace(f.Key)).Select(NormalizeInferredFact).ToList();
    }

    private HouseholdBasicsInputs GatherInputs(DateTime asOf)
    {
        // Each loader is wrapped, so a failing read yields an empty list or default retirement
        // inputs instead of an exception. Facts then show as missing rather than failing the page.
        return new HouseholdBasicsInputs
        {
            AsOf = asOf,
            Accounts = SafeList(_data.LoadAccounts),
            Transactions = SafeList(_data.LoadTransactions),
            Subscriptions = SafeList(_data.LoadSubscriptions),
            Loans = SafeList(_data.LoadLoans),
            FinancialSites = SafeList(_data.LoadFinancialSites),
            RetirementInputs = Safe(_data.LoadRetirementInputs, new ZenviVia.FinanceCore.RetirementInputs())
        };
    }

    /// <summary>
    /// Picks the liquid or checking account with the most activity over the last 120 days: each
    /// transaction scores 1, and each amount of 500 or more adds 8. Example: 20 rows including 2
    /// such deposits score 20 + 2×8 = 36. Ties go to the account with more large deposits.
    /// </summary>
    private static HouseholdBasicFact InferMainChecking(IReadOnlyList<Account> accounts, IReadOnlyList<Transaction> transactions, DateTime asOf)
    {
        var liquid = accounts.Where(a => LooksLikeLiquidAccount(a) || LooksLikeCheckingAccount(a)).ToList();
        if (liquid.Count == 0)
            return MissingFact("main_checking_account", "Main spending account", "No checking or liquid account is set yet.", "Accounts", "/Accounts?add=account#add-account");

        var floor = asOf.AddDays(-120);
        var accountIds = liquid.Select(a => a.AccountId).ToHashSet();
        var scored = transactions
            .Where(t => t.Date >= floor && accountIds.Contains(t.AccountId))
            .GroupBy(t => t.AccountId)
            .Select(g =>
            {
                var deposits = g.Count(t => t.Amount >= 500m);
                return new { AccountId = g.Key, Count = g.Count(), Deposits = deposits, Score = g.Count() + deposits * 8 };
            })
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Deposits)
            .FirstOrDefault();

        // With no recent activity on any candidate, the first checking-looking account wins, or
        // else the first liquid one. The detail mentions activity only when the score reaches 3,
        // for example three rows or a single large deposit (1 + 8 = 9).
        var chosen = scored is null
            ? liquid.FirstOrDefault(LooksLikeCheckingAccount) ?? liquid[0]
            : liquid.FirstOrDefault(a => a.AccountId == scored.AccountId);
        var detail = scored is not null && scored.Score >= 3
            ? $"Inferred from {scored.Count:N0} recent transactions and {scored.Deposits:N0} larger deposits."
            : "Inferred from the first liquid/checking-style account on file.";
        return InferredFact("main_checking_account", "Main spending account", chosen?.AccountName ?? "", detail,
            "Transactions and accounts", "Money", "/Accounts");
    }

    private static HouseholdBasicFact InferIncomeRhythm(IReadOnlyList<Transaction> transactions, DateTime asOf)
    {
        // Uses the distinct dates of income-looking deposits of 500 or more in the last 240 days,
        // so two deposits on one day count once. At least three dates are needed, giving two or
        // more gaps.
        var deposits = transactions
            .Where(t => t.Date >= asOf.AddDays(-240) && t.Amount >= 500m && LooksLikeIncome(t))
            .Select(t => t.Date.Date)
            .Distinct()
            .OrderBy(d => d)
            .ToList();
        if (deposits.Count < 3)
            return MissingFact("income_rhythm", "Income rhythm", "Not enough recurring income deposits are visible yet.", "Transactions", "/Import");

        var gaps = deposits.Zip(deposits.Skip(1), (a, b) => (b - a).TotalDays)
            .Where(d => d > 0).OrderBy(d => d).ToList();
        if (gaps.Count == 0)
            return MissingFact("income_rhythm", "Income rhythm", "Income deposits exist, but the cadence is not clear yet.", "Transactions", "/Transactions");
        // Takes the upper middle of the sorted gaps. Example: gaps of 30, 7 and 14 days sort to 7,
        // 14, 30, and index 3/2 = 1 picks 14. That falls in the up-to-17 band, so the cadence
        // reads About every 2 weeks. With four gaps, index 2 picks the upper of the two middle
        // values.
        var median = gaps[gaps.Count / 2];
        var cadence = median switch
        {
            <= 9 => "Weekly",
            <= 17 => "About every 2 weeks",
            <= 35 => "Monthly",
            _ => "Irregular"
        };
        return InferredFact("income_rhythm", "Income rhythm", cadence, $"Inferred from {deposits.Count:N0} larger income deposits; median gap is {median:N0} days.",
            "Transactions", "Money", "/CashFlow");
    }

    private static HouseholdBasicFact InferRecurringObligations(IReadOnlyList<Subscription> subscriptions, IReadOnlyList<Loan> loans)
    {
        // Counts subscriptions whose status is Active in any case, plus loans with a positive
        // monthly payment or a next payment date; a loan with both still counts once.
        var active = subscriptions.Count(s => string.Equals(s.Status, "Active", StringComparison.OrdinalIgnoreCase));
        var loanPayments = loans.Count(l => l.MonthlyPayment > 0m || l.NextPaymentDate.HasValue);
        var total = active + loanPayments;
        if (total == 0)
            return MissingFact("recurring_obligations", "Recurring obligations", "No tracked subscriptions or loan payments are visible yet.", "Subscriptions and loans", "/Calendar");
        return InferredFact("recurring_obligations", "Recurring obligations", $"{total:N0} tracked",
            $"{active:N0} active subscriptions and {loanPayments:N0} tracked loan payments.", "Subscriptions and loans", "Household", "/Calendar");
    }

    private static HouseholdBasicFact InferFinancialSites(IReadOnlyList<FinancialSite> sites)
    {
        if (sites.Count == 0)
            return MissingFact("financial_sites_launchpad", "Financial Sites launchpad", "No bank, card, investment, or retirement sites are saved yet.", "Financial Sites", "/FinancialSites");
        return InferredFact("financial_sites_launchpad", "Financial Sites launchpad", $"{sites.Count:N0} sites saved",
            "Saved sites become the launchpad for import reminders and checklists.", "Financial Sites", "Trust & Data", "/FinancialSites");
    }

    // Business-specific tools stay contextual until business accounts are visible.
    private static HouseholdBasicFact InferBusinessScope(IReadOnlyList<Account> accounts, IReadOnlyList<Transaction> transactions, DateTime asOf)
    {
        // Any business-looking open account sets this fact. Ledger rows from the last 370 days
        // only change the wording of the detail.
        var businessAccounts = accounts.Where(LooksLikeBusinessAccount).ToList();
        if (businessAccounts.Count == 0)
            return MissingFact("business_owner_scope", "Business owner / self-employed scope", "Not confirmed yet. If Schedule C, 1099, or side-business records apply, the Business room can light up around them.", "Accounts", "/Business");

        var businessIds = businessAccounts.Select(a => a.AccountId).ToHashSet();
        var recent = transactions.Where(t => businessIds.Contains(t.AccountId) && t.Date >= asOf.Date.AddDays(-370)).ToList();
        var evidence = recent.Count > 0
            ? $"{businessAccounts.Count:N0} active business account{Plural(businessAccounts.Count)} with {recent.Count:N0} recent ledger row{Plural(recent.Count)}."
            : $"{businessAccounts.Count:N0} active business account{Plural(businessAccounts.Count)} found from account metadata.";
        return InferredFact("business_owner_scope", "Business owner / self-employed scope", "Business room applies", evidence,
            "Accounts and transactions", "Business", "/Business");
    }

    private static HouseholdBasicFact InferEmploymentIncomeMix(IReadOnlyList<Account> accounts, IReadOnlyList<Transaction> transactions, DateTime asOf)
    {
        // Looks at the whole trailing year so one-off business/client income or W-2 payroll isn't missed.
        var year = transactions.Where(t => t.Date >= asOf.Date.AddDays(-370)).ToList();
        // W-2 needs a payroll-style income row in the window. Business needs a business-looking
        // account, with no date limit, or a self-employment-looking deposit in the window.
        var hasW2 = year.Any(LooksLikeW2Income);
        var hasBusiness = accounts.Any(LooksLikeBusinessAccount) || year.Any(LooksLikeSelfEmploymentIncome);
        if (!hasW2 && !hasBusiness)
            return MissingFact("employment_income_mix", "W-2 / self-employed mix", "No W-2 payroll, 1099, or business-income evidence is visible yet.", "Transactions and accounts", "/CashFlow");

        var value = hasW2 && hasBusiness ? "W-2 + self-employed" : hasW2 ? "W-2 payroll visible" : hasBusiness ? "Self-employed/business income visible" : "Income evidence visible";
        var detail = hasW2 && hasBusiness
            ? "Payroll deposits and business or 1099-style income are both visible, so tax prompts should separate employee wages from self-employed profit."
            : hasW2 ? "Payroll deposits are visible; business tax prompts should stay quiet unless business evidence appears."
            : hasBusiness ? "Business-account or 1099-style income is visible; Schedule C and self-employment tax context can be relevant."
            : "Income evidence is visible.";
        // Any business signal routes the fact to the Business room and link, even when payroll is
        // also present.
        return InferredFact("employment_income_mix", "W-2 / self-employed mix", value, detail, "Transactions and accounts",
            hasBusiness ? "Business" : "Money", hasBusiness ? "/Business" : "/CashFlow");
    }

    /// <summary>
    /// Single inputs short-circuit to a single-household fact. Otherwise any one positive or set
    /// spouse field counts as joint planning, and none of them leaves the fact missing.
    /// </summary>
    private static HouseholdBasicFact InferSpouseContext(ZenviVia.FinanceCore.RetirementInputs? inputs)
    {
        if (inputs is null)
            return MissingFact("spouse_context", "Spouse / partner context", "Not confirmed yet. This keeps spousal Social Security, survivor, tax, and ACA assumptions inspectable before they affect planning prompts.", "Retirement inputs", "/Retirement");
        if (inputs.IsSingle)
            return InferredFact("spouse_context", "Spouse / partner context", "Single household", "Retirement inputs are set to single, so spouse and survivor prompts can stay quiet.", "Retirement inputs", "Plan", "/Retirement");

        var hasSpouseData = inputs.SpouseCurrentAge > 0
            || inputs.SpouseBirthDate is not null
            || inputs.SpouseRetirementAge > 0
            || inputs.SpouseAnnualContribution > 0m
            || inputs.SpouseSepIra > 0m
            || inputs.SpouseSsMonthly > 0m
            || inputs.SpouseSsClaimAge > 0;
        return hasSpouseData
            ? InferredFact("spouse_context", "Spouse / partner context", "Joint planning fields visible", "Spouse/partner ages, retirement, contribution, or Social Security fields are present, so joint planning prompts can be relevant.", "Retirement inputs", "Plan", "/Retirement")
            : MissingFact("spouse_context", "Spouse / partner context", "Household type is not single, but spouse/partner planning fields are still mostly blank.", "Retirement inputs", "/Retirement");
    }

    private static HouseholdBasicFact InferDependentContext(IReadOnlyList<Account> accounts, IReadOnlyList<Transaction> transactions)
    {
        // Matches on account metadata or on any transaction's category or payee text, with no date
        // window and no check on the amount's sign.
        var hasDependentEvidence = accounts.Any(LooksLikeDependentAccount) || transactions.Any(LooksLikeDependentExpense);
        return hasDependentEvidence
            ? InferredFact("dependent_context", "Dependent context", "Dependent-related evidence visible", "Childcare, education, 529, or dependent-labeled evidence is visible, so household readiness prompts can account for it.", "Accounts and transactions", "Household", "/Vault")
            : MissingFact("dependent_context", "Dependent context", "Not confirmed yet. If children, dependents, daycare, or education accounts apply, Household prompts can account for them.", "Accounts and transactions", "/Vault");
    }

    private static HouseholdBasicFact InferTaxableBrokerageScope(IReadOnlyList<Account> accounts)
    {
        // Counts accounts matched by LooksLikeTaxableBrokerageAccount, which already excludes
        // retirement and HSA matches, so those accounts never raise this count.
        var taxableAccounts = accounts.Where(LooksLikeTaxableBrokerageAccount).ToList();
        return taxableAccounts.Count > 0
            ? InferredFact("taxable_brokerage_scope", "Taxable brokerage scope", $"{taxableAccounts.Count:N0} account{Plural(taxableAccounts.Count)}", "Taxable brokerage-style accounts are visible, so taxable-lot tools can be relevant.", "Accounts", "Plan", "/TaxLossHarvest")
            : MissingFact("taxable_brokerage_scope", "Taxable brokerage scope", "No taxable brokerage account is confirmed yet. This decides whether taxable-lot and loss-harvesting tools should get attention.", "Accounts", "/Accounts?add=account#add-account");
    }

    private static HouseholdBasicFact InferHsaScope(IReadOnlyList<Account> accounts)
    {
        var hsaAccounts = accounts.Where(LooksLikeHsaAccount).ToList();
        return hsaAccounts.Count > 0
            ? InferredFact("hsa_scope", "HSA scope", $"{hsaAccounts.Count:N0} account{Plural(hsaAccounts.Count)}", "HSA-style account metadata is visible, so HSA planning checks can be relevant.", "Accounts", "Plan", "/Hsa")
            : MissingFact("hsa_scope", "HSA scope", "No HSA account is confirmed yet. Hide this if an HSA does not apply to your household.", "Accounts", "/Accounts?add=account#add-account");
    }

    private static HouseholdBasicFact InferRetirementAccountScope(IReadOnlyList<Account> accounts)
    {
        var retirementAccounts = accounts.Where(LooksLikeRetirementAccount).ToList();
        return retirementAccounts.Count > 0
            ? InferredFact("retirement_account_scope", "Retirement account scope", $"{retirementAccounts.Count:N0} account{Plural(retirementAccounts.Count)}", "Retirement-style account metadata is visible, so retirement evidence can be expected.", "Accounts", "Plan", "/Retirement")
            : MissingFact("retirement_account_scope", "Retirement account scope", "No retirement account is visible yet. Add or hide this so retirement prompts know whether account evidence should exist.", "Accounts", "/Accounts?add=account#add-account");
    }

    private static HouseholdBasicFact InferDebtFootprint(IReadOnlyList<Account> accounts, IReadOnlyList<Loan> loans)
    {
        // Accounts and loan schedules may describe the same debt, so the larger of the two counts
        // is shown instead of their sum. Example: one mortgage account and two loans with
        // schedules show 2 tracked, while the detail still lists 1 and 2.
        var debtAccounts = accounts.Where(LooksLikeLoanOrMortgageAccount).ToList();
        var loanExtrasCount = loans.Count(l => l.MonthlyPayment > 0m || l.MaturityDate is not null || l.NextPaymentDate is not null);
        var count = Math.Max(debtAccounts.Count, loanExtrasCount);
        return count > 0
            ? InferredFact("debt_footprint_scope", "Loan / mortgage scope", $"{count:N0} tracked", $"{debtAccounts.Count:N0} loan/mortgage account{Plural(debtAccounts.Count)} and {loanExtrasCount:N0} saved loan schedule{Plural(loanExtrasCount)}.", "Accounts and loans", "Accounts", "/Loans")
            : MissingFact("debt_footprint_scope", "Loan / mortgage scope", "No loan or mortgage account is confirmed yet. Hide this if the household is debt-free.", "Accounts and loans", "/Loans");
    }

    private static HouseholdBasicFact InferMonthlyImportExpectation(IReadOnlyList<Account> accounts, IReadOnlyList<FinancialSite> sites)
    {
        // Here banking means liquid or credit-looking accounts. InstitutionGroups folds them into
        // institution names, and the detail lists the first four alphabetically, adding ", ..."
        // when there are more.
        var banking = accounts.Where(a => !a.Closed && (LooksLikeLiquidAccount(a) || LooksLikeCreditAccount(a))).ToList();
        if (banking.Count == 0)
            return MissingFact("monthly_import_expectation", "Monthly import expectation", "No bank or card accounts are visible yet.", "Accounts", "/Import");
        var institutions = InstitutionGroups(banking, sites);
        return InferredFact("monthly_import_expectation", "Monthly import expectation", $"{institutions.Count:N0} bank/card groups",
            "Likely monthly refresh: " + string.Join(", ", institutions.Take(4)) + (institutions.Count > 4 ? ", ..." : "") + ".",
            "Accounts and Financial Sites", "Trust & Data", "/Import#import-coverage");
    }

    private static HouseholdBasicFact InferQuarterlyImportExpectation(IReadOnlyList<Account> accounts, IReadOnlyList<FinancialSite> sites)
    {
        // Same shape as the monthly rule, applied to investment, equity and retirement-looking
        // accounts.
        var quarterly = accounts.Where(a => !a.Closed && LooksLikeInvestmentOrRetirementAccount(a)).ToList();
        if (quarterly.Count == 0)
            return MissingFact("quarterly_import_expectation", "Quarterly import expectation", "No investment, equity, or retirement accounts are visible yet.", "Accounts", "/Import");
        var institutions = InstitutionGroups(quarterly, sites);
        return InferredFact("quarterly_import_expectation", "Quarterly import expectation", $"{institutions.Count:N0} investment/retirement groups",
            "Likely quarterly refresh: " + string.Join(", ", institutions.Take(4)) + (institutions.Count > 4 ? ", ..." : "") + ".",
            "Accounts and Financial Sites", "Trust & Data", "/Import#import-coverage");
    }

    private static HouseholdBasicFact InferImportCadence(IReadOnlyList<Transaction> transactions, DateTime asOf)
    {
        var newest = transactions
            .Where(t => t.Date > DateTime.MinValue)
            .OrderByDescending(t => t.Date)
            .ToList();
        if (newest.Count == 0)
            return MissingFact("import_cadence", "Import cadence", "No transaction import history is visible yet.", "Transactions", "/Import#import-coverage");

        var latest = newest[0].Date.Date;
        // Days since the newest dated transaction, clamped at 0 so future-dated rows read as
        // current. Example: a newest row 40 days old is past 35 but within 75, so A little stale;
        // at 80 days it is Stale.
        var days = Math.Max(0, (asOf.Date - latest).Days);
        var value = days <= 35 ? "Current" : days <= 75 ? "A little stale" : "Stale";
        return InferredFact("import_cadence", "Import cadence", value, $"Newest visible transaction is {days:N0} day{Plural(days)} old ({latest:MMM d, yyyy}).",
            "Transactions", "Trust & Data", "/Import#import-coverage");
    }

    /// <summary>
    /// Has four outcomes: missing when there is no plan target; missing with the value No
    /// retirement savings yet; missing with the assessment summary; or inferred with the planning
    /// age. MergeFacts checks IsMissing on this key before letting a confirmed answer replace it.
    /// </summary>
    private static HouseholdBasicFact InferRetirementAssumptions(ZenviVia.FinanceCore.RetirementInputs? inputs, IReadOnlyList<Account> accounts)
    {
        var hasRetirementEvidence = accounts.Any(a => LooksLikeInvestmentOrRetirementAccount(a));
        var hasPlanTarget = inputs is not null
            && ZenviVia.Pages.RetirementSnapshot.HasPlanTarget(inputs);
        // A false hasPlanTarget also covers null inputs, which is why inputs can be dereferenced
        // with ! below.
        if (!hasPlanTarget)
            return MissingFact("retirement_assumptions", "Retirement assumptions", hasRetirementEvidence ? "Retirement-style accounts exist, but planning assumptions are not filled in yet." : "Retirement planning assumptions are not filled in yet.", "Retirement inputs", "/Retirement");
        // A spending target with no assets or contributions yet is "started",
        // not "on track" — there is nothing to project for such an inputs set.
        if (!inputs!.HasRetirementData)
        {
            var keyOnly = MissingFact("retirement_assumptions", "Retirement assumptions",
                "Your spending target is saved, but the plan has no retirement savings or contributions yet, " +
                "so there is nothing to project.", "Retirement inputs", "/Retirement#inputs");
            // Overrides MissingFact's default value so the tile says why it is incomplete, while
            // the confidence stays missing.
            keyOnly.Value = "No retirement savings yet";
            return keyOnly;
        }

        // Inputs that pass the checks above can still be ones the Social Security
        // assessment can't estimate; such a record stays "not usable yet" instead
        // of counting as done.
        var assessment = ZenviVia.FinanceCore.SocialSecurityInputValidation.Assess(inputs);
        if (!assessment.CanEstimate)
        {
            var unusable = MissingFact("retirement_assumptions", "Retirement assumptions",
                assessment.Summary, "Retirement inputs", "/Retirement#inputs");
            unusable.Value = "Retirement estimates unavailable";
            return unusable;
        }
        return InferredFact("retirement_assumptions", "Retirement assumptions", $"Planning to age {inputs.PlanningAge:N0}",
            "Annual spending, current age, and planning age are present.", "Retirement inputs", "Plan", "/Retirement");
    }

    /// <summary>
    /// Returns null, so no fact at all, when neither retirement age is set below 65. A value of 0
    /// means unset and never counts, and the spouse age counts only when the household isn't
    /// single. Example: primary 62 and spouse 67 give Primary retirement age is before 65.
    /// </summary>
    private static HouseholdBasicFact? InferHealthcareBridge(ZenviVia.FinanceCore.RetirementInputs? inputs)
    {
        if (inputs is null)
            return null;
        var primaryEarly = inputs.PrimaryRetirementAge > 0 && inputs.PrimaryRetirementAge < 65;
        var spouseEarly = !inputs.IsSingle && inputs.SpouseRetirementAge > 0 && inputs.SpouseRetirementAge < 65;
        if (!primaryEarly && !spouseEarly)
            return null;
        var detail = primaryEarly && spouseEarly
            ? "Primary and spouse retirement ages are before 65"
            : primaryEarly ? "Primary retirement age is before 65" : "Spouse/partner retirement age is before 65";
        return InferredFact("pre_medicare_healthcare_bridge", "Pre-Medicare healthcare bridge", "Early-retirement bridge detected", detail + "; ACA bridge inputs are available in the retirement model.", "Retirement inputs", "Plan", "/Retirement");
    }

    /// <summary>
    /// Every inferred fact starts active with inferred confidence; the caller supplies the room and
    /// link.
    /// </summary>
    private static HouseholdBasicFact InferredFact(string key, string label, string value, string detail, string source, string room, string href) => new()
    {
        Key = key,
        Label = label,
        Value = value,
        Detail = detail,
        Source = source,
        Confidence = ConfidenceInferred,
        Status = StatusActive,
        Room = room,
        Href = href
    };

    /// <summary>
    /// Missing facts share the value Missing and the Today room, so every gap surfaces in one place
    /// whatever its subject.
    /// </summary>
    private static HouseholdBasicFact MissingFact(string key, string label, string detail, string source, string href) => new()
    {
        Key = key,
        Label = label,
        Value = "Missing",
        Detail = detail,
        Source = source,
        Confidence = ConfidenceMissing,
        Status = StatusActive,
        Room = "Today",
        Href = href
    };

    /// <summary>
    /// Normalizes in place and returns the same object, so the caller's fact changes too. Keys
    /// become trimmed lowercase, other text is trimmed, non-site-relative hrefs become empty, and a
    /// missing AsOf becomes today's date.
    /// </summary>
    private static HouseholdBasicFact NormalizeInferredFact(HouseholdBasicFact fact)
    {
        fact.Key = CleanToken(fact.Key);
        fact.Label = Clean(fact.Label);
        fact.Value = Clean(fact.Value);
        fact.Detail = Clean(fact.Detail);
        fact.Source = Clean(fact.Source);
        fact.Room = Clean(fact.Room);
        fact.Href = CleanHref(fact.Href);
        fact.Status = NormalizeStatus(fact.Status);
        fact.Confidence = NormalizeConfidence(fact.Confidence);
        fact.AsOf ??= DateTime.Today;
        return fact;
    }

    /// <summary>
    /// An active answer with a non-blank value and inferred confidence is upgraded to confirmed;
    /// unknown confidence text normalizes to inferred first. This upgrade is what lets it override
    /// in MergeFacts. Example: an active fact with value Monthly and confidence inferred is saved
    /// and merged as confirmed.
    /// </summary>
    private static HouseholdBasicFact NormalizeProfileFact(HouseholdBasicFact fact)
    {
        var normalized = NormalizeInferredFact(fact);
        if (normalized.Status == StatusActive && normalized.Confidence == ConfidenceInferred && !string.IsNullOrWhiteSpace(normalized.Value))
            normalized.Confidence = ConfidenceConfirmed;
        return normalized;
    }

    /// <summary>
    /// Builds a hidden entry from the fact being hidden, using the answer's label and value when
    /// they are non-blank. The answer's status and snooze date are copied, so the hidden list shows
    /// whether the fact was ignored or snoozed and until when. Confidence stays the hidden fact's
    /// own, so hidden entries rank like their visible forms.
    /// </summary>
    private static HouseholdBasicFact SuppressedFact(HouseholdBasicFact inferred, HouseholdBasicFact profile) => NormalizeInferredFact(new HouseholdBasicFact
    {
        Key = inferred.Key,
        Label = string.IsNullOrWhiteSpace(profile.Label) ? inferred.Label : profile.Label,
        Value = string.IsNullOrWhiteSpace(profile.Value) ? inferred.Value : profile.Value,
        Detail = inferred.Detail,
        Source = inferred.Source,
        Confidence = inferred.Confidence,
        Status = profile.Status,
        Room = inferred.Room,
        Href = inferred.Href,
        AsOf = inferred.AsOf,
        SnoozeUntil = profile.SnoozeUntil
    });

    /// <summary>
    /// Lower ranks sort first; the fallback 4 covers any confidence outside the four constants.
    /// </summary>
    private static int FactRank(HouseholdBasicFact fact) => fact.Confidence switch
    {
        ConfidenceMissing => 0,
        ConfidenceStale => 1,
        ConfidenceInferred => 2,
        ConfidenceConfirmed => 3,
        _ => 4
    };

    /// <summary>
    /// All account matching below is case-insensitive substring search through ContainsAny, so
    /// spend or checking anywhere in the name counts.
    /// </summary>
    private static bool LooksLikeCheckingAccount(Account account) =>
        ContainsAny(account.AccountType, "checking") || ContainsAny(account.AccountSubtype, "checking") || ContainsAny(account.AccountName, "checking", "spend");

    private static bool LooksLikeLiquidAccount(Account account) =>
        ContainsAny(account.AccountType, "liquid", "cash", "checking", "savings", "bank")
        || ContainsAny(account.AccountSubtype, "checking", "savings", "money market")
        || ContainsAny(account.AccountName, "checking", "savings", "cash");

    private static bool LooksLikeCreditAccount(Account account) =>
        ContainsAny(account.AccountType, "credit", "card") || ContainsAny(account.AccountSubtype, "credit", "card") || ContainsAny(account.AccountName, "card", "visa", "amex", "mastercard");

    private static bool LooksLikeBusinessAccount(Account account) =>
        ContainsAny(account.AccountType, "business")
        || ContainsAny(account.AccountSubtype, "business")
        || ContainsAny(account.Owner, "business", "llc")
        || ContainsAny(account.AccountName, "business", "llc", "operating checking");

    private static bool LooksLikeDependentAccount(Account account) =>
        ContainsAny(account.AccountType, "529", "education", "custodial")
        || ContainsAny(account.AccountSubtype, "529", "education", "custodial", "utma", "ugma")
        || ContainsAny(account.AccountName, "529", "college", "education", "custodial", "utma", "ugma", "child", "dependent");

    /// <summary>
    /// Searches one string built from five fields, so a matching word in the notes or the
    /// institution also counts.
    /// </summary>
    private static bool LooksLikeTaxableBrokerageAccount(Account account) =>
        ContainsAny($"{account.AccountType} {account.AccountSubtype} {account.AccountName} {account.Institution} {account.Notes}",
            "taxable", "brokerage", "individual investment", "joint investment") && !LooksLikeRetirementAccount(account) && !LooksLikeHsaAccount(account);

    private static bool LooksLikeHsaAccount(Account account) =>
        ContainsAny(account.AccountType, "hsa", "health savings")
        || ContainsAny(account.AccountSubtype, "hsa", "health savings")
        || ContainsAny(account.AccountName, "hsa", "health savings");

    private static bool LooksLikeRetirementAccount(Account account) =>
        ContainsAny(account.AccountType, "retirement", "401", "403", "457", "ira", "pension", "sep", "simple")
        || ContainsAny(account.AccountSubtype, "retirement", "401", "403", "457", "ira", "pension", "sep", "simple")
        || ContainsAny(account.AccountName, "401", "403", "457", "ira", "pension", "sep", "simple", "netbenefits");

    private static bool LooksLikeLoanOrMortgageAccount(Account account) =>
        ContainsAny(account.AccountType, "loan", "mortgage")
        || ContainsAny(account.AccountSubtype, "loan", "mortgage", "auto", "student")
        || ContainsAny(account.AccountName, "loan", "mortgage");

    private static bool LooksLikeInvestmentOrRetirementAccount(Account account) =>
        ContainsAny(account.AccountType, "retirement", "investment", "brokerage", "equity", "rsu", "stock", "401", "ira", "pension")
        || ContainsAny(account.AccountSubtype, "retirement", "investment", "brokerage", "equity", "rsu", "stock", "401", "ira", "pension")
        || ContainsAny(account.AccountName, "401", "ira", "pension", "rsu", "equity", "brokerage", "merrill", "netbenefits");

    private static bool LooksLikeIncome(Transaction transaction)
    {
        // Exclusions run before inclusions. Non-positive amounts, rows in a transfer group,
        // transfer or refund categories, refund or reversal payees and tax-agency payees are
        // rejected even when the category says income. The tax check matches whole words because
        // substring search would reject a payee such as FIRST STATE PAYROLL, which contains irs.
        if (transaction.Amount <= 0m) return false;
        if (!string.IsNullOrWhiteSpace(transaction.TransferGroupId)) return false;
        if (ContainsAny(transaction.Category, "transfer", "refund")) return false;
        if (ContainsAny(transaction.Payee, "refund", "reversal") || ContainsAny(transaction.RawPayee, "refund", "reversal")) return false;
        if (ContainsWord(transaction.Payee, "irs", "treas", "treasury") || ContainsWord(transaction.RawPayee, "irs", "treas", "treasury")) return false;
        return ContainsAny(transaction.Category, "income", "paycheck", "payroll", "salary", "wages")
               || ContainsAny(transaction.Payee, "payroll", "paycheck", "salary", "direct dep", "direct deposit")
               || ContainsAny(transaction.RawPayee, "payroll", "paycheck", "salary", "direct dep", "direct deposit");
    }

    /// <summary>
    /// Narrower than LooksLikeIncome: a row with only an Income category passes there but not here
    /// unless the category or payee looks like payroll.
    /// </summary>
    private static bool LooksLikeW2Income(Transaction transaction) =>
        LooksLikeIncome(transaction)
        && (ContainsAny(transaction.Category, "wages", "paycheck", "payroll", "salary")
            || ContainsAny(transaction.Payee, "payroll", "paycheck", "salary", "direct dep", "direct deposit")
            || ContainsAny(transaction.RawPayee, "payroll", "paycheck", "salary", "direct dep", "direct deposit"));

    /// <summary>
    /// Repeats the amount, transfer-group and category exclusions of LooksLikeIncome but not the
    /// refund or tax-payee ones. It has no 500 floor, so any positive client or
    /// payment-processor-style deposit counts.
    /// </summary>
    private static bool LooksLikeSelfEmploymentIncome(Transaction transaction)
    {
        if (transaction.Amount <= 0m) return false;
        if (!string.IsNullOrWhiteSpace(transaction.TransferGroupId)) return false;
        if (ContainsAny(transaction.Category, "transfer", "refund")) return false;
        return ContainsAny(transaction.Usage, "business", "self")
               || ContainsAny(transaction.Category, "business income", "self-employment", "self employment", "1099", "schedule c", "consulting", "freelance")
               || ContainsAny(transaction.Payee, "1099", "client", "consulting", "freelance", "stripe", "square")
               || ContainsAny(transaction.RawPayee, "1099", "client", "consulting", "freelance", "stripe", "square");
    }

    /// <summary>
    /// Has no amount or date check, so a single charge or refund with matching text anywhere in the
    /// history is enough.
    /// </summary>
    private static bool LooksLikeDependentExpense(Transaction transaction) =>
        ContainsAny(transaction.Category, "childcare", "daycare", "dependent", "education", "tuition")
        || ContainsAny(transaction.Payee, "daycare", "child care", "childcare", "school", "tuition", "529")
        || ContainsAny(transaction.RawPayee, "daycare", "child care", "childcare", "school", "tuition", "529");

    /// <summary>
    /// Groups accounts under institution names, using the account name when the institution is
    /// blank. Each saved site name then takes over any group whose name contains it or is contained
    /// by it. Example: groups Example Bank Checking and Example Bank Card both touch a site named
    /// Example Bank and collapse into one Example Bank group.
    /// </summary>
    private static List<string> InstitutionGroups(IReadOnlyList<Account> accounts, IReadOnlyList<FinancialSite> sites)
    {
        var raw = accounts.Select(a => string.IsNullOrWhiteSpace(a.Institution) ? a.AccountName : a.Institution)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(NormalizeInstitutionName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var site in sites)
        {
            var name = NormalizeInstitutionName(site.Name);
            for (var i = 0; i < raw.Count; i++)
            {
                if (!NamesTouch(raw[i], name)) continue;
                raw[i] = name;
            }
        }

        return raw.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Trims the name and applies two fixed phrase rewrites, so account and site spellings of the
    /// same institution can match; an empty name is returned as is.
    /// </summary>
    private static string NormalizeInstitutionName(string value)
    {
        var clean = Clean(value);
        if (clean.Length == 0) return clean;
        return clean
            .Replace("Bank of America", "BofA", StringComparison.OrdinalIgnoreCase)
            .Replace("Benefits Online", "Merrill Benefits Online", StringComparison.OrdinalIgnoreCase);
    }

    private static bool NamesTouch(string left, string right)
    {
        // Containment is checked both ways, ignoring case. Blank names never touch, which matters
        // because every string contains the empty string and a blank site would otherwise absorb
        // every group.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        return left.Contains(right, StringComparison.OrdinalIgnoreCase) || right.Contains(left, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only exactly 1 is singular, so a zero count reads as 0 accounts.
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";

    /// <summary>
    /// Null or whitespace text never matches; otherwise any needle found as a substring, ignoring
    /// case, is a match.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] needles) =>
        !string.IsNullOrWhiteSpace(value) && needles.Any(n => value.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike ContainsAny, a word matches only a whole token from Words, ignoring case.
    /// </summary>
    private static bool ContainsWord(string? value, params string[] words)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        foreach (var token in Words(value))
        {
            foreach (var word in words)
            {
                if (string.Equals(token, word, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Splits on every character that isn't a letter or digit and yields the runs between them.
    /// Example: IRS-TREAS 310 yields IRS, TREAS and 310. The last run is yielded after the loop
    /// because no separator follows it.
    /// </summary>
    private static IEnumerable<string> Words(string value)
    {
        var start = -1;
        for (var i = 0; i < value.Length; i++)
        {
            if (char.IsLetterOrDigit(value[i]))
            {
                if (start < 0) start = i;
                continue;
            }
            if (start >= 0)
            {
                yield return value[start..i];
                start = -1;
            }
        }
        if (start >= 0)
            yield return value[start..];
    }

    private static string NormalizeStatus(string? value)
    {
        var clean = Clean(value).ToLowerInvariant();
        // Comparing after lowercasing works because the status constants are lowercase.
        return clean is StatusIgnored or StatusAskLater ? clean : StatusActive;
    }

    private static string NormalizeConfidence(string? value)
    {
        var clean = Clean(value).ToLowerInvariant();
        return clean is ConfidenceConfirmed or ConfidenceInferred or ConfidenceMissing or ConfidenceStale
            ? clean
            : ConfidenceInferred;
    }

    private static string Clean(string? value) => (value ?? "").Trim();

    private static string CleanToken(string? value) => Clean(value).ToLowerInvariant();

    private static string CleanHref(string? value)
    {
        var clean = Clean(value);
        // Only paths starting with / survive; a full URL or blank text becomes empty.
        return clean.StartsWith("/", StringComparison.Ordinal) ? clean : "";
    }

    private static List<T> SafeList<T>(Func<List<T>> read)
    {
        // Swallows any exception from the loader and returns an empty list, so one unreadable data
        // file can't stop the snapshot.
        try { return read(); } catch { return new List<T>(); }
    }

    private static T Safe<T>(Func<T> read, T fallback)
    {
        try { return read(); } catch { return fallback; }
    }
}
