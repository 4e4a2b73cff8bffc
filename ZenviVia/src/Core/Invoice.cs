using System.Text.Json.Serialization;

namespace ZenviVia.Core;

public class Invoice
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = InvoiceKind.Invoice;
    public int Number { get; set; }
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string ClientDetails { get; set; } = "";
    public DateTime IssueDate { get; set; } = DateTime.Today;
    public DateTime? DueDate { get; set; }
    public DateTime? PaidDate { get; set; }
    public string Reference { get; set; } = "";
    public string Terms { get; set; } = "";
    public string PaymentLink { get; set; } = "";
    public string Status { get; set; } = "Draft";
    public string TaxLabel { get; set; } = "Tax";
    public decimal TaxRatePercent { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>
    /// The imported record's operator notes, or absent for an invoice that never
    /// came from an import. Kept and written out as data only.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ImportedHistoryNotes { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Set when this invoice was produced by a recurring template.
    /// </summary>
    public string RecurringTemplateId { get; set; } = "";
    public string RecurringTemplateName { get; set; } = "";
    public DateTime? RecurringIssueDate { get; set; }

    /// <summary>
    /// Transaction ids this invoice links to that no longer resolve, each with the
    /// reason. A link listed here is not counted as live.
    /// </summary>
    [JsonIgnore] public IReadOnlyDictionary<int, string>? DeadDepositLinks { get; set; }

    /// <summary>
    /// A null id is never live. A set id is live unless DeadDepositLinks names it, and while that
    /// map is null every set id counts as live.
    /// </summary>
    public bool DepositLinkIsLive(int? transactionId) => transactionId is int id && DeadDepositLinks?.ContainsKey(id) != true;

    [JsonIgnore] public bool HasLiveAggregateLink => DepositLinkIsLive(LinkedTransactionId);

    /// <summary>
    /// Set while the deposit links on this invoice have not yet been checked
    /// against the existing transactions.
    /// </summary>
    [JsonIgnore] public bool DepositLinksUnchecked { get; set; }

    [JsonIgnore]
    public bool HasDeadDepositLink
    {
        get
        {
            if (DeadDepositLinks is not { Count: > 0 } dead) return false;
            if (LinkedTransactionId is { } whole && dead.ContainsKey(whole)) return true;
            return Payments.Exists(p => p.LinkedTransactionId is { } id && dead.ContainsKey(id));
        }
    }

    /// <summary>The human explanation, for each reason a link on this invoice is dead.</summary>
    public List<string> DeadDepositLinkReasons()
    {
        var reasons = new List<string>();
        if (DeadDepositLinks is not { Count: > 0 } dead) return reasons;
        void Add(int? id)
        {
            // Each distinct reason is listed once, even when several links share it.
            if (id is int value && dead.TryGetValue(value, out var reason) && !reasons.Contains(reason)) reasons.Add(reason);
        }
        Add(LinkedTransactionId);
        foreach (var payment in Payments) Add(payment.LinkedTransactionId);
        return reasons;
    }

    [JsonIgnore]
    public bool IsRecordedAsIncome => IsInvoice && (HasLiveAggregateLink || Payments.Count > 0 && Payments.TrueForAll(p => DepositLinkIsLive(p.LinkedTransactionId)));
    [JsonIgnore]
    public List<InvoicePayment> UnmatchedPayments => HasLiveAggregateLink ? [] : Payments.FindAll(p => !DepositLinkIsLive(p.LinkedTransactionId));
    [JsonIgnore]
    public bool NeedsDepositMatch => IsInvoice && AmountPaid > 0 && !IsRecordedAsIncome;
    public List<InvoiceLine> Lines { get; set; } = new();
    public List<InvoicePayment> Payments { get; set; } = new();
    public List<InvoiceCredit> Credits { get; set; } = new();
    public List<InvoiceAttachment> Attachments { get; set; } = new();
    public int? LinkedTransactionId { get; set; }

    public decimal Subtotal => Lines.Sum(l => l.LineTotal);
    /// <summary>
    /// Tax is rounded once on the subtotal, not per line. A subtotal of 10.05 at 5% gives 0.5025,
    /// which becomes 0.50.
    /// </summary>
    public decimal TaxAmount => Math.Round(Subtotal * (TaxRatePercent / 100m), 2, MidpointRounding.AwayFromZero);
    public decimal Total => Subtotal + TaxAmount;
    public decimal AmountPaid => Payments.Sum(p => p.Amount);
    public decimal CreditsTotal => Credits.Sum(c => c.Amount);
    /// <summary>
    /// Floored at zero, so an overpayment or excess credit shows as 0 rather than a negative
    /// balance.
    /// </summary>
    public decimal Balance => Math.Max(0m, Total - AmountPaid - CreditsTotal);
    /// <summary>
    /// Counts cash only. Credits are ignored here, unlike in IsSettled.
    /// </summary>
    public bool IsFullyPaid => AmountPaid >= Total;
    /// <summary>Cash plus offsetting credits leave nothing due, even when paid cash alone is not the full total.</summary>
    public bool IsSettled => AmountPaid + CreditsTotal >= Total;

    public bool IsInvoice => InvoiceKind.IsInvoice(Kind);
    public bool IsEstimate => InvoiceKind.IsEstimate(Kind);

    /// <summary>
    /// Only Sent or Partial invoices can be overdue, and only from the day after the due date. An
    /// invoice without a due date never is.
    /// </summary>
    public bool IsOverdue => IsInvoice
        && (Status is "Sent" or "Partial")
        && DueDate is { } due && due.Date < DateTime.Today;
}
