/*
 * Supplies an ordered list of column-mapping presets for CSV uploads, along with the two routines
 * that use it. Each ImportPreset pairs the headers a file must carry with a case-insensitive
 * header-to-token dictionary, a date-format hint, a target type and optional URL substrings. Match
 * checks an upload's header row against the list, first narrowed by a source URL when one is given
 * and then by headers alone, and returns the first hit in list order. BuildMapping then turns the
 * chosen preset into a token array aligned with the uploaded columns, so a caller runs Match and
 * passes its non-null result to BuildMapping with the same header array.
 */
namespace ZenviVia.Services;

/// <summary>
/// Pre-built column mappings for common source export formats so users
/// don't have to recompute the mapping every time they import from a
/// known source. The mapping uses the same tokens as the column-mapping
/// step (Date, Payee, Description, Notes, Category, Amount (signed),
/// Amount (outflow), Amount (inflow), (ignore), and the holdings and
/// mileage tokens). Tokens stay stable so the existing import pipeline
/// doesn't need to know about presets — it just pre-fills the form.
///
/// A preset matches (case-insensitive) when the upload contains every one
/// of its required headers; headers the preset doesn't know map to
/// "(ignore)".
/// </summary>
public static class ImportPresets
{
    /// <summary>
    /// List order is the matching priority, because both passes of Match walk this list front to
    /// back and return the first preset that qualifies. An earlier preset whose required headers
    /// are a subset of a later one's would therefore capture every file the later one could match.
    /// The presets that require Date, Description and Amount plus extra columns sit before the one
    /// that requires only those three, so their files still reach them. Two presets require exactly
    /// Date, Description and Amount in different orders, which set lookups ignore. Without a
    /// matching source URL the earlier one always wins, and the later one is reachable only through
    /// its URL patterns.
    /// </summary>
    public static readonly List<ImportPreset> All = new()
    {
        new ImportPreset
        {
            // Match and BuildMapping read an entry in different ways. Match looks only at
            // RequiredHeaders, while BuildMapping uses MappingByHeader, which may also cover
            // optional columns. Here Usage and Exclusion are mapped but not required, so a file
            // lacking them still matches, and a file that has them gets "(ignore)" for those
            // columns. Every required header in this list also has a dictionary entry. The entries
            // are written as index initializers, which assign rather than add, so case-variant
            // keys under OrdinalIgnoreCase, such as the two spellings of As Of Date further down,
            // collapse into one entry instead of throwing.
            Name = "Simplifi",
            Description = "Quicken Simplifi transaction export",
            RequiredHeaders = new[] { "Date", "Account", "Payee", "Category", "Amount" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]     = "Date",
                ["Account"]  = "(ignore)",
                ["Payee"]    = "Payee",
                ["Usage"]    = "(ignore)",   // Business/Personal/Split flag
                ["Category"] = "Category",
                ["Exclusion"] = "(ignore)",
                ["Amount"]   = "Amount (signed)",
            },
            DateFormat = "auto",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Quicken Classic",
            Description = "Quicken (Windows/Mac) register-transactions CSV export",
            RequiredHeaders = new[] { "Date", "Num", "Description", "Memo", "Category", "Clr", "Amount" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]     = "Date",
                ["Num"]      = "(ignore)",
                ["Description"] = "Description",
                ["Memo"]     = "Notes",
                ["Category"] = "Category",
                ["Clr"]      = "(ignore)",
                ["Amount"]   = "Amount (signed)",
            },
            DateFormat = "auto",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Mint",
            Description = "Intuit Mint transaction export (legacy)",
            RequiredHeaders = new[] { "Date", "Description", "Amount", "Transaction Type", "Category" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]              = "Date",
                ["Description"]       = "Description",
                ["Original Description"] = "(ignore)",
                ["Amount"]            = "Amount (signed)",
                ["Transaction Type"]  = "(ignore)",
                ["Category"]          = "Category",
                ["Account Name"]      = "(ignore)",
                ["Labels"]            = "(ignore)",
                ["Notes"]             = "Notes",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Monarch Money",
            Description = "Monarch Money transaction export",
            RequiredHeaders = new[] { "Date", "Merchant", "Category", "Account", "Amount" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]              = "Date",
                ["Merchant"]          = "Payee",
                ["Category"]          = "Category",
                ["Account"]           = "(ignore)",
                ["Original Statement"] = "Description",
                ["Notes"]             = "Notes",
                ["Amount"]            = "Amount (signed)",
            },
            DateFormat = "yyyy-MM-dd",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "YNAB",
            Description = "You Need A Budget transaction export",
            RequiredHeaders = new[] { "Date", "Payee", "Memo", "Outflow", "Inflow" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Account"]         = "(ignore)",
                ["Flag"]            = "(ignore)",
                ["Date"]            = "Date",
                ["Payee"]           = "Payee",
                ["Category Group/Category"] = "Category",
                ["Category Group"]  = "(ignore)",
                ["Category"]        = "(ignore)",
                ["Memo"]            = "Description",
                ["Outflow"]         = "Amount (outflow)",
                ["Inflow"]          = "Amount (inflow)",
                ["Cleared"]         = "(ignore)",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Chase",
            Description = "Chase credit card transaction export",
            RequiredHeaders = new[] { "Transaction Date", "Post Date", "Description", "Category", "Type", "Amount" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Transaction Date"] = "Date",
                ["Post Date"]        = "(ignore)",
                ["Description"]      = "Description",
                ["Category"]         = "Category",
                ["Type"]             = "(ignore)",   // Sale/Payment/etc — captured by sign anyway
                ["Amount"]           = "Amount (signed)",
                ["Memo"]             = "Notes",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Bank of America",
            Description = "BoA transaction export",
            RequiredHeaders = new[] { "Date", "Description", "Amount", "Running Bal." },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]         = "Date",
                ["Description"]  = "Description",
                ["Amount"]       = "Amount (signed)",
                ["Running Bal."] = "(ignore)",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Discover Card",
            Description = "Discover credit card transaction export",
            RequiredHeaders = new[] { "Trans. Date", "Post Date", "Description", "Amount", "Category" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Trans. Date"]  = "Date",
                ["Post Date"]    = "(ignore)",
                ["Description"]  = "Description",
                ["Amount"]       = "Amount (signed)",
                ["Category"]     = "Category",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Capital One",
            Description = "Capital One credit card export (separate Debit/Credit columns)",
            // Uses "Transaction Date" / "Posted Date" and splits Debit/Credit
            // into two columns rather than using a signed Amount.
            RequiredHeaders = new[] { "Transaction Date", "Posted Date", "Description", "Debit", "Credit" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Transaction Date"] = "Date",
                ["Posted Date"]      = "(ignore)",
                ["Card No."]         = "(ignore)",
                ["Description"]      = "Description",
                ["Category"]         = "Category",
                ["Debit"]            = "Amount (outflow)",
                ["Credit"]           = "Amount (inflow)",
            },
            DateFormat = "yyyy-MM-dd",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Citi",
            Description = "Citi credit card transaction export (Debit/Credit with negative payments in Credit)",
            RequiredHeaders = new[] { "Status", "Date", "Description", "Debit", "Credit" },
            UrlPatterns = new[] { "citi.com" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Status"]      = "(ignore)",
                ["Date"]        = "Date",
                ["Description"] = "Description",
                // Payments sit in the Credit column as negative numbers, so
                // both columns are read as outflow.
                ["Debit"]       = "Amount (outflow)",
                ["Credit"]      = "Amount (outflow)",
                ["Member Name"] = "(ignore)",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "American Express",
            Description = "Amex CSV download (file_format=csv from servicing API)",
            // Date / Description / Amount, with positive = charge and
            // negative = payment / refund, so Amount is read as outflow.
            RequiredHeaders = new[] { "Date", "Description", "Amount" },
            UrlPatterns = new[] { "americanexpress.com" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]        = "Date",
                ["Description"] = "Description",
                ["Amount"]      = "Amount (outflow)",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Wells Fargo",
            Description = "Wells Fargo transaction export (signed amount, no header convention)",
            // Date / Amount / Description with the standard signed
            // convention: positive = inflow.
            RequiredHeaders = new[] { "Date", "Amount", "Description" },
            UrlPatterns = new[] { "wellsfargo.com" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]        = "Date",
                ["Amount"]      = "Amount (signed)",
                ["Description"] = "Description",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Merrill Edge activity",
            Description = "Merrill / Merrill Edge settled-activity CSV export",
            RequiredHeaders = new[] { "Trade Date", "Settlement Date", "Pending/Settled", "Type", "Description 1", "Amount ($)" },
            UrlPatterns = new[] { "merrilledge.com", "merrill.com", "ml.com" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Trade Date"]          = "(ignore)",
                ["Settlement Date"]     = "Date",
                ["Pending/Settled"]     = "(ignore)",
                ["Account Nickname"]    = "(ignore)",
                ["Account Registration"] = "(ignore)",
                ["Account #"]           = "(ignore)",
                ["Type"]                = "(ignore)",
                ["Description 1"]       = "Description",
                ["Description 2"]       = "Notes",
                ["Symbol/CUSIP #"]      = "(ignore)",
                ["Quantity"]            = "(ignore)",
                ["Price ($)"]           = "(ignore)",
                ["Amount ($)"]          = "Amount (signed)",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
            RowsAreAccountActivity = true,
        },
        new ImportPreset
        {
            Name = "Merrill 401(k) activity",
            Description = "Merrill Benefits Online retirement-plan activity export",
            RequiredHeaders = new[] { "Date", "Transaction", "Amount", "Status" },
            UrlPatterns = new[] { "benefits.ml.com", "ml.com" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]        = "Date",
                ["Transaction"] = "Description",
                ["Amount"]      = "Amount (signed)",
                ["Status"]      = "Notes",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
            RowsAreAccountActivity = true,
        },
        // ---- Merrill / Merrill Edge positions (holdings) -----------------
        new ImportPreset
        {
            Name = "Merrill Edge positions",
            Description = "Merrill / Merrill Edge holdings CSV export",
            RequiredHeaders = new[] { "Symbol", "Security Description", "Quantity", "Market Value" },
            UrlPatterns = new[] { "merrilledge.com", "merrill.com", "ml.com" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Account"]             = "(ignore)",
                ["Account Name"]        = "(ignore)",
                ["Account Number"]      = "(ignore)",
                ["Symbol"]              = "Symbol",
                ["Ticker"]              = "Symbol",
                ["Security Description"]= "Name",
                ["Security Name"]       = "Name",
                ["Description"]         = "Name",
                ["Name"]                = "Name",
                ["Quantity"]            = "Quantity",
                ["Shares"]              = "Quantity",
                ["Units"]               = "Quantity",
                ["Price"]               = "Price",
                ["Last Price"]          = "Price",
                ["Current Price"]       = "Price",
                ["Share Price"]         = "Price",
                ["Market Value"]        = "Market value",
                ["Current Value"]       = "Market value",
                ["Value"]               = "Market value",
                ["Cost Basis"]          = "Cost basis",
                ["Total Cost Basis"]    = "Cost basis",
                ["Total Cost"]          = "Cost basis",
                ["Book Cost"]           = "Cost basis",
                ["Asset Class"]         = "Asset class",
                ["Security Type"]       = "Asset class",
                ["Investment Type"]     = "Asset class",
                ["Type"]                = "Asset class",
                ["As Of Date"]          = "As of date",
                ["As of Date"]          = "As of date",
                ["Date"]                = "As of date",
                ["CUSIP"]               = "(ignore)",
                ["Security ID"]         = "(ignore)",
                ["Currency"]            = "(ignore)",
                ["Notes"]               = "Notes",
                ["Memo"]                = "Notes",
            },
            DateFormat = "auto",
            TargetType = "holdings",
        },
        new ImportPreset
        {
            Name = "Brokerage positions",
            Description = "Generic brokerage or retirement holdings CSV export",
            RequiredHeaders = new[] { "Symbol", "Quantity", "Market Value" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Symbol"]              = "Symbol",
                ["Ticker"]              = "Symbol",
                ["Symbol/Ticker"]       = "Symbol",
                ["Symbol / Ticker"]     = "Symbol",
                ["Security Description"]= "Name",
                ["Security Name"]       = "Name",
                ["Description"]         = "Name",
                ["Name"]                = "Name",
                ["Quantity"]            = "Quantity",
                ["Qty"]                 = "Quantity",
                ["Shares"]              = "Quantity",
                ["Units"]               = "Quantity",
                ["Price"]               = "Price",
                ["Last Price"]          = "Price",
                ["Current Price"]       = "Price",
                ["Share Price"]         = "Price",
                ["Market Value"]        = "Market value",
                ["Current Value"]       = "Market value",
                ["Value"]               = "Market value",
                ["MarketValue"]         = "Market value",
                ["Cost Basis"]          = "Cost basis",
                ["Total Cost Basis"]    = "Cost basis",
                ["Total Cost"]          = "Cost basis",
                ["Book Cost"]           = "Cost basis",
                ["Asset Class"]         = "Asset class",
                ["Security Type"]       = "Asset class",
                ["Investment Type"]     = "Asset class",
                ["Type"]                = "Asset class",
                ["As Of Date"]          = "As of date",
                ["As of Date"]          = "As of date",
                ["Date"]                = "As of date",
                ["Account"]             = "(ignore)",
                ["Account Name"]        = "(ignore)",
                ["Account Number"]      = "(ignore)",
                ["CUSIP"]               = "(ignore)",
                ["Security ID"]         = "(ignore)",
                ["Currency"]            = "(ignore)",
                ["Day Change"]          = "(ignore)",
                ["% Change"]            = "(ignore)",
                ["Notes"]               = "Notes",
                ["Memo"]                = "Notes",
            },
            DateFormat = "auto",
            TargetType = "holdings",
        },
        new ImportPreset
        {
            Name = "MileIQ",
            Description = "MileIQ trip export (Business/Personal classified)",
            // CATEGORY is the business vs personal flag — mapped to the
            // trip-type token.
            RequiredHeaders = new[] { "START_DATE", "CATEGORY", "MILES", "PURPOSE" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["START_DATE"]     = "Date",
                ["END_DATE"]       = "(ignore)",
                ["CATEGORY"]       = "Trip type",
                ["START"]          = "Start",
                ["STOP"]           = "End",
                ["MILES"]          = "Miles",
                ["MILES_VALUE"]    = "(ignore)",
                ["PARKING"]        = "(ignore)",
                ["TOLLS"]          = "(ignore)",
                ["TOTAL"]          = "(ignore)",
                ["VEHICLE"]        = "(ignore)",
                ["PURPOSE"]        = "Purpose",
                ["NOTES"]          = "Notes",
            },
            DateFormat = "yyyy-MM-dd",
            TargetType = "mileage",
        },
        new ImportPreset
        {
            Name = "Everlance",
            Description = "Everlance trip export",
            RequiredHeaders = new[] { "Date", "Miles", "Purpose", "From", "To" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]         = "Date",
                ["Miles"]        = "Miles",
                ["Purpose"]      = "Purpose",
                ["From"]         = "Start",
                ["To"]           = "End",
                ["Income Source"] = "(ignore)",
                ["Notes"]        = "Notes",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "mileage",
        },
        new ImportPreset
        {
            Name = "Stride",
            Description = "Stride mileage export (distance carries a 'mi' suffix)",
            RequiredHeaders = new[] { "Date", "Distance", "Tax Deduction Value" },
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"]                = "Date",
                ["Distance"]            = "Miles",
                ["Category"]            = "Purpose",
                ["Job Category"]        = "Purpose",
                // Stride's own $ estimate — deliberately ignored.
                ["Tax Deduction Value"] = "(ignore)",
                ["Record Type"]         = "(ignore)",
                ["Notes"]               = "Notes",
            },
            DateFormat = "auto",
            TargetType = "mileage",
        },
    };

    /// <summary>Find the first preset whose required headers are all present in the upload.</summary>
    public static ImportPreset? Match(string[] uploadedHeaders, string? sourceUrl = null)
    {
        // Upload headers are trimmed and nulls are read as blank before going into a set with an
        // ordinal case-insensitive comparer, so " date " and "DATE" both satisfy a required
        // "Date". Duplicate header names collapse into one entry, which does not matter here
        // because only presence is tested.
        var headerSet = uploadedHeaders
            .Select(h => h?.Trim() ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // First pass: if the source URL is known and matches a preset whose
        // patterns include that URL, prefer it over a header-only match.
        // Disambiguates issuers that export near-identical schemas.
        if (!string.IsNullOrEmpty(sourceUrl))
        {
            // In this URL pass a preset must pass both its URL test and its full header
            // requirement, so a matching URL alone never selects a preset. If nothing qualifies,
            // control falls through to the header-only pass instead of returning null.
            foreach (var p in All)
            {
                // A null or empty pattern array skips the preset here only; such presets remain
                // eligible in the header-only pass.
                if (p.UrlPatterns is not { Length: > 0 }) continue;
                // The test is a case-insensitive substring search over the whole URL string, not a
                // host comparison, and a single pattern hit is enough. Several presets share a
                // pattern substring, so for such a URL the header check and list order decide
                // between them. For example, an upload with Date, Transaction, Amount and Status
                // fails the first activity preset's required columns (Trade Date and others), then
                // satisfies the retirement-plan preset.
                if (!p.UrlPatterns.Any(pat => sourceUrl.Contains(pat, StringComparison.OrdinalIgnoreCase))) continue;
                // This is the same all-required test as the second pass. Any preset returned here
                // would also qualify there, so the URL only changes which qualifying preset wins
                // and never admits one that headers alone would reject.
                if (p.RequiredHeaders.All(req => headerSet.Contains(req)))
                    return p;
            }
        }

        // Second pass: header-only check (no URL required).
        foreach (var p in All)
        {
            // The header-only pass covers every preset, including those with URL patterns, and
            // takes the first whose required headers are all present.
            if (p.RequiredHeaders.All(req => headerSet.Contains(req)))
                return p;
        }
        // Null is returned when no preset's required headers are all present, whether or not a URL
        // was given. BuildMapping dereferences its preset, so this result must be checked before
        // calling it.
        return null;
    }

    /// <summary>Build the column-mapping array that matches the uploaded header order.</summary>
    public static string[] BuildMapping(this ImportPreset preset, string[] uploadedHeaders)
    {
        // The result runs parallel to uploadedHeaders: entry i is the token for column i.
        // Reordered or repeated columns each get their own slot, and the length always equals the
        // header count.
        var map = new string[uploadedHeaders.Length];
        for (int i = 0; i < uploadedHeaders.Length; i++)
        {
            // Trimming matches Match, so a header with surrounding spaces that satisfied a
            // requirement there also finds its mapping here. Null headers become blank, which no
            // preset in the list maps.
            var h = uploadedHeaders[i]?.Trim() ?? "";
            // Whether the lookup ignores case depends on the preset dictionary's comparer, not on
            // this method. Headers not in the dictionary fall back to "(ignore)". For example, the
            // first preset with headers "DATE", "Payee " and "Memo" yields "Date", "Payee" and
            // "(ignore)". When two uploaded columns are aliases of one token, such as Symbol and
            // Ticker under a holdings preset, both columns receive "Symbol".
            map[i] = preset.MappingByHeader.TryGetValue(h, out var token) ? token : "(ignore)";
        }
        return map;
    }
}

/// <summary>
/// This is a settable data holder for one list entry and has no validation of its own, so matching
/// behaviour depends entirely on how RequiredHeaders and MappingByHeader are filled.
/// RowsAreAccountActivity is set only on the two activity presets in the list and stays false
/// elsewhere.
/// </summary>
public class ImportPreset
{
    /// <summary>
    /// Name and Description are display text; neither Match nor BuildMapping reads them.
    /// </summary>
    public string   Name            { get; set; } = "";
    public string   Description     { get; set; } = "";
    /// <summary>
    /// Every entry must appear among the trimmed, case-insensitively compared upload headers for
    /// the preset to match. An empty array would let the preset match any header row, because All
    /// over no elements is true.
    /// </summary>
    public string[] RequiredHeaders { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Left at this default, the dictionary compares keys ordinally and case-sensitively, so
    /// BuildMapping would miss a header that differs only in case even though Match accepted it.
    /// Every preset in the list replaces it with an OrdinalIgnoreCase dictionary.
    /// </summary>
    public Dictionary<string, string> MappingByHeader { get; set; } = new();

    /// <summary>Optional URL substrings (e.g. "citi.com") that disambiguate this
    /// preset from another when both have similar column conventions. Matched against
    /// the import's sourceUrl. Case-insensitive contains.</summary>
    public string[]? UrlPatterns { get; set; }

    /// <summary>Optional preferred date format — the importer still auto-detects,
    /// this is just metadata for the UI to display alongside the suggestion.</summary>
    public string DateFormat { get; set; } = "auto";

    /// <summary>"transactions" (the default — bank/credit-card spending the
    /// importer categorizes), "holdings" (brokerage positions) or "mileage"
    /// (a business-trip log that should land in the mileage tracker, not the
    /// transaction feed).</summary>
    public string TargetType { get; set; } = "transactions";

    /// <summary>True for account-level activity exports (401(k)/brokerage) rather
    /// than card/checking statements, whose Amount column is a signed
    /// investor-cash figure rather than a debit/credit on the account.</summary>
    public bool RowsAreAccountActivity { get; set; }
}
