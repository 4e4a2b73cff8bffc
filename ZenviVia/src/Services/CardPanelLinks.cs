/*
 * Builds the in-page anchors that link a card to its panel on the Cards page. A card's key is its
 * trimmed "Last 4" value when exactly one row has it, and otherwise its 1-based row position.
 * Identity links resolve a name and last-four pair to a single row, and fall back to a shared
 * unresolved anchor.
 */
namespace ZenviVia.Services;

using System;
using System.Collections.Generic;
using System.Linq;

public static class CardPanelLinks
{
    public static string KeyFor(IReadOnlyList<Dictionary<string, string>> cards, Dictionary<string, string> card)
    {
        // The last four digits are used only when exactly one row has them (trimmed,
        // case-insensitive). For example, rows with "1234", "1234" and "9999" give "9999" to the
        // third row, while the first two fall through to positional keys.
        var last4 = card.GetValueOrDefault("Last 4", "").Trim();
        if (last4.Length > 0 &&
            cards.Count(row => string.Equals(row.GetValueOrDefault("Last 4", "").Trim(), last4, StringComparison.OrdinalIgnoreCase)) == 1)
            return last4;

        // Membership is checked by reference, not by content, so an equal dictionary that is not
        // one of the list's own rows reaches the exception. The second row yields "row2".
        for (var index = 0; index < cards.Count; index++)
            if (ReferenceEquals(cards[index], card)) return "row" + (index + 1);

        throw new ArgumentException("The card must be a row in the supplied tracker.", nameof(card));
    }

    public static string HrefFor(IReadOnlyList<Dictionary<string, string>> cards, Dictionary<string, string> card) =>
        "/Cards#card-" + Uri.EscapeDataString(KeyFor(cards, card));

    /// <summary>Routes a map-owned identity to its tracker panel, or to the neutral Cards
    /// section when ownership is absent, duplicated, or otherwise not a single tracker row.</summary>
    public static string HrefForIdentity(IReadOnlyList<Dictionary<string, string>> cards, string name, string last4)
    {
        var identity = CardPerk.MakeCardKey(name, last4);
        var matches = cards
            .Where(row => string.Equals(
                CardPerk.MakeCardKey(row.GetValueOrDefault("Card Name", ""), row.GetValueOrDefault("Last 4", "")),
                identity, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Zero matches and several matches both go to the same unresolved anchor, so a duplicate
        // identity never links to an arbitrary one of its rows.
        return matches.Count != 1 ? "/Cards#card-unresolved" : HrefFor(cards, matches[0]);
    }
}
