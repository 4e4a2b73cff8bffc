using ZenviVia.FinanceCore;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Private Phone/iPad/browser-ready command protocol. Executable only through
/// the native repository verifier owned by the signed hosted runtime. The
/// frontend may clone a newly saved phone business, but writes go back through
/// that native runtime.
/// </summary>
public static class PhoneBusinessCommandContract
{
    /// <summary>
    /// Validate compares this value with the request revision after stripping its fingerprint
    /// suffix, so changing it rejects every client built against the old value.
    /// </summary>
    public const string BaselineRevision = "phone-business-v4";
    /// <summary>
    /// Requests must match this value exactly; there is no range of accepted versions.
    /// </summary>
    public const int SchemaVersion = 2;

    public static string Fingerprint(string baselineRevision)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(baselineRevision ?? string.Empty);
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Keeps the first 16 lowercase hex characters (64 bits) of the SHA-256 of the UTF-8 text,
        // so a fingerprint is always 16 characters long. A null revision is hashed as empty.
        return digest[..16];
    }

    public static string RevisionWithoutFingerprint(string revisionWithFingerprint)
    {
        // The last "-fp-" wins, so "phone-business-v4-fp-" plus 16 hex characters strips back to
        // "phone-business-v4". Text with no marker, or with the marker at index 0, comes back
        // unchanged, and null comes back as empty.
        var index = (revisionWithFingerprint ?? string.Empty).LastIndexOf("-fp-", StringComparison.Ordinal);
        return index > 0 ? revisionWithFingerprint[..index] : revisionWithFingerprint ?? string.Empty;
    }

    /// <summary>
    /// Builds the form that RevisionWithoutFingerprint reverses. The suffix hashes exactly the text
    /// it is appended to.
    /// </summary>
    public static string WithFingerprint(string revisionWithoutFingerprint)
        => revisionWithoutFingerprint + "-fp-" + Fingerprint(revisionWithoutFingerprint);
}

public sealed record PhoneBusinessCommand(
    string CommandType,
    string BaselineRevision,
    int SchemaVersion,
    string BaselineFingerprint,
    PhoneScheduleCControls Controls,
    PhoneScheduleCAccount[] Accounts,
    string? BudgetAccountId = null,
    Guid? HomeOfficeSessionId = null,
    string? HomeOfficeMethod = null,
    string? BaselineReportHash = null)
{
    /// <summary>Optional for older command envelopes. The verifier recomputes the observed banked total anyway; the requested value is strict-validated when present.</summary>
    public string? ExpectedBankedHoursText { get; init; }

    /// <summary>Optional for older envelopes; required by the verifier for any request that both selects a source and banks hours.</summary>
    public string? ExpectedSourceFingerprint { get; init; }

    /// <summary>Optional for pre-0.9.48 envelopes. String-order wire representation of the reviewed DateTimeOffset revision.</summary>
    public string? ExpectedCompletedAtIso { get; init; }

    /// <summary>Optional for pre-0.9.49 clients. Absence is stored as preserve so old shells never silently delete a reviewed Meals setting.</summary>
    public string? MealsReviewAction { get; init; }

    /// <summary>Optional for pre-0.9.49 clients. Required only for use- or mixed-meals requests.</summary>
    public string? MealsExpectedGrossAmount { get; init; }

    /// <summary>Optional accompanying vendor/category source revision for Meals requests.</summary>
    public string? MealsExpectedSourceFingerprint { get; init; }

    /// <summary>True for favourite commands whose outputs have not been reviewed by a user.</summary>
    public bool IsAutomated => string.Equals(CommandType, PhoneBusinessCommandCatalog.SaveAutomatedCommand, StringComparison.Ordinal)
        || string.Equals(CommandType, PhoneBusinessCommandCatalog.RestoreAutomatedCommand, StringComparison.Ordinal);

    /// <summary>
    /// This replaces the record's generated ToString so that controls, accounts and the budget
    /// account id never reach logs. Only counts, lengths and presence flags are printed.
    /// </summary>
    public override string ToString()
    {
        static string Redact(string? value)
            => string.IsNullOrWhiteSpace(value) ? "empty" : $"<{value.Length} chars redacted>";

        // Accounts can still be null after deserialization despite its declared type, so null
        // counts as 0.
        var accounts = Accounts?.Length ?? 0;
        return $"{nameof(PhoneBusinessCommand)} {{ {nameof(CommandType)} = {CommandType}, {nameof(BaselineRevision)} = {BaselineRevision}, {nameof(BaselineFingerprint)} = {BaselineFingerprint}, {nameof(Controls)} = <redacted>, {nameof(Accounts)} = <{accounts} accounts redacted>, {nameof(BudgetAccountId)} = {Redact(BudgetAccountId)}, HomeOfficeSessionId = {(HomeOfficeSessionId.HasValue ? "present" : "absent")}, {nameof(HomeOfficeMethod)} = {HomeOfficeMethod ?? "absent"}, {nameof(BaselineReportHash)} = {BaselineReportHash ?? "absent"} }}";
    }
}

/// <summary>
/// Every answer defaults to an empty string, which the builder treats as unanswered and maps to
/// null or to a core fallback. Amounts default to 0.
/// </summary>
public sealed record PhoneBusinessOrganizerInput(
    string EntityTaxTreatment = "",
    string DistinctBusinessScope = "",
    string AddressLine1 = "",
    string City = "",
    string State = "",
    string PostalCode = "",
    string EinHandling = "",
    string MaterialParticipation = "",
    string Payments1099Required = "",
    string Payments1099Filed = "",
    string AllIncomeRecorded = "",
    string ReceivedFormsReconciled = "",
    string ProcessorGrossRecorded = "",
    decimal Forms1099NecAmount = 0m,
    decimal Forms1099MiscAmount = 0m,
    decimal Forms1099KAmount = 0m,
    string HasInventory = "",
    string HasEmployees = "",
    string HasMultiStateActivity = "",
    string AtRiskStatus = "",
    string MealsDeductionMethod = "",
    decimal MealsPreparerDeductibleAmount = 0m,
    string MealsReviewAction = PhoneBusinessCommandCatalog.MealsPreserveAction,
    string MealsExpectedGrossAmount = "",
    string MealsExpectedSourceFingerprint = "");

public static class PhoneBusinessCommandCatalog
{
    /// <summary>
    /// These strings are wire values matched ordinally, so renaming one breaks every client that
    /// sends it.
    /// </summary>
    public const string CreateCommand = "create_household";
    public const string PhoneCreateCommand = "phone_create_household";
    public const string SaveWorkspaceCommand = "phone_save_current_site_workspace";
    public const string SaveOrganizerCommand = "phone_save_current_site_organizer";
    public const string UseHomeOfficeCommand = "phone_use_home_office";
    public const string RemoveHomeOfficeCommand = "phone_remove_home_office";
    public const string SaveAutomatedCommand = "phone_save_automated_preparation";
    public const string RestoreAutomatedCommand = "phone_restore_automated_preparation";
    public const string SourceImportCommand = "phone_select_business_source_facts";
    public const string SourceRemoveCommand = "phone_remove_business_source_facts";
    public const string BankSourceHourCommand = "phone_bank_source_backed_hour";
    public const string BudgetExpenseCommand = "phone_apply_planning_expense";
    /// <summary>
    /// This is also the default MealsReviewAction for organizer input, so an omitted action keeps
    /// the existing Meals setting.
    /// </summary>
    public const string MealsPreserveAction = "preserve";

    public static (bool Ok, string Code, string Message) Validate(PhoneBusinessCommand? command, string currentRevision)
    {
        if (command is null)
            return (false, "phone_business_validation", "No governed Phone Business request was supplied.");
        if (!String.Equals(command.BaselineRevision, currentRevision, StringComparison.Ordinal))
            return (false, "phone_business_stale", "The visible Phone Business state changed. Review the updated state before trying again.");
        if (command.SchemaVersion != PhoneBusinessCommandContract.SchemaVersion)
            return (false, "phone_business_contract", "The native and browser builds do not support the same Phone Business request shape.");
        // The fingerprint is computed over the whole revision string as sent, including any "-fp-"
        // suffix. It must match the command's fingerprint character for character.
        var expected = PhoneBusinessCommandContract.Fingerprint(command.BaselineRevision);
        if (!String.Equals(command.BaselineFingerprint, expected, StringComparison.Ordinal))
            return (false, "phone_business_fingerprint", "The current state identity does not match this request.");
        // Only the part before the fingerprint suffix is compared with the contract constant. This
        // check runs after the stale and fingerprint checks, so a stale request reports as stale
        // first.
        if (!String.Equals(PhoneBusinessCommandContract.RevisionWithoutFingerprint(command.BaselineRevision), PhoneBusinessCommandContract.BaselineRevision, StringComparison.Ordinal))
            return (false, "phone_business_contract", "This request uses an unsupported Phone Business state revision.");
        if (!IsKnownCommand(command.CommandType))
            return (false, "phone_business_contract", "This iPhone or iPad build supports a different Phone Business request set.");
        var source = command.BaselineReportHash ?? string.Empty;
        // An absent or empty report hash is allowed here. Otherwise the hash must be exactly 64
        // lowercase hex characters, and uppercase is rejected.
        var known = string.IsNullOrEmpty(source) || System.Text.RegularExpressions.Regex.IsMatch(source, "^[a-f0-9]{64}$");
        if (!known)
            return (false, "phone_business_source_contract", "The dated source revision is not recognized.");
        if (source.Length > 0 && source.Length != 64)
            return (false, "phone_business_source_contract", "The dated source revision is incomplete. Choose the site page again.");
        // A removal request must carry a session id equal to Guid.Empty. A missing id or any real
        // id is rejected, and the method may only be empty or "none".
        if (String.Equals(command.CommandType, RemoveHomeOfficeCommand, StringComparison.Ordinal)
            && (command.HomeOfficeSessionId is not Guid removeSessionId
                || removeSessionId != Guid.Empty
                || (!String.IsNullOrEmpty(command.HomeOfficeMethod) && !String.Equals(command.HomeOfficeMethod, "none", StringComparison.Ordinal))))
            return (false, "phone_business_contract", "The iPhone or iPad build supports a different Phone Business office request shape.");
        // Automated save and restore both need a report hash and a method of exactly "none". An
        // empty method fails here even though the general method check below would allow it.
        if ((String.Equals(command.CommandType, SaveAutomatedCommand, StringComparison.Ordinal)
            || String.Equals(command.CommandType, RestoreAutomatedCommand, StringComparison.Ordinal))
            && (String.IsNullOrWhiteSpace(source)
                || String.IsNullOrEmpty(command.HomeOfficeMethod)
                || !String.Equals(command.HomeOfficeMethod, "none", StringComparison.Ordinal)))
            return (false, "phone_business_contract", "This build supports a different faithful website calculation save contract.");
        // An empty or null method passes. Any other value must be one of the three listed
        // spellings, compared case-sensitively.
        if (!String.IsNullOrEmpty(command.HomeOfficeMethod) && command.HomeOfficeMethod is not ("none" or "simplified" or "actual_expenses"))
            return (false, "phone_business_contract", "The iPhone or iPad build supports a different Phone Business office method set.");
        // On success, the code and message are always empty strings, not null.
        return (true, string.Empty, string.Empty);
    }

    /// <summary>
    /// Every command constant has to be listed here, or Validate rejects it as an unknown request.
    /// A null type returns false.
    /// </summary>
    public static bool IsKnownCommand(string? type)
        => String.Equals(type, CreateCommand, StringComparison.Ordinal)
            || String.Equals(type, PhoneCreateCommand, StringComparison.Ordinal)
            || String.Equals(type, SaveWorkspaceCommand, StringComparison.Ordinal)
            || String.Equals(type, SaveOrganizerCommand, StringComparison.Ordinal)
            || String.Equals(type, UseHomeOfficeCommand, StringComparison.Ordinal)
            || String.Equals(type, RemoveHomeOfficeCommand, StringComparison.Ordinal)
            || String.Equals(type, SaveAutomatedCommand, StringComparison.Ordinal)
            || String.Equals(type, RestoreAutomatedCommand, StringComparison.Ordinal)
            || String.Equals(type, SourceImportCommand, StringComparison.Ordinal)
            || String.Equals(type, SourceRemoveCommand, StringComparison.Ordinal)
            || String.Equals(type, BankSourceHourCommand, StringComparison.Ordinal)
            || String.Equals(type, BudgetExpenseCommand, StringComparison.Ordinal);
}

public sealed record PhoneBusinessPreparation(
    Guid HouseholdId,
    int TaxYear,
    string Revision,
    ScheduleCIdentity Identity,
    ScheduleCTaxOrganizer Organizer,
    PhoneBusinessAccount[] Accounts,
    PhoneBusinessMealsSnapshot Meals);

/// <summary>Strict, fail-closed Meals snapshot used by the website box and iPhone/iPad review screen.</summary>
/// <param name="State">No, Prepared/has receipts, or Mixed business and personal.</param>
/// <param name="UseBasis">Required breakdown for Yes Form 4562-A or Mixed Line 24b.</param>
/// <param name="LimitReviewed">Required Yes/No answer for over the employee-rate limit.</param>
/// <param name="PreparerDeductibleAmount">Exact dollar amount for the no-confirmed-receipts special case.</param>
/// <param name="IncurredAmount">Display/result total Line 24b amount for Mixed.</param>
/// <param name="GrossAmount">Stored full gross entered for a Modified Accrual pair or Mixed tax-only reduction, or the required displayed full expense for an actual special allowance.</param>
/// <param name="FiftyPercentAmount">The exact already-excluded seller, company, or prepared amount, or the employer-paid timing friend rows becoming one amount at the link.</param>
/// <param name="TicketParticipantCount">Event-ticket specialty only: selected 1-50 filed people preparing immediately after service, or Partner plus all Applicants.</param>
/// <param name="ApplicantPreparerMealCount">Timing friend-allocation specialty only: partner, 0-50 applicants, cook, and partner-computed business fraction.</param>
public sealed record PhoneBusinessMealsSnapshot(
    string State,
    string UseBasis,
    string LimitReviewed,
    decimal PreparerDeductibleAmount,
    decimal IncurredAmount,
    decimal GrossAmount,
    decimal FiftyPercentAmount,
    string Facts,
    string Caution,
    string Recommendation,
    int TicketParticipantCount = 0,
    int ApplicantPreparerMealCount = 0)
{
    /// <summary>
    /// This is the fallback when no Meals snapshot is given. It answers "no" with all amounts at
    /// zero, so the organizer receives a Meals preparer amount of 0.
    /// </summary>
    public static readonly PhoneBusinessMealsSnapshot None = new("no", "", "no", 0m, 0m, 0m, 0m, "", "", "");
}

/// <summary>Pure adapter from the Phone workspace's native answer snapshots to Schedule C organizer answers.</summary>
public static class PhoneBusinessOrganizerBuilder
{
    /// <summary>
    /// Equivalent to the longer overload with no Meals answers.
    /// </summary>
    public static ScheduleCTaxOrganizer Build(
        PhoneBusinessOrganizerInput input,
        ScheduleCPaymentReconciliation core,
        bool materiallyParticipated,
        decimal startupCostBeyondLimit,
        decimal officeProRata,
        decimal travelMileageCost) => Build(input, core, materiallyParticipated, startupCostBeyondLimit, officeProRata, travelMileageCost, PhoneBusinessMealsSnapshot.None);

    public static ScheduleCTaxOrganizer Build(
        PhoneBusinessOrganizerInput? input,
        ScheduleCPaymentReconciliation core,
        bool materiallyParticipated,
        decimal startupCostBeyondLimit,
        decimal officeProRata,
        decimal travelMileageCost,
        PhoneBusinessMealsSnapshot? meals)
    {
        // Null input and null Meals are replaced with all-unanswered defaults rather than
        // rejected.
        input ??= new PhoneBusinessOrganizerInput();
        meals ??= PhoneBusinessMealsSnapshot.None;
        // The match is exact and case-sensitive, so "Yes" counts as unanswered.
        static bool Known(string value, params string[] permitted) => Array.Exists(permitted, item => string.Equals(value, item, StringComparison.Ordinal));
        // Organizer fields are prepared-state answers, not durable identity. The community standard has no
        // warehouse, no invariable start/end dates, and no multi-state record unless those facts change.
        var allPaymentsRecorded = Known(input.AllIncomeRecorded, "yes", "no") ? (bool?)string.Equals(input.AllIncomeRecorded, "yes", StringComparison.Ordinal) : null;
        var receivedFormsReconciled = Known(input.ReceivedFormsReconciled, "yes", "no") ? (bool?)string.Equals(input.ReceivedFormsReconciled, "yes", StringComparison.Ordinal) : null;
        // "not_applicable" is accepted but maps to false, not null.
        var processorGrossRecorded = Known(input.ProcessorGrossRecorded, "yes", "no", "not_applicable") ? (bool?)string.Equals(input.ProcessorGrossRecorded, "yes", StringComparison.Ordinal) : null;
        // Only the exact string "2" selects the 629 method. Empty or any other value falls back to
        // the fifty-percent method.
        var method = string.Equals(input.MealsDeductionMethod, "2", StringComparison.Ordinal) ? MealsDeductionMethod.SixHundredTwentyNine : MealsDeductionMethod.FiftyPercent;
        // For 1099 requirement, an unrecognized answer falls back to the core reconciliation
        // value, while "not_sure" and "not_applicable" give null. For filing, "no_payer" counts as
        // false. For at-risk, "at_risk" gives true, and an unrecognized answer falls back to the
        // inverse of core.AtRiskFullyCovered, or null when that is unknown. All 1099 and Meals
        // amounts are clamped at zero, so a negative entry never reduces a total.
        return ScheduleCTaxOrganizer.Build(
            core: core,
            entityTaxTreatment: EntityTaxTreatment.Other,
            distinctBusinessScope: null,
            payments1099Required:
                Known(input.Payments1099Required, "yes", "no", "not_sure", "not_applicable")
                ? string.Equals(input.Payments1099Required, "yes", StringComparison.Ordinal) ? true : string.Equals(input.Payments1099Required, "no", StringComparison.Ordinal) ? false : (bool?)null
                : core.Forms1099Required,
            payments1099Filed: Known(input.Payments1099Filed, "yes", "no", "no_payer", "not_sure", "not_applicable") ? string.Equals(input.Payments1099Filed, "yes", StringComparison.Ordinal) ? true : Known(input.Payments1099Filed, "no", "no_payer") ? false : (bool?)null : null,
            allPaymentsRecorded: allPaymentsRecorded,
            receivedFormsReconciled: receivedFormsReconciled,
            startupCostBeyondLimit: startupCostBeyondLimit,
            ein: EinHandling.NoEinRequired,
            address: new ScheduleCAddress(string.Empty, string.Empty, string.Empty, string.Empty, IsPostalReturnAddress: false, ReturnFilingState: null),
            materiallyParticipated: materiallyParticipated,
            mealsDeductionMethod: method,
            forms1099NecAmount: Math.Max(0m, input.Forms1099NecAmount),
            // Keep non-NEC subtotals separate so conflicting or duplicative 1099 questions cannot be added back together.
            forms1099MiscAmount: Math.Max(0m, input.Forms1099MiscAmount),
            forms1099KAmount: Math.Max(0m, input.Forms1099KAmount),
            amountsMatchExpenseRecords: core.AmountsMatchExpenseRecords,
            processorGrossRecorded: processorGrossRecorded,
            mealsPreparerDeductibleAmount: Math.Max(0m, meals.PreparerDeductibleAmount),
            officeProRata: officeProRata,
            travelMileageCost: travelMileageCost,
            inventoryUsed: Known(input.HasInventory, "yes", "no") ? string.Equals(input.HasInventory, "yes", StringComparison.Ordinal) : null,
            hasEmployees: Known(input.HasEmployees, "yes", "no", "not_yet") ? string.Equals(input.HasEmployees, "yes", StringComparison.Ordinal) ? true : string.Equals(input.HasEmployees, "no", StringComparison.Ordinal) ? false : (bool?)null : null,
            hasMultiStateActivity: Known(input.HasMultiStateActivity, "yes", "no", "not_yet") ? string.Equals(input.HasMultiStateActivity, "yes", StringComparison.Ordinal) ? true : string.Equals(input.HasMultiStateActivity, "no", StringComparison.Ordinal) ? false : (bool?)null : null,
            atRiskStatus: Known(input.AtRiskStatus, "not_at_risk", "at_risk", "not_applicable") ? string.Equals(input.AtRiskStatus, "at_risk", StringComparison.Ordinal) ? true : string.Equals(input.AtRiskStatus, "not_at_risk", StringComparison.Ordinal) ? false : (bool?)null : core.AtRiskFullyCovered.HasValue ? !core.AtRiskFullyCovered.Value : null);
    }
}
