/*
 * Plain property bags that ASP.NET Core model binding fills from posted forms; string fields start
 * empty rather than null, and date fields start at the local date on which each instance is
 * created.
 */
using System;

namespace ZenviVia.Pages;

/// <summary>Form-binding model for moving an inbox import onto an account.</summary>
public class InboxMoveForm
{
    public int TargetAccountId { get; set; }
    public string InboxName { get; set; } = "";
}

// Form-binding model for the "Record a new account" form
public class NewAccountForm
{
    public string AccountName { get; set; } = "";
    public string Institution { get; set; } = "";
    /// <summary>
    /// Holds "Checking" whenever the form posts no account type.
    /// </summary>
    public string AccountType { get; set; } = "Checking";
    public string AccountSubtype { get; set; } = "";
    public string BusinessSubtype { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Last4 { get; set; } = "";
    /// <summary>
    /// Nullable, so a balance that was never entered stays null and can be told apart from a real
    /// zero.
    /// </summary>
    public decimal? CurrentBalance { get; set; }
    /// <summary>
    /// DateTime.Today is read each time an instance is built, so the default follows the server's
    /// local date.
    /// </summary>
    public DateTime BalanceAsOf { get; set; } = DateTime.Today;
    public bool Closed { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>Form-binding model for recording a new loan.</summary>
public class NewLoanForm
{
    public string AccountName { get; set; } = "";
    public string Lender { get; set; } = "";
    /// <summary>
    /// Holds "mortgage" whenever the form posts no loan type.
    /// </summary>
    public string LoanType { get; set; } = "mortgage";
    public string Owner { get; set; } = "";
    public string Last4 { get; set; } = "";
    /// <summary>
    /// Non-nullable amounts here read as 0 when not supplied, so a missing value looks the same as
    /// zero.
    /// </summary>
    public decimal CurrentBalance { get; set; }
    public DateTime BalanceAsOf { get; set; } = DateTime.Today;
    public decimal OriginalPrincipal { get; set; }
    public decimal Apr { get; set; }
    /// <summary>
    /// These optional dates stay null when left blank.
    /// </summary>
    public DateTime? OriginationDate { get; set; }
    public DateTime? MaturityDate { get; set; }
    public decimal MonthlyPayment { get; set; }
    public decimal EscrowMonthly { get; set; }
    public DateTime? NextPaymentDate { get; set; }
    public string Collateral { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>Form-binding model for the inline per-account edit form.</summary>
public class AccountRowEdit
{
    public int AccountId { get; set; }
    public string AccountName { get; set; } = "";
    public string Institution { get; set; } = "";
    public string Type { get; set; } = "";
    public string Owner { get; set; } = "";
    public decimal Balance { get; set; }
    public DateTime StatementDate { get; set; } = DateTime.Today;
    public string Notes { get; set; } = "";
    public string BusinessSubtype { get; set; } = "";
    /// <summary>
    /// Defaults to 0, as does LoanOutstanding, when the edit form posts no value.
    /// </summary>
    public decimal VestedAmount { get; set; }
    public decimal LoanOutstanding { get; set; }
}
