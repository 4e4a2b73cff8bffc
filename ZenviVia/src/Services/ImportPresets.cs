/*
 * Chooses an import preset for an uploaded CSV and turns a chosen preset into a per-column field
 * mapping. Match first tries entries whose host patterns fit the source URL, then falls back to
 * matching on required headers. It keeps only the matches not strictly outranked by a larger
 * required-header set, and returns one only when every survivor would import the file identically,
 * as judged by ImportContractIdentity. AmountSignDisputed reruns the same header matching to
 * report when the leftover candidates disagree on how amounts are read. BuildMapping is shared by
 * those comparisons and by RequiresReviewedAccountRouting, so all of them use the same trimmed,
 * case-insensitive header lookup.
 */
namespace ZenviVia.Services;

/// <summary>
/// Known file formats offered as one-click presets on the import page.
/// Each entry maps the uploaded file's own column headers to the app's
/// CSV header vocabulary (see <see cref="ImportExecutionExtensions.ApplyCsvMapping"/>),
/// and knows the sign convention and date format natural to that source — so picking
/// "Mint" or "Chase" needs no manual column matching at all.
/// </summary>
public static class ImportPresets
{
    /// <summary>
    /// List order is part of the matching rules. The URL path in Match returns the first entry in
    /// this order whose host pattern and required headers both fit. The header path keeps this
    /// order too, so when tied presets share a contract identity, the earlier entry is the one
    /// returned. Several entries share host patterns or identical required-header sets, so moving
    /// or inserting an entry can change which preset an existing file resolves to.
    /// </summary>
    public static readonly List<ImportPreset> All = new()
    {
        new ImportPreset
        {
            // For each entry, every RequiredHeaders name must appear among the trimmed uploaded
            // headers (case-insensitively) for a header match. MappingByHeader may also list
            // optional headers that are used only when present. Values on the right are the CSV
            // field labels the mapping emits, and "(ignore)" drops the column. Any header absent
            // from MappingByHeader also becomes "(ignore)" in BuildMapping. Every property set
            // here except Name, Description, RequiredHeaders and UrlPatterns feeds
            // ImportContractIdentity.
            Name = "Simplifi",
            Description = "Quicken Simplifi transaction export",
            RequiredHeaders = ["Date", "Account", "Payee", "Category", "Amount"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Account"] = "Account",
                ["Payee"] = "Payee",
                ["Usage"] = "(ignore)",
                ["Category"] = "Category",
                ["Exclusion"] = "(ignore)",
                ["Amount"] = "Amount (signed)",
            },
            DateFormat = "auto",
            TargetType = "transactions",
            MoneyNormalizationContractVersion = "simplifi-signed-v1",
        },
        new ImportPreset
        {
            Name = "Quicken Classic",
            Description = "Quicken (Windows/Mac) register-transactions CSV export",
            RequiredHeaders = ["Date", "Num", "Description", "Memo", "Category", "Clr", "Amount"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Num"] = "(ignore)",
                ["Description"] = "Description",
                ["Memo"] = "Notes",
                ["Category"] = "Category",
                ["Clr"] = "(ignore)",
                ["Amount"] = "Amount (signed)",
            },
            DateFormat = "auto",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Mint",
            Description = "Intuit Mint transaction export (legacy)",
            RequiredHeaders = ["Date", "Description", "Amount", "Transaction Type", "Category"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Description"] = "Description",
                ["Original Description"] = "(ignore)",
                ["Amount"] = "Amount (signed)",
                ["Transaction Type"] = "(ignore)",
                ["Category"] = "Category",
                ["Account Name"] = "Account",
                ["Labels"] = "(ignore)",
                ["Notes"] = "Notes",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
            MoneyNormalizationContractVersion = "mint-magnitude-direction-v1",
            AmountDirectionHeader = "Transaction Type",
            OutflowDirectionValues = ["debit"],
            InflowDirectionValues = ["credit"],
        },
        new ImportPreset
        {
            Name = "Monarch Money",
            Description = "Monarch Money transaction export",
            RequiredHeaders = ["Date", "Merchant", "Category", "Account", "Amount"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Merchant"] = "Payee",
                ["Category"] = "Category",
                ["Account"] = "Account",
                ["Original Statement"] = "Description",
                ["Notes"] = "Notes",
                ["Amount"] = "Amount (signed)",
            },
            DateFormat = "yyyy-MM-dd",
            TargetType = "transactions",
            MoneyNormalizationContractVersion = "monarch-signed-v1",
        },
        new ImportPreset
        {
            Name = "YNAB",
            Description = "You Need A Budget transaction export",
            RequiredHeaders = ["Date", "Payee", "Memo", "Outflow", "Inflow"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Account"] = "Account",
                ["Flag"] = "(ignore)",
                ["Date"] = "Date",
                ["Payee"] = "Payee",
                ["Category Group/Category"] = "Category",
                ["Category Group"] = "(ignore)",
                ["Category"] = "(ignore)",
                ["Memo"] = "Description",
                ["Outflow"] = "Amount (outflow)",
                ["Inflow"] = "Amount (inflow)",
                ["Cleared"] = "(ignore)",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
            MoneyNormalizationContractVersion = "ynab-split-inflow-outflow-v1",
        },
        new ImportPreset
        {
            Name = "QuickBooks Self-Employed",
            Description = "QuickBooks Self-Employed transaction export (columns not yet confirmed against a real file)",
            RequiredHeaders = ["Date", "Bank", "Description", "Amount", "Type", "Category"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Bank"] = "(ignore)",
                ["Account"] = "Account",
                ["Description"] = "Description",
                ["Amount"] = "Amount (signed)",
                ["Type"] = "(ignore)",
                ["Category"] = "Category",
                ["Receipt"] = "(ignore)",
                ["Notes"] = "Notes",
            },
            DateFormat = "auto",
            TargetType = "transactions",
            MoneyNormalizationContractVersion = "qbse-signed-unconfirmed-v1",
            AmountSignUnconfirmed = true,
        },
        new ImportPreset
        {
            Name = "QuickBooks Online",
            Description = "QuickBooks Online Transaction List by Date, with Debit, Credit and Account type columns",
            RequiredHeaders = ["Date", "Transaction type", "Posting (Y/N)", "Account name", "Split", "Debit", "Credit", "Account type"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Transaction type"] = "(ignore)",
                ["Num"] = "(ignore)",
                ["Posting (Y/N)"] = "(ignore)",
                ["Name"] = "Payee",
                ["Memo"] = "Description",
                ["Account name"] = "Account",
                ["Split"] = "Category",
                ["Amount"] = "(ignore)",
                ["Credit"] = "Amount (outflow)",
                ["Debit"] = "Amount (inflow)",
                ["Account type"] = "(ignore)",
            },
            DateFormat = "auto",
            TargetType = "transactions",
            MoneyNormalizationContractVersion = "qbo-debit-credit-v1",
            TransferCounterpartHeader = "Split",
            TransferTypeHeader = "Transaction type",
            TransferTypeValues = ["Transfer", "Credit Card Payment"],
            RowFilters =
            [
                new ImportRowFilter { Header = "Posting (Y/N)", Values = ["No"],
                    Label = "not posted (estimates, purchase orders)" },
                new ImportRowFilter { Header = "Account type", Values = ["Bank", "Credit Card"], KeepOnlyListed = true, ValueLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Accounts receivable (A/R)"] = "invoices (Accounts receivable)", ["Accounts payable (A/P)"] = "bills (Accounts payable)",
                    ["Other Current Assets"] = "Other Current Assets (such as Undeposited Funds)", [""] = "entries with no account"
                } },
                new ImportRowFilter { Header = "Split", Values = ["Opening Balance Equity"],
                    Label = OpeningBalancesLabel },
            ],
        },
        new ImportPreset
        {
            Name = "Chase",
            Description = "Chase credit card transaction export",
            RequiredHeaders = ["Transaction Date", "Post Date", "Description", "Category", "Type", "Amount"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Transaction Date"] = "Date",
                ["Post Date"] = "(ignore)",
                ["Description"] = "Description",
                ["Category"] = "Category",
                ["Type"] = "(ignore)",
                ["Amount"] = "Amount (signed)",
                ["Memo"] = "Notes",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Bank of America",
            Description = "BoA transaction export",
            RequiredHeaders = ["Date", "Description", "Amount", "Running Bal."],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Description"] = "Description",
                ["Amount"] = "Amount (signed)",
                ["Running Bal."] = "(ignore)",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Discover Card",
            Description = "Discover credit card transaction export",
            RequiredHeaders = ["Trans. Date", "Post Date", "Description", "Amount", "Category"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Trans. Date"] = "Date",
                ["Post Date"] = "(ignore)",
                ["Description"] = "Description",
                ["Amount"] = "Amount (signed)",
                ["Category"] = "Category",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
            AmountSignUnconfirmed = true,
        },
        new ImportPreset
        {
            Name = "Capital One",
            Description = "Capital One credit card export (separate Debit/Credit columns)",
            RequiredHeaders = ["Transaction Date", "Posted Date", "Description", "Debit", "Credit"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Transaction Date"] = "Date",
                ["Posted Date"] = "(ignore)",
                ["Card No."] = "(ignore)",
                ["Description"] = "Description",
                ["Category"] = "Category",
                ["Debit"] = "Amount (outflow)",
                ["Credit"] = "Amount (inflow)",
            },
            DateFormat = "yyyy-MM-dd",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Citi",
            Description = "Citi credit card transaction export (Debit/Credit with negative payments in Credit)",
            RequiredHeaders = ["Status", "Date", "Description", "Debit", "Credit"],
            UrlPatterns = ["citi.com"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Status"] = "(ignore)",
                ["Date"] = "Date",
                ["Description"] = "Description",
                ["Debit"] = "Amount (outflow)",
                ["Credit"] = "Amount (inflow)",
                ["Member Name"] = "(ignore)",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
            MoneyNormalizationContractVersion = "citi-debit-credit-split-v1",
        },
        new ImportPreset
        {
            Name = "American Express",
            Description = "Amex CSV download (file_format=csv from servicing API)",
            RequiredHeaders = ["Date", "Description", "Amount"],
            UrlPatterns = ["americanexpress.com"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Description"] = "Description",
                ["Amount"] = "Amount (outflow)",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Wells Fargo",
            Description = "Wells Fargo transaction export (signed amount, no header convention)",
            RequiredHeaders = ["Date", "Amount", "Description"],
            UrlPatterns = ["wellsfargo.com"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Amount"] = "Amount (signed)",
                ["Description"] = "Description",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
        },
        new ImportPreset
        {
            Name = "Merrill Edge activity",
            Description = "Merrill / Merrill Edge settled-activity CSV export",
            RequiredHeaders = ["Trade Date", "Settlement Date", "Pending/Settled", "Type", "Description 1", "Amount ($)"],
            UrlPatterns = ["merrilledge.com", "merrill.com", "ml.com"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Trade Date"] = "(ignore)",
                ["Settlement Date"] = "Date",
                ["Pending/Settled"] = "(ignore)",
                ["Account Nickname"] = "(ignore)",
                ["Account Registration"] = "(ignore)",
                ["Account #"] = "(ignore)",
                ["Type"] = "(ignore)",
                ["Description 1"] = "Description",
                ["Description 2"] = "Notes",
                ["Symbol/CUSIP #"] = "(ignore)",
                ["Quantity"] = "(ignore)",
                ["Price ($)"] = "(ignore)",
                ["Amount ($)"] = "Amount (signed)",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "transactions",
            RowsAreAccountActivity = true,
        },
        new ImportPreset
        {
            Name = "Merrill 401(k) activity",
            Description = "Merrill Benefits Online retirement-plan activity export",
            RequiredHeaders = ["Date", "Transaction", "Amount", "Status"],
            UrlPatterns = ["benefits.ml.com", "ml.com"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Transaction"] = "Description",
                ["Amount"] = "Amount (signed)",
                ["Status"] = "Notes",
            },
            DateFormat = "MM/dd/yyyy",
            TargetType = "transactions",
            RowsAreAccountActivity = true,
        },
        new ImportPreset
        {
            Name = "Merrill Edge positions",
            Description = "Merrill / Merrill Edge holdings CSV export",
            RequiredHeaders = ["Symbol", "Security Description", "Quantity", "Market Value"],
            UrlPatterns = ["merrilledge.com", "merrill.com", "ml.com"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Account"] = "(ignore)",
                ["Account Name"] = "(ignore)",
                ["Account Number"] = "(ignore)",
                ["Symbol"] = "Symbol",
                ["Ticker"] = "Symbol",
                ["Security Description"] = "Name",
                ["Security Name"] = "Name",
                ["Description"] = "Name",
                ["Name"] = "Name",
                ["Quantity"] = "Quantity",
                ["Shares"] = "Quantity",
                ["Units"] = "Quantity",
                ["Price"] = "Price",
                ["Last Price"] = "Price",
                ["Current Price"] = "Price",
                ["Share Price"] = "Price",
                ["Market Value"] = "Market value",
                ["Current Value"] = "Market value",
                ["Value"] = "Market value",
                ["Cost Basis"] = "Cost basis",
                ["Total Cost Basis"] = "Cost basis",
                ["Total Cost"] = "Cost basis",
                ["Book Cost"] = "Cost basis",
                ["Asset Class"] = "Asset class",
                ["Security Type"] = "Asset class",
                ["Investment Type"] = "Asset class",
                ["Type"] = "Asset class",
                ["As Of Date"] = "As of date",
                ["As of Date"] = "As of date",
                ["Date"] = "As of date",
                ["CUSIP"] = "(ignore)",
                ["Security ID"] = "(ignore)",
                ["Currency"] = "(ignore)",
                ["Notes"] = "Notes",
                ["Memo"] = "Notes",
            },
            DateFormat = "auto",
            TargetType = "holdings",
        },
        new ImportPreset
        {
            Name = "Brokerage positions",
            Description = "Generic brokerage or retirement holdings CSV export",
            RequiredHeaders = ["Symbol", "Quantity", "Market Value"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Symbol"] = "Symbol",
                ["Ticker"] = "Symbol",
                ["Symbol/Ticker"] = "Symbol",
                ["Symbol / Ticker"] = "Symbol",
                ["Security Description"] = "Name",
                ["Security Name"] = "Name",
                ["Description"] = "Name",
                ["Name"] = "Name",
                ["Quantity"] = "Quantity",
                ["Qty"] = "Quantity",
                ["Shares"] = "Quantity",
                ["Units"] = "Quantity",
                ["Price"] = "Price",
                ["Last Price"] = "Price",
                ["Current Price"] = "Price",
                ["Share Price"] = "Price",
                ["Market Value"] = "Market value",
                ["Current Value"] = "Market value",
                ["Value"] = "Market value",
                ["MarketValue"] = "Market value",
                ["Cost Basis"] = "Cost basis",
                ["Total Cost Basis"] = "Cost basis",
                ["Total Cost"] = "Cost basis",
                ["Book Cost"] = "Cost basis",
                ["Asset Class"] = "Asset class",
                ["Security Type"] = "Asset class",
                ["Investment Type"] = "Asset class",
                ["Type"] = "Asset class",
                ["As Of Date"] = "As of date",
                ["As of Date"] = "As of date",
                ["Date"] = "As of date",
                ["Account"] = "(ignore)",
                ["Account Name"] = "(ignore)",
                ["Account Number"] = "(ignore)",
                ["CUSIP"] = "(ignore)",
                ["Security ID"] = "(ignore)",
                ["Currency"] = "(ignore)",
                ["Day Change"] = "(ignore)",
                ["% Change"] = "(ignore)",
                ["Notes"] = "Notes",
                ["Memo"] = "Notes",
            },
            DateFormat = "auto",
            TargetType = "holdings",
        },
        new ImportPreset
        {
            Name = "MileIQ",
            Description = "MileIQ trip export (Business/Personal classified)",
            RequiredHeaders = ["START_DATE", "CATEGORY", "MILES", "PURPOSE"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["START_DATE"] = "Date",
                ["END_DATE"] = "(ignore)",
                ["CATEGORY"] = "Trip type",
                ["START"] = "Start",
                ["STOP"] = "End",
                ["MILES"] = "Miles",
                ["MILES_VALUE"] = "(ignore)",
                ["PARKING"] = "(ignore)",
                ["TOLLS"] = "(ignore)",
                ["TOTAL"] = "(ignore)",
                ["VEHICLE"] = "(ignore)",
                ["PURPOSE"] = "Purpose",
                ["NOTES"] = "Notes",
            },
            DateFormat = "yyyy-MM-dd",
            TargetType = "mileage",
        },
        new ImportPreset
        {
            Name = "Everlance",
            Description = "Everlance trip export",
            RequiredHeaders = ["Date", "Miles", "Purpose", "From", "To"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Miles"] = "Miles",
                ["Purpose"] = "Purpose",
                ["From"] = "Start",
                ["To"] = "End",
                ["Income Source"] = "(ignore)",
                ["Notes"] = "Notes",
            },
            DateFormat = "M/d/yyyy",
            TargetType = "mileage",
        },
        new ImportPreset
        {
            Name = "Stride",
            Description = "Stride mileage export (distance carries a 'mi' suffix)",
            RequiredHeaders = ["Date", "Distance", "Tax Deduction Value"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Distance"] = "Miles",
                ["Category"] = "Purpose",
                ["Job Category"] = "Purpose",
                ["Tax Deduction Value"] = "(ignore)",
                ["Record Type"] = "(ignore)",
                ["Notes"] = "Notes",
            },
            DateFormat = "auto",
            TargetType = "mileage",
        },
        new ImportPreset
        {
            Name = "QuickBooks Self-Employed mileage",
            Description = "QuickBooks Self-Employed mileage log (columns not yet confirmed against a real file)",
            RequiredHeaders = ["Date", "Distance", "Logging method"],
            MappingByHeader = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Date"] = "Date",
                ["Distance"] = "Miles",
                ["Trip purpose"] = "Purpose",
                ["Purpose"] = "Purpose",
                ["Vehicle"] = "(ignore)",
                ["Start"] = "Start",
                ["Start address"] = "Start",
                ["Start location"] = "Start",
                ["End"] = "End",
                ["End address"] = "End",
                ["End location"] = "End",
                ["Deduction"] = "(ignore)",
                ["Logging method"] = "(ignore)",
                ["Type"] = "Trip type",
                ["Trip type"] = "Trip type",
                ["Notes"] = "Notes",
            },
            DateFormat = "auto",
            TargetType = "mileage",
        },
    };

    /// <summary>
    /// A const is fixed at compile time, so the row filter in All can use it as a Label without
    /// depending on the order in which static fields are initialized.
    /// </summary>
    public const string OpeningBalancesLabel = "opening balances";

    /// <summary>
    /// Returns a preset only when it can be chosen without ambiguity; null means the user must map
    /// the columns by hand or pick a preset. The URL, when given, only adds an earlier, more
    /// specific route. A URL match still requires the preset's headers, and when none fits, the
    /// header-only rules below decide as if no URL had been given.
    /// </summary>
    public static ImportPreset? Match(string[] uploadedHeaders, string? sourceUrl = null)
    {
        // Null headers become empty strings, and surrounding spaces are removed so "Date " counts
        // as "Date". The set collapses duplicate and case-variant headers, so only presence is
        // tested here. Column positions matter only later, in BuildMapping.
        var headerSet = new HashSet<string>(uploadedHeaders.Select(h => h?.Trim() ?? ""), StringComparer.OrdinalIgnoreCase);
        // Uri.TryCreate returns false for a null or relative string, so no URL, or a malformed
        // one, skips straight to header matching. Schemes other than http and https are also
        // skipped.
        if (Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            // IdnHost gives the ASCII (punycode) form of the host, and a trailing root dot is
            // removed, so "a.b." compares equal to a pattern "a.b".
            var host = uri.IdnHost.TrimEnd('.');
            foreach (var p in All)
            {
                // Entries without host patterns take no part in the URL route; they can still win
                // through header matching below.
                if (p.UrlPatterns is null || p.UrlPatterns.Length == 0) continue;
                // A host matches a pattern when it equals the pattern or ends with "." plus the
                // pattern. Pattern "a.b" therefore matches "a.b" and "x.a.b" but not "xa.b",
                // because the required dot prevents partial-label matches.
                if (!p.UrlPatterns.Any(pattern => host.Equals(pattern, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + pattern, StringComparison.OrdinalIgnoreCase))) continue;
                // The first URL-matched entry that has all its required headers wins outright,
                // with no maximality or identity check. This is why list order matters among
                // entries sharing a host pattern.
                if (p.RequiredHeaders.All(req => headerSet.Contains(req))) return p;
            }
        }
        // The header route also considers entries that have host patterns, so a file from an
        // unknown source can still resolve to them.
        var matches = MaximalHeaderMatches(headerSet);
        // No preset has all its required headers present.
        if (matches.Count == 0) return null;
        // A single surviving preset needs no identity comparison.
        if (matches.Count == 1) return matches[0];

        // Identities depend on the uploaded headers through BuildMapping, so two presets with
        // different mapping tables still agree if the columns actually present map the same way.
        var firstIdentity = ImportContractIdentity(matches[0], uploadedHeaders);
        // Every other survivor must produce the same identity string as the first, or the file is
        // ambiguous and null is returned. Two entries both require exactly Date, Description and
        // Amount, but one maps Amount to "Amount (outflow)" and the other to "Amount (signed)",
        // with different date formats too. A file with only those three headers therefore gets
        // null. Adding a "Running Bal." column lets a third entry strictly dominate both, and that
        // entry is returned.
        return matches.Skip(1).All(other => string.Equals(firstIdentity, ImportContractIdentity(other, uploadedHeaders), StringComparison.Ordinal))
            ? matches[0] : null;
    }

    /// <summary>
    /// True only when Match cannot decide and the surviving candidates also disagree on how the
    /// money column is read, as opposed to differing only in dates, filters or other settings.
    /// Having no candidates, or exactly one, is never a dispute.
    /// </summary>
    public static bool AmountSignDisputed(string[] uploadedHeaders, string? sourceUrl = null)
    {
        // A unique or identity-equal match already settles the sign convention, so there is
        // nothing to dispute.
        if (Match(uploadedHeaders, sourceUrl) is not null) return false;
        // The header set is built exactly as in Match, so the maximal list here is the same list
        // Match just rejected or found empty.
        var maximal = MaximalHeaderMatches(new HashSet<string>(uploadedHeaders.Select(h => h?.Trim() ?? ""), StringComparer.OrdinalIgnoreCase));
        // With zero or one maximal preset, Match either returned it or found nothing, so no two
        // conventions can conflict.
        if (maximal.Count < 2) return false;
        // Any one pair of differing amount contracts is enough; the first maximal entry serves as
        // the reference for all others.
        var first = AmountContract(maximal[0], uploadedHeaders);
        // Because Match returned null with two or more survivors, their full identities differed.
        // This call narrows the test to the amount-related part of those identities.
        return maximal.Skip(1).Any(other => !string.Equals(first, AmountContract(other, uploadedHeaders), StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds a string that contains only the amount-related parts of ImportContractIdentity:
    /// direction header, direction values, sign confirmation, and the positions of amount and
    /// direction columns. Unlike the full identity, it leaves out
    /// MoneyNormalizationContractVersion, the date format, filters and transfer settings.
    /// </summary>
    private static string AmountContract(ImportPreset preset, string[] uploadedHeaders)
    {
        // Trims, lower-cases and sorts the values before joining, so ["Debit"] and ["debit"]
        // compare equal and listing order does not matter.
        static string Directions(string[] values) => string.Join(",", values.Select(value => value.Trim().ToLowerInvariant()).OrderBy(value => value, StringComparer.Ordinal));
        // Non-amount fields are replaced with empty strings but still keep their slot, so the
        // column position of each amount field stays part of the contract. For example, "Amount
        // (signed)" in column 3 differs from the same field in column 1.
        return string.Join(
            "\u001F",
            preset.AmountDirectionHeader.Trim().ToLowerInvariant(),
            Directions(preset.OutflowDirectionValues),
            Directions(preset.InflowDirectionValues),
            preset.AmountSignUnconfirmed ? "sign-unconfirmed" : "sign-confirmed",
            string.Join('\u001E', preset.BuildMapping(uploadedHeaders).Select(field => field.StartsWith("Amount", StringComparison.Ordinal) || string.Equals(field, "Direction (debit/credit)", StringComparison.Ordinal) ? field : "")));
    }

    /// <summary>
    /// Returns the presets whose required headers are all present, keeping list order, after
    /// removing any preset outranked as described below.
    /// </summary>
    private static List<ImportPreset> MaximalHeaderMatches(HashSet<string> headerSet)
    {
        // Where keeps All's order, which Match relies on when it returns the first item.
        var headerMatches = All.Where(preset => preset.RequiredHeaders.All(req => headerSet.Contains(req))).ToList();
        // Zero or one match needs no dominance pruning.
        if (headerMatches.Count <= 1) return headerMatches;

        // A preset whose required headers are a strict subset of another matched
        // preset's is left out in favour of the larger one.
        var maximal = headerMatches.Where(preset =>
            !headerMatches.Any(rival => StrictlyDominates(rival, preset))).ToList();
        // Proper superset is a strict, acyclic order on a finite list, so at least one match
        // always survives. When headerMatches is non-empty, the result is therefore non-empty too.
        // Entries with identical required sets never remove each other.
        return maximal;
    }

    /// <summary>
    /// Returns true when the first argument's required headers form a proper superset of the
    /// second's. The caller passes the possible winner first, so the parameter names read in
    /// reverse of their use there.
    /// </summary>
    private static bool StrictlyDominates(ImportPreset candidate, ImportPreset rival)
    {
        // Case-insensitive sets make "Date" and "date" the same requirement. Duplicates inside a
        // RequiredHeaders list are collapsed before the superset test.
        var candidateRequired = new HashSet<string>(candidate.RequiredHeaders, StringComparer.OrdinalIgnoreCase);
        var rivalRequired = new HashSet<string>(rival.RequiredHeaders, StringComparer.OrdinalIgnoreCase);
        // Equal sets give false, so two presets with the same required headers both survive and
        // are left to the identity check in Match.
        return candidateRequired.IsProperSupersetOf(rivalRequired);
    }

    /// <summary>
    /// Reduces a preset, as applied to these uploaded headers, to one string covering everything
    /// that changes how rows are imported. Presets with equal strings are interchangeable for that
    /// file, which is what lets Match return the first of several. Name, Description,
    /// RequiredHeaders and UrlPatterns are left out, because they affect only matching.
    /// </summary>
    internal static string ImportContractIdentity(ImportPreset preset, string[] uploadedHeaders)
    {
        // Trims, lower-cases and sorts list values so that case and listing order do not make
        // otherwise equal presets look different.
        static string NormalizedList(string[] values) =>
            string.Join(",", values.Select(value => value.Trim().ToLowerInvariant()).OrderBy(value => value, StringComparer.Ordinal));

        // The parts are joined with ASCII control characters: unit separator between top-level
        // fields, record separator between list items, group separator inside a filter, and file
        // separator between value labels. Keeping these nesting levels apart prevents neighbouring
        // values from running together. A null contract version or filter label joins as an empty
        // string.
        return string.Join("\u001F",
            preset.MoneyNormalizationContractVersion,
            preset.AmountDirectionHeader.Trim().ToLowerInvariant(),
            NormalizedList(preset.OutflowDirectionValues),
            NormalizedList(preset.InflowDirectionValues),
            preset.AmountSignUnconfirmed ? "sign-unconfirmed" : "sign-confirmed",
            preset.TargetType,
            preset.RowsAreAccountActivity ? "account-activity" : "household-cash-flow",
            preset.DateFormat,
            string.Join('\u001E', preset.BuildMapping(uploadedHeaders)),
            string.Join('\u001E', preset.RowFilters.Select(filter => string.Join('\u001D',
                filter.Header.Trim().ToLowerInvariant(),
                filter.KeepOnlyListed ? "keep-only" : "leave-out",
                NormalizedList(filter.Values),
                filter.Label ?? "",
                string.Join('\u001C', filter.ValueLabels.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kv => kv.Key.ToLowerInvariant() + "=" + kv.Value))))),
            preset.TransferCounterpartHeader.Trim().ToLowerInvariant(),
            preset.TransferTypeHeader.Trim().ToLowerInvariant(),
            NormalizedList(preset.TransferTypeValues));
    }

    /// <summary>Builds a column mapping array (one entry per uploaded header) for this
    /// preset: CSV field labels for recognized columns, "(ignore)"
    /// for the rest — ready for <see cref="ImportExecutionExtensions.ApplyCsvMapping"/>.</summary>
    public static string[] BuildMapping(this ImportPreset preset, string[] uploadedHeaders)
    {
        // One slot per uploaded column, including duplicates and blanks, so index i of the result
        // always describes column i of the file.
        var mapping = new string[uploadedHeaders.Length];
        for (var i = 0; i < uploadedHeaders.Length; i++)
        {
            // Null or padded headers are normalized the same way as in Match before lookup. Lookup
            // is case-insensitive through the comparer each MappingByHeader is built with.
            var header = uploadedHeaders[i]?.Trim() ?? "";
            // Headers the preset does not know become "(ignore)". For example, uploaded ["Date ",
            // "Foo"] with the first entry in All gives ["Date", "(ignore)"]. Duplicate headers
            // each receive the same field.
            mapping[i] = preset.MappingByHeader.TryGetValue(header, out var field) ? field : "(ignore)";
        }
        // The result depends on the uploaded header order, which is why ImportContractIdentity and
        // AmountContract treat the same fields in different columns as different.
        return mapping;
    }

    /// <summary>Whether this preset's mapping would route transaction rows to an
    /// account via an "Account" column.</summary>
    public static bool RequiresReviewedAccountRouting(this ImportPreset preset, string[] uploadedHeaders)
    {
        // Holdings and mileage presets never route rows to accounts this way, even when they map
        // an "Account" header to a field.
        if (!string.Equals(preset.TargetType, "transactions", StringComparison.Ordinal)) return false;
        // The result depends on the actual file, not just the preset. An entry that maps an
        // optional "Account" header returns true only if the uploaded file contains that column.
        return preset.BuildMapping(uploadedHeaders).Any(field => string.Equals(field, "Account", StringComparison.Ordinal));
    }
}
