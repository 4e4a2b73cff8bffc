namespace ZenviVia.Services;

/// <summary>
/// The small round marker drawn next to a transaction: merchant initials for
/// ordinary rows (the chosen register look — "Close — initials only"), or a
/// categorical glyph when a row has no usable merchant text.
///
/// Hue encodes what the money is doing (income / bills / transfer / flexible
/// spending) while the letters carry *which* merchant, so two rows in the same
/// category stay visually distinct. The flow class and label travel with the
/// value object and the marker pairs color with a shape and an accessible label
/// — color never carries meaning alone.
///
/// Pure: no IO, no clock — it shapes strings from inputs the caller has already
/// classified. The view composes these into `<span class="tx-avatar …">`
/// markers; this type never emits markup itself so the markup stays a view
/// concern.
/// </summary>
public sealed record TransactionAvatar
{
    /// <summary>What the money is doing — drives the marker's hue.</summary>
    public required FlowType Flow { get; init; }

    /// <summary>
    /// Merchant initials (e.g. "SO" for "Shell Oil"). Empty when no usable
    /// merchant text was supplied; the view then renders <see cref="Glyph"/> instead.
    /// </summary>
    public required string Initials { get; init; }

    /// <summary>
    /// Categorical fallback glyph name ("transfer", "income", "interest",
    /// "fee", "generic") used only when <see cref="Initials"/> is empty. Empty
    /// when initials are present — exactly one of the two drives the marker.
    /// </summary>
    public required string Glyph { get; init; }

    /// <summary>True when the marker shows a glyph rather than initials.</summary>
    public bool UsesGlyph => Initials.Length == 0;

    /// <summary>CSS modifier for the flow hue — <c>income|bills|transfer|flexible</c>.</summary>
    public string FlowClass => Flow switch
    {
        FlowType.Income   => "income",
        FlowType.Bills    => "bills",
        FlowType.Transfer => "transfer",
        _                 => "flexible",
    };

    /// <summary>Short, human flow label — paired with color for the <c>title</c>/<c>aria-label</c>.</summary>
    public string FlowLabel => Flow switch
    {
        FlowType.Income   => "Income",
        FlowType.Bills    => "Bill",
        FlowType.Transfer => "Transfer",
        _                 => "Flexible spending",
    };

    /// <summary>Accessible name for the swatch: "&lt;flow&gt; transaction marker" — names the flow if the letters can't be read.</summary>
    public string AccessibleLabel => FlowLabel + " transaction marker";
}

/// <summary>
/// Builds <see cref="TransactionAvatar"/> values for the register — the pure
/// core behind the merchant avatars.
///
/// Two responsibilities, both string-in/value-out:
///   1. <b>Classify</b> a transaction's flow from row flags the register already
///      computed: transfer first, then income, then bills, otherwise flexible
///      spending.
///   2. <b>Derive</b> initials from a merchant string, skipping common noise
///      words ("the", "pos", "co", "inc"…) and taking the first letter of each
///      of the first two remaining words — so "SHELL OIL 57442532000" reads
///      "SO". Digits are dropped entirely (never part of initials), and a
///      single-word merchant yields one letter. An empty/whitespace merchant
///      returns empty initials so the caller falls back to the categorical glyph.
/// </summary>
public static class TransactionAvatars
{
    /// <summary>
    /// Noise words skipped when picking initials — generic payment/entity
    /// boilerplate that carries no merchant identity. Compared case-insensitively
    /// (an extracted word may start with a capital, e.g. "Inc").
    /// </summary>
    private static readonly HashSet<string> NoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "THE", "AND", "OF", "POS", "ACH", "SQ", "TST", "INC", "LLC", "CO",
    };

    /// <summary>
    /// Classify a transaction's <see cref="FlowType"/> from the facts the register
    /// row already has: transfer wins, then income, then bills; anything else is
    /// flexible spending.
    /// </summary>
    public static FlowType Classify(bool isTransfer, bool isIncome, bool isBill)
    {
        // Checked in this order, so a row flagged as transfer, income and bill at once classifies
        // as Transfer, and income outranks bills.
        if (isTransfer) return FlowType.Transfer;
        if (isIncome) return FlowType.Income;
        if (isBill) return FlowType.Bills;
        return FlowType.Flexible;
    }

    /// <summary>
    /// Classify directly from the raw inputs — category name + transfer group
    /// plus the income/bill flags.
    /// </summary>
    public static FlowType ClassifyFrom(string? categoryName, string? transferGroupId,
                                        bool isIncome, bool isBill) =>
        Classify(TransactionRegisterFilter.IsTransferLike(categoryName, transferGroupId),
                 isIncome, isBill);

    /// <summary>
    /// Derive merchant initials, or empty when nothing usable remains.
    ///
    /// Splits the merchant on whitespace and common punctuation ("*", "#", "-",
    /// "/", "."…, parens, quotes), drops digits and noise words, and takes the
    /// uppercased first letter of each of the first two remaining words. Digits
    /// are dropped rather than kept (a bank reference like "57442532000" is never
    /// part of initials). A single-word merchant yields one letter.
    /// </summary>
    public static string Initials(string? merchant)
    {
        // Null, empty and whitespace-only merchants return "" here, which sends For to the glyph
        // fallback.
        if (string.IsNullOrWhiteSpace(merchant)) return "";

        // Words -> letters only (drop digits/symbols inside a word so "57442532000"
        // contributes nothing and "MK4LL10" yields "MKLL").
        var letters = merchant
            .Split([' ', '\t', '-', '_', '/', '.', ',', '*', '#', '\'', '"', '(', ')'],
                   StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetter).ToArray()))
            .Where(w => w.Length > 0)
            .Where(w => !NoiseWords.Contains(w))
            .ToList();

        // Every token was digits, punctuation or a noise word, e.g. "POS 1234" or "The Co". Empty
        // initials make the caller show a glyph.
        if (letters.Count == 0) return "";

        // Two-or-more words: the first letter of each of the first two words
        // ("SHELL OIL" -> SO, "Amazon Prime" -> AP).
        if (letters.Count >= 2)
        {
            // letters[0][0] cannot throw because zero-length words were filtered out above. Words
            // after the second are ignored, so "Whole Foods Market" reads "WF".
            char a = char.ToUpperInvariant(letters[0][0]);
            char b = char.ToUpperInvariant(letters[1][0]);
            return string.Concat(a, b);
        }

        // A single word — its first letter ("Walgreens #4321" -> W).
        char c = char.ToUpperInvariant(letters[0][0]);
        // ToUpperInvariant keeps the result independent of the current culture, e.g. "ikea" ->
        // "I".
        return c.ToString();
    }

    /// <summary>
    /// Choose a categorical glyph for a row that has no usable merchant initials.
    /// Names-only (never emits markup) so the caller chooses how to draw.
    /// </summary>
    public static string GlyphFor(FlowType flow, string? hint = null)
    {
        // Hint checks run before the flow switch and use substring matching. Any hint containing
        // "dividend" gets "interest" even on a Bills row, and "interest" wins over "fee" when a
        // hint holds both.
        string h = (hint ?? "").ToLowerInvariant();
        if (h.Contains("interest") || h.Contains("dividend")) return "interest";
        if (h.Contains("fee") || h.Contains("charge")) return "fee";
        // Bills and Flexible share the "generic" glyph; only the flow hue tells them apart.
        return flow switch
        {
            FlowType.Income => "income",
            FlowType.Transfer => "transfer",
            _ => "generic",
        };
    }

    /// <summary>
    /// Icon name for a glyph key from <see cref="GlyphFor"/>; unknown keys fall
    /// back to the generic tag icon.
    /// </summary>
    public static string GlyphIcon(string? glyphKey) => glyphKey switch
    {
        "transfer" => "arrows-left-right", // ⇄ — moving money between accounts
        "income"   => "cash",              // money in
        "interest" => "coin",              // interest or dividend
        "fee"      => "receipt",           // bank fee or charge
        _          => "tag",               // generic fallback
    };

    /// <summary>
    /// Build the complete marker for a merchant + flow: initials when the
    /// merchant yields any, otherwise the categorical glyph. <paramref name="glyphHint"/>
    /// (e.g. the merchant or category name) steers the fallback glyph only.
    /// </summary>
    public static TransactionAvatar For(string? merchant, FlowType flow, string? glyphHint = null)
    {
        // Initials are computed once and reused for the Glyph decision, so the two fields never
        // disagree about which one drives the marker.
        string initials = Initials(merchant);
        return new TransactionAvatar
        {
            Flow = flow,
            Initials = initials,
            // Exactly one of initials/glyph is populated — a glyph only matters
            // when there are no initials to show.
            Glyph = initials.Length == 0 ? GlyphFor(flow, glyphHint) : "",
        };
    }

    /// <summary>
    /// Convenience: classify the flow from the raw row inputs, then build. Lets
    /// a caller go from a transaction row straight to its marker in one call.
    /// </summary>
    public static TransactionAvatar From(string? merchant, string? categoryName = null,
                                         string? transferGroupId = null,
                                         bool isIncome = false, bool isBill = false)
    {
        // The merchant also serves as the glyph hint. It is consulted only when Initials finds no
        // usable letters.
        FlowType flow = ClassifyFrom(categoryName, transferGroupId, isIncome, isBill);
        return For(merchant, flow, merchant);
    }
}

/// <summary>Which money flow a transaction belongs to, for its avatar's hue and label.</summary>
public enum FlowType
{
    Flexible,
    Income,
    Bills,
    Transfer,
}
