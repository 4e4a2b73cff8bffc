namespace ZenviVia.Core;

public static class InvoiceDepositLinks
{
    /// <summary>
    /// One answer everywhere a person is about to associate an invoice or payment
    /// with a deposit. Whole-invoice and per-payment links are mutually exclusive,
    /// and one deposit may back only one link across all invoices.
    /// <para>
    /// Returns the reason, or <c>null</c> when the link is allowed.
    /// </para>
    /// </summary>
    public static string? RejectionReason(IReadOnlyList<Invoice> allInvoices, Invoice target, InvoicePayment? payment, int transactionId)
    {
        // Every invoice is scanned, including the target, so one deposit backs at most one link
        // anywhere.
        foreach (var other in allInvoices)
        {
            var onTarget = string.Equals(other.Id, target.Id, StringComparison.Ordinal);
            // The target's own whole-invoice link is allowed when linking the whole
            // invoice again, or when a payment takes back a dead aggregate link.
            if (other.LinkedTransactionId == transactionId
                && !(onTarget && payment is null || onTarget && SolePaymentTakesBackDeadAggregate(target, payment)))
            {
                return onTarget ? "That deposit is already recorded against this whole invoice."
                    : $"That deposit is already recorded against invoice #{other.Number}.";
            }
            foreach (var existing in other.Payments)
            {
                if (existing.LinkedTransactionId != transactionId) continue;
                // Linking a payment again to the deposit it already names is not a conflict.
                if (onTarget && payment is not null && string.Equals(existing.Id, payment.Id, StringComparison.Ordinal)) continue;
                return onTarget ? "That deposit is already recorded against another payment on this invoice."
                    : $"That deposit is already recorded against a payment on invoice #{other.Number}.";
            }
        }

        // The whole-versus-payment rules run only after the uniqueness scan, so a deposit already
        // in use is reported first.
        if (payment is null)
        {
            if (!AggregateLinkAvailable(target))
            {
                // The message depends on whether some payment already has a live link or the
                // invoice simply is not eligible yet.
                return target.Payments.Exists(p => target.DepositLinkIsLive(p.LinkedTransactionId))
                    ? "This invoice already has deposits matched to individual payments. Match the remaining payments instead of the invoice as a whole."
                    : "Match each received payment separately until the invoice is settled.";
            }
        }
        else if (target.HasLiveAggregateLink)
        {
            // A per-payment link is refused while a live whole-invoice link exists. A dead one
            // does not block it.
            return "This invoice is already matched to one deposit covering the whole balance. Clear that match before matching payments individually.";
        }
        return null;
    }

    /// <summary>
    /// A payment on the invoice may take back the deposit that the invoice's
    /// whole-invoice link names when that link is set but no longer live.
    /// </summary>
    private static bool SolePaymentTakesBackDeadAggregate(Invoice target, InvoicePayment? payment)
        => payment is not null
           && target.Payments.Exists(p => string.Equals(p.Id, payment.Id, StringComparison.Ordinal))
           // A blank invoice link has nothing to take back.
           && target.LinkedTransactionId is not null && !target.HasLiveAggregateLink;

    /// <summary>
    /// Every transaction id the given invoices link to, whole-invoice and per-payment.
    /// </summary>
    public static HashSet<int> StoredTransactionIds(IEnumerable<Invoice> invoices)
    {
        var ids = new HashSet<int>();
        foreach (var invoice in invoices)
        {
            // Null invoices and null payments are skipped rather than throwing. The set drops
            // duplicate ids.
            if (invoice?.LinkedTransactionId is int whole) ids.Add(whole);
            foreach (var payment in invoice?.Payments ?? [])
                if (payment?.LinkedTransactionId is int linked) ids.Add(linked);
        }
        return ids;
    }

    /// <summary>
    /// Whether a settled invoice may take a whole-invoice link: only when something
    /// was paid and none of its payments is already matched to a live deposit.
    /// </summary>
    public static bool AggregateLinkAvailable(Invoice target)
        => target.IsInvoice && target.IsSettled && target.AmountPaid > 0
            && !target.Payments.Exists(p => target.DepositLinkIsLive(p.LinkedTransactionId));
}
