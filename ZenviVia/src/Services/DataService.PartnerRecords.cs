/*
 * Payee-pattern matching for transaction categories, the open-loan list, due-date rollover and the
 * household partners CSV with its Social Security and contribution fields. The built-in heuristics
 * and an optional JSON file of extra ones are merged once and sorted longest pattern first. Both
 * MatchHeuristic and ComputeHeuristicCoverage stop at the first pattern whose sign rule passes.
 * LoadPartners keeps any unparseable cell text in an InvalidRaw field, and RewritePartnersCsv
 * writes that text back in place of the parsed value, so bad input survives a save and validation
 * can report it again. SavePartner and DeletePartner each load and rewrite the whole file inside
 * WithDataWriteLock.
 */
using System.Globalization;


using System.Text.Json;

using System.Text.Json.Serialization;

using Microsoft.Data.Sqlite;

using ZenviVia.FinanceCore;



using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Built on first use and cached, so later changes to the extra file are not picked up. Longest
    /// pattern first makes a longer, more specific pattern win over a shorter one it contains.
    /// </summary>
    private static List<PayeeHeuristic> HeuristicsSorted =>
        _heuristicsSorted ??= _heuristics.Concat(LoadExtraHeuristics()).OrderByDescending(h => h.Pattern.Length).ToList();

    private static List<PayeeHeuristic> LoadExtraHeuristics()
    {
        // Every path below sets _extraHeuristics, including the empty results, so the file is read
        // at most once through this method.
        if (_extraHeuristics is not null) return _extraHeuristics;
        var path = Path.Combine(AppContext.BaseDirectory, "wwwroot", "data", "payee-heuristics-extra.json");
        if (!File.Exists(path)) return _extraHeuristics = [];
        try
        {
            var raw = JsonSerializer.Deserialize(File.ReadAllText(path), DataServiceCaseInsensitiveJsonContext.Default.ListPayeeHeuristicJson);
            if (raw is null) return _extraHeuristics = [];
            // Confidence is lowercased, and any other value, including a missing one, becomes
            // "medium". For example "HIGH" gives "high" and "urgent" gives "medium".
            var validConf = new HashSet<string> { "high", "medium", "low" };
            return _extraHeuristics = raw
                .Where(e => !string.IsNullOrWhiteSpace(e.Pattern) && !string.IsNullOrWhiteSpace(e.CategoryHint))
                .Select(e => new PayeeHeuristic(
                    e.Pattern.Trim(), e.CategoryHint.Trim(),
                    validConf.Contains(e.Confidence?.ToLowerInvariant() ?? "") ? e.Confidence!.ToLowerInvariant() : "medium",
                    e.RequiresPositive, e.RequiresNegative))
                .ToList();
        }
        catch (Exception)
        {
            // Any exception while reading or deserializing leaves no extra heuristics, and that
            // empty result is cached as well.
            _extraHeuristics = [];
            return _extraHeuristics;
        }
    }

    /// <summary>
    /// Reading this property triggers the file load if it has not happened yet.
    /// </summary>
    public static int ExtraHeuristicCount => LoadExtraHeuristics().Count;

    /// <summary>
    /// Counts only the built-in heuristics, not the extra file.
    /// </summary>
    public static int HeuristicCount => _heuristics.Count;

    public record HeuristicCoverageRow(string Pattern, string CategoryHint, int Matches);
    public record HeuristicCoverage(int TotalHeuristics, int DistinctPatternsMatched, int TotalMatches, List<HeuristicCoverageRow> TopMatches);

    /// <summary>
    /// Each ledger transaction counts toward at most one pattern, the first match in longest-first
    /// order. Unlike MatchHeuristic, it does not require the hint to resolve to a category, so the
    /// counts can include matches that MatchHeuristic would skip.
    /// </summary>
    public HeuristicCoverage ComputeHeuristicCoverage(int topN = 10)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Built only from the built-in list, so a pattern from the extra file shows an empty hint
        // in TopMatches. ToDictionary throws if two built-in patterns differ only by case.
        var hintByPattern = _heuristics.ToDictionary(h => h.Pattern, h => h.CategoryHint, StringComparer.OrdinalIgnoreCase);

        foreach (var t in LoadLedgerTransactions())
        {
            // An empty payee falls back to the description, and rows with neither are skipped.
            var payee = string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee;
            if (string.IsNullOrEmpty(payee)) continue;
            foreach (var h in HeuristicsSorted)
            {
                if (!payee.Contains(h.Pattern, StringComparison.OrdinalIgnoreCase)) continue;
                // A zero amount fails both sign rules, so a sign-restricted pattern never matches
                // a 0.00 row.
                if (h.RequiresPositive && t.Amount <= 0m) continue;
                if (h.RequiresNegative && t.Amount >= 0m) continue;
                counts[h.Pattern] = counts.GetValueOrDefault(h.Pattern) + 1;
                break;
            }
        }

        var top = counts.OrderByDescending(kv => kv.Value)
            .Take(topN)
            .Select(kv => new HeuristicCoverageRow(kv.Key, hintByPattern.GetValueOrDefault(kv.Key, ""), kv.Value))
            .ToList();
        // TotalHeuristics counts only built-in patterns, while DistinctPatternsMatched can include
        // extra ones.
        return new HeuristicCoverage(_heuristics.Count, counts.Count, counts.Values.Sum(), top);
    }

    /// <summary>
    /// Returns null for an empty payee or when no categories exist. When a matching pattern's hint
    /// names no category, the search moves on to the next, shorter pattern rather than stopping.
    /// </summary>
    public HeuristicMatch? MatchHeuristic(string rawPayee, decimal amount)
    {
        if (string.IsNullOrEmpty(rawPayee)) return null;
        var categories = LoadCategories();
        if (categories.Count == 0) return null;

        foreach (var h in HeuristicsSorted)
        {
            if (!rawPayee.Contains(h.Pattern, StringComparison.OrdinalIgnoreCase)) continue;
            // For example, an amount of -12.99 skips any pattern marked RequiresPositive.
            if (h.RequiresPositive && amount <= 0m) continue;
            if (h.RequiresNegative && amount >= 0m) continue;

            var cat = ResolveCategoryName(h.CategoryHint, categories);
            if (cat is null) continue;
            return new HeuristicMatch(cat.CategoryId, cat.Name, h.Confidence, h.Pattern);
        }
        return null;
    }

    /// <summary>
    /// Tries three tiers, and the category list order breaks ties within each. For hint
    /// "Groceries", "groceries" matches exactly. "Food:Groceries" or "Food:Groceries:Bulk" match as
    /// a colon segment. "Groceries:Bulk" or "Groceries Extra" match only in the last,
    /// plain-substring tier.
    /// </summary>
    private static Category? ResolveCategoryName(string hint, IReadOnlyList<Category> categories)
    {
        var exact = categories.FirstOrDefault(c => string.Equals(c.Name, hint, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        var suffix = categories.FirstOrDefault(c =>
            c.Name.EndsWith(":" + hint, StringComparison.OrdinalIgnoreCase) ||
            c.Name.Contains(":" + hint + ":", StringComparison.OrdinalIgnoreCase));
        if (suffix is not null) return suffix;
        return categories.FirstOrDefault(c => c.Name.Contains(hint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Joins loan records to open accounts of type Loan and to each account's newest balance. A
    /// loan is skipped when its account is missing or closed, when it has no balance reading, or
    /// when LoanBalanceOwed gives zero or less.
    /// </summary>
    public List<OpenLoan> LoadOpenLoans()
    {
        var loanAccounts = LoadAccounts()
            .Where(a => a.AccountType.Equals("Loan", StringComparison.OrdinalIgnoreCase) && !a.Closed)
            .ToDictionary(a => a.AccountId);
        // The latest reading per account wins.
        var latest = LoadAccountBalances()
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => OrderAccountBalancesLatestFirst(g).First());

        var result = new List<OpenLoan>();
        foreach (var loan in LoadLoans())
        {
            if (!loanAccounts.TryGetValue(loan.AccountId, out var account)) continue;
            if (!latest.TryGetValue(loan.AccountId, out var balance)) continue;
            var owed = LoanBalanceOwed(balance.Balance);
            if (owed <= 0m) continue;
            result.Add(new OpenLoan(loan, account, balance, owed));
        }
        return result;
    }

    /// <summary>
    /// A due date of today or later is returned as is. Otherwise its day of the month is moved into
    /// today's month, clamped to that month's length. If that is still before today, it moves one
    /// month further. A stored day 31 with today the 10th of a 30-day month gives the 30th. A
    /// stored day 5 with today the 20th gives the 5th of next month.
    /// </summary>
    public static DateTime NextDueOccurrence(DateTime storedDue, DateTime today)
    {
        var due = storedDue.Date;
        var now = today.Date;
        if (due >= now) return due;
        // Despite the name, this starts as the first of today's month.
        var nextMonth = new DateTime(now.Year, now.Month, 1);
        var nextOccurrence = new DateTime(nextMonth.Year, nextMonth.Month, Math.Min(due.Day, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)));
        if (nextOccurrence < now)
        {
            nextMonth = nextMonth.AddMonths(1);
            nextOccurrence = new DateTime(nextMonth.Year, nextMonth.Month, Math.Min(due.Day, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)));
        }
        return nextOccurrence;
    }

    /// <summary>
    /// Rows without an integer PartnerId are skipped. Bad values are kept as raw text in the
    /// matching InvalidRaw field, not dropped.
    /// </summary>
    public List<Partner> LoadPartners(string fileName = "partners.csv")
    {
        var list = new List<Partner>();
        if (!DataFileExists(fileName)) return list;
        var table = OwnedCsvReader.Parse(ReadDataText(fileName), true);
        // A file whose header lacks SsAlreadyReceiving predates that column; there a
        // saved 0 Social Security amount counts as not entered.
        var legacyFile = !table.Headers.Contains("SsAlreadyReceiving");
        foreach (var r in table.Rows)
        {
            if (!int.TryParse(r.GetField("PartnerId") ?? "", out var id)) continue;
            var birthRaw = r.GetField("BirthDate");
            // The raw text is kept only when it is non-blank and fails to parse. A blank or failed
            // date leaves parsedBirth at default, which is the no-date value used elsewhere.
            var birthInvalidRaw = DateTime.TryParse(birthRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedBirth)
                || string.IsNullOrWhiteSpace(birthRaw)
                ? null : birthRaw;
            // A missing, zero or negative value falls back to 65 (retirement) or 85 (death) below.
            int.TryParse(r.GetField("RetirementAge"), out var retAge);
            int.TryParse(r.GetField("DeathAge"), out var deathAge);
            // A blank claim age means 67. An unparseable one gives 0 with the raw text kept.
            var (claimAge, claimInvalidRaw) = ParseSsClaimAge(r.GetField("SsClaimAge"));
            // When SsMonthlyAtFra yields null, the older SsMonthlyAtClaim column is read instead.
            var ssParse = SocialSecurityInputValidation.ParseAmount(r.GetField("SsMonthlyAtFra") ?? r.GetField("SsMonthlyAtClaim"));
            if (legacyFile && ssParse.Value == 0m) ssParse = new SocialSecurityAmountParseResult(null, null);
            var currentSsParse = SocialSecurityInputValidation.ParseAmount(r.GetField("CurrentSsMonthly"));
            var currentDelayedCreditsParse = SocialSecurityInputValidation.ParseAmount(r.GetField("CurrentSsDelayedCreditsMonthly"));
            var (alreadyReceiving, receivingInvalidRaw) = ParseSsReceiving(r.GetField("SsAlreadyReceiving"));
            var contributionRaw = r.GetField("AnnualContribution");
            decimal contribution;
            bool contributionKnown;
            string? contributionInvalidRaw;
            {
                string? invalidRaw = null;
                // The AnnualContributionEntered marker decides the branch. True requires an amount
                // of 0 or more, or the row is flagged with its raw text, which is "" when the cell
                // is absent. False means not entered.
                var knownRaw = r.GetField("AnnualContributionEntered")?.Trim();
                if (bool.TryParse(knownRaw, out var known))
                {
                    if (known)
                    {
                        var ccParse = SocialSecurityInputValidation.ParseAmount(contributionRaw);
                        if (ccParse.Value is { } cc && cc >= 0) { contribution = cc; contributionKnown = true; }
                        else { contribution = 0m; contributionKnown = false; invalidRaw = contributionRaw ?? ""; }
                    }
                    else { contribution = 0m; contributionKnown = false; }
                }
                else
                {
                    // Legacy file (no contribution-known marker yet): the amount's own
                    // presence is the only signal, however it parsed.
                    contribution = ParseMoney(contributionRaw);
                    // In a legacy row only a positive amount counts as entered. Zero stays
                    // unknown.
                    contributionKnown = contribution > 0m;
                }
                contributionInvalidRaw = invalidRaw;
            }
            list.Add(new Partner
            {
                PartnerId = id,
                Name = r.GetField("Name") ?? "",
                ShortName = r.GetField("ShortName") ?? "",
                Role = r.GetField("Role") ?? "",
                BirthDate = parsedBirth,
                BirthDateInvalidRaw = birthInvalidRaw,
                RetirementAge = retAge > 0 ? retAge : 65,
                DeathAge = deathAge > 0 ? deathAge : 85,
                SsClaimAge = claimAge,
                SsClaimAgeInvalidRaw = claimInvalidRaw,
                SsMonthlyAtFra = ssParse.Value ?? 0,
                SsPiaKnown = ssParse.Value.HasValue,
                SsMonthlyAtFraInvalidRaw = ssParse.InvalidRaw,
                SsAlreadyReceiving = alreadyReceiving,
                SsReceivingInvalidRaw = receivingInvalidRaw,
                CurrentSsMonthly = currentSsParse.Value,
                CurrentSsMonthlyInvalidRaw = currentSsParse.InvalidRaw,
                CurrentSsDelayedCreditsMonthly = currentDelayedCreditsParse.Value,
                CurrentSsDelayedCreditsMonthlyInvalidRaw = currentDelayedCreditsParse.InvalidRaw,
                AnnualContribution = contribution,
                AnnualContributionKnown = contributionKnown,
                AnnualContributionInvalidRaw = contributionInvalidRaw,
                Notes = r.GetField("Notes") ?? "",
                Email = (r.GetField("Email") ?? "").Trim().ToLowerInvariant()
            });
        }
        return list;
    }

    public void SavePartner(Partner partner, string fileName = "partners.csv")
    {
        // Validation runs before the lock. All Social Security messages are joined with spaces
        // into a single ArgumentException.
        var ssErrors = ValidatePartnerSocialSecurity(partner).Errors;
        if (ssErrors.Count > 0)
            throw new ArgumentException(string.Join(" ", ssErrors.Select(e => e.Message)), nameof(partner));
        var contributionIssue = ContributionIssue(partner);
        if (contributionIssue is not null)
            throw new ArgumentException(contributionIssue, nameof(partner));
        // Load, rewrite the whole file, save — two concurrent saves must not
        // interleave (one would overwrite the other's partner).
        WithDataWriteLock(() =>
        {
            var all = LoadPartners(fileName);
            // A positive id that is not in the file is treated as new and renumbered too. The
            // caller's object gets the assigned id.
            if (partner.PartnerId <= 0 || !all.Any(p => p.PartnerId == partner.PartnerId))
            {
                // Max + 1, not Count + 1: after a deletion Count + 1 can collide
                // with a surviving person and silently overwrite them.
                var nextId = all.Count > 0 ? all.Max(p => p.PartnerId) + 1 : 1;
                partner.PartnerId = nextId;
                all.Add(partner);
            }
            else
            {
                // Replacing in place keeps the other partners unchanged. Rows are sorted by id on
                // write anyway.
                all = all.Select(p => p.PartnerId == partner.PartnerId ? partner : p).ToList();
            }
            RewritePartnersCsv(all, fileName);
        });
    }

    /// <summary>
    /// Uses a fixed column order. Each cell prefers the saved InvalidRaw text over the parsed
    /// value, so LoadPartners reads the same bad text back.
    /// </summary>
    private void RewritePartnersCsv(IEnumerable<Partner> partners, string fileName = "partners.csv")
    {
        var sw = new StringWriter();
        sw.WriteLine("PartnerId,Name,ShortName,Role,BirthDate,RetirementAge,DeathAge,SsClaimAge,SsMonthlyAtFra,AnnualContribution,Notes,Email,SsAlreadyReceiving,CurrentSsMonthly,CurrentSsDelayedCreditsMonthly,AnnualContributionEntered");
        foreach (var p in partners.OrderBy(p => p.PartnerId))
        {
            WriteCsvRow(sw,
                p.PartnerId.ToString(),
                p.Name,
                p.ShortName,
                p.Role,
                p.BirthDateInvalidRaw ?? (p.BirthDate != default ? p.BirthDate.ToString("yyyy-MM-dd") : ""),
                p.RetirementAge.ToString(),
                p.DeathAge.ToString(),
                p.SsClaimAgeInvalidRaw ?? p.SsClaimAge.ToString(CultureInfo.InvariantCulture),
                SsStoredAmount(p.SsPiaKnown ? p.SsMonthlyAtFra : null, p.SsMonthlyAtFraInvalidRaw),
                p.AnnualContributionInvalidRaw ?? p.AnnualContribution.ToString("0.00", CultureInfo.InvariantCulture),
                p.Notes,
                (p.Email ?? "").Trim().ToLowerInvariant(),
                p.SsReceivingInvalidRaw ?? p.SsAlreadyReceiving.ToString(),
                SsStoredAmount(p.CurrentSsMonthly, p.CurrentSsMonthlyInvalidRaw),
                SsStoredAmount(p.CurrentSsDelayedCreditsMonthly, p.CurrentSsDelayedCreditsMonthlyInvalidRaw),
                (p.AnnualContributionKnown || p.AnnualContributionInvalidRaw is not null).ToString());
        }
        WriteDataText(fileName, sw.ToString());
    }

    /// <summary>
    /// Blank means not receiving and is not flagged. bool.TryParse ignores case, so "TRUE" works,
    /// while "yes" gives false with the raw text kept.
    /// </summary>
    private static (bool Value, string? InvalidRaw) ParseSsReceiving(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (false, null);
        return bool.TryParse(raw.Trim(), out var receiving) ? (receiving, null) : (false, raw);
    }

    private static (int Value, string? InvalidRaw) ParseSsClaimAge(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (67, null);
        // A leading sign is allowed, so "-3" loads as -3 and is left for validation to reject.
        return int.TryParse(raw.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var age)
            ? (age, null) : (0, raw);
    }

    /// <summary>
    /// Raw invalid text wins. A null amount is written as an empty cell, which reloads as null.
    /// </summary>
    private static string SsStoredAmount(decimal? amount, string? invalidRaw) =>
        invalidRaw ?? (amount.HasValue ? amount.Value.ToString("0.00", CultureInfo.InvariantCulture) : "") ?? "";

    /// <summary>
    /// Only a known, valid, negative amount is reported here. Unparseable text is reported by
    /// PlanRecordIssues instead.
    /// </summary>
    internal static string? ContributionIssue(Partner p) =>
        p.AnnualContributionKnown && p.AnnualContributionInvalidRaw is null && p.AnnualContribution < 0m
            ? NegativeContributionMessage
            : null;

    /// <summary>
    /// A lazy sequence of zero to two issues, each keyed by slot followed by the field name. It
    /// names the person by ShortName when set, otherwise by Name.
    /// </summary>
    internal static IEnumerable<SocialSecurityInputIssue> PlanRecordIssues(
        Partner p, string slot)
    {
        var name = !string.IsNullOrWhiteSpace(p.ShortName) ? p.ShortName.Trim() : p.Name.Trim();
        if (p.AnnualContributionInvalidRaw is { } invalidContribution)
            yield return new SocialSecurityInputIssue(
                $"{slot}AnnualContribution",
                $"{name}'s yearly retirement savings in Household & partners needs correcting (saved as \"{invalidContribution}\"). Enter 0 or more there, or leave it blank if not known. Estimates stay unavailable until then.");
        if (p.BirthDateInvalidRaw is { } invalidBirth)
            yield return new SocialSecurityInputIssue(
                $"{slot}BirthDate",
                $"{name}'s birth date in Household & partners needs correcting (saved as \"{invalidBirth}\"). Enter it there. Estimates stay unavailable until then.");
    }

    /// <summary>
    /// Wraps the partner as the sole primary of a single household, so the shared Assess applies
    /// the same rules used for plans.
    /// </summary>
    public static SocialSecurityInputAssessment ValidatePartnerSocialSecurity(Partner partner) =>
        SocialSecurityInputValidation.Assess(new RetirementInputs
        {
            HouseholdType = "single",
            PrimaryCurrentAge = partner.CurrentAge,
            // A saved row can lack a birth date; default is the "no date" sentinel.
            PrimaryBirthDate = partner.BirthDate == default ? null : partner.BirthDate,
            PrimarySsClaimAge = partner.SsClaimAge,
            PrimarySsClaimAgeInvalidRaw = partner.SsClaimAgeInvalidRaw,
            PrimarySsMonthly = partner.SsMonthlyAtFra,
            PrimarySsPiaKnown = partner.SsPiaKnown,
            PrimarySsMonthlyInvalidRaw = partner.SsMonthlyAtFraInvalidRaw,
            PrimarySsAlreadyReceiving = partner.SsAlreadyReceiving,
            PrimarySsReceivingInvalidRaw = partner.SsReceivingInvalidRaw,
            PrimaryCurrentSsMonthly = partner.CurrentSsMonthly,
            PrimaryCurrentSsMonthlyInvalidRaw = partner.CurrentSsMonthlyInvalidRaw,
            PrimaryCurrentSsDelayedCreditsMonthly = partner.CurrentSsDelayedCreditsMonthly,
            PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw = partner.CurrentSsDelayedCreditsMonthlyInvalidRaw
        });

    /// <summary>
    /// People are taken in PartnerId order. The first person is set only when exactly one is
    /// primary, and the second only when that holds and exactly one is spouse or partner. Every
    /// other outcome leaves the slot null and adds a note explaining why.
    /// </summary>
    public static PlanPartnerResolution ResolvePlanPartners(
        IEnumerable<Partner> partners, bool planIsSingle = false)
    {
        var people = partners.OrderBy(p => p.PartnerId).ToList();
        if (people.Count == 0) return PlanPartnerResolution.None;
        // Prefers ShortName, then Name, then "Person" plus the id.
        string NameOf(Partner p) =>
            !string.IsNullOrWhiteSpace(p.ShortName) ? p.ShortName.Trim()
            : string.IsNullOrWhiteSpace(p.Name) ? $"Person {p.PartnerId}" : p.Name.Trim();
        string Names(IEnumerable<Partner> g) => string.Join(" and ", g.Select(NameOf));

        var notes = new List<string>();
        var primaries = people.Where(p => RoleKey(p) == "primary").ToList();
        var spouses = people
            .Where(p =>
            {
                var role = RoleKey(p);
                return role == "spouse" || role == "partner";
            })
            .ToList();
        // Dependent and other roles are known but never picked. Any other value from RoleKey is
        // reported as having no role and left out.
        var otherRoled = people
            .Where(p =>
            {
                var role = RoleKey(p);
                return role != "primary" && role != "spouse" &&
                    role != "partner" && role != "dependent" &&
                    role != "other";
            })
            .ToList();

        Partner? p1 = null, p2 = null;
        if (primaries.Count == 1)
        {
            p1 = primaries[0];
            if (spouses.Count == 1)
            {
                p2 = spouses[0];
            }
            else if (spouses.Count > 1)
            {
                notes.Add($"{Names(spouses)} are each marked spouse or partner in Household & partners, so " +
                    "this plan uses the spouse figures saved on the Retirement page instead of either person's details.");
            }
            else if (!planIsSingle)
            {
                // A household marked single is a single plan; no spouse fallback exists.
                var unsure = people.Where(p =>
                    RoleKey(p) == "other" &&
                    (p.BirthDate == default || p.CurrentAge >= 18)).ToList();
                if (unsure.Count > 0)
                    notes.Add($"{Names(unsure)} {(unsure.Count == 1 ? "is" : "are")} marked other in " +
                        $"Household & partners, and no one is marked spouse or partner, so this joint plan " +
                        $"uses the spouse figures saved on the Retirement page. If " +
                        $"{(unsure.Count == 1 ? NameOf(unsure[0]) + " is" : "one of them is")} your spouse " +
                        "or partner, change that role.");
            }
        }
        else if (primaries.Count == 0)
        {
            notes.Add("No one in Household & partners is marked primary, so this plan does not use " +
                "anyone's details from there. It uses only the figures saved on the Retirement page.");
        }
        else
        {
            notes.Add($"{Names(primaries)} are each marked primary in Household & partners, so this plan " +
                "does not use anyone's details from there. It uses only the figures saved on the Retirement page.");
        }

        if (otherRoled.Count > 0)
            notes.Add($"{Names(otherRoled)} {(otherRoled.Count == 1 ? "has" : "have")} no role in " +
                "Household & partners, so this plan leaves them out.");
        return new PlanPartnerResolution(p1, p2, notes);
    }

    /// <summary>
    /// Works on raw lines, not the CSV parser. Comment and blank lines are kept, and the first
    /// remaining line is kept as the header. Ids are not renumbered, so deleting the highest id
    /// lets SavePartner hand that id out again.
    /// </summary>
    public void DeletePartner(int partnerId, string fileName = "partners.csv")
    {
        // Load, rewrite the whole file without this row, save — same lock and
        // same reason as SavePartner (a concurrent save must not be clobbered).
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return;
            var lines = ReadDataLines(fileName).ToList();
            var kept = new List<string>();
            var skippedHeader = false;
            foreach (var line in lines)
            {
                if (line.StartsWith("#", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line))
                    { kept.Add(line); continue; }
                if (!skippedHeader) { kept.Add(line); skippedHeader = true; continue; }
                // The id is the text before the first comma with quotes trimmed, so "\"7\",Ann"
                // gives 7. An id that matches no row rewrites the file unchanged.
                var id = line.Split(',', 2, StringSplitOptions.None)[0].Trim().Trim('"');
                if (id != partnerId.ToString()) kept.Add(line);
            }
            WriteDataLines(fileName, kept);
        });
    }
}
