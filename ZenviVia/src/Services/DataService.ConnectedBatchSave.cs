/*
 * Reads files under the data folder only after checking each path step and the identity of the
 * opened file. It also keeps a phone-continuity inbox that can hold unrelated writes while a
 * decision is pending, and it saves reviewed Connected account-source bindings. For guarded reads,
 * RequireNonredirectingDataPath walks the path, ReadContainedDataBytes opens and reads, and
 * VerifyOpenedDataRead re-checks identities before and after the read. A Connected batch is
 * validated, checked for exact replay, planned as an add, refresh or migrate disposition per
 * review, applied to the in-memory registry, and rewritten once.
 */
using System.IO;
using System.Security.Cryptography;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    public const string ContinuityInboxFile = "phone-continuity-inbox.json";
    /// <summary>
    /// Upper bound that ContinuityInboxCapacity clamps to.
    /// </summary>
    private const int ContinuityInboxLimit = 500;
    /// <summary>
    /// While this is nonzero, RefusePendingContinuityBeforeUnrelatedWrite returns without reading
    /// the inbox.
    /// </summary>
    private int _continuityStateMachineDepth;
    /// <summary>
    /// Thrown as InvalidOperationException when the inbox has a non-null Pending entry.
    /// </summary>
    public const string ContinuityDecisionUnfinishedRefusal =
        "A phone balance you accepted has not finished saving, so BrimeMex is holding desktop changes. Open Review a phone balance to finish it or set it aside.";
    /// <summary>
    /// Message of the InvalidDataException raised when the inbox cannot be read or parsed while
    /// encryption is unlocked.
    /// </summary>
    public const string ContinuityInboxUnreadableRefusal =
        "BrimeMex can't read the phone balance review list, so it is holding desktop changes. Open Review a phone balance to set that list aside.";
    private const string SetAsideOperationSetAside = "set-aside";
    /// <summary>
    /// When set, the pending-continuity hold check is skipped as well.
    /// </summary>
    private bool _financialRestoreWitnessWrite;
    /// <summary>
    /// Optional test or trace hook, called with a stage name ("checked", "opened" or "read") and
    /// the file name during ReadContainedDataBytes.
    /// </summary>
    public Action<string, string>? DataFileReadCheckpoint { get; set; }

    /// <summary>
    /// Returns true only when the path walk finds a missing step. Refusals for a wrong path kind or
    /// an escape from the data folder are not caught here, so they still propagate.
    /// </summary>
    private bool IsMissingContainedDataFile(string fileName)
    {
        try
        {
            RequireNonredirectingDataPath(fileName);
            return false;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return true;
        }
    }

    /// <summary>
    /// Captures the identities of the root, the parent folder and the file before opening. It
    /// verifies them against the open handle after opening and again after reading, so a swap made
    /// between those points causes a refusal.
    /// </summary>
    private byte[] ReadContainedDataBytes(string fileName)
    {
        try
        {
            string path = RequireNonredirectingDataPath(fileName);
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder));
            string parent = Path.GetDirectoryName(path)!;
            // When the file sits directly in the data folder, the parent is the root, so the root
            // identity is reused instead of being opened a second time.
            EntryIdentity rootIdentity = DirectoryIdentity.OpenedReadDirectoryIdentity(root);
            var expected = new DataReadLocation(
                path,
                rootIdentity,
                string.Equals(root, parent, StringComparison.Ordinal)
                    ? rootIdentity
                    : DirectoryIdentity.OpenedReadDirectoryIdentity(parent),
                DirectoryIdentity.FileObjectOf(path));
            DataFileReadCheckpoint?.Invoke("checked", fileName);
            // FileShare.Delete lets other code delete or rename the file while it is open. The
            // identity checks that follow catch a path that no longer points at the opened file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            DataFileReadCheckpoint?.Invoke("opened", fileName);
            VerifyOpenedDataRead(fileName, stream.SafeFileHandle, expected);
            // The buffer size is fixed from the length at open. If Read returns 0 before the
            // buffer is full, the file shrank while being read, and the read is refused.
            var data = new byte[stream.Length];
            int offset = 0;
            while (offset < data.Length)
            {
                int read = stream.Read(data, offset, data.Length - offset);
                if (read == 0) throw new UnsafeDataFileReadException(fileName, null);
                offset += read;
            }
            DataFileReadCheckpoint?.Invoke("read", fileName);
            // Verified a second time after reading, so a replacement made during the read is not
            // returned as valid data.
            VerifyOpenedDataRead(fileName, stream.SafeFileHandle, expected);
            return data;
        }
        catch (DataFileReadRefusedException) { throw; }
        catch (FileNotFoundException) { throw; }
        catch (DirectoryNotFoundException) { throw; }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or
                ArgumentException or NotSupportedException or EntryPointNotFoundException or
                DllNotFoundException)
        {
            throw new UnsafeDataFileReadException(fileName, ex);
        }
    }

    /// <summary>
    /// Returns the full target path, or throws FileNotFoundException when a step is missing, or
    /// UnsafeDataFileReadException when the target lies outside the root or a step is not of the
    /// expected kind.
    /// </summary>
    private string RequireNonredirectingDataPath(string fileName)
    {
        string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder));
        string target = Path.GetFullPath(DataPath(fileName));
        // Windows paths compare case-insensitively; other platforms compare exactly.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The trailing separator stops a sibling such as "C:\data2\x" from passing as inside the
        // root "C:\data".
        string rootPrefix = Path.EndsInDirectorySeparator(normalizedRoot)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        if (!target.StartsWith(rootPrefix, comparison))
        {
            throw new UnsafeDataFileReadException(fileName, null);
        }
        // Each step is probed from the root down. For "sub/a.json", "sub" must probe as Directory
        // and "a.json" as File. Any other kind the probe reports refuses the read.
        string[] parts = Path.GetRelativePath(normalizedRoot, target)
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        string cursor = normalizedRoot;
        for (int i = 0; i < parts.Length; i++)
        {
            cursor = Path.Combine(cursor, parts[i]);
            PathKind kind = PathProbe.Probe(cursor);
            if (kind == PathKind.Missing)
                throw new FileNotFoundException("The data file is no longer available.", target);
            PathKind expected = i == parts.Length - 1 ? PathKind.File : PathKind.Directory;
            if (kind != expected) throw new UnsafeDataFileReadException(fileName, null);
        }
        return target;
    }

    /// <summary>
    /// Re-walks the path, then compares fresh identities with the ones captured before opening. The
    /// file object must match for both the handle and the path, and the root and parent must also
    /// match.
    /// </summary>
    private void VerifyOpenedDataRead(string fileName, SafeFileHandle handle,
        DataReadLocation expected)
    {
        RequireNonredirectingDataPath(fileName);
        string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder));
        var parent = Path.GetDirectoryName(expected.FullPath)!;
        EntryIdentity root = DirectoryIdentity.OpenedReadDirectoryIdentity(normalizedRoot);
        EntryIdentity actualParent = string.Equals(normalizedRoot, parent, StringComparison.Ordinal)
            ? root : DirectoryIdentity.OpenedReadDirectoryIdentity(parent);
        if (DirectoryIdentity.FileObjectOf(handle) != expected.File ||
            DirectoryIdentity.FileObjectOf(expected.FullPath) != expected.File ||
            root != expected.Root || actualParent != expected.Parent)
        {
            throw new UnsafeDataFileReadException(fileName, null);
        }
        // The parent of the path the handle actually resolves to must be the expected parent, and
        // it must be the root or lie within it.
        string openedParent = Path.GetDirectoryName(DirectoryIdentity.OpenedFilePath(handle))!;
        EntryIdentity openedParentIdentity = DirectoryIdentity.OpenedReadDirectoryIdentity(openedParent);
        if (openedParentIdentity != expected.Parent ||
            (openedParentIdentity != expected.Root &&
             !DirectoryIdentity.OpenedReadIsWithin(openedParent, expected.Root)))
        {
            throw new UnsafeDataFileReadException(fileName, null);
        }
    }

    public int ContinuityInboxCapacity
    {
        get => _continuityInboxCapacity;
        // Out-of-range values are clamped rather than rejected: 0 becomes 1 and 1000 becomes 500.
        set => _continuityInboxCapacity = Math.Clamp(value, 1, ContinuityInboxLimit);
    }

    /// <summary>
    /// Guard for writes unrelated to continuity. It throws when the inbox is unreadable or still
    /// has a Pending decision, and returns quietly when there is no inbox.
    /// </summary>
    private void RefusePendingContinuityBeforeUnrelatedWrite()
    {
        if (_continuityStateMachineDepth != 0) return;
        if (_financialRestoreWitnessWrite) return;
        string raw;
        ContinuityInboxState inbox;
        try
        {
            raw = ReadContinuityInboxTextForHold();
            // Empty text with the file present is treated as damage. Empty text with no file means
            // no inbox.
            if (raw.Length == 0)
            {
                if (DataFileExists(ContinuityInboxFile)) throw new InvalidDataException("Continuity inbox is empty or damaged.");
                return;
            }
            inbox = ParseContinuityInbox(raw);
        }
        catch (Exception ex) when (!EncryptionLocked && IsUnreadableContinuityInbox(ex))
        {
            throw new InvalidDataException(ContinuityInboxUnreadableRefusal, ex);
        }
        if (inbox.Pending != null) throw new InvalidOperationException(ContinuityDecisionUnfinishedRefusal);
    }

    /// <summary>
    /// Reports the inbox state for display without throwing on an unreadable inbox. When nothing
    /// exists at the path, or encryption is locked, it reports None before taking the write lease.
    /// </summary>
    public ContinuityHold ReadContinuityHold(string? currentTargetHouseholdHash = null,
        TimeSpan? leaseWait = null)
    {
        string path = DataPath(ContinuityInboxFile);
        // Directory.Exists is also checked, so a folder occupying the inbox name still goes on to
        // be read and can report Unreadable.
        if (!File.Exists(path) && !Directory.Exists(path)) return ContinuityHold.None;
        if (EncryptionLocked) return ContinuityHold.None;
        using var lease = AcquireDataWriteLease(leaseWait);
        ContinuityInboxState inbox;
        try
        {
            string raw = ReadContinuityInboxTextForHold();
            if (raw.Length == 0)
                return DataFileExists(ContinuityInboxFile) ? ContinuityHold.Unreadable : ContinuityHold.None;
            inbox = ParseContinuityInbox(raw);
        }
        catch (Exception ex) when (IsUnreadableContinuityInbox(ex))
        {
            return ContinuityHold.Unreadable;
        }
        if (inbox.Pending == null) return ContinuityHold.None;
        bool finishable = CanFinishCommittedContinuityDecision(inbox, currentTargetHouseholdHash);
        // The last argument is true when CommittedBalanceAlreadySaved finds an index of zero or
        // more, meaning the accepted balance already sits in the item list.
        return new ContinuityHold(ContinuityHoldKind.UnfinishedDecision, finishable,
            !EncryptionEnabled, CommittedBalanceAlreadySaved(inbox) >= 0);
    }

    /// <summary>
    /// Moves an unfinishable Pending decision out of the inbox. It first copies the whole inbox
    /// file to an aside file, then saves the inbox without Pending. The lease and state-machine
    /// scopes are disposed in reverse order on return or throw.
    /// </summary>
    public ContinuitySetAsideOutcome SetAsideUnfinishedContinuityDecision(string acknowledgment,
        string currentTargetHouseholdHash, Action<string>? checkpoint = null,
        bool? expectBalanceSaved = null)
    {
        RequireContinuitySetAsideAcknowledgment(acknowledgment);
        using var shellLease = AcquireDataWriteLease();
        using var stateMachine = EnterContinuityStateMachine();
        RequireContinuityDataOpen(false);
        string raw = ReadContinuityInboxTextForHold();
        if (raw.Length == 0) throw new ContinuityExitRefusedException("There is no unfinished phone balance decision to set aside.");
        ContinuityInboxState inbox = ParseContinuityInbox(raw);
        if (inbox.Pending == null) throw new ContinuityExitRefusedException("There is no unfinished phone balance decision to set aside.");
        // A decision that can still finish is refused here, so that it gets finished rather than
        // set aside.
        if (CanFinishCommittedContinuityDecision(inbox, currentTargetHouseholdHash))
            throw new ContinuityExitRefusedException("This decision can still finish. Finish it instead of setting it aside.");
        int targetIndex = CommittedBalanceAlreadySaved(inbox);
        // expectBalanceSaved carries what the caller saw. If the saved state has flipped since
        // then, the call refuses and writes nothing.
        if (expectBalanceSaved.HasValue && expectBalanceSaved.Value != (targetIndex >= 0))
            throw new ContinuityExitRefusedException(
                "The phone balance's state changed since this page opened, so nothing was changed. Reload this page to see what applies now.");
        string aside = ContinuityAsideName(SetAsideOperationSetAside);
        // The atomic copy is written before the inbox changes, so the prior inbox content is kept
        // even if the later save fails.
        DurableFile.WriteAllBytesAtomic(DataPath(aside), DurableFile.ReadAllBytesShared(DataPath(ContinuityInboxFile)));
        checkpoint?.Invoke("after_copy");
        // When the balance was already saved at targetIndex, the pending item overwrites that slot
        // before Pending is cleared.
        if (targetIndex >= 0) inbox.Items[targetIndex] = inbox.Pending.Item;
        SaveContinuityInbox(inbox with { Pending = null });
        return new ContinuitySetAsideOutcome(aside, targetIndex >= 0);
    }

    /// <summary>
    /// All checks run before anything is written, and the registry is rewritten only once, after
    /// every disposition has been applied in memory. An empty review list passes the replay check
    /// (All on no items is true) and returns before reviews[0] is read.
    /// </summary>
    private void SaveReviewedConnectedBatchCore(
        IReadOnlyList<PreparedConnectedReview> reviews, string observationKind)
    {
        HashSet<int> accountIds = LoadAccountsFromFlatFile().Select(account => account.AccountId).ToHashSet();
        if (reviews.Any(review => !accountIds.Contains(review.Planned.AccountId)))
            throw new InvalidOperationException("A reviewed account source destination no longer exists.");
        List<AccountSourceBindingRecord> current = ReadAccountSourceBindings();
        // Duplicate ids are reported as registry damage here, before ToDictionary, which would
        // otherwise throw on them.
        if (current.GroupBy(binding => binding.BindingId, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1) is not null)
        {
            throw new InvalidDataException("The durable account source registry contains a duplicate binding id.");
        }
        var currentById = current.ToDictionary(
            binding => binding.BindingId, StringComparer.Ordinal);
        // An exact replay of a batch that was already saved returns without writing anything.
        if (IsExactConnectedBatchReplay(reviews, currentById)) return;
        foreach (PreparedConnectedReview review in reviews)
        {
            // Every reviewed candidate must still match the registry in account, status and static
            // evidence. Otherwise the review is stale.
            foreach (AccountSourceMatchCandidate candidate in review.MatchRequest.Candidates)
            {
                if (!currentById.TryGetValue(candidate.BindingId, out AccountSourceBindingRecord? actual) ||
                    candidate.AccountId != actual.AccountId ||
                    !string.Equals(candidate.Status, actual.Status, StringComparison.Ordinal) ||
                    !AccountSourceCandidateStaticEvidenceMatches(candidate.Evidence, actual))
                {
                    throw new InvalidOperationException(
                        "The reviewed account source candidates changed before binding persistence.");
                }
            }
        }
        // The institution comes from the first review. Live bindings of that institution form the
        // set that must be fully accounted for.
        string institutionKey = reviews[0].Planned.InstitutionKey;
        AccountSourceBindingRecord[] livePrior = current.Where(binding =>
            string.Equals(binding.InstitutionKey, institutionKey, StringComparison.Ordinal) &&
            IsLiveSourceBinding(binding.Status)).ToArray();
        var reviewedCandidateIds = reviews
            .SelectMany(review => review.MatchRequest.Candidates)
            .Select(candidate => candidate.BindingId)
            .ToHashSet(StringComparer.Ordinal);
        // The reviewer must have seen every live binding for the institution as a candidate.
        if (livePrior.Any(binding => !reviewedCandidateIds.Contains(binding.BindingId)))
            throw new InvalidOperationException("The reviewed Connected candidates omit a live binding for this institution.");
        // Keyed by planned binding id, so two reviews planning the same id make ToDictionary
        // throw.
        Dictionary<string, AccountSourceMatchPlan> matchPlans = reviews.ToDictionary(
            review => review.Planned.BindingId,
            review => AccountSourceMatchPlanner.Build(review.MatchRequest),
            StringComparer.Ordinal);
        ConnectedDisposition[] dispositions = reviews.Select(review =>
            PlanConnectedDisposition(
                review,
                observationKind,
                livePrior,
                currentById,
                matchPlans[review.Planned.BindingId])).ToArray();
        string[] replacedIds = dispositions.Where(disposition => disposition.Kind == "migrate")
            .Select(disposition => disposition.Replaced!.BindingId).ToArray();
        // Two migrations replacing the same live binding are refused.
        if (replacedIds.Distinct(StringComparer.Ordinal).Count() != replacedIds.Length)
            throw new InvalidOperationException("A live source binding can be replaced only once in an authorization batch.");
        var disposedIds = dispositions.Where(disposition => disposition.Kind == "refresh")
            .Select(disposition => disposition.Current!.BindingId)
            .Concat(replacedIds)
            .ToHashSet(StringComparer.Ordinal);
        // Each live prior must end up either refreshed or replaced. Otherwise a live binding would
        // be left alongside the new one without a decision.
        if (livePrior.Any(binding => !disposedIds.Contains(binding.BindingId)))
            throw new InvalidOperationException(
                "The Connected source migration did not explicitly continue or replace every live binding for this institution.");
        foreach (ConnectedDisposition disposition in dispositions)
            ApplyConnectedDisposition(current, disposition);
        RewriteAccountSourceBindings(current);
    }

    /// <summary>
    /// Validates a single review and converts it to a record. Validation covers: the replaced id is
    /// empty or lowercase hex; the binding is Connected and active; the provider, institution and
    /// connection keys are non-empty; the binding matches the incoming evidence.
    /// </summary>
    private static PreparedConnectedReview PrepareConnectedReview(ReviewedConnectedAccountSourceBinding review)
    {
        ArgumentNullException.ThrowIfNull(review);
        ArgumentNullException.ThrowIfNull(review.Binding);
        ArgumentNullException.ThrowIfNull(review.MatchRequest);
        if (review.ReplacedBindingId.Length > 0 && !IsLowerHex(review.ReplacedBindingId, CalendarUidSecretBytes))
            throw new ArgumentException("The replaced Connected binding id is invalid.", nameof(review));
        var binding = AccountSourceBindingRecord.FromInfo(review.Binding);
        ValidateAccountSourceBinding(binding);
        if (!string.Equals(binding.SourceKind, "connected", StringComparison.Ordinal))
            throw new InvalidOperationException("The Connected source writer accepts only Connected bindings.");
        if (!string.Equals(binding.Status, "active", StringComparison.Ordinal))
            throw new InvalidOperationException("A reviewed Connected destination must enter as an active binding.");
        if (binding.ProviderKey.Length == 0 || binding.InstitutionKey.Length == 0 || binding.ConnectionKey.Length == 0)
            throw new InvalidDataException("A Connected binding requires provider, institution, and connection evidence.");
        RequireBindingMatchesIncomingEvidence(review.Binding, review.MatchRequest);
        return new PreparedConnectedReview(binding, review.MatchRequest, review.ReplacedBindingId, review.ExplicitlyConfirmed);
    }

    /// <summary>
    /// Chooses one of three outcomes. Refresh when a single live binding has the same source
    /// identity and the observation is not "initial-authorization". Add when there is no replaced
    /// id and the observation is an initial authorization. Migrate when a replaced id is given and
    /// explicitly confirmed.
    /// </summary>
    private static ConnectedDisposition PlanConnectedDisposition(
        PreparedConnectedReview review,
        string observationKind,
        IReadOnlyList<AccountSourceBindingRecord> livePrior,
        IReadOnlyDictionary<string, AccountSourceBindingRecord> currentById,
        AccountSourceMatchPlan matchPlan)
    {
        AccountSourceBindingRecord[] sameSource = livePrior.Where(candidate =>
            SameConnectedSourceIdentity(candidate, review.Planned)).ToArray();
        if (sameSource.Length > 1)
            throw new InvalidOperationException("The durable Connected registry contains more than one live binding for the same source identity.");

        // With "initial-authorization", a same-identity match does not refresh; it falls through
        // to the add or migrate paths below.
        if (sameSource.Length == 1 && observationKind != "initial-authorization")
        {
            AccountSourceBindingRecord existing = sameSource[0];
            // A binding that is not active can be refreshed only under "update-authorization".
            if (!string.Equals(existing.Status, "active", StringComparison.Ordinal) &&
                observationKind != "update-authorization")
            {
                throw new InvalidOperationException(
                    "A degraded, revoked, or reopened Connected binding requires provider update mode before reactivation.");
            }
            // A refresh must keep the existing binding id and account, and must not also name a
            // replaced binding.
            if (review.ReplacedBindingId.Length > 0 ||
                !string.Equals(review.Planned.BindingId, existing.BindingId, StringComparison.Ordinal) ||
                review.Planned.AccountId != existing.AccountId)
            {
                throw new InvalidOperationException(
                    "An unchanged Connected source identity must refresh its existing binding.");
            }
            return ConnectedDisposition.Refresh(review.Planned, existing);
        }

        if (review.ReplacedBindingId.Length == 0)
        {
            if (observationKind != "initial-authorization")
                throw new InvalidOperationException(
                    "A Connected update or existing-connection observation has no live binding to continue.");
            RequireReviewedDestination(matchPlan, review.Planned.AccountId, review.ExplicitlyConfirmed);
            // The new binding id must not collide with any registry entry, live or not.
            if (currentById.ContainsKey(review.Planned.BindingId))
                throw new InvalidOperationException("The reviewed Connected binding id is already in use.");
            return ConnectedDisposition.Add(review.Planned);
        }

        if (!review.ExplicitlyConfirmed)
            throw new InvalidOperationException(
                "The Connected source change requires an explicitly reviewed source migration.");
        AccountSourceBindingRecord? replaced = livePrior.SingleOrDefault(candidate =>
            string.Equals(candidate.BindingId, review.ReplacedBindingId, StringComparison.Ordinal));
        // The replaced binding must be live, on the same account, distinct from the new id, and an
        // eligible, conflict-free candidate in the match plan.
        if (replaced is null || replaced.AccountId != review.Planned.AccountId ||
            string.Equals(replaced.BindingId, review.Planned.BindingId, StringComparison.Ordinal) ||
            !IsReviewedMigrationCandidate(matchPlan, replaced))
        {
            throw new InvalidOperationException(
                "The selected Connected source migration does not match a live reviewed binding.");
        }
        if (currentById.ContainsKey(review.Planned.BindingId))
            throw new InvalidOperationException("The reviewed Connected binding id is already in use.");
        return ConnectedDisposition.Migrate(review.Planned, replaced);
    }

    /// <summary>
    /// Mutates the in-memory registry. Add appends. Refresh overwrites the prior record in place.
    /// Migrate marks the prior record "replaced" in place and appends the new one.
    /// </summary>
    private static void ApplyConnectedDisposition(
        List<AccountSourceBindingRecord> current, ConnectedDisposition disposition)
    {
        if (disposition.Kind == "add")
        {
            current.Add(disposition.Planned);
            return;
        }
        AccountSourceBindingRecord prior = disposition.Current ?? disposition.Replaced!;
        int index = current.FindIndex(binding => string.Equals(
            binding.BindingId, prior.BindingId, StringComparison.Ordinal));
        if (index < 0)
            throw new InvalidOperationException("The reviewed live source binding disappeared before persistence.");
        if (disposition.Kind == "refresh")
        {
            current[index] = disposition.Planned;
            return;
        }
        current[index] = prior with { Status = "replaced" };
        current.Add(disposition.Planned);
    }

    /// <summary>
    /// True when every planned record already exists with equal values. For migrations, the named
    /// replaced record must also exist on the same account with status "replaced". A retried batch
    /// that was already written therefore matches.
    /// </summary>
    private static bool IsExactConnectedBatchReplay(
        IReadOnlyList<PreparedConnectedReview> reviews,
        IReadOnlyDictionary<string, AccountSourceBindingRecord> currentById) =>
        reviews.All(review =>
            currentById.TryGetValue(review.Planned.BindingId, out AccountSourceBindingRecord? planned) &&
            planned == review.Planned &&
            (review.ReplacedBindingId.Length == 0 ||
             currentById.TryGetValue(review.ReplacedBindingId, out AccountSourceBindingRecord? replaced) &&
             replaced.AccountId == review.Planned.AccountId &&
             string.Equals(replaced.Status, "replaced", StringComparison.Ordinal)));

    /// <summary>
    /// Every identity and display field of the binding must equal the incoming evidence under
    /// ordinal comparison.
    /// </summary>
    private static void RequireBindingMatchesIncomingEvidence(
        AccountSourceBindingInfo binding,
        AccountSourceMatchRequest matchRequest)
    {
        if (!string.Equals(binding.NormalizationVersion, matchRequest.NormalizationVersion, StringComparison.Ordinal) ||
            !string.Equals(binding.SourceKind, matchRequest.Incoming.SourceKind, StringComparison.Ordinal) ||
            !string.Equals(binding.ProviderKey, matchRequest.Incoming.ProviderKey, StringComparison.Ordinal) ||
            !string.Equals(binding.ConnectionKey, matchRequest.Incoming.ConnectionKey, StringComparison.Ordinal) ||
            !string.Equals(binding.SourceAccountKey, matchRequest.Incoming.ProviderAccountKey, StringComparison.Ordinal) ||
            !string.Equals(binding.InstitutionKey, matchRequest.Incoming.InstitutionKey, StringComparison.Ordinal) ||
            !string.Equals(binding.Mask, matchRequest.Incoming.Mask, StringComparison.Ordinal) ||
            !string.Equals(binding.OfficialName, matchRequest.Incoming.OfficialName, StringComparison.Ordinal) ||
            !string.Equals(binding.AccountType, matchRequest.Incoming.AccountType, StringComparison.Ordinal) ||
            !string.Equals(binding.SourceIdentityVersion, matchRequest.Incoming.SourceIdentityVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The account source binding does not match its reviewed incoming evidence.");
        }
    }

    /// <summary>
    /// "replaced" and any other status count as not live, so they are neither required in reviews
    /// nor refreshed.
    /// </summary>
    private static bool IsLiveSourceBinding(string status) =>
        status is "active" or "degraded" or "revoked" or "reopened";

    /// <summary>
    /// Source identity covers kind, account, provider, institution, connection, source account key
    /// and identity version. Mask, official name and account type are not part of it.
    /// </summary>
    private static bool SameConnectedSourceIdentity(
        AccountSourceBindingRecord current, AccountSourceBindingRecord planned) =>
        string.Equals(current.SourceKind, "connected", StringComparison.Ordinal) &&
        current.AccountId == planned.AccountId &&
        string.Equals(current.ProviderKey, planned.ProviderKey, StringComparison.Ordinal) &&
        string.Equals(current.InstitutionKey, planned.InstitutionKey, StringComparison.Ordinal) &&
        string.Equals(current.ConnectionKey, planned.ConnectionKey, StringComparison.Ordinal) &&
        string.Equals(current.SourceAccountKey, planned.SourceAccountKey, StringComparison.Ordinal) &&
        string.Equals(current.SourceIdentityVersion, planned.SourceIdentityVersion, StringComparison.Ordinal);

    private static bool IsReviewedMigrationCandidate(
        AccountSourceMatchPlan plan,
        AccountSourceBindingRecord replaced) =>
        plan.Candidates.Any(candidate =>
            string.Equals(candidate.BindingId, replaced.BindingId, StringComparison.Ordinal) &&
            candidate.AccountId == replaced.AccountId &&
            candidate.IsLifecycleEligible &&
            candidate.ConflictCodes.Count == 0);

    /// <summary>
    /// A destination passes when the plan recommends that account. For example, with "recommended"
    /// and RecommendedAccountId 7, account 7 passes without confirmation, but account 9 needs
    /// explicit confirmation plus an eligible, conflict-free candidate for 9.
    /// </summary>
    private static void RequireReviewedDestination(
        AccountSourceMatchPlan plan, int accountId, bool explicitlyConfirmed)
    {
        bool recommended = string.Equals(plan.DecisionCode, "recommended", StringComparison.Ordinal) &&
            plan.RecommendedAccountId == accountId;
        bool selectedCandidate = plan.Candidates.Any(candidate =>
            candidate.AccountId == accountId &&
            candidate.IsLifecycleEligible &&
            candidate.ConflictCodes.Count == 0);
        if (!recommended && (!explicitlyConfirmed || !selectedCandidate))
        {
            throw new InvalidOperationException(
                "The account source binding destination was not recommended or explicitly selected from its reviewed candidates.");
        }
    }

    /// <summary>
    /// Joined with NUL, so triples such as ("ab","c") and ("a","bc") give different keys as long as
    /// no key itself contains NUL.
    /// </summary>
    private static string ConnectedAuthorizationKey(AccountSourceBindingRecord binding) =>
        string.Join('\0', binding.ProviderKey, binding.InstitutionKey, binding.ConnectionKey);

}
