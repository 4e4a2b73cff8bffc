namespace ZenviVia.Core;

/// <summary>
/// The members of a phone recovery archive, by number. The numbers fix the archive layout:
/// the record files 0-4 (in DataService.PhoneRecoveryNames order), the capture files 5-8
/// (PhoneRecoveryCaptureNames order), and the planning files from 9 (PhoneRecoveryPlanningNames
/// order); creating, restoring and validating an archive all index the same way.
/// </summary>
public enum PhoneRecoveryFile
{
    Household = 0,
    Accounts = 1,
    AccountBalances = 2,
    Transactions = 3,
    RequestJournal = 4,
    Notes = 5,
    Mileage = 6,
    ReceiptEvidence = 7,
    CaptureJournal = 8,
    Categories = 9,
    BudgetMonths = 10,
    BudgetJournal = 11,
    BusinessSettings = 12,
    ScheduleCMapping = 13,
    BusinessAssets = 14,
    Business1099Payments = 15,
    TaxContext = 16,
    /// <summary>The retirement inputs, folded into the record revision beside the business
    /// settings; numbered after the planning files.</summary>
    RetirementInputs = 17,
}
