using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>
/// A bank's OFX or QFX download that cannot be imported, with the sentence the page shows for it.
/// </summary>
public sealed class OfxStatementParseException : Exception
{
    public string PublicMessage { get; }

    public OfxStatementParseException(string publicMessage) : base(publicMessage) => PublicMessage = publicMessage;
}

/// <summary>
/// One parsed OFX/QFX statement: its transactions as rows of
/// [ISO date, invariant signed amount, payee, memo, OFX transaction type], a stable identity per
/// row, and the account the file says it describes.
/// </summary>
public sealed class OfxStatement
{
    public List<string[]> Rows { get; init; } = new();
    public string[] SourceRowIdentities { get; init; } = Array.Empty<string>();
    public int ZeroAmountRowsLeftOut { get; init; }
    /// <summary>"checking", "savings", "credit card", ... as the file's account block names it.</summary>
    public string AccountKind { get; init; } = "";
    public string AccountLast4 { get; init; } = "";
    public string Currency { get; init; } = "";
    /// <summary>True when the file names its account, so the import can bind it to the destination.</summary>
    public bool BindIdentityToDestinationAccount { get; init; }
    /// <summary>Lowercase SHA-256 hex of the file's account identity; empty when it names none.</summary>
    public string SourceAccountBindingKey { get; init; } = "";
    /// <summary>Lowercase SHA-256 hex of the file's institution identity; empty when it names none.</summary>
    public string SourceInstitutionBindingKey { get; init; } = "";
}

/// <summary>
/// Reads OFX 1.x (SGML, closing tags optional) and OFX 2.x (XML) bank and credit-card statements.
/// Only the statement transactions and the account block are read; nothing else in the file is used.
/// </summary>
public static class OfxStatementParser
{
    private const int MaxTransactions = 50_000;

    private static readonly Regex TransactionBlock = new(@"<STMTTRN>(.*?)(?:</STMTTRN>|(?=<STMTTRN>)|(?=</BANKTRANLIST>))",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static OfxStatement Parse(byte[] bytes)
    {
        var text = Encoding.UTF8.GetString(bytes);
        if (text.IndexOf("<OFX>", StringComparison.OrdinalIgnoreCase) < 0)
            throw new OfxStatementParseException("That file isn't an OFX or QFX statement. Download the statement again from your bank as OFX, QFX or CSV.");

        // The import binds one file to one account, so a file holding several accounts' statements is refused
        // rather than read as the first account's.
        if (Regex.Matches(text, @"<(?:BANK|CC|INV)ACCTFROM>.*?<ACCTID>\s*([^<\r\n]*)", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Select(m => m.Groups[1].Value.Trim()).Distinct().Count() > 1)
            throw new OfxStatementParseException("This file holds statements for more than one account. Download each account's statement from your bank as its own file.");

        bool creditCard = text.IndexOf("<CCACCTFROM>", StringComparison.OrdinalIgnoreCase) >= 0;
        string bankId = Tag(text, "BANKID");
        string accountId = Tag(text, "ACCTID");
        string accountType = Tag(text, "ACCTTYPE");
        string institution = Tag(text, "FID") is { Length: > 0 } fid ? fid : Tag(text, "ORG");
        string currency = Tag(text, "CURDEF").ToUpperInvariant();

        var rows = new List<string[]>();
        var identities = new List<string>();
        int zeroAmount = 0;
        foreach (Match block in TransactionBlock.Matches(text))
        {
            if (rows.Count >= MaxTransactions)
                throw new OfxStatementParseException($"This statement has more than {MaxTransactions:N0} transactions — over the import limit. Download a shorter date range.");
            var body = block.Groups[1].Value;
            var posted = ParseOfxDate(Tag(body, "DTPOSTED"));
            if (posted is null
                || !decimal.TryParse(Tag(body, "TRNAMT").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                throw new OfxStatementParseException("A transaction in this statement has no readable date or amount, so nothing was imported. Download the statement again from your bank.");
            if (amount == 0m)
            {
                zeroAmount++;
                continue;
            }
            string name = Tag(body, "NAME") is { Length: > 0 } n ? n : Tag(body, "PAYEE");
            string memo = Tag(body, "MEMO");
            string type = Tag(body, "TRNTYPE");
            string fitId = Tag(body, "FITID");
            rows.Add(new[]
            {
                posted.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                amount.ToString(CultureInfo.InvariantCulture),
                name,
                memo,
                type,
            });
            // The bank's own transaction id names the row; without one, the row's content and its
            // position stand in.
            identities.Add("ofx:" + Hash("ofx-row-v1", accountId, fitId.Length > 0 ? fitId
                : string.Join("|", rows[^1]) + "|" + rows.Count.ToString(CultureInfo.InvariantCulture)));
        }

        if (rows.Count == 0 && zeroAmount == 0)
            throw new OfxStatementParseException("This statement has no transactions to import.");

        string digits = new(accountId.Where(char.IsAsciiDigit).ToArray());
        return new OfxStatement
        {
            Rows = rows,
            SourceRowIdentities = identities.ToArray(),
            ZeroAmountRowsLeftOut = zeroAmount,
            AccountKind = creditCard ? "credit card" : accountType.Length > 0 ? accountType.ToLowerInvariant() : "account",
            AccountLast4 = digits.Length >= 4 ? digits[^4..] : digits,
            Currency = currency,
            BindIdentityToDestinationAccount = accountId.Length > 0,
            SourceAccountBindingKey = accountId.Length > 0 ? Hash("ofx-account-v1", creditCard ? "cc" : bankId, accountId) : "",
            SourceInstitutionBindingKey = institution.Length > 0 ? Hash("ofx-institution-v1", institution) : "",
        };
    }

    /// <summary>The value of the first &lt;TAG&gt; in the text, up to the next tag or line end.</summary>
    private static string Tag(string text, string tag)
    {
        var match = Regex.Match(text, "<" + tag + @">\s*([^<\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : "";
    }

    /// <summary>An OFX date (YYYYMMDD, optionally followed by time and zone) as a calendar day.</summary>
    private static DateTime? ParseOfxDate(string value) =>
        value.Length >= 8 && DateTime.TryParseExact(value[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    private static string Hash(params string[] parts) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0', parts)))).ToLowerInvariant();
}
