using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// Form model for the settings-style edit page behind one business's tax details.
///
/// Mirrors <see cref="BusinessTaxDetails"/> but as nullable inputs, so an integer field
/// can be left blank without the model binder failing the whole form. Enum-backed choices
/// stay as <c>string</c>s: a malformed value should degrade to "not recorded", never to a
/// binder exception.
/// </summary>
public sealed class BusinessTaxDetailsInput
{
    /// <summary>
    /// Nullable so a blank start year binds as null rather than failing the form; treat null as
    /// "not recorded".
    /// </summary>
    public int? BusinessStartYear { get; set; }
    public string BusinessName { get; set; } = "";
    public string BusinessDescription { get; set; } = "";
    public string PrincipalBusinessCode { get; set; } = "";
    public string AccountingMethod { get; set; } = "";
    public string EntityTaxTreatment { get; set; } = "";
    public string DistinctBusinessScope { get; set; } = "";
    public string AddressLine1 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
    /// <summary>
    /// Yes/no style answers are plain strings, so an empty or unknown value means "not recorded"
    /// rather than a binding error.
    /// </summary>
    public string EinHandling { get; set; } = "";
    public string MaterialParticipation { get; set; } = "";
    public string Payments1099Required { get; set; } = "";
    public string Payments1099Filed { get; set; } = "";
}

/// <summary>Form model for the income-records walkthrough step on one business.</summary>
public sealed class BusinessTaxIncomeInput
{
    /// <summary>
    /// Non-nullable decimals, so a blank amount binds to zero and is indistinguishable from an
    /// entered zero.
    /// </summary>
    public decimal Forms1099NecAmount { get; set; }
    public decimal Forms1099MiscAmount { get; set; }
    public decimal Forms1099KAmount { get; set; }
    public string AllIncomeRecorded { get; set; } = "";
    public string ReceivedFormsReconciled { get; set; } = "";
    public string ProcessorGrossRecorded { get; set; } = "";
}

/// <summary>Form model for the business-scope walkthrough step on one business.</summary>
public sealed class BusinessTaxScopeInput
{
    public string HasInventory { get; set; } = "";
    public string HasEmployees { get; set; } = "";
    public string HasMultiStateActivity { get; set; } = "";
}

/// <summary>Form model for the at-risk + passive-activity walkthrough step on one business.</summary>
public sealed class BusinessTaxAtRiskInput
{
    public string AtRiskStatus { get; set; } = "";
}

/// <summary>Form model for the extended-meals walkthrough step on one business.</summary>
public sealed class BusinessTaxMealsInput
{
    /// <summary>
    /// A blank field binds to zero here too, so zero does not by itself mean the preparer confirmed
    /// no deduction.
    /// </summary>
    public decimal PreparerDeductibleAmount { get; set; }
    public string DeductionMethod { get; set; } = "";
}
