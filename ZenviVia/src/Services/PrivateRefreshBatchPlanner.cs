/*
 * Validates up to MaxArtifacts artifact descriptions and turns them into NormalizedArtifact
 * records in input order. It then makes several passes over that list: account-count attentions,
 * exact-duplicate detection, per-account overlap and coverage-gap checks, and grouping by source
 * account. Every pass writes to the same PrivateRefreshBatchArtifactPlan objects, reached through
 * the byId dictionary, and those same objects end up inside the returned groups. The duplicate
 * pass must run before the overlap pass, because the overlap pass reads ExactDuplicateOfArtifactId
 * to leave duplicates out.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Services;

/// <summary>
/// Groups prepared private-refresh files without reading file contents, extracting filenames,
/// inventing merchants, or deciding accounting. All identifiers remain in memory.
/// </summary>
public static class PrivateRefreshBatchPlanner
{
    /// <summary>
    /// Build rejects longer lists before any per-artifact validation, which also bounds the
    /// pairwise overlap loop below.
    /// </summary>
    public const int MaxArtifacts = 100;

    public static PrivateRefreshBatchPlan Build(IReadOnlyList<PrivateRefreshBatchArtifact> artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        if (artifacts.Count > MaxArtifacts)
            throw new ArgumentException($"A private refresh plan may contain at most {MaxArtifacts} artifacts.", nameof(artifacts));

        var normalized = new List<NormalizedArtifact>(artifacts.Count);
        // Artifact ids compare case-sensitively, so "A1" and "a1" are distinct, while a second
        // "A1" throws.
        var artifactIds = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < artifacts.Count; i++)
        {
            var artifact = artifacts[i] ?? throw new ArgumentException("A private refresh artifact cannot be null.", nameof(artifacts));
            var artifactId = RequireText(artifact.ArtifactId, 128, "artifact id");
            if (!artifactIds.Add(artifactId))
                throw new ArgumentException($"Private refresh artifact id '{artifactId}' appears more than once.", nameof(artifacts));
            // The fingerprint is only checked here and is lowercased when stored, so upper- and
            // lower-case hex of the same digest fall into one duplicate group.
            RequireHex(artifact.ContentFingerprint, 64, "content fingerprint");
            // Only the date part is kept, so all later comparisons work in whole, inclusive days.
            var start = artifact.ObservedActivityStart is { } rawStart ? rawStart.Date : (DateTime?)null;
            var end = artifact.ObservedActivityEnd is { } rawEnd ? rawEnd.Date : (DateTime?)null;
            if (start.HasValue != end.HasValue)
                throw new ArgumentException($"Artifact '{artifactId}' must supply both observed-activity dates or neither.", nameof(artifacts));
            if (start.HasValue && start.Value > end.Value)
                throw new ArgumentException($"Artifact '{artifactId}' has an observed-activity start after its end.", nameof(artifacts));
            // The gap pass reads both dates of every coverage-declaring artifact, so such an
            // artifact must have a period.
            if (artifact.PeriodIsSourceDeclaredCoverage && !start.HasValue)
                throw new ArgumentException($"Artifact '{artifactId}' cannot claim source-declared coverage without a period.", nameof(artifacts));

            var accounts = new List<PrivateRefreshSourceAccountEvidence>();
            // References are de-duplicated case-insensitively and the first occurrence wins, so a
            // later repeat's casing and label are dropped and that label is never validated.
            var seenAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var account in artifact.SourceAccounts ?? [])
            {
                var reference = RequireText(account.SourceAccountRef, 512, "source account reference");
                if (seenAccounts.Add(reference))
                    accounts.Add(new PrivateRefreshSourceAccountEvidence
                    {
                        SourceAccountRef = reference,
                        DisplayLabel = RequireText(account.DisplayLabel, 256, "source account label")
                    });
            }
            normalized.Add(new NormalizedArtifact(
                i,
                artifactId,
                artifact.ContentFingerprint.ToLowerInvariant(),
                RequireText(artifact.DetectedFormat, 32, "detected format"),
                accounts,
                start,
                end,
                artifact.PeriodIsSourceDeclaredCoverage));
        }

        // One plan per artifact, in input order; these same instances are later placed into
        // groups, so attentions added through byId appear there.
        var artifactPlans = normalized.Select(item => new PrivateRefreshBatchArtifactPlan
        {
            ArtifactId = item.ArtifactId,
            DetectedFormat = item.DetectedFormat,
            SourceAccounts = item.SourceAccounts,
            ObservedActivityStart = item.ObservedActivityStart,
            ObservedActivityEnd = item.ObservedActivityEnd,
            PeriodIsSourceDeclaredCoverage = item.PeriodIsSourceDeclaredCoverage
        }).ToList();
        var byId = artifactPlans.ToDictionary(item => item.ArtifactId, StringComparer.Ordinal);

        foreach (var item in normalized)
        {
            // Only artifacts with exactly one account receive neither of these attentions.
            if (item.SourceAccounts.Count == 0)
                AddAttention(byId[item.ArtifactId], "account-identity-review");
            else if (item.SourceAccounts.Count > 1)
                AddAttention(byId[item.ArtifactId], "mixed-account-artifact");
        }

        var exactDuplicateCount = 0;
        // The key joins the lowercased fingerprint with the sorted, uppercased account refs.
        // Identical content under the same account set, ignoring case and order, collides, but the
        // same content under different accounts does not. GroupBy keeps first-occurrence order, so
        // if inputs 0, 3 and 5 share a key, 3 and 5 point to 0 and the count rises by 2.
        foreach (var duplicateGroup in normalized
            .GroupBy(item => item.ContentFingerprint + "\n" + DuplicateIdentityScope(item.SourceAccounts), StringComparer.Ordinal))
        {
            var preferred = duplicateGroup.First();
            foreach (var duplicate in duplicateGroup.Skip(1))
            {
                exactDuplicateCount++;
                byId[duplicate.ArtifactId].ExactDuplicateOfArtifactId = preferred.ArtifactId;
                AddAttention(byId[duplicate.ArtifactId], "exact-content-duplicate", preferred.ArtifactId);
            }
        }

        var overlapCount = 0;
        var gapCount = 0;
        // Only single-account, non-duplicate, dated artifacts take part, grouped with the same
        // case-insensitive rule used for seenAccounts.
        foreach (var accountArtifacts in normalized
            .Where(item => item.SourceAccounts.Count == 1 && byId[item.ArtifactId].ExactDuplicateOfArtifactId.Length == 0 && item.ObservedActivityStart.HasValue)
            .GroupBy(item => item.SourceAccounts[0].SourceAccountRef, StringComparer.OrdinalIgnoreCase))
        {
            // Sorting by start, then end, then input index makes tie order deterministic.
            var ordered = accountArtifacts
                .OrderBy(item => item.ObservedActivityStart)
                .ThenBy(item => item.ObservedActivityEnd)
                .ThenBy(item => item.InputIndex)
                .ToList();
            // Each earlier/later pair is checked once. Because the earlier start is never after
            // the current start, the pair overlaps exactly when the current start is on or before
            // the earlier end. Dates are inclusive: an earlier period ending Jan 31 overlaps one
            // starting Jan 31, but not one starting Feb 1. Both artifacts get an attention naming
            // the other.
            for (var current = 1; current < ordered.Count; current++)
                for (var earlier = 0; earlier < current; earlier++)
                {
                    if (ordered[current].ObservedActivityStart!.Value > ordered[earlier].ObservedActivityEnd!.Value)
                        continue;
                    overlapCount++;
                    AddAttention(byId[ordered[earlier].ArtifactId], "observed-activity-overlap", ordered[current].ArtifactId);
                    AddAttention(byId[ordered[current].ArtifactId], "observed-activity-overlap", ordered[earlier].ArtifactId);
                }

            // coveredThrough holds the latest end seen among coverage-declaring artifacts, and
            // coveredThroughArtifactId holds the artifact that set it. Artifacts without declared
            // coverage are ignored here.
            DateTime? coveredThrough = null;
            string? coveredThroughArtifactId = null;
            foreach (var self in ordered.Where(item => item.PeriodIsSourceDeclaredCoverage))
            {
                // A gap needs a start more than one day past coveredThrough. With an end of Jan
                // 31, a Feb 1 start is continuous, but a Feb 3 start is a gap, flagged on the
                // later artifact.
                if (coveredThrough is not null && self.ObservedActivityStart!.Value > coveredThrough.Value.AddDays(1))
                {
                    gapCount++;
                    AddAttention(byId[self.ArtifactId], "source-declared-coverage-gap", coveredThroughArtifactId);
                }
                // A period nested inside earlier coverage leaves coveredThrough unchanged.
                if (coveredThrough is null || self.ObservedActivityEnd!.Value > coveredThrough.Value)
                {
                    coveredThrough = self.ObservedActivityEnd!.Value;
                    coveredThroughArtifactId = self.ArtifactId;
                }
            }
        }

        // Groups appear in order of first appearance. Artifacts with zero or several accounts each
        // get a group of their own, keyed by artifact id.
        var groups = new List<PrivateRefreshBatchGroup>();
        var accountGroups = new Dictionary<string, PrivateRefreshBatchGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in normalized)
        {
            var plan = byId[item.ArtifactId];
            if (item.SourceAccounts.Count != 1)
            {
                groups.Add(new PrivateRefreshBatchGroup
                {
                    GroupKey = "artifact-" + item.ArtifactId,
                    DisplayLabel = item.SourceAccounts.Count == 0 ? "Account identity needs review" : "Mixed-account file — review destinations",
                    IdentityKind = item.SourceAccounts.Count == 0 ? "unresolved" : "mixed",
                    Artifacts = [plan]
                });
                continue;
            }

            var account = item.SourceAccounts[0];
            // One shared group per account ref (case-insensitive), whose label comes from the
            // first artifact seen for that account.
            if (!accountGroups.TryGetValue(account.SourceAccountRef, out var group))
            {
                group = new PrivateRefreshBatchGroup
                {
                    GroupKey = "account-" + StableKey(account.SourceAccountRef),
                    DisplayLabel = account.DisplayLabel,
                    IdentityKind = "source-evidence"
                };
                accountGroups.Add(account.SourceAccountRef, group);
                groups.Add(group);
            }
            group.Artifacts.Add(plan);
        }

        return new PrivateRefreshBatchPlan
        {
            Groups = groups,
            ExactDuplicateCount = exactDuplicateCount,
            PossibleObservedOverlapCount = overlapCount,
            SourceDeclaredCoverageGapCount = gapCount,
            MixedAccountArtifactCount = normalized.Count(item => item.SourceAccounts.Count > 1),
            UnresolvedIdentityCount = normalized.Count(item => item.SourceAccounts.Count == 0)
        };
    }

    /// <summary>
    /// An attention is skipped if the same code with the same related id already exists; a null
    /// related id is stored and compared as "".
    /// </summary>
    private static void AddAttention(PrivateRefreshBatchArtifactPlan artifact, string code, string? relatedArtifactId = null)
    {
        if (artifact.Attentions.Any(attention => string.Equals(attention.Code, code, StringComparison.Ordinal)
            && string.Equals(attention.RelatedArtifactId, relatedArtifactId ?? "", StringComparison.Ordinal)))
            return;
        artifact.Attentions.Add(new PrivateRefreshBatchAttention { Code = code, RelatedArtifactId = relatedArtifactId ?? "" });
    }

    private static string StableKey(string sourceAccountRef)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceAccountRef))).ToLowerInvariant()[..16];

    private static string DuplicateIdentityScope(IEnumerable<PrivateRefreshSourceAccountEvidence> sourceAccounts)
        => string.Join("\n", sourceAccounts.Select(account => account.SourceAccountRef.ToUpperInvariant()).OrderBy(sourceRef => sourceRef, StringComparer.Ordinal));

    private static string RequireText(string? value, int maximumLength, string name)
    {
        // The length limit applies after trimming; null and whitespace-only values both become
        // empty and throw. The trimmed value is returned.
        var normalized = value?.Trim() ?? "";
        if (normalized.Length == 0 || normalized.Length > maximumLength)
            throw new ArgumentException($"The private refresh {name} must contain 1-{maximumLength} characters.");
        return normalized;
    }

    private static bool IsHexCharacter(char character)
        => character is >= '0' and <= '9'
            or >= 'a' and <= 'f'
            or >= 'A' and <= 'F';

    private static void RequireHex(string? value, int length, string name)
    {
        // Requires exactly the given length, with only 0-9, a-f and A-F; null fails the same way.
        if (value is null || value.Length != length || value.Any(character => !IsHexCharacter(character)))
            throw new ArgumentException($"The private refresh {name} must be exactly {length} hexadecimal characters.");
    }

    /// <summary>
    /// InputIndex keeps the caller's position so the overlap pass can break sort ties by input
    /// order.
    /// </summary>
    private sealed record NormalizedArtifact(
        int InputIndex,
        string ArtifactId,
        string ContentFingerprint,
        string DetectedFormat,
        List<PrivateRefreshSourceAccountEvidence> SourceAccounts,
        DateTime? ObservedActivityStart,
        DateTime? ObservedActivityEnd,
        bool PeriodIsSourceDeclaredCoverage);
}
