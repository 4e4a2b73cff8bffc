using System.Globalization;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.Services;

/// <summary>Database access and portable CSV projection.</summary>
public partial class DataService
{
    /// <summary>Returns federal estimated-tax payments made after this tax
    /// year's Q4 due date but before the next year's Q1 due date (and not
    /// after <paramref name="asOf"/>) that the user hasn't yet attributed to
    /// a tax year. Each amount is capped at what is still standing for that
    /// transaction, and nothing is returned once Q4 has no remaining dollars.
    /// These are hypotheticals to surface for user review; this method never
    /// changes any figure by itself.</summary>
    public IReadOnlyList<(string TxId, DateTime WhenDate, decimal Unallocated)> GetUnattributedLateQ4Payments(EstimatedTaxInstallmentSchedule schedule, DateTime asOf)
    {
        // Anything other than exactly four installments leaves Installments[3] undefined as Q4, so
        // the method returns an empty list rather than indexing it. A fully covered Q4 also has
        // nothing left for a late payment to settle.
        if (schedule.Installments.Count != 4 || schedule.Installments[3].RemainingDollars <= 0m)
            return Array.Empty<(string, DateTime, decimal)>();
        var answers = ReadEstimatedTaxPaymentYearAnswers();
        var q4Due = schedule.Installments[3].DueDate.Date;
        var nextQ1Due = GetQuarterlyEstimatedTaxDeadlines(schedule.TaxYear + 1)[0].Due.Date;
        var payments = AttributeEstimatedTaxPaymentsToTaxYears(true, out var standing, asOf);
        // Sums the standing amounts per transaction so a TxId that appears in several standing
        // entries is capped by its combined total. The comparer matches the case-insensitive
        // lookup used when saving an answer, so "abc" and "ABC" share one cap.
        var originalByTxId = standing
            .Where(s => s.TransactionId.Length > 0)
            .GroupBy(s => s.TransactionId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Amount), StringComparer.OrdinalIgnoreCase);
        return payments
            .Where(p => p.IsFederal && p.Amount > 0 && p.TransactionId.Length > 0 &&
                        !answers.ContainsKey(p.TransactionId) &&
                        p.Date.Date > q4Due && p.Date.Date < nextQ1Due &&
                        p.Date.Date <= asOf.Date)
            .Select(p => (p.TransactionId,
                          p.Date,
                          Unallocated: Math.Min(p.Amount, originalByTxId.GetValueOrDefault(p.TransactionId))))
            .Where(p => p.Unallocated > 0m)
            .OrderBy(p => p.Date)
            .ToList();
    }

    /// <summary>Saves the user's answer to "which tax year's estimated-tax
    /// required payment did this disbursement count toward?" for a single
    /// payment. <paramref name="taxYear"/> must be the data year itself or
    /// <c>planYear + 1</c> — the window a 1040-ES Q4 due on Jan 15 for year
    /// N-1 can legitimately count toward N.</summary>
    public bool SaveEstimatedTaxPaymentYear(string txId, int taxYear, int planYear,
        EstimatedTaxInstallmentSchedule schedule, DateTime asOf)
    {
        if (string.IsNullOrWhiteSpace(txId)) return false;
        // Only the plan year or the year after it is accepted. Any other year returns false and
        // writes nothing.
        if (taxYear != planYear && taxYear != planYear + 1) return false;
        // Eligibility is recomputed from the current schedule and asOf instead of being trusted
        // from the caller. A txId the list did not offer is refused unless an answer for it
        // already exists.
        var eligible = GetUnattributedLateQ4Payments(schedule, asOf)
            .Any(p => string.Equals(p.TxId, txId, StringComparison.OrdinalIgnoreCase));
        var existing = ReadEstimatedTaxPaymentYearAnswers();
        // First save answers the question for an otherwise Jan-15 Q4-deadline
        // payment. Once saved, either year (the adjacent-year alternative the
        // user is choosing between) stays editable in later data years too.
        if (!eligible && !existing.ContainsKey(txId)) return false;
        // The key is trimmed but the lookups above use the untrimmed txId. A txId with surrounding
        // spaces can pass eligibility yet be stored under a different key.
        UpsertBusinessSetting(EstimatedTaxPaymentYearKeyPrefix + txId.Trim(),
            taxYear.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>Total federal and state estimated-tax payments for the year,
    /// netted per due-quarter column so a reversal offsets the payments in
    /// its own column rather than the whole year.</summary>
    public decimal SumEstimatedTaxPayments(int year) =>
        BucketEstimatedTaxByQuarter(year, GetEstimatedTaxPayments(year, false), out _).Sum(b => b.Federal + b.State);

    private List<(string Quarter, DateTime Due, decimal Federal, decimal State)> BucketEstimatedTaxByQuarter(int year, List<(string TxId, DateTime When, decimal Amount, bool IsFederal)> payments, out decimal unmatchedReversal)
    {
        var deadlines = GetQuarterlyEstimatedTaxDeadlines(year);
        int NextColumn(DateTime whenDate)
        {
            // FindIndex returns the first deadline on or after the payment date, so a payment made
            // on a due date lands in that quarter's column. A payment dated after the last
            // deadline gets -1 and is folded into the final column rather than dropped.
            int i = Array.FindIndex(deadlines, d => d.Due.Date >= whenDate.Date);
            // Clamping to the last column keeps every payment counted in the year's total. A late
            // January payment therefore offsets Q4 instead of falling outside all four buckets.
            return i >= 0 ? i : deadlines.Length - 1;
        }
        // Bucket into fixed, unpeeled columns first, then net each column
        // independently — see EstimatedTaxInstallmentMath.NetIntoColumns.
        // A net-negative payment here is an unmatched reversal.
        var dueByQuarter = EstimatedTaxInstallmentMath.NetIntoColumns(
            payments.Where(p => p.IsFederal).Select(p => (p.When, NextColumn(p.When), p.Amount)),
            deadlines.Length, out var federalUnmatchedReversal);
        var stateByQuarter = EstimatedTaxInstallmentMath.NetIntoColumns(
            payments.Where(p => !p.IsFederal).Select(p => (p.When, NextColumn(p.When), p.Amount)),
            deadlines.Length, out var stateUnmatchedReversal);
        unmatchedReversal = federalUnmatchedReversal + stateUnmatchedReversal;
        return deadlines
            .Select((d, i) => (d.Quarter, d.Due, Federal: dueByQuarter[i], State: stateByQuarter[i]))
            .ToList();
    }

    /// <summary>Read-only aggregation of this year's already-captured
    /// estimated-tax payments into one paid-to-date running total plus an
    /// evenly-paced-to-date pace line and that delta — the same per-
    /// jurisdiction filter <see cref="GetEstimatedTaxPayments"/> applies.
    /// <paramref name="target"/> is the caller's (the tax-bars view's)
    /// that-year combined rough tax estimate, at the same narrower filter;
    /// neither a new stored number nor a derived safe harbor figure.</summary>
    public EstimatedTaxJar GetEstimatedTaxJar(int year, decimal target, bool federalOnly = false, DateTime? asOf = null)
    {
        DateTime today = (asOf ?? DateTime.Today).Date;
        var (federalCat, stateCat) = ResolveEstimatedTaxCategoryIds(federalOnly);
        var payments = GetEstimatedTaxPayments(year, federalOnly);
        if (federalOnly)
            payments = payments.Where(p => p.IsFederal).ToList();
        // Only payments on or before today are bucketed. A reversal dated in the future therefore
        // cannot reduce today's paid total.
        var paidToDate = payments.Where(p => p.Date.Date <= today).ToList();
        // Future-dated payments are summed separately as scheduled dollars and never count toward
        // paid-to-date. A net-negative future total is shown as 0.
        var plannedTotal = Math.Max(0m, payments.Where(p => p.Date.Date > today).Sum(p => p.Amount));
        var dueByQuarter = BucketEstimatedTaxByQuarter(year, paidToDate, out var unmatchedReversal);
        decimal paidTotal = dueByQuarter.Sum(b => b.Federal + b.State);
        // A negative target is treated as 0, so Remaining and EvenPaceToDate never go below zero
        // because of the target.
        decimal targetAmount = Math.Max(0m, target);
        int quartersElapsed = GetQuarterlyEstimatedTaxDeadlines(year).Count(d => d.Due.Date <= today);
        // Even pace is a straight quarter fraction of the target. For example, a $12,000 target
        // after 2 due dates gives $6,000. The result is the full target once all four have passed,
        // and 0 before Q1.
        decimal expectedAtQuarterFour = targetAmount * quartersElapsed / 4m;
        return new EstimatedTaxJar
        {
            Year = year,
            FederalOnly = federalOnly,
            Target = targetAmount,
            PaidToDate = paidTotal,
            ScheduledDollars = plannedTotal,
            UnmatchedReversalDollars = unmatchedReversal,
            Remaining = Math.Max(0m, targetAmount - paidTotal),
            EvenPaceToDate = expectedAtQuarterFour,
            AheadBehindDelta = paidTotal - expectedAtQuarterFour,
            QuartersElapsed = quartersElapsed,
            HasCategory = federalOnly ? !string.IsNullOrEmpty(federalCat) : !string.IsNullOrEmpty(federalCat) || !string.IsNullOrEmpty(stateCat),
            ByQuarter = dueByQuarter.Select(b => new EstimatedTaxQuarter { Quarter = b.Quarter, Due = b.Due, Paid = b.Federal + b.State }).ToList()
        };
    }

    /// <summary>Reads the adviser's prior-year facts and the current saved tax
    /// picture. A year-N step plan can be combined from saved projected final
    /// tax, income, and profit; estimated payments, the capped Q4 safe harbor,
    /// attribution, and jar are never inputs.</summary>
    public EstimatedTaxSafeHarborPlan GetEstimatedTaxSafeHarbor(int year)
    {
        decimal priorTax = ReadBusinessSetting("PriorYearTax", -1m);
        int planYear = (int)ReadBusinessSetting("EstimatedTaxPlanYear", -1m);
        // Prior-year facts saved for a different plan year are flagged stale and then ignored. The
        // values below all fall back to 0 or -1 instead of carrying last year's numbers forward.
        var springboardStale = priorTax >= 0 && planYear != year;
        var values = planYear == year && priorTax >= 0;
        decimal tax = values ? Math.Max(0m, priorTax) : 0m;
        // A saved AGI of -1 means "not provided". agiProvided records that, while agi itself is
        // clamped to 0 for the computation.
        decimal savedAgi = values ? ReadBusinessSetting("PriorYearAgi", -1m) : -1m;
        bool agiProvided = savedAgi >= 0m;
        decimal agi = Math.Max(0m, savedAgi);
        decimal withholding = values ? Math.Max(0m, ReadBusinessSetting("ExpectedWithholding", 0m)) : 0m;

        var filing = LoadAccountantTaxContext().Filing;
        // Year-N projection inputs: the saved projected income and profit for
        // the capped-planning step, and the plan year they were saved for.
        int projectionPlanYear = (int)ReadBusinessSetting("ProjectionPlanYear", -1m);
        var projectedIncome = ReadBusinessSetting("ProjectedCurrentYearIncome", -1m);
        var projectedProfit = ReadBusinessSetting("ProjectedCurrentYearProfit", -1m);
        // A projection needs positive income and non-negative profit. Zero income counts as no
        // projection.
        var projectionAvailable = projectedIncome > 0m && projectedProfit >= 0m;
        // A projectionPlanYear of -1 means the plan year was never saved. In that case the
        // projection is not called stale, but it also fails the equality check for
        // projectionCurrent below.
        var projectionStale = projectionAvailable && projectionPlanYear > 0 && projectionPlanYear != year;
        // Same MFS precedence the "Step projection" card already uses — the saved
        // filing-status snapshot wins over LoadAccountantTaxContext's current
        // business setting; unknown/missing falls back to single.
        var projectionFS = string.Equals((FindBusinessSettingValue(ReadBusinessSettingsRows(), "ProjectionFilingStatus") ?? "").Trim(), "joint", StringComparison.OrdinalIgnoreCase) ? FilingStatus.Mfj : FilingStatus.Single;
        var projectionW2 = ReadBusinessSetting("ProjectedCurrentYearW2Wages", -1m);
        var projectionInvestment = ReadBusinessSetting("ProjectedCurrentYearInvestmentIncome", -1m);
        decimal? projectedW2 = projectionAvailable && projectionW2 >= 0m ? projectionW2 : null;
        decimal? projectedInvestment = projectionAvailable && projectionInvestment >= 0m ? projectionInvestment : null;
        decimal? projectedFinalTax = null;
        CurrentYearTaxProjection breakdown = default;
        // The projection is used only when the prior-year inputs are current too. Otherwise
        // projectedFinalTax stays null and the breakdown stays at its default values.
        var projectionCurrent = values && projectionAvailable && projectionPlanYear == year;
        if (projectionCurrent)
        {
            breakdown = CurrentYearTaxProjectionMath.Project(projectedIncome, Math.Max(0m, projectedProfit), projectionFS, year, 0m, projectedW2 ?? 0m, projectedInvestment ?? 0m);
            projectedFinalTax = breakdown.ProjectedTotalTax;
        }

        var result = EstimatedTaxMath.Compute(tax, agi, filing, withholding, projectedFinalTax, true, true, agiProvided);
        var (next, nextLabel) = NextDeadlineForTaxYear(year, DateTime.Today);
        // This uses the real current date, not an asOf argument, so DueToDate reflects the
        // quarters passed as of when this method runs.
        var quartersElapsed = GetQuarterlyEstimatedTaxDeadlines(year).Count(d => d.Due.Date <= DateTime.Today);
        return new EstimatedTaxSafeHarborPlan
        {
            Year = year, HasInputs = values, InputsStale = springboardStale, SavedPlanYear = planYear,
            PriorYearTax = tax, PriorYearAgi = agi, PriorYearAgiProvided = agiProvided, ExpectedWithholding = withholding,
            Result = result, NextDeadline = next, NextDeadlineLabel = nextLabel, QuartersElapsed = quartersElapsed, DueToDate = result.PerInstallmentAmount * quartersElapsed,
            HasProjection = projectionCurrent, ProjectionStale = projectionStale, ProjectionFilingJoint = projectionFS == FilingStatus.Mfj, ProjectedCurrentYearIncome = projectionAvailable ? projectedIncome : 0m, ProjectedCurrentYearProfit = projectionAvailable ? Math.Max(0m, projectedProfit) : 0m,
            ProjectedCurrentYearTotalTax = breakdown.ProjectedTotalTax,
            ProjectedIncomeTax = breakdown.OrdinaryIncomeTax,
            ProjectedSeTax = breakdown.SelfEmploymentTax,
            ProjectedAdditionalMedicareOnWages = breakdown.AdditionalMedicareOnWages,
            ProjectedNiit = breakdown.NetInvestmentIncomeTax,
            ProjectedW2Wages = projectedW2, ProjectedInvestmentIncome = projectedInvestment
        };
    }

    /// <summary>Four required installments from our own total-dollar safe harbor
    /// and the honest installment splitter — Q4 absorbs spread rounding. Current
    /// data uses captured payments before due dates, tax-year-overridden
    /// payments, and statement disbursements; unrelated future tax years and
    /// pending transactions never reduce a remaining installment.</summary>
    public CalcResult<EstimatedTaxInstallmentSchedule> GetEstimatedTaxInstallments(EstimatedTaxSafeHarborPlan plan, DateTime asOf)
    {
        // Only federal payments reduce the installments. State estimated tax never lowers a
        // federal remaining amount.
        var remaining = GetEstimatedTaxPayments(plan.Year, true)
            .Where(p => p.IsFederal)
            .Select(p => new EstimatedTaxPayment(p.Date, p.Amount)).ToList();
        var dueDates = GetQuarterlyEstimatedTaxDeadlines(plan.Year).Select(d => d.Due).ToList();
        return EstimatedTaxInstallmentMath.Build(plan.Year, plan.Result.RequiredAnnualPayment, plan.Result.EstimatesRequired, dueDates, remaining, asOf);
    }

    private static string CsvEsc(string value) => CsvFieldGuard.Escape(value);

    /// <summary>Returns a comparable integer for a Schedule C line string like
    /// "27a", "9", "17": numeric part ×10 plus optional letter rank.
    /// "9" → 90, "17a" → 171, "17" → 170, "27a" → 271, "27b" → 272.
    /// Strings with no leading digits sort to 999 (unknown-last).</summary>
    private static int ParseScheduleCLineOrder(string? line)
    {
        // Returns 999 as the "unknown" rank for unparsable lines.
        if (string.IsNullOrEmpty(line)) return 999;
        var digits = new string(line.TakeWhile(char.IsDigit).ToArray());
        if (!int.TryParse(digits, out int num)) return 999;
        string rest = line.Substring(digits.Length).Trim().ToLowerInvariant();
        // The rank comes only from the first character after the digits. For example, "27b" gives
        // 2. A non-letter in that position yields a rank outside 1 to 26.
        int letterRank = rest.Length == 0 ? 0 : (rest[0] - 'a' + 1);
        return num * 10 + letterRank;
    }

    /// <summary>Lowercase the input, keep only letters and digits, removing
    /// spaces, punctuation, and other formatting. Safe with null/empty input.</summary>
    private static string NormalizeForMatch(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";

        var sb = new StringBuilder(s.Length);

        foreach (char c in s)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }

    /// <summary>Single-slot, minimal crash-fault rehearsal hook for the business
    /// correction own-commit window. It is consumed once before an owner reopen
    /// replays a receipt, so the ordinary replay remains fault-free.</summary>
    public Action<string>? BusinessCorrectionCheckpoint { get; set; }

    /// <summary>Shared projection and ownership read. This is the only source a
    /// same-kind correction planner should use for validation and duplicate-stem
    /// ownership; key ordering is presentation-only and deliberately discarded.</summary>
    public BusinessRecordSnapshot LoadBusinessRecordSnapshot(string kind)
    {
        // Reads are taken under the write lease, so the hashed text and the parsed rows come from
        // the same file state.
        using var writeLease = AcquireDataWriteLease();
        string file = BusinessRecordFile(kind);
        string text = DataFileExists(file) ? ReadDataText(file) : "";
        // An empty or missing file still produces a snapshot, with the kind's default columns, no
        // rows, and the hash of the empty text, so callers can compare hashes either way.
        if (text.Length == 0) return new BusinessRecordSnapshot(kind, BusinessCorrectionHash(text), BusinessRecordFields(kind), Array.Empty<BusinessRecordRow>());
        var read = ParseBusinessCorrectionCsv(text, kind);
        // Rows are indexed by their position in the parsed file, and that position is what
        // ownership checks refer to.
        return new BusinessRecordSnapshot(kind, BusinessCorrectionHash(text), read.Columns, read.Rows.Select((row, index) => new BusinessRecordRow(index, row.Values)).ToArray());
    }

    public IReadOnlyList<BusinessCorrectionReceipt> LoadBusinessCorrectionHistory()
    {
        using var writeLease = AcquireDataWriteLease();
        string folder = Path.Combine(DataFolder, BusinessCorrectionHistoryFolder);
        if (!Directory.Exists(folder)) return Array.Empty<BusinessCorrectionReceipt>();
        return Directory.EnumerateFiles(folder, "*.json")
            .Select(path => Path.GetFileName(path))
            .Where(IsBusinessCorrectionReceiptName)
            .Select(name => LoadBusinessCorrectionReceipt(Path.GetFileNameWithoutExtension(name)))
            .OrderByDescending(receipt => receipt.ChangedAtUtc)
            .ToArray();
    }

    private static bool IsBusinessCorrectionReceiptName(string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName);
        // A stem in the canonical `N` GUID shape (no dashes) is a receipt name
        // this program assigned itself.
        if (Guid.TryParseExact(stem, "N", out _)) return true;
        // AppleDouble sidecars (`._<anything>`) are metadata, never receipts,
        // and can never themselves have been a copied-in extra name.
        if (fileName.StartsWith("._", StringComparison.Ordinal)) return false;
        // Dashes are stripped so a dashed GUID such as a renamed copy still matches the request-id
        // pattern and is refused instead of skipped.
        var dashless = stem.Replace("-", "", StringComparison.Ordinal);
        var match = BusinessCorrectionRequestIdRun.Match(dashless);
        if (!match.Success) return false;
        // Skipping here would silently hide a change record. Refuse visibly
        // instead, naming both stems and what to do; a legitimately renamed
        // file still can't be told apart from a coincidence, so renaming
        // first is always the right recovery.
        throw new InvalidDataException($"{DataService.BusinessCorrectionHistoryFolder}/{fileName} looks like a copy of a Business change record under another name. " +
            $"BrimeMex reads a change record only by the name it gave it, {match.Value}.json, and will not guess whether this " +
            $"file is a duplicate or the only copy. If {match.Value}.json is already in that folder, move this file out of it; " +
            $"if not, rename this file to {match.Value}.json.");
    }

    private IReadOnlyList<BusinessCorrectionReceipt> LoadMileageCorrectionHistoryForImport()
    {
        // Read and parse failures are wrapped in one exception type so an import can report
        // unreadable history instead of a raw JSON or data error.
        try { return LoadBusinessCorrectionHistory().Where(item => item.Kind == "mileage").ToArray(); }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException) { throw new BusinessCorrectionHistoryUnreadableException(ex); }
    }

    private void RefusePendingBusinessCorrectionBeforeMutation()
    {
        if (_financialRestoreWitnessWrite) return;
        // A pending correction file blocks ordinary writes. The check is skipped while a
        // correction is replaying (depth above 0) or during a restore-witness write, which need to
        // write through.
        if (_businessCorrectionDepth == 0 && DataFileExists(BusinessCorrectionPendingFile)) throw new InvalidOperationException("Open Business to finish the saved record correction before changing records.");
    }

    public void RecoverBusinessRecordCorrection()
    {
        using var writeLease = AcquireDataWriteLease();
        // Raising the depth lets the replay's own writes past
        // RefusePendingBusinessCorrectionBeforeMutation. The finally block restores it even if the
        // replay throws.
        _businessCorrectionDepth++;
        try { ReplayBusinessRecordCorrection(); }
        finally { _businessCorrectionDepth--; }
    }
}
