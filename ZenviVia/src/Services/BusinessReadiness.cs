/*
 * Builds a ranked checklist of bookkeeping reminders from one snapshot of business facts. Compose
 * returns the shared empty report when there is no activity. Otherwise it splits documents into
 * invoices and estimates and passes a shared item list to each Add method, which appends an item
 * only when its condition holds. None of these methods reads another's output, so their call order
 * doesn't matter; the final order comes from sorting by Rank and then Title. Dates are compared by
 * calendar day, and the small helpers at the end format counts, due phrases, whole-currency
 * amounts and vendor name lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

public static class BusinessReadiness
{
    public static BusinessReadinessReport Compose(BusinessReadinessFacts facts)
    {
        // With no activity, no check runs at all, even for facts such as an upcoming tax deadline.
        if (!facts.HasAnyActivity)
        {
            return BusinessReadinessReport.Empty;
        }

        var items = new List<BusinessReadinessItem>();
        // Using only the date part means a due date earlier today is not yet overdue.
        var today = facts.AsOf.Date;
        var invoices = facts.Documents.Where(d => d.IsInvoice).ToList();
        var estimates = facts.Documents.Where(d => d.IsEstimate).ToList();

        AddTaxDeadline(items, facts);
        AddOverdueInvoices(items, invoices, today);
        AddDueSoonInvoices(items, invoices, today);
        AddDepositMatch(items, invoices);
        AddAcceptedEstimates(items, estimates);
        AddMissingDueDates(items, invoices);
        AddRecurringDrafts(items, facts.RecurringDueCount);
        AddStaleDrafts(items, invoices, today);
        AddScheduleC(items, facts.ScheduleC);
        Add1099Vendors(items, facts.Vendors1099, facts.Reportable1099Threshold);
        AddOptionalLogs(items, facts);

        // Every Rank assigned below is distinct, so the ordinal Title tiebreaker only matters if
        // two items ever share a rank.
        return new BusinessReadinessReport
        {
            Items = items
                .OrderBy(i => i.Rank)
                .ThenBy(i => i.Title, StringComparer.Ordinal)
                .ToList()
        };
    }

    private static void AddTaxDeadline(List<BusinessReadinessItem> items, BusinessReadinessFacts facts)
    {
        // Skips unless quarterly estimates are paid and the deadline is soon, and there is either
        // a positive year-to-date estimate or a safe-harbor deadline.
        if (!facts.PaysQuarterlyEstimates ||
            !facts.NextTaxDeadlineIsSoon ||
            (facts.YtdTaxEstimate <= 0m && !facts.SafeHarborDeadlineApplies))
        {
            return;
        }

        // An unresolved deadline figure falls back to the set-aside cushion with no amount, so
        // PaymentRequired is false and the Detail text takes the no-payment branch.
        var figure = facts.DeadlineFigure.IsResolved
            ? facts.DeadlineFigure
            : new QuarterlyDeadlineFigure(
                null,
                "your set-aside cushion",
                IsPenaltySafe: false,
                Label: "Current set-aside estimate");

        // Seven days or fewer gives Watch and eight or more gives Info. The payment branch of
        // Detail dereferences Amount, so it relies on PaymentRequired being true only when an
        // amount is present.
        items.Add(new BusinessReadinessItem
        {
            Id = "estimated-tax-deadline",
            Tone = facts.DaysUntilNextTaxDeadline <= 7
                ? BusinessReadinessTone.Watch
                : BusinessReadinessTone.Info,
            Label = "Tax date",
            Title = $"{facts.NextTaxDeadlineLabel} is {Plural(facts.DaysUntilNextTaxDeadline, "day")} away",
            Detail = !figure.PaymentRequired
                ? $"{figure.NoPaymentLead} — {figure.Basis}."
                : $"{figure.Label}: {Money0(figure.Amount!.Value)} for this quarter — {figure.Basis}.",
            Href = "/Business#tax-jar",
            ActionLabel = "Open tax jar",
            Amount = figure.Amount,
            Rank = 10
        });
    }

    private static void AddOverdueInvoices(List<BusinessReadinessItem> items, IReadOnlyList<Invoice> invoices, DateTime asOf)
    {
        // Overdue means the due date is strictly before today; an invoice due today is left to the
        // due-soon check instead.
        var overdue = invoices.Where(i => IsReceivable(i) && i.DueDate.HasValue && i.DueDate.Value.Date < asOf).ToList();
        if (overdue.Count == 0) return;
        var total = overdue.Sum(i => i.Balance);
        // The largest day gap wins: with invoices 3 and 20 days late, oldestDays is 20, which is
        // at least 14, so the tone is Watch.
        var oldestDays = overdue.Max(i => (int)(asOf - i.DueDate!.Value.Date).TotalDays);
        items.Add(new BusinessReadinessItem
        {
            Id = "overdue-receivables",
            Tone = oldestDays >= 14 ? BusinessReadinessTone.Watch : BusinessReadinessTone.Review,
            Label = "Receivables",
            Title = Plural(overdue.Count, "overdue invoice") ?? string.Empty,
            Detail = $"{Money0(total)} outstanding; oldest is {Plural(oldestDays, "day")} past due.",
            Href = "/Invoices?filter=overdue#list",
            ActionLabel = "Open invoices",
            Amount = total,
            Rank = 20
        });
    }

    private static void AddDueSoonInvoices(List<BusinessReadinessItem> items, IReadOnlyList<Invoice> invoices, DateTime asOf)
    {
        // The window runs from today through today plus 14, inclusive. Because overdue invoices
        // are strictly before today, no invoice is counted in both items.
        var soon = invoices
            .Where(i => IsReceivable(i) && i.DueDate.HasValue && i.DueDate.Value.Date >= asOf && i.DueDate.Value.Date <= asOf.AddDays(14))
            .ToList();
        if (soon.Count == 0) return;
        // firstDays is the nearest due date: 0 becomes "due today", 1 "due tomorrow", and 5 "due
        // in 5 days".
        var firstDays = soon.Min(i => (int)(i.DueDate!.Value.Date - asOf).TotalDays);
        var total = soon.Sum(i => i.Balance);
        items.Add(new BusinessReadinessItem
        {
            Id = "receivables-due-soon",
            Tone = BusinessReadinessTone.Review,
            Label = "Receivables",
            Title = Plural(soon.Count, "invoice") + " " + DuePhrase(firstDays),
            Detail = Money0(total) + " comes due in the next 14 days.",
            Href = "/Invoices?filter=due-soon#list",
            ActionLabel = "Open due soon",
            Amount = total,
            Rank = 25
        });
    }

    private static void AddDepositMatch(List<BusinessReadinessItem> items, IReadOnlyList<Invoice> invoices)
    {
        // The paid total is summed twice, once for the Detail text and once for Amount; both sums
        // give the same figure.
        var needsMatch = invoices.Where(i => i.NeedsDepositMatch).ToList();
        if (needsMatch.Count == 0) return;
        items.Add(new BusinessReadinessItem
        {
            Id = "invoice-deposit-match",
            Tone = BusinessReadinessTone.Watch,
            Label = "Deposit trail",
            Title = Plural(needsMatch.Count, "paid invoice") + " without a deposit match",
            Detail = "Cash received in this group: " + Money0(needsMatch.Sum(i => i.AmountPaid)) + ". Match the bank deposit before the local cash-basis trail is complete.",
            Href = "/Invoices?filter=needs-match#list",
            ActionLabel = "Match deposits",
            Amount = needsMatch.Sum(i => i.AmountPaid),
            Rank = 30
        });
    }

    private static void AddAcceptedEstimates(List<BusinessReadinessItem> items, IReadOnlyList<Invoice> estimates)
    {
        // The status match is an exact, case-sensitive string comparison.
        var accepted = estimates.Where(i => i.Status == "Accepted").ToList();
        if (accepted.Count == 0) return;
        items.Add(new BusinessReadinessItem
        {
            Id = "accepted-estimates",
            Tone = BusinessReadinessTone.Review,
            Label = "Estimates",
            Title = Plural(accepted.Count, "accepted estimate") + " ready to convert",
            Detail = Money0(accepted.Sum(i => i.Total)) + " accepted total can become draft invoices when the work is ready to bill.",
            Href = "/Invoices?kind=estimate&filter=accepted#list",
            ActionLabel = "Open estimates",
            Amount = accepted.Sum(i => i.Total),
            Rank = 35
        });
    }

    private static void AddMissingDueDates(List<BusinessReadinessItem> items, IReadOnlyList<Invoice> invoices)
    {
        // Open invoices without a due date are excluded from both the overdue and the due-soon
        // items, which is why they get their own item.
        var missing = invoices.Where(i => IsReceivable(i) && !i.DueDate.HasValue).ToList();
        if (missing.Count == 0) return;
        items.Add(new BusinessReadinessItem
        {
            Id = "invoice-due-date",
            Tone = BusinessReadinessTone.Review,
            Label = "Invoice aging",
            Title = Plural(missing.Count, "open invoice") + " without a due date",
            Detail = "Due dates drive aging, statements, and the overdue receivables total.",
            Href = "/Invoices?filter=sent#list",
            ActionLabel = "Open invoices",
            Rank = 40
        });
    }

    private static void AddRecurringDrafts(List<BusinessReadinessItem> items, int dueCount)
    {
        // A count of zero or less adds nothing.
        if (dueCount <= 0) return;
        items.Add(new BusinessReadinessItem
        {
            Id = "recurring-invoice-drafts",
            Tone = BusinessReadinessTone.Review,
            Label = "Recurring",
            Title = Plural(dueCount, "recurring template") + " ready for a draft",
            Detail = "Opening Invoices creates the due draft locally from the saved template.",
            Href = "/Invoices#recurring",
            ActionLabel = "Open invoices",
            Rank = 50
        });
    }

    private static void AddStaleDrafts(List<BusinessReadinessItem> items, IReadOnlyList<Invoice> invoices, DateTime asOf)
    {
        // Only the invoice list is scanned, so draft estimates are ignored. A draft issued on June
        // 6 counts as stale on June 20, because June 6 is on or before June 20 minus 14 days.
        var stale = invoices.Where(i => i.Status == "Draft" && i.IssueDate.Date <= asOf.AddDays(-14)).ToList();
        if (stale.Count == 0) return;
        var oldestDays = stale.Max(i => (int)(asOf - i.IssueDate.Date).TotalDays);
        items.Add(new BusinessReadinessItem
        {
            Id = "stale-draft-invoices",
            Tone = BusinessReadinessTone.Review,
            Label = "Drafts",
            Title = Plural(stale.Count, "draft invoice") + " open for " + Plural(oldestDays, "day"),
            Detail = "Drafts stay out of receivables and aging totals until they are sent.",
            Href = "/Invoices?filter=draft#list",
            ActionLabel = "Open drafts",
            Rank = 55
        });
    }

    private static void AddScheduleC(List<BusinessReadinessItem> items, ScheduleCReport scheduleC)
    {
        // A missing mapping file produces only the first-mapping item, and the unmapped check
        // below never runs.
        if (scheduleC.MappingFileMissing)
        {
            items.Add(new BusinessReadinessItem
            {
                Id = "schedule-c-mapping-file",
                Tone = BusinessReadinessTone.Watch,
                Label = "Schedule C",
                Title = "Schedule C categories need a first mapping",
                Detail = "Use the guided Tax Ready step to assign each active business category; the first save creates the local mapping file.",
                Href = $"/BusinessTaxReady?year={scheduleC.Year}#category-mapping",
                ActionLabel = "Map categories",
                Rank = 60
            });
            return;
        }

        if (scheduleC.Unmapped.Count == 0) return;
        // Absolute values keep signs from cancelling: entries of -300 and +200 give 500 excluded,
        // not -100.
        var amount = scheduleC.Unmapped.Sum(u => Math.Abs(u.Amount));
        // The no-category entry is reported by its transaction count rather than as a category, so
        // it is subtracted from the named count. With three entries, one of them no-category,
        // namedCount is 2.
        var noCategory = scheduleC.Unmapped.FirstOrDefault(u => u.IsNoCategory);
        var namedCount = scheduleC.Unmapped.Count - (noCategory != null ? 1 : 0);
        var parts = new List<string>();
        // Joined with the no-category part, this gives a title such as "2 business categories
        // unmapped and 4 business transactions with no category".
        if (namedCount > 0) parts.Add(PluralY(namedCount, "business category") + " unmapped");
        if (noCategory != null) parts.Add(Plural(noCategory.TxCount, "business transaction") + " with no category");
        // The Owner's Draw hint is appended only when at least one named category is unmapped.
        items.Add(new BusinessReadinessItem
        {
            Id = "schedule-c-unmapped",
            Tone = BusinessReadinessTone.Watch,
            Label = "Schedule C",
            Title = string.Join(" and ", parts),
            Detail = (noCategory == null
                ? Money0(amount) + " of business-account activity is excluded from the Schedule C preview until mapped."
                : Money0(amount) + " of business-account activity is excluded from the Schedule C preview until categorized and mapped.")
                + (namedCount > 0
                    ? " A personal purchase on a business account can be recorded under an \"Owner's Draw\" category instead, "
                      + "which keeps it off Schedule C."
                    : ""),
            Href = $"/BusinessTaxReady?year={scheduleC.Year}#category-mapping",
            ActionLabel = "Map categories",
            Amount = amount,
            Rank = 70
        });
    }

    private static void Add1099Vendors(
        List<BusinessReadinessItem> items,
        IReadOnlyList<BusinessReadinessVendor> vendors,
        decimal threshold)
    {
        // Sorting by year-to-date payment, largest first, makes TopNames show the biggest payees.
        var reportable = vendors
            .Where(v => v.RequiresForm)
            .OrderByDescending(v => v.YtdPaid)
            .ToList();
        if (reportable.Count == 0) return;
        // Amount totals every reportable vendor, even though Detail names at most three of them.
        items.Add(new BusinessReadinessItem
        {
            Id = "vendor-1099-threshold",
            Tone = BusinessReadinessTone.Review,
            Label = "1099 prep",
            Title = Plural(reportable.Count, "vendor") + " over " + Money0(threshold),
            Detail = TopNames(reportable.Select(v => v.Vendor)) + " crossed the reporting line in the local payment log.",
            Href = "/Business#logs",
            ActionLabel = "Open logs",
            Amount = reportable.Sum(v => v.YtdPaid),
            Rank = 80
        });
    }

    private static void AddOptionalLogs(List<BusinessReadinessItem> items, BusinessReadinessFacts facts)
    {
        // Revenue of exactly 5000 still skips both optional-log items.
        if (facts.YtdRevenue <= 5000m) return;
        // The home-office and mileage checks are independent, so both items can be added in one
        // pass.
        if (!facts.HomeOfficeConfigured)
        {
            items.Add(new BusinessReadinessItem
            {
                Id = "home-office-unconfigured",
                Tone = BusinessReadinessTone.Info,
                Label = "Optional log",
                Title = "Home office is not configured",
                Detail = "If it applies, the Home Office tab compares simplified and actual methods before export.",
                Href = "/Business#home-office",
                ActionLabel = "Open home office",
                Rank = 90
            });
        }
        if (facts.MileageLogCount == 0)
        {
            items.Add(new BusinessReadinessItem
            {
                Id = "mileage-empty",
                Tone = BusinessReadinessTone.Info,
                Label = "Optional log",
                Title = "No mileage logged this year",
                Detail = "If business driving applies, the Mileage tab keeps the IRS-rate total with the local records.",
                Href = "/Business#logs",
                ActionLabel = "Open logs",
                Rank = 100
            });
        }
    }

    /// <summary>
    /// The pattern binds to Status alone, so this reads as IsInvoice and (Status is "Sent" or
    /// "Partial"); drafts and paid invoices are not receivable.
    /// </summary>
    private static bool IsReceivable(Invoice invoice) =>
        invoice.IsInvoice && invoice.Status is "Sent" or "Partial";

    /// <summary>
    /// Zero takes the plural form, as in "0 days"; the count is written in invariant culture so
    /// digits don't change with locale.
    /// </summary>
    private static string? Plural(int count, string singular) =>
        count == 1 ? $"1 {singular}" : $"{count.ToString(CultureInfo.InvariantCulture)} {singular}s";

    /// <summary>
    /// Replaces the last letter with "ies", so "business category" becomes "2 business categories";
    /// it gives the right plural only for words ending in "y".
    /// </summary>
    private static string PluralY(int count, string singular) =>
        count == 1 ? $"1 {singular}" : $"{count.ToString(CultureInfo.InvariantCulture)} {singular[..^1]}ies";

    /// <summary>
    /// Callers pass zero or more, so the default arm covers today; a negative value would also read
    /// "due today".
    /// </summary>
    private static string DuePhrase(int days) => days switch
    {
        > 1 => "due in " + Plural(days, "day"),
        1 => "due tomorrow",
        _ => "due today"
    };

    /// <summary>
    /// C0 rounds to whole currency units in the current culture, so 1234.56 shows as "$1,235" under
    /// en-US.
    /// </summary>
    private static string Money0(decimal amount) => amount.ToString("C0", CultureInfo.CurrentCulture);

    private static string TopNames(IEnumerable<string> names)
    {
        // Blank names are dropped before the first three are taken, so input order decides which
        // names appear.
        var list = names.Where(n => !string.IsNullOrWhiteSpace(n)).Take(3).ToList();
        // With no usable name, the generic "Vendor payments" fills the sentence. Three names are
        // joined as "A, B, and C".
        return list.Count switch
        {
            0 => "Vendor payments",
            1 => list[0],
            2 => $"{list[0]} and {list[1]}",
            _ => $"{list[0]}, {list[1]}, and {list[2]}"
        };
    }
}
