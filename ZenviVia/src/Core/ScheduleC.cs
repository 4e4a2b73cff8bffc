using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.Core
{
    /// <summary>
    /// The filer's business, so the worksheet identifies the business the
    /// Schedule C totals belong to. AccountingMethod is optional.
    /// </summary>
    public class ScheduleCIdentity
    {
        public string BusinessName { get; init; } = "";
        public string BusinessDescription { get; init; } = "";
        public string PrincipalBusinessCode { get; init; } = "";
        // "cash" or "accrual". Blank when the user has not volunteered one.
        public string AccountingMethod { get; init; } = "";
        // Year the business started. Null means the user was never asked.
        public int? StartYear { get; init; }

        /// <summary>
        /// Case is ignored, so "Accrual" and "ACCRUAL" both count; any other value, blank included,
        /// reads as not accrual.
        /// </summary>
        public bool IsAccrual => string.Equals(AccountingMethod, "accrual", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A zero or negative StartYear does not count as given, so a record holding only that
        /// still reports nothing entered.
        /// </summary>
        public bool HasAny =>
            !string.IsNullOrWhiteSpace(BusinessName) ||
            !string.IsNullOrWhiteSpace(BusinessDescription) ||
            !string.IsNullOrWhiteSpace(PrincipalBusinessCode) ||
            !string.IsNullOrWhiteSpace(AccountingMethod) ||
            (StartYear is > 0);
    }

    /// <summary>
    /// Schedule C business expense total, broken out by category.
    /// <para>
    /// GrossAmount is every transaction in the category; DeductibleAmount is the
    /// part that is deductible. For ordinary categories these are equal.
    /// </para>
    /// </summary>
    public class ScheduleCExpenseLine
    {
        /// <summary>
        /// Blank means the category has no form line yet, and such a line is never the meals line.
        /// </summary>
        public string Line { get; set; } = "";            // e.g. "27a" or "" if still unmapped
        public string Label { get; set; } = "";           // IRS label, e.g. "Other expenses"
        public decimal GrossAmount { get; set; }
        public decimal DeductibleAmount { get; set; }
        public int TxCount { get; set; }
        public string SourceFingerprint { get; set; } = "";
        public string ChronologyNeutralSourceFingerprint { get; set; } = "";
        // "common-50", "dot-hours-80" or "preparer-amount"; blank when no
        // special treatment applies.
        public string DeductionTreatment { get; set; } = "";
        // 100 is an ordinary amount.
        public decimal AppliedDeductionRatePct { get; set; } = 100;
        public bool DeductionTreatmentConfirmed { get; set; }
        // The part of the gross amount deducted as standard mileage.
        public decimal StandardMileageAmount { get; set; }

        /// <summary>Line 24b, meals.</summary>
        public bool IsMealsLine => Line == "24b";

        /// <summary>
        /// Exact decimal equality: a deductible amount rounded to cents off an odd-cent gross fails
        /// this test. For example, a gross of 10.01 halves to 5.005, so a stored 5.01 reads as not
        /// halved.
        /// </summary>
        public bool IsMealsHalved =>
            IsMealsLine && DeductibleAmount == GrossAmount * 0.5m;

        // Why the deductible basis differs from GrossAmount. Blank means the
        // basis is the gross amount.
        public string DeductionTreatmentLabel => DeductionTreatment switch
        {
            "common-50" => "50% common treatment",
            "dot-hours-80" => "80% DOT hours-of-service treatment",
            "preparer-amount" => $"{DeductibleAmount:C2} preparer-reviewed amount",
            _ when IsMealsLine => "50% estimate · confirm in Tax Ready",
            _ => ""
        };

        // Gross amount less the standard-mileage piece.
        public decimal TransactionAmount => GrossAmount - StandardMileageAmount;
    }

    /// <summary>
    /// Compared with &gt;=, so a vendor paid exactly the threshold passes the screen.
    /// </summary>
    public sealed record ContractorVendorTotal(
        string Vendor,
        decimal YtdPaid,
        int PaymentCount,
        decimal ReportingThreshold)
    {
        /// <summary>
        /// Year-to-date payments meet the reporting threshold.
        /// </summary>
        public bool MeetsDollarScreen => YtdPaid >= ReportingThreshold;
    }

    /// <summary>One completed trip logged for standard mileage.</summary>
    public sealed record StandardMileageTrip(
        System.DateTime Date,
        string StartLocation,
        string EndLocation,
        string Purpose,
        decimal Miles,
        string Notes,
        decimal RatePerMile)
    {
        /// <summary>
        /// Unrounded product. For example, 12.5 miles at 0.67 gives 8.375; rounding to cents is
        /// left to whoever totals the trips.
        /// </summary>
        public decimal ExactDeduction => Miles * RatePerMile;
    }

    public sealed record StandardMileageSummary(
        System.Collections.Generic.IReadOnlyList<StandardMileageTrip> Trips,
        decimal Miles,
        decimal Deduction);

    /// <summary>
    /// One owner-described cost that sits in the other-expenses part of the worksheet.
    /// </summary>
    public class ScheduleCOtherExpenseItem
    {
        public int CategoryId { get; set; }
        public string Type { get; set; } = "";             // owner's words for the cost
        public decimal Amount { get; set; }
        public int TxCount { get; set; }
    }

    /// <summary>
    /// A cost category whose amount did not reach the worksheet, or rows that
    /// have no category at all (<see cref="NoCategoryId"/>).
    /// </summary>
    public class ScheduleCUnmapped
    {
        /// <summary>
        /// Zero is held back for rows without a category, so a real category id of 0 would be read
        /// as uncategorized.
        /// </summary>
        public const int NoCategoryId = 0;
        public const string NoCategoryName = "Uncategorized (no category)";

        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal MoneyIn { get; set; }
        public decimal MoneyOut { get; set; }
        public int TxCount { get; set; }

        public bool IsNoCategory => CategoryId == NoCategoryId;
    }

    /// <summary>
    /// Sentences that explain held-out categories to the owner.
    /// </summary>
    public static class ScheduleCHeldOutCopy
    {
        public const string OwnMoneySentence =
            "These move your own money between your own accounts, so they " +
            "aren't income or expenses. Recategorize them on Transactions if " +
            "any of them is real business money.";
        public const string ExcludedSentence =
            "You excluded these from reports, so Schedule C " +
            "leaves them out — that setting records your choice, not " +
            "what the money is. Clear \"Exclude this row from budgets " +
            "and reports\" on Transactions if one should count; " +
            "changing its category alone will not bring it back.";

        /// <summary>
        /// True for every reason except "excluded from reports".
        /// </summary>
        public static bool IsOwnMoneyMovement(ScheduleCHeldOutReason reason)
            => reason != ScheduleCHeldOutReason.ExcludedFromReports;

        /// <summary>
        /// The sentences the given reasons call for. Empty when nothing needs
        /// saying.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> SentencesFor(
            System.Collections.Generic.IEnumerable<ScheduleCHeldOutReason> reasons)
        {
            // Duplicate reasons collapse here, so each sentence is added at most once and an empty
            // input yields an empty list.
            var present = reasons.ToHashSet();
            var sentences = new System.Collections.Generic.List<string>();
            // Every reason except the report exclusion shares this one sentence. It comes first,
            // so when both kinds are present the excluded sentence follows it.
            if (present.Any(IsOwnMoneyMovement)) sentences.Add(OwnMoneySentence);
            if (present.Contains(ScheduleCHeldOutReason.ExcludedFromReports))
                sentences.Add(ExcludedSentence);
            return sentences;
        }
    }

    /// <summary>
    /// A cost category kept off this return, and why.
    /// </summary>
    public class ScheduleCHeldOut
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = "";
        // False when the category row itself is gone.
        public bool CategoryExists { get; set; } = true;
        public ScheduleCHeldOutReason Reason { get; set; }
        public decimal Amount { get; set; }
        public decimal MoneyIn { get; set; }
        public decimal MoneyOut { get; set; }

        /// <summary>
        /// True only when money flowed both ways; zero on either side gives false.
        /// </summary>
        public bool HasBothDirections => MoneyIn > 0m && MoneyOut > 0m;

        public int TxCount { get; set; }

        /// <summary>
        /// A reason with no case here gets a blank label.
        /// </summary>
        public string ReasonLabel => Reason switch
        {
            ScheduleCHeldOutReason.TransferCategory => "Moves money between your own accounts",
            ScheduleCHeldOutReason.AccountNamedCategory => "Named after one of your accounts, so it records a transfer",
            ScheduleCHeldOutReason.PairedTransfer => "Already paired with the other side of the transfer",
            ScheduleCHeldOutReason.ExcludedFromReports => "You excluded these from reports",
            ScheduleCHeldOutReason.OwnerEquityOnPersonalAccount =>
                "Owner's draw or contribution recorded on a personal account",
            _ => ""
        };
    }

    /// <summary>
    /// Home office method election. Holds the user's inputs (sqft, months used,
    /// method choice) and computes both deduction methods so the UI can
    /// present a side-by-side comparison.
    ///
    /// Method flag values: 'auto' picks the larger of the two methods;
    /// 'simplified' or 'actual' forces that one.
    /// </summary>
    public class HomeOfficeCalculation
    {
        /// <summary>
        /// The simplified method counts at most 300 square feet, so a larger office adds nothing to
        /// it. For example, 400 sqft over 12 months gives 300 × 5 = 1,500.00.
        /// </summary>
        public decimal OfficeSqft { get; set; }
        /// <summary>
        /// Zero or less makes OfficePercentage and ActualDeduction zero, not a divide by zero.
        /// </summary>
        public decimal HomeSqft { get; set; }
        /// <summary>
        /// Values outside 0..12 are clamped before use. For example, 6 months on a 200 sqft office
        /// gives 200 × 5 × 6 / 12 = 500.00.
        /// </summary>
        public int MonthsUsed { get; set; } = 12;
        /// <summary>
        /// Any value other than "simplified" or "actual", unknown values included, behaves as auto,
        /// and the match is case-sensitive.
        /// </summary>
        public string Method { get; set; } = "auto";   // 'auto' | 'simplified' | 'actual'
        // Annual cost of the home, entered by the owner.
        public decimal AnnualHomeExpenses { get; set; }

        // IRS's simplified-option rule: $5.00 per sqft of office, max 300 sqft,
        // pro-rated to months used / 12.
        public decimal SimplifiedDeduction =>
            System.Math.Round(
                System.Math.Min(OfficeSqft, 300m) *
                5m *
                UsedMonths / 12m,
                2);

        // MonthsUsed clamped to 0..12.
        public int UsedMonths => System.Math.Clamp(MonthsUsed, 0, 12);

        /// <summary>
        /// Uses the clamped months, so 0 or a negative entry is part-year and 15 is not.
        /// </summary>
        public bool IsPartYear => UsedMonths < 12;

        // The tax year the square footage was entered for.
        public int? SettingsYear { get; set; }

        /// <summary>
        /// True once the user has entered the office size.
        /// </summary>
        public bool IsConfigured => OfficeSqft > 0m;

        // regular method percentage = office / total home (capped at 1.0)
        public decimal OfficePercentage =>
            HomeSqft > 0 ? System.Math.Min(1.0m, OfficeSqft / HomeSqft) : 0m;

        // OfficePercentage * AnnualHomeExpenses.
        public decimal ActualDeduction =>
            System.Math.Round(OfficePercentage * AnnualHomeExpenses, 2);

        // 'auto' picks the larger; the forced options use the user's pick.
        public decimal RecommendedDeduction => Method switch
        {
            "simplified" => SimplifiedDeduction,
            "actual"     => ActualDeduction,
            _            => System.Math.Max(SimplifiedDeduction, ActualDeduction),
        };

        /// <summary>
        /// A tie goes to simplified, matching Max in RecommendedDeduction, where either amount is
        /// the same.
        /// </summary>
        public string ChosenMethodLabel => Method switch
        {
            "simplified" => "Simplified (forced)",
            "actual"     => "Actual expense (forced)",
            _            => SimplifiedDeduction >= ActualDeduction ? "Simplified (auto-picked)" : "Actual expense (auto-picked)",
        };
    }

    /// <summary>
    /// User-entered business asset (vehicle / equipment / machinery / etc.).
    /// Cost is what the user entered; depreciation is computed, not stored.
    /// </summary>
    public class BusinessAsset
    {
        public int AssetId { get; set; }
        public string Description { get; set; } = "";
        public System.DateTime AcquiredDate { get; set; }
        public decimal Cost { get; set; }
        public string Method { get; set; } = "Section179";
        public string Notes { get; set; } = "";
        // Vehicle classification; "None" for non-vehicle rows.
        public string VehicleClass { get; set; } = "None";
        // Percent of business use, default 100.
        public decimal BusinessUsePct { get; set; } = 100m;
        // Date disposed of. Null means still in service.
        public System.DateTime? DisposedDate { get; set; } = null;
    }

    /// <summary>Row in the recorded-assets register: one asset projected for a single tax year.</summary>
    public class AssetDepreciationLine
    {
        /// <summary>
        /// Defaults to an empty asset, so this is never null even when no asset is set.
        /// </summary>
        public BusinessAsset Asset { get; set; } = new();
        public decimal CurrentYearDeduction { get; set; }
        public decimal AccumulatedThroughYear { get; set; }
        public decimal RemainingBasis { get; set; }
        public bool FullyDepreciated { get; set; }
        public string ExplanationLine { get; set; } = "";   // human-readable trace for UI
        /// <summary>
        /// Null when no vehicle deferral applies to this asset.
        /// </summary>
        public Section179VehicleDeferral? VehicleDeferral { get; set; }
    }

    public class AssetDepreciationReport
    {
        public int Year { get; set; }
        public List<AssetDepreciationLine> Lines { get; set; } = new();
        public decimal TotalDeduction { get; set; }
        public decimal Section179Elected { get; set; }
        public decimal MacrsDeduction { get; set; }
        public decimal Section179DollarCap { get; set; }
        public decimal BusinessIncomeLimit { get; set; }
        public decimal Section179Allowed { get; set; }
        public decimal Section179Carryforward { get; set; }
        public decimal Section179DollarDisallowed { get; set; }
        public bool Section179IncomeLimited { get; set; }
        public bool Section179DollarCapped { get; set; }
        public decimal Section179VehicleCapExcess { get; set; }
        public decimal PassengerAutoPreparerBasis { get; set; }
        public decimal LowBusinessUseVehicleBasis { get; set; }
        public decimal DeductibleThisYear { get; set; }
    }
}
