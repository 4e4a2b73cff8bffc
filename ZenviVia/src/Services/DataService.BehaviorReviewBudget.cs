/*
 * Scores each part of the household's data for a readiness report, and keeps the register that
 * stops record ids from being reused. Each static area builder gets its data already loaded as
 * arguments. It turns that data into counts and flags, picks a ReadinessStatus, and fills a
 * ReadinessArea with answer, summary, link, priority, evidence and improvement lists built by
 * Items and ImprovementItems. Safe and SafeList let a caller swap a failing read for a fallback
 * value. The register methods share one file: ReadRecordIdHighWaters parses and validates it,
 * RecordIdFloor and ReadRecordIdHighWater read from it, and RaiseRecordIdHighWater rewrites all of
 * it when a store's mark goes up.
 */
using ZenviVia.FinanceCore;
using System.Globalization;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Judges whether transaction history is deep and recent enough, using row count, distinct
    /// calendar months and the age of the newest row.
    /// </summary>
    private static ReadinessArea TransactionsArea(List<Transaction> transactions, DateTime today)
    {
        // Counts distinct calendar months, not the span between them, so rows in January and March
        // with none in February count as two months.
        int months = transactions.Select(t => new DateTime(t.Date.Year, t.Date.Month, 1)).Distinct().Count();
        DateTime? latest = transactions.Count == 0 ? null : transactions.Max(t => t.Date.Date);
        // An empty list gives a null latest date, so fresh is false. A newest row exactly 45 days
        // before today still counts as fresh.
        bool fresh = latest.HasValue && latest.Value >= today.AddDays(-45);
        // Strong needs all three tests. For example, 30 rows across January and February with the
        // latest 10 days ago is Strong, while the same 30 rows all in one month are only Partial.
        // Any rows at all lift the status above NeedsData.
        ReadinessStatus status = transactions.Count >= 25 && months >= 2 && fresh ? ReadinessStatus.Strong
            : transactions.Count > 0 ? ReadinessStatus.Partial : ReadinessStatus.NeedsData;
        return new ReadinessArea
        {
            Key = "transactions",
            Name = "Transactions and spending",
            Question = "Can BrimeMex explain where money is going?",
            Status = status,
            Answer = status == ReadinessStatus.Strong
                ? "Yes. There is enough recent transaction history for spending and recurring patterns."
                : transactions.Count > 0 ? "Partly. Some history is present, but trend confidence is still limited." : "Not yet. Import transaction history to unlock spending, cash-flow, and pattern reads.",
            Summary = transactions.Count > 0 ? $"{transactions.Count} transaction row(s) across {months} month(s); latest {latest:MMM d, yyyy}." : "No transactions imported yet.",
            Href = "/Import",
            ActionLabel = transactions.Count > 0 ? "Import more history" : "Import transactions",
            Priority = 30,
            Evidence = Items($"{transactions.Count} transaction row(s)", $"{months} month(s) represented", latest.HasValue ? $"Latest transaction {latest:MMM d, yyyy}" : "No latest transaction date"),
            Improvements = ImprovementItems(
                transactions.Count == 0, "Import at least one month of transactions.",
                transactions.Count > 0 && months < 2, "Import a second month so recurring and trend reads have shape.",
                transactions.Count > 0 && !fresh, "Import a recent export so the read reflects current behavior.")
        };
    }

    /// <summary>
    /// Rates the monthly committed picture from two independent signals: the cash-flow rollup and
    /// the subscriptions, whether tracked or detected.
    /// </summary>
    private static ReadinessArea CashFlowArea(CashFlowSummary cashFlow, SubscriptionSummary subscriptions)
    {
        // Any one of these is enough: rollup rows, positive monthly income or positive monthly
        // expenses.
        bool hasCashFlow = cashFlow.Rows.Count > 0 || cashFlow.MonthlyIncome > 0m || cashFlow.MonthlyTotalExpenses > 0m;
        bool hasSubscriptions = subscriptions.Active.Count > 0 || subscriptions.Detected.Count > 0;
        // Both signals give Strong, exactly one gives Partial, and neither gives NeedsData.
        ReadinessStatus status = hasCashFlow && hasSubscriptions ? ReadinessStatus.Strong
            : hasCashFlow || hasSubscriptions ? ReadinessStatus.Partial : ReadinessStatus.NeedsData;
        return new ReadinessArea
        {
            Key = "cash-flow",
            Name = "Cash flow and subscriptions",
            Question = "Can BrimeMex show what is already committed each month?",
            Status = status,
            Answer = status == ReadinessStatus.Strong ? "Yes. Cash-flow rows and subscription signals are present."
                : status == ReadinessStatus.Partial ? "Partly. One side of the monthly picture is started."
                : "Not yet. Add recurring cash flow or import transactions to detect it.",
            Summary = hasCashFlow
                ? $"Monthly net currently reads {cashFlow.MonthlyNet:C0}; {subscriptions.Active.Count} active subscription(s)."
                : $"{subscriptions.Active.Count} active subscription(s); no cash-flow rollup yet.",
            Href = hasCashFlow ? "/CashFlow" : "/Subscriptions",
            ActionLabel = hasCashFlow ? "Review cash flow" : "Track recurring items",
            Priority = 40,
            Evidence = Items(hasCashFlow ? "Cash-flow rows present" : "No cash-flow rows yet", $"{subscriptions.Active.Count} active subscription(s)", $"{subscriptions.Detected.Count} detected recurring pattern(s)"),
            Improvements = ImprovementItems(
                !hasCashFlow, "Add recurring income and bills, or import transactions so patterns can be detected.",
                !hasSubscriptions, "Track subscriptions and promos that can roll over.")
        };
    }

    /// <summary>
    /// Rates balance-transfer tracking from explicit BT rows, derived BT rows and a count of card
    /// promo signals supplied by the caller.
    /// </summary>
    private static ReadinessArea BalanceTransferArea(List<BalanceTransfer> bts, int promoCards)
    {
        // Any active derived row blocks Strong, even when every explicit row is complete. It also
        // triggers the suggestion to promote signals into explicit records.
        bool derivedActive = bts.Any(b => b.IsActive && b.IsDerived);
        var explicitActive = bts.Where(b => b.IsActive && !b.IsDerived).ToList();
        // A row is complete only when its promo end date is set past the default and both amount
        // and current balance are positive.
        int complete = explicitActive.Count(b => b.PromoEndDate > DateTime.MinValue && b.Amount > 0m && b.CurrentBalance > 0m);
        // The Optional test ignores derived rows, so active derived rows with no explicit rows and
        // no promo cards still read as Optional. Some examples: 2 explicit active rows, both
        // complete and nothing derived, give Strong; 1 of 2 complete gives Partial; no explicit
        // rows with 3 promo cards gives Partial.
        ReadinessStatus status = explicitActive.Count == 0 && promoCards == 0
            ? ReadinessStatus.Optional
            : explicitActive.Count > 0 && complete == explicitActive.Count && !derivedActive
                ? ReadinessStatus.Strong
                : explicitActive.Count > 0 || promoCards > 0 ? ReadinessStatus.Partial : ReadinessStatus.NeedsData;
        return new ReadinessArea
        {
            Key = "balance-transfers",
            Name = "Balance transfers",
            Question = "Can BrimeMex warn me before a 0% promo turns expensive?",
            Status = status,
            Answer = status == ReadinessStatus.Optional
                ? "No active BTs are tracked, which is fine if you do not use them."
                : status == ReadinessStatus.Strong ? "Yes. Active BTs have enough payoff and deadline data."
                : "Partly. A BT or promo signal exists, but some payoff details are missing.",
            Summary = explicitActive.Count > 0
                ? $"{explicitActive.Count} active BT(s); earliest promo end {explicitActive.Min(b => b.PromoEndDate):MMM d, yyyy}."
                : promoCards > 0 ? $"{promoCards} card promo signal(s) found; promote them to BT rows for full tracking." : "No active balance transfers.",
            Href = "/BalanceTransfers",
            ActionLabel = explicitActive.Count > 0 || promoCards > 0 ? "Review BTs" : "Add a BT if needed",
            Priority = 50,
            Evidence = Items($"{explicitActive.Count} active BT row(s)", $"{promoCards} card promo signal(s)", explicitActive.Count > 0 ? $"{complete}/{explicitActive.Count} active BTs have amount, balance, and promo end" : "No active BT payoff schedule needed"),
            Improvements = ImprovementItems(
                derivedActive || (explicitActive.Count == 0 && promoCards > 0), "Open Balance Transfers and promote promo-card signals into explicit BT records.",
                explicitActive.Count > 0 && complete < explicitActive.Count, "Fill in amount, current balance, transfer date, fee, and promo end for each active BT.")
        };
    }

    /// <summary>
    /// Rates retirement inputs on four tests: a spending target, birth dates, Social Security
    /// inputs that allow an estimate, and a balance base.
    /// </summary>
    private static ReadinessArea RetirementArea(RetirementInputs inputs, bool hasRetirementAccount)
    {
        bool hasSpending = inputs.AnnualSpendingToday > 0m;
        // A single household needs only the primary birth date. Otherwise the spouse's birth date
        // is required too.
        bool hasBirthDates = inputs.PrimaryBirthDate.HasValue && (inputs.IsSingle || inputs.SpouseBirthDate.HasValue);
        SocialSecurityInputAssessment socialSecurity = SocialSecurityInputValidation.Assess(inputs);
        // The Social Security verdict and its summary text both come from
        // SocialSecurityInputValidation.Assess. The summary is reused in the area's summary,
        // evidence and improvements.
        bool socialSecurityConfirmed = socialSecurity.CanEstimate;
        bool hasBalanceBase = hasRetirementAccount || inputs.StartingBalance > 0m;
        // Strong needs all four tests to pass. Partial needs only spending and a balance base, so
        // a spending target with no balance source stays NeedsData.
        ReadinessStatus status = hasSpending && hasBirthDates && socialSecurityConfirmed && hasBalanceBase
            ? ReadinessStatus.Strong
            : hasSpending && hasBalanceBase ? ReadinessStatus.Partial : ReadinessStatus.NeedsData;
        return new ReadinessArea
        {
            Key = "retirement",
            Name = "Retirement planning",
            Question = "Can BrimeMex reason about retirement with useful context?",
            Status = status,
            Answer = status == ReadinessStatus.Strong ? "Yes. The main retirement inputs are present."
                : status == ReadinessStatus.Partial
                    ? socialSecurityConfirmed
                        ? "Partly. The core is there, but birth dates are missing."
                        : "Retirement estimates are unavailable until the Social Security inputs are reviewed."
                : "Not yet. Retirement needs spending and retirement-account context first.",
            Summary = !hasSpending ? "No annual retirement spending target yet."
                : !socialSecurityConfirmed ? socialSecurity.Summary : $"Annual spending target is {inputs.AnnualSpendingToday:C0}; retirement base is {(hasBalanceBase ? "present" : "missing")}.",
            Href = "/Retirement",
            ActionLabel = "Review retirement inputs",
            Priority = 60,
            Evidence = Items(hasSpending ? "Annual spending target set" : "No annual spending target", hasBalanceBase ? "Retirement balance source present" : "No retirement balance source", hasBirthDates ? "Birth date(s) set" : "Birth date(s) missing", socialSecurityConfirmed ? "Social Security inputs confirmed, including any stated zero benefit" : socialSecurity.Summary),
            Improvements = ImprovementItems(!hasSpending, "Set annual retirement spending.", !hasBalanceBase, "Add retirement balances or accounts.", !hasBirthDates, "Add birth date(s) so RMD, Social Security, and timing logic use the right ages.", !socialSecurityConfirmed, socialSecurity.Summary)
        };
    }

    /// <summary>
    /// Compares the number of goals with how many of them have progress that can be measured.
    /// </summary>
    private static ReadinessArea GoalsArea(List<Goal> goals, List<GoalProgress> progress)
    {
        int active = goals.Count;
        // A progress row counts only when it reports itself measurable and its goal has a positive
        // target amount.
        int measurable = progress.Count(p => p.IsMeasurable && p.Goal.TargetAmount > 0m);
        // With no goals the area is Optional. For example, 3 goals with 2 measurable gives
        // Partial, and 3 of 3 gives Strong. Strong also needs at least one progress row.
        ReadinessStatus status = active == 0 ? ReadinessStatus.Optional : measurable == active && progress.Count > 0 ? ReadinessStatus.Strong : ReadinessStatus.Partial;
        return new ReadinessArea
        {
            Key = "goals",
            Name = "Goals",
            Question = "Can BrimeMex tell whether goals are moving?",
            Status = status,
            Answer = status == ReadinessStatus.Optional ? "No active goals yet. That is optional until you want progress tracking."
                : status == ReadinessStatus.Strong ? "Yes. Goals have targets and linked accounts with balances."
                : "Partly. Some goals need a target amount, a linked account, or a recorded balance on that account.",
            Summary = active == 0 ? "No active goals." : $"{active} active goal(s); {measurable} measurable against a target and a linked balance.",
            Href = "/Goals",
            ActionLabel = active == 0 ? "Add a goal" : "Review goals",
            Priority = 70,
            Evidence = Items($"{active} active goal(s)", $"{measurable} goal(s) whose progress can actually be measured", $"{progress.Count} progress row(s) computed"),
            Improvements = active == 0 ? Items("Add a goal when there is something specific you want to track.")
                : ImprovementItems(measurable < active, "Give each active goal a target amount and an account with a recorded balance, so progress has something to measure against.")
        };
    }

    /// <summary>
    /// Rates business tracking from account records, months of year-to-date activity and recurring
    /// rows.
    /// </summary>
    private static ReadinessArea BusinessArea(BusinessSummary business)
    {
        bool hasAccounts = business.Accounts.Count > 0;
        bool hasMonthly = business.YtdMonths > 0;
        bool hasRecurring = business.Recurring.Count > 0;
        // Having nothing at all is Optional. Strong needs accounts plus either monthly or
        // recurring data, so monthly data without accounts stays Partial.
        ReadinessStatus status = !hasAccounts && !hasMonthly && !hasRecurring ? ReadinessStatus.Optional
            : (hasAccounts && (hasMonthly || hasRecurring)) ? ReadinessStatus.Strong : ReadinessStatus.Partial;
        return new ReadinessArea
        {
            Key = "business",
            Name = "Business",
            Question = "Can BrimeMex help with a small-business monthly review?",
            Status = status,
            Answer = status == ReadinessStatus.Optional ? "No business data is tracked. That is fine for a personal-only household."
                : status == ReadinessStatus.Strong ? "Yes. Business accounts plus monthly or recurring data are present."
                : "Partly. Business tracking has started, but the monthly picture is thin.",
            Summary = hasAccounts ? $"{business.Accounts.Count} business account(s); {business.YtdMonths} YTD month(s); recurring net {business.RecurringNet:C0}/mo." : "No business account records.",
            Href = "/Business",
            ActionLabel = hasAccounts ? "Review business" : "Add business data if needed",
            Priority = 80,
            Evidence = Items($"{business.Accounts.Count} business account(s)", $"{business.YtdMonths} YTD business month(s)", $"{business.Recurring.Count} recurring business row(s)"),
            Improvements = status == ReadinessStatus.Optional ? Items("Skip this if the household does not use the business features.")
                : ImprovementItems(!hasAccounts, "Add business accounts.", !hasMonthly, "Import or enter business monthly activity.", !hasRecurring, "Add recurring business revenue and expenses.")
        };
    }

    /// <summary>
    /// Rates whether reports have history, from balance snapshots, open account count and
    /// transaction count.
    /// </summary>
    private static ReadinessArea ReportsArea(List<SnapshotRow> snapshots, int accountCount, int transactionCount)
    {
        // Snapshots still holding the default date are skipped. The rest are grouped by calendar
        // month, so two snapshots in one month count once.
        int balanceMonths = snapshots.Where(s => s.SnapshotDate > DateTime.MinValue).Select(s => new DateTime(s.SnapshotDate.Year, s.SnapshotDate.Month, 1)).Distinct().Count();
        // Strong needs at least two snapshot months and at least one transaction. Accounts alone
        // or transactions alone give only Partial.
        ReadinessStatus status = balanceMonths >= 2 && transactionCount > 0 ? ReadinessStatus.Strong : accountCount > 0 || transactionCount > 0 ? ReadinessStatus.Partial : ReadinessStatus.NeedsData;
        return new ReadinessArea
        {
            Key = "reports",
            Name = "Reports and history",
            Question = "Can BrimeMex produce useful reports instead of empty charts?",
            Status = status,
            Answer = status == ReadinessStatus.Strong ? "Yes. Reports have balance history and transaction context."
                : status == ReadinessStatus.Partial ? "Partly. Some reports work, but history is still thin."
                : "Not yet. Reports need accounts, balances, and imported transactions.",
            Summary = $"{balanceMonths} balance-history month(s); {transactionCount} transaction row(s).",
            Href = "/Reports",
            ActionLabel = status == ReadinessStatus.Strong ? "Open reports" : "Build report history",
            Priority = 90,
            Evidence = Items($"{balanceMonths} balance-history month(s)", $"{transactionCount} transaction row(s)", $"{accountCount} open account(s)"),
            Improvements = ImprovementItems(balanceMonths < 2, "Run Monthly Close for at least two months so trend reports have a line.", transactionCount == 0, "Import transactions to unlock spending and annual-summary reports.")
        };
    }

    /// <summary>
    /// True when the account's type or subtype equals any of the given names, ignoring case. With
    /// no names given it is false.
    /// </summary>
    private static bool IsAccountType(Account a, params string[] types)
        => types.Any(t => a.AccountType.Equals(t, StringComparison.OrdinalIgnoreCase) || a.AccountSubtype.Equals(t, StringComparison.OrdinalIgnoreCase));

    private static void AddArea(HouseholdReadinessReport report, ReadinessArea area) => report.Areas.Add(area);

    /// <summary>
    /// A null risk is dropped, so a caller can pass a check that returns null when nothing was
    /// found.
    /// </summary>
    private static void AddRisk(ExperienceFragilityReport report, ExperienceFragilityRisk? risk)
    {
        if (risk != null) report.Risks.Add(risk);
    }

    /// <summary>
    /// Drops null, empty and whitespace entries, so a conditional that yields an empty string
    /// simply leaves no line.
    /// </summary>
    private static List<string> Items(params string[] values) => values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();

    /// <summary>
    /// Takes arguments in pairs of a flag and then its text. Only texts whose flag is true are
    /// kept. For example, (true, "a", false, "b") gives ["a"].
    /// </summary>
    private static List<string> ImprovementItems(params object[] pairs)
    {
        var result = new List<string>();
        // Stepping by two while i + 1 is in range means a trailing argument with no partner is
        // ignored.
        for (int i = 0; i + 1 < pairs.Length; i += 2)
        {
            // A pair is skipped silently when its first element is not a bool or its second is not
            // a string.
            if (pairs[i] is bool add && add && pairs[i + 1] is string text) result.Add(text);
        }
        // When no pair applied, the list still holds one placeholder line rather than being empty.
        return result.Count > 0 ? result : Items("No immediate gap found for this area.");
    }

    /// <summary>
    /// Any exception thrown by read is swallowed and the fallback is returned, so the caller cannot
    /// tell a failure from a genuine fallback value.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch { return fallback; }
    }

    /// <summary>
    /// A fresh empty list is created on each call, even when the read succeeds.
    /// </summary>
    private static List<T> SafeList<T>(Func<List<T>> read)
        => Safe(read, new List<T>());

    // The largest id ever issued, per record store, kept in a small companion register rather
    // than inside the CSVs themselves: Store,HighestIdEverIssued. Rows can be deleted from the
    // stores, so the high-water mark is tracked apart from them and an id is never recycled.
    private Dictionary<string, int> ReadRecordIdHighWaters()
    {
        // The comparer is ordinal, so store names are case-sensitive keys.
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // Blank lines are dropped and the rest trimmed. When no lines remain, the result is an
        // empty dictionary, so every store reads as 0.
        var lines = ReadDataLines(RecordIdHighWaterFile).Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()).ToList();
        if (lines.Count == 0) return result;
        // Anything other than the exact header makes the register count as malformed, and it
        // throws instead of guessing.
        if (!string.Equals(lines[0], RecordIdHighWaterHeader, StringComparison.Ordinal)) throw MalformedRecordIdRegistry();
        foreach (string line in lines.Skip(1))
        {
            // The register rows are Store,HighestIdEverIssued.
            int comma = line.IndexOf(',');
            // Each of these rejects the line. A comma in first place means an empty store name.
            // NumberStyles.None refuses signs, so "-1" or "+3" fails while "42" passes. A store
            // already read is a duplicate.
            if (comma <= 0
                || !int.TryParse(line.Substring(comma + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int highWater)
                || result.ContainsKey(line.Substring(0, comma))) throw MalformedRecordIdRegistry();
            // The store name is everything before the first comma, taken as written. For example,
            // "Perks,42" maps Perks to 42.
            result[line.Substring(0, comma)] = highWater;
        }
        return result;
    }

    private static System.IO.InvalidDataException MalformedRecordIdRegistry()
        => new System.IO.InvalidDataException($"The record id registry ({RecordIdHighWaterFile}) is malformed. Restore it from backup before adding or removing a subscription, card perk or follow-through rule.");

    /// <summary>
    /// A store with no row in the register reads as 0.
    /// </summary>
    private int ReadRecordIdHighWater(string store)
        => ReadRecordIdHighWaters().GetValueOrDefault(store);

    /// <summary>
    /// Takes the larger of the live ids and the recorded mark; with no live ids the live side is 0.
    /// For example, live ids {3, 7} with a recorded 9 give 9.
    /// </summary>
    private int RecordIdFloor(string store, IEnumerable<int> liveIds)
        => Math.Max(liveIds.DefaultIfEmpty().Max(), ReadRecordIdHighWater(store));

    // Raising is upward-only: retiring a high id must not wind the mark backwards, which would
    // let the very next issue reuse it.
    private void RaiseRecordIdHighWater(string store, IEnumerable<int> ids)
    {
        // With no ids the default makes this 0, and the early return below then leaves the
        // register untouched.
        int highest = ids.DefaultIfEmpty().Max();
        if (highest <= 0) return;
        var all = ReadRecordIdHighWaters();
        // When the new mark is not above the recorded one, nothing is written. This keeps the mark
        // upward-only and avoids rewriting the file for nothing.
        if (highest <= all.GetValueOrDefault(store)) return;
        all[store] = highest;
        // The whole register is rebuilt from the header down, so every other store's entry is
        // carried over unchanged.
        var sb = new System.Text.StringBuilder();
        sb.Append(RecordIdHighWaterHeader).Append('\n');
        // Entries are sorted ordinally by store name, so the same contents always produce the same
        // file text.
        foreach (var (name, value) in all.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            sb.Append(name).Append(',').Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // The rebuilt text replaces the register through WriteDataText, and ReadRecordIdHighWaters
        // parses it back on the next call.
        WriteDataText(RecordIdHighWaterFile, sb.ToString());
    }

    // Every nonzero id currently present in a store's own id column.
    private IEnumerable<int> RecordIdsIn(string fileName, string column)
        => ReadCsv(fileName)
            .Select(row => int.TryParse(row.GetValueOrDefault(column), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : 0)
            .Where(id => id > 0);

    // Plain-English count for the removal page: "3 transactions", "1 transaction".
    private static string Counted(int count, string noun)
        => $"{count:N0} {noun}{(count == 1 ? "" : "s")}";

}
