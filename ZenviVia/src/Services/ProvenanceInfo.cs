namespace ZenviVia.Services;

/// <summary>
/// One line of an itemized provenance breakdown — e.g. one account contributing to a
/// bucket total. Amounts are decimal-precise.
/// </summary>
public sealed record ProvenanceRow
{
    /// <summary>
    /// Because these are required, every object initializer must set Label and Amount, or it will
    /// not compile.
    /// </summary>
    public required string Label { get; init; }
    /// <summary>
    /// Decimal adds base-10 amounts exactly, so row totals do not drift: 0.10 + 0.20 gives 0.30.
    /// </summary>
    public required decimal Amount { get; init; }

    /// <summary>Optional per-row as-of date when a single row's recency differs from provenance.AsOf.</summary>
    public DateTime? AsOf { get; init; }
}

/// <summary>
/// The inspectable-source record behind a (value, provenance) pair: the kind of source,
/// its summary sentence, as-of date, staleness, demo status, assumptions, tax-law tag and
/// the itemized rows a total was built from.
/// </summary>
public sealed record ProvenanceInfo
{
    /// <summary>
    /// Label is computed from Kind on every read, so a with-expression that changes Kind also
    /// changes the badge text. Record equality compares Assumptions and Rows by list reference, so
    /// equal contents in separate lists compare unequal.
    /// </summary>
    public required ProvenanceKind Kind { get; init; }

    /// <summary>
    /// The human-readable summary line for this provenance, present regardless of whether
    /// Rows/Assumptions/TaxYearLaw/DepthNote are populated.
    /// </summary>
    public required string Detail { get; init; }

    /// <summary>The as-of date the value reflects; null when unknown or purely-forward-looking (a projection).</summary>
    public DateTime? AsOf { get; init; }

    /// <summary>True when the value is known to be stale.</summary>
    public bool IsStale { get; init; }

    /// <summary>True when the value comes from demo data.</summary>
    public bool IsDemo { get; init; }

    /// <summary>
    /// Plain-language staleness verdict supplied by the object behind this value — null when
    /// this value isn't a known-stale substitute.
    /// </summary>
    public string? StaleHint { get; init; }

    /// <summary>
    /// Assumptions a projection (or any as-of-dated derivation) ran under. Empty for values
    /// that aren't forward-looking.
    /// </summary>
    public IReadOnlyList<string> Assumptions { get; init; } = [];

    /// <summary>
    /// The law/constant version a tax run used, or null for non-tax values.
    /// </summary>
    public string? TaxYearLaw { get; init; }

    /// <summary>Optional provenance-depth note — null when not applicable.</summary>
    public string? DepthNote { get; init; }

    /// <summary>The itemized source rows (one per account/document/etc.) a total was built from; empty when not item-by-item.</summary>
    public IReadOnlyList<ProvenanceRow> Rows { get; init; } = [];

    /// <summary>
    /// The small inline badge text shown alongside the value — always the canonical
    /// <see cref="ProvenanceBadge.LabelFor"/> output for this object's Kind, so the badge text
    /// can never drift from the Kind it claims to describe.
    /// </summary>
    public string Label => ProvenanceBadge.LabelFor(Kind);
}
