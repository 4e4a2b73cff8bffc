/*
 * Keeps the reviewed source-binding and row-provenance registries as CSV text in the data folder,
 * with validators and fixed formats used when rows are read and written. Records a
 * restore-incomplete marker, and RefuseWritesOverAnIncompleteRestore throws while it exists,
 * except during the marker's own write or delete. Applies account merges and splits through stored
 * intents. A caller previews a mutation and passes its plan hash. The apply method checks that
 * hash against a fresh preview, saves an intent holding the before and after text of each affected
 * file, then replays it. Pending intents are found again by enumeration and replayed in
 * prepared-time, then plan-hash order, either stopping at the first failure or independently with
 * one outcome per intent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// The reviewed financial-source identity registry. It maps an institution,
/// access connection, provider account key and type to the user's reviewed
/// account, and records unfinished restores and account merge/split intents.
/// </summary>
public partial class DataService
{
    /// <summary>
    /// Replaces the whole provenance file with the header plus the given rows sorted by
    /// TransactionId, so the file's bytes do not depend on the order rows arrive in. Because
    /// OrderBy is stable, rows sharing a TransactionId keep their input order.
    /// </summary>
    private void RewriteAccountSourceRowProvenance(
        IEnumerable<AccountSourceRowProvenanceRecord> rows)
    {
        // The invariant culture makes transaction ids render the same digits on every machine
        // locale, so the written text stays comparable byte for byte.
        StringWriter writer = new(CultureInfo.InvariantCulture);
        writer.WriteLine(AccountSourceRowProvenanceHeader);
        foreach (AccountSourceRowProvenanceRecord row in rows.OrderBy(value => value.TransactionId))
            WriteCsvRow(writer, [
                row.TransactionId.ToString(CultureInfo.InvariantCulture),
                row.SourceRowIdentity,
                row.BindingId,
                row.ReviewedFingerprint]);
        // The text is built in memory first, so the file is written with one WriteDataText call
        // rather than row by row.
        WriteDataText(AccountSourceRowProvenanceFile, writer.ToString());
    }

    /// <summary>
    /// Compares only the first line of the file, up to the first CR or LF, with the expected
    /// header, ordinally and after stripping any leading byte-order marks. For example,
    /// "A,B\r\nrow" gives lineEnd 3 and header "A,B". An empty file gives an empty header, which
    /// fails unless expected is also empty.
    /// </summary>
    private void RequireAccountSourceRegistryHeader(
        string fileName,
        string expected,
        string malformedMessage)
    {
        string text = ReadDataText(fileName);
        int lineEnd = text.IndexOfAny(['\r', '\n']);
        string header = (lineEnd < 0 ? text : text[..lineEnd]).TrimStart('\uFEFF');
        if (!string.Equals(header, expected, StringComparison.Ordinal))
            throw new AccountSourceBindingRegistryException(malformedMessage);
    }

    /// <summary>
    /// Throws one generic InvalidDataException at the first failed rule. Institution and connection
    /// keys may be blank, but otherwise must be lower hex of Sha256HexLength, and the source
    /// account key is always required. Provider key, account type and the two version strings must
    /// be tokens (see IsBoundedToken), and only the provider key and account type may be blank. All
    /// timestamps must carry DateTimeKind.Utc, with FirstSeenUtc &lt;= LastSeenUtc, and
    /// LastSuccessUtc, when set, no later than LastSeenUtc.
    /// </summary>
    private static void ValidateAccountSourceBinding(AccountSourceBindingRecord binding)
    {
        if (!IsLowerHex(binding.BindingId, CalendarUidSecretBytes)
            || binding.AccountId <= 0
            || !AccountSourceKinds.All.Contains(binding.SourceKind)
            || !IsBoundedToken(binding.ProviderKey, Sha256HexLength, allowBlank: true)
            || (binding.InstitutionKey.Length > 0
                && !IsLowerHex(binding.InstitutionKey, Sha256HexLength))
            || (binding.ConnectionKey.Length > 0
                && !IsLowerHex(binding.ConnectionKey, Sha256HexLength))
            || !IsLowerHex(binding.SourceAccountKey, Sha256HexLength)
            || !IsBoundedDisplay(binding.Mask, 32)
            || !IsBoundedDisplay(binding.OfficialName, 256)
            || !IsBoundedToken(binding.AccountType, Sha256HexLength, allowBlank: true)
            || binding.FirstSeenUtc.Kind != DateTimeKind.Utc
            || binding.LastSeenUtc.Kind != DateTimeKind.Utc
            || binding.LastSeenUtc < binding.FirstSeenUtc
            || (binding.LastSuccessUtc.HasValue
                && (binding.LastSuccessUtc.Value.Kind != DateTimeKind.Utc
                    || binding.LastSuccessUtc.Value > binding.LastSeenUtc))
            || !AccountSourceBindingStatuses.All.Contains(binding.Status)
            || !IsBoundedToken(binding.SourceIdentityVersion, Sha256HexLength, false)
            || !IsBoundedToken(binding.NormalizationVersion, Sha256HexLength, false))
            throw new InvalidDataException("The reviewed account source binding is invalid.");
    }

    /// <summary>
    /// Ordinal equality of nine evidence fields, including display fields such as Mask and
    /// OfficialName. A candidate differing from a binding only in its mask therefore does not
    /// match. AccountId, status, timestamps and NormalizationVersion are not compared.
    /// </summary>
    private static bool AccountSourceCandidateStaticEvidenceMatches(
        AccountSourceIdentityEvidence evidence,
        AccountSourceBindingRecord binding) =>
        string.Equals(evidence.SourceKind, binding.SourceKind, StringComparison.Ordinal)
        && string.Equals(evidence.ProviderKey, binding.ProviderKey, StringComparison.Ordinal)
        && string.Equals(evidence.ConnectionKey, binding.ConnectionKey, StringComparison.Ordinal)
        && string.Equals(
            evidence.ProviderAccountKey,
            binding.SourceAccountKey,
            StringComparison.Ordinal)
        && string.Equals(
            evidence.InstitutionKey,
            binding.InstitutionKey,
            StringComparison.Ordinal)
        && string.Equals(evidence.Mask, binding.Mask, StringComparison.Ordinal)
        && string.Equals(
            evidence.OfficialName,
            binding.OfficialName,
            StringComparison.Ordinal)
        && string.Equals(evidence.AccountType, binding.AccountType, StringComparison.Ordinal)
        && string.Equals(
            evidence.SourceIdentityVersion,
            binding.SourceIdentityVersion,
            StringComparison.Ordinal);

    /// <summary>
    /// Compares identity fields only: binding id, account, kind, provider, institution, connection,
    /// source account key and identity version. Two records that differ only in mask, name, type,
    /// status, timestamps or normalization version count as the same identity.
    /// </summary>
    private static bool SameAccountSourceBindingIdentity(
        AccountSourceBindingRecord left,
        AccountSourceBindingRecord right) =>
        string.Equals(left.BindingId, right.BindingId, StringComparison.Ordinal)
        && left.AccountId == right.AccountId
        && string.Equals(left.SourceKind, right.SourceKind, StringComparison.Ordinal)
        && string.Equals(left.ProviderKey, right.ProviderKey, StringComparison.Ordinal)
        && string.Equals(left.InstitutionKey, right.InstitutionKey, StringComparison.Ordinal)
        && string.Equals(left.ConnectionKey, right.ConnectionKey, StringComparison.Ordinal)
        && string.Equals(left.SourceAccountKey, right.SourceAccountKey, StringComparison.Ordinal)
        && string.Equals(
            left.SourceIdentityVersion,
            right.SourceIdentityVersion,
            StringComparison.Ordinal);

    /// <summary>
    /// A provenance row needs a positive transaction id, a canonical source row identity, a binding
    /// id in the same hex form that bindings use, and a fingerprint of Sha256HexLength lower-hex
    /// characters.
    /// </summary>
    private static void ValidateAccountSourceRowProvenance(AccountSourceRowProvenanceRecord row)
    {
        if (row.TransactionId <= 0
            || !IsCanonicalSourceRowIdentity(row.SourceRowIdentity)
            || !IsLowerHex(row.BindingId, CalendarUidSecretBytes)
            || !IsLowerHex(row.ReviewedFingerprint, Sha256HexLength))
            throw new InvalidDataException(
                "The reviewed account source row provenance is invalid.");
    }

    /// <summary>
    /// Accepts ASCII letters, digits, '-', '.' and '_' only, up to maxLength characters. For
    /// example, "checking_1" passes and "my account" fails on the space. An empty string passes
    /// only when allowBlank is true.
    /// </summary>
    private static bool IsBoundedToken(string value, int maxLength, bool allowBlank) =>
        (allowBlank || value.Length > 0)
        && value.Length <= maxLength
        && value.All(character =>
            char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '_');

    /// <summary>
    /// Display text may be empty and may contain any non-control characters, including spaces and
    /// non-ASCII letters, up to maxLength characters.
    /// </summary>
    private static bool IsBoundedDisplay(string value, int maxLength) =>
        value.Length <= maxLength && value.All(character => !char.IsControl(character));

    /// <summary>
    /// ToUniversalTime treats a value of Unspecified kind as local time before converting it. The
    /// result always has seven fractional digits and a trailing Z, so its width is a fixed 28
    /// characters.
    /// </summary>
    private static string CanonicalUtc(DateTime value) =>
        value.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only the exact layout CanonicalUtc writes. AssumeUniversal together with
    /// AdjustToUniversal returns a value of Kind Utc, which ValidateAccountSourceBinding requires.
    /// </summary>
    private static bool TryParseCanonicalUtc(string value, out DateTime parsed) =>
        DateTime.TryParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out parsed);

    /// <summary>
    /// A blank field means "no value" and succeeds with null, while a non-blank field that is not
    /// canonical fails. This keeps a missing timestamp distinct from a malformed one.
    /// </summary>
    private static bool TryParseOptionalCanonicalUtc(string value, out DateTime? parsed)
    {
        parsed = null;
        if (value.Length == 0)
            return true;
        if (!TryParseCanonicalUtc(value, out DateTime canonical))
            return false;
        parsed = canonical;
        return true;
    }

    /// <summary>
    /// Hashes the money-visible fields of a ledger row together with its source row identity, so
    /// any later change to date, amount, description, payee or identity gives a different
    /// fingerprint. Only rows that already have a positive id and a source identity can be
    /// fingerprinted.
    /// </summary>
    private static string ReviewedSourceRowFingerprint(LedgerTransaction row)
    {
        if (row.TransactionId <= 0 || string.IsNullOrEmpty(row.SourceRowIdentity))
            throw new InvalidDataException("A durable source row is required for provenance.");

        // The leading constant separates these hashes from other hashed inputs. Only the calendar
        // day of Date is used, and Amount is rounded to two decimals, for example 12.5 becomes
        // "12.50". A null description or payee hashes the same as an empty one.
        string[] parts =
        [
            "account-source-row-provenance-v1",
            row.TransactionId.ToString(CultureInfo.InvariantCulture),
            row.Date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            row.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            row.Description ?? "",
            row.Payee ?? "",
            row.SourceRowIdentity
        ];
        // Parts are joined with NUL so that field boundaries cannot shift, for example "ab"+"c"
        // versus "a"+"bc". The hex digest is lowercased because ToHexString returns upper case and
        // the validators expect lower hex.
        return Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\u0000', parts))))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Records that a financial restore did not finish. Every later ledger
    /// mutation refuses until the marker is cleared.
    /// </summary>
    public void WriteAccountSourceRestoreIncompleteMarker(string reason)
    {
        // The "O" round-trip format keeps the full UTC instant. Encoding the timestamp and the
        // reason escapes quotes and control characters so that neither can break the JSON body.
        JsonEncodedText timestamp = JsonEncodedText.Encode(
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // A null reason is stored as an empty string after trimming.
        JsonEncodedText encodedReason = JsonEncodedText.Encode((reason ?? "").Trim());
        // The $$ raw string makes single braces literal JSON, while {{...}} inserts the encoded
        // values.
        string body =
            $$"""{"recordedAtUtc":"{{timestamp}}","reason":"{{encodedReason}}"}""";
        // The witness flag is set only while the lease is held, and it lets this write pass
        // RefuseWritesOverAnIncompleteRestore. The finally block clears the flag even when the
        // write throws, so the exemption never outlives this call.
        using var _ = AcquireDataWriteLease();
        _financialRestoreWitnessWrite = true;
        try { WriteDataText(AccountSourceRestoreIncompleteMarkerFile, body); }
        finally { _financialRestoreWitnessWrite = false; }
    }

    /// <summary>
    /// Returns null only when no marker file exists. A marker whose JSON cannot be parsed, or whose
    /// reason is missing or blank, returns the fallback text instead, so a damaged marker still
    /// reports an unfinished restore.
    /// </summary>
    public string? ReadAccountSourceRestoreIncompleteMarker()
    {
        if (!DataFileExists(AccountSourceRestoreIncompleteMarkerFile))
            return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(ReadDataText(AccountSourceRestoreIncompleteMarkerFile));
            if (document.RootElement.TryGetProperty("reason", out JsonElement reason)
                && reason.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(reason.GetString()))
                return reason.GetString();
        }
        catch (Exception)
        {
        }
        return "A previous restore did not finish.";
    }

    /// <summary>
    /// Recovery counts as pending when a financial write is pending, a restore marker exists, or
    /// any merge/split intent is pending or unreadable. These are checked in that order, and the
    /// first hit returns true.
    /// </summary>
    public bool AccountSourceRecoveryStillPending()
    {
        if (HasPendingFinancialWrite)
            return true;
        if (ReadAccountSourceRestoreIncompleteMarker() is not null)
            return true;
        return AnyAccountSourceMutationIntentNeedsRecovery();
    }

    /// <summary>
    /// Returns the stored merge/split intent paths that are still pending or
    /// cannot be read, including future or malformed data.
    /// </summary>
    public IReadOnlyList<string> AccountSourceMutationIntentsAwaitingRecovery()
    {
        // Only JSON, data-format and cryptographic failures mark an intent as blocked. Other
        // exceptions, such as I/O errors, propagate out of this method.
        List<string> blocked = [];
        foreach (string path in EnumerateStoredAccountSourceMutationIntents())
        {
            try
            {
                if (LoadAccountSourceMutationIntent(path).State == "pending")
                    blocked.Add(path);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException
                or System.Security.Cryptography.CryptographicException)
            {
                blocked.Add(path);
            }
        }
        return blocked;
    }

    /// <summary>
    /// Returns the intent's source and target account ids, or null when the intent cannot be read
    /// for any of the listed reasons, including I/O and access errors.
    /// </summary>
    public (int FromAccountId, int ToAccountId)? AccountSourceMutationIntentAccounts(string path)
    {
        try
        {
            AccountSourceMutationIntent i = LoadAccountSourceMutationIntent(path);
            return (i.FromAccountId, i.TargetAccountId);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException
            or System.Security.Cryptography.CryptographicException or IOException
            or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes the marker under the same lease-and-flag pattern as the write, so the delete itself
    /// is exempt from the marker check.
    /// </summary>
    public void ClearAccountSourceRestoreIncompleteMarker()
    {
        using var _ = AcquireDataWriteLease();
        _financialRestoreWitnessWrite = true;
        try { DeleteDataFile(AccountSourceRestoreIncompleteMarkerFile); }
        finally { _financialRestoreWitnessWrite = false; }

        // Sealing the retained plaintext captures is best effort; a failure is
        // logged and retried later.
        try { SealLegacyPlaintextStaging(); }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
            // The warning is logged only when a logger is present. Either way the marker is
            // already deleted at this point.
            _log?.LogWarning(ex,
                "Could not seal plaintext browser captures after clearing the restore witness; the next capture, drain or start will retry");
        }
    }

    /// <summary>
    /// Checks the file system directly through DataPath, separately from DataFileExists.
    /// </summary>
    public bool HasAccountSourceRestoreIncompleteMarker =>
        File.Exists(DataPath(AccountSourceRestoreIncompleteMarkerFile));

    /// <summary>
    /// Refuses ledger writes while an unfinished restore is recorded, except
    /// the restore witness's own write.
    /// </summary>
    private void RefuseWritesOverAnIncompleteRestore()
    {
        // The set-aside check runs before the witness exemption, so even the marker's own write or
        // delete can be refused by it.
        RefuseWritesOverAnUnfinishedSetAside();
        if (_financialRestoreWitnessWrite)
            return;
        if (HasAccountSourceRestoreIncompleteMarker)
            throw new IncompleteRestoreWriteRefusedException();
    }

    /// <summary>Process-local hook used by integrity tests to observe the mutation phases.</summary>
    public Action<string>? AccountSourceMutationCheckpoint { get; set; }

    /// <summary>Process-local timing hook used by integrity tests.</summary>
    public Action? BeforeMergeAccountsLock { get; set; }

    /// <summary>
    /// Retries with the same plan hash are idempotent. If an intent for that hash is already
    /// stored, the arguments must match it and the stored intent is replayed, so an interrupted
    /// merge resumes instead of previewing again.
    /// </summary>
    public AccountSourceMutationResult ApplyCanonicalAccountMerge(
        int fromAccountId,
        int toAccountId,
        string currencyCode,
        string normalizationVersion,
        string expectedPlanHash) =>
        WithDataWriteLock(() =>
        {
            // The plan hash must be lower hex of Sha256HexLength before it is used to look up a
            // stored intent.
            RequireHex(expectedPlanHash, Sha256HexLength, "account source mutation plan hash");
            AccountSourceMutationIntent? existing = TryLoadAccountSourceMutationIntent(expectedPlanHash);
            if (existing is not null)
            {
                EnsureMergeIntentMatches(existing, fromAccountId, toAccountId, currencyCode, normalizationVersion);
                return ReplayAccountSourceMutationIntent(existing);
            }

            // Other pending intents are replayed first so that the fresh preview sees their
            // effects. If any of them throws, this merge stops before its own intent is written.
            RecoverOtherPendingAccountSourceMutations(expectedPlanHash);
            AccountSourceMergePreview preview = PreviewCanonicalAccountMerge(
                fromAccountId,
                toAccountId,
                currencyCode,
                normalizationVersion);
            // The freshly computed plan hash must equal the reviewed one. This rejects a plan
            // whose account state changed since the preview.
            EnsureApplicablePlan(preview.CanApply, preview.PlanHash, expectedPlanHash);
            AccountSourceMutationIntent intent = BuildMergeIntent(preview, currencyCode, normalizationVersion);
            RequireReadableAccountIdRegistry();
            // The intent, including every file's before and after text, is saved before any ledger
            // file changes, so a crash after this line can be finished by replay.
            SaveAccountSourceMutationIntent(intent);
            // Test hook marking the point between a saved intent and its replay.
            AccountSourceMutationCheckpoint?.Invoke("after-intent-write");
            return ReplayAccountSourceMutationIntent(intent);
        });

    /// <summary>
    /// Follows the same resume, recover, preview, verify, save and replay order as the merge, keyed
    /// by the split's plan hash.
    /// </summary>
    public AccountSourceMutationResult ApplyCanonicalAccountSplit(
        string bindingId,
        DateTime effectiveFrom,
        int targetAccountId,
        string expectedPlanHash) =>
        WithDataWriteLock(() =>
        {
            RequireHex(expectedPlanHash, Sha256HexLength, "account source mutation plan hash");
            AccountSourceMutationIntent? existing = TryLoadAccountSourceMutationIntent(expectedPlanHash);
            if (existing is not null)
            {
                EnsureSplitIntentMatches(existing, bindingId, effectiveFrom, targetAccountId);
                return ReplayAccountSourceMutationIntent(existing);
            }

            RecoverOtherPendingAccountSourceMutations(expectedPlanHash);
            AccountSourceSplitPreview preview = PreviewCanonicalAccountSplit(
                bindingId,
                effectiveFrom,
                targetAccountId);
            EnsureApplicablePlan(preview.CanApply, preview.PlanHash, expectedPlanHash);
            AccountSourceMutationIntent intent = BuildSplitIntent(preview);
            RequireReadableAccountIdRegistry();
            SaveAccountSourceMutationIntent(intent);
            AccountSourceMutationCheckpoint?.Invoke("after-intent-write");
            return ReplayAccountSourceMutationIntent(intent);
        });

    /// <summary>
    /// Replays every pending intent in prepared-time order, with plan hash as the tie-breaker. An
    /// unreadable intent or a failing replay throws and stops the rest, but replays already done
    /// stay applied.
    /// </summary>
    public IReadOnlyList<AccountSourceMutationResult> RecoverPendingAccountSourceMutations() =>
        WithDataWriteLock(() => EnumerateStoredAccountSourceMutationIntents()
            .Select(LoadAccountSourceMutationIntent)
            .Where(intent => intent.State == "pending")
            .OrderBy(intent => intent.PreparedAtUtc)
            .ThenBy(intent => intent.PlanHash, StringComparer.Ordinal)
            .Select(ReplayAccountSourceMutationIntent)
            .ToArray());

    /// <summary>
    /// Recovers affected pending intents without letting one failed or
    /// externally changed ledger block an unrelated replay. Readable intents
    /// replay in prepared order; each affected-file check still prevents its
    /// own intent from overwriting a third writer's bytes.
    /// </summary>
    public IReadOnlyList<AccountSourceMutationRecoveryOutcome> RecoverPendingAccountSourceMutationsIndependently()
    {
        // Runs the preconditions in a fixed order under the lease: restore check, encryption
        // setup, finishing a pending financial write, phone-journal check, then the folder pin.
        using var _ = AcquireDataWriteLease();
        RefuseWritesOverAnIncompleteRestore();
        EnsureEncryptionInit();
        // A pending financial write must finish landing before the merge/split
        // replay compares the affected files.
        RecoverFinancialWrite();
        // Pending phone journals are checked before any merge or split replay touches ledger
        // files.
        RefusePendingPhoneJournalsBeforeUnrelatedWrite();
        // Refuse a replacement folder before reading the pending-intent
        // inventory that decides whether there is work at all.
        lock (_writeGate)
            EnsurePinnedFolderStillCurrent();
        // Returns an empty list without taking the write lock when no intent is pending or
        // unreadable.
        if (!AnyAccountSourceMutationIntentNeedsRecovery())
            return [];

        return RecoverPendingAccountSourceMutationsIndependentlyLocked();
    }

    /// <summary>
    /// Any exception while loading counts as needing recovery. This filter is broader than the one
    /// in AccountSourceMutationIntentsAwaitingRecovery.
    /// </summary>
    private bool AnyAccountSourceMutationIntentNeedsRecovery()
    {
        foreach (string path in EnumerateStoredAccountSourceMutationIntents())
        {
            try
            {
                if (LoadAccountSourceMutationIntent(path).State == "pending")
                    return true;
            }
            catch (Exception)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Works in two passes. The first loads every stored intent, recording each unreadable one as
    /// an outcome under the plan hash taken from its file name. The second replays the pending
    /// intents in prepared-time, then plan-hash order, turning each exception into an outcome so
    /// that later intents still run.
    /// </summary>
    private IReadOnlyList<AccountSourceMutationRecoveryOutcome>
        RecoverPendingAccountSourceMutationsIndependentlyLocked() =>
        WithDataWriteLock(() =>
        {
            List<AccountSourceMutationRecoveryOutcome> outcomes = [];
            List<AccountSourceMutationIntent> pending = [];
            foreach (string path in EnumerateStoredAccountSourceMutationIntents())
            {
                try
                {
                    AccountSourceMutationIntent intent = LoadAccountSourceMutationIntent(path);
                    if (intent.State == "pending")
                        pending.Add(intent);
                }
                catch (Exception ex)
                {
                    outcomes.Add(AccountSourceMutationRecoveryOutcome.Unreadable(
                        AccountSourceMutationPlanHashFromPath(path),
                        ex.Message));
                }
            }

            foreach (AccountSourceMutationIntent intent in pending
                .OrderBy(intent => intent.PreparedAtUtc)
                .ThenBy(intent => intent.PlanHash, StringComparer.Ordinal))
            {
                try
                {
                    outcomes.Add(AccountSourceMutationRecoveryOutcome.From(
                        ReplayAccountSourceMutationIntent(intent)));
                }
                catch (AccountSourceMutationFileChangedException ex)
                {
                    outcomes.Add(AccountSourceMutationRecoveryOutcome.ChangedOutside(
                        intent.PlanHash,
                        ex.Message));
                }
                catch (Exception ex)
                {
                    outcomes.Add(AccountSourceMutationRecoveryOutcome.Failure(
                        intent.PlanHash,
                        ex.Message));
                }
            }

            // The cast makes the lambda return the interface type this method declares rather than
            // List.
            return (IReadOnlyList<AccountSourceMutationRecoveryOutcome>)outcomes;
        });

    /// <summary>
    /// Uses the file name without its extension as the plan hash, for example "abc.json" gives
    /// "abc".
    /// </summary>
    private static string AccountSourceMutationPlanHashFromPath(string path) =>
        Path.GetFileNameWithoutExtension(path) ?? "";

    /// <summary>
    /// Unlike independent recovery, an unreadable intent throws here, and a failing replay
    /// propagates to the caller.
    /// </summary>
    private void RecoverOtherPendingAccountSourceMutations(string expectedPlanHash)
    {
        foreach (string path in EnumerateStoredAccountSourceMutationIntents())
        {
            AccountSourceMutationIntent intent = LoadAccountSourceMutationIntent(path);
            if (intent.State == "pending"
                && !HashesEqual(intent.PlanHash, expectedPlanHash))
            {
                ReplayAccountSourceMutationIntent(intent);
            }
        }
    }

    /// <summary>
    /// Staleness is checked before applicability, so a changed account state reports a stale plan
    /// rather than a collision.
    /// </summary>
    private static void EnsureApplicablePlan(
        bool canApply,
        string actualPlanHash,
        string expectedPlanHash)
    {
        if (!HashesEqual(actualPlanHash, expectedPlanHash))
            throw new InvalidOperationException("The reviewed account source mutation plan is stale. Preview the current account state again.");
        if (!canApply)
            throw new InvalidOperationException("The reviewed account source mutation still has unresolved collisions or provenance evidence.");
    }

    /// <summary>
    /// Builds the merge intent by reading each affected file's current text and computing its text
    /// after the merge, for bindings, OFX bindings, balances, transactions, accounts and the
    /// statement registry. Nothing is written here, and any mismatch with the preview throws first.
    /// </summary>
    private AccountSourceMutationIntent BuildMergeIntent(
        AccountSourceMergePreview preview,
        string currencyCode,
        string normalizationVersion)
    {
        List<Account> accounts = LoadAccountsFromFlatFile();
        Account target = accounts.Single(account => account.AccountId == preview.ToAccountId);
        // Each file's current text is read before its rows are parsed, so the stored before-text
        // matches what was parsed.
        string currentTransactions = ReadDataTextOrBlank("transactions.csv");
        List<Dictionary<string, string>> transactions = DataFileExists("transactions.csv")
            ? ReadCsv("transactions.csv")
            : [];
        // Collects the source account's transaction ids, sorted. A non-numeric id becomes 0, which
        // the check further down rejects.
        int[] transactionIds = transactions
            .Where(row => int.TryParse(row.GetValueOrDefault("AccountId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int accountId)
                && accountId == preview.FromAccountId)
            .Select(row => int.TryParse(row.GetValueOrDefault("TransactionId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int transactionId) ? transactionId : 0)
            .OrderBy(transactionId => transactionId)
            .ToArray();
        int transactionCount = 0;
        // Moves each source-account transaction to the target, taking the target's AccountName,
        // and counts the moved rows for the check against the preview.
        foreach (Dictionary<string, string> transaction in transactions)
        {
            if (int.TryParse(transaction.GetValueOrDefault("AccountId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int accountId)
                && accountId == preview.FromAccountId)
            {
                transaction["AccountId"] = preview.ToAccountId.ToString(CultureInfo.InvariantCulture);
                transaction["AccountName"] = target.AccountName;
                transactionCount++;
            }
        }

        string currentBalances = ReadDataTextOrBlank("account_balances.csv");
        List<Dictionary<string, string>> balances = DataFileExists("account_balances.csv")
            ? ReadCsv("account_balances.csv")
            : [];
        int balanceCount = 0;
        foreach (Dictionary<string, string> balance in balances)
        {
            if (int.TryParse(balance.GetValueOrDefault("AccountId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int accountId)
                && accountId == preview.FromAccountId)
            {
                balance["AccountId"] = preview.ToAccountId.ToString(CultureInfo.InvariantCulture);
                balanceCount++;
            }
        }

        // The dictionary keeps the source-account bindings as they were before the loop below
        // replaces list entries with copies, so the OFX check compares against the pre-merge
        // account id. ToDictionary throws if two bindings share a BindingId.
        List<AccountSourceBindingRecord> bindings = ReadAccountSourceBindings();
        Dictionary<string, AccountSourceBindingRecord> genericByIdentity = bindings
            .Where(binding => binding.AccountId == preview.FromAccountId)
            .ToDictionary(binding => binding.BindingId, StringComparer.Ordinal);
        for (int i = 0; i < bindings.Count; i++)
            if (bindings[i].AccountId == preview.FromAccountId)
                bindings[i] = bindings[i] with { AccountId = preview.ToAccountId };
        string currentOfxBindings = ReadDataTextOrBlank(OfxSourceBindingsFile);
        List<OfxSourceBinding> ofxBindings = ReadOfxSourceBindings();
        for (int i = 0; i < ofxBindings.Count; i++)
        {
            // A legacy OFX binding that shares a BindingId with a source-account generic binding
            // must agree with it on account, source account key and institution. Otherwise the
            // merge stops before any file changes.
            if (genericByIdentity.TryGetValue(ofxBindings[i].BindingId, out AccountSourceBindingRecord? identity)
                && (ofxBindings[i].AccountId != identity.AccountId
                    || !string.Equals(
                        ofxBindings[i].SourceAccountKey,
                        identity.SourceAccountKey,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        ofxBindings[i].InstitutionKey,
                        identity.InstitutionKey,
                        StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "The reviewed generic and legacy OFX source bindings no longer agree.");
            }

            // Only after that check is the OFX binding moved to the target account.
            if (ofxBindings[i].AccountId == preview.FromAccountId)
                ofxBindings[i] = ofxBindings[i] with { AccountId = preview.ToAccountId };
        }

        // Only the source account row is removed, and the target keeps its existing row.
        accounts.RemoveAll(account => account.AccountId == preview.FromAccountId);
        string accountsText = AccountsCsvText(accounts);
        string currentStatementText = ReadDataTextOrBlank(AccountStatementRegistryFile);
        string statementText = AccountStatementRegistryAfterMerge(
            preview.FromAccountId,
            preview.ToAccountId,
            preview.AffectedStatementPeriodIds);
        // The rows must still match the preview: ids positive and distinct, and both transaction
        // counts and the balance count equal to what was reviewed. For example, if the preview
        // counted 3 source transactions and one was added since, the count becomes 4 and the merge
        // is refused.
        if (transactionIds.Any(transactionId => transactionId <= 0)
            || transactionIds.Distinct().Count() != transactionIds.Length
            || transactionCount != preview.SourceTransactionCount
            || transactionIds.Length != preview.SourceTransactionCount
            || balanceCount != preview.SourceBalanceIds.Count)
        {
            throw new InvalidOperationException("The reviewed account source mutation no longer names the same money rows.");
        }

        // The split-only fields are left blank or null. When the OFX or balances file does not
        // exist, its after-text equals its before-text. The transactions file is always
        // re-rendered from the parsed rows.
        return NewAccountSourceMutationIntent(
            "merge",
            preview.PlanHash,
            preview.FromAccountId,
            preview.ToAccountId,
            "",
            null,
            currencyCode,
            normalizationVersion,
            preview.BindingIds,
            preview.SourceBalanceIds,
            transactionIds,
            transactionCount,
            balanceCount,
            BuildMutationFileStates([
                (
                    AccountSourceBindingsFile,
                    ReadDataTextOrBlank(AccountSourceBindingsFile),
                    AccountSourceBindingsText(bindings)
                ),
                (
                    OfxSourceBindingsFile,
                    currentOfxBindings,
                    DataFileExists(OfxSourceBindingsFile)
                        ? OfxSourceBindingsText(ofxBindings)
                        : currentOfxBindings
                ),
                ("account_balances.csv", currentBalances, DataFileExists("account_balances.csv") ? BalancesCsvText(balances) : currentBalances),
                ("transactions.csv", currentTransactions, TransactionsCsvText(transactions)),
                ("accounts.csv", ReadDataTextOrBlank("accounts.csv"), accountsText),
                (AccountStatementRegistryFile, currentStatementText, statementText)
            ]));
    }
}
