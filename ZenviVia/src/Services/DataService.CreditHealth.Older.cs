/*
 * Learns payee-to-category rules, applies them to ledger transactions, and builds two page
 * reports: a continuity note on the change in net worth since the last recorded balance, and a
 * credit health report that includes the credit score log. The methods that write to the rule file
 * or the ledger run inside WithDataWriteLock, so each load, change and write of those files
 * happens as one step. Both rule sweeps use the same test for a row: it must have no category or
 * an "Uncategorized" one, and its payee (or its description when the payee is empty) is normalized
 * first by NormalizePayeeSmart and then by NormalizePayee. GetContinuityNote gathers account and
 * card summaries and passes them to the static BuildContinuityNote, which reads no data files.
 * Credit scores are read from and appended to credit-scores.csv.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Dapper;
using ZenviVia.FinanceCore;
using QuestPDF.Fluent;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

/// <summary>
/// Reads and writes the application's data files for the pages to use.
/// </summary>
public partial class DataService
{
    // ------------------------------------------------
    // Machine-assigned lines — bulk payee-rule saves
    // ------------------------------------------------

    /// <summary>
    /// Save every row in <paramref name="updates"/> as a Category
    /// assignment in ONE batch — the rule file is read once, each payee
    /// upserted against it, and written once. Rows with an empty pattern
    /// or no category (0 or less) are skipped (nothing to learn). Returns
    /// rows learned.
    /// </summary>
    public int UpsertPayeeRulesBatch(IEnumerable<(string PayeePattern, int CategoryId)> updates)
    {
        return WithDataWriteLock(() =>
        {
            // Rows are filtered before the rule file is read, so a batch with nothing to learn
            // returns 0 without loading or rewriting the file.
            List<(string PayeePattern, int CategoryId)> work = updates
                .Where(u => !string.IsNullOrEmpty(u.PayeePattern) && u.CategoryId > 0).ToList();
            if (work.Count == 0)
            {
                return 0;
            }
            List<PayeeRule> rules = LoadPayeeRules();
            // The dictionary ignores case, so "ACME" and "acme" update the same rule. ToDictionary
            // throws on a duplicate key, so the file must hold each pattern only once under this
            // comparison.
            Dictionary<string, PayeeRule> byPattern = rules.ToDictionary(r => r.PayeePattern, StringComparer.OrdinalIgnoreCase);
            // LastSeen and CreatedAt keep only the UTC date, which matches the yyyy-MM-dd text
            // that WritePayeeRules stores.
            DateTime now = DateTime.UtcNow.Date;
            int learned = 0;
            foreach ((string payeePattern, int categoryId) in work)
            {
                // A pattern that appears twice in one batch finds the rule added by its first
                // occurrence. For example, ("cafe",5) then ("CAFE",7) with no prior rule gives one
                // rule "cafe" with category 7 and UsageCount 2, and learned returns 2.
                if (byPattern.TryGetValue(payeePattern, out PayeeRule? existing))
                {
                    existing.CategoryId = categoryId;
                    existing.UsageCount += 1;
                    existing.LastSeen = now;
                }
                else
                {
                    PayeeRule fresh = new() { PayeePattern = payeePattern, CategoryId = categoryId, UsageCount = 1, LastSeen = now, CreatedAt = now };
                    rules.Add(fresh);
                    byPattern[payeePattern] = fresh;
                }
                // learned counts every kept input row, not the number of distinct patterns.
                learned++;
            }
            // The whole rule list is written back in one pass, after all of the batch has been
            // applied in memory.
            WritePayeeRules("payee-rules.csv", rules);
            return learned;
        });
    }

    /// <summary>
    /// Point every transaction recognized by <paramref name="normalizedPattern"/>
    /// at <paramref name="categoryId"/> — the same sweep the rule engine
    /// applies (both payee normalizations, Uncategorized rows only) —
    /// then remember the pattern so the engine carries it forward.
    /// </summary>
    public int CategorizeByPayeePattern(string normalizedPattern, int categoryId)
    {
        return WithDataWriteLock(() =>
        {
            // A null pattern is treated as empty and returns 0.
            string pattern = (normalizedPattern ?? "").Trim();
            if (string.IsNullOrEmpty(pattern) || categoryId <= 0)
            {
                return 0;
            }
            // Every category named Uncategorized, in any letter case, is collected, so rows in any
            // of them count as uncategorized.
            HashSet<int> uncategorizedIds = LoadCategories()
                .Where(c => string.Equals(c.Name, "Uncategorized", StringComparison.OrdinalIgnoreCase))
                .Select(c => c.CategoryId).ToHashSet();
            // A request to move rows into an Uncategorized category changes nothing and saves no
            // rule.
            if (uncategorizedIds.Contains(categoryId))
            {
                return 0;
            }
            List<LedgerTransaction> rows = LoadLedgerTransactions();
            // Scoped to the current partner's visible accounts.
            HashSet<int>? visIds = CurrentVisibleAccountIds();
            // A null set means no partner filter applies, so every ledger row is kept.
            if (visIds != null)
            {
                rows = rows.Where(t => visIds.Contains(t.AccountId)).ToList();
            }
            Dictionary<int, int> updates = new();
            foreach (LedgerTransaction t in rows)
            {
                // The row qualifies when either normalization equals the pattern, ignoring case.
                // Rows that already have a real category are never touched.
                if ((t.CategoryId == null || uncategorizedIds.Contains(t.CategoryId.Value))
                    && (string.Equals(NormalizePayeeSmart(string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee), pattern, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(NormalizePayee(string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee), pattern, StringComparison.OrdinalIgnoreCase)))
                {
                    updates[t.TransactionId] = categoryId;
                }
            }
            // The "rule" tag is passed to UpdateLedgerTransactionCategories, and the count it
            // returns is the count reported to the caller.
            int changed = updates.Count > 0 ? UpdateLedgerTransactionCategories(updates, "rule") : 0;
            if (changed > 0)
            {
                // The rule is saved only when at least one row changed, so a pattern that matches
                // nothing is not remembered.
                UpsertPayeeRule(pattern, categoryId);
            }
            return changed;
        });
    }

    /// <summary>
    /// Uncategorized sweep — runs the payee rules over every
    /// Uncategorized row, no AI. Returns (examined, recognized, rewritten).
    /// </summary>
    public (int Examined, int Recognized, int Rewritten) SweepRulesOverUncategorized()
    {
        return WithDataWriteLock(() =>
        {
            // With no rules there is nothing to apply, so the method returns zeros without loading
            // the ledger.
            Dictionary<string, int> ruleMap = LoadPayeeRuleMap();
            if (ruleMap.Count == 0)
            {
                return (0, 0, 0);
            }
            List<LedgerTransaction> rows = LoadLedgerTransactions();
            // Visibility-filtered — the partner's private accounts are
            // out of scope.
            HashSet<int>? visIds = CurrentVisibleAccountIds();
            if (visIds != null)
            {
                rows = rows.Where(t => visIds.Contains(t.AccountId)).ToList();
            }
            // Only the first category named Uncategorized is used here. If no such category
            // exists, only rows with no category are examined.
            int? uncatId = LoadCategories()
                .FirstOrDefault(c => string.Equals(c.Name, "Uncategorized", StringComparison.OrdinalIgnoreCase))?.CategoryId;
            // Map of changed transaction id to new category id.
            Dictionary<int, int> updates = new();
            int examined = 0;
            foreach (LedgerTransaction t in rows)
            {
                if (t.CategoryId == null || (uncatId.HasValue && t.CategoryId == uncatId.Value))
                {
                    examined++;
                    string payee = string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee;
                    string normalized = NormalizePayeeSmart(payee);
                    // A hit on the smart key wins, and continue skips the legacy lookup for that
                    // row.
                    if (!string.IsNullOrEmpty(normalized) && ruleMap.TryGetValue(normalized, out int catId))
                    {
                        updates[t.TransactionId] = catId;
                        continue;
                    }
                    // Smart-key lookup missed — try the broader legacy normalization too.
                    string legacy = NormalizePayee(payee);
                    if (!string.IsNullOrEmpty(legacy) && ruleMap.TryGetValue(legacy, out int catId2))
                    {
                        updates[t.TransactionId] = catId2;
                    }
                }
            }
            int rewritten = updates.Count > 0 ? UpdateLedgerTransactionCategories(updates, "rule") : 0;
            // Recognized is the number of rows that matched a rule. Rewritten is the count that
            // the update call reports, so the two can differ.
            return (examined, updates.Count, rewritten);
        });
    }

    /// <summary>
    /// Writes a header row, then each rule sorted by UsageCount from high to low and then by
    /// pattern. A date equal to DateTime.MinValue is written as an empty field.
    /// </summary>
    private void WritePayeeRules(string fileName, IEnumerable<PayeeRule> rules)
    {
        StringWriter sw = new();
        sw.WriteLine("PayeePattern,CategoryId,UsageCount,LastSeen,CreatedAt");
        foreach (PayeeRule rule in rules.OrderByDescending(x => x.UsageCount).ThenBy(x => x.PayeePattern))
        {
            WriteCsvRow(sw, new[]
            {
                rule.PayeePattern,
                rule.CategoryId.ToString(CultureInfo.InvariantCulture),
                rule.UsageCount.ToString(CultureInfo.InvariantCulture),
                rule.LastSeen == DateTime.MinValue ? "" : rule.LastSeen.ToString("yyyy-MM-dd"),
                rule.CreatedAt == DateTime.MinValue ? "" : rule.CreatedAt.ToString("yyyy-MM-dd")
            });
        }
        WriteDataText(fileName, sw.ToString());
    }

    public static int SeedCategoryCount => _seedCategories.Count;

    /// <summary>
    /// The set of existing names ignores case. Each name that is added goes into the set, so a seed
    /// entry that repeats a name is counted as already present. A seed for which AppendCategory
    /// reports AlreadyExisted is counted in neither total.
    /// </summary>
    public CategorySeedResult SeedCommonCategories()
    {
        HashSet<string> existing = new(
            LoadCategories().Select(c => c.Name),
            StringComparer.OrdinalIgnoreCase);
        List<string> added = new();
        int alreadyHere = 0;
        foreach (SeedCategory seed in _seedCategories)
        {
            if (existing.Contains(seed.Name))
            {
                alreadyHere++;
            }
            else if (!AppendCategory(seed.Name, seed.IsIncome).AlreadyExisted)
            {
                added.Add(seed.Name);
                existing.Add(seed.Name);
            }
        }
        return new CategorySeedResult(added.Count, alreadyHere, added);
    }

    // --------------------------------------------------------
    // Methods the pages use
    // --------------------------------------------------------

    public ContinuityNote GetContinuityNote(DateTime? asOf = null)
    {
        AccountsSummary acct = GetAccountsSummary();
        CreditCardSummary cards = GetCreditCardSummary();
        // Net worth is liquid + retirement + real estate − loans − card balances. For example,
        // 50,000 + 120,000 + 300,000 − 200,000 − 5,000 = 265,000.
        decimal netWorth = acct.LiquidTotal + acct.RetirementTotal + acct.RealEstateTotal
                         - acct.LoanTotal - cards.TotalBalance;
        return BuildContinuityNote(GetMonthlyChangeReport(asOf), IsDemoData(), netWorth);
    }
 
    /// <summary>Pure note text from a month-change report — unit-testable
    /// without the data files.</summary>
    public static ContinuityNote BuildContinuityNote(
        MonthlyChangeReport change, bool isDemo = false, decimal? currentNetWorth = null)
    {
        ContinuityNote note = new();
        if (change.HasComparableBalanceHistory)
        {
            DateTime prior = change.PriorBalanceAsOf.GetValueOrDefault();
            // Without a prior balance date there is no since-last-close line, and the win note and
            // crossing line below are skipped as well.
            if (prior != default)
            {
                note.HasSinceLastClose = true;
                note.LastCloseDate = prior;
                // The year is shown only when the prior date falls in a different year from AsOf.
                string when = prior.Year == change.AsOf.Year ? prior.ToString("MMM d", CultureInfo.CurrentCulture) : prior.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
                decimal move = change.NetWorthMove;
                // Moves within ±100 count as flat. For example, 80 is "flat", 150 is "up" and −101
                // is "down".
                note.Direction = move > 100 ? "up" : move < -100 ? "down" : "flat";
               note.SinceLastCloseLine = isDemo
                    ? note.Direction switch
                    {
                        "up" => $"In this sample data, net worth is up {Money(move)} from the prior snapshot ({when}).",
                        "down" => $"In this sample data, net worth is down {Money(Math.Abs(move))} from the prior snapshot ({when}).",
                        _ => "In this sample data, net worth is about where it was at the prior snapshot (" + when + ")."
                    }
                    : note.Direction switch
                    {
                        "up" => $"Since your last recorded balance on {when}, net worth is up {Money(move)}.",
                        "down" => $"Since your last recorded balance on {when}, net worth is down {Money(Math.Abs(move))}.",
                        _ => $"Since your last recorded balance on {when}, net worth is about where it was."
                    };
            }
        }
        // Win note — only when spending or income moved the right way.
        if (!isDemo && note.HasSinceLastClose && change.HasFlowHistory)
        {
            // Each delta counts only at a size of 50 or more, or over 100 for net worth. A
            // spending drop is not a win when income fell by 50 or more. Any rise in spending,
            // fall in income or fall in net worth marks the result as mixed.
            bool incomeDown = change.IncomeDelta <= -50;
            int recognizedDeltas = 0;
            int wins = 0; int flowWins = 0;
            bool mixedSpend = false;
            if (change.SpendDelta > 0) mixedSpend = true;
            // Trace: SpendDelta −200, IncomeDelta +300 and NetWorthMove +500 give recognized 3,
            // wins 3, flowWins 2 and mixedSpend false, so the note is "All". With SpendDelta −200
            // and IncomeDelta −60, flowWins is 0 and no note is set.
            if (Math.Abs(change.SpendDelta) >= 50) { recognizedDeltas++; if (change.SpendDelta < 0 && !incomeDown) { wins++; flowWins++; } }
            if (change.IncomeDelta < 0) mixedSpend = true;
            if (Math.Abs(change.IncomeDelta) >= 50) { recognizedDeltas++; if (change.IncomeDelta > 0) { wins++; flowWins++; } }
            if (change.NetWorthMove < 0) mixedSpend = true;
            if (Math.Abs(change.NetWorthMove) > 100) { recognizedDeltas++; if (change.NetWorthMove > 0) wins++; }
            // A gain in net worth alone never produces a win note, because only spending or income
            // adds to flowWins.
            if (flowWins > 0)
            {
                note.WinNote = wins == recognizedDeltas && recognizedDeltas >= 2 && !mixedSpend
                        ? "All of this moved in your favor." : "Some of this moved in your favor.";
            }
        }
        // A crossing line is considered only for a real, non-demo gain of more than 100.
        if (!isDemo && note.HasSinceLastClose && currentNetWorth.HasValue && change.NetWorthMove > 100)
        {
            decimal end = currentNetWorth.Value;
            // The starting value is worked back from the current one. For example, end 2,000 and
            // move 5,000 give start −3,000, which yields the zero-crossing line.
            decimal start = end - change.NetWorthMove;
            if (start < 0 && end >= 0)
            {
                note.CrossingLine = "And it came up through zero — you're in the black since that balance.";
            }
            else
            {
                decimal crossed = 0m;
                // Keeps the last milestone, in NetWorthMilestones order, that satisfies start < m
                // ≤ end. A milestone of zero or less is never reported, because of the check
                // below.
                foreach (decimal m in NetWorthMilestones)
                {
                    if (start < m && end >= m) crossed = m;
                }
                if (crossed > 0)
                {
                    note.CrossingLine = "And it crossed " + Money(crossed) + " along the way.";
                }
            }
        }
        return note;
    }

    /// <summary>
    /// Formats as whole currency units in the current culture.
    /// </summary>
    private static string Money(decimal v) => v.ToString("C0", CultureInfo.CurrentCulture);
 
    /// <summary>
    /// Credit health panel built from data already on hand: utilization
    /// per card + overall (balances vs limits), autopay coverage, total
    /// open credit, statement due dates, account age, credit types, and
    /// the logged score trend from credit-scores.csv.
    /// </summary>
    public CreditHealthReport GetCreditHealth() => GetCreditHealth(null);

    /// <summary>
    /// Partner-scoped overload — utilization, due dates and account age
    /// follow the partner filter. Credit scores are read from the one
    /// credit-scores.csv file, never partner-swapped.
    /// </summary>
    public CreditHealthReport GetCreditHealth(string? partnerShortName)
    {
        // After EffectivePartner resolves the partner, a null visible set means the view is
        // unfiltered.
        partnerShortName = EffectivePartner(partnerShortName);
        HashSet<int>? visible = VisibleAccountIdsForOwner(partnerShortName);
        CreditHealthReport h = new();
        CreditCardSummary cards = GetCreditCardSummary(partnerShortName);
        h.TotalBalance = cards.TotalBalance;
        h.TotalCreditLimit = cards.TotalCreditLimit;
        h.OverallUtilizationPct = cards.UtilizationPct;
        foreach (Dictionary<string, string> r in cards.Cards)
        {
            decimal bal = ParseMoney(r.GetValueOrDefault("Current Balance"));
            decimal lim = ParseMoney(r.GetValueOrDefault("Credit Limit"));
            // A negative balance counts as 0 and a limit of 0 gives 0%. For example, 1,500 / 5,000
            // gives 30.0.
            h.CardUtils.Add(new CreditCardUtil
            {
                Name = r.GetValueOrDefault("Card Name", ""),
                Owner = r.GetValueOrDefault("Owner", ""),
                Balance = bal,
                Limit = lim,
                Pct = lim > 0 ? Math.Round(Math.Max(0m, bal) / lim * 100m, 1) : 0m
            });
        }
        h.CardUtils = h.CardUtils.OrderByDescending(c => c.Pct).ToList();
        // The amount to pay down is the balance minus the target share of the limit, never below
        // 0. For example, a 4,000 balance on a 10,000 limit gives 1,000 to get under 30% and 3,000
        // to get under 10%.
        h.PayDownToUnder30 = Math.Max(0m, h.TotalBalance - 0.30m * h.TotalCreditLimit);
        h.PayDownToUnder10 = Math.Max(0m, h.TotalBalance - 0.10m * h.TotalCreditLimit);
        // Utilization trend from the net-worth history's Card column.
        // There's no per-partner net-worth-history file, so it only
        // applies on the unfiltered view.
        if (h.TotalCreditLimit > 0 && visible == null)
        {
            foreach (Dictionary<string, string> r in ReadCsv("net_worth_history.csv"))
            {
                if (DateTime.TryParseExact(r.GetValueOrDefault("Month", ""), "yyyy-MM",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime ym))
                {
                    decimal bal = ParseMoney(r.GetValueOrDefault("Card", ""));
                    // Each past month's card balance is divided by today's total limit, not by the
                    // limit that applied in that month.
                    h.UtilizationTrend.Add((ym, Math.Round(bal / h.TotalCreditLimit * 100m, 1)));
                }
            }
            // The points are sorted by month. PrevUtilizationPct is set, from the final point,
            // only when there are at least two points.
            h.UtilizationTrend = h.UtilizationTrend.OrderBy(t => t.Item1).ToList();
            if (h.UtilizationTrend.Count >= 2)
                h.PrevUtilizationPct = h.UtilizationTrend[^1].Item2;
        }
        DateTime today = DateTime.Today;
        foreach (Dictionary<string, string> r in cards.Cards)
        {
            h.TotalCards++;
            // Any Autopay value that contains "auto", ignoring case, counts as autopay. Every
            // other value, including an empty one, counts as manual.
            bool auto = r.GetValueOrDefault("Autopay", "").Contains("auto", StringComparison.OrdinalIgnoreCase);
            if (auto) h.CardsOnAutopay++; else h.CardsManual++;
            if (DateTime.TryParse(r.GetValueOrDefault("Payment Due Date"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime due))
            {
                // Cards without a date that can be parsed are counted in the totals but have no
                // due-date entry. DaysAway is negative for dates already past.
                h.DueDates.Add(new CreditDueDate
                {
                    Card = r.GetValueOrDefault("Card Name", ""),
                    Due = due, OnAutopay = auto, DaysAway = (due.Date - today).Days
                });
            }
        }
        h.DueDates = h.DueDates.OrderBy(d => d.Due).ToList();
        var opens = new List<(string Name, DateTime Opened)>();
        foreach (Dictionary<string, string> r in cards.Cards)
        {
            if (DateTime.TryParse(r.GetValueOrDefault("Opened"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime o))
            {
                opens.Add((r.GetValueOrDefault("Card Name", ""), o));
            }
        }
        foreach (Dictionary<string, string> r in ReadCsv("loans.csv"))
        {
            // With a partner filter, a loan is skipped unless its AccountId parses and is in the
            // visible set.
            if (visible != null && !(int.TryParse(r.GetValueOrDefault("AccountId", ""), out int lAccountId) && visible.Contains(lAccountId))) continue;
            if (DateTime.TryParse(r.GetValueOrDefault("OriginationDate"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime o))
            {
                string lt = r.GetValueOrDefault("LoanType", "loan").Trim();
                // The first letter is capitalized. A blank type becomes "Loan", and a missing
                // column defaults to "loan", which also becomes "Loan".
                opens.Add((lt.Length == 0 ? "Loan" : char.ToUpper(lt[0]) + lt[1..], o));
            }
        }
        h.HasOpenDates = opens.Count > 0;
        if (h.HasOpenDates)
        {
            // Age in years is days / 365.25. For example, 730 days gives about 2.0.
            var ages = opens.Select(o => (decimal)(today - o.Opened).Days / 365.25m).ToList();
            h.AvgAccountAgeYears = Math.Round(ages.Average(), 1);
            var oldest = opens.OrderBy(o => o.Opened).First();
            h.OldestAccountName = oldest.Name;
            h.OldestAccountAgeYears = Math.Round((decimal)(today - oldest.Opened).Days / 365.25m, 1);
            // An account opened 365 days ago or less counts as opened in the last 12 months.
            h.AccountsOpenedLast12Mo = opens.Count(o => (today - o.Opened).Days <= 365);
            h.NewestAccountName = opens.OrderByDescending(o => o.Opened).First().Name;
        }
        var types = new List<string>();
        if (cards.Cards.Count > 0)
            types.Add("Credit cards (revolving)");
        foreach (Dictionary<string, string> r in ReadCsv("loans.csv"))
        {
            if (visible != null && !(int.TryParse(r.GetValueOrDefault("AccountId", ""), out int lAccountId) && visible.Contains(lAccountId))) continue;
            string lt = r.GetValueOrDefault("LoanType", "").Trim();
            if (lt.Length == 0) continue;
            // " loan" is appended unless the type already contains "loan". For example, "auto"
            // becomes "Auto loan" and "student loan" becomes "Student loan". Names that differ
            // only in case are kept once.
            string typeName = char.ToUpper(lt[0]) + lt[1..] + (lt.Contains("loan", StringComparison.OrdinalIgnoreCase) ? "" : " loan");
            if (!types.Contains(typeName, StringComparer.OrdinalIgnoreCase)) types.Add(typeName);
        }
        h.CreditTypes = types;
        h.Scores = LoadCreditScores();
        if (h.Scores.Count >= 1)
        {
            // LoadCreditScores returns entries sorted by date, so [0] is the earliest and [^1] the
            // latest. With a single score, the delta is 0.
            h.LatestScore = h.Scores[^1];
            h.FirstScore = h.Scores[0];
            h.ScoreDeltaPts = h.LatestScore.Score - h.FirstScore.Score;
        }
        return h;
    }
    public List<CreditScoreEntry> LoadCreditScores()
    {
        List<CreditScoreEntry> list = new();
        foreach (Dictionary<string, string> r in ReadCsv("credit-scores.csv"))
        {
            // Rows without a date that parses or an integer score are dropped without notice.
            if (DateTime.TryParse(r.GetValueOrDefault("Date"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime d)
                && int.TryParse(r.GetValueOrDefault("Score"), out int score))
            {
                list.Add(new CreditScoreEntry
                {
                    Date = d, Score = score,
                    Model = r.GetValueOrDefault("Model", ""),
                    Source = r.GetValueOrDefault("Source", ""),
                    Notes = r.GetValueOrDefault("Notes", "")
                });
            }
        }
        return list.OrderBy(e => e.Date).ToList();
    }
    public void SaveCreditScore(CreditScoreEntry e) => WithDataWriteLock(() =>
    {
        // The header names the same five keys that the appended row fills.
        EnsureCsv("credit-scores.csv", "Date,Score,Model,Source,Notes");
        AppendCsvRow("credit-scores.csv", new Dictionary<string, string>
        {
            ["Date"] = e.Date.ToString("yyyy-MM-dd"),
            ["Score"] = e.Score.ToString(CultureInfo.InvariantCulture),
            ["Model"] = e.Model ?? "",
            ["Source"] = e.Source ?? "",
            ["Notes"] = e.Notes ?? ""
        });
    });
}
