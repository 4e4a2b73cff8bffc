/*
 * Builds the text and CSV pieces of an accountant export pack for one Schedule C tax year. The
 * pieces are footers that add a per-year authority warning and a shared disclaimer, a review-items
 * CSV built from the readiness report, a tax-authority record, a sensitive-data handoff note, an
 * eligibility-scope CSV, a receipt-coverage CSV and the form's header lines. Every method is
 * static and keeps no state; each builds and returns a new string or list. AuthorityExportNote
 * feeds both disclaimer wrappers, and its empty result is what drops the authority line from their
 * footers.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using CsvHelper;
using ZenviVia.FinanceCore;
using ZenviVia.Web;
using Markdig;
using Microsoft.Data.Sqlite;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;
using static ZenviVia.FinanceCore.FinanceCalculator;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Trailing CR/LF is trimmed first so there is exactly one blank line before the footer. For
    /// example, "a,b\r\n" becomes "a,b", a blank line, then the optional "# note" line and the "#
    /// disclaimer" line. Footer lines are prefixed with "# " to mark them apart from data rows.
    /// </summary>
    static string WithCsvDisclaimer(string csv, int year)
    {
        var authorityNote = AuthorityExportNote(year);
        var authorityLine = string.IsNullOrEmpty(authorityNote) ? "" : "# " + authorityNote + Environment.NewLine;
        return csv.TrimEnd('\r', '\n') + Environment.NewLine + Environment.NewLine + authorityLine + "# " + ExportDisclaimer + Environment.NewLine;
    }
    /// <summary>
    /// This is the plain-text twin of WithCsvDisclaimer. It puts a 60-dash rule before the footer
    /// and uses no "# " prefix. A blank line follows the authority note, and only when that note is
    /// present.
    /// </summary>
    static string WithTextDisclaimer(string txt, int year)
    {
        var authorityNote = AuthorityExportNote(year);
        var authorityBlock = string.IsNullOrEmpty(authorityNote)
            ? ""
            : authorityNote + Environment.NewLine + Environment.NewLine;
        return txt.TrimEnd('\r', '\n') + Environment.NewLine + Environment.NewLine + new string('-', 60) + Environment.NewLine + authorityBlock + ExportDisclaimer + Environment.NewLine;
    }

    /// <summary>
    /// Returns an empty string when the year's form-schema contract has no FilingWarning; both
    /// wrappers then leave out the authority line. Otherwise it returns the warning followed by the
    /// contract's Revision.
    /// </summary>
    static string AuthorityExportNote(int year)
    {
        var contract = ScheduleCLineCatalog.AuthorityForYear(year);
        return contract.FilingWarning is null
            ? ""
            : $"{contract.FilingWarning} Source status: {contract.Revision}.";
    }

    /// <summary>
    /// Writes one row per readiness item, and every row carries the same pack-wide status label.
    /// Any Kind other than Missing is reported as preparer review. With zero items, a single
    /// placeholder row is written, so the CSV always has a data row under its header.
    /// </summary>
    static string BuildReviewItemsCsv(ScheduleCTaxReadinessReport readiness)
    {
        // Any status not matched here falls to "Not started", and that includes NotStarted itself.
        var packStatus = readiness.Status switch
        {
            ScheduleCTaxReadinessStatus.Ready => "Ready within supported scope",
            ScheduleCTaxReadinessStatus.PreparerReview => "Preparer review required",
            ScheduleCTaxReadinessStatus.NeedsWork => "Owner input required",
            _ => "Not started"
        };
        var sb = new StringBuilder();
        sb.AppendLine("PackStatus,ItemType,ItemId,Title,Detail,AppLocation");
        foreach (var item in readiness.Items)
        {
            var itemType = item.Kind == ScheduleCTaxReadinessKind.Missing
                ? "Missing input"
                : "Preparer review / unsupported situation";
            // AppLocation joins the fixed page name with the item's Href, so an empty Href leaves
            // just the page name and a trailing space.
            sb.AppendLine(string.Join(",",
                CsvEsc(packStatus), CsvEsc(itemType), CsvEsc(item.Id), CsvEsc(item.Title),
                CsvEsc(item.Detail), CsvEsc("Schedule C Tax Ready " + item.Href)));
        }
        if (readiness.Items.Count == 0)
            sb.AppendLine(string.Join(",",
                CsvEsc(packStatus), "None", "none", "No open organizer items",
                CsvEsc("The organizer is complete within BrimeMex's supported scope; the preparer still confirms the return."),
                "Schedule C Tax Ready"));
        return sb.ToString();
    }

    /// <summary>
    /// Prints two contract sections, the federal calculation tables first and the Schedule C form
    /// schema second, followed by a fixed update-policy paragraph.
    /// </summary>
    private static string BuildTaxAuthorityText(int year)
    {
        var tables = TaxYearTables.For(year).Authority;
        var schema = ScheduleCLineCatalog.AuthorityForYear(year);
        var sb = new StringBuilder();
        // This local function writes into the enclosing builder. It prints "Not yet verified" when
        // VerifiedOn is null and adds a Warning line only when FilingWarning is set. It writes one
        // Source line per listed source.
        void AppendContract(string label, TaxAuthorityContract contract)
        {
            sb.AppendLine(label.ToUpperInvariant());
            sb.AppendLine(new string('-', 60));
            sb.AppendLine($"Status:       {contract.Status}");
            sb.AppendLine($"Verified on:  {contract.VerifiedOn?.ToString("yyyy-MM-dd") ?? "Not yet verified"}");
            sb.AppendLine($"Revision:     {contract.Revision}");
            if (contract.FilingWarning is not null)
                sb.AppendLine($"Warning:      {contract.FilingWarning}");
            foreach (var source in contract.Sources)
                sb.AppendLine($"Source:       {source.Name} — {source.Url}");
            sb.AppendLine();
        }
        sb.AppendLine($"Tax authority record — {year}");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine();
        AppendContract("Federal calculation tables", tables);
        AppendContract("Schedule C form schema", schema);
        sb.AppendLine("UPDATE POLICY");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine("The scheduled source monitor can report a changed publication or revision marker.");
        sb.AppendLine("It never changes a rate, line mapping, status, or calculation. A human must verify");
        sb.AppendLine("the official source, update golden tests, and ship a reviewed app change.");
        return sb.ToString();
    }

    /// <summary>
    /// An EinHandling value outside the two known strings, including an empty one, yields the
    /// unresolved message. The note never reads an identifier value, only the handling choice.
    /// </summary>
    private static string BuildSensitiveDataText(int year, ScheduleCTaxOrganizer organizer)
    {
        var einStatus = organizer.EinHandling switch
        {
            "not-needed" => "No EIN is needed for this Schedule C.",
            "supplied-separately" => "An EIN applies and must be supplied separately through a preparer-approved secure channel.",
            _ => "EIN handling is missing or unresolved; settle it before filing."
        };
        var sb = new StringBuilder();
        sb.AppendLine($"Sensitive-data handoff — {year}");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine();
        sb.AppendLine("NO RAW EIN OR TIN VALUES ARE INCLUDED IN THIS ZIP.");
        sb.AppendLine();
        sb.AppendLine("EIN status:");
        sb.AppendLine("  " + einStatus);
        sb.AppendLine();
        // Both contractor file names quoted here are built from the year parameter.
        sb.AppendLine($"Contractors-1099-{year}.csv and ContractorOrganizer-{year}.csv intentionally contain");
        sb.AppendLine("no Social Security number, EIN, or other taxpayer identification number.");
        sb.AppendLine("Send any identifier separately using the secure method your tax professional requests.");
        sb.AppendLine();
        sb.AppendLine("This ordinary ZIP is not encrypted. It can still contain confidential names, addresses,");
        sb.AppendLine("transaction descriptions, amounts, and account labels. Share it only through a channel");
        sb.AppendLine("you and your tax professional consider appropriate.");
        return sb.ToString();
    }

    /// <summary>
    /// Each switch yields a tuple of the owner's answer label and the support status, which become
    /// columns two and three. An empty or unrecognised value falls to "Owner input required". The
    /// CSV always has the header plus exactly two rows.
    /// </summary>
    private static string BuildEligibilityScopeCsv(ScheduleCTaxOrganizer organizer)
    {
        var returnPath = organizer.EntityTaxTreatment switch
        {
            "sole-proprietor" => ("Sole proprietor / independent contractor", "Supported Schedule C path"),
            "disregarded-single-member-llc" => ("Single-member LLC taxed as a disregarded entity", "Supported Schedule C path"),
            "statutory-employee" => ("Statutory employee (W-2 Box 13)", "Preparer review required"),
            "qualified-joint-venture" => ("Qualified joint venture with spouse", "Preparer review required"),
            "partnership" => ("Partnership or LLC taxed as a partnership", "Different return path"),
            "s-corporation" => ("S corporation", "Different return path"),
            "c-corporation" => ("C corporation", "Different return path"),
            "rental" => ("Rental real estate or royalties", "Different return path"),
            "farm" => ("Farm", "Different return path"),
            "other" => ("Another return path", "Preparer review required"),
            "unsure" => ("Owner is unsure", "Preparer review required"),
            _ => ("Unanswered or unrecognized", "Owner input required")
        };
        var boundary = organizer.DistinctBusinessScope switch
        {
            "one-business" => ("Yes — one distinct trade or business", "Supported Schedule C path"),
            "multiple-businesses" => ("No — more than one distinct business is combined", "Preparer review required"),
            "unsure" => ("Owner is unsure", "Preparer review required"),
            _ => ("Unanswered or unrecognized", "Owner input required")
        };
        var sb = new StringBuilder();
        sb.AppendLine("Attestation,OwnerAnswer,BrimeMexStatus,Meaning");
        sb.AppendLine(string.Join(",",
            CsvEsc("Federal return path"), CsvEsc(returnPath.Item1), CsvEsc(returnPath.Item2),
            CsvEsc("Owner-selected federal reporting lane; the preparer confirms final treatment.")));
        sb.AppendLine(string.Join(",",
            CsvEsc("Packet business boundary"), CsvEsc(boundary.Item1), CsvEsc(boundary.Item2),
            CsvEsc("Owner attestation about whether all included Business accounts belong to one distinct trade or business.")));
        return sb.ToString();
    }

    /// <summary>
    /// Rows are grouped in a fixed order: covered, declared missing, not found, then exempt.
    /// Covered and DeclaredMissing entries wrap an expense together with its matched document,
    /// while Missing and Exempt entries are the expenses themselves. Dates use ISO form and amounts
    /// use two decimals under the invariant culture, so 12.5 is written as "12.50" whatever the
    /// machine locale.
    /// </summary>
    public static string BuildReceiptCoverageCsv(int year, ReceiptCheckResult check)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Receipt coverage {year} — matched by date-named files in your receipts folder; receipt contents were not read or verified (the Note column is the first line of a '-missing' placeholder file).");
        sb.AppendLine("Status,Date,Payee,Amount,Category,Document,Note");
        // The local row writer escapes the text fields with CsvEscape. The date and amount are
        // left unescaped because their invariant formats contain no commas or quotes.
        void Row(string status, ZenviVia.Services.ReceiptCheckExpense l, string document, string note) =>
            sb.AppendLine(string.Join(",",
                CsvEscape(status), l.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), CsvEscape(l.Payee), l.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEscape(l.Category), CsvEscape(document), CsvEscape(note)));
        foreach (var l in check.Covered) Row("Backed by document", l.Expense, l.Document.RelativePath, "");
        foreach (var l in check.DeclaredMissing) Row("Declared missing", l.Expense, l.Document.RelativePath, l.Note ?? "");
        foreach (var l in check.Missing) Row("No document found", l, "", "");
        foreach (var l in check.Exempt) Row("No receipt expected (exempt category)", l, "", "");
        // The trailing comment lists at most eight paths. With ten unmatched files, for example,
        // it shows the count 10, eight paths and then "; ...".
        if (check.NeedsCategoryFiles.Count > 0)
            sb.AppendLine($"# {check.NeedsCategoryFiles.Count} file(s) share a date with several expenses and were not matched — put each in a folder named after its category: " + string.Join("; ", check.NeedsCategoryFiles.Take(8).Select(f => f.RelativePath)) + (check.NeedsCategoryFiles.Count > 8 ? "; ..." : ""));
        // The 20000 limit is printed with group separators from the current culture's number
        // format.
        if (check.ScanTruncated) sb.AppendLine($"# Folder scan stopped at {20000:N0} files — coverage may be incomplete.");
        return sb.ToString();
    }

    /// <summary>
    /// A line is added only when its source value is non-blank, so the returned list can skip
    /// letters. The entries keep the A–J order of the Schedule C header questions.
    /// </summary>
    private static List<(string Letter, string Label, string Value)> ScheduleCHeaderLines(
        ScheduleCIdentity id, ScheduleCTaxOrganizer organizer, int year)
    {
        var lines = new List<(string Letter, string Label, string Value)>();
        if (!string.IsNullOrWhiteSpace(id.BusinessDescription)) lines.Add(("A", "Principal business or profession", id.BusinessDescription));
        if (!string.IsNullOrWhiteSpace(id.PrincipalBusinessCode)) lines.Add(("B", "Principal business code", id.PrincipalBusinessCode));
        if (!string.IsNullOrWhiteSpace(id.BusinessName)) lines.Add(("C", "Business name", id.BusinessName));
        // Line D shows only how the EIN is being handled, never the number itself. A non-blank but
        // unknown value is shown as "Missing / unresolved".
        if (!string.IsNullOrWhiteSpace(organizer.EinHandling))
            lines.Add(("D", "Employer ID number (handoff status)", organizer.EinHandling switch
            {
                "not-needed" => "Not needed",
                "supplied-separately" => "Supply separately through a secure channel — not included in this ZIP",
                _ => "Missing / unresolved"
            }));
        // The street part is trimmed first. City, state and postal code are trimmed and joined
        // with spaces, skipping any blanks. The two parts are then joined with ", ", again
        // skipping blanks. For example, street "S", city "C", an empty state and postal "P" give
        // "S, C P", and all-blank inputs give an empty string, which omits line E.
        var address = string.Join(", ", new[] {
            organizer.AddressLine1.Trim(),
            string.Join(" ", new[] { organizer.City.Trim(), organizer.State.Trim(), organizer.PostalCode.Trim() }.Where(value => !string.IsNullOrWhiteSpace(value)))
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (!string.IsNullOrWhiteSpace(address)) lines.Add(("E", "Business address", address));
        // Any answer not listed here, including "unsure" or an unexpected value, is shown as
        // "Unsure / needs review".
        string AnswerLabel(string answer) => answer switch
        {
            "yes" => "Yes",
            "no" => "No",
            "not-applicable" => "Not applicable",
            "none" => "None",
            _ => "Unsure / needs review"
        };
        // Only the first character is upper-cased, so "cash" becomes "Cash". The non-blank check
        // guarantees that index 0 exists.
        if (!string.IsNullOrWhiteSpace(id.AccountingMethod))
            lines.Add(("F", "Accounting method", char.ToUpperInvariant(id.AccountingMethod[0]) + id.AccountingMethod[1..]));
        if (!string.IsNullOrWhiteSpace(organizer.MaterialParticipation))
            lines.Add(("G", "Material participation", AnswerLabel(organizer.MaterialParticipation)));
        // Line H is added only when StartYear equals the requested year. A null StartYear or any
        // other year adds nothing.
        if (id.StartYear is { } start && start == year)
            lines.Add(("H", "Started or acquired this business this tax year", "Yes — check the box"));
        if (!string.IsNullOrWhiteSpace(organizer.Payments1099Required))
            lines.Add(("I", "Payments requiring Forms 1099", AnswerLabel(organizer.Payments1099Required)));
        if (organizer.Payments1099Required == "yes" && !string.IsNullOrWhiteSpace(organizer.Payments1099Filed))
            lines.Add(("J", "Required Forms 1099 filed or will be filed", AnswerLabel(organizer.Payments1099Filed)));
        return lines;
    }
}
