/*
 * Validates and repairs a loaded invoice register in place. RequireReadableShape throws on
 * structural damage such as a missing list or a null entry. Normalize fills gaps, trims and clamps
 * values, and maps every status to its canonical spelling. It then reconciles the client list
 * against the invoices. Invoices are normalized before clients, so each invoice's client name and
 * id are already cleaned when NormalizeClients merges duplicates and links invoices through
 * UpsertClientForDocument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

public static class InvoiceNormalization
{
    /// <summary>
    /// Refuses a register whose lists are missing or hold empty entries, so that
    /// a damaged invoices.json is never normalized and written back as if it were sound.
    /// </summary>
    public static InvoiceStore RequireReadableShape(InvoiceStore store)
    {
        // Only a null store or profile is rejected here; a profile with default values passes and
        // is repaired later by Normalize.
        if (store == null) throw InvalidShape("the file holds no invoice register");
        if (store.Profile == null) throw InvalidShape("the business profile is missing");
        // The top-level invoice list is checked before the loop below, so the loop never iterates
        // a null list or dereferences a null invoice.
        ThrowIfBlankRows(store.Invoices, "the invoice list");
        ThrowIfBlankRows(store.Clients, "the client list");
        ThrowIfBlankRows(store.RecurringTemplates, "the recurring invoice list");
        foreach (var invoice in store.Invoices)
        {
            ThrowIfBlankRows(invoice.Lines, "an invoice's line items");
            ThrowIfBlankRows(invoice.Payments, "an invoice's payments");
            ThrowIfBlankRows(invoice.Credits, "an invoice's credit notes");
            ThrowIfBlankRows(invoice.Attachments, "an invoice's attachments");
        }
        foreach (var template in store.RecurringTemplates)
            ThrowIfBlankRows(template.Lines, "a recurring invoice's line items");
        // The same instance is returned unchanged, so the call can wrap a deserialization result
        // inline.
        return store;
    }

    internal static void ThrowIfBlankRows<T>(List<T> list, string what) where T : class
    {
        // An empty list is acceptable; only a null list or a null element counts as damage.
        if (list == null) throw InvalidShape(what + " is missing");
        if (list.Any(item => item == null)) throw InvalidShape(what + " has an empty entry");
    }

    internal static InvalidDataException InvalidShape(string what) =>
        new InvalidDataException("invoices.json is not a register BrimeMex wrote: " + what + ".");

    public static bool Normalize(InvoiceStore store)
    {
        bool changed = false;
        store.Profile ??= new();
        // NumberPadding is forced into 0..12; for example, 20 becomes 12 and -3 becomes 0.
        store.Profile.NumberPadding = Math.Clamp(store.Profile.NumberPadding, 0, 12);
        store.Invoices ??= [];
        store.Clients ??= [];
        store.RecurringTemplates ??= [];
        // The fallback runs in two steps. A non-positive counter first takes the legacy value,
        // then falls back to 1001 if that is also null or non-positive. For example, 0 with a
        // legacy value of -5 ends at 1001.
        if (store.NextInvoiceNumber <= 0) store.NextInvoiceNumber = store.LegacyNextNumber ?? 1001;
        if (store.NextInvoiceNumber <= 0) store.NextInvoiceNumber = 1001;
        if (store.NextEstimateNumber <= 0) store.NextEstimateNumber = 1001;
        // The legacy counter is cleared after it has been consumed, so later loads never consult
        // it again.
        store.LegacyNextNumber = null;
        // Normalize's result depends only on this migration flag and on the client pass. Padding
        // clamps, counter defaults and template repairs do not set it.
        foreach (var invoice in store.Invoices) changed |= NormalizeInvoice(invoice, persistLegacyPaidMigration: true);
        foreach (var template in store.RecurringTemplates) NormalizeRecurringTemplate(template);
        // This must run after the invoice loop, because it relies on the client names and ids that
        // NormalizeInvoice has already trimmed and cleaned.
        changed |= NormalizeClients(store);
        return changed;
    }

    /// <summary>
    /// With this overload a legacy Paid invoice still gains its migrated payment in memory, but the
    /// migration alone does not make the result true.
    /// </summary>
    public static bool NormalizeInvoice(Invoice invoice) => NormalizeInvoice(invoice, persistLegacyPaidMigration: false);

    public static bool NormalizeStoreForPersistence(InvoiceStore store) => Normalize(store);

    private static string NormalizeStoredStatus(string kind, string status)
    {
        // Estimates and invoices use separate status sets, and anything outside the set becomes
        // Draft. For example, " paid " on an invoice becomes "Paid", while "Accepted" on an
        // invoice becomes "Draft".
        return InvoiceKind.IsEstimate(kind)
            ? Canonical(status, "Draft", "Sent", "Accepted", "Declined", "Converted") ?? "Draft"
            : Canonical(status, "Draft", "Sent", "Partial", "Paid") ?? "Draft";
    }

    public static string? Canonical(string? value, params string[] allowed)
    {
        string trimmed = (value ?? "").Trim();
        // The match ignores case after trimming and returns the allowed list's own spelling. When
        // nothing matches, the result is null, and a null value is compared as an empty string.
        return allowed.FirstOrDefault(s => string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    public static bool NormalizeInvoice(Invoice invoice, bool persistLegacyPaidMigration)
    {
        // Kind is normalized first because the estimate branch and the status set both depend on
        // it.
        invoice.Kind = InvoiceKind.Normalize(invoice.Kind);
        invoice.Lines ??= [];
        invoice.Attachments ??= [];
        invoice.Payments ??= [];
        invoice.Credits ??= [];
        invoice.ClientId = (invoice.ClientId ?? "").Trim();
        invoice.ClientName = CleanClientName(invoice.ClientName);
        invoice.ClientDetails = CleanClientDetails(invoice.ClientDetails);
        invoice.Reference = (invoice.Reference ?? "").Trim();
        invoice.Terms = (invoice.Terms ?? "").Trim();
        invoice.PaymentLink = (invoice.PaymentLink ?? "").Trim();
        invoice.RecurringTemplateId = (invoice.RecurringTemplateId ?? "").Trim();
        invoice.RecurringTemplateName = (invoice.RecurringTemplateName ?? "").Trim();
        foreach (var line in invoice.Lines) NormalizeLine(line);
        if (invoice.IsEstimate)
        {
            invoice.Status = NormalizeStoredStatus(invoice.Kind, invoice.Status);
            invoice.PaidDate = null; invoice.LinkedTransactionId = null;
            // An estimate has no settlement ledger; payments on an old malformed copy are dropped.
            if (invoice.Payments.Count > 0) { invoice.Payments.Clear(); return true; }
            return false;
        }
        bool changed = false;
        invoice.Status = NormalizeStoredStatus(invoice.Kind, invoice.Status);
        if (StatusEquals(invoice.Status, "Paid") && invoice.Payments.Count == 0)
        {
            // The migrated amount is the balance left after credits. For example, a Total of 500
            // with 50 in credits gives one payment of 450. A non-positive amount adds no payment,
            // and the Paid status is kept.
            decimal amount = invoice.Total - invoice.CreditsTotal;
            if (amount > 0)
            {
                // Older app versions stored Paid as only a status. Migrate exactly one
                // settlement amount so every remaining balance means the same thing.
                AppendPayment(invoice, amount, invoice.PaidDate ?? invoice.CreatedAt.Date, "");
                changed = persistLegacyPaidMigration;
            }
        }

        if (invoice.Payments.Count > 0 || invoice.Credits.Count > 0)
        {
            // This takes the latest payment or credit date, which becomes the PaidDate if the
            // ledger settles the invoice.
            DateTime completed = invoice.Payments.Select(p => p.Date)
                .Concat(invoice.Credits.Select(c => c.Date))
                .DefaultIfEmpty(invoice.PaidDate ?? invoice.CreatedAt.Date)
                .Max();
            ApplyStatusFromLedger(invoice, completed);
        }
        else if (StatusEquals(invoice.Status, "Partial"))
        {
            // A Partial status with no payments and no credits has nothing behind it, so the
            // invoice falls back to Sent.
            invoice.Status = "Sent";
        }
        else
        {
            invoice.Status = NormalizeStatus(invoice.Status);
        }
        return changed;
    }

    public static void NormalizeRecurringTemplate(RecurringInvoiceTemplate template)
    {
        // A blank id gets a new 32-hex-digit Guid, so every template ends up with an id.
        if (string.IsNullOrWhiteSpace(template.Id)) template.Id = Guid.NewGuid().ToString("N");
        template.Name = string.IsNullOrWhiteSpace(template.Name) ? "Recurring invoice" : template.Name.Trim();
        template.Cadence = RecurringInvoiceCadence.Normalize(template.Cadence);
        template.ClientId = (template.ClientId ?? "").Trim();
        template.ClientName = CleanClientName(template.ClientName);
        template.ClientDetails = CleanClientDetails(template.ClientDetails);
        template.TaxLabel = string.IsNullOrWhiteSpace(template.TaxLabel) ? "Tax" : template.TaxLabel.Trim();
        // Tax is held to 0..100 percent, and DueInDays below is held to 0..365.
        template.TaxRatePercent = Math.Clamp(template.TaxRatePercent, 0m, 100m);
        template.Reference = (template.Reference ?? "").Trim();
        template.Terms = (template.Terms ?? "").Trim();
        template.PaymentLink = (template.PaymentLink ?? "").Trim();
        template.Notes = (template.Notes ?? "").Trim();
        template.SourceInvoiceId = (template.SourceInvoiceId ?? "").Trim();
        template.DueInDays = Math.Clamp(template.DueInDays, 0, 365);
        template.Lines ??= [];
        foreach (var line in template.Lines) NormalizeLine(line);
        // StartDate is defaulted and truncated before NextIssueDate, because a missing
        // NextIssueDate copies it.
        if (template.StartDate == default) template.StartDate = DateTime.Today;
        template.StartDate = template.StartDate.Date;
        if (template.NextIssueDate == default) template.NextIssueDate = template.StartDate;
        template.NextIssueDate = template.NextIssueDate.Date;
        if (template.CreatedAtUtc == default) template.CreatedAtUtc = DateTime.UtcNow;
        // A missing UpdatedAtUtc takes CreatedAtUtc, which has just been defaulted, so neither
        // timestamp stays unset.
        template.UpdatedAtUtc = template.UpdatedAtUtc == default ? template.CreatedAtUtc : template.UpdatedAtUtc;
    }

    private static void NormalizeLine(InvoiceLine line)
    {
        line.Name = (line.Name ?? "").Trim();
        line.Description = (line.Description ?? "").Trim();
    }

    public static void AppendPayment(Invoice invoice, decimal amount, DateTime date, string note)
    {
        invoice.Payments.Add(new InvoicePayment
        {
            Id = Guid.NewGuid().ToString("N"),
            Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
            Date = date.Date,
            Note = (note ?? "").Trim()
        });
    }

    public static void ApplyStatusFromLedger(Invoice invoice, DateTime completedDate)
    {
        // With nothing paid or credited, the invoice keeps an exact "Draft" status; any other
        // status becomes Sent. This comparison is case-sensitive, unlike StatusEquals.
        if (invoice.AmountPaid + invoice.CreditsTotal <= 0)
        {
            invoice.Status = invoice.Status == "Draft" ? "Draft" : "Sent";
            invoice.PaidDate = null;
        }
        else if (invoice.IsSettled)
        {
            invoice.Status = "Paid";
            // A settlement made only of credits leaves PaidDate null, because no cash payment date
            // exists.
            invoice.PaidDate = invoice.AmountPaid > 0 ? completedDate.Date : null;
        }
        else
        {
            invoice.Status = "Partial";
            invoice.PaidDate = null;
        }
    }

    /// <summary>
    /// Joins a duplicate client's imported notes onto the surviving record's notes.
    /// Empty or identical incoming notes leave the surviving notes as they are.
    /// </summary>
    public static string MergeImportedClientNotes(string surviving, string incoming)
    {
        // A null surviving value is returned as an empty string. Otherwise two differing notes are
        // joined with a blank line, so "a" and "b" become "a\n\nb".
        if (string.IsNullOrEmpty(incoming) || string.Equals(surviving, incoming, StringComparison.Ordinal))
            return surviving ?? "";
        if (string.IsNullOrEmpty(surviving)) return incoming;
        return surviving + "\n\n" + incoming;
    }

    public static bool NormalizeClients(InvoiceStore store)
    {
        bool changed = false;
        DateTime now = DateTime.UtcNow;
        store.Clients ??= [];
        Dictionary<string, InvoiceClient> seen = new(StringComparer.OrdinalIgnoreCase);
        // The loop walks a snapshot copy, so removing clients from store.Clients during the loop
        // is allowed.
        foreach (var client in store.Clients.ToList())
        {
            string oldId = client.Id, oldName = client.Name, oldDetails = client.Details, oldEmail = client.Email;
            client.Id = string.IsNullOrWhiteSpace(client.Id) ? Guid.NewGuid().ToString("N") : client.Id.Trim();
            client.Name = CleanClientName(client.Name);
            client.Details = CleanClientDetails(client.Details);
            client.Email = CleanClientEmail(client.Email);
            // These timestamp defaults do not set changed by themselves.
            if (client.CreatedAtUtc == default) client.CreatedAtUtc = now;
            if (client.UpdatedAtUtc == default) client.UpdatedAtUtc = client.CreatedAtUtc;
            // A client whose name is empty after cleaning is dropped. Invoices that still carry a
            // ClientName are relinked by the pass after this loop.
            if (string.IsNullOrWhiteSpace(client.Name))
            {
                store.Clients.Remove(client);
                changed = true;
                continue;
            }
            string key = NormalizeClientKey(client.Name);
            // The first client with a given key survives, and later duplicates fold into it. Key
            // comparison ignores case and extra whitespace, so "Acme  Ltd" and "acme ltd" collide.
            if (seen.TryGetValue(key, out InvoiceClient? surviving))
            {
                // Invoices pointing at the duplicate's trimmed id are repointed to the survivor
                // before the duplicate is removed, so none are left pointing at a missing id.
                foreach (var invoice in store.Invoices.Where(i => i.ClientId == client.Id)) invoice.ClientId = surviving.Id;
                // The survivor's own details and email win; the duplicate's values only fill
                // fields that are blank.
                if (string.IsNullOrWhiteSpace(surviving.Details) && !string.IsNullOrWhiteSpace(client.Details)) surviving.Details = client.Details;
                if (string.IsNullOrWhiteSpace(surviving.Email) && !string.IsNullOrWhiteSpace(client.Email)) surviving.Email = client.Email;
                surviving.ImportedNotes = MergeImportedClientNotes(surviving.ImportedNotes, client.ImportedNotes);
                store.Clients.Remove(client);
                changed = true;
                continue;
            }
            seen[key] = client;
            // A surviving client counts as changed only if its id, name, details or email differ
            // from the values loaded.
            changed |= oldId != client.Id || oldName != client.Name || oldDetails != client.Details || oldEmail != client.Email;
        }
        foreach (var invoice in store.Invoices.Where(i => !string.IsNullOrWhiteSpace(i.ClientName)))
        {
            var oldClientId = invoice.ClientId;
            // Passing false means an existing client is never renamed from invoice text. An
            // unmatched name still creates a new client, and this pass can then alter the list
            // sorted below.
            UpsertClientForDocument(store, invoice, updateClientFromDocument: false);
            changed |= oldClientId != invoice.ClientId;
        }
        // Clients are sorted by name ignoring case; OrderBy is stable, so equal names keep their
        // prior order.
        store.Clients = store.Clients.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return changed;
    }

    public static InvoiceClient? UpsertClientForDocument(InvoiceStore store, Invoice invoice, bool updateClientFromDocument = true)
    {
        // A blank client name returns null and leaves the invoice's ClientId as it was.
        if (string.IsNullOrWhiteSpace(invoice.ClientName)) return null;
        store.Clients ??= [];
        DateTime now = DateTime.UtcNow;
        InvoiceClient? client = null;
        // The exact id match is tried first. Only when it fails does the lookup fall back to the
        // normalized name key, and a name match does not count as an explicit link.
        if (!string.IsNullOrWhiteSpace(invoice.ClientId)) client = store.Clients.FirstOrDefault(c => c.Id == invoice.ClientId);
        bool explicitClientLink = client != null;
        client ??= store.Clients.FirstOrDefault(c => NormalizeClientKey(c.Name) == NormalizeClientKey(invoice.ClientName));
        if (client == null)
        {
            client = new InvoiceClient { Id = Guid.NewGuid().ToString("N"), Name = invoice.ClientName, Details = invoice.ClientDetails, CreatedAtUtc = invoice.CreatedAt == default ? now : invoice.CreatedAt, UpdatedAtUtc = now };
            store.Clients.Add(client);
        }
        else
        {
            // A selected client wins for an ordinary invoice edit. An unlinked value
            // from an imported/older document may form a new contact, but it must not
            // retarget a renamed or intentionally different existing client.
            if ((updateClientFromDocument && explicitClientLink) || string.IsNullOrWhiteSpace(client.Name)) client.Name = invoice.ClientName;
            // Non-blank invoice details overwrite the client's details on an edit. Otherwise they
            // only fill a client whose details are blank.
            if (!string.IsNullOrWhiteSpace(invoice.ClientDetails) && (updateClientFromDocument || string.IsNullOrWhiteSpace(client.Details))) client.Details = invoice.ClientDetails;
            if (client.CreatedAtUtc == default) client.CreatedAtUtc = invoice.CreatedAt == default ? now : invoice.CreatedAt;
            client.UpdatedAtUtc = now;
        }
        invoice.ClientId = client.Id;
        return client;
    }

    /// <summary>
    /// The key is the cleaned name in upper case, so "  acme   ltd " becomes "ACME LTD".
    /// </summary>
    public static string NormalizeClientKey(string? value) => CleanClientName(value).ToUpperInvariant();
    public static string CleanClientName(string? value) { string t = CollapseSpaces(value); return t.Length <= 120 ? t : t[..120]; }
    /// <summary>
    /// Line endings are unified to \n before trimming, and the result is cut to 1000 characters.
    /// Names are cut to 120 and emails to 320.
    /// </summary>
    public static string CleanClientDetails(string? value) { string t = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim(); return t.Length <= 1000 ? t : t[..1000]; }
    public static string CleanClientEmail(string? value) { string t = CollapseSpaces(value); return t.Length <= 320 ? t : t[..320]; }
    /// <summary>
    /// Splitting on a null separator splits on every whitespace character, so tabs and newlines
    /// also collapse to single spaces.
    /// </summary>
    private static string CollapseSpaces(string? value) => string.Join(" ", (value ?? "").Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Only the four invoice statuses are recognised, and anything else, including null or estimate
    /// statuses such as "Accepted", maps to Draft.
    /// </summary>
    public static string NormalizeStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "sent" => "Sent",
        "partial" => "Partial",
        "paid" => "Paid",
        _ => "Draft"
    };

    /// <summary>
    /// The comparison ignores case, and a null actual value never matches.
    /// </summary>
    public static bool StatusEquals(string? actual, string expected) =>
        string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
}
