using System.Globalization;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// A ready-to-open email draft for one invoice or estimate.
/// </summary>
/// <param name="FileName">The suggested filename, including the <c>.eml</c> extension.</param>
/// <param name="Content">The raw UTF-8 bytes of the draft.</param>
public sealed record InvoiceEmailDraft(string FileName, byte[] Content);

/// <summary>
/// Assembles an emailable draft for one invoice or estimate.
///
/// Why a draft file: handing off to the user's own default mail client is the only way
/// BrimeMex gets off localhost without owning a mail server, an OAuth app registration,
/// and an inbound bounce endpoint. The message, every PDF and every support file ride
/// along as real attachments in a real MIME message, so none of the encoding behind
/// that lands on the person sending it.
///
/// This is a one-time hand-off: nothing watches the recipient's inbox afterwards, and
/// nothing here tracks whether it was opened.
/// </summary>
public sealed class InvoiceEmailDraftService
{
    private readonly InvoiceService _invoices;
    private readonly InvoicePdfService _pdf;

    /// <summary>Builds the service over the live invoice store and PDF renderer.</summary>
    public InvoiceEmailDraftService(InvoiceService invoices, InvoicePdfService pdf)
    {
        _invoices = invoices;
        _pdf = pdf;
    }

    /// <summary>
    /// Builds the draft for one invoice or estimate, or <c>null</c> when the id matches
    /// nothing, so the caller can render that as a 404 rather than a blank message.
    /// </summary>
    public InvoiceEmailDraft? Build(string invoiceId, DateTimeOffset now)
    {
        // A null id is looked up as an empty string, so it takes the same not-found path as an
        // unknown id instead of throwing.
        var invoice = _invoices.GetInvoice(invoiceId ?? "");
        if (invoice is null) return null;
        var profile = _invoices.GetProfile();
        var label = invoice.IsEstimate ? "Estimate" : "Invoice";
        // The prefixed number is used in the subject and body, but the file names below use the
        // bare number, so a prefix of "INV-" gives "Invoice INV-42" in the text and
        // "Invoice-42.pdf" as the attachment.
        var number = profile.NumberPrefix + invoice.Number;

        var attachments = new List<EmailDraftAttachment>
        {
            new EmailDraftAttachment(
                $"{label}-{invoice.Number}.pdf",
                "application/pdf",
                _pdf.Render(invoice, profile, _invoices.GetLogoBytes())),
        };
        // Counts only the support files whose bytes were found, so the body never promises a
        // document that was skipped.
        var supportFiles = 0;
        foreach (var attachment in invoice.Attachments)
        {
            var content = _invoices.GetAttachmentBytes(attachment);
            // A stored attachment with no readable content is dropped quietly rather than failing
            // the whole draft.
            if (content is null) continue;
            // Keep the attachment's own name rather than swapping in a generated one, so
            // what the client receives matches what the user saved.
            attachments.Add(new EmailDraftAttachment(
                attachment.OriginalFileName, attachment.ContentType, content));
            supportFiles++;
        }

        // A missing client or email leaves the recipient blank, and the user fills it in from
        // their mail client.
        var clientEmail = _invoices.GetClient(invoice.ClientId)?.Email ?? "";
        var request = new EmailDraftRequest(
            clientEmail,
            BuildSubject(label, number, profile),
            BuildBody(invoice, label, number, profile, supportFiles),
            attachments,
            now);
        return new InvoiceEmailDraft(
            $"{label}-{invoice.Number}.eml",
            EmailDraftBuilder.Build(request, null));
    }

    private static string BuildSubject(string label, string number, InvoiceProfile profile) =>
        string.IsNullOrWhiteSpace(profile.BusinessName)
            ? label + " " + number
            : $"{label} {number} from {profile.BusinessName.Trim()}";

    /// <summary>
    /// Writes the readable part of the message.
    ///
    /// A draft is meant to be edited before anyone presses send, so the fields are laid
    /// out the way a user would want to change them: each on its own paragraph, none of
    /// them nested inside the others.
    /// </summary>
    private static string BuildBody(
        Invoice invoice, string label, string number, InvoiceProfile profile, int supportFiles)
    {
        var lines = new List<string> { "Hello,", "" };
        var total = Money(invoice.Total, profile);
        var issued = invoice.IssueDate.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);

        // Dates use the invariant culture, so a due date reads as "5 March 2025" whatever the
        // server's locale is.
        lines.Add(invoice.DueDate is null
            ? $"{label} {number} is attached, dated {issued}, for {total}."
            : $"{label} {number} is attached, dated {issued}, for {total}, due {invoice.DueDate.Value.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)}.");

        if (supportFiles > 0)
        {
            lines.Add("");
            // One file gets singular wording; two or more name the count, as in "3 supporting
            // documents".
            lines.Add(supportFiles == 1
                ? "Supporting documentation is attached alongside it."
                : $"{supportFiles} supporting documents are attached alongside it.");
        }

        // Estimates are not asked for money, so the payment wording is left out rather than
        // printed on work that has not been agreed yet.
        if (invoice.IsInvoice
            && !string.IsNullOrWhiteSpace(profile.PaymentInstructions))
        {
            lines.Add("");
            lines.Add(profile.PaymentInstructions.Trim());
        }

        // Estimates never get a payment link, matching the payment wording rule above.
        var paymentLink = invoice.IsInvoice
            ? InvoicePaymentLink.EffectiveLink(invoice.PaymentLink, profile.PaymentLink)
            : null;
        if (!string.IsNullOrWhiteSpace(paymentLink))
        {
            lines.Add("");
            lines.Add("Pay online: " + paymentLink);
            // The label under the link says where it goes, so a mail provider that
            // names the destination instead of the anchor text is not the only cue.
            lines.Add("(This goes to our own payment provider — BrimeMex is not involved in processing it.)");
        }

        // Both the sign-off and the subject use the trimmed business name, and both are left out
        // when it is blank.
        if (!string.IsNullOrWhiteSpace(profile.BusinessName))
        {
            lines.Add("");
            lines.Add(profile.BusinessName.Trim());
        }

        // Lines are joined with a bare newline here; any line-ending conversion for the message is
        // left to the draft builder.
        return string.Join("\n", lines);
    }

    private static string Money(decimal value, InvoiceProfile profile)
    {
        var symbol = string.IsNullOrWhiteSpace(profile.CurrencySymbol) ? "$" : profile.CurrencySymbol;
        // The minus sign goes before the symbol, so -12.5 renders as "-$12.50" rather than
        // "$-12.50".
        return value < 0
            ? "-" + symbol + Math.Abs(value).ToString("N2", CultureInfo.InvariantCulture)
            : symbol + value.ToString("N2", CultureInfo.InvariantCulture);
    }
}
