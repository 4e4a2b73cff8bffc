/*
 * Data holders for the business edit forms. They cover bank-style accounts, quick-start monthly
 * figures, vendor payment totals, home-office inputs, assets and receipt category exemption
 * choices. Only Vendor1099Summary computes anything: it flags a vendor against a threshold that
 * defaults to BusinessModel.Reportable1099Threshold.
 */
using System;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class BusinessAccountEdit
{
    public int AccountId { get; set; }
    public string AccountName { get; set; } = "";
    public string Institution { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal Balance { get; set; }
    /// <summary>
    /// Today is read when each instance is constructed, so a new form starts on the current date.
    /// </summary>
    public DateTime StatementDate { get; set; } = DateTime.Today;
    public string Notes { get; set; } = "";
}

public class BusinessQuickStartEdit
{
    /// <summary>
    /// Nullable, so a form can hold no figure at all, as distinct from zero.
    /// </summary>
    public decimal? MonthlyIncome { get; set; }
    public decimal? MonthlyExpense { get; set; }
}

public class Vendor1099Summary
{
    public string Vendor { get; set; } = "";
    public decimal YtdPaid { get; set; }
    public int PaymentCount { get; set; }
    // "1099 status": reportable once YtdPaid meets the threshold.
    public decimal ReportingThreshold { get; set; } = BusinessModel.Reportable1099Threshold;
    /// <summary>
    /// With ReportingThreshold at 600, YtdPaid 600 gives true because the test is inclusive, while
    /// 599.99 gives false.
    /// </summary>
    public bool RequiresForm => YtdPaid >= ReportingThreshold;
}

public class HomeOfficeEdit
{
    public string Method { get; set; } = "auto";
    public decimal OfficeSqft { get; set; }
    public decimal HomeSqft { get; set; }
    public int MonthsUsed { get; set; } = 12;
    public decimal AnnualHomeExpenses { get; set; }
}

public class AssetEdit
{
    public string Description { get; set; } = "";
    public decimal Cost { get; set; }
    public DateTime AcquiredDate { get; set; } = DateTime.Today;
    public string Method { get; set; } = "Section179";
    public string Notes { get; set; } = "";
    public string VehicleClass { get; set; } = "";
    public decimal BusinessUsePct { get; set; } = 100m;
}

public sealed record ReceiptExemptChoice(int CategoryId, string Name, bool IsExempt);
