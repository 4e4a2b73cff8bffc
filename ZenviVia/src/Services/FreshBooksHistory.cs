/*
 * Turns three FreshBooks CSV exports (invoice details, payments collected and clients) into one
 * batch of clients, invoices and payments, and rejects the whole import with InvalidDataException
 * on the first problem it finds. Parse calls ParseCore, which first reads and field-checks every
 * report through Read. It then builds clients grouped by normalized name, builds invoices that
 * must find their client among them, and attaches payments that must find their invoice. Last, it
 * checks each invoice's status against what was paid. Ids are SHA-256 hashes of source values, so
 * the same input always yields the same ids.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Result of one parse. NumberPadding is the widest zero-padded invoice number seen, or 0 when no
/// number starts with '0'. The excluded-income fields count and sum rows that are not imported, and
/// ZeroPaymentCount counts zero-amount payments kept only as invoice notes.
/// </summary>
public sealed class FreshBooksHistoryBatch
{
    public int NumberPadding { get; set; }
    public List<InvoiceClient> Clients { get; } = [];
    public List<Invoice> Invoices { get; } = [];
    public List<string> Warnings { get; } = [];
    public int ExcludedIncomeCount { get; set; }
    public decimal ExcludedIncomeTotal { get; set; }
    public int ZeroPaymentCount { get; set; }
}
public sealed class InvoiceHistoryReportException()
    : Exception("This is a FreshBooks history report, not bank activity. Open Invoices and choose Import history with Invoice details, Payments collected and Clients. No bank rows were imported.");

public static class FreshBooksHistory
{
    /// <summary>
    /// Read requires exactly these columns for the matching report: the same count, no duplicates
    /// and every name present, compared case-sensitively, in any order.
    /// </summary>
    public static readonly string[] InvoiceHeaders =
    [
        "Client Name", "Invoice #", "Date Issued", "Date Due", "Invoice Status", "Date Paid",
        "Item Name", "Item Description", "Rate", "Quantity", "Discount Percentage", "Line Subtotal",
        "Tax 1 Type", "Tax 1 Amount", "Tax 2 Type", "Tax 2 Amount", "Line Total", "Currency",
    ];
    public static readonly string[] PaymentHeaders =
        ["Date", "Client Name", "Method", "Description", "Payment for", "Number", "Amount", "Currency"];
    public static readonly string[] ClientHeaders =
     [
         "Organization", "First Name", "Last Name", "Email", "Phone", "Address Line 1", "Address Line 2",
         "City", "Province/State", "Country", "Postal Code", "Notes"];

    /// <summary>
    /// Compared against the UTF-8 byte count of the text, not its character count.
    /// </summary>
    public const int MaxFileBytes = 2 * 1024 * 1024;

    public static bool IsHistoryReport(IEnumerable<string> headers)
    {
        // Headers are trimmed and stripped of a byte order mark, then matched case-insensitively.
        // The result is true when any one report's full header set is present, and extra columns
        // do not prevent a match.
        HashSet<string> columns = headers.Select(h => h.Trim().TrimStart('\uFEFF')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (new[] { InvoiceHeaders, PaymentHeaders, ClientHeaders }).Any(expected => expected.All(columns.Contains));
    }

    public static FreshBooksHistoryBatch Parse(string invoiceCsv, string paymentCsv, string clientCsv)
    {
        // Decimal overflow, for example while summing line totals or excluded income, is rethrown
        // as InvalidDataException with a range message.
        try { return ParseCore(invoiceCsv, paymentCsv, clientCsv); }
        catch (OverflowException) { throw new InvalidDataException("A report amount is outside the supported range."); }
    }

    private static FreshBooksHistoryBatch ParseCore(string invoiceCsv, string paymentCsv, string clientCsv)
    {
        var batch = new FreshBooksHistoryBatch();

        // All three reports are read and field-checked before anything is built. Payments and
        // Clients may contain only a header row, but Invoice details must have rows.
        var invoiceRows = Read(invoiceCsv, InvoiceHeaders, "Invoice details");
        var paymentRows = Read(paymentCsv, PaymentHeaders, "Payments collected");
        var clientRows = Read(clientCsv, ClientHeaders, "Clients");
        if (invoiceRows.Count == 0) Fail("Invoice details contains no invoices.");

        var clientsByName = new Dictionary<string, InvoiceClient>(StringComparer.Ordinal);
        // Rows whose names normalize to the same key merge into one client. Their contact blocks
        // and notes are joined with blank lines, and exact duplicates are dropped.
        foreach (var group in clientRows.GroupBy(r => ClientKey(ClientName(r))))
        {
            var first = group.First();
            var name = ClientName(first);
            var merged = string.Join("\n\n", group.Select(ContactDetails).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal));
            // The 1,000-character limit applies to the merged text before CleanClientDetails runs.
            if (merged.Length > 1000)
                Fail($"Client {name}: combined contact details exceed 1,000 characters; shorten the source details before importing.");
            // Emails are de-duplicated case-insensitively. Only a single distinct email becomes
            // the client's Email; with two or more, Email is cleaned from an empty string and a
            // warning is added.
            var emails = group.Select(r => r["Email"]).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (emails.Any(e => e.Length > 320 || e.Contains('\n') || e.Contains('\r')))
                Fail($"Client {name}: unsupported email field.");
            var notes = string.Join("\n\n", group.Where(r => r["Notes"].Length > 0).Select(r => r["Notes"]).Distinct(StringComparer.Ordinal));
            var client = new InvoiceClient
            {
                Id = Identity("client", group.Key),
                Name = name,
                Details = InvoiceNormalization.CleanClientDetails(merged),
                Email = InvoiceNormalization.CleanClientEmail(emails.Count == 1 ? emails[0] : ""),
                ImportedNotes = notes,
            };
            if (emails.Count > 1) batch.Warnings.Add($"{name}: all contacts are retained in details. Choose a billing email on Clients before preparing an email draft.");
            clientsByName.Add(group.Key, client);
            batch.Clients.Add(client);
        }

        var invoiceNumbers = new Dictionary<int, string>();
        var invoicesByNumber = new Dictionary<string, Invoice>(StringComparer.Ordinal);
        // Each group of rows sharing the exact number string becomes one invoice, with one line
        // per row.
        foreach (var group in invoiceRows.GroupBy(r => r["Invoice #"], StringComparer.Ordinal))
        {
            var first = group.First();
            var invoiceNumber = group.Key;
            // The regex limits the number to 1–9 ASCII digits, and the upper bound 999,999,999 is
            // excluded so the next number still fits in nine digits.
            if (!Regex.IsMatch(invoiceNumber, @"^[0-9]{1,9}$") || !int.TryParse(invoiceNumber, out var value) || value <= 0 || value >= 999_999_999)
                Fail("Invoice numbers must be positive decimal digits, at most nine digits, with room for the next invoice.");
            value = int.Parse(invoiceNumber, CultureInfo.InvariantCulture);
            // Different strings can parse to the same value, for example "007" and "7" both give
            // 7; the second one fails here.
            if (!invoiceNumbers.TryAdd(value, invoiceNumber))
                Fail($"Invoice {invoiceNumber}: two source numbers collapse to the same number.");
            // A leading zero makes the whole length the padding: "0042" gives 4 and "42" gives 0.
            // The batch keeps the largest value.
            var padding = invoiceNumber.StartsWith('0') ? invoiceNumber.Length : 0;
            batch.NumberPadding = Math.Max(batch.NumberPadding, padding);

            var name = CheckedName(first["Client Name"]);
            if (!clientsByName.TryGetValue(ClientKey(name), out var client)) Fail($"Invoice {invoiceNumber}: client is missing from the Clients export.");
            // Only these four lowercased values are accepted. The reconciliation at the end
            // compares the normalized status against "Paid" and "Partial".
            var status = first["Invoice Status"].ToLowerInvariant();
            if (status is not ("paid" or "sent" or "partial" or "draft")) Fail($"Invoice {invoiceNumber}: unsupported status '{status}'.");
            var issueDate = Date(first["Date Issued"]);
            var invoice = new Invoice
            {
                Id = Identity("invoice", invoiceNumber),
                Number = value,
                ClientId = client.Id,
                ClientName = client.Name,
                ClientDetails = client.Details,
                IssueDate = issueDate,
                DueDate = OptionalDate(first["Date Due"]),
                PaidDate = OptionalDate(first["Date Paid"]),
                Status = InvoiceNormalization.NormalizeStatus(status),
                CreatedAt = issueDate,
            };
            if (invoice.DueDate is { } due && due < issueDate) Fail($"Invoice {invoiceNumber}: due date precedes issue date.");
            if (invoice.PaidDate is { } paid && paid < issueDate) Fail($"Invoice {invoiceNumber}: paid date precedes issue date.");

            foreach (var row in group)
            {
                // Invoice-level columns repeat on every line row and must match the first row
                // exactly.
                foreach (var duplicated in new[] { "Client Name", "Date Issued", "Date Due", "Invoice Status", "Date Paid", "Currency" })
                    if (row[duplicated] != first[duplicated]) Fail($"Invoice {invoiceNumber}: conflicting {duplicated} across line items.");
                Usd(row);
                // Any nonzero discount or tax amount, or any named tax type, rejects the import.
                if (Money(row["Discount Percentage"]) != 0m || Money(row["Tax 1 Amount"]) != 0m || Money(row["Tax 2 Amount"]) != 0m || row["Tax 1 Type"].Length > 0 || row["Tax 2 Type"].Length > 0)
                    Fail($"Invoice {invoiceNumber}: discounts or taxes need a supported mapping; nothing was imported.");
                var line = new InvoiceLine
                {
                    Name = row["Item Name"],
                    Description = row["Item Description"],
                    Rate = Number(row["Rate"], 8),
                    Quantity = Number(row["Quantity"], 8),
                };
                if (line.Quantity <= 0) Fail($"Invoice {invoiceNumber}: quantity must be positive.");
                // The line's computed LineTotal must equal both exported columns, so a rounding
                // difference in either column fails the import.
                if (line.LineTotal != Money(row["Line Subtotal"]) || line.LineTotal != Money(row["Line Total"]))
                    Fail($"Invoice {invoiceNumber}: quantity × rate does not reconcile with the exported line total.");
                invoice.Lines.Add(line);
            }
            if (invoice.Total < 0 || invoice.Total > 1_000_000_000_000m) Fail($"Invoice {invoiceNumber}: unsupported negative or out-of-range invoice total.");
            invoicesByNumber.Add(invoiceNumber, invoice);
            batch.Invoices.Add(invoice);
        }
        // Each number, formatted with the one shared padding, must reproduce its source string. If
        // "0042" sets the padding to 4, a plain "100" must still format back to "100", or the mix
        // is rejected.
        foreach (var invoice in invoicesByNumber)
            if (InvoiceNumberFormatter.Format(new InvoiceProfile { NumberPadding = batch.NumberPadding }, invoice.Value.Number) != invoice.Key)
                Fail("The report mixes invoice number formats that cannot be preserved by one numbering profile.");

        // Duplicate keys join every payment column with the U+001F unit separator, so values that
        // contain commas or spaces cannot merge across field boundaries.
        var seenPayments = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in paymentRows)
        {
            Usd(row);
            var amount = Money(row["Amount"]);
            var date = Date(row["Date"]);
            // Other-income rows without an invoice number are only counted and summed; they do not
            // reach any invoice.
            if (row["Payment for"] == "Other Income: Other" && row["Number"].Length == 0)
            {
                batch.ExcludedIncomeCount++;
                batch.ExcludedIncomeTotal += amount;
                continue;
            }
            if (row["Payment for"] != "Invoice") Fail($"{row["__location"]}, Payment for: unsupported payment type. Credits, refunds and prepayments need an explicit supported mapping; nothing was imported.");
            // The lookup uses the exact number string, so a payment for "42" does not match an
            // invoice exported as "0042".
            if (!invoicesByNumber.TryGetValue(row["Number"], out var invoice)) Fail($"{row["__location"]}, Number: invoice is absent from Invoice details. Export matching invoice and payment report ranges.");
            invoice = invoicesByNumber[row["Number"]];
            if (ClientKey(CheckedName(row["Client Name"])) != ClientKey(invoice.ClientName)) Fail($"Invoice {row["Number"]}: payment client differs from the invoice client.");
            // Negative amounts and payments dated before the issue date are rejected rather than
            // imported.
            if (amount < 0 || date < invoice.IssueDate) Fail($"Invoice {row["Number"]}: refunds or payments before issue need explicit review; nothing was imported.");
            var duplicatePayment = string.Join('\u001F', PaymentHeaders.Select(h => row[h]));
            if (!seenPayments.Add(duplicatePayment)) Fail($"Invoice {row["Number"]}: identical payment rows are ambiguous; resolve the source duplicates first.");
            // Zero-amount payments become a dated note on the invoice instead of an
            // InvoicePayment.
            if (amount == 0)
            {
                batch.ZeroPaymentCount++;
                invoice.ImportedHistoryNotes = InvoiceNormalization.MergeImportedClientNotes(
                    invoice.ImportedHistoryNotes,
                    $"Invoice #{row["Number"]}: Zero-value source payment on {date:yyyy-MM-dd}: {row["Method"]} {row["Description"]}");
                continue;
            }
            // The id hashes the full joined row, which the duplicate check has already made
            // unique. If Method and Description are both empty, Note is ":".
            invoice.Payments.Add(new InvoicePayment
            {
                Id = Identity("payment", duplicatePayment),
                Amount = amount,
                Date = date,
                Note = (row["Method"] + ": " + row["Description"]).Trim(),
            });
        }

        foreach (var invoice in invoicesByNumber)
        {
            var i = invoice.Value;
            if (i.AmountPaid > i.Total) Fail($"Invoice {invoice.Key}: payments exceed the invoice total.");
            // Paid needs the full total paid, a paid date, and, when payments exist, a paid date
            // equal to the latest payment date. Partial needs an amount strictly between zero and
            // the total and no paid date. Every other status needs nothing paid and no paid date.
            bool consistent = i.Status switch
            {
                "Paid" => i.AmountPaid == i.Total && i.PaidDate is not null && (i.Payments.Count == 0 || i.Payments.Max(p => p.Date) == i.PaidDate),
                "Partial" => i.AmountPaid > 0 && i.AmountPaid < i.Total && i.PaidDate is null,
                _ => i.AmountPaid == 0 && i.PaidDate is null,
            };
            if (!consistent)
                Fail($"Invoice details, invoice {invoice.Key}: Invoice Status / Date Paid do not reconcile with Payments collected. Check the status, paid date and individual payment records; paid dates must equal the latest payment date, and partial invoices must have no paid date. No cash is inferred.");
        }
        return batch;
    }

    private static List<Dictionary<string,string>> Read(string text, string[] headers, string report)
    {
        // The size check runs before any parsing.
        if (Encoding.UTF8.GetByteCount(text) > MaxFileBytes) Fail($"{report}: maximum file size is 2 MB.");
        try
        {
            // Blank lines are skipped, a row with a different column count raises a CsvHelper
            // error, and field values are kept out of exception messages.
            using var csv = new CsvReader(new StringReader(text.TrimStart('\uFEFF')), new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                IgnoreBlankLines = true, DetectColumnCountChanges = true, MaxFieldSize = 64 * 1024,
                ExceptionMessagesContainRawData = false,
            });
            if (!csv.Read()) Fail($"{report}: file is empty.");
            csv.ReadHeader();
            string[] actual = csv.HeaderRecord!;
            // The duplicate check is needed because a count match alone would let a repeated
            // column hide a missing one.
            if (actual.Length != headers.Length || actual.Distinct(StringComparer.Ordinal).Count() != actual.Length || headers.Any(h => !actual.Contains(h, StringComparer.Ordinal)))
                Fail($"{report}: columns do not match the supported FreshBooks export. Use the original report CSV, not a bank or summary export.");
            var rows = new List<Dictionary<string,string>>();
            while (csv.Read())
            {
                // The check runs before adding a row, so the 10,001st data row fails.
                if (rows.Count >= 10000) Fail($"{report}: at most 10,000 rows can be reviewed at once.");
                // Missing fields become empty strings, and CRLF or CR becomes LF before trimming,
                // so multiline values compare consistently.
                var data = headers.ToDictionary(h => h, h => (csv.GetField(h) ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim(), StringComparer.Ordinal);
                // Holds the parser's row number for error messages. It is stored under a name that
                // no export column uses.
                data["__location"] = $"{report}, CSV record {csv.Parser.Row}";
                foreach (var h in headers)
                {
                    try
                    {
                        // Only columns in this report's headers are checked, so Clients rows get
                        // no currency check. Each error is rethrown with the record location and
                        // column name as a prefix.
                        if (h == "Currency") Usd(data);
                        else if (h is "Rate" or "Quantity") Number(data[h], 8);
                        else if (h is "Discount Percentage" or "Line Subtotal" or "Tax 1 Amount" or "Tax 2 Amount" or "Line Total" or "Amount") Money(data[h]);
                        else if (h is "Date" or "Date Issued") Date(data[h]);
                        else if (h is "Date Due" or "Date Paid") OptionalDate(data[h]);
                    }
                    catch (InvalidDataException exc)
                    {
                        throw new InvalidDataException($"{data["__location"]}, {h}: {exc.Message}");
                    }
                }
                rows.Add(data);
            }
            return rows;
        }
        catch (CsvHelperException) { throw new InvalidDataException($"{report}: malformed CSV. Keep quoted multiline fields intact and export again."); }
    }
    private static string ClientName(Dictionary<string,string> row)
        => CheckedName(row["Organization"].Length > 0 ? row["Organization"] : (row["First Name"] + " " + row["Last Name"]).Trim());
    private static string CheckedName(string name)
    {
        // Length and control characters are checked on the raw name, before CleanClientName runs.
        if (name.Length is 0 or > 120 || name.Any(char.IsControl)) Fail("Client names must contain 1–120 characters without control characters.");
        return InvoiceNormalization.CleanClientName(name);
    }
    private static string ClientKey(string name) => InvoiceService.NormalizeClientKey(name);
    private static string ContactDetails(Dictionary<string,string> r)
        => string.Join("\n", ClientHeaders.Skip(1).Where(h => h != "Notes" && r[h].Length > 0).Select(h => h + ": " + r[h]));
    /// <summary>
    /// The comparison is exact and case-sensitive, so "usd" or an empty currency fails.
    /// </summary>
    private static void Usd(Dictionary<string,string> r) { if (r["Currency"] != "USD") Fail("Only USD history is supported. Mixed or unknown currencies cannot be imported."); }
    private static decimal Money(string s) => Number(s, 2);
    private static decimal Number(string s, int scale)
    {
        // Accepts an optional minus sign, digits and at most scale fractional digits, with no
        // thousands separators or exponent, and an absolute value up to one trillion. "12.345"
        // fails Money (scale 2) but passes Number with scale 8.
        if (!Regex.IsMatch(s, $@"^-?[0-9]+(?:\.[0-9]{{1,{scale}}})?$") || !decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || Math.Abs(value) > 1_000_000_000_000m)
            throw new InvalidDataException("A numeric field is missing, malformed, too precise or outside the supported range.");
        return value;
    }
    /// <summary>
    /// Only exact yyyy-MM-dd is accepted, so an empty string fails here.
    /// </summary>
    private static DateTime Date(string value) { if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new InvalidDataException("Dates must use yyyy-MM-dd; required dates cannot be blank."); return date; }
    private static DateTime? OptionalDate(string value) => value.Length == 0 ? null : Date(value);
    /// <summary>
    /// Produces "fbh-", the kind, "-", then 64 lowercase hex characters of the SHA-256 of the UTF-8
    /// value.
    /// </summary>
    private static string Identity(string kind, string value) => "fbh-" + kind + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// DoesNotReturn lets flow analysis treat code after a failed check, such as a failed
    /// TryGetValue, as unreachable.
    /// </summary>
    [DoesNotReturn] private static void Fail(string message) => throw new InvalidDataException(message);
}
