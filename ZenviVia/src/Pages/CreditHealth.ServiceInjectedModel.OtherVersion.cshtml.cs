/*
 * Backs the credit health Razor page: the constructor hands most injected services to
 * BasePageModel and keeps the credit health and provenance stamp services in fields. A GET request
 * runs OnGet, which passes the tax and privacy values to the inherited LoadBase and stores the
 * returned report in Ch for the view. Ch therefore holds null until OnGet has run.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// ASP.NET Core rejects requests whose body exceeds 10,000,000 bytes before the handler runs.
/// </summary>
[RequestSizeLimit(10_000_000)]
public class CreditHealthModel : BasePageModel
{
    private readonly CreditHealthService _creditHealth;
    private readonly ProvenanceStampService _provenanceStamps;

    /// <summary>
    /// valuationSnapshots defaults to null, so the page can still be built without it, and it is
    /// handed to the base as is.
    /// </summary>
    public CreditHealthModel(
        CreditCardService cards,
        LoanService loans,
        CreditHealthService creditHealth,
        NotificationService notifications,
        ResourceShelfService resourceShelf,
        DataProtectionService dataProtection,
        SubscriptionService subscriptions,
        SubscriptionPaymentService subscriptionPayments,
        ManualAccountService manualAccounts,
        PaycheckService paychecks,
        BillSplitService billSplits,
        BalanceTransferService balanceTransfers,
        BillService bills,
        TaxDeductionService taxDeductions,
        ImportedTransactionService importedTransactions,
        ProvenanceStampService provenanceStamps,
        ValuationSnapshotService? valuationSnapshots = null)
        : base(cards, loans, notifications, resourceShelf, dataProtection, subscriptions, subscriptionPayments, manualAccounts, paychecks, billSplits, balanceTransfers, bills, taxDeductions, importedTransactions, valuationSnapshots)
    {
        _creditHealth = creditHealth;
        _provenanceStamps = provenanceStamps;
    }

    public CreditHealthReport Ch { get; private set; } = null!;
    /// <summary>
    /// SupportsGet lets a GET query string value fill this, not only a form post.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? SuccessMessage { get; set; }
    public ProvenanceViewModel UtilizationProvenance { get; private set; } = ProvenanceViewModel.Unavailable;

    public void OnGet(string? tax = null, bool privacy = false)
        => Ch = LoadBase(tax, privacy);
}
