/*
 * Groups card-map rows and card-tracker rows into connected components and classifies each
 * component into a cell, with advice tokens and per-row facts. Build turns every row into a
 * vertex, joins any two vertices that Account.SameCard treats as the same card, and walks the
 * components in order of their lowest vertex index. Label counts are taken once over all vertices,
 * and each component subtracts its own members to find collisions outside it. Write-key safety
 * depends on how many tracker rows share the same raw Last4. DisplayNameFor and LabelKeyFor both
 * normalize text through CollapseTo.
 */
namespace ZenviVia.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

public static class CardReconciliation
{
    public const string UnnamedCardLabel = "Unnamed card";

    /// <summary>
    /// Only HTML's ASCII whitespace is collapsed here, so other Unicode spaces stay in the
    /// displayed name. A null or blank name shows the fixed label instead.
    /// </summary>
    public static string DisplayNameFor(string? name)
    {
        var label = CollapseTo(
            (name ?? "").Trim(),
            IsHtmlCollapsible);
        return label.Length == 0 ? UnnamedCardLabel : label;
    }

    /// <summary>Whitespace/default-ignorable identity key used only by the reconciliation model.</summary>
    internal static string LabelKeyFor(string? label)
    {
        // Format-category characters such as zero-width joiners are dropped, and every other
        // whitespace character becomes a plain space. Only then are runs of spaces collapsed, so
        // two labels that differ only in invisible characters or spacing get the same key.
        var sanitized = new StringBuilder((label ?? "").Length);
        foreach (var ch in label ?? "")
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.Format) continue;
            sanitized.Append(char.IsWhiteSpace(ch) ? ' ' : ch);
        }

        return CollapseTo(sanitized.ToString(), ch => ch == ' ');
    }

    private static bool IsHtmlCollapsible(char ch) =>
        ch is '\t' or '\n' or '\v' or '\f' or '\r' or ' ';

    /// <summary>
    /// Leading blanks are dropped because pendingSpace is set only once output has text. Trailing
    /// blanks are dropped because the single space is written only before a following non-blank.
    /// For example, "  a \t b  " becomes "a b".
    /// </summary>
    private static string CollapseTo(string value, Func<char, bool> isBlank)
    {
        var output = new StringBuilder(value.Length);
        var pendingSpace = false;
        foreach (var ch in value)
        {
            if (isBlank(ch))
            {
                pendingSpace = output.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                output.Append(' ');
                pendingSpace = false;
            }
            output.Append(ch);
        }
        return output.ToString();
    }

    public static CardReconciliationResult Build(
        IReadOnlyList<CardMapRowInput>?   mapRows,
        IReadOnlyList<CardTrackerRowInput>? trackerRows)
    {
        // Null inputs count as empty lists, so Build always returns a result, possibly with no
        // components.
        mapRows ??= Array.Empty<CardMapRowInput>();
        trackerRows ??= Array.Empty<CardTrackerRowInput>();
        // Map vertices come first and tracker vertices follow, and each keeps its SourceIndex into
        // its own input list. Later lookups such as mapRows[m.SourceIndex] rely on that index.
        var vertices = new List<CardVertex>(mapRows.Count + trackerRows.Count);
        for (var i = 0; i < mapRows.Count; i++)
        {
            var row = mapRows[i];
            vertices.Add(new CardVertex(false, i, (row.Name ?? "").Trim(),
                (row.Last4 ?? "").Trim(), row.Balance, row.HasBalance));
        }
        for (var i = 0; i < trackerRows.Count; i++)
        {
            var row = trackerRows[i];
            // Unlike the map's Last4, the tracker's Last4 is kept untrimmed, so it matches the raw
            // keys counted in rawKeyCounts below.
            vertices.Add(new CardVertex(true, i, (row.Name ?? "").Trim(),
                row.Last4 ?? "", row.Balance, row.HasBalance));
        }

        // Counts tracker rows per raw Last4 value, ignoring case. Blank values are skipped, so
        // they are never reported as shared.
        var rawKeyCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in trackerRows)
        {
            var key = row.Last4 ?? "";
            if (!string.IsNullOrWhiteSpace(key))
                rawKeyCounts[key] = rawKeyCounts.GetValueOrDefault(key) + 1;
        }

        var labelCounts = new Dictionary<string, LabelCensus>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in vertices)
        {
            // An unseen label returns a zeroed census, so the first occurrence starts from zero.
            // The with expression replaces the stored struct rather than changing it in place.
            var c = labelCounts.GetValueOrDefault(v.LabelKey);
            labelCounts[v.LabelKey] = v.IsTracker ? c with { Trackers = c.Trackers + 1 } : c with { Maps = c.Maps + 1 };
        }

        var componentIds = ConnectedComponents(vertices);
        var components = new List<CardReconciliationComponent>();

        // Pairs each vertex index with its component id. Because ids are numbered by first
        // appearance, ordering by id lists components in order of their lowest vertex.
        foreach (var group in componentIds
            .Select((componentIndex, vertexIndex) => (componentIndex, vertexIndex))
            .GroupBy(pair => pair.componentIndex)
            .OrderBy(g => g.Key))
        {
            var members = group.Select(pair => vertices[pair.vertexIndex]).ToList();
            var maps = members.Where(v => !v.IsTracker).ToList();
            var trackers = members.Where(v => v.IsTracker).ToList();
            // A tracker's closure state is DirectOnly only when a directly adjacent map is closed
            // and the component is exactly one map and one tracker. Any other component with such
            // a map gets Mixed. Closed maps reached only through other vertices leave the state
            // None.
            var trackerFacts = trackers.Select(t => new CardTrackerFact(
                t,
                WriteKeySafe(t, rawKeyCounts),
                WriteKeyReasonFor(t, rawKeyCounts),
                maps
                    .Where(m => Adjacent(m, t))
                    .Select(m => m.SourceIndex)
                    .ToList(),
                maps.Any(m => Adjacent(m, t) && mapRows[m.SourceIndex].Closed)
                    ? (maps.Count == 1 && trackers.Count == 1 ? CardClosureState.DirectOnly : CardClosureState.Mixed)
                    : CardClosureState.None)).ToList();
            // Each map records its directly adjacent trackers and the sum of their counted
            // balances. It also records how many trackers in the component it reaches only through
            // other vertices. For example, one adjacent tracker in a three-tracker component gives
            // 1 and 2.
            var mapFacts = maps.Select(m =>
            {
                var direct = trackers.Where(t => Adjacent(m, t)).ToList();
                return new CardMapFact(m, direct.Count, direct.Sum(t => t.CountedBalance), trackers.Count - direct.Count);
            }).ToList();

            var cell = Classify(maps.Count, trackers.Count, mapFacts, trackerFacts, labelCounts, members);
            var reason = APrimeReasonFor(cell, mapFacts, trackerFacts, labelCounts, members);
            components.Add(new CardReconciliationComponent
            {
                Cell = cell,
                APrimeReason = reason,
                MapRows = mapFacts,
                TrackerRows = trackerFacts,
                ComponentTrackerTotal = trackers.Sum(t => t.CountedBalance),
                Tokens = Tokens(cell, reason, mapFacts, trackerFacts, maps, trackers, labelCounts, members)
            });
        }

        return new CardReconciliationResult { Components = components };
    }

    private static bool Adjacent(CardVertex left, CardVertex right) =>
        Account.SameCard(left.Name, left.Last4, right.Name, right.Last4);

    /// <summary>
    /// Union-find with path halving over every pair of vertices, O(n²) adjacency checks. A union
    /// hangs the root of the second vertex under the root of the first.
    /// </summary>
    private static int[] ConnectedComponents(IReadOnlyList<CardVertex> vertices)
    {
        var parent = Enumerable.Range(0, vertices.Count).ToArray();
        int Find(int x)
        {
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        void Union(int a, int i)
        {
            var ra = Find(a); var rb = Find(i);
            if (ra != rb) parent[rb] = ra;
        }
        for (var i = 0; i < vertices.Count; i++)
            for (var j = i + 1; j < vertices.Count; j++)
                if (Adjacent(vertices[i], vertices[j])) Union(i, j);

        // Roots are renumbered 0, 1, 2 in order of first appearance, so vertex 0 always falls in
        // component 0.
        var canonical = new Dictionary<int, int>();
        var result = new int[vertices.Count];
        for (var i = 0; i < vertices.Count; i++)
        {
            var root = Find(i);
            if (!canonical.TryGetValue(root, out var index))
            {
                index = canonical.Count;
                canonical[root] = index;
            }
            result[i] = index;
        }
        return result;
    }

    /// <summary>
    /// Safe only when the tracker's Last4 is non-blank and exactly one tracker row carries that
    /// value.
    /// </summary>
    private static bool WriteKeySafe(
        CardVertex tracker,
        IReadOnlyDictionary<string, int> rawKeyCounts)
    {
        return !string.IsNullOrWhiteSpace(tracker.Last4)
            && rawKeyCounts.GetValueOrDefault(tracker.Last4) == 1;
    }

    private static CardWriteKeyReason WriteKeyReasonFor(
        CardVertex tracker,
        IReadOnlyDictionary<string, int> rawKeyCounts)
    {
        // A blank key reports WriteKeyBlank before the sharing check, so the two reasons never
        // occur together.
        if (string.IsNullOrWhiteSpace(tracker.Last4))
            return CardWriteKeyReason.WriteKeyBlank;
        return rawKeyCounts.GetValueOrDefault(tracker.Last4) > 1
            ? CardWriteKeyReason.WriteKeyShared
            : CardWriteKeyReason.None;
    }

    private static LabelCensus OutsideCollisions(
        CardVertex row,
        IReadOnlyDictionary<string, LabelCensus> labelCounts,
        IReadOnlyList<CardVertex> component)
    {
        // Subtracts the component's own occurrences of the label from the global counts. For
        // example, if "Gold" appears in 2 maps and 1 tracker overall and this component holds 1 of
        // those maps and the tracker, the result is 1 map and 0 trackers. That total of 1 makes
        // the label not addressable.
        var global = labelCounts.GetValueOrDefault(row.LabelKey);
        var internalColliders = component
            .Where(v => string.Equals(v.LabelKey, row.LabelKey, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return new LabelCensus(
            global.Maps - internalColliders.Count(v => !v.IsTracker),
            global.Trackers - internalColliders.Count(v => v.IsTracker));
    }

    private static bool LabelAddressable(
        CardVertex row,
        IReadOnlyDictionary<string, LabelCensus> labelCounts,
        IReadOnlyList<CardVertex> component) =>
        OutsideCollisions(row, labelCounts, component).Total == 0;

    private static CardReconciliationCell Classify(
        int mapCount,
        int trackerCount,
        IReadOnlyList<CardMapFact> mapFacts,
        IReadOnlyList<CardTrackerFact> trackerFacts,
        IReadOnlyDictionary<string, LabelCensus> labelCounts,
        IReadOnlyList<CardVertex> members)
    {
        // Cells follow the map and tracker counts. Lone trackers give G1 or GN, and lone maps give
        // E, E′ or F. One map with one tracker gives A or A′. One map with several trackers gives
        // B, several maps with one tracker give C, and any other mix gives D.
        if (mapCount == 0 && trackerCount == 0)
            return CardReconciliationCell.Empty;
        if (mapCount == 0)
            return trackerCount == 1 ? CardReconciliationCell.G1 : CardReconciliationCell.GN;
        if (trackerCount == 0)
        {
            if (mapCount >= 2) return CardReconciliationCell.F;
            return LabelAddressable(mapFacts[0].Row, labelCounts, members)
                ? CardReconciliationCell.E
                : CardReconciliationCell.EPrime;
        }
        // A needs both a label with no outside collision and a tracker write key held by that one
        // tracker row. Failing either gives APrime.
        if (mapCount == 1 && trackerCount == 1)
        {
            var tracker = trackerFacts[0];
            var labelSafe = LabelAddressable(tracker.Row, labelCounts, members);
            return labelSafe && tracker.WriteKeySafe ? CardReconciliationCell.A : CardReconciliationCell.APrime;
        }
        if (mapCount == 1) return CardReconciliationCell.B;
        if (trackerCount == 1) return CardReconciliationCell.C;
        return CardReconciliationCell.D;
    }

    private static CardWriteKeyReason APrimeReasonFor(
        CardReconciliationCell cell,
        IReadOnlyList<CardMapFact> mapFacts,
        IReadOnlyList<CardTrackerFact> trackerFacts,
        IReadOnlyDictionary<string, LabelCensus> labelCounts,
        IReadOnlyList<CardVertex> members)
    {
        if (cell != CardReconciliationCell.APrime)
            return CardWriteKeyReason.None;
        // A label collision takes priority, and only when the label is addressable is the
        // tracker's write-key reason reported.
        var tracker = trackerFacts[0];
        return LabelAddressable(tracker.Row, labelCounts, members)
            ? tracker.WriteKeyReason
            : CardWriteKeyReason.LabelCollision;
    }

    private static IReadOnlyList<CardAdviceToken> Tokens(
        CardReconciliationCell cell,
        CardWriteKeyReason reason,
        IReadOnlyList<CardMapFact> mapFacts,
        IReadOnlyList<CardTrackerFact> trackerFacts,
        IReadOnlyList<CardVertex> maps,
        IReadOnlyList<CardVertex> trackers,
        IReadOnlyDictionary<string, LabelCensus> labelCounts,
        IReadOnlyList<CardVertex> members)
    {
        // Each cell adds its base tokens first, and the bridge tokens below are appended after
        // them, so token order is fixed for each cell.
        var tokens = new List<CardAdviceToken>();

        void AddIdentityUnresolved(CardVertex subject)
        {
            var colliders = OutsideCollisions(subject, labelCounts, members);
            // Each direction is emitted independently; fully internal duplicates emit neither.
            if (colliders.Trackers > 0) tokens.Add(CardAdviceToken.IdentityUnresolvedTracker);
            if (colliders.Maps > 0) tokens.Add(CardAdviceToken.IdentityUnresolvedMap);
        }

        switch (cell)
        {
            case CardReconciliationCell.A:
                tokens.Add(CardAdviceToken.MatchedComparison);
                tokens.Add(CardAdviceToken.UpdateImperative);
                break;
            case CardReconciliationCell.APrime:
                tokens.Add(CardAdviceToken.MatchedComparison);
                // A blank write key adds no identity token, and only the matched comparison is
                // emitted.
                if (reason == CardWriteKeyReason.WriteKeyShared)
                    tokens.Add(CardAdviceToken.IdentityUnresolvedTracker);
                else if (reason == CardWriteKeyReason.LabelCollision)
                    AddIdentityUnresolved(trackerFacts[0].Row);
                break;
            case CardReconciliationCell.B:
                tokens.Add(CardAdviceToken.MultiCandidate);
                // Two or more trackers with the same label key cannot be told apart by label, so
                // they are flagged as an unresolved tracker identity.
                if (HasIndistinguishableTrackers(trackers))
                    tokens.Add(CardAdviceToken.IdentityUnresolvedTracker);
                break;
            case CardReconciliationCell.C:
            case CardReconciliationCell.D:
                tokens.Add(CardAdviceToken.ComponentTrackerTotal);
                if (HasIndistinguishableTrackers(trackers))
                    tokens.Add(CardAdviceToken.IdentityUnresolvedTracker);
                // Two maps joined directly to each other, and not only through a tracker, are
                // flagged as an unresolved map identity.
                if (HasDirectlyCompatibleMapPair(maps))
                    tokens.Add(CardAdviceToken.IdentityUnresolvedMap);
                break;
            case CardReconciliationCell.E:
                tokens.Add(CardAdviceToken.NotCounted);
                tokens.Add(CardAdviceToken.AddImperative);
                break;
            case CardReconciliationCell.EPrime:
                tokens.Add(CardAdviceToken.NotCounted);
                // For E′, the map's own label collides outside the component, and this adds
                // tracker and map tokens according to where the collisions are.
                AddIdentityUnresolved(mapFacts[0].Row);
                break;
            case CardReconciliationCell.F:
                tokens.Add(CardAdviceToken.NotCounted);
                if (HasDirectlyCompatibleMapPair(maps))
                    tokens.Add(CardAdviceToken.IdentityUnresolvedMap);
                break;
        }

        // Bridge-only advisory must never follow or enter matched/coherent control (cells B/C/D only)
        if (cell is CardReconciliationCell.B or CardReconciliationCell.C or CardReconciliationCell.D)
        {
            // A map with zero direct candidates is linked to the component only through other
            // vertices. A map with direct candidates plus other trackers in the component reaches
            // those trackers only through a bridge.
            if (mapFacts.Any(m => m.DirectCandidateCount == 0)) tokens.Add(CardAdviceToken.ZeroDirectCandidates);
            if (mapFacts.Any(m => m.DirectCandidateCount > 0 && m.NonDirectTrackerCount > 0)) tokens.Add(CardAdviceToken.BridgeDisclosure);
        }

        return tokens;
    }

    private static bool HasDirectlyCompatibleMapPair(IReadOnlyList<CardVertex> maps)
    {
        for (var i = 0; i < maps.Count; i++)
            for (var j = i + 1; j < maps.Count; j++)
                if (Adjacent(maps[i], maps[j])) return true;
        return false;
    }

    private static bool HasIndistinguishableTrackers(IReadOnlyList<CardVertex> trackers) =>
        trackers.GroupBy(t => t.LabelKey, StringComparer.OrdinalIgnoreCase)
                .Any(g => g.Count() >= 2);
}

/// <summary>
/// Global occurrence counts of a normalized label/name, split by role.
/// Component advice consumes these after excluding the focal component's
/// internal occurrences, preventing fully internal mixed labels from counting
/// as identity risk while still surfacing external collisions.
/// </summary>
internal readonly record struct LabelCensus(int Maps, int Trackers)
{
    public int Total => Maps + Trackers;
}
