/*
 * Helper members of the data service for parity imports and reports. They build normalized string
 * keys for mileage trips, trades and merchant names, so that matching records compare equal. They
 * also trim and length-cap text, optionally redacting tax identifiers first. During a Simplifi
 * history import, each incoming account name is resolved to an account id, creating an account
 * when nothing matches. Client and narrative helpers read and update parity state passed by ref.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using ZenviVia.Models.Finance;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ClosedXML.Excel;

#pragma warning disable CA1866
namespace ZenviVia.Services;
public partial class DataService
{
    public record AutoResolveResult(int StubsResolved, int TransactionsRePointed, List<string> ResolvedNames);

    public partial record SeedCategory(string Name, bool IsIncome);

    private sealed record BusinessSqliteReadSnapshotCacheKey(string SqliteStamp, string FlatStamp);

    private sealed record BusinessSqliteReadSnapshotCache(
        BusinessSqliteReadSnapshotCacheKey Key,
        BusinessSqliteSnapshot Snapshot,
        BusinessSqliteReadSourceStatus Status);

    private sealed record InvoiceProfileParityDto(
        string? BusinessName,
        string? Details,
        string? PaymentInstructions,
        string? CurrencySymbol,
        string? LogoFileName,
        string? AccentColor,
        string? NumberPrefix,
        string? PageSize,
        int NextInvoiceNumber,
        int NextEstimateNumber);

    /// <summary>
    /// Null start or end text becomes empty, and place names are trimmed and lowercased. Miles keep
    /// one decimal, so 12.34 miles becomes "12.3" and trips differing only below that precision
    /// share a key.
    /// </summary>
    internal static string MileageTripKey(string date, decimal miles, string start, string end)
        => $"{date}|{miles.ToString("0.0", CultureInfo.InvariantCulture)}|{(start ?? "").Trim().ToLowerInvariant()}|{(end ?? "").Trim().ToLowerInvariant()}";

    internal static string ReadinessStatusLabel(ScheduleCTaxReadinessStatus status) => status switch
    {
        ScheduleCTaxReadinessStatus.Ready => "READY WITHIN SUPPORTED SCOPE",
        ScheduleCTaxReadinessStatus.PreparerReview => "PREPARER REVIEW REQUIRED",
        ScheduleCTaxReadinessStatus.NeedsWork => "OWNER INPUT REQUIRED",
        _ => "NOT STARTED"
    };

    /// <summary>
    /// The label is HTML-encoded. The value uses the current culture's currency format with no
    /// decimals.
    /// </summary>
    internal static void AppendMoneyRow(StringBuilder sb, string label, decimal value, bool total = false)
        => sb.AppendLine($"<tr{(total ? " class=\"total\"" : "")}><td>{WebUtility.HtmlEncode(label)}</td><td class=\"{(total ? "num total" : "num")}\">{value:C0}</td></tr>");

    private static void AddParityClient(string id, string name, string details, DateTime created, DateTime updated, ref JsonInvoiceParityState state)
    {
        var displayName = CleanParityString(name);
        var key = InvoiceService.NormalizeClientKey(displayName);
        // Names that normalize to a blank key are dropped without adding a client.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // The first client stored under a key is kept. A later duplicate only fills in Details
        // when the stored client has none.
        if (state.clientsByKey.TryGetValue(key, out var existing))
        {
            if (string.IsNullOrWhiteSpace(existing.Details) && !string.IsNullOrWhiteSpace(details))
            {
                existing.Details = details;
            }

            return;
        }

        state.clientsByKey[key] = new InvoiceClient
        {
            Id = CanonicalClientParityId(displayName, id),
            Name = displayName,
            Details = details ?? "",
            CreatedAtUtc = created,
            UpdatedAtUtc = updated
        };
    }

    internal static string MerchantFuzzyKey(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        // Example: "AMAZON.COM #1234 STORE 55 12/05 WA" is lowercased, the date, "#1234" and
        // "store 55" are removed, and the trailing two-letter "wa" is stripped. The dot becomes a
        // space, which yields "amazon com". Only the first two tokens of three or more letters are
        // kept.
        var toks = Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                Regex.Replace(
                                    Regex.Replace(s.ToLowerInvariant(), @"\b\d{1,2}[/-]\d{1,2}([/-]\d{2,4})?\b", " "),
                                    @"#\d+", " "),
                                @"\bstore\s*\d+\b", " "),
                            @"\b\d{4,}\b", " "),
                        @"\b[a-z]{2}\b$", ""),
                    @"\b(payment|pmt|inc|llc|corp|ltd|co|recurring|autopay|online|web|electronic|deposit|transfer|conf|mobile|epay|chrg|debit)\b", " "),
                @"[^a-z\s]", " "),
            @"\s+", " ").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 3).Take(2);
        return string.Join(" ", toks);
    }

    internal static string NormalizePercent(string s)
    {
        // Example: "12 %" trims to "12" and returns "12%". Input that is only spaces and percent
        // signs returns "".
        s = (s ?? "").Trim().TrimEnd('%').Trim();
        return !string.IsNullOrWhiteSpace(s) ? s + "%" : "";
    }

    internal static bool IsPackageFile(string name)
    {
        // Only the last extension counts, compared case-insensitively, so "a.tar.CSV" matches.
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext == ".csv" || ext == ".md" || ext == ".txt" || ext == ".json" || ext == ".png";
    }

    internal static bool IsArchiveEntryFile(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".csv" or ".md" or ".txt" or ".json" or ".png";
    }

    /// <summary>
    /// The ticker is uppercased. Shares keep up to six decimals with trailing zeros dropped, so
    /// 10.50 becomes "10.5". Price is fixed at four decimals, so 3.1 becomes "3.1000".
    /// </summary>
    internal static string TradeKey(string ticker, DateTime date, decimal shares, decimal price)
        => $"{(ticker ?? "").Trim().ToUpperInvariant()}|{date:yyyy-MM-dd}|{shares.ToString("0.######", CultureInfo.InvariantCulture)}|{price.ToString("0.0000", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The choice depends only on the seed plus the slot, so the same state and slot always pick
    /// the same option.
    /// </summary>
    private static string PickOption(int slot, string[] options, ref JsonMomentumNarrativeState state) => options[Mod(state.seed + slot, options.Length)];

    private static string PhraseSignal(MomentumSignal s, int slot, ref JsonMomentumNarrativeState state) => PhraseFact(s, state.seed + slot);

    private static string PickPhrase(string[] o, ref MoneyDatabaseParityState state) => o[Mod(state.seed, o.Length)];

    /// <summary>
    /// Matching is exact and case-sensitive. Any unlisted Simplifi type maps to "Reference".
    /// </summary>
    internal static string MapSimplifiAccountType(string simplifiType) => simplifiType switch
    {
        "Cash & Checking" => "Liquid",
        "Savings" => "Liquid",
        "Brokerage" => "Liquid",
        "Retirement" => "Retirement",
        "Other Investments" => "Retirement",
        "Real Estate" => "Real Estate",
        "Home Loan" => "Loan",
        "Other Liabilities" => "Loan",
        "Credit Cards" => "Credit Card",
        _ => "Reference"
    };

    /// <summary>
    /// Lookup order is: exact name, then a standalone four-digit number in the name, then a unique
    /// fuzzy name match. A new account is created only when all three fail.
    /// </summary>
    private int ResolveSimplifiAccountId(string simplifiName, string simplifiType, ref SimplifiIngestParityState state)
    {
        if (state.byNameExact.TryGetValue(simplifiName, out var exactId))
        {
            return exactId;
        }

        // The lookarounds reject longer digit runs, so "Card 1234" matches "1234" but "12345" does
        // not. Only the first such group is used.
        var m = Regex.Match(simplifiName, @"(?<![0-9])\d{4}(?![0-9])");
        if (m.Success && state.byLast4.TryGetValue(m.Value, out var lastFourId))
        {
            return lastFourId;
        }

        var matched = AccountNameMatcher.TryFindUniqueMatch(simplifiName, state.nameCandidates);
        if (matched.HasValue)
        {
            return matched.Value;
        }

        var newId = CreateAccount(simplifiName, MapSimplifiAccountType(simplifiType), "(from Simplifi history)", "", "", m.Success ? m.Value : "",
            $"Auto-created from Simplifi per-account history backfill. Type bucket: {simplifiType}.", true);
        // The account list is reloaded, and the new name is registered in the exact-name and
        // candidate lookups. Later rows with the same name then resolve to this id instead of
        // creating another account.
        state.accounts = LoadAccounts();
        state.byNameExact[simplifiName] = newId;
        state.nameCandidates.Add((newId, simplifiName));
        return newId;
    }

    internal static string NormalizeOrganizerAnswer(string? value, params string[] allowed)
        => TaxOrganizerAnswer.Normalize(value, allowed);

    // Cap a free-text value to a maximum length.
    internal static string CapText(string? value, int max)
    {
        // Null becomes empty, and trimming happens before the cap, so leading and trailing spaces
        // do not count toward max.
        var t = (value ?? "").Trim();
        return t.Length <= max ? t : t[..max];
    }

    internal static string RedactAndCap(string? value, int length)
    {
        // Redaction runs before the cap, so the length limit applies to the redacted text.
        var t = RedactTaxIdentifiers((value ?? "").Trim());
        return t.Length <= length ? t : t[..length];
    }

    internal static string RedactAndCapDetail(string? value, int length)
    {
        // Same steps as RedactAndCap: trim, redact identifiers, then cut to length.
        var t = RedactTaxIdentifiers((value ?? "").Trim());
        return t.Length <= length ? t : t[..length];
    }

    // Trim and length-cap user text, without identifier redaction.
    internal static string CapNoteText(string? value, int length)
    {
        // Null becomes empty, and the length check applies to the trimmed text.
        var t = (value ?? "").Trim();
        return t.Length <= length ? t : t[..length];
    }
}
#pragma warning restore CA1866
