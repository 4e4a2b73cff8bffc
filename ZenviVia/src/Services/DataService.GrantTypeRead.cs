namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Reads an imported grant-type cell the way the equity workbook import names types: the enum
    /// names, then "RSU"/"restricted", "ESPP"/"purchase", "ISO"/"incentive", "NSO"/"NQSO"/
    /// "non-qualified". A label matching none of them is read as an option (NSO) when the row
    /// carries a strike price and as an RSU otherwise, and the warning says which was assumed.
    /// </summary>
    public static (EquityGrantType Type, string? Warning) ClassifyGrantType(string? text, decimal? strike)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return (strike is > 0 ? EquityGrantType.Nso : EquityGrantType.Rsu, null);
        if (Enum.TryParse(raw, ignoreCase: true, out EquityGrantType parsed))
            return (parsed, null);
        var u = raw.ToUpperInvariant();
        if (u.Contains("RSU") || u.Contains("RESTRICTED")) return (EquityGrantType.Rsu, null);
        if (u.Contains("ESPP") || u.Contains("PURCHASE")) return (EquityGrantType.Espp, null);
        if (u.Contains("ISO") || u.Contains("INCENTIVE")) return (EquityGrantType.Iso, null);
        if (u.Contains("NSO") || u.Contains("NQSO") || u.Contains("NONQUAL") || u.Contains("NON-QUAL"))
            return (EquityGrantType.Nso, null);
        return strike is > 0
            ? (EquityGrantType.Nso, $"grant type \"{raw}\" isn't one BrimeMex knows; it has a strike price, so it was read as a non-qualified option (NSO).")
            : (EquityGrantType.Rsu, $"grant type \"{raw}\" isn't one BrimeMex knows; it was read as an RSU.");
    }
}
