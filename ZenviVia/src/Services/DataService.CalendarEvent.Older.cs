/*
 * Rewrites an invoice store so that clients, invoices and recurring templates share client ids
 * derived from client names, and keeps the original client names and details as fallbacks. It also
 * builds colon-joined ids for payments and credits from money, date and hash helpers. The largest
 * method builds the calendar events for a date range from several sources: card and recurring
 * CSVs, balance transfers, card perks, subscriptions, loans, tax deadlines and month-close
 * reminders. It filters each source to the inclusive range and sorts the result by date and then
 * by event type.
 */
using System.Globalization;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.FinanceCore;
using UglyToad.PdfPig;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using ZenviVia.Models;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Reads the original client names and details first, keyed by the trimmed old id. It then
    /// passes every client, invoice and template through UpsertClient with one shared dictionary
    /// and rewrites their ids to the name-based form. At the end the dictionary's contents replace
    /// store.Clients.
    /// </summary>
    private static void NormalizeClientIdsForParity(InvoiceStore store)
    {
        // Clients with a blank Id are left out. Ids that differ only in case or surrounding
        // spaces, such as "A1" and " a1 ", fall into one group, and only the first client's name
        // is kept.
        var originalClientNames = store.Clients
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .GroupBy(c => CleanParityString(c.Id), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => CleanParityString(g.First().Name), StringComparer.OrdinalIgnoreCase);
        // Built the same way as the name lookup, so for a duplicated id the details also come from
        // the first client; null details become "".
        var originalClientDetails = store.Clients
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .GroupBy(c => CleanParityString(c.Id), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Details ?? "", StringComparer.OrdinalIgnoreCase);
        // Case-insensitive, and filled only through UpsertClient; its values become the final
        // client list.
        var byParityId = new Dictionary<string, InvoiceClient>(StringComparer.OrdinalIgnoreCase);

        foreach (var client in store.Clients)
            UpsertClient(client.Id, client.Name, client.Details, client.CreatedAtUtc, client.UpdatedAtUtc, byParityId);

        foreach (var invoice in store.Invoices)
        {
            // Uses the invoice's own trimmed name when present, otherwise the original client's
            // name for the invoice's old id.
            var name = ClientNameForParity(invoice.ClientId, invoice.ClientName, originalClientNames);
            if (string.IsNullOrWhiteSpace(name))
                name = "Unspecified client";
            // Falls back to the original client's details only when the invoice has none and its
            // old id matched a client.
            var details = string.IsNullOrWhiteSpace(invoice.ClientDetails) && originalClientDetails.TryGetValue(CleanParityString(invoice.ClientId), out var originalDetails)
                ? originalDetails
                : invoice.ClientDetails;
            // Must run before the id is rewritten below, because UpsertClient and the lookups
            // above all use the invoice's old ClientId.
            UpsertClient(invoice.ClientId, name, details, invoice.CreatedAt, invoice.CreatedAt, byParityId);
            // Invoices whose names normalize to the same key get the same id even if their old ids
            // differed.
            invoice.ClientId = CanonicalClientParityId(name, invoice.ClientId);
            invoice.ClientName = CleanParityString(name);
        }

        foreach (var template in store.RecurringTemplates)
        {
            // Unlike invoices, a template without a client name gets an empty id and is not
            // upserted; there is no "Unspecified client" fallback here.
            if (string.IsNullOrWhiteSpace(template.ClientName))
            {
                template.ClientId = "";
                continue;
            }
            var name = CleanParityString(template.ClientName);
            var details = string.IsNullOrWhiteSpace(template.ClientDetails) && originalClientDetails.TryGetValue(CleanParityString(template.ClientId), out var originalDetails)
                ? originalDetails
                : template.ClientDetails;
            UpsertClient(template.ClientId, name, details, template.CreatedAtUtc, template.UpdatedAtUtc, byParityId);
            template.ClientId = CanonicalClientParityId(name, template.ClientId);
            template.ClientName = CleanParityString(name);
        }

        // The original client objects are not kept directly; the list is whatever UpsertClient
        // left in the dictionary, ordered case-insensitively by Id.
        store.Clients = byParityId.Values.OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns the trimmed given name, else the original name stored for the trimmed id, else "".
    /// </summary>
    private static string ClientNameForParity(string clientId, string clientName, IReadOnlyDictionary<string, string> originalClientNames)
    {
        var name = CleanParityString(clientName);
        if (!string.IsNullOrWhiteSpace(name))
            return name;
        return originalClientNames.TryGetValue(CleanParityString(clientId), out var originalName) ? originalName : "";
    }

    /// <summary>
    /// Prefixes the key from InvoiceService.NormalizeClientKey with "client:". If that key is
    /// blank, the trimmed fallback id is kept as is.
    /// </summary>
    private static string CanonicalClientParityId(string clientName, string fallbackId)
    {
        var key = InvoiceService.NormalizeClientKey(clientName);
        return string.IsNullOrWhiteSpace(key) ? CleanParityString(fallbackId) : $"client:{key}";
    }

    /// <summary>
    /// Joins "payment", the trimmed invoice id, a 4-digit index, the payment date, the amount in
    /// cents and the first 12 hex characters of the hashed note with colons. For example, index 2
    /// becomes "0002" and an amount of 12.345 becomes 1235.
    /// </summary>
    private static string PaymentParityId(string invoiceId, int index, InvoicePayment payment)
    {
        var date = NormalizeDateOnly(payment.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return string.Join(":", "payment", CleanParityString(invoiceId), index.ToString("0000", CultureInfo.InvariantCulture), date, ToCents(payment.Amount).ToString(CultureInfo.InvariantCulture), HashJson(payment.Note ?? "")[..12]);
    }

    /// <summary>
    /// Same layout as payment ids, with the credit number added before the hash and the hash taken
    /// over the reason.
    /// </summary>
    private static string CreditParityId(string invoiceId, int index, InvoiceCredit credit)
    {
        var date = NormalizeDateOnly(credit.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return string.Join(":", "credit", CleanParityString(invoiceId), index.ToString("0000", CultureInfo.InvariantCulture), date, ToCents(credit.Amount).ToString(CultureInfo.InvariantCulture), credit.Number.ToString(CultureInfo.InvariantCulture), HashJson(credit.Reason ?? "")[..12]);
    }

    /// <summary>
    /// Returns a new line holding only these three values. A null description becomes "", and the
    /// rate is rounded to whole cents.
    /// </summary>
    private static InvoiceLine NormalizeLine(InvoiceLine line) => new()
    {
        Description = line.Description ?? "",
        Quantity = CanonicalDecimal(line.Quantity),
        Rate = RoundMoney(line.Rate)
    };

    /// <summary>
    /// Makes a deep copy by a JSON round trip, so only what System.Text.Json serializes is carried
    /// over.
    /// </summary>
    private static T Clone<T>(T value) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value))!;
    /// <summary>
    /// Hashes the JSON text rather than the raw value, so a string is hashed with its surrounding
    /// quotes. The result is always 64 lowercase hex characters, which is why callers can safely
    /// slice [..12].
    /// </summary>
    private static string HashJson<T>(T value)
    {
        var text = System.Text.Json.JsonSerializer.Serialize(value);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Rounds half away from zero, so 2.005 gives 201 and -2.005 gives -201. Values whose cents
    /// fall outside the long range throw an OverflowException.
    /// </summary>
    private static long ToCents(decimal value) => (long)Math.Round(value * 100m, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Round-trips through cents, so 2.005 becomes 2.01.
    /// </summary>
    private static decimal RoundMoney(decimal value) => ToCents(value) / 100m;
    /// <summary>
    /// Null or unparseable text yields 0 instead of throwing.
    /// </summary>
    private static int IntValue(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    /// <summary>
    /// NumberStyles.Any accepts group separators and parentheses with invariant rules, so
    /// "1,234.50" parses to 1234.50; failures yield 0.
    /// </summary>
    private static decimal DecimalValue(string value) => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0m;
    /// <summary>
    /// Drops any time part. Failure returns default(DateTime), which other helpers treat as "no
    /// date".
    /// </summary>
    private static DateTime DateValue(string value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.Date : default;
    /// <summary>
    /// Only blank text gives null; non-blank text that fails to parse gives default, not null.
    /// </summary>
    private static DateTime? NullableDateValue(string value) => string.IsNullOrWhiteSpace(value) ? null : DateValue(value);
    /// <summary>
    /// Leaves default untouched so it still reads as "unset" after conversion.
    /// </summary>
    private static DateTime NormalizeInstant(DateTime value) => value == default ? default : value.ToUniversalTime();
    /// <summary>
    /// Keeps only year, month and day, and the new value has Unspecified kind; default stays
    /// default.
    /// </summary>
    private static DateTime NormalizeDateOnly(DateTime value) => value == default ? default : new DateTime(value.Year, value.Month, value.Day);
    private static DateTime? NormalizeDateOnly(DateTime? value) => value.HasValue ? NormalizeDateOnly(value.Value) : null;
    /// <summary>
    /// Null becomes "", so callers can compare and key on the result without null checks.
    /// </summary>
    private static string CleanParityString(string value) => (value ?? "").Trim();
    /// <summary>
    /// Ignores zero and negative ids. For {3, 7, -2} the result is 8; for no positive ids it is 1.
    /// </summary>
    private static int NextSyntheticId(IEnumerable<int> ids) => ids.Where(id => id > 0).DefaultIfEmpty(0).Max() + 1;
    /// <summary>
    /// Turns backslashes into slashes, drops leading slashes and collapses repeated slashes, so
    /// "\\a\\\\b" becomes "a/b".
    /// </summary>
    private static string NormalizeRelativePathForParity(string path)
    {
        var normalized = path.Replace('\\', '/').TrimStart('/');
        // A loop is needed because one Replace pass turns "a///b" into "a//b"; a second pass gives
        // "a/b".
        while (normalized.Contains("//", StringComparison.Ordinal))
            normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
        return normalized;
    }

    /// <summary>
    /// Each source adds events whose date lies within monthStart..monthEnd inclusive. With a
    /// partner set, card and perk events are limited to that partner's or "Joint" cards, loans to
    /// the partner's visible accounts, and tax and month-close reminders are left out.
    /// </summary>
    public List<CalendarEvent> GetCalendarEvents(DateTime monthStart, DateTime monthEnd, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var events = new List<CalendarEvent>();
        var today = DateTime.Today;
        // A null result means no account restriction; the loan loop relies on this.
        var ownerAccountIds = VisibleAccountIdsForOwner(partnerShortName);

        // Card due dates — synthesize next occurrence within month from the Due Date stored.
        foreach (var card in ReadCsv("credit-card-tracker.csv"))
        {
            // Rows owned by "Joint" pass the filter for any partner.
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var o = card.GetValueOrDefault("Owner", "");
                if (!string.Equals(o, partnerShortName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(o, "Joint", StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            var dueDateStr = card.GetValueOrDefault("Payment Due Date", "");
            // Only the day of the parsed date is used later; the date is parsed with the current
            // culture.
            if (string.IsNullOrWhiteSpace(dueDateStr) || !DateTime.TryParse(dueDateStr, out var dueDate)) continue;
            var balance = ParseMoney(card.GetValueOrDefault("Current Balance"));
            // Cards with no positive balance get no due events.
            if (balance <= 0) continue;
            var name = card.GetValueOrDefault("Card Name", "");
            var last4 = card.GetValueOrDefault("Last 4", "");
            var minPayment = ParseMoney(card.GetValueOrDefault("Min Payment"));

            // For each month in range, place the due event at the day-of-month from dueDate.
            for (var m = new DateTime(monthStart.Year, monthStart.Month, 1); m <= monthEnd; m = m.AddMonths(1))
            {
                // Clamps the due day to the month's length, so a day of 31 falls on the 30th in
                // April and on the 28th in a non-leap February.
                var day = Math.Min(dueDate.Day, DateTime.DaysInMonth(m.Year, m.Month));
                var d = new DateTime(m.Year, m.Month, day);
                // Needed because the first and last months of the range may be only partly inside
                // it.
                if (d < monthStart || d > monthEnd) continue;
                events.Add(new CalendarEvent
                {
                    Date = d,
                    Title = $"{name} ··{last4} due",
                    Detail = $"{balance:C0} balance · min {minPayment:C0}",
                    Type = "payment",
                    Href = "/Cards",
                    Icon = "credit-card"
                });
            }
        }

        // BT promo end events.
        var btPath = "balance-transfers.csv";
        var includeAlt = false;
        DateTime? asOf = null;
        foreach (var t in LoadBalanceTransfers(btPath, includeAlt, asOf))
        {
            if (t.PromoEndDate >= monthStart && t.PromoEndDate <= monthEnd)
            {
                events.Add(new CalendarEvent
                {
                    Date = t.PromoEndDate,
                    Title = $"BT promo ends — {t.ToCardName} ··{t.ToCardLast4}",
                    Detail = $"{t.CurrentBalance:C0} would start accruing at {t.PostPromoAPR:0.##}%",
                    Type = "promo",
                    Href = "/BalanceTransfers",
                    Icon = "alert-triangle"
                });
            }
        }

        // Cardmember reminders. These are date prompts for manually tracked card perks, not verified balances/credits.
        var reminderCards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A second pass over the card CSV collects the card keys this partner may see; the perk
        // loop below checks these keys.
        foreach (var card in ReadCsv("credit-card-tracker.csv"))
        {
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var o = card.GetValueOrDefault("Owner", "");
                if (!string.Equals(o, partnerShortName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(o, "Joint", StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            reminderCards.Add(CardPerk.MakeCardKey(card.GetValueOrDefault("Card Name", ""), card.GetValueOrDefault("Last 4", "")));
        }
        foreach (var perk in LoadCardPerks(today))
        {
            // Only active perks that are not benefits become reminders.
            if (!perk.IsActive || perk.IsBenefit) continue;
            // Without a partner, perks for every card are shown.
            if (!string.IsNullOrWhiteSpace(partnerShortName) && !reminderCards.Contains(perk.CardKey)) continue;

            var cardLabel = string.IsNullOrWhiteSpace(perk.Last4) ? perk.CardName : $"{perk.CardName} ··{perk.Last4}";

            if (perk.Deadline.HasValue && perk.Deadline.Value >= monthStart && perk.Deadline.Value <= monthEnd)
            {
                // Shows spend progress when a spend target exists. Otherwise it shows the perk
                // type alone, or "value · type" when a value is set.
                var detail = perk.SpendRequired > 0
                    ? $"{perk.SpendSoFar:C0} of {perk.SpendRequired:C0} logged · {perk.SpendRemaining:C0} left"
                    : string.IsNullOrWhiteSpace(perk.Value) ? perk.Type : $"{perk.Value} · {perk.Type}";
                events.Add(new CalendarEvent
                {
                    Date = perk.Deadline.Value,
                    Title = $"{perk.Title} deadline — {cardLabel}",
                    Detail = detail,
                    Type = "promo",
                    Href = string.IsNullOrWhiteSpace(perk.Last4) ? "/Cards" : $"/Cards#card-{perk.Last4}",
                    Icon = "calendar"
                });
            }

            // The expected-post event appears only until the perk is marked as posted, and it can
            // fall on the same day as its deadline event.
            if (perk.ExpectedPost.HasValue && !perk.IsPosted && perk.ExpectedPost.Value >= monthStart && perk.ExpectedPost.Value <= monthEnd)
            {
                events.Add(new CalendarEvent
                {
                    Date = perk.ExpectedPost.Value,
                    Title = $"{perk.Title} expected post — {cardLabel}",
                    Detail = "Expected posting date saved for statement review.",
                    Type = "promo",
                    Href = string.IsNullOrWhiteSpace(perk.Last4) ? "/Cards" : $"/Cards#card-{perk.Last4}",
                    Icon = "receipt"
                });
            }
        }

        // Subscription promo-end + cancel-by events.
        foreach (var sub in LoadSubscriptions())
        {
            // Only subscriptions whose status is "Active" (any case) produce events.
            if (!string.Equals(sub.Status, "Active", StringComparison.OrdinalIgnoreCase)) continue;
            if (sub.PromoEndDate.HasValue && sub.PromoEndDate.Value >= monthStart && sub.PromoEndDate.Value <= monthEnd)
            {
                events.Add(new CalendarEvent
                {
                    Date = sub.PromoEndDate.Value,
                    Title = $"{sub.Merchant} rolls to {sub.PostPromoPrice:C2}",
                    Detail = $"Was {sub.PromoPrice:C2}, becomes {sub.PostPromoPrice:C2}/{sub.BillingCycle.ToLowerInvariant()}",
                    Type = "promo",
                    Href = "/Subscriptions",
                    Icon = "calendar"
                });
            }
            if (sub.CancelByDate.HasValue && sub.CancelByDate.Value >= monthStart && sub.CancelByDate.Value <= monthEnd)
            {
                events.Add(new CalendarEvent
                {
                    Date = sub.CancelByDate.Value,
                    Title = $"Cancel-by — {sub.Merchant}",
                    Detail = "Your self-set deadline to decide on this subscription.",
                    Type = "cancel",
                    Href = "/Subscriptions",
                    Icon = "ban"
                });
            }
        }
        // Loan maturity events.
        foreach (var loan in LoadLoans())
        {
            // Skips loans outside the partner's accounts; when ownerAccountIds is null, no loan is
            // skipped.
            if (ownerAccountIds is not null && !ownerAccountIds.Contains(loan.AccountId)) continue;
            if (!loan.MaturityDate.HasValue) continue;
            if (loan.MaturityDate.Value < monthStart || loan.MaturityDate.Value > monthEnd) continue;
            // Uses the account name if one matches, otherwise "Loan {id}"; LoadAccounts is called
            // once per loan that reaches this line.
            var label = LoadAccounts().FirstOrDefault(a => a.AccountId == loan.AccountId)?.AccountName ?? $"Loan {loan.AccountId}";
            events.Add(new CalendarEvent
            {
                Date = loan.MaturityDate.Value,
                Title = $"{label} matures",
                Detail = $"Loan principal balloon · {loan.MonthlyPayment:C0}/mo P&I",
                Type = "maturity",
                Href = "/Loans",
                Icon = "building-bank"
            });
        }

        // US quarterly estimated tax payments.
        // Deadlines: 4/15, 6/15, 9/15, 1/15, for the current tax year PLUS
        // Q4 of the prior tax year (which is due 1/15 of the current year).
        if (string.IsNullOrWhiteSpace(partnerShortName) && PaysQuarterlyEstimatedTaxes())
        {
            // Include the federal 1040-ES deadlines that fall inside the selected range. Q4 prev always
            // lands in January 15 of `year`, so it shows up automatically when monthStart is January.
            var monthStartYear = monthStart.Year;
            // All dates come from monthStart's year. A January-to-March range yields only "Q4
            // prev", and a November-to-February range picks up the Q4 entry on January 15 of the
            // next year.
            var deadlines = new (string Quarter, DateTime Due)[]
            {
                ("Q1", new DateTime(monthStartYear,     4, 15)),
                ("Q2", new DateTime(monthStartYear,     6, 15)),
                ("Q3", new DateTime(monthStartYear,     9, 15)),
                ("Q4", new DateTime(monthStartYear + 1, 1, 15)),
                ("Q4 prev", new DateTime(monthStartYear, 1, 15)),
            };
            foreach (var (quarter, due) in deadlines)
            {
                if (due < monthStart || due > monthEnd) continue;
                events.Add(new CalendarEvent
                {
                    Date = due,
                    Title = $"{quarter} estimated tax due",
                    Detail = "Federal 1040-ES quarterly estimated tax payment deadline. Also confirm state if required.",
                    Type = "tax",
                    Href = "/Business",
                    Icon = "receipt"
                });
            }
        }

        // Month-close due date — last day of each month in range.
        var startDate = new DateTime(monthStart.Year, monthStart.Month, 1);
        // Steps month by month from the first of monthStart's month and checks each month's last
        // day against the range.
        for (var d = startDate; d <= monthEnd; d = d.AddMonths(1))
        {
            var lastDay = new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
            if (string.IsNullOrWhiteSpace(partnerShortName) && lastDay >= monthStart && lastDay <= monthEnd)
            {
                events.Add(new CalendarEvent
                {
                    Date = lastDay,
                    Title = "Monthly close reminder",
                    Detail = "Snapshot balances for the month so trend charts have data.",
                    Type = "close",
                    Href = "/MonthlyClose",
                    Icon = "chart-bar"
                });
            }
        }

        // Recurring items that fall in month range.
        foreach (var r in ReadCsv("recurring.csv"))
        {
            var item = r.GetValueOrDefault("Item", "");
            var type = r.GetValueOrDefault("Type", "");
            // Rows rejected by CountsForHouseholdCashFlow produce no event of either kind.
            if (!CountsForHouseholdCashFlow(r)) continue;

            // Custom events with a known interval. The recurring CSV stores "Day / Date" as free
            // text (e.g. "July/January/April/October", "Dec/April/June/Sept", "Feb/June/Oct"),
            // which makes parsing unreliable for 4x-per-year schedules. Use the Frequency and the
            // resolved next occurrence as the cycle anchor instead.
            if (string.Equals(type, "Periodic Big Hit", StringComparison.OrdinalIgnoreCase))
            {
                // Gives the first occurrence on or after the range start, used as the anchor for
                // the cycle.
                var nextOccurrence = ResolveNextRecurringDate(r, monthStart);
                var fullAmount = ParseMoney(r.GetValueOrDefault("Amount"));
                var monthlyEq = ParseMoney(r.GetValueOrDefault("Monthly Equivalent"));
                if (fullAmount <= 0) fullAmount = monthlyEq; // fall back to monthly eq if Amount not set
                if (nextOccurrence is not null && fullAmount > 0)
                {
                    var interval = FrequencyMonths(r.GetValueOrDefault("Frequency", ""));
                    var cursor = nextOccurrence.Value.Date;
                    // Steps forward by the interval from the anchor and emits only the dates
                    // inside the range. With a 3-month interval the events land 3 months apart
                    // until monthEnd.
                    while (cursor <= monthEnd)
                    {
                        if (cursor >= monthStart)
                        {
                            var saveHint = monthlyEq > 0 ? $" · {monthlyEq:C0}/mo set aside" : "";
                            events.Add(new CalendarEvent
                            {
                                Date = cursor,
                                Title = item,
                                Detail = $"{fullAmount:C0} due{saveHint}",
                                Type = "payment",
                                Href = "/CashFlow",
                                Icon = "coin"
                            });
                        }
                        // Math.Max keeps the loop moving even if FrequencyMonths returns 0 or a
                        // negative number.
                        cursor = cursor.AddMonths(Math.Max(1, interval));
                    }
                    // Skips the day-of-month handling below. A big-hit row with no next date or no
                    // amount falls through to that handling instead.
                    continue;
                }
            }

            // Rows whose "Day / Date" text yields no day are skipped.
            var msDay = ParseDayOfMonth(r.GetValueOrDefault("Day / Date", ""));
            if (msDay is not null)
            {
                var monthlyEq = ParseMoney(r.GetValueOrDefault("Monthly Equivalent"));
                // Day-based rows need a positive monthly equivalent; the "Amount" column is not
                // used here.
                if (monthlyEq <= 0) continue;
                // Income rows get a "+" sign, the "income" type and a cash icon; all other types
                // get "−", "info" and a coin icon.
                var isIncome = string.Equals(type, "Income", StringComparison.OrdinalIgnoreCase);
                var evType = isIncome ? "income" : "info";
                var icon = isIncome ? "cash" : "coin";
                for (var m = new DateTime(monthStart.Year, monthStart.Month, 1); m <= monthEnd; m = m.AddMonths(1))
                {
                    // Clamps the day to the month's length the same way card due dates are
                    // clamped.
                    var day = Math.Min(msDay.Value, DateTime.DaysInMonth(m.Year, m.Month));
                    var d = new DateTime(m.Year, m.Month, day);
                    if (d < monthStart || d > monthEnd) continue;
                    events.Add(new CalendarEvent
                    {
                        Date = d,
                        Title = item,
                        Detail = $"{(isIncome ? "+" : "−")}{monthlyEq:C0}/mo · {type}",
                        Type = evType,
                        Href = "/CashFlow",
                        Icon = icon,
                    });
                }
            }
        }

        // Orders by date, then by the Type string. OrderBy and ThenBy are stable, so events that
        // tie on both keep the order they were added in.
        return events.OrderBy(e => e.Date).ThenBy(e => e.Type).ToList();
    }

    // Tries to pull a calendar day-of-month out of free-text strings like:
    //   "May 15", "15", "1/2/3/6/11 months", "15th", "Last day of month"
    // Anything we can't read returns null (those rows are skipped from the calendar).
    private static int? ParseDayOfMonth(string s)
    {
        // Blank text yields null.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // "Last day of month" → treat as 28, a day every month has.
        if (s.Contains("last", StringComparison.OrdinalIgnoreCase)) return 28;
        // Takes the first standalone number of one or two digits. "May 15" gives 15 and
        // "1/2/3/6/11 months" gives 1, while a four-digit run such as "2024" does not match.
        var m = System.Text.RegularExpressions.Regex.Match(s, @"\b(\d{1,2})\b");
        if (!m.Success) return null;
        if (!int.TryParse(m.Groups[1].Value, out var day)) return null;
        // Rejects 0 and values above 31. Days 29 to 31 are clamped per month by the caller.
        if (day < 1 || day > 31) return null;
        return day;
    }
}
