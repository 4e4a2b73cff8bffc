/*
 * Builds a 90-day household calendar summary: counts of upcoming dated events, a short list of
 * priorities, source tiles, and a read on how fresh transaction imports are.
 * GetHouseholdCalendarRadar gathers the events, the readiness report and the import rhythm once,
 * then passes them to the priority and source builders. Partner-scoped requests skip the readiness
 * lookup and the transaction and account reads. For those requests the readiness parts are left
 * out and imports are labelled as managed by the holder. The import rhythm sorts open accounts
 * into monthly or quarterly refresh groups by matching keywords in their text fields.
 */
using System.Globalization;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;

namespace ZenviVia.Services;

public partial class DataService
{
    public HouseholdCalendarRadar GetHouseholdCalendarRadar(DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        // The window runs from today through 90 days ahead, and both ends are inclusive.
        var windowEnd = today.AddDays(90);
        // Events are filtered again to the window by date alone and sorted by date, then by type.
        // This makes the first event the next one due and keeps the counts below within range.
        var events = GetCalendarEvents(today, windowEnd, null)
            .Where(e => e.Date.Date >= today && e.Date.Date <= windowEnd)
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Type, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A partner-scoped request gets an empty readiness report dated today instead of a call to
        // GetHouseholdReadiness.
        var readiness = IsRequestScopedToPartner
            ? new HouseholdReadinessReport { AsOf = today }
            : GetHouseholdReadiness(today);
        // Built once here and shared by the priorities, the sources and the ImportRhythm property,
        // so all three show the same status.
        var importRhythm = BuildCalendarImportRhythm(today);

        return new HouseholdCalendarRadar
        {
            AsOf = today,
            WindowEnd = windowEnd,
            Next7Count = events.Count(e => e.Date.Date <= today.AddDays(7)),
            Next30Count = events.Count(e => e.Date.Date <= today.AddDays(30)),
            Next90Count = events.Count,
            NextEvent = events.FirstOrDefault(),
            ReadinessCoveragePercent = readiness.CoveragePercent,
            ReadinessGapCount = readiness.NeedsDataCount + readiness.PartialCount,
            NextReadinessStep = readiness.NextStep,
            ImportRhythm = importRhythm,
            Priorities = BuildCalendarPriorities(events, readiness, importRhythm, today),
            Sources = BuildCalendarSources(events, readiness, importRhythm),
        };
    }

    private List<HouseholdCalendarPriority> BuildCalendarPriorities(IReadOnlyList<CalendarEvent> events, HouseholdReadinessReport readiness, HouseholdCalendarImportRhythm importRhythm, DateTime today)
    {
        var priorities = new List<HouseholdCalendarPriority>();
        // The import-rhythm warning is added first, so it leads the list whenever the rhythm
        // reports that it needs attention.
        if (importRhythm.NeedsAttention)
        {
            priorities.Add(new HouseholdCalendarPriority
            {
                Tone = "watch",
                Label = "Import rhythm",
                Title = importRhythm.Label,
                Detail = importRhythm.Detail,
                Href = importRhythm.Href,
                ActionLabel = "Open Import",
            });
        }

        var nextEvent = events.FirstOrDefault();
        if (nextEvent is not null)
        {
            // The day count is clamped at zero. An event due today shows as "Today - detail", and
            // one three days out shows as its "MMM d" date followed by "(3 days)". A gap of
            // exactly one day shows as "(1 day)".
            var days = Math.Max(0, (nextEvent.Date.Date - today).Days);
            priorities.Add(new HouseholdCalendarPriority
            {
                Tone = nextEvent.Type is "promo" or "cancel" or "tax" or "maturity" ? "watch" : "info",
                Label = "Next dated item",
                Title = nextEvent.Title,
                Detail = days == 0 ? "Today - " + nextEvent.Detail : $"{nextEvent.Date:MMM d} ({days} day{(days == 1 ? "" : "s")}) - {nextEvent.Detail}",
                Href = nextEvent.Href,
                ActionLabel = "Open the item",
            });
        }

        // Household coverage appears only for the holder. If there is a next readiness step it is
        // shown; otherwise a "covered" item is shown, but only when the map has areas.
        if (!IsRequestScopedToPartner)
        {
            if (readiness.NextStep is not null)
            {
                priorities.Add(new HouseholdCalendarPriority
                {
                    Tone = readiness.NextStep.Status == ReadinessStatus.NeedsData ? "watch" : "info",
                    Label = "Household coverage",
                    Title = readiness.NextStep.Name,
                    Detail = readiness.NextStep.Summary,
                    Href = readiness.NextStep.Href,
                    ActionLabel = readiness.NextStep.ActionLabel,
                });
            }
            else if (readiness.Areas.Count > 0)
            {
                priorities.Add(new HouseholdCalendarPriority
                {
                    Tone = "good",
                    Label = "Household coverage",
                    Title = "Core map looks covered",
                    Detail = $"{readiness.CoveragePercent}% of the readiness map is covered from current local data.",
                    Href = "/Readiness",
                    ActionLabel = "Open map",
                });
            }
        }

        // The reassuring calendar item is used only when nothing else was added, so the list is
        // never empty.
        if (priorities.Count == 0)
        {
            priorities.Add(new HouseholdCalendarPriority
            {
                Tone = "good",
                Label = "Calendar",
                Title = "Nothing dated is asking for attention",
                Detail = $"No tracked due dates, rollovers, tax dates, or close prompts between now and {today.AddDays(90):MMM d}.",
                Href = "/Calendar",
                ActionLabel = "View calendar",
            });
        }

        // The list is capped at four items, kept in the order they were added.
        return priorities.Take(4).ToList();
    }

    private List<HouseholdCalendarSource> BuildCalendarSources(IReadOnlyList<CalendarEvent> events, HouseholdReadinessReport readiness, HouseholdCalendarImportRhythm importRhythm)
    {
        // Event types are counted into three buckets by exact type string; other types fall into
        // no bucket.
        var bills = events.Count(e => e.Type is "payment" or "income");
        var promos = events.Count(e => e.Type is "promo" or "cancel");
        var milestones = events.Count(e => e.Type is "tax" or "maturity" or "close");
        var sources = new List<HouseholdCalendarSource>
        {
            new HouseholdCalendarSource
            {
                Label = "Bills and income",
                Value = bills.ToString("N0"),
                Detail = bills == 0 ? "Add dated cash-flow rows or card due dates to put bills and paychecks on the calendar." : "From card due dates, cash-flow rows, and periodic big hits.",
                Href = "/CashFlow",
            },
            new HouseholdCalendarSource
            {
                Label = "Promos and deadlines",
                Value = promos.ToString("N0"),
                Detail = promos == 0 ? "Track subscriptions or balance-transfer promos to catch rollover dates." : "From subscriptions, cancel-by dates, and balance-transfer promos.",
                Href = "/Subscriptions",
            },
            new HouseholdCalendarSource
            {
                Label = "Household milestones",
                Value = milestones.ToString("N0"),
                Detail = milestones == 0 ? "Monthly close, loan maturities, and tax dates appear here when the app has them." : "From loan maturities, monthly close, and tax cadence settings.",
                Href = "/MonthlyClose",
            },
            new HouseholdCalendarSource
            {
                Label = "Import rhythm",
                Value = IsRequestScopedToPartner ? "Holder" : $"{importRhythm.MonthlyExpected:N0} / {importRhythm.QuarterlyExpected:N0}",
                Detail = IsRequestScopedToPartner ? importRhythm.Detail : "Monthly bank/card accounts and quarterly investment/retirement accounts tracked from Accounts.",
                Href = importRhythm.Href,
            },
        };
        // The readiness tile is added only for the holder. Partner views get just the four tiles
        // above.
        if (!IsRequestScopedToPartner)
        {
            sources.Add(new HouseholdCalendarSource
            {
                Label = "Readiness map",
                Value = readiness.Areas.Count == 0 ? "0%" : $"{readiness.CoveragePercent:N0}%",
                Detail = readiness.NextStep is null ? "Core household coverage has no immediate gap." : "Next gap: " + readiness.NextStep.Name + ".",
                Href = "/Readiness",
            });
        }
        return sources;
    }

    private HouseholdCalendarImportRhythm BuildCalendarImportRhythm(DateTime today)
    {
        if (IsRequestScopedToPartner)
        {
            return new HouseholdCalendarImportRhythm
            {
                Status = "current",
                Label = "Imports are holder-managed",
                Detail = "Partner view uses the calendar events available to this login. Household imports are managed by the account holder.",
                Href = "/Index",
            };
        }

        // Transactions with an unset (MinValue) date, or whose Exclusion is "yes" in any letter
        // case, are ignored when judging freshness.
        var transactions = SafeList(LoadTransactions).Where(t => t.Date > DateTime.MinValue && !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase)).ToList();
        DateTime? latestDate = transactions.Count != 0 ? transactions.Max(t => t.Date.Date) : null;
        // Age is whole days from the newest transaction date to today. Future-dated transactions
        // clamp it to 0.
        int? age = latestDate.HasValue ? Math.Max(0, (today - latestDate.Value).Days) : null;
        var accounts = SafeList(LoadAccounts).Where(a => !a.Closed).ToList();
        var monthly = accounts.Count(IsMonthlyCalendarRefreshAccount);
        var quarterly = accounts.Count(IsQuarterlyCalendarRefreshAccount);

        if (!latestDate.HasValue)
        {
            return new HouseholdCalendarImportRhythm
            {
                Status = "not-started",
                Label = "No transaction imports yet",
                Detail = ExpectedImportDetail(monthly, quarterly, "Import bank and card activity to make the calendar's freshness read useful."),
                LatestTransactionDate = null,
                AgeDays = null,
                MonthlyExpected = monthly,
                QuarterlyExpected = quarterly,
            };
        }

        // Stale means more than 45 days old. A newest transaction 46 days ago is stale, while 45
        // days ago is still current. A null age cannot reach here because the no-date case has
        // already returned.
        if (age is > 45)
        {
            return new HouseholdCalendarImportRhythm
            {
                Status = "stale",
                Label = "Transactions look stale",
                Detail = ExpectedImportDetail(monthly, quarterly, $"Newest transaction is {latestDate.Value:MMM d, yyyy}. A current bank/card export keeps spending and calendar reads grounded in recent activity."),
                LatestTransactionDate = latestDate,
                AgeDays = age,
                MonthlyExpected = monthly,
                QuarterlyExpected = quarterly,
            };
        }

        return new HouseholdCalendarImportRhythm
        {
            Status = "current",
            Label = "Imports look current enough",
            Detail = ExpectedImportDetail(monthly, quarterly, $"Newest transaction is {latestDate.Value:MMM d, yyyy}."),
            LatestTransactionDate = latestDate,
            AgeDays = age,
            MonthlyExpected = monthly,
            QuarterlyExpected = quarterly,
        };
    }

    /// <summary>
    /// When no accounts fall into either group, the lead text is followed by a prompt to add
    /// accounts. Otherwise the counts are appended.
    /// </summary>
    private static string ExpectedImportDetail(int monthly, int quarterly, string lead)
    {
        if (monthly + quarterly == 0)
        {
            return lead + " Add Accounts to build a monthly and quarterly download rhythm.";
        }
        // For example, monthly 1 and quarterly 2 give "Accounts imply 1 monthly bank/card refresh
        // and 2 quarterly investment/retirement refreshes."
        return $"{lead} Accounts imply {monthly:N0} monthly bank/card refresh{(monthly == 1 ? "" : "es")} and {quarterly:N0} quarterly investment/retirement refresh{(quarterly == 1 ? "" : "es")}.";
    }

    private static bool IsMonthlyCalendarRefreshAccount(Account account)
    {
        var probe = CalendarAccountProbe(account);
        // Loan, mortgage, real-estate and reference accounts are never counted as monthly, even if
        // their text also says "bank".
        if (ContainsCalendarProbe(probe, "loan", "mortgage", "real estate", "reference")) return false;
        // An account matching both keyword sets, such as a "Business brokerage" account, counts
        // only as quarterly. This stops it from being counted twice.
        if (IsQuarterlyCalendarRefreshAccount(account)) return false;
        return ContainsCalendarProbe(probe, "bank", "checking", "savings", "cash", "credit card", "card", "business");
    }

    private static bool IsQuarterlyCalendarRefreshAccount(Account account)
    {
        // Matches are substrings of the combined probe text, so "401" matches "401(k)" and "ira"
        // matches any field containing those letters.
        return ContainsCalendarProbe(CalendarAccountProbe(account), "investment", "brokerage", "retirement", "401", "403", "ira", "hsa", "equity", "stock", "rsu", "pension");
    }

    /// <summary>
    /// Type, subtype, name and institution are joined with spaces. string.Join turns null fields
    /// into empty text, so keywords can match in any of the four.
    /// </summary>
    private static string CalendarAccountProbe(Account account) =>
        string.Join(" ", new[] { account.AccountType, account.AccountSubtype, account.AccountName, account.Institution });

    /// <summary>
    /// Returns true as soon as any needle appears anywhere in the value, ignoring case.
    /// </summary>
    private static bool ContainsCalendarProbe(string value, params string[] needles) =>
        needles.Any(n => value.Contains(n, StringComparison.OrdinalIgnoreCase));
}
