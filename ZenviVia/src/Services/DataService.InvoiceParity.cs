namespace ZenviVia.Services;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ZenviVia.Core;

public partial class DataService
{
    /// <summary>
    /// Rebuilds store.Clients so that each client is keyed by a canonical id made from its
    /// normalized name, merging entries from the existing clients, then invoices, then recurring
    /// templates. Invoices and templates get their ClientId and ClientName rewritten to match. When
    /// a name normalizes to an empty key, the trimmed original id is used instead.
    /// </summary>
    private static void NormalizeClientIdsForParity(InvoiceStore store)
    {
        // Trimmed original id mapped to the trimmed name of the first client carrying it, ignoring
        // case. Invoices with a blank ClientName recover their name from here. These lookups are
        // built before any id is rewritten.
        var originalClientIdNames = store.Clients
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .GroupBy(c => CleanParityString(c.Id), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => CleanParityString(g.First().Name), StringComparer.OrdinalIgnoreCase);
        // Same grouping as above, but keeps the first client's Details, with null turned into an
        // empty string.
        var originalClientIdDetails = store.Clients
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .GroupBy(c => CleanParityString(c.Id), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Details ?? "", StringComparer.OrdinalIgnoreCase);
        var clientsByKey = new Dictionary<string, InvoiceClient>(StringComparer.OrdinalIgnoreCase);
        // Finds or creates the client for a canonical id. For a client that already exists, only
        // blank Details, Email and ImportedNotes are filled in, so the first non-blank value seen
        // wins. Name and timestamps are never overwritten.
        InvoiceClient Ensure(string? id, string? name, string? details, string? email, DateTime createdUtc, DateTime updatedUtc, string? notes)
        {
            var cleanName = CleanParityString(name);
            var key = InvoiceNormalization.NormalizeClientKey(cleanName);
            var clientId = string.IsNullOrWhiteSpace(key) ? CleanParityString(id) : $"client:{key}";
            if (!clientsByKey.TryGetValue(clientId, out var client))
            {
                client = new InvoiceClient
                {
                    Id = string.IsNullOrWhiteSpace(clientId) ? Guid.NewGuid().ToString("N") : clientId,
                    Name = string.IsNullOrWhiteSpace(cleanName) ? "Unspecified client" : cleanName,
                    Details = details ?? "",
                    Email = email ?? "",
                    CreatedAtUtc = NormalizeInstant(createdUtc),
                    UpdatedAtUtc = NormalizeInstant(updatedUtc),
                    ImportedNotes = notes ?? ""
                };
                clientsByKey[client.Id] = client;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(client.Details)) client.Details = details ?? "";
                if (string.IsNullOrWhiteSpace(client.Email)) client.Email = email ?? "";
                if (string.IsNullOrWhiteSpace(client.ImportedNotes)) client.ImportedNotes = notes ?? "";
            }
            return client;
        }
        // Existing clients go in first, so their emails, notes and timestamps take precedence over
        // values derived from invoices or templates.
        foreach (var client in store.Clients)
        {
            Ensure(client.Id, client.Name, client.Details, client.Email, client.CreatedAtUtc, client.UpdatedAtUtc, client.ImportedNotes);
        }
        foreach (var invoice in store.Invoices)
        {
            var name = ClientNameForParity(invoice.ClientId, invoice.ClientName, originalClientIdNames);
            if (string.IsNullOrWhiteSpace(name)) name = "Unspecified client";
            // Blank invoice details fall back to the details of the original client with the same
            // pre-rewrite id.
            var details = string.IsNullOrWhiteSpace(invoice.ClientDetails) && originalClientIdDetails.TryGetValue(CleanParityString(invoice.ClientId), out var d) ? d : invoice.ClientDetails;
            // Invoices have a single timestamp, so CreatedAt serves as both the created and the
            // updated time. No email or notes are available from an invoice.
            Ensure(invoice.ClientId, name, details, null, invoice.CreatedAt, invoice.CreatedAt, null);
            // ClientId is overwritten here, so every lookup by the original id has to happen above
            // this line.
            invoice.ClientId = CanonicalClientParityId(name, invoice.ClientId);
            invoice.ClientName = CleanParityString(name);
        }
        foreach (var template in store.RecurringTemplates)
        {
            // A template with no client name is detached: its id is cleared and no client is
            // created for it.
            if (string.IsNullOrWhiteSpace(template.ClientName)) { template.ClientId = ""; continue; }
            var name = CleanParityString(template.ClientName);
            var details = string.IsNullOrWhiteSpace(template.ClientDetails) && originalClientIdDetails.TryGetValue(CleanParityString(template.ClientId), out var d) ? d : template.ClientDetails;
            Ensure(template.ClientId, name, details, null, template.CreatedAtUtc, template.UpdatedAtUtc, null);
            template.ClientId = CanonicalClientParityId(name, template.ClientId);
            template.ClientName = CleanParityString(name);
        }
        // Sorting by id gives a stable client order regardless of the input order.
        store.Clients = clientsByKey.Values.OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// An explicit name wins. Only a blank name falls back to the original-id lookup, and the
    /// result may still be empty.
    /// </summary>
    private static string ClientNameForParity(string? clientId, string? clientName, IReadOnlyDictionary<string,string> originalClientNames) { var c=CleanParityString(clientName); return string.IsNullOrWhiteSpace(c)&&originalClientNames.TryGetValue(CleanParityString(clientId),out var n)?n:c; }
    private static string CanonicalClientParityId(string name, string? fallback) { var key=InvoiceNormalization.NormalizeClientKey(name); return string.IsNullOrWhiteSpace(key)?CleanParityString(fallback):$"client:{key}"; }
    /// <summary>
    /// Builds a deterministic payment id from the invoice id, the position, the date, the amount in
    /// cents and the first 12 hex characters of the note's hash. For example, invoice "A7", index 3
    /// and amount 12.345 give "payment:A7:0003:…:1235:…".
    /// </summary>
    private static string PaymentParityId(string invoiceId,int index,InvoicePayment p)=>string.Create(CultureInfo.InvariantCulture,$"payment:{CleanParityString(invoiceId)}:{index:0000}:{NormalizeDateOnly(p.Date):yyyy-MM-dd}:{ToCents(p.Amount).ToString(CultureInfo.InvariantCulture)}:{HashJson(p.Note??"",DataServiceDefaultJsonContext.Default.String)[..12]}");
    /// <summary>
    /// Same layout as payment ids, with the credit number inserted before the reason hash.
    /// </summary>
    private static string CreditParityId(string invoiceId,int index,InvoiceCredit c)=>string.Create(CultureInfo.InvariantCulture,$"credit:{CleanParityString(invoiceId)}:{index:0000}:{NormalizeDateOnly(c.Date):yyyy-MM-dd}:{ToCents(c.Amount).ToString(CultureInfo.InvariantCulture)}:{c.Number.ToString(CultureInfo.InvariantCulture)}:{HashJson(c.Reason??"",DataServiceDefaultJsonContext.Default.String)[..12]}");
    /// <summary>
    /// Returns a fresh copy. Null text becomes empty, and the rate is rounded to whole cents.
    /// </summary>
    private static InvoiceLine NormalizeLine(InvoiceLine l)=>new(){Name=l.Name??"",Description=l.Description??"",Quantity=CanonicalDecimal(l.Quantity),Rate=RoundMoney(l.Rate)};
    /// <summary>
    /// Deep copy made through a JSON round trip, so only what the type info serializes survives.
    /// </summary>
    private static T Clone<T>(T value, JsonTypeInfo<T> typeInfo) => JsonSerializer.Deserialize(JsonSerializer.Serialize(value,typeInfo),typeInfo)!;
    /// <summary>
    /// Hashes the JSON form, so a string is hashed with its quotes and escapes. The result is 64
    /// lowercase hex characters.
    /// </summary>
    private static string HashJson<T>(T value, JsonTypeInfo<T> typeInfo) { var json=JsonSerializer.Serialize(value,typeInfo); return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant(); }
    /// <summary>
    /// Rounds half away from zero: -2.345 becomes -234.5, then -235.
    /// </summary>
    private static long ToCents(decimal value)=>(long)Math.Round(value*100m,0,MidpointRounding.AwayFromZero);
    private static decimal RoundMoney(decimal value)=>ToCents(value)/100m;
    private static int IntValue(string value)=>int.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out var i)?i:0;
    /// <summary>
    /// NumberStyles.Any also accepts invariant currency symbols, thousands separators and
    /// exponents. Unparseable input gives 0.
    /// </summary>
    private static decimal DecimalValue(string value)=>decimal.TryParse(value,NumberStyles.Any,CultureInfo.InvariantCulture,out var d)?d:0m;
    /// <summary>
    /// The time part is dropped. Unparseable input gives default rather than an error.
    /// </summary>
    private static DateTime DateValue(string value)=>DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d.Date:default;
    private static DateTime? NullableDateValue(string value)=>string.IsNullOrWhiteSpace(value)?null:DateValue(value);
    /// <summary>
    /// Default stays default. A Kind of Unspecified is treated as local time by ToUniversalTime.
    /// </summary>
    private static DateTime NormalizeInstant(DateTime value)=>value==default?default:value.ToUniversalTime();
    /// <summary>
    /// Drops the time part and leaves Kind as Unspecified.
    /// </summary>
    private static DateTime NormalizeDateOnly(DateTime value)=>value==default?default:new DateTime(value.Year,value.Month,value.Day);
    private static DateTime? NormalizeDateOnly(DateTime? value)=>value.HasValue?NormalizeDateOnly(value.Value):null;
    private static string CleanParityString(string? value)=>(value??"").Trim();
    /// <summary>
    /// Non-positive ids are ignored. For example, {3, -1, 7} gives 8, and an empty list gives 1.
    /// </summary>
    private static int NextSyntheticId(IEnumerable<int> ids)=>ids.Where(id=>id>0).DefaultIfEmpty(0).Max()+1;
    /// <summary>
    /// The loop is needed because one Replace on "///" still leaves "//". For example, "\\a\\\\b"
    /// becomes "a/b".
    /// </summary>
    private static string NormalizeRelativePathForParity(string path) { var p=path.Replace('\\','/').TrimStart('/'); while(p.Contains("//",StringComparison.Ordinal))p=p.Replace("//","/",StringComparison.Ordinal); return p; }
}
