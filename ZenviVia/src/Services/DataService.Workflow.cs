/*
 * Reads and rewrites the CSV-backed card perk, cash-flow setting and recurring-item data behind
 * the household cash planning screens. Card perk changes look up a perk first and then edit its
 * row in place. Renewal marks the old row Used and appends a fresh copy inside the data write
 * lock. The cash plan starts from the monthly net in the cash-flow summary and subtracts the
 * larger of the reserve and the Periodic Big Hit bills due before the next income date. Recurring
 * due dates come from an explicit date column or a day-of-month column.
 */
using System.Linq;
using System.Text;

namespace ZenviVia.Services;

public partial class DataService
{
    public bool UpdateCardPerkSpend(int perkId, decimal spendSoFar)
    {
        // Ids of zero or below, and ids with no loaded perk, return false without touching the
        // file, so true means a row was found beforehand.
        if (perkId <= 0 || LoadCardPerks().All(p => p.PerkId != perkId))
        {
            return false;
        }

        // Negative spend is stored as 0; for example, -25 becomes "0.00", and 1234.5 becomes
        // "1234.50" whatever the culture.
        var safeSpend = Math.Max(0m, spendSoFar);
        UpdateCsvRows(CardPerksFileName, row => MatchesCardPerk(row, perkId), row =>
        {
            row["Spend So Far"] = safeSpend.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        });
        return true;
    }

    public bool UpdateCardPerkStatus(int perkId, string status, DateTime? posted = null)
    {
        if (perkId <= 0 || LoadCardPerks().All(p => p.PerkId != perkId))
        {
            return false;
        }

        // Unrecognised statuses become "Active" rather than being rejected; the allowed list's own
        // spelling is what gets written.
        var normalized = NormalizeCardPerkValue(status, CardPerkStatuses, "Active");
        UpdateCsvRows(CardPerksFileName, row => MatchesCardPerk(row, perkId), row =>
        {
            row["Status"] = normalized;
            // The Posted date is only stamped when moving to Posted; any other status leaves an
            // existing Posted value as it was.
            if (string.Equals(normalized, "Posted", StringComparison.OrdinalIgnoreCase))
            {
                row["Posted"] = (posted ?? DateTime.Today).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
        });
        return true;
    }

    public int? RenewCardPerk(int perkId, DateTime nextDeadline)
    {
        var current = LoadCardPerks().FirstOrDefault(p => p.PerkId == perkId);
        // A missing perk or an unset deadline (default DateTime) yields null, and the file is left
        // unchanged.
        if (current is null || nextDeadline == default)
        {
            return null;
        }

        int? renewedId = null;

        // Close + clone + nextId read under one cross-process lock, so a
        // concurrent 'add perk' cannot hand this clone the same PerkId.
        WithDataWriteLock(() =>
        {
            EnsureCsv(CardPerksFileName, CardPerksHeader);
            // The old perk is retired as Used before its copy is appended, so both rows end up in
            // the file with different ids.
            UpdateCsvRows(CardPerksFileName, row => MatchesCardPerk(row, perkId), row => row["Status"] = "Used");

            // The copy keeps the card, title, value and spend requirement but starts over: spend
            // is 0, ExpectedPost and Posted are cleared, and only the date part of the new
            // deadline is kept.
            var renewed = new CardPerk
            {
                PerkId = NextCardPerkId(),
                CardName = current.CardName,
                Last4 = current.Last4,
                Type = current.Type,
                Title = current.Title,
                Value = current.Value,
                SpendRequired = current.SpendRequired,
                SpendSoFar = 0m,
                Deadline = nextDeadline.Date,
                Frequency = current.Frequency,
                ExpectedPost = null,
                Posted = null,
                Status = "Active",
                SourceNote = current.SourceNote,
                Added = DateTime.Today,
            };
            renewedId = renewed.PerkId;
            AppendCsvRow(CardPerksFileName, ToCardPerkRow(renewed));
        });
        return renewedId;
    }

    /// <summary>
    /// Builds a CardPerk from one CSV row, with id and asOf supplied by the caller. Free-text
    /// fields are trimmed, and the enum-like fields are forced into their allowed lists with
    /// defaults.
    /// </summary>
    private CardPerk MapCardPerk(Dictionary<string, string> row, int id, DateTime asOf)
    {
        var rawValue = row.GetValueOrDefault("Value", "");
        return new CardPerk
        {
            PerkId = id,
            CardName = row.GetValueOrDefault("Card Name", "").Trim(),
            Last4 = row.GetValueOrDefault("Last 4", "").Trim(),
            Type = NormalizeCardPerkValue(row.GetValueOrDefault("Type", ""), CardPerkTypes, "Benefit"),
            Title = row.GetValueOrDefault("Title", "").Trim(),
            Value = rawValue.Trim(),
            DollarValue = ParseMoney(rawValue),
            SpendRequired = ParseMoney(row.GetValueOrDefault("Spend Required")),
            SpendSoFar = ParseMoney(row.GetValueOrDefault("Spend So Far")),
            Deadline = ParseDate(row.GetValueOrDefault("Deadline")),
            Frequency = NormalizeCardPerkValue(row.GetValueOrDefault("Frequency", ""), CardPerkFrequencies, "OneTime"),
            ExpectedPost = ParseDate(row.GetValueOrDefault("Expected Post")),
            Posted = ParseDate(row.GetValueOrDefault("Posted")),
            Status = NormalizeCardPerkValue(row.GetValueOrDefault("Status", ""), CardPerkStatuses, "Active"),
            SourceNote = row.GetValueOrDefault("Source Note", "").Trim(),
            Added = ParseDate(row.GetValueOrDefault("Added")) ?? DateTime.MinValue,
            AsOf = asOf,
        };
    }

    /// <summary>
    /// Scans every row rather than trusting order; ids 3 and 7 plus one unparseable id (counted as
    /// 0) give 8. An empty file gives 1 through DefaultIfEmpty, which avoids Max throwing.
    /// </summary>
    private int NextCardPerkId()
    {
        return ReadCsv(CardPerksFileName)
            .Select(row => int.TryParse(row.GetValueOrDefault("PerkId"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
    }

    /// <summary>
    /// Rows whose PerkId is blank or non-numeric never match, so they are never updated by id.
    /// </summary>
    private static bool MatchesCardPerk(Dictionary<string, string> row, int perkId)
    {
        return int.TryParse(row.GetValueOrDefault("PerkId"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id) && id == perkId;
    }

    /// <summary>
    /// Serialises a perk into a row keyed case-insensitively. Text is trimmed and nulls become
    /// empty. Amounts are clamped at zero with two decimals, and dates use yyyy-MM-dd or empty.
    /// </summary>
    private static Dictionary<string, string> ToCardPerkRow(CardPerk perk)
    {
        // Despite its name, this holds the Added date, with today used when Added is unset.
        var deadline = perk.Added == default ? DateTime.Today : perk.Added;
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["PerkId"] = perk.PerkId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Card Name"] = (perk.CardName ?? "").Trim(),
            ["Last 4"] = (perk.Last4 ?? "").Trim(),
            ["Type"] = NormalizeCardPerkValue(perk.Type, CardPerkTypes, "Benefit"),
            ["Title"] = (perk.Title ?? "").Trim(),
            ["Value"] = (perk.Value ?? "").Trim(),
            ["Spend Required"] = Math.Max(0m, perk.SpendRequired).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            ["Spend So Far"] = Math.Max(0m, perk.SpendSoFar).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            ["Deadline"] = perk.Deadline?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            ["Frequency"] = NormalizeCardPerkValue(perk.Frequency, CardPerkFrequencies, "OneTime"),
            ["Expected Post"] = perk.ExpectedPost?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            ["Posted"] = perk.Posted?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            ["Status"] = NormalizeCardPerkValue(perk.Status, CardPerkStatuses, "Active"),
            ["Source Note"] = (perk.SourceNote ?? "").Trim(),
            ["Added"] = deadline.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Trims the value and matches it case-insensitively; for example, " posted " returns the
    /// list's own entry, and null or unknown text returns the fallback.
    /// </summary>
    private static string NormalizeCardPerkValue(string? value, IReadOnlyCollection<string> allowed, string fallback)
    {
        var trimmed = (value ?? "").Trim();
        return allowed.FirstOrDefault(v => string.Equals(v, trimmed, StringComparison.OrdinalIgnoreCase)) ?? fallback;
    }

    /// <summary>
    /// With no matching Key row, the reserve defaults to 300. A stored negative value reads as 0.
    /// </summary>
    public decimal LoadCashFlowReserveAmount()
    {
        var row = ReadCsv(CashFlowSettingsFile)
            .FirstOrDefault(r => string.Equals(r.GetValueOrDefault("Key"), CashFlowReserveKey, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            return 300m;
        }

        var value = ParseMoney(row.GetValueOrDefault("Value"));
        return Math.Max(0m, value);
    }

    public void SaveCashFlowReserveAmount(decimal reserveAmount)
    {
        // Cross-process read-modify-write.
        WithDataWriteLock(() =>
        {
            // The whole file is rewritten with only Key, Value and Notes columns, and rows with a
            // blank Key are dropped, so any other columns or keyless rows are lost on save.
            reserveAmount = Math.Max(0m, reserveAmount);
            var rows = ReadCsv(CashFlowSettingsFile).Where(r => !string.IsNullOrWhiteSpace(r.GetValueOrDefault("Key"))).ToList();
            var existing = rows.FirstOrDefault(r => string.Equals(r.GetValueOrDefault("Key"), CashFlowReserveKey, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Key"] = CashFlowReserveKey,
                    ["Value"] = "",
                    ["Notes"] = "Monthly cash kept back before extra debt paydown",
                };
                rows.Add(existing);
            }

            existing["Value"] = reserveAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // An existing row without a Notes column gets the default note, while an existing note
            // is kept.
            if (!existing.ContainsKey("Notes"))
            {
                existing["Notes"] = "Monthly cash kept back before extra debt paydown";
            }

            var output = new StringBuilder();
            output.AppendLine("Key,Value,Notes");
            // Rows are written sorted by Key, case-insensitively, so the file's order is stable
            // whatever order it was read in.
            foreach (var row in rows.OrderBy(r => r.GetValueOrDefault("Key"), StringComparer.OrdinalIgnoreCase))
            {
            output.Append(CsvEscape(row.GetValueOrDefault("Key", ""))).Append(',')
                .Append(CsvEscape(row.GetValueOrDefault("Value", ""))).Append(',')
                .AppendLine(CsvEscape(row.GetValueOrDefault("Notes", "")));
        }

            WriteDataText(CashFlowSettingsFile, output.ToString());
        });
    }

    /// <summary>
    /// Plan what money is left after expenses + savings (positive monthly net), with a configurable reserve and
    /// debt minimums, then sketch what share of that surplus may be used to pay extra principal on higher-payoff-ratio debts.
    /// </summary>
    public CashAfterExpensesPlan GetCashAfterExpensesPlan(decimal? reserveAmount = null, DateTime? asOf = null)
    {
        var date = (asOf ?? DateTime.Today).Date;
        var flow = GetCashFlowSummary();
        // An explicit reserveAmount overrides the saved setting. Either value is clamped at zero.
        var reserve = Math.Max(0m, reserveAmount ?? LoadCashFlowReserveAmount());
        var nextIncomeDate = NextRecurringIncomeDate(date);
        var obligations = UpcomingPeriodicObligations(date, nextIncomeDate).ToList();
        var obligationFloor = obligations.Sum(o => o.Amount);
        // Reserve and obligations are not added together; the larger one is held back. With a net
        // of 1200, a reserve of 300 and 450 of obligations, 450 is held and 750 is available. With
        // a net of 200 the result is clamped to 0.
        var priorityFloor = Math.Max(reserve, obligationFloor);
        var left = flow.MonthlyNet;
        return new CashAfterExpensesPlan
        {
            MonthlyIncome = flow.MonthlyIncome,
            MonthlyExpenses = flow.MonthlyTotalExpenses,
            CashLeftAfterExpenses = left,
            ReserveAmount = reserve,
            ObligationFloorAmount = obligationFloor,
            AvailableForExtraDebtPaydown = Math.Max(0m, left - priorityFloor),
            PlannedDebtMinimums = flow.MonthlyDebtService,
            NextIncomeDate = nextIncomeDate,
            FloorHorizonIsEstimated = nextIncomeDate is null,
            UpcomingObligations = obligations,
            DebtTargets = GetDebtPaydownTargets(),
        };
    }

    /// <summary>
    /// Returns the same Periodic Big Hit list used as the plan's obligation floor, running from
    /// asOf to the next income date or one month ahead.
    /// </summary>
    public List<UpcomingObligation> GetUpcomingPeriodicObligations(DateTime? asOf = null)
    {
        var date = (asOf ?? DateTime.Today).Date;
        return UpcomingPeriodicObligations(date, NextRecurringIncomeDate(date)).ToList();
    }

    public List<UpcomingObligation> GetNextPeriodicObligationSchedule(DateTime? asOf = null)
    {
        var date = (asOf ?? DateTime.Today).Date;
        // The five-year window does not create repeats: each recurring row yields at most one
        // entry, its next due date.
        return BuildPeriodicObligations(date, date.AddYears(5), date)
            .OrderBy(o => o.DueDate)
            .ThenBy(o => o.Item, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private IEnumerable<UpcomingObligation> UpcomingPeriodicObligations(DateTime asOf, DateTime? nextIncomeDate)
    {
        // When no income date can be resolved, the window falls back to one month, and the plan
        // marks that case as estimated.
        var windowEnd = nextIncomeDate ?? asOf.AddMonths(1);
        return BuildPeriodicObligations(asOf, windowEnd, asOf).OrderBy(o => o.DueDate).ThenBy(o => o.Item, StringComparer.OrdinalIgnoreCase);
    }

    private IEnumerable<UpcomingObligation> BuildPeriodicObligations(DateTime windowStart, DateTime windowEnd, DateTime asOf)
    {
        foreach (var row in ReadCsv("recurring.csv"))
        {
            // Only household, countable "Periodic Big Hit" rows are considered; income and other
            // types are skipped.
            if (!CountsForHouseholdCashFlow(row) || !string.Equals(row.GetValueOrDefault("Type", ""), "Periodic Big Hit", StringComparison.OrdinalIgnoreCase)) continue;
            var nextDue = ResolveNextRecurringDate(row, asOf);
            // Both window ends are inclusive and compared by date only.
            if (nextDue is null || nextDue.Value.Date < windowStart.Date || nextDue.Value.Date > windowEnd.Date) continue;
            var amount = ParseMoney(row.GetValueOrDefault("Amount"));
            var monthlySetAside = ParseMoney(row.GetValueOrDefault("Monthly Equivalent"));
            // A blank or zero Amount falls back to the Monthly Equivalent. If both are
            // non-positive, the row is left out entirely.
            if (amount <= 0m) amount = monthlySetAside;
            if (amount <= 0m) continue;
            yield return new UpcomingObligation
            {
                Item = row.GetValueOrDefault("Item", ""),
                Category = row.GetValueOrDefault("Category", ""),
                Owner = row.GetValueOrDefault("Owner", ""),
                DueDate = nextDue.Value.Date,
                Amount = amount,
                MonthlySetAside = monthlySetAside,
                SetAsideToDate = EstimateSetAsideToDate(row, asOf, nextDue.Value.Date, amount, monthlySetAside),
                Frequency = row.GetValueOrDefault("Frequency", ""),
                Notes = row.GetValueOrDefault("Notes", ""),
            };
        }
    }

    /// <summary>
    /// Picks the earliest resolved Income date on or after asOf. The Cast lets FirstOrDefault
    /// return null instead of DateTime.MinValue when there is none.
    /// </summary>
    private DateTime? NextRecurringIncomeDate(DateTime asOf)
    {
        return ReadCsv("recurring.csv")
            .Where(CountsForHouseholdCashFlow)
            .Where(r => string.Equals(r.GetValueOrDefault("Type", ""), "Income", StringComparison.OrdinalIgnoreCase))
            .Select(r => ResolveNextRecurringDate(r, asOf))
            .Where(d => d.HasValue)
            .Select(d => d!.Value.Date)
            .Where(d => d >= asOf.Date)
            .OrderBy(d => d)
            .Cast<DateTime?>()
            .FirstOrDefault();
    }

    private bool CountsForHouseholdCashFlow(IReadOnlyDictionary<string, string> row)
    {
        if (!RecurringCountsTowardTotals(row.GetValueOrDefault("Status", ""))) return false;
        // Any Owner containing "Business", in any case and anywhere in the text, keeps the row out
        // of household cash flow.
        return !row.GetValueOrDefault("Owner", "").Contains("Business", StringComparison.OrdinalIgnoreCase);
    }

    private DateTime? ResolveNextRecurringDate(IReadOnlyDictionary<string, string> row, DateTime asOf)
    {
        // Four spellings of the due-date column are tried in order, and the first one that parses
        // wins.
        var explicitDate = FirstParseableDate(
            row.GetValueOrDefault("NextDueDate", ""),
            row.GetValueOrDefault("Next Due Date", ""),
            row.GetValueOrDefault("DueDate", ""),
            row.GetValueOrDefault("Due Date", ""));
        if (explicitDate is not null)
        {
            var due = explicitDate.Value.Date;
            var monthStep = FrequencyMonths(row.GetValueOrDefault("Frequency", ""));
            // Rolls a past explicit due date forward by whole frequency steps until it reaches
            // asOf. For example, a quarterly date four months back moves forward twice, ending two
            // months ahead.
            while (due < asOf.Date && monthStep > 0)
            {
                due = due.AddMonths(monthStep);
            }
            return due;
        }

        var rawDay = row.GetValueOrDefault("Day / Date", "");
        var day = ParseDayOfMonth(rawDay);
        if (day is null)
        {
            return null;
        }

        // Without an explicit date, the day of month is tried in asOf's month and then the next
        // month if already past. Day 31 clamps to the month's last day, such as 30 or 28.
        var next = DateFromDayOfMonth(asOf.Year, asOf.Month, day.Value);
        if (next < asOf.Date)
        {
            next = DateFromDayOfMonth(asOf.AddMonths(1).Year, asOf.AddMonths(1).Month, day.Value);
        }
        return next;
    }

    private DateTime? FirstParseableDate(params string[] values)
    {
        foreach (var value in values)
        {
            var parsed = ParseDate(value);
            if (parsed is not null) return parsed.Value.Date;
        }
        return null;
    }

    private static DateTime DateFromDayOfMonth(int year, int month, int day)
    {
        return new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));
    }

    private static int FrequencyMonths(string frequency)
    {
        if (string.IsNullOrWhiteSpace(frequency)) return 1;
        // Hyphens and spaces are removed before matching, so "Semi-Annual" becomes "semiannual"
        // and gives 6. Blank or unrecognised values such as "weekly" count as 1.
        var normalized = frequency.Trim().ToLowerInvariant().Replace("-", "").Replace(" ", "");
        return normalized switch
        {
            "annual" or "yearly" => 12,
            "semiannual" => 6,
            "quarterly" => 3,
            "monthly" => 1,
            _ => 1,
        };
    }

    /// <summary>
    /// Estimates how much of a bill should already be saved, assuming saving began one frequency
    /// period before the due date.
    /// </summary>
    private static decimal EstimateSetAsideToDate(IReadOnlyDictionary<string, string> row, DateTime asOf, DateTime dueDate, decimal amount, decimal monthlySetAside)
    {
        var months = FrequencyMonths(row.GetValueOrDefault("Frequency", ""));
        if (months <= 0) months = 1;
        // With no monthly set-aside given, the bill is spread evenly: an annual 1200 gives 100 per
        // month.
        if (monthlySetAside <= 0m && amount > 0m) monthlySetAside = amount / months;
        var cycleStart = dueDate.AddMonths(-months);
        if (asOf.Date <= cycleStart.Date) return 0m;
        if (asOf.Date >= dueDate.Date) return amount;
        // Continuing that example, 5 whole months into the cycle gives 500. The result is capped
        // at the bill amount and is never negative.
        var elapsedMonths = WholeMonthsBetween(cycleStart, asOf.Date);
        return Math.Min(amount, Math.Max(0m, monthlySetAside * elapsedMonths));
    }

    private static int WholeMonthsBetween(DateTime start, DateTime end)
    {
        var months = ((end.Year - start.Year) * 12) + end.Month - start.Month;
        // A partial last month is not counted: from the 15th to the 10th four calendar months
        // later counts as 3.
        if (end.Day < start.Day) months--;
        return Math.Max(0, months);
    }
}
