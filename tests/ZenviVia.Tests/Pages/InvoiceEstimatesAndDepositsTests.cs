using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Invoices behind the gate through /Invoices, each form posted as the page renders it.</summary>
public class InvoiceEstimatesAndDepositsTests
{
    private static List<InvoiceLine> Sprint() => [new InvoiceLine { Name = "Design sprint", Quantity = 2, Rate = 1_500m }];

    private static async Task<string> Post(AppFactory app, Dictionary<string, string> cookies, string page, string handler)
    {
        var (status, _, location) = await app.RunPage("/Invoices", "?handler=" + handler, cookies,
            new FormUrlEncodedContent(RenderedForm.Fields(page, $"action=\"/Invoices?handler={handler}\"")));
        Assert.Equal(302, status);
        return location!.Split('#')[0]["/Invoices".Length..];
    }

    /// <summary>An estimate marked accepted from its detail converts, from the same detail, to a draft invoice of its lines.</summary>
    [Fact]
    public async Task AnEstimateAcceptedFromItsDetailConvertsToADraftInvoice()
    {
        using var app = new AppFactory();
        var invoices = app.Services.GetRequiredService<InvoiceService>();
        var estimate = invoices.SaveInvoice(new Invoice { Kind = InvoiceKind.Estimate, ClientName = "Acme Co", Lines = Sprint() });
        var cookies = new Dictionary<string, string>();
        var (_, detail, _) = await app.RunPage("/Invoices", "?view=" + estimate.Id, cookies);

        var accept = RenderedForm.Fields(detail, "value=\"Accepted\"");
        var (accepted, _, back) = await app.RunPage("/Invoices", "?handler=SetStatus", cookies, new FormUrlEncodedContent(accept));
        Assert.Equal((302, "Accepted"), (accepted, invoices.GetInvoice(estimate.Id)!.Status));
        (_, detail, _) = await app.RunPage("/Invoices", back!.Split('#')[0]["/Invoices".Length..], cookies);
        await Post(app, cookies, detail, "ConvertEstimate");

        Assert.Equal("Converted", invoices.GetInvoice(estimate.Id)!.Status);
        var invoice = Assert.Single(invoices.GetInvoices(), i => i.IsInvoice);
        // 2 x 1,500 = 3,000, a draft for the same client.
        Assert.Equal(("Draft", "Acme Co", 3_000m), (invoice.Status, invoice.ClientName, invoice.Total));
    }

    /// <summary>A paid invoice's deposit in a business account is recorded as business income: income tracking
    /// enabled from the detail, then the deposit's own Record income form.</summary>
    [Fact]
    public async Task ADepositMatchedToAPaidInvoiceIsRecordedFromItsForm()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var invoices = app.Services.GetRequiredService<InvoiceService>();
        int account = data.CreateAccount("Studio Checking", "Business", "Checking", "First Bank", "", "", "");
        var invoice = invoices.SaveInvoice(new Invoice { ClientName = "Acme Co", IssueDate = DateTime.Today.AddDays(-20), Lines = Sprint() });
        Assert.True(invoices.SetStatus(invoice.Id, "Sent"));
        Assert.True(invoices.RecordPayment(invoice.Id, 3_000m, DateTime.Today.AddDays(-5), null));
        Assert.True(data.CreateManualLedgerTransaction(new TransactionWorkbenchInput { AccountId = account, Date = DateTime.Today.AddDays(-4), Amount = 3_000m, Payee = "Acme Co" }).Success);
        var cookies = new Dictionary<string, string>();
        var (_, detail, _) = await app.RunPage("/Invoices", "?view=" + invoice.Id, cookies);

        var back = await Post(app, cookies, detail, "EnableIncomeTracking");
        (_, detail, _) = await app.RunPage("/Invoices", back, cookies);
        await Post(app, cookies, detail, "RecordIncome");

        Assert.True(invoices.GetInvoice(invoice.Id)!.IsRecordedAsIncome);
        var deposit = Assert.Single(data.LoadLedgerTransactions());
        Assert.Equal(data.ResolveGrossReceiptsCategoryId(), deposit.CategoryId);
    }

    /// <summary>An invoice issued six months ago, saved as recurring from its detail's rendered form, starts
    /// the template no earlier than today: the page then makes no back-dated draft.</summary>
    [Fact]
    public async Task AnOldInvoiceSavedAsRecurringMakesNoBackDatedDraft()
    {
        using var app = new AppFactory();
        var invoices = app.Services.GetRequiredService<InvoiceService>();
        var source = invoices.SaveInvoice(new Invoice { ClientName = "Acme Co", IssueDate = DateTime.Today.AddMonths(-6), DueDate = DateTime.Today.AddMonths(-5), Lines = Sprint() });
        var cookies = new Dictionary<string, string>();
        var (_, detail, _) = await app.RunPage("/Invoices", "?view=" + source.Id, cookies);

        var back = await Post(app, cookies, detail, "SaveRecurringTemplate");
        await app.RunPage("/Invoices", back, cookies);

        Assert.Single(invoices.GetRecurringTemplates());
        Assert.DoesNotContain(invoices.GetInvoices(), i => i.Id != source.Id && i.IssueDate < DateTime.Today);
    }

    /// <summary>An invoice moved to another client from its rendered Edit form (only the Client box retyped) leaves
    /// both clients, and each client's statement holds its own invoices.</summary>
    [Fact]
    public async Task AnInvoiceMovedToAnotherClientFromItsEditFormKeepsBothClients()
    {
        using var app = new AppFactory();
        var invoices = app.Services.GetRequiredService<InvoiceService>();
        Invoice Sent(string client, decimal rate)
        {
            var saved = invoices.SaveInvoice(new Invoice { ClientName = client, Lines = [new InvoiceLine { Name = "Work", Quantity = 1, Rate = rate }] });
            Assert.True(invoices.SetStatus(saved.Id, "Sent"));
            return saved;
        }
        var moved = Sent("Acme Co", 600m);
        Sent("Acme Co", 200m);
        Sent("Birch & Bloom", 200m);
        var cookies = new Dictionary<string, string>();
        var (_, edit, _) = await app.RunPage("/Invoices", "?edit=" + moved.Id, cookies);

        var form = RenderedForm.Pairs(edit, "action=\"/Invoices?handler=SaveInvoice\"");
        form = form.Select(f => f.Key == "ClientName" ? new KeyValuePair<string, string>(f.Key, "Birch & Bloom") : f).ToList();
        var (status, _, _) = await app.RunPage("/Invoices", "?handler=SaveInvoice", cookies, new FormUrlEncodedContent(form));

        Assert.Equal(302, status);
        var clients = invoices.GetClients();
        Assert.Equal(["Acme Co", "Birch & Bloom"], clients.Select(c => c.Name));
        // Birch: 600 moved + 200 = 800; Acme keeps its 200.
        Assert.Equal((200m, 800m), (invoices.BuildClientStatement(clients[0].Id)!.TotalCharges, invoices.BuildClientStatement(clients[1].Id)!.TotalCharges));
    }
}
