using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The shared shape of a floor's room opener — the banner every ledger
/// floor's live page opens with: its floor tab strip, a supporting
/// paragraph, and the spacious instrument carries the before / now /
/// after BrimeMex phrase that names where the room stands. <see cref="Path" /> is
/// that phrase, or null where a floor has no BrimeMex sentence to speak (the Home
/// room: the one that opens the ledger has no before / after read, and a
/// corner of the room would say nothing) — where null, the phrase's island
/// is omitted while its slot stays, so the reel still snaps to lit and the
/// June-shaped page above does not shorten or move. Each floor keeps naming
/// its own phrase's slots — the reels do
/// not travel between floors — and <see cref="PathIdSuffix" /> keeps the
/// root ids unique beside them.
///
/// Every floor also renders <see cref="Read" />: one prepared supporting paragraph
/// in the floor's own metric color, with room-number keywords sent into the
/// same-tabular-nums family the room already uses. Rebuilding the sentence keeps
/// that emphasis wrapped once instead of splitting one metric across markup
/// boundaries. Its copy is composed beside each page's March-shaped partial;
/// a partial with no prepared sentence (Home) omits the banner line rather
/// than inventing copy the room keeps next to its rest.
/// </summary>
public sealed record LedgerRoomRead(string Sentence, IReadOnlyList<LedgerRoomReadPart> Parts)
{
    /// <summary>
    /// No supporting sentence. Returned as a dedicated value rather than a
    /// null <see cref="RoomOpenerModel.Read" />, so callers never need a null
    /// check before asking for <see cref="HasSentence" />.
    /// </summary>
    public static LedgerRoomRead Empty { get; } = new(string.Empty, Array.Empty<LedgerRoomReadPart>());

    /// <summary>
    /// True when there is a supporting sentence to show.
    /// </summary>
    public bool HasSentence => !string.IsNullOrWhiteSpace(Sentence);

    /// <summary>
    /// Render the supporting sentence as HTML, wrapping keyword parts in
    /// the floor's metric class. Each floor owns its own class name; the value
    /// is HTML-encoded because it lands in a Razor view's output stream.
    /// </summary>
    /// <param name="metricClass">The floor's metric class, e.g. "phrase__amount".</param>
    /// <returns>HTML with keywords wrapped in the metric class.</returns>
    public string ToHtml(string metricClass)
    {
        // Initial capacity is only a sizing hint: the sentence length plus 32 characters per part
        // for span markup. A 40-character sentence in 3 parts starts at 136, and the builder grows
        // past that if needed.
        var builder = new System.Text.StringBuilder(Sentence.Length + Parts.Count * 32);
        // The HTML is assembled from Parts alone, in order. Sentence itself is never written out
        // here.
        foreach (var part in Parts)
        {
            // Every part is encoded, metric or not, so a "<" in authored text comes out as "&lt;"
            // rather than as markup.
            var encoded = System.Net.WebUtility.HtmlEncode(part.Text);
            // A metric part gets exactly one span, so one figure is never split across several
            // spans.
            if (part.IsMetric)
            {
                // The class name is encoded as well because it sits inside a double-quoted
                // attribute, where an unescaped quote would end the attribute early.
                _ = builder.Append("<span class=\"")
                    .Append(System.Net.WebUtility.HtmlEncode(metricClass))
                    .Append("\">")
                    .Append(encoded)
                    .Append("</span>");
            }
            else
            {
                // Plain parts are written with no wrapper.
                _ = builder.Append(encoded);
            }
        }

        // With no parts, as on Empty, the result is an empty string.
        return builder.ToString();
    }
}

/// <summary>
/// One segment of <see cref="LedgerRoomRead.Parts" />. Metric parts are already
/// split when they are prepared, preventing Razor or authored markup from
/// fragmenting one number into several metric spans.
/// </summary>
public sealed record LedgerRoomReadPart(string Text, bool IsMetric);

/// <summary>
/// The shared room-opener view model: the slice of fields every floor's room
/// opener holds, so the opener partial takes one model rather than one per
/// floor.
/// Each page passes an instance built straight from its own field names — each
/// floor reads its own in its own vocabulary — but the partial and the model
/// take one application-level shape only: the distilled fields are the floor
/// value <see cref="Path" /> rides in, the slot each carries
/// (<see cref="ReadAttribute" /> / <see cref="PathAttribute" />), the root id
/// suffix every binding root carries, and the supporting sentence's metric
/// parts.
/// </summary>
public sealed class RoomOpenerModel
{
    /// <summary>
    /// The slot-owning floor's key — "home" / "june" / "march" / "may" — so
    /// the flipbook bindings share one vocabulary with the tab strip beside
    /// it.
    /// </summary>
    public required string Floor { get; init; }

    /// <summary>
    /// The minted friendly page key ("march", "health", "settings") the slots
    /// suffix onto.
    /// </summary>
    public required string Page { get; init; }

    /// <summary>
    /// The ledger tab strip the partial renders above the supporting
    /// paragraph, built by each page — its highlighted floor is the floor
    /// the reader is already on — and the reason <see cref="Floor" /> must
    /// be an authored key here like <see cref="Page" />.
    /// </summary>
    public required LedgerTabsModel Tabs { get; init; }

    /// <summary>
    /// The supporting paragraph and its marked parts, both read off the
    /// page's own field names, passed to the partial alongside.
    /// </summary>
    public LedgerRoomRead Read { get; init; } = LedgerRoomRead.Empty;

    /// <summary>
    /// The floor's current BrimeMex read, off the page's own field name —
    /// carried across flipbook swaps by the floor's own slots
    /// (<see cref="ReadAttribute" />, <see cref="PathAttribute" />); null
    /// where the floor speaks no such sentence (Home), which omits the
    /// phrase's island but keeps the slot.
    /// </summary>
    public OpeningPathViewModel? Path { get; init; }

    /// <summary>
    /// True for a floor whose supporting paragraph earns the opener's third
    /// tier — airier than June's specimen, wider in the column, the room
    /// markers spaced further apart. Only the August floor's page may set
    /// it (its partial at least large enough for the ampler tier to show its
    /// weight against it); every other floor keeps the shared month width,
    /// and June the narrower specimen column.
    /// </summary>
    public bool Instrument { get; init; }

    /// <summary>
    /// Extra room markers the spacious instrument opener spaces apart — the
    /// first borrowed room opener: each new touch is its own data- slot and
    /// a sibling of the existing one. Empty on the shared tier, whose
    /// markup is unchanged. Every marker must be a data- attribute of a
    /// single space-free token, so the markup contract cannot break on a
    /// stray authored string.
    /// </summary>
    public IReadOnlyList<string> Markers { get; init; } = Array.Empty<string>();

    /// <summary>True when there is a supporting sentence to show.</summary>
    public bool ShowRead => Read.HasSentence;

    /// <summary>
    /// True when the floor speaks a BrimeMex sentence; false for a floor
    /// with no such sentence (Home), whose phrase omits its lit island but
    /// keeps its slot.
    /// </summary>
    public bool ShowPath => Path is { HasPastLine: true };

    /// <summary>
    /// The floor root's BrimeMex slot name — "data-{floor}-room-read",
    /// e.g. "data-may-room-read": present-attribute contains, distinct from
    /// the five screen phrase slots, named for the floor that owns its
    /// reel.
    /// </summary>
    public string ReadAttribute => "data-" + Floor + "-room-read";

    /// <summary>
    /// The slot flipbook binds the prop island of the BrimeMex sentence
    /// below it on — "data-{floor}-room-path". It rides the opener because
    /// the sentence lives in the page's floor markup, beneath the opener
    /// slot's structural contain.
    /// </summary>
    public string PathAttribute => "data-" + Floor + "-room-path";

    /// <summary>
    /// The id prefix the page's opener bindings ride on — "&lt;page&gt;-room" — so
    /// the page's own floor root (<c>March-Root</c>) and every opener root
    /// (<c>Root</c>, <c>Root-Show-Read</c>) share no root id.
    /// </summary>
    public string PathIdSuffix => Page + "-room";

    /// <summary>
    /// The opener section's class list: shared <c>room-opener</c>, its
    /// <c>room-opener--{floor}</c> modifier, and where flagged the
    /// <c>room-opener--instrument</c> widening the column for the airier
    /// tier (August) — separate so June's plain specimen and every floor
    /// below stay untouched.
    /// </summary>
    public string SectionClass => Instrument
        ? "container room-opener room-opener--" + Floor + " room-opener--instrument"
        : "container room-opener room-opener--" + Floor;

    /// <summary>
    /// The extra attributes the opener section renders — a leading-space
    /// chain of <see cref="Markers" />, empty on the shared tier so its
    /// markup is byte-for-byte unchanged. The first borrowed opener markup,
    /// checked where it is built: a marker that is not a data- attribute
    /// of a single space-free token would corrupt the markup beside it.
    /// </summary>
    public string MarkerAttributes
    {
        // This getter checks the markers on every read and caches nothing. A bad marker therefore
        // surfaces when the view renders, not when the model is built.
        get
        {
            // With no markers the result has no leading space, so the section tag renders exactly
            // as on the shared tier.
            if (Markers.Count == 0)
            {
                // An empty list short-circuits before validation.
                return "";
            }

            // All markers are checked before any output is built, so one bad entry yields an
            // exception rather than partial markup.
            foreach (var marker in Markers)
            {
                // A marker must be non-empty, begin with "data-", and contain only lowercase ASCII
                // letters, digits and dashes. Uppercase, spaces, "=" and quotes are all rejected,
                // so each marker renders as a bare attribute name with no value. Duplicates are
                // not checked and pass through as written.
                if (string.IsNullOrEmpty(marker)
                    || !marker.StartsWith("data-", System.StringComparison.Ordinal)
                    || !marker.All(c =>
                        c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))
                {
                    // The exception names Markers, the init property that supplied the value, even
                    // though it is thrown from this getter.
                    throw new System.ArgumentException(
                        $"Room opener marker '{marker}' must be a data- attribute of " +
                        "lowercase letters, digits, and dashes.",
                        nameof(Markers));
                }
            }

            // The leading space separates the first marker from whatever attribute precedes it in
            // the tag. ["data-a", "data-b"] renders as " data-a data-b".
            return " " + string.Join(' ', Markers);
        }
    }
}
