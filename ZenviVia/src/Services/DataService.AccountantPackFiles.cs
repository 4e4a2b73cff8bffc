/*
 * Builds the plain-text and CSV documents for the accountant pack: review items, the tax-authority
 * record, the sensitive-data notice, the eligibility attestations, receipt coverage and the
 * Schedule C header lines. Each builder is a static, side-effect-free function. It reads a report,
 * organizer, identity or receipt-check result and returns a string or list, so nothing is shared
 * between the calls and they can run in any order. Owner answers arrive as fixed string codes and
 * are mapped by switch expressions. Any unrecognised or empty code falls to a catch-all wording.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ZenviVia.FinanceCore;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Writes one CSV row per open readiness item, with a header row first. Every row repeats the
    /// overall pack status, so each row still makes sense after filtering or sorting in a
    /// spreadsheet.
    /// </summary>
    private static string BuildReviewItemsCsv(ScheduleCTaxReadinessReport readiness)
    {
        // Any status outside the three named values, including future enum members, is reported as
        // "Not started".
        var packStatus = readiness.Status switch
        {
            ScheduleCTaxReadinessStatus.Ready => "Ready within supported scope",
            ScheduleCTaxReadinessStatus.PreparerReview => "Preparer review required",
            ScheduleCTaxReadinessStatus.NeedsWork => "Owner input required",
            _ => "Not started"
        };
        var builder = new StringBuilder();
        builder.AppendLine("PackStatus,ItemType,ItemId,Title,Detail,AppLocation");
        foreach (var item in readiness.Items)
        {
            // Every kind except Missing is grouped as preparer review or unsupported.
            var itemType = item.Kind == ScheduleCTaxReadinessItemKind.Missing
                ? "Missing input" : "Preparer review / unsupported situation";
            // The AppLocation column prefixes the item's Href with the page name, so the preparer
            // can find the matching entry in the app.
            builder.AppendLine(string.Join(",",
                CsvEsc(packStatus), CsvEsc(itemType), CsvEsc(item.Id),
                CsvEsc(item.Title), CsvEsc(item.Detail), CsvEsc("Schedule C Tax Ready " + item.Href)));
        }
        // An empty item list still yields one data row instead of a bare header, so the file
        // states plainly that nothing is open. These literal fields contain no commas and are
        // written without CsvEsc.
        if (readiness.Items.Count == 0)
            builder.AppendLine(string.Join(",",
                CsvEsc(packStatus), "None", "none", "No open organizer items",
                CsvEsc("The organizer is complete within BrimeMex's supported scope; the preparer still confirms the return."),
                "Schedule C Tax Ready"));
        return builder.ToString();
    }

    /// <summary>
    /// Produces a fixed-layout text report of the year's authority records. It covers the federal
    /// calculation tables and the Schedule C form schema, followed by a static update-policy
    /// paragraph.
    /// </summary>
    private static string BuildTaxAuthorityText(int year)
    {
        var tables = TaxYearTables.For(year).Authority;
        var form = ScheduleCLineCatalog.AuthorityForYear(year);
        var builder = new StringBuilder();

        // The local function appends to the enclosing builder. Both records are written with the
        // same layout and in call order: tables first, then the form.
        void AppendContract(string label, TaxAuthorityContract contract)
        {
            builder.AppendLine(label.ToUpperInvariant());
            builder.AppendLine(new string('-', 60));
            builder.AppendLine($"Status:       {contract.Status}");
            // A null VerifiedOn prints "Not yet verified" instead of an empty date.
            builder.AppendLine($"Verified on:  {contract.VerifiedOn?.ToString("yyyy-MM-dd") ?? "Not yet verified"}");
            builder.AppendLine($"Revision:     {contract.Revision}");
            // The property pattern binds the warning only when it is non-null, so the Warning line
            // is omitted entirely otherwise.
            if (contract.FilingWarning is { } warning)
                builder.AppendLine($"Warning:      {warning}");
            // Writes one Source line per entry; a contract with no sources writes none.
            foreach (var source in contract.Sources)
                builder.AppendLine($"Source:       {source.Name} — {source.Url}");
            builder.AppendLine();
        }

        builder.AppendLine($"Tax authority record — {year}");
        builder.AppendLine(new string('=', 60));
        builder.AppendLine();
        AppendContract("Federal calculation tables", tables);
        AppendContract("Schedule C form schema", form);
        builder.AppendLine("UPDATE POLICY");
        builder.AppendLine(new string('-', 60));
        builder.AppendLine("The scheduled source monitor can report a changed publication or revision marker.");
        builder.AppendLine("It never changes a rate, line mapping, status, or calculation. A human must verify");
        builder.AppendLine("the official source, update golden tests, and ship a reviewed app change.");
        return builder.ToString();
    }

    /// <summary>
    /// Writes the notice that travels with the ZIP. It only describes how the EIN is handled and
    /// never reads or prints an identifier value.
    /// </summary>
    private static string BuildSensitiveDataText(int year, ScheduleCTaxOrganizer organizer)
    {
        // Only "not-needed" and "supplied-separately" count as settled. An empty, null or unknown
        // code produces the unresolved warning.
        var einStatus = organizer.EinHandling switch
        {
            "not-needed" => "No EIN is needed for this Schedule C.",
            "supplied-separately" => "An EIN applies and must be supplied separately through a preparer-approved secure channel.",
            _ => "EIN handling is missing or unresolved; settle it before filing."
        };
        var builder = new StringBuilder();
        builder.AppendLine($"Sensitive-data handoff — {year}");
        builder.AppendLine(new string('=', 60));
        builder.AppendLine();
        builder.AppendLine("NO RAW EIN OR TIN VALUES ARE INCLUDED IN THIS ZIP.");
        builder.AppendLine();
        builder.AppendLine("EIN status:");
        builder.AppendLine("  " + einStatus);
        builder.AppendLine();
        builder.AppendLine($"Contractors-1099-{year}.csv and ContractorOrganizer-{year}.csv intentionally contain");
        builder.AppendLine("no Social Security number, EIN, or other taxpayer identification number.");
        builder.AppendLine("Send any identifier separately using the secure method your tax professional requests.");
        builder.AppendLine();
        builder.AppendLine("This ordinary ZIP is not encrypted. It can still contain confidential names, addresses,");
        builder.AppendLine("transaction descriptions, amounts, and account labels. Share it only through a channel");
        builder.AppendLine("you and your tax professional consider appropriate.");
        return builder.ToString();
    }

    /// <summary>
    /// Turns the two owner attestations into a two-row CSV. Each switch yields a tuple of the
    /// displayed answer and the status.
    /// </summary>
    private static string BuildEligibilityScopeCsv(ScheduleCTaxOrganizer organizer)
    {
        // Entity types that use another return (partnership, corporations, rental, farm) are
        // labelled "Different return path". Ambiguous answers go to preparer review, and an
        // unanswered code asks the owner for input.
        var federal = organizer.EntityTaxTreatment switch
        {
            "sole-proprietor" => ("Sole proprietor / independent contractor",
                "Supported Schedule C path"),
            "disregarded-single-member-llc" => ("Single-member LLC taxed as a disregarded entity",
                "Supported Schedule C path"),
            "statutory-employee" => ("Statutory employee (W-2 Box 13)", "Preparer review required"),
            "qualified-joint-venture" => ("Qualified joint venture with spouse",
                "Preparer review required"),
            "partnership" => ("Partnership or LLC taxed as a partnership", "Different return path"),
            "s-corporation" => ("S corporation", "Different return path"),
            "c-corporation" => ("C corporation", "Different return path"),
            "rental" => ("Rental real estate or royalties", "Different return path"),
            "farm" => ("Farm", "Different return path"),
            "other" => ("Another return path", "Preparer review required"),
            "unsure" => ("Owner is unsure", "Preparer review required"),
            _ => ("Unanswered or unrecognized", "Owner input required")
        };
        var scope = organizer.DistinctBusinessScope switch
        {
            "one-business" => ("Yes — one distinct trade or business", "Supported Schedule C path"),
            "multiple-businesses" => ("No — more than one distinct business is combined",
                "Preparer review required"),
            "unsure" => ("Owner is unsure", "Preparer review required"),
            _ => ("Unanswered or unrecognized", "Owner input required")
        };
        var builder = new StringBuilder();
        builder.AppendLine("Attestation,OwnerAnswer,BrimeMexStatus,Meaning");
        // Item1 is the owner's answer in words and Item2 is the status; the fourth column is a
        // fixed explanation.
        builder.AppendLine(string.Join(",", CsvEsc("Federal return path"), CsvEsc(federal.Item1),
            CsvEsc(federal.Item2),
            CsvEsc("Owner-selected federal reporting lane; the preparer confirms final treatment.")));
        builder.AppendLine(string.Join(",", CsvEsc("Packet business boundary"), CsvEsc(scope.Item1),
            CsvEsc(scope.Item2),
            CsvEsc("Owner attestation about whether all included Business accounts belong to one distinct trade or business.")));
        return builder.ToString();
    }

    /// <summary>A plain-language CSV of which expenses have a receipt and which don't — for the tax
    /// preparer, and for the owner to check their completeness before filing.</summary>
    public static string BuildReceiptCoverageCsv(int year, ReceiptCheckResult check)
    {
        // Rows are grouped by status in a fixed order: covered, declared missing, no document,
        // exempt. Within a group they keep the order of the check result's lists; they are not
        // re-sorted by date.
        var sb = new StringBuilder();
        // Dates and amounts use the invariant culture, so they contain no commas and are appended
        // without escaping. For example, 1234.5 becomes "1234.50".
        void Row(string status, ReceiptCheckExpense k, string document, string note)
            => sb.AppendLine(string.Join(",",
                CsvEsc(status),
                k.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CsvEsc(k.Payee),
                k.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEsc(k.Category),
                CsvEsc(document),
                CsvEsc(note)));
        // The '#' preamble comes before the header row, so a reader importing the CSV may need to
        // skip the first line.
        sb.AppendLine($"# Receipt coverage {year} — matched by date-named files in your receipts folder; " +
                      "receipt contents were not read or verified (the Note column is the first line of a '-missing' placeholder file).");
        sb.AppendLine("Status,Date,Payee,Amount,Category,Document,Note");
        foreach (var m in check.Covered) Row("Backed by document", m.Expense, m.Document.RelativePath, "");
        // A declared-missing match with a null Note gets an empty Note cell.
        foreach (var m in check.DeclaredMissing) Row("Declared missing", m.Expense, m.Document.RelativePath, m.Note ?? "");
        foreach (var k in check.Missing) Row("No document found", k, "", "");
        foreach (var k in check.Exempt) Row("No receipt expected (exempt category)", k, "", "");
        // Lists at most eight unmatched paths. For example, with 10 files the line reports "10
        // file(s)", names the first eight and ends with "; ...".
        if (check.NeedsCategoryFiles.Count > 0)
            sb.AppendLine("# " + check.NeedsCategoryFiles.Count + " file(s) share a date with several expenses and were not matched — put each in a folder named after its category: " +
                          string.Join("; ", check.NeedsCategoryFiles.Take(8).Select(f => f.RelativePath)) + (check.NeedsCategoryFiles.Count > 8 ? "; ..." : ""));
        // The message prints a fixed file count formatted with group separators; it is not read
        // from the check result.
        if (check.ScanTruncated)
            sb.AppendLine($"# Folder scan stopped at {20000:N0} files — coverage may be incomplete.");
        return sb.ToString();
    }

    /// <summary>The identity block for the Schedule C Tax Ready page — answers Lines A–J above the
    /// income/expense organizer. Only filled fields get a row; no raw EIN is ever output here (Line
    /// D states the secure-channel handoff status only).</summary>
    private static List<(string Line, string Label, string Value)> ScheduleCHeaderLines(
        ScheduleCIdentity id, ScheduleCTaxOrganizer organizer, int year)
    {
        // Rows follow Schedule C line order A through J. Blank fields are skipped rather than
        // written as empty rows.
        var lines = new List<(string, string, string)>();
        if (!string.IsNullOrWhiteSpace(id.BusinessDescription))
            lines.Add(("A", "Principal business or profession", id.BusinessDescription));
        if (!string.IsNullOrWhiteSpace(id.PrincipalBusinessCode))
            lines.Add(("B", "Principal business code", id.PrincipalBusinessCode));
        if (!string.IsNullOrWhiteSpace(id.BusinessName))
            lines.Add(("C", "Business name", id.BusinessName));
        // Line D is added whenever EinHandling is non-blank. An unknown code shows as "Missing /
        // unresolved"; the raw EIN itself is never a source here.
        if (!string.IsNullOrWhiteSpace(organizer.EinHandling))
            lines.Add(("D", "Employer ID number (handoff status)", organizer.EinHandling switch
            {
                "not-needed" => "Not needed",
                "supplied-separately" => "Supply separately through a secure channel — not included in this ZIP",
                _ => "Missing / unresolved"
            }));
        // Trimmed parts are joined, and blank pieces are dropped at both levels. With only city
        // and state filled, the result is "City State", with no stray comma or extra spaces.
        var address = string.Join(", ", new[]
        {
            organizer.AddressLine1.Trim(),
            string.Join(" ", new[] { organizer.City.Trim(), organizer.State.Trim(), organizer.PostalCode.Trim() }
                .Where(value => !string.IsNullOrWhiteSpace(value)))
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Any answer code outside the four listed ones, including "unsure", displays as needing
        // review.
        static string AnswerLabel(string answer) => answer switch
        {
            "yes" => "Yes", "no" => "No", "not-applicable" => "Not applicable",
            "none" => "None", _ => "Unsure / needs review"
        };
        if (!string.IsNullOrWhiteSpace(address))
            lines.Add(("E", "Business address", address));
        if (!string.IsNullOrWhiteSpace(id.AccountingMethod))
            lines.Add(("F", "Accounting method", char.ToUpperInvariant(id.AccountingMethod[0]) + id.AccountingMethod.Substring(1)));
        if (!string.IsNullOrWhiteSpace(organizer.MaterialParticipation))
            lines.Add(("G", "Material participation", AnswerLabel(organizer.MaterialParticipation)));
        // H is added only when StartYear is set and equals the tax year; a null StartYear or a
        // different year adds nothing.
        if (id.StartYear is { } startedYear && startedYear == year)
            lines.Add(("H", "Started or acquired this business this tax year", "Yes — check the box"));
        if (!string.IsNullOrWhiteSpace(organizer.Payments1099Required))
            lines.Add(("I", "Payments requiring Forms 1099", AnswerLabel(organizer.Payments1099Required)));
        // J depends on I: it appears only when the 1099 answer is exactly "yes" and a filed answer
        // exists.
        if (organizer.Payments1099Required == "yes" && !string.IsNullOrWhiteSpace(organizer.Payments1099Filed))
            lines.Add(("J", "Required Forms 1099 filed or will be filed", AnswerLabel(organizer.Payments1099Filed)));
        return lines;
    }
}
