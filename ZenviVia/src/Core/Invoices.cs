using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Core
{
    /// <summary>Versioned, additive JSON store: the next invoice number and the issuer profile.
    /// Wire-compatible with legacy <c>{ "NextNumber", "Profile" }</c> files.</summary>
    public class InvoiceStore
    {
        /// <summary>Next invoice number to issue (the old NextNumber, renamed).</summary>
        public int NextInvoiceNumber { get; set; }

        /// <summary>The retired <c>NextNumber</c> value from legacy files; omitted when writing
        /// while it is null.</summary>
        [JsonPropertyName("NextNumber")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? LegacyNextNumber { get; set; }

        /// <summary>
        /// Initializers supply a value when the JSON omits the property; an explicit null in the
        /// file still overrides them.
        /// </summary>
        public InvoiceProfile Profile { get; set; } = new InvoiceProfile();

        // New fields default when absent in legacy files, so old<->new reads converge.
        public int NextEstimateNumber { get; set; } = 1001;
        /// <summary>
        /// These lists start empty so files written before they existed still read as empty lists
        /// rather than null.
        /// </summary>
        public List<Invoice> Invoices { get; set; } = new List<Invoice>();
        public List<InvoiceClient> Clients { get; set; } = new List<InvoiceClient>();
        public List<RecurringInvoiceTemplate> RecurringTemplates { get; set; } = new List<RecurringInvoiceTemplate>();
    }

    /// <summary>The human issuer's identity, serialized as the "Profile" object of the invoice store.</summary>
    public class InvoiceProfile
    {
        public string BusinessName { get; set; } = "";
        public string Details { get; set; } = "";
        public string PaymentInstructions { get; set; } = "";
        public string PaymentLink { get; set; } = "";
        /// <summary>
        /// Defaults apply only when the key is missing from the stored profile.
        /// </summary>
        public string CurrencySymbol { get; set; } = "$";
        public string LogoFileName { get; set; } = "";

        // Personalization
        public string AccentColor { get; set; } = "#b85225";  // CSS hex
        /// <summary>
        /// NumberPrefix and NumberPadding default to no prefix and no padding, so older files keep
        /// their plain numbering.
        /// </summary>
        public string NumberPrefix { get; set; } = "";
        public int NumberPadding { get; set; } = 0;           // 0 = unpadded (legacy)
        public string PageSize { get; set; } = "Letter";      // "Letter" | "A4"
    }
}
