/*
 * Converts card-perk CSV rows to CardPerk objects and back, normalizing the enumerated fields
 * against allowed lists. It sorts free-form autopay text into On, Manual or NotRecorded. It ranks
 * a card's urgency from its priority-tier text and its balance-transfer promo end date, and stores
 * the cash-flow reserve as one keyed row in a settings CSV. It builds the cash-after-expenses plan
 * from the cash-flow summary, upcoming obligations and debt targets. Planned debt funding links
 * recurring outflow rows to debt targets by exact comparison of labels, so
 * NormalizeDebtPaymentLabel must produce the same form both when labels are generated and when
 * rows are matched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Missing columns become empty strings, or whatever ParseMoney and ParseDate return for null.
    /// Value keeps the trimmed wording, while DollarValue is parsed from the same text, so a perk
    /// can carry both its description and an amount. An Added date that is missing or unparsed
    /// becomes DateTime.MinValue, and ToCardPerkRow turns that back into today's date.
    /// </summary>
    private CardPerk MapCardPerk(Dictionary<string, string> row, int id, DateTime asOf)
    {
        string valueText = row.GetValueOrDefault("Value", "");
        return new CardPerk
        {
            PerkId = id,
            CardName = row.GetValueOrDefault("Card Name", "").Trim(),
            Last4 = row.GetValueOrDefault("Last 4", "").Trim(),
            Type = NormalizeCardPerkValue(row.GetValueOrDefault("Type", ""), CardPerkTypes, "Benefit"),
            Title = row.GetValueOrDefault("Title", "").Trim(),
            Value = valueText.Trim(),
            DollarValue = ParseMoney(valueText),
            SpendRequired = ParseMoney(row.GetValueOrDefault("Spend Required")),
            SpendSoFar = ParseMoney(row.GetValueOrDefault("Spend So Far")),
            Deadline = ParseDate(row.GetValueOrDefault("Deadline")),
            Frequency = NormalizeCardPerkValue(row.GetValueOrDefault("Frequency", ""), CardPerkFrequencies, "OneTime"),
            ExpectedPost = ParseDate(row.GetValueOrDefault("Expected Post")),
            Posted = ParseDate(row.GetValueOrDefault("Posted")),
            Status = NormalizeCardPerkValue(row.GetValueOrDefault("Status", ""), CardPerkStatuses, "Active"),
            SourceNote = row.GetValueOrDefault("Source Note", "").Trim(),
            Added = ParseDate(row.GetValueOrDefault("Added")) ?? DateTime.MinValue,
            AsOf = asOf
        };
    }

    /// <summary>
    /// The new id is one above the floor that RecordIdFloor derives from the id store and the
    /// PerkId values already in the perks file. For example, a floor of 17 gives 18.
    /// </summary>
    private int NextCardPerkId() =>
        RecordIdFloor(CardPerkIdStore, RecordIdsIn(CardPerksFileName, "PerkId")) + 1;

    /// <summary>
    /// A row whose PerkId is missing or is not an invariant-culture integer never matches, so
    /// malformed rows are passed over instead of throwing.
    /// </summary>
    private static bool MatchesCardPerk(Dictionary<string, string> row, int perkId) =>
        int.TryParse(row.GetValueOrDefault("PerkId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowId)
        && rowId == perkId;

    private static Dictionary<string, string> ToCardPerkRow(CardPerk perk)
    {
        // DateTime.MinValue marks an unset date, so it is replaced with today's date and a written
        // row always carries a real Added date.
        var added = perk.Added == DateTime.MinValue ? DateTime.Today : perk.Added;
        // Enumerated fields are normalized again on write, so a value set in code outside the
        // allowed lists is saved as its default. Negative spend amounts are clamped to zero and
        // written with two decimals, so -5 becomes "0.00" and 1234.5 becomes "1234.50". Null dates
        // are written as empty strings.
        return new(StringComparer.OrdinalIgnoreCase)
        {
            ["PerkId"] = perk.PerkId.ToString(CultureInfo.InvariantCulture),
            ["Card Name"] = (perk.CardName ?? "").Trim(),
            ["Last 4"] = (perk.Last4 ?? "").Trim(),
            ["Type"] = NormalizeCardPerkValue(perk.Type, CardPerkTypes, "Benefit"),
            ["Title"] = (perk.Title ?? "").Trim(),
            ["Value"] = (perk.Value ?? "").Trim(),
            ["Spend Required"] = Math.Max(0m, perk.SpendRequired).ToString("0.00", CultureInfo.InvariantCulture),
            ["Spend So Far"] = Math.Max(0m, perk.SpendSoFar).ToString("0.00", CultureInfo.InvariantCulture),
            ["Deadline"] = perk.Deadline?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            ["Frequency"] = NormalizeCardPerkValue(perk.Frequency, CardPerkFrequencies, "OneTime"),
            ["Expected Post"] = perk.ExpectedPost?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            ["Posted"] = perk.Posted?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            ["Status"] = NormalizeCardPerkValue(perk.Status, CardPerkStatuses, "Active"),
            ["Source Note"] = (perk.SourceNote ?? "").Trim(),
            ["Added"] = added.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        };
    }

    private static string NormalizeCardPerkValue(string value, IReadOnlyCollection<string> allowed, string fallback)
    {
        var trimmed = (value ?? "").Trim();
        // Returns the allowed entry's own spelling rather than the input's: " benefit " matches
        // "Benefit" without regard to case and yields "Benefit". Null, blank and unknown values
        // yield the fallback.
        return allowed.FirstOrDefault(v => string.Equals(v, trimmed, StringComparison.OrdinalIgnoreCase)) ?? fallback;
    }

    /// <summary>
    /// Classifies the recorded autopay text. A bare affirmative means auto; negation and scheduling
    /// language deliberately surface as incomplete data rather than being guessed into money.
    /// </summary>
    public static AutopayState ParseAutopay(string? text)
    {
        // Blank input stops here, before any pattern work.
        if (string.IsNullOrWhiteSpace(text)) return AutopayState.NotRecorded;

        // Phrases such as "not the minimum payment" or "not min" are removed first, so their "not"
        // is not read later as negating autopay. "autopay, not the minimum" leaves only "autopay,"
        // for the checks that follow.
        var source = Regex.Replace(
            text,
            @"\bnot\s+(?:the\s+)?(?:minimum|min)(?:\s+(?:payment|amount))?\b",
            "",
            RegexOptions.IgnoreCase);
        // The named group negation can be captured before "manually", after "manually" or after
        // the verb. Any negated form, such as "not manually set up" or "enabled never manually",
        // sets this flag, and the flag gives NotRecorded unless a negative word or a negation tied
        // to auto returns Manual first.
        var ambiguousSetup = false;
        source = Regex.Replace(
            source,
            @"(?<negation>\b(?:not|no|never)\s+)?\b(?:manually\s+(?:(?<negation>not|no|never)\s+)?(?:enabled|activated|configured|set\s+up|turned\s+on)|(?:enabled|activated|configured|set\s+up|turned\s+on)\s+(?:(?<negation>not|no|never)\s+)?manually)\b",
            match =>
            {
                // The |= keeps the flag set once any match carried a negation. The matched phrase,
                // including its negation word, is removed either way, so the no/not loop below
                // never sees that word.
                ambiguousSetup |= match.Groups["negation"].Success;
                return "";
            },
            RegexOptions.IgnoreCase);

        // Any word that starts with "auto" counts, such as "autopay", "automatic", or the "auto"
        // left by splitting "auto-pay".
        static bool AutoWord(string word) => word.StartsWith("auto", StringComparison.OrdinalIgnoreCase);

        // Hyphens, underscores, slashes and punctuation all separate words, so "auto-pay" and
        // "auto_pay" both produce the word "auto".
        var words = source.Split(new[] { ' ', '\t', '-', '_', '/', ',', '.', '(', ')', ':', ';' },
            StringSplitOptions.RemoveEmptyEntries);
        // A word found in AutopayNegativeWords returns Manual at once, before any auto word is
        // weighed.
        if (words.Any(AutopayNegativeWords.Contains)) return AutopayState.Manual;
        var autoState = words.Any(AutoWord);

        var setupCheckbox = false;
        for (var i = 0; i < words.Length; i++)
        {
            if (!words[i].Equals("no", StringComparison.OrdinalIgnoreCase)
                && !words[i].Equals("not", StringComparison.OrdinalIgnoreCase)) continue;
            var next = i + 1 < words.Length ? words[i + 1] : "";
            var previous = i > 0 ? words[i - 1] : "";
            // && binds tighter than ||. A negation refers to auto when an auto word follows it
            // ("no autopay"), or when an auto word comes before it and it is the last word or is
            // followed by a positive word ("autopay: no"). It also refers to auto in "not on
            // auto", or when the text has any auto word and the next word is enabled, active, set
            // or configured.
            var referencesAuto = AutoWord(next)
                || AutoWord(previous) && (next.Length == 0 || AutopayPositiveWords.Contains(next))
                || next.Equals("on", StringComparison.OrdinalIgnoreCase) && i + 2 < words.Length && AutoWord(words[i + 2])
                || autoState && System.MemoryExtensions.Contains(
                    ["enabled", "active", "set", "configured"],
                    next,
                    StringComparer.OrdinalIgnoreCase);
            // A text made only of "no" also counts as Manual.
            if (referencesAuto || words.Length == 1 && words[i].Equals("no", StringComparison.OrdinalIgnoreCase))
                return AutopayState.Manual;
            // A negation that does not refer to auto, as in "not sure", only marks the data as
            // unclear.
            setupCheckbox = true;
        }
        // An unclear negation outweighs any auto word, so the result is NotRecorded rather than
        // On.
        if (ambiguousSetup || setupCheckbox) return AutopayState.NotRecorded;

        // Manual review/payment ADJECTIVES are contradictory with bare "auto" but otherwise
        // observed text. "manual user setup review" describes an individual account setup
        // expectation, not automatic recurring payment.
        var manual = false;
        // Matches "manual", "payment" and "review" or "request" in any of four word orders, for
        // example "manual payment review" or "requested payment manually".
        var setupReview = System.Text.RegularExpressions.Regex.IsMatch(source,
            @"\b(?:(?:manual|manually)\s+(?:payment|payments)\s+(?:review|reviewed|reviewing|request|requested|requesting)|(?:review|reviewed|reviewing|request|requested|requesting)\s+(?:payment|payments)\s+(?:manual|manually)|(?:payment|payments)\s+(?:manual|manually)\s+(?:review|reviewed|reviewing|request|requested|requesting)|(?:review|reviewed|reviewing|request|requested|requesting)\s+(?:manual|manually)\s+(?:payment|payments))\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        for (var i = 0; i < words.Length; i++)
        {
            if (!words[i].Equals("manual", StringComparison.OrdinalIgnoreCase)
                && !words[i].Equals("manually", StringComparison.OrdinalIgnoreCase)) continue;
            var next = i + 1 < words.Length ? words[i + 1] : "";
            var previous = i > 0 ? words[i - 1] : "";
            string[] paymentWords = ["payment", "payments", "pay", "paid", "paying"];
            // "manual" counts as a manual payment when it is the only word, when it is one of two
            // words alongside an auto word ("autopay manual"), or when it sits next to a payment
            // word. Any other use, such as "manual user setup review", is treated as setup
            // wording.
            if (words.Length == 1 || words.Length == 2 && autoState
                || System.MemoryExtensions.Contains(paymentWords, next, StringComparer.OrdinalIgnoreCase)
                || System.MemoryExtensions.Contains(paymentWords, previous, StringComparer.OrdinalIgnoreCase))
                manual = true;
            else
                setupReview = true;
        }

        // Setup-review wording is checked before the manual flag, so "manual payment review" gives
        // NotRecorded even though the loop also set manual.
        if (setupReview) return AutopayState.NotRecorded;
        if (manual) return AutopayState.Manual;
        if (autoState || words.Any(AutopayPositiveWords.Contains)) return AutopayState.On;
        return AutopayState.NotRecorded;
    }

    /// <summary>
    /// Tier text and promo date are classified on their own. The promo result wins only when its
    /// urgency casts to a larger integer, so on a tie the tier text is kept. A blank tier falls
    /// back to the promo result, which may be None with an empty label.
    /// </summary>
    public CardPriority GetCardPriority(IReadOnlyDictionary<string, string> card, DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        var tier = (card.GetValueOrDefault("Priority Tier") ?? "").Trim();
        var urgency = ClassifyPriorityTierText(tier);
        var promo = PromoPriority(card, today);

        if ((int)promo.Urgency > (int)urgency) return promo;
        return tier.Length > 0 ? new CardPriority(urgency, tier) : promo;
    }

    /// <summary>
    /// Checks run in order and ignore case: "URGENT" or "accruing" gives Urgent before "deadline"
    /// is tested, so "urgent deadline" is Urgent.
    /// </summary>
    public static CardUrgency ClassifyPriorityTierText(string? tier)
    {
        if (string.IsNullOrWhiteSpace(tier)) return CardUrgency.None;
        if (tier.Contains("URGENT", StringComparison.OrdinalIgnoreCase)
            || tier.Contains("accruing", StringComparison.OrdinalIgnoreCase)) return CardUrgency.Urgent;
        if (tier.Contains("deadline", StringComparison.OrdinalIgnoreCase)) return CardUrgency.Attention;
        return CardUrgency.None;
    }

    /// <summary>
    /// Computes a card's promo urgency from its promo end date alone. Cards without a
    /// carried balance or a promo end date never show a false "expired" cue.
    /// </summary>
    private CardPriority PromoPriority(IReadOnlyDictionary<string, string> card, DateTime today)
    {
        var none = new CardPriority(CardUrgency.None, "");
        // A balance at or below zero returns None at once, so a paid-off card never shows an
        // expired-promo cue.
        if (ParseMoney(card.GetValueOrDefault("Current Balance")) <= 0m) return none;

        var ends = ParseDate(card.GetValueOrDefault("BT Promo Ends"));
        if (ends is null) return none;

        // Uses dates only, so the time of day is ignored. For example, a promo ending on the 10th
        // seen on the 1st gives 9 days and "ending soon". The end day itself (0 days) is still
        // "ending soon", 59 days is Urgent, 60 to 119 days is Attention, and 120 or more is None.
        var days = (ends.Value.Date - today).TotalDays;
        if (days < 0) return new CardPriority(CardUrgency.Urgent, "URGENT — 0% promo ended");
        if (days < 60) return new CardPriority(CardUrgency.Urgent, "URGENT — 0% promo ending soon");
        if (days < 120) return new CardPriority(CardUrgency.Attention, "Promo deadline approaching");
        return none;
    }

    public decimal LoadCashFlowReserveAmount()
    {
        var row = ReadCsv(CashFlowSettingsFile)
            .FirstOrDefault(r => string.Equals(r.GetValueOrDefault("Key"), CashFlowReserveKey, StringComparison.OrdinalIgnoreCase));
        // With no saved row the reserve defaults to 300, and a saved negative value is clamped to
        // zero.
        if (row is null) return 300m;

        var value = ParseMoney(row.GetValueOrDefault("Value"));
        return Math.Max(0m, value);
    }

    /// <summary>
    /// Tells a saved reserve apart from the 300 default, which LoadCashFlowReserveAmount returns in
    /// both cases.
    /// </summary>
    public bool HasSavedCashFlowReserveAmount() => ReadCsv(CashFlowSettingsFile)
        .Any(r => string.Equals(r.GetValueOrDefault("Key"), CashFlowReserveKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The read, change and rewrite of the whole settings file all run inside the data write lock,
    /// so two saves that both take this lock cannot drop each other's rows.
    /// </summary>
    public void SaveCashFlowReserveAmount(decimal reserveAmount) => WithDataWriteLock(() =>
    {
        reserveAmount = SavedMoney.ToCents(Math.Max(0m, reserveAmount));
        // Rows with a blank Key are dropped here and so disappear when the file is rewritten.
        var rows = ReadCsv(CashFlowSettingsFile)
            .Where(r => !string.IsNullOrWhiteSpace(r.GetValueOrDefault("Key")))
            .ToList();

        var row = rows.FirstOrDefault(r => string.Equals(r.GetValueOrDefault("Key"), CashFlowReserveKey, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Key"] = CashFlowReserveKey,
                ["Value"] = "",
                ["Notes"] = "Monthly cash kept back before extra debt paydown"
            };
            rows.Add(row);
        }

        row["Value"] = reserveAmount.ToString("0.00", CultureInfo.InvariantCulture);
        // An existing reserve row that has no Notes column gets the default note.
        if (!row.ContainsKey("Notes"))
            row["Notes"] = "Monthly cash kept back before extra debt paydown";

        // Only the Key, Value and Notes columns are written, sorted by key without regard to case,
        // so any other column in the file is lost on save.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Key,Value,Notes");
        foreach (var r in rows.OrderBy(r => r.GetValueOrDefault("Key"), StringComparer.OrdinalIgnoreCase))
        {
            sb.Append(CsvEscape(r.GetValueOrDefault("Key", ""))).Append(',')
              .Append(CsvEscape(r.GetValueOrDefault("Value", ""))).Append(',')
              .AppendLine(CsvEscape(r.GetValueOrDefault("Notes", "")));
        }
        WriteDataText(CashFlowSettingsFile, sb.ToString());
    });

    public CashAfterExpensesPlan GetCashAfterExpensesPlan(decimal? reserveAmount = null, DateTime? asOf = null)
    {
        // An explicit reserve overrides the saved one, and both are clamped at zero.
        // FloorHorizonIsEstimated is true exactly when no next recurring income date was found.
        var today = (asOf ?? DateTime.Today).Date;
        var flow = GetCashFlowSummary();
        var reserve = Math.Max(0m, reserveAmount ?? LoadCashFlowReserveAmount());
        var nextIncomeDate = NextRecurringIncomeDate(today);
        var upcomingObligations = UpcomingPeriodicObligations(today, nextIncomeDate).ToList();
        var obligationFloor = upcomingObligations.Sum(o => o.Amount);
        var monthlyLeft = flow.MonthlyNet;
        var debtTargets = GetDebtPaydownTargets();

        var paydown = new CashAfterExpensesPlan
        {
            MonthlyIncome = flow.MonthlyIncome,
            MonthlyExpenses = flow.MonthlyTotalExpenses,
            CashLeftAfterExpenses = monthlyLeft,
            ReserveAmount = reserve,
            ObligationFloorAmount = obligationFloor,
            MonthlyVariableEstimate = flow.MonthlyVariable,
            PlannedDebtMinimums = PlannedDebtFunding(flow, debtTargets),
            NextIncomeDate = nextIncomeDate,
            FloorHorizonIsEstimated = nextIncomeDate is null,
            UpcomingObligations = upcomingObligations,
            DebtTargets = debtTargets
        };
        // Assigned after the object initializer, so MonthlyAllocation is read from a plan whose
        // other fields are already set.
        paydown.AvailableForExtraDebtPaydown = paydown.MonthlyAllocation.RoomToDirect;
        return paydown;
    }

    /// <summary>
    /// Each qualifying recurring outflow adds its monthly amount to the debt target it links to, in
    /// the escrow, principal or interest bucket, and each target is then capped. A target gives
    /// min(interest + min(principal, PrincipalMinimumPayment) + min(escrow, EscrowMinimumPayment),
    /// MinimumPayment), with each minimum clamped at zero. For example, interest 400, principal 300
    /// against a principal minimum of 250, and a minimum payment of 600 give min(650, 600) = 600.
    /// </summary>
    public decimal PlannedDebtFunding(CashFlowSummary summary, IReadOnlyList<DebtPaydownTarget> targets)
    {
        if (targets.Count == 0) return 0m;
        var interest = new decimal[targets.Count];
        var principal = new decimal[targets.Count];
        var escrow = new decimal[targets.Count];

        foreach (var row in summary.Rows)
        {
            // Only planned outflows that count toward totals and are not business-owned can fund
            // debt.
            if (!RecurringRowIsPlannedOutflow(row.GetValueOrDefault("Type", ""))) continue;
            if (!RecurringCountsTowardTotals(row.GetValueOrDefault("Status", ""))) continue;
            if (RecurringRowIsBusinessOwned(row.GetValueOrDefault("Owner", ""))) continue;

            var amount = ParseMoney(row.GetValueOrDefault("Monthly Equivalent"));
            if (amount <= 0m) continue;
            var target = LinkedDebtTargetIndex(
                row.GetValueOrDefault("Category", ""),
                row.GetValueOrDefault("Item", ""),
                targets);
            // Rows that link to no target or to more than one are left out.
            if (target < 0) continue;
            var paymentLabel = NormalizeDebtPaymentLabel(row.GetValueOrDefault("Item", ""));
            // Escrow labels are checked before principal labels, and any other linked label is
            // counted as interest.
            if (targets[target].EscrowPaymentLabels.Contains(paymentLabel, StringComparer.Ordinal))
                escrow[target] += amount;
            else if (targets[target].PrincipalPaymentLabels.Contains(paymentLabel, StringComparer.Ordinal))
                principal[target] += amount;
            else
                interest[target] += amount;
        }

        decimal funding = 0m;
        for (var i = 0; i < targets.Count; i++)
        {
            funding += Math.Min(
                interest[i]
                + Math.Min(principal[i], Math.Max(0m, targets[i].PrincipalMinimumPayment))
                + Math.Min(escrow[i], Math.Max(0m, targets[i].EscrowMinimumPayment)),
                Math.Max(0m, targets[i].MinimumPayment));
        }
        return funding;
    }

    public static int LinkedDebtTargetIndex(string category, string item,
        IReadOnlyList<DebtPaydownTarget> targets)
    {
        // A single canonical debt-payment label must not degrade into a guessed vendor link
        // when it contains a debt name. Multiple distinct accounts remain ambiguous.
        var paymentLabel = NormalizeDebtPaymentLabel(item);
        // A label with no letters or digits never links.
        if (paymentLabel.Length == 0) return -1;

        var matches = -1;
        for (var i = 0; i < targets.Count; i++)
        {
            if (!targets[i].PaymentLabels.Contains(paymentLabel, StringComparer.Ordinal)) continue;
            // A second matching target makes the label ambiguous, so -1 is returned even though a
            // first match was found.
            if (matches >= 0) return -1;
            matches = i;
        }
        return matches;
    }

    /// <summary>
    /// Canonical deterministic label comparison for explicitly linked obligations. Letters and
    /// digits are kept in lower case; every run of other characters becomes a single space.
    /// </summary>
    private static string NormalizeDebtPaymentLabel(string text)
    {
        // Works on runes, so a surrogate pair is handled as one character. A gap is written only
        // before a letter or digit and only after earlier output, so leading and trailing
        // separators vanish. For example, "  My--Card #1234 " becomes "my card 1234".
        if (string.IsNullOrEmpty(text)) return "";
        var normalized = new System.Text.StringBuilder(text.Length);
        var emittedWordGap = false;
        foreach (var rune in text.EnumerateRunes())
        {
            if (System.Text.Rune.IsLetter(rune) || System.Text.Rune.IsDigit(rune))
            {
                if (emittedWordGap && normalized.Length > 0) normalized.Append(' ');
                emittedWordGap = false;
                normalized.Append(
                    System.Text.Rune.ToLowerInvariant(rune).ToString());
            }
            else
            {
                emittedWordGap = true;
            }
        }
        return normalized.ToString();
    }

    /// <summary>
    /// The identities are the normalized name, the name without a trailing " card" or " credit
    /// card", each of these with the last four digits added, and the bare last four digits. Each
    /// identity yields nine phrasings. For example, "Travel Credit Card" with "1234" gives
    /// identities such as "travel" and "travel 1234", and labels such as "travel payment", "1234
    /// minimum" and "minimum payment for travel 1234". Loan labels are normalized and added as
    /// given.
    /// </summary>
    private static IReadOnlyList<string> DebtPaymentLabels(string name, string last4,
        params string[] loanPaymentLabels)
    {
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var plainName = NormalizeDebtPaymentLabel(name);
        if (IsDebtIdentity(plainName)) identities.Add(plainName);
        var noun = System.Text.RegularExpressions.Regex.Replace(plainName,
            "(?: credit)? card$", "");
        if (IsDebtIdentity(noun)) identities.Add(noun);
        var digits = (last4 ?? "").Trim();
        if (digits.Length == 4 && digits.All(char.IsDigit))
        {
            // ToArray takes a snapshot because adding to a HashSet while enumerating it throws.
            foreach (var base_ in identities.ToArray()) identities.Add(base_ + " " + digits);
            // A bare last-four is accepted only for this specific canonical debt account.
            identities.Add(digits);
        }
        var labels = new HashSet<string>(StringComparer.Ordinal);
        foreach (var identity in identities)
            foreach (var kind in new[] { "payment", "minimum", "minimum payment" })
            {
                labels.Add(identity + " " + kind);
                labels.Add(kind + " " + identity);
                labels.Add(kind + " for " + identity);
            }
        foreach (var label in loanPaymentLabels) labels.Add(NormalizeDebtPaymentLabel(label));
        return labels.ToArray();
    }

    /// <summary>
    /// Generic words like "card" or "payment" are refused as identities, so they cannot link
    /// unrelated rows.
    /// </summary>
    private static bool IsDebtIdentity(string text) =>
        text.Length > 0
        && text is not ("card" or "loan" or "bank" or "credit card" or "account" or "payment" or "minimum");

    private static string[] LoanKindPhrases(Loan loan)
    {
        // The type is lowercased. Any type containing "mortgage" gets the mortgage phrases, and
        // "mortgage escrow" is added only when EscrowMonthly is positive. Other types give, for
        // example, "student loan", "student payment" and "student loan payment" for "Student".
        var kind = (loan.LoanType ?? "").Trim().ToLowerInvariant();
        if (kind.Length == 0) return Array.Empty<string>();
        if (kind.Contains("mortgage"))
        {
            return loan.EscrowMonthly > 0m
                ? new[] { "mortgage", "mortgage payment", "mortgage principal interest", "mortgage principal and interest", "mortgage escrow" }
                : new[] { "mortgage", "mortgage payment", "mortgage principal interest", "mortgage principal and interest" };
        }
        var phrases = new List<string> { kind + " loan", kind + " payment", kind + " loan payment" };
        // Car and auto synonyms are added only for exactly "auto", "vehicle" or "car", after
        // lowercasing and trimming.
        if (kind == "auto" || kind == "vehicle" || kind == "car")
            phrases.AddRange(new[] { "car loan", "car payment", "car loan payment", "auto loan", "auto payment", "auto loan payment" });
        return phrases.ToArray();
    }

    public List<UpcomingObligation> GetUpcomingPeriodicObligations(DateTime? asOf = null)
    {
        // Uses the same next-income horizon as GetCashAfterExpensesPlan, so the list matches that
        // plan's obligation floor for the same date.
        var today = (asOf ?? DateTime.Today).Date;
        return UpcomingPeriodicObligations(today, NextRecurringIncomeDate(today)).ToList();
    }
}
