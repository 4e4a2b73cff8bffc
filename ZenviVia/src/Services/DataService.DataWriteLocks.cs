using System.Text;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService {
    #region Explicit mutation helpers (private write-surface boundary)
    /// <summary>
    /// Move every transaction whose AccountId is 0 (unknown) and whose
    /// stored AccountName matches <paramref name="inboxName"/> onto the
    /// given account. Returns the number of rows repointed.
    /// </summary>
    public int RepointInboxTransactions(string inboxName, int toAccountId)
        => this.WithDataWriteLock(() => {
            // Blank inbox names and non-positive account ids are treated as no-ops, not errors,
            // and return 0.
            if (string.IsNullOrWhiteSpace(inboxName) || toAccountId <= 0) {
                return 0;
            }

            // An unknown target account moves nothing, so rows are never pointed at an id with no
            // matching account.
            var target = LoadAccounts().FirstOrDefault(a => a.AccountId == toAccountId);
            if (target is null) {
                return 0;
            }

            if (!DataFileExists("transactions.csv")) {
                return 0;
            }

            var rows = ReadCsv("transactions.csv");
            int moved = 0;
            var sb = new StringWriter();
            // The file is rewritten in this fixed column order; columns not listed here are
            // dropped and missing ones are written empty.
            sb.WriteLine(
                "TransactionId,Date,AccountId,AccountName,Amount,Description,Payee,"
                + "CategoryId,Subcategory,Tags,TransferGroupId,Source,Notes,"
                + "ExcludedFromBudget,CategorySource,SourceRowIdentity,ReportExclusionOverride");

            foreach (var r in rows) {
                // An AccountId that is missing or not an integer counts as 0, so such rows are
                // also treated as unassigned inbox rows.
                int aid = int.TryParse(
                    r.GetValueOrDefault("AccountId", "0"), out var parsed) ? parsed : 0;
                string aname = r.GetValueOrDefault("AccountName", "");
                // Names match ignoring case, so an inbox name of "inbox" also matches "INBOX".
                if (aid == 0 && string.Equals(
                    aname, inboxName, StringComparison.OrdinalIgnoreCase)) {
                    // Invariant culture keeps the id free of locale-specific digit formatting, for
                    // example 12 stays "12".
                    r["AccountId"] = toAccountId.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    r["AccountName"] = target.AccountName;
                    moved++;
                }

                WriteCsvRow(sb,
                    r.GetValueOrDefault("TransactionId", ""),
                    r.GetValueOrDefault("Date", ""),
                    r.GetValueOrDefault("AccountId", ""),
                    r.GetValueOrDefault("AccountName", ""),
                    r.GetValueOrDefault("Amount", ""),
                    r.GetValueOrDefault("Description", ""),
                    r.GetValueOrDefault("Payee", ""),
                    r.GetValueOrDefault("CategoryId", ""),
                    r.GetValueOrDefault("Subcategory", ""),
                    r.GetValueOrDefault("Tags", ""),
                    r.GetValueOrDefault("TransferGroupId", ""),
                    r.GetValueOrDefault("Source", ""),
                    r.GetValueOrDefault("Notes", ""),
                    r.GetValueOrDefault("ExcludedFromBudget", ""),
                    r.GetValueOrDefault("CategorySource", ""),
                    r.GetValueOrDefault("SourceRowIdentity", ""),
                    r.GetValueOrDefault("ReportExclusionOverride", ""));
            }

            // Every row is written back, including rows that did not move, even when the count is
            // 0.
            WriteKnownLedgerMutation("transactions.csv", sb.ToString());
            // Cleared after the write so later reads see the repointed rows rather than the cached
            // copy.
            _txCache.Invalidate();
            return moved;
        });

    #endregion

    #region Shared mutation core

    /// <summary>
    /// Acquires the per-save-folder write mutex BEFORE data state (not just
    /// file writes), so no two writers interleave reads with later writes.
    /// RecoverFinancialWrite + RefusePendingPhoneJournalsBeforeUnrelatedWrite
    /// run INSIDE the lock — recovery/guard reads must not race a peer write.
    /// </summary>
    private T WithDataWriteLock<T>(Func<T> action)
    {
        // The order matters: the cross-process lease comes first, so restore, recovery and journal
        // checks read state that no peer can change until this write finishes.
        using var lease = AcquireDataWriteLease();
        RefuseWritesOverAnIncompleteRestore();
        EnsureEncryptionInit();
        RecoverFinancialWrite();
        RefusePendingPhoneJournalsBeforeUnrelatedWrite();
        lock(_writeGate)
        {
            // If the pinned folder is no longer the current one, refuse
            // rather than dirtying a fallback path.
            EnsurePinnedFolderStillCurrent();
            // Unrelated-write guard INSIDE the writer lock: a same-process
            // thread that queued behind a request's write lease must observe
            // the request it waited for, not a snapshot taken pre-lease.
            RefusePendingContinuityBeforeUnrelatedWrite();
            // Shadow updates are deferred while the depth is above zero; the finally drops the
            // depth and flushes once, even when the action throws.
            _personalSqliteShadowDeferDepth++;
            try { return action(); }
            finally {
                _personalSqliteShadowDeferDepth--;
                FlushDeferredPersonalSqliteShadow("data-write");
            }
        }
    }

    /// <summary>
    /// Same sequence as the generic overload; the two must change together so void and
    /// value-returning writers keep the same guards.
    /// </summary>
    private void WithDataWriteLock(Action action)
    {
        using var lease = AcquireDataWriteLease();
        RefuseWritesOverAnIncompleteRestore();
        EnsureEncryptionInit();
        RecoverFinancialWrite();
        RefusePendingPhoneJournalsBeforeUnrelatedWrite();
        lock(_writeGate)
        {
            EnsurePinnedFolderStillCurrent();
            RefusePendingContinuityBeforeUnrelatedWrite();
            _personalSqliteShadowDeferDepth++;
            try { action(); }
            finally {
                _personalSqliteShadowDeferDepth--;
                FlushDeferredPersonalSqliteShadow("data-write");
            }
        }
    }

    /// <summary>Any unrelated write (e.g. a budget save while a capture is
    /// pending) is refused while a phone request journal still holds a
    /// pending intent.</summary>
    private void RefusePendingPhoneJournalsBeforeUnrelatedWrite()
    {
        // Skipped inside the phone journal state machine or a restore witness write, which are the
        // writers that own or settle these pending entries.
        if (_phoneJournalStateMachineDepth != 0 || _financialRestoreWitnessWrite) {
            return;
        }
        foreach (string journal in new[]
                     { LocalRecordJournalFile, CaptureJournalFile }) {
            string json = ReadLocalRecordFile(journal);
            // An empty journal holds no receipts and is not parsed.
            if (json.Length == 0) {
                continue;
            }
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A receipt blocks writes while its intent is anything other than JSON null; a missing
            // "receipts" or "intent" property throws KeyNotFoundException and also stops the
            // write.
            if (root.GetProperty("receipts").EnumerateArray().Any(
                    r => r.GetProperty("intent").ValueKind != JsonValueKind.Null)) {
                throw new InvalidOperationException(
                    "Finish the pending phone request before changing desktop records.");
            }
        }
        if (DataFileExists(LocalBudgetJournalFile)) {
            using var doc = JsonDocument.Parse(ReadDataText(LocalBudgetJournalFile));
            JsonElement pendingProp = doc.RootElement.GetProperty("pending");
            // Any non-null "pending" value, including an empty object, counts as an unfinished
            // budget request.
            if (pendingProp.ValueKind != JsonValueKind.Null) {
                throw new InvalidOperationException(
                    "Finish the pending phone budget request before changing desktop records.");
            }
        }
    }

    /// <summary>
    /// Raises the depth that makes RefusePendingPhoneJournalsBeforeUnrelatedWrite return early, so
    /// phone journal steps can write while their own intent is still pending.
    /// </summary>
    private IDisposable EnterPhoneJournalStateMachine()
    {
        _phoneJournalStateMachineDepth++;
        return new PhoneJournalStateMachineLease(this);
    }

    private bool OwnsDataWriteLease => _dataLeaseDepth.Value > 0;

    /// <summary>
    /// Opens an ordinary DataService write surface through the same pin+mutex
    /// gate as every other mutator. Account source recovery delegates here.
    /// </summary>
    public IDisposable AcquireDataWriteLease(TimeSpan? waitTimeout = null)
    {
        IDisposable mutex = AcquireFolderMutex(
            "DataWrite",
            waitTimeout,
            "Another BrimeMex Money window is still updating this data folder. Wait a moment, then try again.");
        // Counts leases held, so OwnsDataWriteLease can report whether a lease is currently held.
        _dataLeaseDepth.Value++;
        return new TrackedDataLease(this, mutex);
    }

    /// <summary>
    /// Same pin-exclusion as <see cref="AcquireDataWriteLease"/> but a
    /// DIFFERENT mutex scope, used only by grouped-source exit/config-save
    /// checkpoints. Normal mutators hold DataWrite; AccountSourceRecoveryExit
    /// is a separate scope.
    /// </summary>
    public IDisposable AcquireAccountSourceRecoveryExitLease(TimeSpan? waitTimeout = null)
        => AcquireFolderMutex(
            "AccountSourceRecoveryExit",
            waitTimeout ?? AccountSourceRecoveryExitWait,
            AccountSourceRecoveryExitBusyMessage);

    /// <summary>Folder-explicit exit/config-save lease for an explicitly
    /// given folder rather than the active pinned one.</summary>
    public static IDisposable AcquireAccountSourceRecoveryExitLeaseFor(
        string folder, TimeSpan? waitTimeout = null)
        => AcquireFolderMutex(
            "AccountSourceRecoveryExit",
            waitTimeout ?? AccountSourceRecoveryExitWait,
            AccountSourceRecoveryExitBusyMessage, folder, null);

    /// <summary>Folder-explicit fence using the same DataWrite scope as
    /// ordinary mutation.</summary>
    public static IDisposable AcquireDataWriteLeaseFor(
        string folder, TimeSpan? waitTimeout = null)
        => AcquireFolderMutex(
            "DataWrite",
            waitTimeout,
            "Another BrimeMex Money window is still updating this data folder. Wait a moment, then try again.", folder, null);

    /// <summary>
    /// Cross-process mutex scoped to one save folder.
    /// </summary>
    private IDisposable AcquireFolderMutex(
        string scope, TimeSpan? waitTimeout, string busyMessage)
    {
        // Pin the active folder before computing the mutex name, so the
        // scope is derived from the same path the write will use. The pin
        // stays held for the whole lease.
        var (folder, pin) = PinActiveFolder();
        // If the mutex cannot be taken, the folder pin is released here, because no lease exists
        // to release it later.
        try {
            return AcquireFolderMutex(
                scope, waitTimeout, busyMessage, folder, pin);
        } catch {
            pin.Dispose();
            throw;
        }
    }

    private static IDisposable AcquireFolderMutex(
        string scope, TimeSpan? waitTimeout, string busyMessage,
        string folder, IDisposable? pin)
    {
        // Full path with trailing separators trimmed, so "C:\Data\" and "C:\Data" map to one
        // mutex; Windows paths are also upper-cased because that file system ignores case.
        string baseFolder = Path.GetFullPath(folder)
            .TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        if (OperatingSystem.IsWindows()) {
            baseFolder = baseFolder.ToUpperInvariant();
        }

        // Mutex name is scope plus the SHA-256 hex of the normalized path, so any path length or
        // character set yields a valid fixed-length name, and every process computing it for the
        // same folder meets on the same system mutex.
        string name = "ZenviVia." + scope + "." + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(baseFolder)));
        var mutex = new Mutex(false, name);
        bool acquired = false;
        try {
            try {
                // Waits 30 seconds when no timeout is given; a timeout turns into
                // DataFolderBusyException carrying the caller's message.
                acquired = mutex.WaitOne(
                    waitTimeout ?? TimeSpan.FromSeconds(30));
            } catch (AbandonedMutexException) {
                // Previous holder terminated without release; the lock is
                // ours and the data is whatever its last commit left.
                acquired = true;
            }
            if (!acquired) {
                throw new DataFolderBusyException(busyMessage);
            }
            // From here the lease owns both the mutex and the pin, which may be null for the
            // folder-explicit overloads.
            return new DataWriteLease(mutex, pin);
        } catch {
            // Releases only a mutex this thread holds, since ReleaseMutex throws on one it never
            // acquired.
            if (acquired) {
                mutex.ReleaseMutex();
            }
            mutex.Dispose();
            throw;
        }
    }

    #endregion
}
