namespace ZenviVia.Services;

/// <summary>
/// Builds the small provenance badges shown next to values: the canonical badge text for a
/// <see cref="ProvenanceKind"/>, derived-value provenance records, and the tie-out source class
/// of a saved balance entry.
/// </summary>
public static partial class ProvenanceBadge
{
    /// <summary>The canonical inline badge text for a kind of source.</summary>
    public static string LabelFor(ProvenanceKind kind) => kind switch
    {
        ProvenanceKind.Manual => "Entered",
        ProvenanceKind.Imported => "Imported",
        ProvenanceKind.Derived => "Derived",
        ProvenanceKind.Modeled => "Modeled",
        ProvenanceKind.Estimated => "Estimated",
        ProvenanceKind.Local => "On this computer",
        ProvenanceKind.Computed => "Computed",
        _ => kind.ToString()
    };

    /// <summary>
    /// Provenance for a value derived from other records, as of <paramref name="asOf"/>.
    /// </summary>
    public static ProvenanceInfo ForDerived(string detail, DateTime? asOf, DateTime today, bool isDemo) => new()
    {
        Kind = ProvenanceKind.Derived,
        Detail = detail,
        // A date after today cannot be a reading's as-of date, so it is clamped to today.
        AsOf = asOf is { } a && a.Date > today.Date ? today.Date : asOf,
        IsDemo = isDemo
    };

    /// <summary>
    /// Classifies a saved balance entry's source text for the net-worth tie-out:
    /// "auto" (carried forward), "imported" (a file, extension or connection) or "manual".
    /// </summary>
    public static string ClassifySource(string? entrySource)
    {
        var s = (entrySource ?? "").Trim();
        if (s.Length == 0) return "manual";
        if (s.Contains("carry-forward", StringComparison.OrdinalIgnoreCase)
            || s.Equals("auto", StringComparison.OrdinalIgnoreCase)) return "auto";
        if (s.Equals(AccountSourceKinds.Manual, StringComparison.OrdinalIgnoreCase)) return "manual";
        string[] importedWords = ["csv", "ofx", "qfx", "qif", "import", "statement",
            AccountSourceKinds.File, AccountSourceKinds.Extension, AccountSourceKinds.Connected, AccountSourceKinds.DeviceStore];
        return importedWords.Any(w => s.Contains(w, StringComparison.OrdinalIgnoreCase)) ? "imported" : "manual";
    }
}
