/*
 * Compares an incoming account source's identity evidence against candidate bindings to local
 * accounts, scores each candidate, and recommends at most one account. Build validates and
 * normalizes the whole request, fingerprints the incoming observed transactions once, and passes
 * them to ScoreCandidate for each candidate, which fingerprints that candidate's transactions and
 * compares the two sets of counts. The scored results are sorted, grouped by account, and reduced
 * to a single decision code by a fixed ladder of checks. Every validation helper throws
 * ArgumentException, so a plan is returned only when the entire request is well formed. The class
 * keeps no state between calls.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Services;

public static class AccountSourceMatchPlanner
{
    public const string ContractVersion = "account-source-match-v1";
    /// <summary>
    /// This value is hashed into every fingerprint, so changing it stops fingerprints computed
    /// before the change from matching new ones.
    /// </summary>
    public const string FingerprintVersion = "cross-source-transaction-v1";
    /// <summary>
    /// The highest possible score is 20+15+10+10+10+15+20 = 100, and the representative binding's
    /// own score must reach this threshold.
    /// </summary>
    public const int AutomaticMatchThreshold = 70;
    /// <summary>
    /// Besides setting the required gap between the top two accounts, this value is also the points
    /// awarded for institution and balance continuity, so changing it changes scores as well.
    /// </summary>
    public const int RequiredScoreLead = 15;
    public const int MaxCandidates = 100;
    public const int MaxObservedTransactionsPerSide = 500;

    public static AccountSourceMatchPlan Build(AccountSourceMatchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The code is uppercased so that "usd" and "USD" produce identical fingerprints on both
        // sides.
        var currency = RequireToken(request.CurrencyCode, 3, 3, "currency code").ToUpperInvariant();
        var normalizationVersion = RequireText(request.NormalizationVersion, 64, "normalization version");
        var incoming = NormalizeEvidence(request.Incoming, "incoming source");
        // Computed once here and reused for every candidate, so the incoming side is validated and
        // hashed only once.
        var incomingFingerprints = FingerprintCounts(currency, normalizationVersion, incoming.ObservedTransactions);
        // A null candidate list behaves like an empty one and yields the "no-eligible-candidate"
        // decision.
        var rawCandidates = request.Candidates ?? [];
        if (rawCandidates.Count > MaxCandidates)
        {
            throw new ArgumentException($"A source match plan may contain at most {MaxCandidates} candidates.", nameof(request));
        }

        var bindingIds = new HashSet<string>(StringComparer.Ordinal);
        var results = new List<AccountSourceMatchCandidateResult>(rawCandidates.Count);
        foreach (var candidate in rawCandidates)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            if (candidate.AccountId <= 0)
            {
                throw new ArgumentException("Every source match candidate must name a positive account id.", nameof(request));
            }

            // The id is validated as 32 lowercase hex characters before the set lookup, so
            // duplicate detection compares exact, well-formed strings.
            RequireLowerHex(candidate.BindingId, 32, "candidate binding id");
            if (!bindingIds.Add(candidate.BindingId))
            {
                throw new ArgumentException("Every source match candidate must name a distinct binding id.", nameof(request));
            }

            var status = RequireStatus(candidate.Status);
            var evidence = NormalizeEvidence(candidate.Evidence, $"candidate account {candidate.AccountId}");
            var continuity = RequireBalanceContinuity(candidate.BalanceContinuity);
            // Any invalid candidate throws and aborts the whole plan rather than being skipped.
            results.Add(ScoreCandidate(
                currency,
                normalizationVersion,
                incoming,
                incomingFingerprints,
                candidate,
                status,
                evidence,
                continuity));
        }

        // Sorts by score descending, then account id, then binding id ordinally, so the returned
        // candidate list has a deterministic order even when scores tie.
        results.Sort((left, right) =>
        {
            var score = right.Score.CompareTo(left.Score);
            if (score != 0)
            {
                return score;
            }

            var account = left.AccountId.CompareTo(right.AccountId);
            return account == 0
                ? string.Compare(left.BindingId, right.BindingId, StringComparison.Ordinal)
                : account;
        });

        // Multiple lifecycle bindings may describe the same local account as
        // it moves from one provider to another. An account is therefore the
        // recommendation unit, while the recommended representative is the
        // strongest active binding for that account.
        var accountCandidates = results
            .Where(candidate => candidate.IsLifecycleEligible && candidate.ConflictCodes.Count == 0)
            .GroupBy(candidate => candidate.AccountId)
            .Select(group =>
            {
                // False sorts before true, so bindings that have continuity evidence and no
                // fingerprint collisions come first. For example, a 90-point binding with a
                // collision loses to a 75-point binding with balance continuity and no collision.
                var representative = group
                    .OrderBy(candidate => candidate.CollisionFingerprintCount > 0 || !candidate.HasContinuityEvidence)
                    .ThenByDescending(candidate => candidate.HasContinuityEvidence)
                    .ThenByDescending(candidate => candidate.Score)
                    .ThenBy(candidate => candidate.BindingId, StringComparer.Ordinal)
                    .First();
                // The account is ranked by its best binding score, which can be higher than the
                // representative's own score.
                var ranking = group.Max(candidate => candidate.Score);
                return new AccountMatchCandidate(representative, ranking);
            })
            .OrderByDescending(candidate => candidate.RankingScore)
            .ThenBy(candidate => candidate.Representative.AccountId)
            .ToArray();

        var recommended = accountCandidates.FirstOrDefault();
        var decision = "no-eligible-candidate";
        int? accountId = null;
        var bindingId = "";
        if (recommended is not null)
        {
            var representative = recommended.Representative;
            var second = accountCandidates.Skip(1).FirstOrDefault();
            // When only one account is eligible, the lead is int.MaxValue and can never be
            // ambiguous. With rankings of 85 and 72, the lead is 13, which is below 15.
            var lead = second is null ? int.MaxValue : recommended.RankingScore - second.RankingScore;
            // The checks run in order and report the first one that fails. The threshold is
            // applied to the representative's score, not to the account's ranking score.
            decision = representative.Score < AutomaticMatchThreshold
                ? "below-threshold"
                : !representative.HasContinuityEvidence
                    ? "continuity-required"
                    : representative.CollisionFingerprintCount > 0
                        ? "repeated-fingerprint-collision"
                        : lead < RequiredScoreLead
                            ? "ambiguous-lead"
                            : "recommended";
            // For every other decision, the account id stays null and the binding id stays empty.
            if (decision == "recommended")
            {
                accountId = representative.AccountId;
                bindingId = representative.BindingId;
            }
        }

        // Candidates includes every scored binding, even ineligible or conflicting ones, so
        // callers can see why each one was not chosen.
        return new AccountSourceMatchPlan
        {
            ContractVersion = ContractVersion,
            FingerprintVersion = FingerprintVersion,
            AutomaticMatchThreshold = AutomaticMatchThreshold,
            RequiredScoreLead = RequiredScoreLead,
            DecisionCode = decision,
            RecommendedAccountId = accountId,
            RecommendedBindingId = bindingId,
            Candidates = results
        };
    }

    /// <summary>
    /// Produces a 64-character lowercase SHA-256 hex digest. Two transactions match only when they
    /// share the currency, the normalization version, the calendar date, the amount in minor units
    /// and the normalized description.
    /// </summary>
    public static string CrossSourceTransactionFingerprint(
        string currencyCode,
        string normalizationVersion,
        AccountSourceObservedTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        var currency = RequireToken(currencyCode, 3, 3, "currency code").ToUpperInvariant();
        var version = RequireText(normalizationVersion, 64, "normalization version");
        // An unset DateTime is rejected. Later, only the date part is used, so times on the same
        // day do not affect the fingerprint.
        if (transaction.Date == default)
        {
            throw new ArgumentException("A cross-source transaction must name a date.", nameof(transaction));
        }
        // Descriptions are reduced to uppercase letters and digits with single spaces, so
        // "Coffee-Shop" and "coffee shop" hash to the same value.
        var description = NormalizeComparable(transaction.NormalizedDescription, 512, "normalized description");
        // The NUL separator cannot occur in a normalized description, so adjacent fields cannot
        // run together and produce the same joined string.
        var unambiguous = string.Join('\0', [
            FingerprintVersion,
            version,
            currency,
            transaction.Date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            transaction.AmountMinorUnits.ToString(CultureInfo.InvariantCulture),
            description
        ]);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(unambiguous))).ToLowerInvariant();
    }

    private static AccountSourceMatchCandidateResult ScoreCandidate(
        string currencyCode,
        string normalizationVersion,
        NormalizedEvidence incoming,
        IReadOnlyDictionary<string, int> incomingFingerprints,
        AccountSourceMatchCandidate candidate,
        string status,
        NormalizedEvidence evidence,
        string balanceContinuity)
    {
        // AddIf adds to score and records a component in the same step, so the components' points
        // always sum to the returned score.
        var components = new List<AccountSourceMatchScoreComponent>();
        var conflicts = new List<string>();
        var score = 0;

        void AddIf(bool condition, string code, int points, string explanation)
        {
            if (!condition)
            {
                return;
            }

            score += points;
            components.Add(new AccountSourceMatchScoreComponent { Code = code, Points = points, Explanation = explanation });
        }

        // This check awards 20 only when provider, source kind, identity version and provider
        // account key are all equal. Each SameObserved check below scores only when both sides
        // supply a non-empty value.
        AddIf(ScopedAccountIdentityMatches(incoming, evidence),
            "scoped-account-identity", 20,
            "The provider-scoped account evidence matches exactly.");
        AddIf(SameObserved(incoming.InstitutionKey, evidence.InstitutionKey),
            "institution", RequiredScoreLead,
            "The institution evidence matches exactly.");
        AddIf(SameObserved(incoming.Mask, evidence.Mask),
            "mask", 10,
            "The displayed account mask matches exactly.");
        AddIf(SameObserved(incoming.AccountType, evidence.AccountType),
            "account-type", 10,
            "The normalized account type matches exactly.");
        AddIf(SameObserved(incoming.OfficialName, evidence.OfficialName),
            "official-name", 10,
            "The normalized official account name matches exactly.");
        // A type mismatch scores nothing and also adds a conflict code, which keeps this candidate
        // out of the recommendation while it stays in the results.
        if (incoming.AccountType.Length > 0 &&
            evidence.AccountType.Length > 0 &&
            !string.Equals(incoming.AccountType, evidence.AccountType, StringComparison.Ordinal))
        {
            conflicts.Add("account-type-conflict");
        }

        // Only "consistent" earns points. Both "inconsistent" and "unknown" contribute nothing.
        var hasBalanceContinuity = string.Equals(balanceContinuity, "consistent", StringComparison.Ordinal);
        AddIf(hasBalanceContinuity,
            "balance-continuity", RequiredScoreLead,
            "The caller proved balance continuity under the named normalization version.");

        var candidateFingerprints = FingerprintCounts(currencyCode, normalizationVersion, evidence.ObservedTransactions);
        var uniqueOverlap = 0;
        var collisions = 0;
        // A shared fingerprint counts as unique only when it appears exactly once on each side,
        // and otherwise as a collision. For example, incoming {X:1, Y:2} against candidate {X:1,
        // Y:1} gives one unique overlap and one collision.
        foreach (var fingerprint in incomingFingerprints)
        {
            if (!candidateFingerprints.TryGetValue(fingerprint.Key, out var candidateCount))
            {
                continue;
            }

            if (fingerprint.Value == 1 && candidateCount == 1)
            {
                uniqueOverlap++;
            }
            else
            {
                collisions++;
            }
        }

        // Two or more unique overlaps earn 20 points, one earns 10, and none earns 0.
        var fingerprintPoints = uniqueOverlap >= 2 ? 20 : uniqueOverlap == 1 ? 10 : 0;
        AddIf(fingerprintPoints > 0, "unique-transaction-overlap", fingerprintPoints,
            uniqueOverlap == 1
                ? "One transaction fingerprint overlaps uniquely."
                : $"{uniqueOverlap} transaction fingerprints overlap uniquely.");

        // Continuity evidence is either proven balance continuity or at least one unique
        // fingerprint overlap. A collision by itself does not count as continuity.
        return new AccountSourceMatchCandidateResult
        {
            AccountId = candidate.AccountId,
            BindingId = candidate.BindingId,
            Status = status,
            Score = score,
            IsLifecycleEligible = status is not ("closed" or "replaced"),
            HasContinuityEvidence = hasBalanceContinuity || uniqueOverlap > 0,
            UniqueOverlapCount = uniqueOverlap,
            CollisionFingerprintCount = collisions,
            Components = components,
            ConflictCodes = conflicts
        };
    }

    /// <summary>
    /// Identical transactions on the same side increase one key's count rather than adding new
    /// keys. A malformed transaction throws through the fingerprint call.
    /// </summary>
    private static Dictionary<string, int> FingerprintCounts(
        string currencyCode,
        string normalizationVersion,
        IReadOnlyList<AccountSourceObservedTransaction> transactions)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var transaction in transactions)
        {
            var fingerprint = CrossSourceTransactionFingerprint(currencyCode, normalizationVersion, transaction);
            counts[fingerprint] = counts.GetValueOrDefault(fingerprint) + 1;
        }

        return counts;
    }

    /// <summary>
    /// Both keys must be non-empty on both sides, so two absent provider account keys never count
    /// as a match. Source kind and identity version are required fields and are always non-empty.
    /// </summary>
    private static bool ScopedAccountIdentityMatches(NormalizedEvidence left, NormalizedEvidence right) =>
        left.ProviderKey.Length > 0 &&
        right.ProviderKey.Length > 0 &&
        left.ProviderAccountKey.Length > 0 &&
        right.ProviderAccountKey.Length > 0 &&
        string.Equals(left.SourceKind, right.SourceKind, StringComparison.Ordinal) &&
        string.Equals(left.ProviderKey, right.ProviderKey, StringComparison.Ordinal) &&
        string.Equals(left.SourceIdentityVersion, right.SourceIdentityVersion, StringComparison.Ordinal) &&
        string.Equals(left.ProviderAccountKey, right.ProviderAccountKey, StringComparison.Ordinal);

    private static bool SameObserved(string left, string right) =>
        left.Length > 0 && right.Length > 0 && string.Equals(left, right, StringComparison.Ordinal);

    /// <summary>
    /// The observed list is bounded here, but its transactions are only validated when they are
    /// fingerprinted.
    /// </summary>
    private static NormalizedEvidence NormalizeEvidence(AccountSourceIdentityEvidence evidence, string owner)
    {
        if (evidence is null)
        {
            throw new ArgumentException($"The {owner} identity evidence is required.");
        }

        var observed = evidence.ObservedTransactions ?? [];
        if (observed.Count > MaxObservedTransactionsPerSide)
        {
            throw new ArgumentException($"The {owner} may contain at most {MaxObservedTransactionsPerSide} observed transactions.");
        }

        // Source kind is lowercased, provider key and mask are uppercased tokens, hex keys must
        // already be lowercase, and names and types use comparable folding. Absent optional fields
        // become empty strings.
        return new NormalizedEvidence(
            RequireText(evidence.SourceKind, 32, $"{owner} source kind").ToLowerInvariant(),
            NormalizeOptionalToken(evidence.ProviderKey, 64, $"{owner} provider key"),
            NormalizeOptionalLowerHex(evidence.ProviderAccountKey, 64, $"{owner} provider account key"),
            NormalizeOptionalLowerHex(evidence.InstitutionKey, 64, $"{owner} institution key"),
            NormalizeOptionalToken(evidence.Mask, 8, $"{owner} mask"),
            NormalizeOptionalComparable(evidence.OfficialName, 256, $"{owner} official name"),
            NormalizeOptionalComparable(evidence.AccountType, 64, $"{owner} account type"),
            RequireText(evidence.SourceIdentityVersion, 64, $"{owner} source identity version"),
            observed);
    }

    private static string RequireStatus(string status)
    {
        // Values are trimmed and lowercased, so " Active " is accepted as "active".
        var value = RequireText(status, 16, "candidate binding status").ToLowerInvariant();
        return value is "active" or "degraded" or "revoked" or "replaced" or "closed" or "reopened"
            ? value
            : throw new ArgumentException("The candidate binding status is not recognized.");
    }

    private static string RequireBalanceContinuity(string value)
    {
        var result = RequireText(value, 16, "balance continuity").ToLowerInvariant();
        return result is "consistent" or "inconsistent" or "unknown"
            ? result
            : throw new ArgumentException("The candidate balance-continuity value is not recognized.");
    }

    /// <summary>
    /// Blank input becomes an empty string. Any other value must be exactly the given length in
    /// lowercase hex, and uppercase hex is rejected rather than lowered.
    /// </summary>
    private static string NormalizeOptionalLowerHex(string? value, int length, string name)
    {
        var normalized = value?.Trim() ?? "";
        if (normalized.Length == 0)
        {
            return "";
        }

        RequireLowerHex(normalized, length, name);
        return normalized;
    }

    private static string NormalizeOptionalToken(string? value, int maximumLength, string name)
    {
        var normalized = value?.Trim() ?? "";
        return normalized.Length == 0 ? "" : RequireToken(normalized, 1, maximumLength, name).ToUpperInvariant();
    }

    private static string NormalizeOptionalComparable(string? value, int maximumLength, string name)
    {
        var normalized = value?.Trim() ?? "";
        return normalized.Length == 0 ? "" : NormalizeComparable(normalized, maximumLength, name);
    }

    /// <summary>
    /// Applies NFKC, keeps letters and digits uppercased, and collapses each run of other
    /// characters into one space. For example, "  Acme, Inc. " becomes "ACME INC".
    /// </summary>
    private static string NormalizeComparable(string value, int maximumLength, string name)
    {
        var folded = RequireText(value, maximumLength, name).Normalize(NormalizationForm.FormKC);
        var output = new StringBuilder(folded.Length);
        var separatorPending = false;
        foreach (var character in folded)
        {
            if (char.IsLetterOrDigit(character))
            {
                if (separatorPending && output.Length > 0)
                {
                    output.Append(' ');
                }

                output.Append(char.ToUpperInvariant(character));
                separatorPending = false;
            }
            else
            {
                // A separator is only pending after some output exists, and a space is written
                // only before a following letter or digit, so leading and trailing punctuation
                // never produce spaces.
                separatorPending = output.Length > 0;
            }
        }

        return output.Length == 0
            ? throw new ArgumentException($"The {name} must contain at least one letter or digit.")
            : output.ToString();
    }

    private static string RequireToken(string value, int minimumLength, int maximumLength, string name)
    {
        var text = RequireText(value, maximumLength, name);
        // Only letters, digits, '-', '.' and '_' are allowed, and the length is checked after
        // trimming.
        return text.Length < minimumLength || text.Any(character =>
            !char.IsLetterOrDigit(character) && character is not ('-' or '.' or '_'))
            ? throw new ArgumentException($"The {name} must be a {minimumLength}-{maximumLength} character token.")
            : text;
    }

    private static string RequireText(string value, int maximumLength, string name)
    {
        // Null and whitespace-only input are treated as empty and rejected. Otherwise the trimmed
        // text is returned.
        var text = value?.Trim() ?? "";
        return text.Length == 0 || text.Length > maximumLength
            ? throw new ArgumentException($"The {name} must contain 1-{maximumLength} characters.")
            : text;
    }

    private static void RequireLowerHex(string value, int length, string name)
    {
        // Because 'and' binds tighter than 'or', this tests below '0', between '9' and 'a', or
        // above 'f'. The value is not trimmed, so surrounding spaces fail.
        if (value is null || value.Length != length || value.Any(character =>
            character is < '0' or > '9' and < 'a' or > 'f'))
        {
            throw new ArgumentException($"The {name} must be exactly {length} lowercase hexadecimal characters.");
        }
    }

    /// <summary>
    /// Holds the validated evidence of one side, with empty strings standing for absent optional
    /// fields.
    /// </summary>
    private sealed record NormalizedEvidence(
        string SourceKind,
        string ProviderKey,
        string ProviderAccountKey,
        string InstitutionKey,
        string Mask,
        string OfficialName,
        string AccountType,
        string SourceIdentityVersion,
        IReadOnlyList<AccountSourceObservedTransaction> ObservedTransactions);

    /// <summary>
    /// Pairs the binding chosen to represent an account with that account's highest binding score,
    /// which is used for ranking and for the lead.
    /// </summary>
    private sealed record AccountMatchCandidate(
        AccountSourceMatchCandidateResult Representative,
        int RankingScore);
}
