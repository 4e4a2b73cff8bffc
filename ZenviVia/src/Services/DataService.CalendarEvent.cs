/*
 * Builds the dated event list for a calendar window from several file-backed sources, and holds
 * the day-of-month and payment-window parsers that the recurring-row section relies on.
 * GetCalendarEvents works through each source in turn, appends to one list, and sorts the list
 * once at the end. When a partner is in effect, cards and perks are kept only for that owner or
 * Joint, and loans are kept only for visible account ids. The tax and month-close sections appear
 * only when no partner is set. Household recurring rows take one of three scheduling paths, and
 * each path builds its SourceKey from a key made by RecurringObligationKeys.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

public partial class DataService
{
    // Calendar events inside the window: credit-card due dates, balance-transfer
    // promo ends, card perk deadlines, subscription promos, cancel-by dates and
    // renewals, loan maturities, estimated-tax deadlines, month-close reminders
    // and household recurring income and obligations.
    public List<CalendarEvent> GetCalendarEvents(
        DateTime monthStart, DateTime monthEnd, string? partnerShortName = null)
    {
        // The partner value is normalized before anything else, so every later blank-or-not check
        // sees the effective owner rather than the argument.
        partnerShortName = EffectivePartner(partnerShortName);
        var events = new List<CalendarEvent>();
        var today = DateTime.Today;
        // A null result means no account filter; the loan section tests for null before it
        // filters.
        var visibleAccountIds = VisibleAccountIdsForOwner(partnerShortName);

        // Monthly credit-card due dates inside the window. Balance text like
        // "$5,234" is parsed as a number so it can gate on positivity.
        foreach (var c in ReadCsv("credit-card-tracker.csv"))
        {
            // With a partner set, a card is kept only if its Owner equals that partner or is
            // Joint, ignoring case. With no partner, every card is kept.
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var cardOwner = c.GetValueOrDefault("Owner", "");
                if (!string.Equals(cardOwner, partnerShortName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(cardOwner, "Joint", StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            string raw = c.GetValueOrDefault("Payment Due Date", "");
            // Rows with a blank or unparseable due date give no events. Only the day of the parsed
            // date is used to schedule; its month and year matter only in the check below.
            if (string.IsNullOrWhiteSpace(raw) || !DateTime.TryParse(raw, out var due)) continue;
            decimal balance = ParseMoney(c.GetValueOrDefault("Current Balance"));
            // A zero, negative or unparsed balance suppresses the card for every month in the
            // window.
            if (balance <= 0) continue;
            string name = c.GetValueOrDefault("Card Name", "");
            string last4 = c.GetValueOrDefault("Last 4", "");
            string owner = c.GetValueOrDefault("Owner", "");
            decimal minPay = ParseMoney(c.GetValueOrDefault("Min Payment"));

            // Steps from the first of monthStart's month, so the first target can fall before a
            // mid-month monthStart; the range check below drops it.
            for (var m = new DateTime(monthStart.Year, monthStart.Month, 1); m <= monthEnd; m = m.AddMonths(1))
            {
                // Clamps the day to short months, so a card due on the 31st lands on the 30th in
                // April and on the 28th or 29th in February.
                int day = Math.Min(due.Day, DateTime.DaysInMonth(m.Year, m.Month));
                var target = new DateTime(m.Year, m.Month, day);
                if (target < monthStart || target > monthEnd) continue;
                // Example: today is Mar 10, the due date on file is Apr 15, and the window is Mar
                // 1 to May 31. Mar 15 is on or after today but before Apr 15, so it is skipped.
                // Apr 15 and May 15 are kept, and so would be a target earlier than today.
                if (due.Date > today && target >= today && target < due.Date) continue; // next due date on file is later

                events.Add(new()
                {
                    Date = target, Title = $"{name} ··{last4} due",
                    Detail = $"{balance:C0} balance · min {minPay:C0}",
                    Type = "payment", Href = "/Cards", Icon = "credit-card",
                    SourceKey = $"card-payment:{owner}:{name}:{last4}:{target:yyyy-MM}",
                });
            }
        }

        // Balance-transfer promo APRs that end during the window.
        const string planFile = "balance-transfers.csv";
        // Passed unchanged to LoadBalanceTransfers as its second argument.
        bool planShared = false;
        foreach (var plan in LoadBalanceTransfers(planFile, planShared))
        {
            // Only promos whose end date is inside the inclusive window bounds produce an event.
            if (plan.PromoEndDate >= monthStart && plan.PromoEndDate <= monthEnd)
            {
                events.Add(new()
                {
                    Date = plan.PromoEndDate,
                    Title = "BT promo ends — " + plan.ToCardName + " ··" + plan.ToCardLast4,
                    Detail = $"{plan.CurrentBalance:C0} would start accruing at {plan.PostPromoAPR:0.##}%",
                    Type = "promo", Href = "/BalanceTransfers", Icon = "alert-triangle",
                    SourceKey = $"bt-promo:{plan.BTId}",
                });
            }
        }

        // Perk deadlines and expected posting dates for the owner-visible cards.
        // Benefits and inactive perks are excluded.
        var partnerCardKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The card file is read again here. These rows build the owner key set and are also handed
        // to the link lookup for each perk.
        var calendarCardRows = ReadCsv("credit-card-tracker.csv");
        foreach (var card in calendarCardRows)
        {
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var owner = card.GetValueOrDefault("Owner", "");
                if (!string.Equals(owner, partnerShortName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(owner, "Joint", StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            // With no partner, the set still fills with every card, but it is never consulted,
            // because the filter below only runs when a partner is set.
            partnerCardKeys.Add(CardPerk.MakeCardKey(
                card.GetValueOrDefault("Card Name", ""),
                card.GetValueOrDefault("Last 4", "")));
        }
        foreach (var plan in LoadCardPerks(today))
        {
            // Inactive perks and benefits give neither a deadline event nor an expected-post
            // event.
            if (!plan.IsActive || plan.IsBenefit) continue;
            if (!string.IsNullOrWhiteSpace(partnerShortName) && !partnerCardKeys.Contains(plan.CardKey)) continue;
            var cardName = string.IsNullOrWhiteSpace(plan.Last4)
                ? plan.CardName : $"{plan.CardName} ··{plan.Last4}";
            // The link is resolved against all card rows, not only the partner's, so a perk on a
            // Joint card still gets its card link.
            var cardHref = CardPanelLinks.HrefForIdentity(calendarCardRows, plan.CardName, plan.Last4);

            if (plan.Deadline is { } due && due >= monthStart && due <= monthEnd)
            {
                // Spend-based perks show progress. Other perks show "Value · Type", or the type
                // alone when the value is blank.
                string detail = plan.SpendRequired > 0
                    ? $"{plan.SpendSoFar:C0} of {plan.SpendRequired:C0} logged · {plan.SpendRemaining:C0} left"
                    : string.IsNullOrWhiteSpace(plan.Value) ? plan.Type : $"{plan.Value} · {plan.Type}";
                events.Add(new()
                {
                    Date = due, Title = $"{plan.Title} deadline — {cardName}", Detail = detail,
                    Type = "promo", Href = cardHref, Icon = "calendar",
                    SourceKey = $"perk-deadline:{plan.PerkId}",
                });
            }

            // The expected-post event disappears once the perk is marked posted, even if the date
            // is still in the window.
            if (plan.ExpectedPost is { } expectedPost
                && !plan.IsPosted
                && expectedPost >= monthStart
                && expectedPost <= monthEnd)
            {
                events.Add(new()
                {
                    Date = expectedPost, Title = $"{plan.Title} expected post — {cardName}",
                    Detail = "Expected posting date saved for statement review.",
                    Type = "promo", Href = cardHref, Icon = "receipt",
                    SourceKey = $"perk-expected-post:{plan.PerkId}",
                });
            }
        }

        // Subscription events for active subscriptions: the promo end with its
        // post-promo price, the user's own cancel-by date, and each renewal at
        // the amount it will be billed.
        foreach (var subscription in LoadSubscriptions())
        {
            // Any status other than "Active" (ignoring case) skips the promo, cancel-by and
            // renewal events together.
            if (!string.Equals(subscription.Status, "Active", StringComparison.OrdinalIgnoreCase))
                continue;

            if (subscription.PromoEndDate is { } promoEnd && promoEnd >= monthStart && promoEnd <= monthEnd)
            {
                // When no promo price is recorded, the detail says so instead of showing a "Was"
                // amount.
                events.Add(new()
                {
                    Date = promoEnd,
                    Title = $"{subscription.Merchant} rolls to {subscription.PostPromoPrice:C2}",
                    Detail = subscription.PromoPrice is { } wasPrice
                        ? $"Was {wasPrice:C2}, becomes {subscription.PostPromoPrice:C2}/{subscription.BillingCycle.ToLowerInvariant()}"
                        : $"Becomes {subscription.PostPromoPrice:C2}/{subscription.BillingCycle.ToLowerInvariant()} (promo price not recorded)",
                    Type = "promo", Href = "/Subscriptions", Icon = "calendar",
                    SourceKey = $"sub-promo:{subscription.SubscriptionId}",
                });
            }

            if (subscription.CancelByDate is { } cancelBy && cancelBy >= monthStart && cancelBy <= monthEnd)
            {
                events.Add(new()
                {
                    Date = cancelBy, Title = $"Cancel-by — {subscription.Merchant}",
                    Detail = "Your self-set deadline to decide on this subscription.",
                    Type = "cancel", Href = "/Subscriptions", Icon = "ban",
                    SourceKey = $"sub-cancel:{subscription.SubscriptionId}",
                });
            }

            // The cycle value goes into SourceKey, so several renewals of one subscription inside
            // the window keep distinct keys.
            foreach (var (cycle, renewDate) in subscription.RenewalsBetween(monthStart, monthEnd))
            {
                // A null renewal price yields the "promo price not recorded" text instead of an
                // amount.
                var renewPrice = subscription.RenewalPriceOn(renewDate);
                events.Add(new()
                {
                    Date = renewDate, Title = $"{subscription.Merchant} renews",
                    Detail = renewPrice is { } amount
                        ? $"{subscription.RenewalCycleTitle} renewal · {amount:C2}"
                        : $"{subscription.RenewalCycleTitle} renewal (promo price not recorded)",
                    Type = "renewal", Href = "/Subscriptions", Icon = "refresh",
                    SourceKey = $"sub-renewal:{subscription.SubscriptionId}:{cycle}",
                });
            }
        }

        // Open loans whose maturity date falls inside the window.
        foreach (var open in LoadOpenLoans())
        {
            var loan = open.Loan;
            // Loans are filtered by account id only when a visible set exists.
            if (visibleAccountIds is not null && !visibleAccountIds.Contains(loan.AccountId)) continue;
            // Loans with no maturity date never appear on the calendar.
            if (loan.MaturityDate is not { } maturityDate) continue;

            // The window test uses the stated maturity date, before any projection. A loan whose
            // projected payoff falls in the window while its maturity falls outside gives no
            // event.
            if (maturityDate < monthStart || maturityDate > monthEnd) continue;

            // The maturity date lenders frequently publish is a
            // prepayment-extended legal cap, not the schedule the loan
            // actually pays down on — for example, a mortgage with a 2055
            // legal maturity whose minimum payments fully amortize the
            // balance by Aug 2035. In that case the event shows the actual
            // payoff month (and notes the balloon it lands on), not the
            // cap, so the calendar stays consistent with Loans.
            var actualPayoffRow = ProjectLoanPayoff(
                    loan, open.BalanceOwed, open.LatestBalance.AsOfDate, today)
                .Schedule.LastOrDefault();
            // The last schedule row picks the wording. A balloon row names the balloon amount. A
            // last row in a different month than maturity reports the earlier payoff month. A last
            // row in the same month reads as the final payment. An empty schedule falls back to
            // plain maturity text.
            string detail;
            if (actualPayoffRow is not null)
            {
                if (actualPayoffRow.IsBalloon)
                    detail = $"Balloon payment of {actualPayoffRow.Payment:C0} projected · {loan.MonthlyPayment:C0}/mo P&I until then";
                else if (actualPayoffRow.Date.Year != maturityDate.Year
                         || actualPayoffRow.Date.Month != maturityDate.Month)
                    detail = $"Projected paid off {actualPayoffRow.Date:MMM yyyy}, before maturity · {loan.MonthlyPayment:C0}/mo P&I";
                else
                    detail = $"Final scheduled payment · {loan.MonthlyPayment:C0}/mo P&I";
            }
            else
                detail = $"Loan matures · {loan.MonthlyPayment:C0}/mo P&I";
            // The event stays dated at the stated maturity date; the projected payoff month
            // appears only in the detail text.
            events.Add(new()
            {
                Date = maturityDate,
                Title = $"{open.Account.AccountName} matures",
                Detail = detail,
                Type = "maturity", Href = "/Loans", Icon = "building-bank",
                SourceKey = $"loan-maturity:{loan.AccountId}",
            });
        }

        // Tax deadlines show only on the household calendar and only when quarterly estimated
        // payments are flagged as paid.
        if (string.IsNullOrWhiteSpace(partnerShortName) && PaysQuarterlyEstimatedTaxes())
        {
            // Quarterly deadlines from the year before the window (its Q4 falls
            // in January) through the window's last year
            for (int year = monthStart.Year - 1; year <= monthEnd.Year; year++)
            {
                // Any deadline outside the window is dropped, so scanning an extra year adds no
                // events beyond those that fall inside.
                foreach (var (q, deadline) in GetQuarterlyEstimatedTaxDeadlines(year))
                {
                    if (deadline < monthStart || deadline > monthEnd) continue;
                    // Example: for a January 2025 window, the Q4 deadline from year 2024 is
                    // labeled "Q4 prev", while its SourceKey stays "tax:2024:Q4".
                    string label = (q == "Q4" && year < monthStart.Year) ? "Q4 prev" : q;
                    events.Add(new()
                    {
                        Date = deadline, Title = $"{label} estimated tax due",
                        Detail = "Federal 1040-ES quarterly estimated tax payment deadline. Also confirm state if required.",
                        Type = "tax", Href = "/Business", Icon = "receipt",
                        SourceKey = $"tax:{year}:{q}",
                    });
                }
            }
        }

        // End-of-month reconciliation reminder for each month in the window,
        // shown only on the household (non-partner) calendar.
        if (string.IsNullOrWhiteSpace(partnerShortName))
        {
            for (var m = new DateTime(monthStart.Year, monthStart.Month, 1); m <= monthEnd; m = m.AddMonths(1))
            {
                // Targets the last calendar day of each month. A monthEnd before that day drops
                // the final month's reminder through the check below.
                var target = new DateTime(m.Year, m.Month, DateTime.DaysInMonth(m.Year, m.Month));
                if (target < monthStart || target > monthEnd) continue;
                events.Add(new()
                {
                    Date = target, Title = "Monthly close reminder",
                    Detail = "Snapshot balances for the month so trend charts have data.",
                    Type = "close", Href = "/MonthlyClose", Icon = "chart-bar",
                    SourceKey = $"month-close:{m:yyyy-MM}",
                });
            }
        }

        // Household recurring income and obligations.
        var personalRows = ReadCsv(PersonalRecurringFile);
        // The keys array runs parallel to the rows, so it must be indexed by the same rowIndex and
        // not by a filtered position.
        var obligationKeys = RecurringObligationKeys(personalRows);
        for (int rowIndex = 0; rowIndex < personalRows.Count; rowIndex++)
        {
            var row = personalRows[rowIndex];
            var obligationKey = obligationKeys[rowIndex];
            string item = row.GetValueOrDefault("Item", "");
            string type = row.GetValueOrDefault("Type", "");
            // Rows that don't count toward household cash flow are skipped before any scheduling
            // path is chosen.
            if (!CountsForHouseholdCashFlow(row)) continue;
            // Explicit anchor takes precedence over the old window-based recurring scan
            var explicitDate = ExplicitRecurringDueDate(row);
            // This path handles every type except Periodic Big Hit when the row has an explicit
            // anchor date, and it always ends in continue.
            if (!type.Equals("Periodic Big Hit", StringComparison.OrdinalIgnoreCase) && explicitDate.HasValue)
            {
                bool isIncomeEntry = type.Equals("Income", StringComparison.OrdinalIgnoreCase);
                DateTime? occ = ResolveNextRecurringDate(row, monthStart, isIncomeEntry);
                decimal amt = ParseMoney(row.GetValueOrDefault("Amount"));
                string freq = row.GetValueOrDefault("Frequency", "");
                // With no Amount, the per-occurrence amount is rebuilt from the monthly figure.
                // Example: a Monthly Equivalent of 50, with PerYear returning 4, gives 50 × 12 / 4
                // = 150.
                if (amt <= 0)
                    amt = ParseMoney(row.GetValueOrDefault("Monthly Equivalent")) * 12 / RecurrenceFrequency.PerYear(freq);
                // A positive amount below one cent is shown as "< $0.01"-style text rather than
                // rounding to zero.
                string amtText = amt > 0 && amt < 0.01M
                    ? $"< {0.01M:C2}"
                    : $"{Math.Round(amt, 2, MidpointRounding.AwayFromZero):C2}";
                // A nonzero day count steps by days from each occurrence. Zero switches to
                // stepping by months from the explicit anchor.
                int incrementDays = RecurrenceFrequency.DaysBetween(freq);
                int monthsPerOccurrence = FrequencyMonths(freq);
                int occurrenceStep = 0;
                // Finds the first anchor multiple at or after the first occurrence, so later dates
                // count from the anchor and not from a clamped date. Example: a monthly anchor of
                // Jan 31 gives Feb 28 and then Mar 31, rather than Mar 28.
                while (occ.HasValue && incrementDays == 0
                       && explicitDate.Value.AddMonths(occurrenceStep * monthsPerOccurrence) < occ.Value)
                    occurrenceStep++;
                // Emits occurrences until one passes monthEnd. A zero or negative amount emits
                // nothing.
                while (occ.HasValue && occ.Value <= monthEnd && amt > 0)
                {
                    DateTime due = occ.Value;
                    events.Add(new()
                    {
                        Date = due, Title = item,
                        Detail = (isIncomeEntry ? "+" : "−") + amtText + " · " + type,
                        Type = isIncomeEntry ? "income" : "info", Href = "/CashFlow",
                        Icon = isIncomeEntry ? "cash" : "coin",
                        SourceKey = $"recurring:{obligationKey}:{due:yyyy-MM-dd}",
                        RecurringType = type.Trim(),
                    });
                    // The pre-increment moves occurrenceStep past the date just emitted before
                    // computing the next anchor multiple.
                    occ = incrementDays > 0
                        ? due.AddDays(incrementDays)
                        : explicitDate.Value.AddMonths(++occurrenceStep * monthsPerOccurrence);
                }
                continue;
            }
            if (type.Equals("Periodic Big Hit", StringComparison.OrdinalIgnoreCase))
            {
                // The periodic path resolves its first date with the non-income flag regardless of
                // the row's other fields.
                var due = ResolveNextRecurringDate(row, monthStart, false);
                // The window is null whenever the row has an explicit date, so explicit-date rows
                // never produce early-reminder events.
                var window = ParseNewObligationWindow(row);
                decimal paymentAmount = ParseMoney(row.GetValueOrDefault("Amount"));
                decimal monthlyAmount = ParseMoney(row.GetValueOrDefault("Monthly Equivalent"));
                // Falls back to the monthly figure as-is; unlike the explicit path above, it is
                // not annualized.
                if (paymentAmount <= 0) paymentAmount = monthlyAmount;
                if (due.HasValue && paymentAmount > 0)
                {
                    string dayText = row.GetValueOrDefault("Day / Date", "");
                    // A day window counts only when there is no explicit date. Such rows step
                    // every month and are re-anchored to the window's first day.
                    bool dayWindow = !explicitDate.HasValue && RecurringDayWindowPattern.IsMatch(dayText);
                    int increment = dayWindow ? 1
                        : FrequencyMonths(row.GetValueOrDefault("Frequency", ""));
                    RecurringDay? anchorDay = dayWindow ? ParseObligationDayOfMonth(dayText) : null;
                    DateTime requestedDate = due.Value.Date;
                    // Day stepping applies only to explicit-date rows. Other rows step by months.
                    int daysPerStep = explicitDate.HasValue
                        ? RecurrenceFrequency.DaysBetween(row.GetValueOrDefault("Frequency", ""))
                        : 0;
                    int scheduledStep = 0;
                    // Aligns to the anchor in the same way as the explicit path above. Math.Max
                    // keeps the step at least one month.
                    while (explicitDate.HasValue && daysPerStep == 0
                           && explicitDate.Value.AddMonths(scheduledStep * Math.Max(1, increment)) < requestedDate)
                        scheduledStep++;
                    // Dates before monthStart still advance the loop, but no event is added until
                    // a date reaches the window.
                    while (requestedDate <= monthEnd)
                    {
                        var remainingDate = requestedDate;
                        if (remainingDate >= monthStart)
                        {
                            // The set-aside note appears only when a positive monthly figure
                            // exists.
                            string saving = monthlyAmount > 0 ? $" · {monthlyAmount:C0}/mo set aside" : "";
                            events.Add(new()
                            {
                                Date = remainingDate, Title = item,
                                Detail = window is not null
                                    ? $"Early reminder · {paymentAmount:C0} payment window: {row.GetValueOrDefault("Day / Date", "")}{saving}"
                                    : $"{paymentAmount:C0} due{saving}",
                                Type = "payment", IsEarlyReminder = window is not null,
                                Href = "/CashFlow", Icon = "coin",
                                SourceKey = $"recurring-periodic:{obligationKey}:{remainingDate:yyyy-MM-dd}",
                                RecurringType = type.Trim(),
                            });
                        }
                        // Three stepping modes, in order of precedence: fixed days, multiples of
                        // months from the explicit anchor, or months from the last date, snapped
                        // to the window's first day when there is one.
                        if (daysPerStep > 0)
                            requestedDate = remainingDate.AddDays(daysPerStep);
                        else if (explicitDate.HasValue)
                            requestedDate = explicitDate.Value.AddMonths(++scheduledStep * Math.Max(1, increment));
                        else
                        {
                            var nextMonth = remainingDate.AddMonths(Math.Max(1, increment));
                            // DateIn re-applies the anchored day to the next month, so the day
                            // does not stay stuck at a short month's clamped value.
                            requestedDate = anchorDay is { } clampedDay
                                ? clampedDay.DateIn(nextMonth.Year, nextMonth.Month)
                                : nextMonth;
                        }
                    }
                    // This continue runs only when a due date and a positive amount exist.
                    // Otherwise a Periodic Big Hit row falls through to the plain monthly path
                    // below.
                    continue;
                }
            }

            string day = row.GetValueOrDefault("Day / Date", "");
            bool isIncome = type.Equals("Income", StringComparison.OrdinalIgnoreCase);
            // Rows repeating less often than monthly are skipped here unless their Day / Date is a
            // day window.
            if (FrequencyMonths(row.GetValueOrDefault("Frequency", "")) > 1
                && !RecurringDayWindowPattern.IsMatch(day)) continue;
            // Income rows with a day window yield null and are skipped. Obligation rows with a
            // window anchor on the window's first day.
            RecurringDay? recurringDay = isIncome ? ParseIncomeDayOfMonth(day) : ParseObligationDayOfMonth(day);
            if (!recurringDay.HasValue) continue;
            // This path always shows the monthly figure and ignores Amount.
            decimal amount = ParseMoney(row.GetValueOrDefault("Monthly Equivalent"));
            if (amount <= 0) continue;
            string icon = isIncome ? "cash" : "coin";
            string accent = isIncome ? "income" : "info";
            for (var m = new DateTime(monthStart.Year, monthStart.Month, 1); m <= monthEnd; m = m.AddMonths(1))
            {
                // One event per month in the window, keyed by year and month so the key repeats
                // only if a row is listed twice.
                var target = recurringDay.Value.DateIn(m.Year, m.Month);
                if (target < monthStart || target > monthEnd) continue;
                events.Add(new()
                {
                    Date = target, Title = item,
                    Detail = (isIncome ? "+" : "−") + $"{amount:C0}/mo · {type}",
                    Type = accent, Href = "/CashFlow", Icon = icon,
                    SourceKey = $"recurring:{obligationKey}:{target:yyyy-MM}",
                    RecurringType = type.Trim(),
                });
            }
        }

        // LINQ ordering is stable, so events sharing a date and type keep the order in which the
        // sections above added them.
        return events.OrderBy(e => e.Date).ThenBy(e => e.Type, StringComparer.Ordinal).ToList();
    }

    // Household obligations need rotation keys that survive insertions and
    // edits. Repeated non-identity fields remain distinct, while older exact
    // duplicates receive positional suffixes and therefore preserve their
    // existing edit anchors.
    private static string[] RecurringObligationKeys(
        IReadOnlyList<Dictionary<string, string>> rows)
    {
        var duplicateCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var keys = new string[rows.Count];
        for (int index = 0; index < rows.Count; index++)
        {
            // The identity is the trimmed values of the identity columns joined with the
            // unit-separator character, which ordinary cell text is unlikely to contain.
            string identity = string.Join('\u001F', RecurringIdentityColumns
                .Select(column => rows[index].GetValueOrDefault(column, "").Trim()));
            // Example: rows A, B and A', where A' has the same identity as A, get keys ending #0,
            // #0 and #1, in file order.
            int ordinal = duplicateCounts.TryGetValue(identity, out int previous)
                ? previous + 1 : 0;
            duplicateCounts[identity] = ordinal;
            keys[index] = $"{identity}\u001F#{ordinal}";
        }
        return keys;
    }

    // A last-day phrase maps to LastDayOfMonth. Otherwise the first one- or
    // two-digit number is a fixed day (1-31); without a number, a definite
    // ordinal phrase is tried.
    private static RecurringDay? ParseDayOfMonth(string s)
    {
        // A blank input is treated as having no day.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // A last-day phrase is checked first, so it wins over any number that appears in the same
        // text.
        if (LastDayOfMonthPattern.IsMatch(s)) return RecurringDay.LastDayOfMonth;
        // Word boundaries mean a number followed directly by letters, such as "15th", does not
        // match here and is left to the ordinal pattern. Three-digit numbers never match.
        var match = System.Text.RegularExpressions.Regex.Match(s, @"\b(\d{1,2})\b");
        if (match.Success)
        {
            // A standalone number outside 1–31, such as 45, returns null without trying the
            // ordinal pattern.
            return int.TryParse(match.Groups[1].Value, out var day)
                   && day is >= 1 and <= 31
                   ? RecurringDay.OnDay(day) : null;
        }

        // Reached only when no standalone number is present at all.
        return ParseSingleOrdinalDay(s);
    }

    // A definite ordinal phrase anchors a fixed day of the month.
    private static RecurringDay? ParseSingleOrdinalDay(string s)
    {
        var match = DefiniteOrdinalDayPattern.Match(s);
        if (!match.Success) return null;
        // Group 1 of the ordinal pattern must parse to a day from 1 to 31; anything else gives
        // null.
        return int.TryParse(match.Groups[1].Value, out var singleDay)
               && singleDay is >= 1 and <= 31
            ? RecurringDay.OnDay(singleDay)
            : null;
    }

    /// <summary>
    /// Window text yields null here, and the plain monthly path then skips that income row. All
    /// other text is parsed as a single day.
    /// </summary>
    private static RecurringDay? ParseIncomeDayOfMonth(string s)
    {
        // Day windows describe more than one date in a month, while this
        // structured value represents one monthly crossing.
        if (!string.IsNullOrWhiteSpace(s) && RecurringDayWindowPattern.IsMatch(s))
            return null;
        return ParseDayOfMonth(s);
    }

    /// <summary>
    /// An exact single day takes precedence. Only when none is found does a valid window supply its
    /// first day.
    /// </summary>
    private static RecurringDay? ParseObligationDayOfMonth(string s)
    {
        if (ParseDayOfMonth(s) is { } anchor) return anchor;
        if (string.IsNullOrWhiteSpace(s)) return null;

        // A payment-date range such as 10th-13th anchors on its first day.
        return ParseNewObligationWindow(s) is { } window ? window.Start : null;
    }

    /// <summary>
    /// Returns a first and last day only when the whole text is a window. Any text that
    /// ParseDayOfMonth accepts is treated as one day instead.
    /// </summary>
    private static RecurringObligationWindow? ParseNewObligationWindow(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;

        var exactDay = ParseDayOfMonth(s);
        if (exactDay.HasValue)
        {
            return null;
        }

        var match = RecurringDayWindowPattern.Match(s);
        // The match must span the entire string, and NumberStyles.None rejects signs and
        // surrounding spaces in the captured first day.
        if (!match.Success || match.Length != s.Length
            || !int.TryParse(match.Groups["first"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var firstDay)
            || firstDay is < 1 or > 31)
        {
            return null;
        }

        // With no last day captured, the window runs through the last day of the month.
        var lastDay = RecurringDay.LastDayOfMonth;
        if (match.Groups["last"].Success)
        {
            if (!int.TryParse(match.Groups["last"].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var secondDay)
                || secondDay is < 1 or > 31 || secondDay < firstDay)
            {
                // Rejects a last day outside 1–31 or earlier than the first day.
                return null;
            }
            lastDay = RecurringDay.OnDay(secondDay);
        }

        return new(RecurringDay.OnDay(firstDay), lastDay);
    }

    /// <summary>
    /// An explicit due date on the row overrides any window text in Day / Date, so the row is not
    /// treated as an early-reminder window.
    /// </summary>
    private RecurringObligationWindow? ParseNewObligationWindow(
        IReadOnlyDictionary<string, string> row)
    {
        return ExplicitRecurringDueDate(row).HasValue
            ? null : ParseNewObligationWindow(row.GetValueOrDefault("Day / Date", ""));
    }
}
