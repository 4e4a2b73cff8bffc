#pragma warning disable CS1591
using ZenviVia.Core;
using ZenviVia.FinanceCore.Billing;
using ZenviVia.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

// ════════════════════════════════════════════════════════════════════════════
// Invoices workspace  ("works like a cash register")
//
//   All Invoices   — filterable table: Number · Date · Client · Type · Status · Total · Balance
//   Client Summary — click a client, or open the summary tab: that client's invoices and balance
//   Recurring      — scheduled invoice templates with dedicated draft/send/due controls
//
// Clicking an invoice row never starts the old two-level drilldown. It opens a real
// invoice workspace for that row only, with Edit / Payments / Email / Share / PDF actions.
// ════════════════════════════════════════════════════════════════════════════

/// <summary>Page model for the Invoices workspace (register, client summary, recurring templates).</summary>
public sealed partial class InvoicesModel : PageModel
{
    // ── ViewModels ──────────────────────────────────────────────────────────
    public sealed record InvoiceSummaryVm(
        string Id, string Number, string Type, string ClientName, DateOnly Date, string? Terms,
        InvoiceStatus Status, decimal Amount, decimal TaxTotal, decimal Total, decimal BalanceDue,
        string Label, string Pill, decimal? TaxRate, decimal OtherAmount);

    /// <summary>
    /// Outstanding and Paid are stored separately from Total, and this record doesn't enforce any
    /// sum among them.
    /// </summary>
    public sealed record ClientCard(string Name, int OpenCount, decimal Outstanding, decimal Paid, decimal Total);

    /// <summary>
    /// SizeLabel holds text ready to show, not a byte count, so it can't be used for sorting or
    /// math.
    /// </summary>
    public sealed record InvoiceAttachmentViewModel(
        string Id,
        string FileName,
        string UrlPath,
        string SizeLabel,
        DateOnly Date);

    /// <summary>A payment that hasn't been recorded in the business books yet — one per candidate
    /// deposit that matches the same amount + period. Multiple candidates = user picks one.</summary>
    public sealed record PaymentDepositMatch(InvoicePayment Payment, IReadOnlyList<DepositCandidate> Candidates);

    // ── Filters ─────────────────────────────────────────────────────────────
    public string? Tab { get; set; }        // invoices | clients | recurring
    public string? Q { get; set; }
    public string? Client { get; set; }
    /// <summary>
    /// Status values are free text, so a value outside the listed set is passed on unchecked.
    /// </summary>
    public string? Status { get; set; }     // open | unpaid | overdue | partial | paid | sent | draft | void
    public string? Type { get; set; }       // invoice | estimate
    /// <summary>
    /// From and To stay raw query strings here, and nothing in this class parses them into dates.
    /// </summary>
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Sort { get; set; }

    // ── Results ─────────────────────────────────────────────────────────────
    public IReadOnlyList<InvoiceSummaryVm> Invoices { get; private set; } = [];
    /// <summary>
    /// Every result list starts empty rather than null, so the view can loop over them before any
    /// load runs.
    /// </summary>
    public IReadOnlyList<InvoiceClientSummary> ClientSummaries { get; private set; } = [];
    public IReadOnlyList<RecurringInvoiceTemplate> RecurringTemplates { get; private set; } = [];
    /// <summary>
    /// Starts as the shared Empty summary, not null, so totals can render before the data loads.
    /// </summary>
    public InvoicesWorkspaceSummary WorkspaceSummary { get; private set; } = InvoicesWorkspaceSummary.Empty;
    public IReadOnlyList<InvoiceListSnapshot> InvoiceListSnapshots { get; private set; } = [];
    /// <summary>
    /// This stays null unless a handler sets it, so the view must not assume a row is current.
    /// </summary>
    public InvoiceSummaryVm? Current { get; private set; }

    // The workspace: (invoice, balance) for the selected row.
    public Invoice? Selected { get; private set; }
    public decimal SelectedBalance { get; private set; }
    /// <summary>
    /// The workspace is open exactly when Selected is set. SelectedBalance and the Selected* lists
    /// keep their defaults of zero and empty otherwise, so check this first.
    /// </summary>
    public bool WorkspaceOpen => Selected is not null;
    public InvoiceAttachment? SelectedAttachment { get; private set; }
    public IReadOnlyList<InvoiceCredit> SelectedCredits { get; private set; } = [];
    public IReadOnlyList<InvoiceAttachmentViewModel> SelectedAttachments { get; private set; } = [];

    // Client summary drill-in (status=client request).
    public string? ClientName { get; private set; }
    public IReadOnlyList<InvoiceSummaryVm> ClientInvoices { get; private set; } = [];
    public decimal ClientOutstanding { get; private set; }
    public decimal ClientPaid { get; private set; }

    /// <summary>
    /// Only the header's presence is checked, so any HX-Request value, even "false", counts as an
    /// htmx request.
    /// </summary>
    public bool IsHtmx => Request.Headers.ContainsKey("HX-Request");
    /// <summary>
    /// Only the key's presence counts, so a bare "?focus" with no value still sets this.
    /// </summary>
    public bool Focused => Request.Query.ContainsKey("focus");

    /// <summary>All payments (rows) for the active invoice — drives the schedule rows.</summary>
    public IReadOnlyList<InvoicePayment> SelectedPayments { get; private set; } = [];
    /// <summary>
    /// These three describe the scheduled rows in SelectedPayments. They stay 0 when no invoice is
    /// selected.
    /// </summary>
    public int SelectedScheduledCount { get; private set; }
    public int SelectedScheduledOverdueCount { get; private set; }
    public decimal SelectedScheduledRemaining { get; private set; }

    /// <summary>True when an invoice-payment file exists alongside the workspace's invoice.</summary>
    public bool PaymentSaved { get; private set; }

    /// <summary>Payments saved on the invoice that haven't been recorded in the books yet. Each
    /// entry pairs the payment with a list of candidate deposits that match its amount and
    /// period — usually exactly one, but multiple deposits on the same day (e.g. $1,000 from
    /// one client and $500 from another both on 5/1) mean the user has to pick which is which.</summary>
    public IReadOnlyList<PaymentDepositMatch> UnrecordedPayments { get; private set; } = [];

    /// <summary>Credits a payment applied that haven't been recorded in the books yet — no
    /// candidate matching, so the Record-deposit button here just writes a ghost income row.</summary>
    public IReadOnlyList<InvoiceCredit> UnrecordedCredits { get; private set; } = [];

    /// <summary>
    /// This uses the server's local date when the model is built, not the user's. The "yyyy-MM-dd"
    /// format is what an HTML date input expects, e.g. 2025-03-07.
    /// </summary>
    public string RecurringDefaultStart { get; private set; } = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
    /// <summary>
    /// This is the default number of days until a new recurring invoice is due. It is applied until
    /// something overwrites it.
    /// </summary>
    public int RecurringDefaultDueDays { get; private set; } = 30;

    /// <summary>Set when a reconciliation finished in the last ~10 minutes, or still running.
    /// The reload is client-side JS on a primary page (Invoices), so this drives both the
    /// inline banner and that script — see ReconciliationBanner.cshtml.</summary>
    public ReconciliationWatcher.RecentRun? RecentReconciliationRun =>
        Jobs.Get(ReconciliationWatcher.JobId) as ReconciliationWatcher.RecentRun;

    // ── Invoices tab: search · filter · sort on every column ────────────────
    public IReadOnlyList<InvoiceSummaryVm> FilteredInvoices => EvaluateInvoiceFilter(Invoices);

    /// <summary>Per-column filter preview shown as the column's header subtitle: the
    /// distinct values across the loaded register, each with a count.</summary>
    public IReadOnlyList<(string Value, int Count)> ColumnValues(string col) => InvoiceRegister.DistinctValues(Invoices, col);
}
