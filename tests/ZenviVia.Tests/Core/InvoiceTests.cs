/*
 * Exercises invoice arithmetic and the helpers around invoices: totals and settlement with
 * payments and credits, aging buckets, deposit links, monthly recurrence, and CSV escaping.
 */
using ZenviVia.Core;

namespace ZenviVia.Tests.Core;

public class InvoiceTests
{
    [Fact]
    public void CreditsSettleWhatCashLeavesOpen()
    {
        var invoice = new Invoice
        {
            Status = "Partial", TaxRatePercent = 5m,
            Lines = [new InvoiceLine { Quantity = 3m, Rate = 0.335m }, new InvoiceLine { Quantity = 1m, Rate = 99m }],
            Payments = [new InvoicePayment { Id = "p1", Amount = 100m }],
            Credits = [new InvoiceCredit { Amount = 5m }],
        };
        // 3 x 0.335 + 99 = 100.005, asserted as 100.01. 5% tax on it is 5.0005, giving a total of
        // 105.01. Less 100 paid and 5 credited, the balance is 0.01.
        Assert.Equal(100.01m, invoice.Subtotal);
        Assert.Equal(105.01m, invoice.Total);
        Assert.Equal(0.01m, invoice.Balance);
        Assert.False(invoice.IsSettled);
        // A 0.01 credit clears the balance, so the invoice is settled even though cash alone never
        // paid it in full.
        invoice.Credits.Add(new InvoiceCredit { Amount = 0.01m });
        Assert.True(invoice.IsSettled);
        Assert.False(invoice.IsFullyPaid);
    }

    [Fact]
    public void OpenInvoicesAgeIntoBucketsByDaysPastDue()
    {
        var asOf = new DateTime(2026, 3, 31);
        var sent = new Invoice { Status = "Sent", DueDate = asOf.AddDays(-31) };
        Assert.Equal("31-60", InvoiceAgingBucket.KeyFor(sent, asOf));
        // A Draft invoice stays "current" even when it is 200 days past due.
        Assert.Equal("current", InvoiceAgingBucket.KeyFor(new Invoice { Status = "Draft", DueDate = asOf.AddDays(-200) }, asOf));
    }

    [Fact]
    public void OneDepositBacksOnlyOneLink()
    {
        var first = new Invoice { Id = "a", Number = 1001, Payments = [new InvoicePayment { Id = "p1", Amount = 50m, LinkedTransactionId = 7 }] };
        var second = new Invoice { Id = "b", Number = 1002, Payments = [new InvoicePayment { Id = "p2", Amount = 50m }] };
        // Deposit 7 already backs a payment on invoice 1001, so linking it to a payment on 1002 is
        // refused with a message naming 1001. The unlinked deposit 8 returns null.
        Assert.Equal("That deposit is already recorded against a payment on invoice #1001.",
            InvoiceDepositLinks.RejectionReason([first, second], second, second.Payments[0], 7));
        Assert.Null(InvoiceDepositLinks.RejectionReason([first, second], second, second.Payments[0], 8));
    }

    [Fact]
    public void MonthlyScheduleKeepsItsAnchorDay()
    {
        // Anchor day 31 falls to 28 in February and goes back to 31 in March instead of staying at
        // 28. The cadence name matches in either case.
        var feb = RecurringInvoiceCadence.Advance(new DateTime(2026, 1, 31), "monthly", anchorDay: 31);
        Assert.Equal(new DateTime(2026, 2, 28), feb);
        Assert.Equal(new DateTime(2026, 3, 31), RecurringInvoiceCadence.Advance(feb, "Monthly", anchorDay: 31));
    }

    [Fact]
    public void CsvExportNeutralisesFormulas()
    {
        Assert.Equal("'=SUM(A1)", CsvFieldGuard.Escape("=SUM(A1)"));
        Assert.Equal("\"' -2,5\"", CsvFieldGuard.Escape(" -2,5"));
        Assert.Equal("Coffee", CsvFieldGuard.Escape("Coffee"));
    }
}
