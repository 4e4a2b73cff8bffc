using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// The deposits invoices are recorded against (invoices.json), keyed by transaction id: the
    /// label the ledger shows ("Invoice #" and the invoice's printed number) and the payment the
    /// deposit vouches for (the invoice's recorded payments, or null when none is recorded). A
    /// missing store has no claims; a store that does not read throws InvalidDataException.
    /// </summary>
    private Dictionary<int, InvoiceDepositClaim> ReadInvoiceDepositClaims()
    {
        var claims = new Dictionary<int, InvoiceDepositClaim>();
        if (!DataFileExists(InvoiceStoreFileName)) return claims;
        InvoiceStore store;
        try
        {
            store = InvoiceNormalization.RequireReadableShape(
                JsonSerializer.Deserialize<InvoiceStore>(ReadDataText(InvoiceStoreFileName),
                    DataServiceDefaultJsonContext.Default.InvoiceStore));
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The invoice store could not be read.", error);
        }
        // Ordered by number so that, should two invoices name one deposit, the claim is stable.
        foreach (var invoice in store.Invoices.Where(i => i.IsRecordedAsIncome).OrderBy(i => i.Number))
        {
            claims.TryAdd(invoice.LinkedTransactionId!.Value, new InvoiceDepositClaim(
                "Invoice #" + InvoiceNumberFormatter.Format(store.Profile, invoice.Number),
                invoice.Payments.Count > 0 ? invoice.AmountPaid : null));
        }
        return claims;
    }
}
