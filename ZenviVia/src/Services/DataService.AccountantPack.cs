using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Konscious.Security.Cryptography;

namespace ZenviVia.Services;

public partial class DataService
{
    // Appears on every export a user can print, email, or hand to a tax
    // professional. In CSV exports it is written as a '#'-prefixed comment line.
    private const string ExportDisclaimer = "BrimeMex Money prepared these figures automatically from the data you entered. It is software, not tax advice, and not a guarantee of accuracy or completeness — review with a qualified tax professional before you file.";

    /// <summary>
    /// Used as the category name when a ledger line has no category id, has an id missing from the
    /// category list, or has a category with a blank name.
    /// </summary>
    public const string UncategorizedLabel = "Uncategorized";

    // One shared writer for the accountant pack. The receipt check is optional:
    // a receipt coverage file is added only when a ready check is passed in.
    private void WriteAccountantPack(
        int year,
        Stream destination,
        ReceiptCheckResult? receiptCheck = null,
        DateTime? generatedAt = null,
        string? sourceRevision = null)
    {
        // The Schedule C report is the single source for most entries below, and dep is read from
        // it, so the depreciation CSV and the Schedule C totals come from the same figures.
        var sc = GetScheduleCReport(year);
        var ho = LoadHomeOffice(year);
        var dep = sc.Depreciation;
        var se = GetSelfEmploymentTaxSummary(year);
        var taxContext = LoadAccountantTaxContext();
        var filingStatus = taxContext.Filing;
        var yearReturnHandoff = LoadScheduleCReturnHandoff(year);
        // Owner attribution counts only when the W-2 question is answered exactly "yes"; any other
        // answer leaves this empty.
        var reportingShareDependency = yearReturnHandoff.HasW2Wages == "yes"
            ? yearReturnHandoff.ScheduleCOwnerAttribution
            : string.Empty;
        // True only for a single named owner of the W-2 wages, "taxpayer" or "spouse"; any other
        // attribution leaves it false.
        var reportingShareOnlyW2OwnerInScope =
            reportingShareDependency is "taxpayer" or "spouse";
        // The next-dollar rate is computed only when there are no W-2 wages ("no") or the W-2
        // owner is a single person. For example, "yes" with an attribution other than taxpayer or
        // spouse gives false, so marginalRatePct stays null.
        var nextDollarReady = yearReturnHandoff.HasW2Wages == "no"
            || reportingShareOnlyW2OwnerInScope;
        // A null rate is passed to BuildReadme as is; the rate is only set when income, profit and
        // the W-2 answers all allow it.
        decimal? marginalRatePct = null;
        var marginalHasState = false;
        // IRS line 31 is Schedule C NET income before half-SE and QBI.
        if (taxContext.AnnualHouseholdIncome > 0 && sc.NetProfit > 0 && nextDollarReady)
        {
            // Resolves where the next dollar of net profit would fall: household income, MAGI,
            // Medicare basis, W-2 OASDI wages and the SSTB flag, all fed to the rate call below.
            var nextDollarPosition = ResolveNextDollarPosition(
                sc.NetProfit,
                taxContext,
                yearReturnHandoff,
                year,
                null);
            // Asks for the combined rate on the next dollar of self-employment income from that
            // position. Only TotalRatePct and HasState are kept, and both go to the README.
            var seg = MarginalStackMath.RateForNextDollar(
                MarginalIncomeType.SelfEmployment,
                nextDollarPosition.HouseholdIncome,
                nextDollarPosition.Magi,
                0m,
                nextDollarPosition.MedicareBasis,
                sc.NetProfit,
                filingStatus,
                taxContext.StateCode,
                year,
                nextDollarPosition.W2OasdiWages,
                null,
                nextDollarPosition.IsSstb);
            marginalRatePct = seg.TotalRatePct;
            marginalHasState = seg.HasState;
        }

        // All data is loaded and the ledger CSV is built before the archive is opened, so a
        // failing load stops the export before any entry is written.
        var identity = LoadScheduleCIdentity();
        var organizer = LoadScheduleCTaxOrganizer(year);
        var readiness = GetScheduleCTaxReadiness(year, sc);
        var ledgerCsv = BuildBusinessLedgerCsv(BusinessReportPeriod.ForYear(year));
        // leaveOpen keeps the caller's stream open after the archive is disposed. The archive is
        // complete only when this using block ends.
        using (var zip = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true))
        {
            // A non-null revision marks a phone export. It adds this source note and, at the end,
            // leaves out the receipt files, which matches the note's wording.
            if (sourceRevision != null)
                WriteTextEntry(zip, "PhoneExportSource.txt",
                    "Selected filing year: " + year + "\nSource revision: " + sourceRevision
                    + "\nReceipt coverage: not assessed. Captured receipt images are not included.\n"
                    + "Preparer review remains required; see README.txt and ReviewItems-" + year + ".csv.\n");
            // README and the Schedule C HTML go in without a disclaimer footer. Every other entry
            // is wrapped by WithCsvDisclaimer or WithTextDisclaimer, and WriteTextEntry still
            // redacts tax identifiers in all of them.
            WriteTextEntry(zip, "README.txt",
                BuildReadme(year, sc, dep, ho, filingStatus, taxContext.FilingStatusChosen,
                    se.Result ?? default, marginalRatePct, marginalHasState, identity, organizer, yearReturnHandoff, readiness,
                    receiptCheck, generatedAt));
            WriteTextEntry(zip, $"TaxAuthority-{year}.txt",
                WithTextDisclaimer(BuildTaxAuthorityText(year), year));
            WriteTextEntry(zip, $"ScheduleC-{year}.html",
                BuildScheduleCHtml(year, sc, ho, dep, identity, organizer, generatedAt));
            WriteTextEntry(zip, $"ScheduleC-{year}.csv",
                WithCsvDisclaimer(BuildScheduleCCsv(year, sc, ho, dep, identity, organizer), year));
            WriteTextEntry(zip, $"OtherExpenses-{year}.csv",
                WithCsvDisclaimer(BuildOtherExpensesCsv(year, sc), year));
            WriteTextEntry(zip, $"BusinessLedger-{year}.csv",
                WithCsvDisclaimer(ledgerCsv, year));
            // Ledger rows are loaded again here rather than parsed from ledgerCsv. The shares file
            // is added only when at least one row comes from a personal account.
            var personalShareRows = GetBusinessLedgerRows(BusinessReportPeriod.ForYear(year))
                .Where(r => r.FromPersonalAccount)
                .ToList();
            if (personalShareRows.Count > 0)
                WriteTextEntry(zip, $"PersonalAccountBusinessShares-{year}.csv",
                    WithCsvDisclaimer(BuildPersonalAccountBusinessSharesCsv(personalShareRows), year));
            WriteTextEntry(zip, $"ReviewItems-{year}.csv",
                WithCsvDisclaimer(BuildReviewItemsCsv(readiness), year));
            WriteTextEntry(zip, $"EligibilityScope-{year}.csv",
                WithCsvDisclaimer(BuildEligibilityScopeCsv(organizer), year));
            WriteTextEntry(zip, $"SensitiveData-{year}.txt",
                WithTextDisclaimer(BuildSensitiveDataText(year, organizer), year));
            WriteTextEntry(zip, $"HomeOffice-{year}.txt",
                WithTextDisclaimer(BuildHomeOfficeText(year, ho, sc), year));
            WriteTextEntry(zip, $"HomeOfficeOrganizer-{year}.csv",
                WithCsvDisclaimer(BuildHomeOfficeOrganizerCsv(year, ho), year));
            WriteTextEntry(zip, $"Assets-Depreciation-{year}.csv",
                WithCsvDisclaimer(BuildDepreciationCsv(year, dep), year));
            WriteTextEntry(zip, $"AssetOrganizer-{year}.csv",
                WithCsvDisclaimer(BuildAssetOrganizerCsv(year), year));
            WriteTextEntry(zip, $"CogsOrganizer-{year}.csv",
                WithCsvDisclaimer(BuildCogsOrganizerCsv(year, sc), year));
            WriteTextEntry(zip, $"AccrualHandoff-{year}.csv",
                WithCsvDisclaimer(BuildAccrualHandoffCsv(year, sc, identity), year));
            WriteTextEntry(zip, $"ReturnHandoff-{year}.csv",
                WithCsvDisclaimer(BuildReturnHandoffCsv(year, yearReturnHandoff), year));
            WriteTextEntry(zip, $"SalesTaxHandoff-{year}.csv",
                WithCsvDisclaimer(BuildSalesTaxHandoffCsv(year, yearReturnHandoff), year));
            WriteTextEntry(zip, $"Mileage-{year}.csv",
                WithCsvDisclaimer(BuildMileageCsv(year, sc), year));
            WriteTextEntry(zip, $"Contractors-1099-{year}.csv",
                WithCsvDisclaimer(BuildContractorsCsv(year), year));
            WriteTextEntry(zip, $"ContractorOrganizer-{year}.csv",
                WithCsvDisclaimer(BuildContractorOrganizerCsv(year), year));
            WriteTextEntry(zip, $"VehicleOrganizer-{year}.csv",
                WithCsvDisclaimer(BuildVehicleOrganizerCsv(year), year));
            WriteTextEntry(zip, $"QuarterlyTaxes-{year}.csv",
                WithCsvDisclaimer(BuildQuarterlyTaxesCsv(year), year));
            // Coverage is added only for a check whose status is Ready; a null check or any other
            // status adds nothing.
            if (receiptCheck is { Status: ReceiptCheckStatus.Ready })
                WriteTextEntry(zip, $"ReceiptCoverage-{year}.csv",
                    WithCsvDisclaimer(BuildReceiptCoverageCsv(year, receiptCheck), year));
            // Receipt files are copied only when no source revision was given, so phone exports
            // carry no receipt images.
            if (sourceRevision == null)
                AddDirectReceiptFilesToAccountantPack(zip, year);
        }
    }

    /// <summary>
    /// Dates use yyyy-MM-dd and amounts use invariant "0.00", so output does not change with the
    /// machine culture; -12.5 becomes "-12.50". Numbers are left unescaped because invariant
    /// formatting adds no commas.
    /// </summary>
    public string BuildBusinessLedgerCsv(BusinessReportPeriod period)
    {
        var sb = new StringBuilder();
        // Eleven columns; the order must match the fields joined for each row below.
        sb.AppendLine("Date,Account,Payee,Description,Amount,Category,Subcategory,ScheduleCLine,Source,TransactionId,Notes");
        var rows = GetBusinessLedgerRows(period);
        foreach (var r in rows)
            sb.AppendLine(string.Join(",", r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CsvEsc(r.AccountName), CsvEsc(r.Payee), CsvEsc(r.Description), r.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEsc(r.Category), CsvEsc(r.Subcategory), CsvEsc(r.ScheduleCLine), CsvEsc(r.Source),
                r.TransactionId.ToString(CultureInfo.InvariantCulture), CsvEsc(r.Notes)));
        return sb.ToString();
    }

    /// <summary>
    /// Lines recorded on personal accounts as a business share, listed on their own
    /// so a whole personal charge is not read as a business expense.
    /// </summary>
    public static string BuildPersonalAccountBusinessSharesCsv(IEnumerable<BusinessLedgerRow> personalShareRows)
    {
        var sb = new StringBuilder();
        // Nine columns in the same order as the joined fields. WholeChargeNote carries the row's
        // Notes, which for personal-account rows include the split note with the whole charge
        // amount.
        sb.AppendLine("Date,SourceAccount,Payee,Description,BusinessShareAmount,WholeChargeNote,Category,ScheduleCLine,TransactionId");
        // The filter is applied again, so a mixed list passed in still yields only
        // personal-account rows.
        foreach (var r in personalShareRows.Where(r => r.FromPersonalAccount))
            sb.AppendLine(string.Join(",", r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CsvEsc(r.AccountName), CsvEsc(r.Payee), CsvEsc(r.Description),
                r.Amount.ToString("0.00", CultureInfo.InvariantCulture), CsvEsc(r.Notes),
                CsvEsc(r.Category), CsvEsc(r.ScheduleCLine),
                r.TransactionId.ToString(CultureInfo.InvariantCulture)));
        return sb.ToString();
    }

    public List<BusinessLedgerRow> GetBusinessLedgerRows(BusinessReportPeriod period)
    {
        // ToDictionary needs unique AccountIds among business-history accounts. The personal map
        // below groups by id and keeps the first account instead.
        var businessAccounts = LoadAccounts().Where(CountsInBusinessHistory).ToDictionary(a => a.AccountId);
        var categories = LoadCategories().ToDictionary(c => c.CategoryId);
        // Category to Schedule C line mapping; the first row wins for each category.
        var scheduleCByCategory = ReadCsv("schedule-c-mapping.csv")
            .Where(r => int.TryParse(r.GetValueOrDefault("CategoryId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .GroupBy(r => int.Parse(r.GetValueOrDefault("CategoryId")!, CultureInfo.InvariantCulture))
            .ToDictionary(g => g.Key, g =>
            {
                // Columns missing from the mapping row default to empty strings. Rows whose
                // CategoryId is not an integer were dropped above, so int.Parse in the grouping
                // sees only valid ids.
                var r = g.First();
                return (Line: r.GetValueOrDefault("ScheduleCLine", ""), Label: r.GetValueOrDefault("LineLabel", ""), Notes: r.GetValueOrDefault("Notes", ""));
            });
        // Split legs keyed by transaction id; EffectiveCategoryLines uses them to expand a
        // transaction into its legs, or into one whole line when it has none.
        var splitsByTxId = LoadSplitsByTxId();
        // Personal accounts are included so business shares recorded on them can be
        // reported; each line is still filtered by the Schedule C line rules.
        var personalAccounts = LoadAccounts()
            .Where(a => !IsBusinessAccountType(a.AccountType))
            .GroupBy(a => a.AccountId)
            .ToDictionary(g => g.Key, g => g.First());
        // The same rules decide both whether a line belongs in business records and its
        // disposition, so held-out lines stay on the ledger with a reason.
        var lineRules = LoadScheduleCLineRules();

        // Both period bounds are inclusive and compared on the date part only. Transactions on
        // accounts in neither map are dropped. Ordering by date and then id keeps row order
        // stable. A null category is passed as 0.
        return LoadLedgerTransactions().Where(t => t.Date.Date >= period.Start && t.Date.Date <= period.End
            && (businessAccounts.ContainsKey(t.AccountId) || personalAccounts.ContainsKey(t.AccountId)))
            .OrderBy(t => t.Date).ThenBy(t => t.TransactionId)
            .SelectMany(tx => EffectiveCategoryLines(tx.TransactionId, tx.CategoryId ?? 0, tx.Amount, splitsByTxId)
                .Where(line => LineBelongsToBusinessRecords(
                    lineRules, businessAccounts.ContainsKey(tx.AccountId), tx, line))
                .Select(line =>
            {
                // The business map is checked first, so an account present in both maps is treated
                // as business.
                var fromPersonalAccount = !businessAccounts.ContainsKey(tx.AccountId);
                // Split legs carry their own category; an unsplit line takes the transaction's
                // category, which may be null.
                var categoryId = line.IsSplit ? (int?)line.CategoryId : tx.CategoryId;
                var categoryName = categoryId.HasValue && categories.TryGetValue(categoryId.Value, out var category)
                    ? category.Name : UncategorizedLabel;
                // Only the reason of a HeldOut outcome is kept on the row. A transaction counts as
                // a transfer when its TransferGroupId is non-blank.
                var disposition = ScheduleCDisposition(
                    lineRules, !fromPersonalAccount, line,
                    !string.IsNullOrWhiteSpace(tx.TransferGroupId), tx.ExcludedFromBudget);
                // Stays empty when the category has no mapping or the year's catalog cannot
                // resolve it. Otherwise it becomes "Line " plus the catalog line, " - ", and the
                // DisplayLabel text.
                var sline = "";
                ScheduleCLineSection? scheduleCSection = null;
                if (categoryId.HasValue && scheduleCByCategory.TryGetValue(categoryId.Value, out var mapped))
                {
                    // Resolve the mapped line against the transaction year's catalog
                    // before labeling it.
                    if (ZenviVia.FinanceCore.ScheduleCLineCatalog.TryResolveMappedLine(
                        tx.Date.Year, mapped.Line, mapped.Label, mapped.Notes, out var lineDefinition))
                    {
                        sline = "Line " + lineDefinition.Line + " - "
                            + ZenviVia.FinanceCore.ScheduleCLineCatalog.DisplayLabel(lineDefinition, mapped.Label);
                        scheduleCSection = lineDefinition.Section;
                    }
                }
                // Personal-account rows always get the business-share prefix and a split note,
                // even for an unsplit line. Business rows get the split note only for split legs
                // and otherwise keep the transaction notes. OwnerEquity is classified from the
                // resolved category name, which may be the Uncategorized label.
                return new BusinessLedgerRow
                {
                    TransactionId = tx.TransactionId,
                    Date = tx.Date.Date,
                    AccountId = tx.AccountId,
                    AccountName = fromPersonalAccount ? personalAccounts[tx.AccountId].AccountName : businessAccounts[tx.AccountId].AccountName,
                    Payee = tx.Payee,
                    Description = tx.Description,
                    Amount = line.AmountDollars,
                    Category = string.IsNullOrWhiteSpace(categoryName) ? UncategorizedLabel : categoryName,
                    CategoryId = categoryId,
                    Subcategory = tx.Subcategory,
                    ScheduleCLine = sline,
                    Source = tx.Source,
                    Notes = fromPersonalAccount
                        ? "Business share recorded on a personal account · " + SplitLedgerNote(line, tx.Amount, tx.Notes)
                        : line.IsSplit ? SplitLedgerNote(line, tx.Amount, tx.Notes) : tx.Notes,
                    ReportExclusionOverride = tx.ReportExclusionOverride,
                    OwnerEquity = ClassifyOwnerEquityCategory(categoryName),
                    HeldOutReason = disposition.Outcome == ScheduleCLineOutcome.HeldOut
                        ? disposition.Reason : null,
                    // Every line, parent or split leg, stays addressable by its split index.
                    SplitIndex = line.SplitIndex,
                    SplitTotal = line.SplitTotal,
                    FromPersonalAccount = fromPersonalAccount,
                    ScheduleCSection = scheduleCSection
                };
            }))
            .ToList();
    }

    /// <summary>
    /// Builds a note such as "Split 2 of 3 of -120.00 · leg note · parent note". Blank notes are
    /// skipped and the others are trimmed before joining with " · ".
    /// </summary>
    private static string SplitLedgerNote(ZenviVia.FinanceCore.EffectiveCategoryLine line, decimal parentAmount, string parentNotes)
    {
        var parts = new List<string> { $"Split {line.SplitIndex} of {line.SplitTotal} of {parentAmount.ToString("0.00", CultureInfo.InvariantCulture)}" };
        if (!string.IsNullOrWhiteSpace(line.Notes)) parts.Add(line.Notes.Trim());
        if (!string.IsNullOrWhiteSpace(parentNotes)) parts.Add(parentNotes.Trim());
        return string.Join(" · ", parts);
    }

    // Writes a UTF-8 text file into an export archive with a FIXED modification
    // time, so identical data produces an identical archive. Tax identifiers are
    // redacted before writing.
    private static void WriteTextEntry(ZipArchive zip, string name, string content)
    {
        // Each name is created once per export, so entry names here must stay distinct.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // UTF8Encoding(false) writes no byte-order mark, so the CSV header starts at the first
        // byte.
        using (var stream = entry.Open())
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            // Redaction runs on the whole text just before it is written, so every entry passes
            // through it, README and HTML included.
            writer.Write(RedactTaxIdentifiers(content));
        }
    }

    // First pass redacts EIN-shaped (12-3456789) and SSN-shaped (123-45-6789)
    // numbers; second pass redacts nine-digit values labeled EIN, FEIN, TIN, ITIN,
    // SSN, or Tax ID, keeping the label.
    private static string RedactTaxIdentifiers(string content) =>
        Regex.Replace(
            Regex.Replace(
                content,
                @"(?<!\d)(?:\d{2}[\-\u2010\u2011\u2012\u2013\u2014\u2212 \u00A0]\d{7}|\d{3}[\-\u2010\u2011\u2012\u2013\u2014\u2212 \u00A0]\d{2}[\-\u2010\u2011\u2012\u2013\u2014\u2212 \u00A0]\d{4})(?!\d)",
                "[REDACTED TAX ID]",
                RegexOptions.CultureInvariant),
            @"\b(EIN|FEIN|TIN|ITIN|SSN|TAX(?:\s|[\-\u2010\u2011\u2012\u2013\u2014\u2212 \u00A0])*ID)(\s*[:#.\-\u2010\u2011\u2012\u2013\u2014\u2212 \u00A0]?\s*)(?:\d[\-\u2010\u2011\u2012\u2013\u2014\u2212 \u00A0]?){8}\d(?!\d)",
            "$1$2[REDACTED TAX ID]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Appends the year's authority note, when there is one, and the disclaimer
    // as '#' comment lines.
    private static string WithCsvDisclaimer(string csv, int year)
    {
        // The authority line is emitted only when the year has a filing warning; otherwise the
        // footer is just the disclaimer.
        var authorityNote = AuthorityExportNote(year);
        var authorityLine = string.IsNullOrEmpty(authorityNote) ? "" : "# " + authorityNote + Environment.NewLine;
        // Trailing line breaks are trimmed first, so exactly one empty line separates the data
        // from the '#' footer, whatever the builder ended with.
        return csv.TrimEnd('\r', '\n') + Environment.NewLine + Environment.NewLine
            + authorityLine + $"# {ExportDisclaimer}" + Environment.NewLine;
    }

    /// <summary>
    /// Text footer: one blank line, a 60-dash rule, the authority paragraph when the year has one,
    /// then the disclaimer.
    /// </summary>
    private static string WithTextDisclaimer(string txt, int year)
    {
        var authorityNote = AuthorityExportNote(year);
        var authorityParagraph = string.IsNullOrEmpty(authorityNote) ? "" : authorityNote + Environment.NewLine + Environment.NewLine;
        return txt.TrimEnd('\r', '\n') + Environment.NewLine + Environment.NewLine
            + new string('-', 60) + Environment.NewLine
            + authorityParagraph + ExportDisclaimer + Environment.NewLine;
    }

    private static string AuthorityExportNote(int year)
    {
        // Reads the year's authority from the Schedule C line catalog; only its FilingWarning and
        // Revision are used.
        var authority = ZenviVia.FinanceCore.ScheduleCLineCatalog.AuthorityForYear(year);
        var warning = authority.FilingWarning;
        // A null warning gives "" and suppresses the note. Otherwise the warning is followed by "
        // Source status: ", the revision and a period.
        return warning is null ? "" : warning + " Source status: " + authority.Revision + ".";
    }
}
