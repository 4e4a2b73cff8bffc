/*
 * Stores invoices, estimates, clients and recurring templates in a single JSON file in the data
 * folder, and handles attachments, logo files and imports of historical invoice exports. Every
 * read or write goes through one lock. Each write reloads the store with a strict load, changes
 * it, saves the whole file and keeps the saved store in _cached. A strict load throws when the
 * file exists but cannot be read, so a save never writes an empty store over it. History imports
 * are a two-step pair: PreviewHistory records a plan under a random token, and CommitHistory
 * applies it only if the data has not changed since.
 */
using ZenviVia.Core;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace ZenviVia.Services;

public class InvoiceService
{
    /// <summary>
    /// Highest number any invoice or estimate may get. NextNumberFor and NextInvoiceNumberError
    /// both enforce it, so a stored counter of candidate + 1 never overflows an int.
    /// </summary>
    public const int MaxInvoiceNumber = 999999999;
    private readonly DataService _data;
    private readonly ILogger<InvoiceService> _log;
    /// <summary>
    /// Serializes every load-modify-save sequence in this service. Monitor locks are re-entrant, so
    /// Duplicate can call SaveInvoice while it already holds the lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The store from the last load or successful save. It is set to null when the active data
    /// folder changes, when a save fails, and at the start of SaveInvoice.
    /// </summary>
    private InvoiceStore? _cached;
    /// <summary>
    /// Folder generation that _cached belongs to; DropCacheFromOtherFolder compares it with the
    /// DataService's current generation.
    /// </summary>
    private long _cachedFolderGeneration;
    /// <summary>
    /// Message from the last failed attempt to write back a load-time normalization. It stays set
    /// until TakePendingMigrationRefusal reads and clears it.
    /// </summary>
    private string? _pendingMigrationRefusal;
    private const string StoreFile = "invoices.json";
    private const string AttachmentFolder = "invoice-attachments";
    /// <summary>
    /// Upper limit on drafts one template can produce in one GenerateDueRecurringInvoices run, so a
    /// long-stale schedule cannot flood the register in a single pass.
    /// </summary>
    private const int MaxRecurringDraftsPerRun = 24;
    /// <summary>
    /// Maps each accepted attachment extension to the content type stored with it. Lookup ignores
    /// case, and AddAttachment also lowercases the extension first. An extension missing from the
    /// table rejects the upload.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AttachmentContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".webp"] = "image/webp",
        [".gif"] = "image/gif",
        [".heic"] = "image/heic",
        [".txt"] = "text/plain",
        [".csv"] = "text/csv",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".eml"] = "message/rfc822",
    };
    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes. FormatBytes shows this as "15 MB" in the rejection
    /// message.
    /// </summary>
    public const long MaxAttachmentBytes = 15L * 1024L * 1024L;
    public const string AttachmentTypeLabel = "PDF, images, CSV/TXT, DOCX, XLSX, or EML";
    /// <summary>
    /// A parsed import batch waiting for commit, together with the folder generation and store-file
    /// hash taken at preview time and the moment the preview stops being valid.
    /// </summary>
    private sealed record PendingHistory(
        FreshBooksHistoryBatch Batch,
        DataFolderGeneration Generation,
        string Fingerprint,
        DateTimeOffset Expires);
    /// <summary>
    /// Pending import previews keyed by their random hex token. Ordinal comparison means a token
    /// must match exactly, including case.
    /// </summary>
    private readonly Dictionary<string, PendingHistory> _historyPreviews = new(StringComparer.Ordinal);

    public InvoiceService(DataService data, ILogger<InvoiceService> log)
    {
        _data = data;
        _log = log;
    }

    /// <summary>
    /// Full path of the store file inside the data folder that is active when the property is read.
    /// </summary>
    public string StorePath => Path.Combine(_data.DataFolder, StoreFile);

    /// <summary>
    /// Always loads the file again, after dropping state that belongs to another data folder. With
    /// persistNormalization false, migrations done during the load stay in memory and are not
    /// written back.
    /// </summary>
    public InvoiceStore Get(bool persistNormalization = true)
    {
        lock (_lock)
        {
            DropCacheFromOtherFolder();
            return _cached = Load(persistNormalization);
        }
    }

    public InvoiceProfile GetProfile() => Get().Profile;

    public int GetNextInvoiceNumber() => Get().NextInvoiceNumber;

    /// <summary>
    /// Validates a candidate next invoice number against the existing invoice numbers
    /// without saving anything. Returns the error message, or null when the number is usable.
    /// </summary>
    public string? ValidateNextInvoiceNumber(int nextInvoiceNumber)
    {
        lock (_lock)
        {
            var store = Load();
            return NextInvoiceNumberError(store, nextInvoiceNumber);
        }
    }

    /// <summary>
    /// All stored documents: invoices before estimates, each group with the highest number first.
    /// </summary>
    public List<Invoice> GetInvoices() => Get().Invoices.OrderBy(i => i.IsEstimate ? 1 : 0).ThenByDescending(i => i.Number).ToList();

    public Invoice? GetInvoice(string id) => Get().Invoices.FirstOrDefault(i => i.Id == id);

    public List<InvoiceClient> GetClients() => Get().Clients.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Active templates come before paused ones. Within each group the earliest next issue date
    /// comes first, and name breaks ties without regard to case.
    /// </summary>
    public List<RecurringInvoiceTemplate> GetRecurringTemplates() =>
        Get().RecurringTemplates.OrderBy(t => t.IsPaused ? 1 : 0).ThenBy(t => t.NextIssueDate).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public InvoiceClient? GetClient(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return Get().Clients.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// Builds a running-balance statement from the client's non-draft invoices. An invoice counts
    /// if its ClientId points at the client, or if it has no ClientId and its normalized client
    /// name matches. asOf only sets the statement's AsOf date; the rows are not cut off by it.
    /// Returns null for a blank id or an unknown client.
    /// </summary>
    public ClientStatement? BuildClientStatement(string clientId, DateTime? asOf = null)
    {
        if (string.IsNullOrWhiteSpace(clientId)) return null;
        lock (_lock)
        {
            var store = Load();
            var client = store.Clients.FirstOrDefault(c => c.Id == clientId);
            if (client == null) return null;
            var clientKey = NormalizeClientKey(client.Name);
            // The events are sorted by date first. On the same date SortOrder 0 puts the invoice
            // charge before payments and credits, then invoice number and payment or credit id
            // decide, so the row order is repeatable.
            var events = store.Invoices
                .Where(i => i.IsInvoice && i.Status != "Draft" &&
                    (i.ClientId == client.Id || (string.IsNullOrWhiteSpace(i.ClientId) && NormalizeClientKey(i.ClientName) == clientKey)))
                .OrderBy(i => i.IssueDate)
                .ThenBy(i => i.Number)
                .SelectMany(i => BuildStatementEvents(i, store.Profile))
                .OrderBy(e => e.Date)
                .ThenBy(e => e.SortOrder)
                .ThenBy(e => e.InvoiceNumber)
                .ThenBy(e => e.PaymentId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var rows = new List<ClientStatementRow>();
            decimal balance = 0;
            foreach (var e in events)
            {
                // Charges raise the balance and payments and credits lower it. For example, a 500
                // charge, a 200 payment and a 50 credit give rows with balances 500, 300 and 250.
                balance += e.Charge - e.Payment - e.Credit;
                rows.Add(new ClientStatementRow
                {
                    Date = e.Date,
                    Type = e.Type,
                    InvoiceId = e.InvoiceId,
                    PaymentId = e.PaymentId,
                    InvoiceNumber = e.InvoiceNumber,
                    Description = e.Description,
                    Charge = e.Charge,
                    Payment = e.Payment,
                    Credit = e.Credit,
                    Balance = balance,
                });
            }
            return new ClientStatement { Client = client, AsOf = (asOf ?? DateTime.Today).Date, Rows = rows };
        }
    }

    /// <summary>
    /// Ages every stored document. The static overload filters to open receivables, so drafts, paid
    /// invoices and estimates add nothing.
    /// </summary>
    public List<InvoiceAgingBucket> GetAgingBuckets(DateTime? asOf = null) =>
        GetAgingBucketsFor(Get().Invoices, asOf);

    /// <summary>
    /// Aging of an explicit invoice SET. The workspace uses this with the same filtered
    /// visible list it renders, so column totals always agree with the rows above them.
    /// </summary>
    public static List<InvoiceAgingBucket> GetAgingBucketsFor(IEnumerable<Invoice> invoices, DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        // Each open invoice goes into the standard bucket whose key equals KeyFor(invoice, today).
        // First throws if no bucket carries that key. Count goes up by one and Total grows by the
        // invoice's balance.
        var buckets = InvoiceAgingBucket.CreateStandardBuckets();
        foreach (var invoice in invoices.Where(IsOpenReceivable))
        {
            var bucket = buckets.First(b => b.Key == InvoiceAgingBucket.KeyFor(invoice, today));
            bucket.Count++;
            bucket.Total += invoice.Balance;
        }
        return buckets;
    }

    /// <summary>
    /// Uses a strict load so that a broken store reports Unreadable instead of a summary made of
    /// zeros. persistNormalization is false, so this read never writes the file.
    /// </summary>
    public InvoiceProofSummary GetProofSummary()
    {
        lock (_lock)
        {
            DropCacheFromOtherFolder();
            InvoiceStore store;
            try { store = LoadCore(persistNormalization: false, strict: true); }
            catch (InvoiceStoreUnreadableException) { return InvoiceProofSummary.Unreadable; }
            var all = store.Invoices.Where(i => i.IsInvoice).ToList();
            // Only invoices in Sent, Partial or Paid status count as sent, with case ignored. The
            // last figure is the number of sent invoices that have no attachment.
            var sent = all.Where(i =>
                string.Equals(i.Status, "Sent", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(i.Status, "Partial", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(i.Status, "Paid", StringComparison.OrdinalIgnoreCase)).ToList();
            return new InvoiceProofSummary(
                all.Count,
                sent.Count,
                all.Sum(i => i.Attachments.Count),
                all.Count(i => i.Attachments.Count > 0),
                sent.Count(i => i.Attachments.Count == 0),
                false);
        }
    }

    public void SaveProfile(InvoiceProfile profile)
    {
        lock (_lock)
        {
            // LoadForWrite is a strict load, so an unreadable store throws here before the profile
            // could replace it.
            var store = LoadForWrite();
            // Number padding is held to 0 through 12 digits; for example 20 is stored as 12 and -3
            // as 0.
            profile.NumberPadding = Math.Clamp(profile.NumberPadding, 0, 12);
            store.Profile = profile;
            Save(store);
            _cached = store;
        }
    }

    /// <summary>
    /// Saves the profile and the next invoice number together, but only after the number passes
    /// NextInvoiceNumberError. When it fails, the error text is returned and neither value is
    /// saved.
    /// </summary>
    public string? SaveProfile(InvoiceProfile profile, int nextInvoiceNumber)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var error = NextInvoiceNumberError(store, nextInvoiceNumber);
            if (error != null) return error;
            profile.NumberPadding = Math.Clamp(profile.NumberPadding, 0, 12);
            store.Profile = profile;
            store.NextInvoiceNumber = nextInvoiceNumber;
            Save(store);
            _cached = store;
            return null;
        }
    }

    /// <summary>
    /// Adds or replaces one document and returns it with its id, number and creation time filled
    /// in. There are three cases: no id means a new document with the next number; a known id
    /// replaces the stored copy and keeps its kind and number; an unknown id is added under the
    /// number it carries, or the next number when that is zero or less. Throws
    /// InvoiceSaveBlockedException on a duplicate number or when payments and credits exceed the
    /// total.
    /// </summary>
    public Invoice SaveInvoice(Invoice invoice)
    {
        lock (_lock)
        {
            // The cached store is dropped before the strict load, so nothing from an earlier load
            // is left in _cached while this save runs.
            _cached = null;
            var store = LoadForWrite();
            invoice.Kind = InvoiceKind.Normalize(invoice.Kind);
            if (string.IsNullOrEmpty(invoice.Id))
            {
                invoice.Id = Guid.NewGuid().ToString("N");
                invoice.Number = NextNumberFor(store, invoice.Kind);
                invoice.CreatedAt = DateTime.UtcNow;
                NormalizeInvoice(invoice, true);
                EnsurePaymentsDoNotExceedTotal(invoice);
                UpsertClientForDocument(store, invoice);
                store.Invoices.Add(invoice);
            }
            else
            {
                // The id lookup is exact and case-sensitive.
                var idx = store.Invoices.FindIndex(i => i.Id == invoice.Id);
                if (idx >= 0)
                {
                    var existing = store.Invoices[idx];
                    // Kind and number are fixed: an invoice can never become an estimate or get
                    // a different number through the editor, so number uniqueness holds.
                    invoice.Kind = existing.Kind;
                    invoice.Number = existing.Number;
                    if (invoice.CreatedAt == default) invoice.CreatedAt = existing.CreatedAt;
                    // A document's recurring provenance is kept from the stored values when
                    // the incoming model carries none.
                    if (string.IsNullOrWhiteSpace(invoice.RecurringTemplateId))
                    {
                        invoice.RecurringTemplateId = existing.RecurringTemplateId;
                        invoice.RecurringTemplateName = existing.RecurringTemplateName;
                        invoice.RecurringIssueDate = existing.RecurringIssueDate;
                    }
                    // When the stored invoice has recorded payments or credits, the status is
                    // projected from the ledger before the edits are normalized.
                    if (existing.Payments.Count > 0 || existing.Credits.Count > 0)
                        ApplyStatusFromLedger(invoice, invoice.PaidDate ?? invoice.IssueDate);
                    NormalizeInvoice(invoice, true);
                    EnsurePaymentsDoNotExceedTotal(invoice);
                    UpsertClientForDocument(store, invoice);
                    store.Invoices[idx] = invoice;
                }
                else
                {
                    invoice.Kind = InvoiceKind.Normalize(invoice.Kind);
                    // An unknown id that brings its own positive number keeps that number, but
                    // only while no document of the same kind already uses it.
                    if (invoice.Number <= 0)
                    {
                        invoice.Number = NextNumberFor(store, invoice.Kind);
                    }
                    else if (store.Invoices.Any(i => InvoiceKind.Normalize(i.Kind) == invoice.Kind && i.Number == invoice.Number))
                    {
                        throw new InvoiceSaveBlockedException(invoice.Kind + " #" +
                            InvoiceNumberFormatter.Format(store.Profile, invoice.Number) + " already exists.");
                    }
                    if (invoice.CreatedAt == default) invoice.CreatedAt = DateTime.UtcNow;
                    NormalizeInvoice(invoice, true);
                    EnsurePaymentsDoNotExceedTotal(invoice);
                    UpsertClientForDocument(store, invoice);
                    store.Invoices.Add(invoice);
                }
            }
            Save(store);
            _cached = store;
            return invoice;
        }
    }

    public Invoice SaveEstimate(Invoice estimate)
    {
        estimate.Kind = "Estimate";
        return SaveInvoice(estimate);
    }

    /// <summary>
    /// Creates or updates a client by id, or by name when the id is unknown. If the new name
    /// matches another client, the two records are merged into that other client. Returns null when
    /// the cleaned name is blank.
    /// </summary>
    public InvoiceClient? SaveClient(string? id, string name, string? details, string? email = null)
    {
        var cleanName = CleanClientName(name);
        if (string.IsNullOrWhiteSpace(cleanName)) return null;
        var cleanDetails = CleanClientDetails(details);
        // The email is only touched when the caller actually supplied one:
        // null means "leave it alone", not "clear it".
        var cleanEmail = email == null ? null : CleanClientEmail(email);

        lock (_lock)
        {
            var store = LoadForWrite();
            store.Clients ??= new List<InvoiceClient>();
            var now = DateTime.UtcNow;
            var target = store.Clients.FirstOrDefault(c => c.Id == id);
            // The duplicate is another client whose normalized name equals the cleaned name,
            // excluding the target itself. For example, saving "Acme" with no id finds an existing
            // "acme" record and updates it instead of adding a second client.
            var duplicate = store.Clients.FirstOrDefault(c => c.Id != target?.Id && NormalizeClientKey(c.Name) == NormalizeClientKey(cleanName));
            if (target == null)
            {
                target = duplicate;
            }
            else if (duplicate != null)
            {
                duplicate.ImportedNotes = InvoiceNormalization.MergeImportedClientNotes(duplicate.ImportedNotes, target.ImportedNotes);
                foreach (var invoice in store.Invoices.Where(i => i.ClientId == target.Id)) invoice.ClientId = duplicate.Id;
                store.Clients.Remove(target);
                target = duplicate;
            }
            var targetWasCreatedInThisSave = target == null;
            if (target == null)
            {
                target = new InvoiceClient { Id = Guid.NewGuid().ToString("N"), CreatedAtUtc = now };
                store.Clients.Add(target);
            }
            target.Name = cleanName;
            target.Details = cleanDetails;
            var targetWasExplicitlyEdited = !targetWasCreatedInThisSave
                && !string.IsNullOrWhiteSpace(id)
                && string.Equals(target.Id, id, StringComparison.Ordinal);
            // A non-empty cleaned email is always stored. An empty one clears the stored email
            // only when the caller is editing this exact record by its id. A save that matched a
            // client by name alone therefore never wipes that client's email.
            if (cleanEmail is { Length: > 0 } || (cleanEmail != null && targetWasExplicitlyEdited)) target.Email = cleanEmail;
            if (target.CreatedAtUtc == default) target.CreatedAtUtc = now;
            target.UpdatedAtUtc = now;
            NormalizeClients(store);
            Save(store);
            _cached = store;
            return target;
        }
    }

    /// <summary>
    /// Creates a template from an existing invoice that has at least one line, copying client, tax,
    /// terms and line values into new line objects. The first issue date becomes both start and
    /// next date, and the due window is limited to 0 through 365 days. Returns null for a missing
    /// source, an estimate, or an invoice with no lines.
    /// </summary>
    public RecurringInvoiceTemplate? SaveRecurringTemplateFromInvoice(string sourceInvoiceId, string? name, string? cadence, DateTime firstIssueDate, int dueInDays)
    {
        if (string.IsNullOrWhiteSpace(sourceInvoiceId)) return null;
        lock (_lock)
        {
            var store = LoadForWrite();
            var source = store.Invoices.FirstOrDefault(i => i.Id == sourceInvoiceId);
            if (source == null || !source.IsInvoice || source.Lines.Count == 0) return null;
            var template = new RecurringInvoiceTemplate
            {
                Id = Guid.NewGuid().ToString("N"),
                SourceInvoiceId = source.Id,
                Name = string.IsNullOrWhiteSpace(name) ? source.ClientName + " invoice" : name.Trim(),
                Cadence = RecurringInvoiceCadence.Normalize(cadence),
                StartDate = firstIssueDate.Date,
                NextIssueDate = firstIssueDate.Date,
                DueInDays = Math.Clamp(dueInDays, 0, 365),
                ClientId = source.ClientId,
                ClientName = source.ClientName,
                ClientDetails = source.ClientDetails,
                TaxLabel = source.TaxLabel,
                TaxRatePercent = source.TaxRatePercent,
                Reference = source.Reference,
                Terms = source.Terms,
                PaymentLink = source.PaymentLink,
                Notes = source.Notes,
                Lines = source.Lines.Select(l => new InvoiceLine { Name = l.Name, Description = l.Description, Quantity = l.Quantity, Rate = l.Rate }).ToList(),
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow
            };
            NormalizeRecurringTemplate(template);
            store.RecurringTemplates.Add(template);
            Save(store);
            _cached = store;
            return template;
        }
    }

    public bool SetRecurringTemplatePaused(string id, bool isPaused)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var template = store.RecurringTemplates.FirstOrDefault(t => t.Id == id);
            if (template == null) return false;
            template.IsPaused = isPaused;
            template.UpdatedAtUtc = DateTime.UtcNow;
            Save(store);
            _cached = store;
            return true;
        }
    }

    public bool DeleteRecurringTemplate(string id)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var template = store.RecurringTemplates.FirstOrDefault(t => t.Id == id);
            if (template == null) return false;
            store.RecurringTemplates.Remove(template);
            Save(store);
            _cached = store;
            return true;
        }
    }

    /// <summary>
    /// For each active template with lines, creates a draft for every scheduled date up to today.
    /// Each template makes at most MaxRecurringDraftsPerRun drafts per call; for example, a
    /// template 30 monthly periods behind gets 24 drafts now and the rest on later runs. The store
    /// is saved only when some schedule moved.
    /// </summary>
    public RecurringGenerationResult GenerateDueRecurringInvoices(DateTime? asOf = null)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var today = (asOf ?? DateTime.Today).Date;
            var generated = new List<Invoice>();
            var changed = false;
            foreach (var template in store.RecurringTemplates)
            {
                NormalizeRecurringTemplate(template);
                if (template.IsPaused || template.Lines.Count == 0 || template.NextIssueDate.Date > today) continue;
                for (var guard = 0; template.NextIssueDate.Date <= today && guard < MaxRecurringDraftsPerRun; guard++)
                {
                    var issueDate = template.NextIssueDate.Date;
                    // Provenance check: an invoice that already carries this template id (case
                    // ignored) and this issue date counts as the occurrence, so a retry or a
                    // reload does not duplicate it.
                    var exists = store.Invoices.Any(i => i.IsInvoice
                        && string.Equals(i.RecurringTemplateId, template.Id, StringComparison.OrdinalIgnoreCase)
                        && i.RecurringIssueDate.HasValue && i.RecurringIssueDate.Value.Date == issueDate);
                    // The schedule advances whether or not a draft was written, so an
                    // occurrence that already has an invoice is never generated twice.
                    if (!exists)
                    {
                        var generatedInvoice = BuildInvoiceFromTemplate(store, template, issueDate);
                        store.Invoices.Add(generatedInvoice);
                        generated.Add(generatedInvoice);
                    }
                    template.LastGeneratedAtUtc = DateTime.UtcNow;
                    // The start date's day of month goes to Advance along with the occurrence date
                    // and the cadence.
                    template.NextIssueDate = RecurringInvoiceCadence.Advance(issueDate, template.Cadence, template.StartDate.Day);
                    template.UpdatedAtUtc = DateTime.UtcNow;
                    changed = true;
                }
            }
            if (changed)
            {
                Save(store);
                _cached = store;
            }
            return new RecurringGenerationResult(generated);
        }
    }

    /// <summary>
    /// Returns false when the document is missing, the status is not allowed for its kind, or the
    /// change is refused. For invoices, Paid is reached by recording a payment, and invoices with
    /// payments take their status from the ledger.
    /// </summary>
    public bool SetStatus(string id, string status)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var invoice = store.Invoices.FirstOrDefault(i => i.Id == id);
            if (invoice == null) return false;
            if (invoice.IsEstimate)
            {
                // A converted estimate is final. For estimates that are not, any allowed status
                // clears the paid date, the linked transaction and the payments list.
                if (StatusEquals(invoice.Status, "Converted")) return false;
                if (!TryNormalizeStatusForMutation(invoice.Kind, status, out status)) return false;
                invoice.Status = status;
                invoice.PaidDate = null;
                invoice.LinkedTransactionId = null;
                invoice.Payments.Clear();
                Save(store);
                _cached = store;
                return true;
            }

            if (!TryNormalizeStatusForMutation(invoice.Kind, status, out status)) return false;
            if (status == "Paid")
            {
                // Marking paid records a payment for the outstanding balance and
                // projects the status from the ledger.
                if (invoice.Status == "Draft" || invoice.Balance <= 0m) return false;
                AppendPayment(invoice, invoice.Balance, DateTime.Today, "");
                ApplyStatusFromLedger(invoice, DateTime.Today);
                Save(store);
                _cached = store;
                return true;
            }
            if (invoice.Payments.Count > 0)
            {
                // Recorded payments own the status; it is re-projected from the ledger
                // rather than overridden. True only if the result matches the request.
                ApplyStatusFromLedger(invoice, invoice.Payments.OrderBy(p => p.Date).Last().Date);
                Save(store);
                _cached = store;
                return invoice.Status == status;
            }
            invoice.Status = status;
            invoice.PaidDate = null;
            Save(store);
            _cached = store;
            return true;
        }
    }

    /// <summary>
    /// Adds one payment and lets the ledger set the status. The amount must be positive and no more
    /// than the current balance. Drafts and invoices with nothing owing reject the payment.
    /// </summary>
    public bool RecordPayment(string id, decimal amount, DateTime date, string? note)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var invoice = store.Invoices.FirstOrDefault(i => i.Id == id);
            if (invoice == null || !invoice.IsInvoice) return false;
            if (amount <= 0m || invoice.Status == "Draft" || invoice.Balance <= 0m) return false;
            if (amount > invoice.Balance) return false;
            AppendPayment(invoice, amount, date, note);
            ApplyStatusFromLedger(invoice, date);
            Save(store);
            _cached = store;
            return true;
        }
    }

    /// <summary>
    /// Removing a payment re-projects the status with today as the completion date, so a Paid
    /// invoice can go back to Partial or Sent.
    /// </summary>
    public bool RemovePayment(string invoiceId, string paymentId)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var invoice = store.Invoices.FirstOrDefault(i => i.Id == invoiceId);
            if (invoice == null || !invoice.IsInvoice) return false;
            var payment = invoice.Payments.FirstOrDefault(p => p.Id == paymentId);
            if (payment == null) return false;
            invoice.Payments.Remove(payment);
            ApplyStatusFromLedger(invoice, DateTime.Today);
            Save(store);
            _cached = store;
            return true;
        }
    }

    /// <summary>
    /// Follows the same amount and status rules as RecordPayment, but records a numbered credit
    /// note instead of a payment.
    /// </summary>
    public bool IssueCreditNote(string invoiceId, decimal amount, DateTime date, string? reason)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var invoice = store.Invoices.FirstOrDefault(i => i.Id == invoiceId);
            if (invoice == null || !invoice.IsInvoice) return false;
            if (amount <= 0m || invoice.Status == "Draft" || invoice.Balance <= 0m) return false;
            if (amount > invoice.Balance) return false;
            AppendCredit(store, invoice, amount, date, reason);
            ApplyStatusFromLedger(invoice, date);
            Save(store);
            _cached = store;
            return true;
        }
    }

    public bool RemoveCreditNote(string invoiceId, string creditId)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var invoice = store.Invoices.FirstOrDefault(i => i.Id == invoiceId);
            if (invoice == null || !invoice.IsInvoice) return false;
            var credit = invoice.Credits.FirstOrDefault(c => c.Id == creditId);
            if (credit == null) return false;
            invoice.Credits.Remove(credit);
            ApplyStatusFromLedger(invoice, DateTime.Today);
            Save(store);
            _cached = store;
            return true;
        }
    }

    /// <summary>
    /// Only an Accepted estimate converts. The new invoice is a dated-today draft with the next
    /// invoice number and the same payment window; an estimate issued on the 1st and due on the
    /// 31st gives an invoice due 30 days from today. The estimate itself is marked Converted.
    /// </summary>
    public Invoice? ConvertEstimateToInvoice(string id)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var estimate = store.Invoices.FirstOrDefault(i => i.Id == id);
            if (estimate == null || !estimate.IsEstimate || !string.Equals(estimate.Status, "Accepted", StringComparison.OrdinalIgnoreCase)) return null;
            var invoice = new Invoice
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = "Invoice",
                Number = NextNumberFor(store, "Invoice"),
                ClientId = estimate.ClientId,
                ClientName = estimate.ClientName,
                ClientDetails = estimate.ClientDetails,
                IssueDate = DateTime.Today,
                DueDate = estimate.DueDate.HasValue ? DateTime.Today.AddDays((estimate.DueDate.Value.Date - estimate.IssueDate.Date).Days) : null,
                Status = "Draft",
                TaxLabel = estimate.TaxLabel,
                TaxRatePercent = estimate.TaxRatePercent,
                Reference = estimate.Reference,
                Terms = estimate.Terms,
                PaymentLink = estimate.PaymentLink,
                Notes = estimate.Notes,
                CreatedAt = DateTime.UtcNow,
                Lines = estimate.Lines.Select(l => new InvoiceLine { Name = l.Name, Description = l.Description, Quantity = l.Quantity, Rate = l.Rate }).ToList(),
            };
            NormalizeInvoice(invoice);
            UpsertClientForDocument(store, invoice);
            store.Invoices.Add(invoice);
            estimate.Status = "Converted";
            estimate.PaidDate = null;
            estimate.LinkedTransactionId = null;
            Save(store);
            _cached = store;
            return invoice;
        }
    }

    /// <summary>
    /// Attachment files are deleted only after the store saves. If Save throws, the files remain
    /// and the invoice still refers to them.
    /// </summary>
    public bool Delete(string id)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var invoice = store.Invoices.FirstOrDefault(i => i.Id == id);
            if (invoice == null) return false;
            store.Invoices.Remove(invoice);
            Save(store);
            _cached = store;
            foreach (var attachment in invoice.Attachments) DeleteAttachmentFile(attachment);
            return true;
        }
    }

    /// <summary>
    /// Returns the saved copy from SaveInvoice. The copy has no id, so it gets a new id and the
    /// next number of the source's kind.
    /// </summary>
    public Invoice? Duplicate(string id)
    {
        lock (_lock)
        {
            var source = LoadForWrite().Invoices.FirstOrDefault(i => i.Id == id);
            if (source == null) return null;
            // A duplicate is a fresh draft dated today that keeps the source's client,
            // terms and lines, with the same payment window.
            var copy = new Invoice
            {
                Kind = source.Kind,
                ClientId = source.ClientId,
                ClientName = source.ClientName,
                ClientDetails = source.ClientDetails,
                IssueDate = DateTime.Today,
                DueDate = source.DueDate.HasValue ? DateTime.Today.AddDays((source.DueDate.Value - source.IssueDate).Days) : null,
                Status = "Draft",
                TaxLabel = source.TaxLabel,
                TaxRatePercent = source.TaxRatePercent,
                Reference = source.Reference,
                Terms = source.Terms,
                PaymentLink = source.PaymentLink,
                Notes = source.Notes,
                Lines = source.Lines.Select(l => new InvoiceLine { Name = l.Name, Description = l.Description, Quantity = l.Quantity, Rate = l.Rate }).ToList(),
            };
            return SaveInvoice(copy);
        }
    }

    /// <summary>
    /// Size and type are checked before the lock. The stored content type is always the one mapped
    /// from the file extension. The file is written under
    /// invoice-attachments/{invoiceId}/{attachmentId}{ext} before the store records the attachment.
    /// </summary>
    public InvoiceAttachmentResult AddAttachment(string invoiceId, string originalFileName, string? contentType, byte[] bytes)
    {
        if (bytes.Length == 0) return InvoiceAttachmentResult.Fail("Choose a file to attach.");
        if (bytes.Length > MaxAttachmentBytes) return InvoiceAttachmentResult.Fail("Attachments must be under " + FormatBytes(MaxAttachmentBytes) + ".");
        var cleanName = CleanOriginalFileName(originalFileName);
        var ext = Path.GetExtension(cleanName).ToLowerInvariant();
        if (!AttachmentContentTypes.TryGetValue(ext, out var expectedContentType))
            return InvoiceAttachmentResult.Fail("Attach a PDF, images, CSV/TXT, DOCX, XLSX, or EML file.");

        lock (_lock)
        {
            var store = LoadForWrite();
            var invoice = store.Invoices.FirstOrDefault(i => i.Id == invoiceId);
            if (invoice == null) return InvoiceAttachmentResult.Fail("Invoice not found.");
            var attachment = new InvoiceAttachment
            {
                Id = Guid.NewGuid().ToString("N"),
                OriginalFileName = cleanName,
                ContentType = expectedContentType,
                SizeBytes = bytes.LongLength,
                UploadedAtUtc = DateTime.UtcNow,
            };
            // Backslashes become forward slashes so the stored path passes
            // IsSafeAttachmentFileName on any platform.
            attachment.StoredFileName = Path.Combine(AttachmentFolder, invoice.Id, attachment.Id + ext).Replace('\\', '/');
            _data.WriteDataBytes(attachment.StoredFileName, bytes);
            invoice.Attachments.Add(attachment);
            Save(store);
            _cached = store;
            return InvoiceAttachmentResult.Ok(attachment);
        }
    }

    public InvoiceAttachment? GetAttachment(string invoiceId, string attachmentId)
    {
        var invoice = GetInvoice(invoiceId);
        return invoice?.Attachments.FirstOrDefault(a => a.Id == attachmentId);
    }

    /// <summary>
    /// Returns null for a stored path outside the attachment folder, for an empty file, or when the
    /// read throws; the failure is logged with the attachment id.
    /// </summary>
    public byte[]? GetAttachmentBytes(InvoiceAttachment attachment)
    {
        if (!IsSafeAttachmentFileName(attachment.StoredFileName)) return null;
        try
        {
            var bytes = _data.ReadDataBytes(attachment.StoredFileName);
            return bytes.Length > 0 ? bytes : null;
        }
        catch (Exception ex)
        {
            _log.LogWarning("Failed to read invoice attachment {AttachmentId}: {Msg}", attachment.Id, ex.Message);
            return null;
        }
    }

    public bool DeleteAttachment(string invoiceId, string attachmentId)
    {
        lock (_lock)
        {
            var store = LoadForWrite();
            var invoice = store.Invoices.FirstOrDefault(i => i.Id == invoiceId);
            var attachment = invoice?.Attachments.FirstOrDefault(a => a.Id == attachmentId);
            if (invoice == null || attachment == null) return false;
            invoice.Attachments.Remove(attachment);
            Save(store);
            _cached = store;
            DeleteAttachmentFile(attachment);
            return true;
        }
    }

    /// <summary>
    /// Any read failure is swallowed and treated as having no logo.
    /// </summary>
    public byte[]? GetLogoBytes()
    {
        var fileName = Get().Profile.LogoFileName;
        if (string.IsNullOrEmpty(fileName)) return null;
        try { return _data.DataFileExists(fileName) ? _data.ReadDataBytes(fileName) : null; }
        catch { return null; }
    }

    /// <summary>Writes uploaded logo bytes into the data folder; returns the saved filename.</summary>
    public string WriteLogoFile(byte[] bytes, string ext)
    {
        DeleteLogoFiles();
        var name = "invoice-logo" + ext;
        _data.WriteDataBytes(name, bytes);
        return name;
    }

    /// <summary>
    /// Errors while deleting are ignored, so a locked or missing file leaves the remaining logo
    /// files where they are.
    /// </summary>
    public void DeleteLogoFiles()
    {
        try
        {
            foreach (var f in Directory.GetFiles(_data.DataFolder, "invoice-logo.*")) File.Delete(f);
        }
        catch { }
    }

    /// <summary>
    /// When the data folder has switched since the last check, the cached store belongs to the old
    /// folder and is dropped.
    /// </summary>
    private void DropCacheFromOtherFolder()
    {
        var gen = _data.ActiveFolderGeneration;
        if (gen != _cachedFolderGeneration)
        {
            _cached = null;
            _cachedFolderGeneration = gen;
        }
    }

    /// <summary>
    /// Whether the invoice store is currently unreadable, so that a strict load (and
    /// therefore every save) refuses. Lets a caller explain a failed save without
    /// relying on the exception.
    /// </summary>
    public bool IsStoreUnreadable()
    {
        lock (_lock)
        {
            try
            {
                LoadCore(persistNormalization: false, strict: true);
                return false;
            }
            catch (InvoiceStoreUnreadableException) { return true; }
        }
    }

    private InvoiceStore Load(bool persistNormalization = true) => LoadCore(persistNormalization, strict: false);

    /// <summary>
    /// Every mutation loads through here: strict, so an unreadable file refuses, and persisting, so
    /// migrations are written along with the change.
    /// </summary>
    private InvoiceStore LoadForWrite() => LoadCore(persistNormalization: true, strict: true);

    /// <summary>
    /// A missing file gives a blank normalized store. A readable file is checked for shape,
    /// normalized, and has its deposit links checked against the ledger. In lenient mode, any load
    /// failure returns an empty store; in strict mode it throws InvoiceStoreUnreadableException.
    /// </summary>
    private InvoiceStore LoadCore(bool persistNormalization, bool strict)
    {
        InvoiceStore store;
        bool migrationChanged;
        try
        {
            if (!_data.DataFileExists(StoreFile))
            {
                var blank = new InvoiceStore();
                Normalize(blank);
                return blank;
            }
            // A store whose shape cannot be trusted is rejected rather than loaded as valid.
            store = InvoiceNormalization.RequireReadableShape(JsonSerializer.Deserialize<InvoiceStore>(_data.ReadDataText(StoreFile)));
            migrationChanged = Normalize(store);
        }
        catch (Exception ex)
        {
            _log.LogWarning("Failed to load invoices ({Msg}).", ex.Message);
            // A strict (save-path) load must not hand a blank store back to a save, which
            // would write an empty invoices.json over the unreadable original. A missing
            // file starts empty; an unreadable file refuses the save.
            if (strict) throw new InvoiceStoreUnreadableException(ex);
            return new InvoiceStore();
        }

        // Deposit links are checked against the ledger after the store has loaded.
        try
        {
            // Deposit-link checking happens after parsing and outside the first try. A ledger
            // failure marks the links as unchecked; it does not make the invoice store count as
            // unreadable.
            _data.ProjectInvoiceDepositLinks(store.Invoices);
        }
        catch (Exception ex) when (DataService.IsDataReadFailure(ex))
        {
            // When the ledger cannot be read, every invoice is marked as unchecked.
            _log.LogWarning("Could not check invoice deposit links against the ledger ({Msg}).", ex.Message);
            foreach (var invoice in store.Invoices)
            {
                invoice.DeadDepositLinks = null;
                invoice.DepositLinksUnchecked = true;
            }
        }

        // Migration changes are written back only when the caller allows it. A refused write-back
        // is recorded for TakePendingMigrationRefusal, and the store in memory is still returned.
        if (migrationChanged && persistNormalization)
        {
            try { Save(store); } catch (InvoiceSaveException ex) { _pendingMigrationRefusal = ex.Message; _log.LogWarning("Invoice normalization could not be persisted: {Msg}", ex.Message); }
        }
        return store;
    }

    /// <summary>
    /// Consumes (one-shot) the reason the last normalization write-back in
    /// <see cref="LoadCore"/> was refused, so the workspace can show it on the next render.
    /// </summary>
    public string? TakePendingMigrationRefusal()
    {
        var reason = _pendingMigrationRefusal;
        _pendingMigrationRefusal = null;
        return reason;
    }

    /// <summary>
    /// Writes the whole store as indented JSON, then calls the DataService SQLite shadow hook for
    /// the store file. Any failure clears _cached, is logged, and is thrown again as
    /// InvoiceSaveFailedException with the original message appended.
    /// </summary>
    private void Save(InvoiceStore store)
    {
        try
        {
            var json = JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true });
            _data.WriteDataText(StoreFile, json);
            _data.ShadowBusinessSqliteAfterBusinessWrite(StoreFile);
        }
        catch (Exception ex)
        {
            _cached = null;
            _log.LogError("Failed to save invoices: {Msg}", ex.Message);
            throw new InvoiceSaveFailedException("Your invoices could not be saved. " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Paths that fail the attachment-folder check are skipped. Delete failures are only logged,
    /// because the store no longer refers to the file.
    /// </summary>
    private void DeleteAttachmentFile(InvoiceAttachment attachment)
    {
        if (!IsSafeAttachmentFileName(attachment.StoredFileName)) return;
        try { _data.DeleteDataFile(attachment.StoredFileName); }
        catch (Exception ex) { _log.LogWarning("Failed to delete invoice attachment {AttachmentId}: {Msg}", attachment.Id, ex.Message); }
    }

    /// <summary>
    /// Accepts only relative paths under invoice-attachments/ whose segments are all non-empty, not
    /// "." or "..", and free of invalid filename characters. "invoice-attachments/a1/b2.pdf"
    /// passes; "invoice-attachments/../x.pdf" and "invoice-attachments//x.pdf" fail.
    /// </summary>
    private static bool IsSafeAttachmentFileName(string? fileName)
    {
        var normalized = (fileName ?? "").Replace('\\', '/');
        if (!normalized.StartsWith(AttachmentFolder + "/", StringComparison.Ordinal)) return false;
        if (normalized.Contains("//", StringComparison.Ordinal)) return false;
        return normalized.Split('/').All(part =>
            part.Length > 0 && part != "." && part != ".." && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
    }

    /// <summary>
    /// Keeps only the last path segment, falls back to "attachment" when it is blank, and turns
    /// line breaks into spaces and invalid characters into underscores. Names longer than 180
    /// characters have their base cut so the extension survives; a 200-character ".pdf" name
    /// becomes 176 characters plus ".pdf".
    /// </summary>
    private static string CleanOriginalFileName(string? originalFileName)
    {
        var name = Path.GetFileName((originalFileName ?? "").Replace('\\', '/')).Trim();
        if (string.IsNullOrWhiteSpace(name)) name = "attachment";
        name = name.Replace('\r', ' ').Replace('\n', ' ');
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        if (name.Length <= 180) return name;
        var ext = Path.GetExtension(name);
        var baseName = Path.GetFileNameWithoutExtension(name);
        var baseMax = Math.Max(1, 180 - ext.Length);
        return baseName.Substring(0, Math.Min(baseName.Length, baseMax)) + ext;
    }

    private static bool Normalize(InvoiceStore store) => InvoiceNormalization.Normalize(store);

    public static bool NormalizeInvoice(Invoice invoice) => InvoiceNormalization.NormalizeInvoice(invoice);

    /// <summary>Applies the same deterministic document provenance migration used by Load.</summary>
    public static bool NormalizeStoreForPersistence(InvoiceStore store) => InvoiceNormalization.NormalizeStoreForPersistence(store);

    /// <summary>
    /// Picks the next unused number of the given kind and moves that kind's counter past it. For
    /// example, a counter of 1005 with invoices numbered 1001 to 1007 returns 1008 and sets the
    /// counter to 1009. An empty store with a counter of 0 starts at 1001.
    /// </summary>
    private static int NextNumberFor(InvoiceStore store, string kind)
    {
        var normalizedKind = InvoiceKind.Normalize(kind);
        var used = store.Invoices
            .Where(i => InvoiceKind.Normalize(i.Kind) == normalizedKind)
            .Select(i => i.Number).ToHashSet();
        var candidate = InvoiceKind.IsEstimate(normalizedKind) ? store.NextEstimateNumber : store.NextInvoiceNumber;
        if (candidate <= 0) candidate = 1001;
        // Numbering never goes past the maximum invoice number, so the stored
        // counter cannot overflow.
        const int MaxInvoiceNumber = InvoiceService.MaxInvoiceNumber;
        var usedMax = used.Count > 0 ? used.Max() : 0;
        // Starting above the highest used number means that numbers imported or set by hand never
        // collide with new ones, even when the stored counter is behind.
        if (usedMax >= candidate) candidate = usedMax + 1;
        while (used.Contains(candidate) && candidate < MaxInvoiceNumber) candidate++;
        // Reached only when the search hits MaxInvoiceNumber; the save is blocked instead of
        // wrapping around.
        if (candidate > MaxInvoiceNumber || used.Contains(candidate)) throw new InvoiceSaveBlockedException("No unused " + normalizedKind.ToLowerInvariant() + " numbers remain.");
        if (InvoiceKind.IsEstimate(normalizedKind)) store.NextEstimateNumber = candidate + 1; else store.NextInvoiceNumber = candidate + 1;
        return candidate;
    }

    /// <summary>
    /// Accepts 1 through MaxInvoiceNumber, and only values above the highest existing invoice
    /// number. For example, with invoice 1042 stored, 1042 is rejected and 1043 is accepted.
    /// Estimate numbers are ignored.
    /// </summary>
    private static string? NextInvoiceNumberError(InvoiceStore store, int nextInvoiceNumber)
    {
        const int MaxInvoiceNumber = InvoiceService.MaxInvoiceNumber;
        if (nextInvoiceNumber <= 0 || nextInvoiceNumber > MaxInvoiceNumber)
            return $"Next invoice number must be between 1 and {MaxInvoiceNumber:N0}.";
        var usedMax = store.Invoices.Where(i => i.IsInvoice).Select(i => i.Number).DefaultIfEmpty(0).Max();
        if (nextInvoiceNumber > usedMax) return null;
        return $"Next invoice number must be higher than existing invoice #{usedMax}.";
    }

    /// <summary>
    /// Canonical status for a status change, chosen by the document's kind: invoices and
    /// estimates allow different statuses. False when the requested status is not allowed.
    /// </summary>
    private static bool TryNormalizeStatusForMutation(string? kind, string? status, out string normalized)
    {
        // Whatever Canonical returns for the requested status is kept; when it returns null,
        // normalized becomes empty and the method reports false.
        normalized = !InvoiceKind.IsEstimate(kind)
            ? Canonical(status, "Draft", "Sent", "Paid") ?? ""
            : Canonical(status, "Draft", "Sent", "Accepted", "Declined") ?? "";
        return normalized.Length > 0;
    }

    private static string? Canonical(string? value, params string[] allowed) =>
        InvoiceNormalization.Canonical(value, allowed);

    private static bool NormalizeInvoice(Invoice invoice, bool persistLegacyPaidMigration) =>
        InvoiceNormalization.NormalizeInvoice(invoice, persistLegacyPaidMigration);

    private static void NormalizeRecurringTemplate(RecurringInvoiceTemplate template) =>
        InvoiceNormalization.NormalizeRecurringTemplate(template);

    /// <summary>
    /// Builds a draft numbered from the invoice counter and dated at the occurrence. It is due
    /// DueInDays later and tagged with the template's id, name and issue date, which the duplicate
    /// check in GenerateDueRecurringInvoices looks for. The caller adds it to the store.
    /// </summary>
    private static Invoice BuildInvoiceFromTemplate(InvoiceStore store, RecurringInvoiceTemplate template, DateTime issueDate)
    {
        var invoice = new Invoice
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = "Invoice",
            Number = NextNumberFor(store, "Invoice"),
            ClientId = template.ClientId,
            ClientName = template.ClientName,
            ClientDetails = template.ClientDetails,
            IssueDate = issueDate.Date,
            DueDate = issueDate.Date.AddDays(template.DueInDays),
            Status = "Draft",
            TaxLabel = template.TaxLabel,
            TaxRatePercent = template.TaxRatePercent,
            Reference = template.Reference,
            Terms = template.Terms,
            PaymentLink = template.PaymentLink,
            Notes = template.Notes,
            CreatedAt = DateTime.UtcNow,
            RecurringTemplateId = template.Id,
            RecurringTemplateName = template.Name,
            RecurringIssueDate = issueDate.Date,
            Lines = template.Lines.Select(l => new InvoiceLine
            {
                Name = l.Name,
                Description = l.Description,
                Quantity = l.Quantity,
                Rate = l.Rate,
            }).ToList(),
        };
        NormalizeInvoice(invoice);
        UpsertClientForDocument(store, invoice);
        return invoice;
    }

    private static void AppendPayment(Invoice invoice, decimal amount, DateTime date, string? note) =>
        InvoiceNormalization.AppendPayment(invoice, amount, date, note);

    private static void AppendCredit(InvoiceStore store, Invoice invoice, decimal amount, DateTime date, string? reason)
    {
        // Credit notes are numbered sequentially across the whole store.
        var creditNumber = store.Invoices.SelectMany(i => i.Credits).Select(c => c.Number).DefaultIfEmpty(0).Max() + 1;
        invoice.Credits.Add(new InvoiceCredit
        {
            Id = Guid.NewGuid().ToString("N"),
            Number = creditNumber,
            Amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero),
            Date = date.Date,
            Reason = (reason ?? "").Trim(),
        });
    }

    private static void ApplyStatusFromLedger(Invoice invoice, DateTime completedDate) =>
        InvoiceNormalization.ApplyStatusFromLedger(invoice, completedDate);

    /// <summary>
    /// Blocks a save that would leave recorded payments plus credits above the invoice total.
    /// Comparing after rounding to cents lets differences below half a cent through. For example, a
    /// total of 100 with 80 paid and 30 credited is over by 10 and throws.
    /// </summary>
    private static void EnsurePaymentsDoNotExceedTotal(Invoice invoice)
    {
        if (!invoice.IsInvoice) return;
        var recorded = invoice.AmountPaid + invoice.CreditsTotal;
        if (Math.Round(recorded - invoice.Total, 2, MidpointRounding.AwayFromZero) <= 0m) return;
        throw new InvoiceSaveBlockedException(
            $"This invoice has {recorded:C} in recorded payments and credits; correct those records before lowering the total below {recorded:C}.");
    }

    /// <summary>
    /// Whether an invoice counts toward receivables and aging: only Sent and Partial
    /// invoices do; every other status stays out.
    /// </summary>
    private static bool IsOpenReceivable(Invoice invoice) =>
        invoice.IsInvoice && (StatusEquals(invoice.Status, "Sent") || StatusEquals(invoice.Status, "Partial"));

    /// <summary>
    /// One invoice's statement contribution: the charge written on the document, each of
    /// its payments and each of its credit notes. All money comes from the invoice's own
    /// payment and credit records.
    /// </summary>
    private static IEnumerable<ClientStatementEvent> BuildStatementEvents(Invoice invoice, InvoiceProfile profile)
    {
        // Labels use the formatted number, the same one the invoice itself shows.
        var shown = InvoiceNumberFormatter.Format(profile, invoice.Number);
        // The invoice charge always comes first and uses SortOrder 0, so on the same date it sorts
        // ahead of that day's payments and credits.
        yield return new ClientStatementEvent
        {
            Date = invoice.IssueDate.Date,
            SortOrder = 0,
            Type = "Invoice",
            InvoiceId = invoice.Id,
            InvoiceNumber = invoice.Number,
            Description = "Invoice #" + shown,
            Charge = invoice.Total,
        };
        // Payments and credits are ordered deterministically by date, then id.
        foreach (var p in invoice.Payments.OrderBy(p => p.Date).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase))
        {
            yield return new ClientStatementEvent
            {
                Date = p.Date.Date,
                SortOrder = 1,
                Type = "Payment",
                InvoiceId = invoice.Id,
                PaymentId = p.Id,
                InvoiceNumber = invoice.Number,
                Description = string.IsNullOrWhiteSpace(p.Note)
                    ? "Payment for invoice #" + shown
                    : "Payment for invoice #" + shown + " - " + p.Note,
                Payment = p.Amount,
            };
        }
        // Credit notes reduce the balance like a payment but keep their own rows.
        foreach (var credit in invoice.Credits.OrderBy(c => c.Date).ThenBy(c => c.Id, StringComparer.OrdinalIgnoreCase))
        {
            yield return new ClientStatementEvent
            {
                Date = credit.Date.Date,
                SortOrder = 1,
                Type = "Credit note",
                InvoiceId = invoice.Id,
                PaymentId = credit.Id,
                InvoiceNumber = invoice.Number,
                Description = string.IsNullOrWhiteSpace(credit.Reason)
                    ? $"Credit note #{credit.Number} for invoice #{shown}"
                    : $"Credit note #{credit.Number} for invoice #{shown} - {credit.Reason}",
                Credit = credit.Amount,
            };
        }
    }

    private static bool NormalizeClients(InvoiceStore store) => InvoiceNormalization.NormalizeClients(store);

    private static InvoiceClient UpsertClientForDocument(InvoiceStore store, Invoice invoice, bool updateClientFromDocument = true) =>
        InvoiceNormalization.UpsertClientForDocument(store, invoice, updateClientFromDocument);

    public static string NormalizeClientKey(string? value) => InvoiceNormalization.NormalizeClientKey(value);

    private static string? CleanClientName(string? value) => InvoiceNormalization.CleanClientName(value);

    private static string? CleanClientDetails(string? value) => InvoiceNormalization.CleanClientDetails(value);

    private static string? CleanClientEmail(string? value) => InvoiceNormalization.CleanClientEmail(value);

    private static string NormalizeStatus(string? status) => InvoiceNormalization.NormalizeStatus(status);

    private static bool StatusEquals(string? actual, string expected) => InvoiceNormalization.StatusEquals(actual, expected);

    /// <summary>
    /// Uses 1024-byte units with at most one decimal place: 1536 gives "1.5 KB", 15,728,640 gives
    /// "15 MB", and 512 gives "512 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L)
        {
            if (bytes >= 1024L * 1024L) return (bytes / 1024.0 / 1024.0).ToString("0.#") + " MB";
            return (bytes / 1024.0).ToString("0.#") + " KB";
        }
        return bytes + " B";
    }

    /// <summary>Reads FreshBooks exports into a preview without changing stored data.</summary>
    public InvoiceHistoryPreview PreviewHistory(string invoices, string payments, string clients)
    {
        var batch = FreshBooksHistory.Parse(invoices, payments, clients);
        lock (_lock)
        {
            // The write lease keeps the folder generation and the store fingerprint consistent.
            using var quiesce = _data.AcquireDataWriteLease();
            var generation = _data.CaptureDataFolderGeneration();
            var fingerprint = HistoryFingerprint();
            var plan = PlanHistory(LoadCore(false, true), batch);
            foreach (var expired in _historyPreviews.Where(p => p.Value.Expires < DateTimeOffset.UtcNow).Select(p => p.Key).ToList()) _historyPreviews.Remove(expired);
            while (_historyPreviews.Count >= 4) _historyPreviews.Remove(_historyPreviews.Keys.First());
            // 32 random bytes give a 64-character hex token, which the caller must return
            // unchanged to commit or cancel.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _historyPreviews.Add(token, new PendingHistory(batch, generation, fingerprint, DateTimeOffset.UtcNow.AddMinutes(15)));
            // Skipped invoices are batch invoices minus new ones, meaning records already present
            // and identical. Open balance totals only Sent and Partial invoices; draft value
            // totals the Draft invoices.
            return new InvoiceHistoryPreview(token, plan.NewClients, plan.NewInvoices, batch.Invoices.Count - plan.NewInvoices,
                batch.Invoices.Sum(i => i.Total), batch.Invoices.Sum(i => i.AmountPaid),
                batch.Invoices.Where(IsOpenReceivable).Sum(i => i.Balance), batch.Invoices.Where(i => i.Status == "Draft").Sum(i => i.Total),
                batch.ExcludedIncomeCount, batch.ExcludedIncomeTotal, batch.ZeroPaymentCount, batch.Warnings.ToArray(),
                batch.Clients.Select(c => new InvoiceHistoryClient(c.Name, c.Details, c.Email, c.ImportedNotes)).ToArray(),
                batch.Invoices.Select(i =>
                {
                    // Numbers are rendered with the imported padding, as the register will show them.
                    var shown = InvoiceNumberFormatter.Format(new InvoiceProfile { NumberPadding = batch.NumberPadding }, i.Number);
                    return new InvoiceHistoryRow(shown, i.ClientName, i.IssueDate,
                        i.Status, i.Total, i.AmountPaid, IsOpenReceivable(i) ? i.Balance : 0m,
                        i.Lines.Select(l => new InvoiceHistoryLine(l.Name, l.Description, l.Quantity, l.Rate, l.LineTotal)).ToArray(),
                        i.DueDate, i.PaidDate, i.ImportedHistoryNotes ?? "",
                        i.Payments.Select(p => new InvoiceHistoryPayment(p.Date, p.Amount, p.Note)).ToArray());
                }).ToArray());
        }
    }

    /// <summary>Commits only records that are new or identical to stored ones; conflicts stop the import.</summary>
    public int CommitHistory(string token, bool acknowledgeExcludedIncome)
    {
        lock (_lock)
        {
            // Hold the write lease so the data cannot change between the check and the commit.
            using var quiesce = _data.AcquireDataWriteLease();
            if (!_historyPreviews.TryGetValue(token, out var pending) || pending.Expires < DateTimeOffset.UtcNow)
                throw new InvalidDataException("This preview expired or was already used. Upload the reports to review them again.");
            if (pending.Batch.ExcludedIncomeCount > 0 && !acknowledgeExcludedIncome)
                throw new InvalidDataException("Confirm that the listed Other Income rows will not be imported.");
            if (_data.DataFolderChangedSince(pending.Generation) != DataFolderChange.None || HistoryFingerprint() != pending.Fingerprint)
            {
                _historyPreviews.Remove(token);
                throw new InvalidDataException("Your data changed after preview. Upload the reports and review against the current register.");
            }
            var store = LoadCore(false, true);
            var plan = PlanHistory(store, pending.Batch);
            if (plan.NewClients > 0 || plan.NewInvoices > 0)
            {
                var now = DateTime.UtcNow;
                foreach (var client in pending.Batch.Clients.Where(c => store.Clients.All(x => x.Id != c.Id)))
                {
                    client.CreatedAtUtc = now;
                    client.UpdatedAtUtc = now;
                    store.Clients.Add(client);
                }
                foreach (var invoice in pending.Batch.Invoices.Where(i => store.Invoices.All(x => x.Id != i.Id)))
                    store.Invoices.Add(invoice);
                // The imported padding becomes the profile's padding, and the invoice counter is
                // raised above the highest invoice number, so numbering continues after the
                // imported history.
                store.Profile.NumberPadding = pending.Batch.NumberPadding;
                store.NextInvoiceNumber = Math.Max(store.NextInvoiceNumber, store.Invoices.Where(i => i.IsInvoice).Max(i => i.Number) + 1);
                Save(store);
            }
            // A token is used once: it is removed after a successful commit, including one that
            // added nothing.
            _historyPreviews.Remove(token);
            return plan.NewInvoices;
        }
    }

    public void CancelHistory(string token)
    {
        lock (_lock) _historyPreviews.Remove(token);
    }

    /// <summary>
    /// SHA-256 of the store file's text, or "missing" when the file does not exist. Any byte change
    /// between preview and commit changes this value.
    /// </summary>
    private string HistoryFingerprint()
    {
        if (!_data.DataFileExists(StoreFile)) return "missing";
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_data.ReadDataText(StoreFile))));
    }

    /// <summary>
    /// Counts clients and invoices that do not exist yet, and throws on any partial match. An
    /// existing record must have the same id and an identical snapshot, or the import stops. For
    /// example, an incoming invoice 1001 whose id differs from a stored invoice 1001 is a conflict,
    /// not a skip.
    /// </summary>
    private static (int NewClients, int NewInvoices) PlanHistory(InvoiceStore store, FreshBooksHistoryBatch batch)
    {
        // Imports are not allowed to introduce a different currency presentation or a
        // numbering format the owner did not preview.
        if (store.Profile.CurrencySymbol != "$" || store.Profile.NumberPrefix.Length != 0)
            throw new InvalidDataException("This USD history needs a dollar invoice profile with no number prefix. Review your profile before importing.");
        if (store.Invoices.Count > 0 && store.Profile.NumberPadding != batch.NumberPadding)
            throw new InvalidDataException("The source number format differs from your existing register. Import cannot rename existing invoices.");
        var newClients = 0;
        foreach (var incoming in batch.Clients)
        {
            var matches = store.Clients.Where(c => c.Id == incoming.Id || NormalizeClientKey(c.Name) == NormalizeClientKey(incoming.Name)).ToList();
            if (matches.Count == 0) { newClients++; continue; }
            if (matches.Count != 1 || matches[0].Id != incoming.Id || ClientSnapshot(matches[0]) != ClientSnapshot(incoming))
                throw new InvalidDataException("Client " + incoming.Name + " conflicts with an existing record. Existing details will not be overwritten.");
        }
        var newInvoices = 0;
        foreach (var incoming in batch.Invoices)
        {
            var matches = store.Invoices.Where(i => i.Id == incoming.Id || (i.IsInvoice && i.Number == incoming.Number)).ToList();
            if (matches.Count == 0) { newInvoices++; continue; }
            if (matches.Count != 1 || matches[0].Id != incoming.Id || InvoiceSnapshot(matches[0]) != InvoiceSnapshot(incoming))
                throw new InvalidDataException($"Invoice {incoming.Number} conflicts with an existing record. Changed history must be resolved explicitly; nothing will be overwritten.");
        }
        return (newClients, newInvoices);
    }

    /// <summary>
    /// Compares only the fields an import can carry, serialized to JSON, so differences in
    /// timestamps and ids are ignored when comparing clients.
    /// </summary>
    private static string ClientSnapshot(InvoiceClient c) => JsonSerializer.Serialize(new { c.Name, c.Details, c.Email, c.ImportedNotes });
    /// <summary>
    /// Payments are reduced to id, amount, date and note and ordered by id, so a store that lists
    /// the same payments in a different order still matches.
    /// </summary>
    private static string InvoiceSnapshot(Invoice i) => JsonSerializer.Serialize(new
    {
        i.Kind, i.Number, i.ClientId, i.ClientName, i.ClientDetails, i.IssueDate, i.DueDate, i.PaidDate, i.Status, i.Reference, i.Terms,
        i.Notes, i.ImportedHistoryNotes, i.TaxLabel, i.TaxRatePercent, i.Lines,
        Payments = i.Payments.Select(p => new { p.Id, p.Amount, p.Date, p.Note }).OrderBy(p => p.Id),
        i.Credits
    });

}
