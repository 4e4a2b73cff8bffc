/*
 * Holds one tax year's owner answers that reach beyond Schedule C itself: W-2 wages, health
 * insurance, retirement, QBI, cash payments over the Form 8300 rules and sales tax. The question
 * fields are strings that default to empty rather than bools, so an unanswered question stays
 * apart from a "no". The class only stores values; nothing here validates them or relates one
 * field to another.
 */
namespace ZenviVia.Core;

public sealed class ScheduleCReturnHandoff
{
    public int Year { get; set; }
    public string ScheduleCOwnerAttribution { get; set; } = "";
    public decimal OwnerW2SocialSecurityWages { get; set; }
    public decimal ReturnW2MedicareWages { get; set; }
    public string HasW2Wages { get; set; } = "";
    public string HasSelfEmployedHealthInsurance { get; set; } = "";
    public decimal SelfEmployedHealthInsurancePremiums { get; set; }
    public string EligibleForEmployerCoverage { get; set; } = "";
    public string HasMarketplaceForm1095A { get; set; } = "";
    public string HasOwnerRetirementContribution { get; set; } = "";
    public string OwnerRetirementPlanType { get; set; } = "";
    public decimal OwnerRetirementContribution { get; set; }
    public string SstbStatus { get; set; } = "";
    public string HasPriorQbiLossCarryforward { get; set; } = "";
    public decimal PriorQbiLossCarryforward { get; set; }
    public string HasOtherBusinessIncome { get; set; } = "";
    public string HasReportableCashPayments { get; set; } = "";
    public decimal ReportableCashReceiptAmount { get; set; }
    /// <summary>
    /// Null means no trigger date has been recorded, as distinct from a real date.
    /// </summary>
    public DateTime? ReportableCashTriggerDate { get; set; }
    public string Form8300Status { get; set; } = "";
    /// <summary>
    /// Null means no filing date is recorded, whatever Form8300Status says.
    /// </summary>
    public DateTime? Form8300FiledDate { get; set; }
    public string Form8300CustomerStatementStatus { get; set; } = "";
    public string HasSalesTaxObligation { get; set; } = "";
    public string SalesTaxJurisdictions { get; set; } = "";
    /// <summary>
    /// The five sales tax amounts are stored independently; no roll-forward from opening payable to
    /// year-end payable is computed or enforced here.
    /// </summary>
    public decimal SalesTaxOpeningPayable { get; set; }
    public decimal SalesTaxCollected { get; set; }
    public decimal SalesTaxRemitted { get; set; }
    public decimal SalesTaxRefundedToCustomers { get; set; }
    public decimal SalesTaxYearEndPayable { get; set; }
    public string SalesTaxRecordsReconciled { get; set; } = "";
    public string SalesTaxIncludedInReceipts { get; set; } = "";
    public string Notes { get; set; } = "";
}
