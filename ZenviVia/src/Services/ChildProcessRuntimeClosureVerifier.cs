/*
 * Holds a PDF worker process's retained runtime module snapshot and keeps checking the live
 * process against it. A lease owns one RuntimeModuleSnapshot. Its three async methods take the
 * same one-slot semaphore, so revalidation, retained-file checks and monitor captures never
 * overlap. MonitorUntilExitAsync captures a fresh snapshot every few milliseconds, compares it
 * file by file through RuntimeObservedModule.Matches, and merges it into the retained one. A
 * failed capture or a lost file counts only when the process is then seen to exit. DetachSnapshot
 * or Dispose takes the snapshot away, after which the queries report empty results and the
 * retained-file and monitor checks return false.
 */
using System.Collections.Concurrent;
using System.Reflection.Metadata;
using System.Runtime.Versioning;

namespace ZenviVia.Services;

internal sealed class ChildProcessRuntimeClosureLease : IChildProcessRuntimeClosureLease
{
    private readonly ChildProcessRuntimeClosureVerifier _verifier;
    private readonly RuntimeClosureExpectation _expectation;
    private RuntimeModuleSnapshot? _snapshot;
    /// <summary>
    /// One-slot gate so at most one async operation reads or changes _snapshot at a time.
    /// </summary>
    private readonly SemaphoreSlim _snapshotGate = new(1, 1);

    internal ChildProcessRuntimeClosureLease(
        ChildProcessRuntimeClosureVerifier verifier,
        RuntimeClosureExpectation expectation,
        RuntimeModuleSnapshot snapshot)
    {
        _verifier = verifier;
        _expectation = expectation;
        _snapshot = snapshot;
        // The default capture reads the identity maps through the properties on each call, so it
        // uses whatever snapshot is held at that moment, or empty maps once it is detached; the
        // internal setter lets other code in the assembly substitute the capture.
        CaptureLiveSnapshot = process => ChildProcessRuntimeClosureVerifier.CaptureSingleSnapshot(
            process,
            _expectation,
            AppOwnedPathsByIdentity,
            KernelMetadataPathsByIdentity,
            requireContentIdentity: true);
    }

    internal Func<IPdfWorkerProcess, RuntimeModuleSnapshot> CaptureLiveSnapshot { get; set; }

    public async Task<bool> RevalidateAsync(
        IPdfWorkerProcess process,
        CancellationToken cancellationToken)
    {
        await _snapshotGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _verifier.RevalidateAsync(
                process,
                _expectation,
                this,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _snapshotGate.Release();
        }
    }

    public async Task<bool> RevalidateRetainedFilesAsync(CancellationToken cancellationToken)
    {
        await _snapshotGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns false once the snapshot has been detached or disposed, without touching a
            // null snapshot.
            return _snapshot is not null
                && await _snapshot.RevalidateRetainedFilesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _snapshotGate.Release();
        }
    }

    public async Task<bool> MonitorUntilExitAsync(
        IPdfWorkerProcess process,
        CancellationToken cancellationToken)
    {
        // Becomes true only after one successful capture, so a process that had already exited
        // before the first pass yields false rather than an empty success.
        var observedLiveSnapshot = false;
        while (!process.HasExited)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _snapshotGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            RuntimeSnapshotAcceptance acceptance;
            try
            {
                RuntimeModuleSnapshot additional;
                try
                {
                    additional = CaptureLiveSnapshot(process);
                }
                catch (InvalidDataException)
                {
                    return false;
                }
                catch (RuntimeClosureInventoryUnavailableException)
                {
                    // Enumeration can fail because the process is going away; that counts as a
                    // normal end only if exit is confirmed within the short wait, otherwise the
                    // lease reports failure.
                    if (!await ConfirmExitTransitionAsync(
                            process,
                            cancellationToken).ConfigureAwait(false))
                    {
                        return false;
                    }

                    break;
                }
                catch (Exception ex) when (
                    ex is IOException
                    or UnauthorizedAccessException
                    or InvalidOperationException
                    or System.ComponentModel.Win32Exception)
                {
                    return false;
                }

                observedLiveSnapshot = true;
                acceptance = AcceptAdditionalSnapshotForMonitor(additional);
            }
            finally
            {
                // The finally releases the gate even when a catch returns or breaks, so a failed
                // capture never leaves later calls blocked.
                _snapshotGate.Release();
            }

            if (acceptance == RuntimeSnapshotAcceptance.Rejected)
            {
                return false;
            }

            // The live process dropped a file seen earlier, which is acceptable only as part of
            // its exit.
            if (acceptance == RuntimeSnapshotAcceptance.MissingPreviouslyObserved)
            {
                if (await ConfirmExitTransitionAsync(
                        process,
                        cancellationToken).ConfigureAwait(false))
                {
                    break;
                }

                return false;
            }

            // 5 ms pause between captures; cancellation here throws instead of returning false.
            await Task.Delay(TimeSpan.FromMilliseconds(5), cancellationToken).ConfigureAwait(false);
        }

        return observedLiveSnapshot;
    }

    private static async Task<bool> ConfirmExitTransitionAsync(
        IPdfWorkerProcess process,
        CancellationToken cancellationToken)
    {
        // Polls up to 20 times with 1 ms delays, then checks once more so an exit during the last
        // delay still counts.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (process.HasExited)
            {
                return true;
            }

            await Task.Delay(
                TimeSpan.FromMilliseconds(1),
                cancellationToken).ConfigureAwait(false);
        }

        return process.HasExited;
    }

    internal bool AcceptAdditionalSnapshot(RuntimeModuleSnapshot additional)
    {
        return AcceptAdditionalSnapshotForMonitor(additional) == RuntimeSnapshotAcceptance.Accepted;
    }

    /// <summary>
    /// Takes ownership of additional and disposes it on every path. Not gated itself;
    /// MonitorUntilExitAsync calls it while holding _snapshotGate. Paths absent from the new
    /// capture do not reject, but the rest is still absorbed and MissingPreviouslyObserved is
    /// returned so the caller can decide by process state.
    /// </summary>
    internal RuntimeSnapshotAcceptance AcceptAdditionalSnapshotForMonitor(
        RuntimeModuleSnapshot additional)
    {
        var current = _snapshot;
        if (current is null)
        {
            additional.Dispose();
            return RuntimeSnapshotAcceptance.Rejected;
        }

        var missingObserved = false;
        // Example: retained {a, b}, capture {a, c}, with a matching: b is flagged missing, a
        // passes, and c is left for Absorb to judge.
        foreach (var observed in current.Files.Values)
        {
            if (!additional.Files.TryGetValue(observed.Path, out var revalidated))
            {
                missingObserved = true;
                continue;
            }

            if (!observed.Matches(revalidated))
            {
                additional.Dispose();
                return RuntimeSnapshotAcceptance.Rejected;
            }
        }

        if (missingObserved)
        {
            if (!current.Absorb(additional))
            {
                additional.Dispose();
                return RuntimeSnapshotAcceptance.Rejected;
            }

            additional.Dispose();
            return RuntimeSnapshotAcceptance.MissingPreviouslyObserved;
        }

        if (!current.Absorb(additional))
        {
            additional.Dispose();
            return RuntimeSnapshotAcceptance.Rejected;
        }

        additional.Dispose();
        return RuntimeSnapshotAcceptance.Accepted;
    }

    internal RuntimeModuleSnapshot DetachSnapshot()
    {
        // Atomic hand-off: exactly one caller gets the snapshot; a second call, or one after
        // Dispose, throws ObjectDisposedException.
        return Interlocked.Exchange(ref _snapshot, null)
            ?? throw new ObjectDisposedException(nameof(ChildProcessRuntimeClosureLease));
    }

    /// <summary>
    /// A fresh empty ordinal map when detached, so callers never receive null.
    /// </summary>
    internal IReadOnlyDictionary<string, string> AppOwnedPathsByIdentity =>
        _snapshot?.AppOwnedPathsByIdentity ?? new Dictionary<string, string>(StringComparer.Ordinal);

    internal IReadOnlyDictionary<string, string> KernelMetadataPathsByIdentity =>
        _snapshot?.KernelMetadataPathsByIdentity ?? new Dictionary<string, string>(StringComparer.Ordinal);

    internal bool HasKernelMetadataOsState => _snapshot?.HasKernelMetadataOsState == true;

    /// <summary>
    /// Ordinal-sorted "Kind:Path" strings such as "ContentAuthenticated:/lib/a.so"; empty when
    /// detached.
    /// </summary>
    internal IReadOnlyList<string> ObservedSummary =>
        _snapshot?.Files.Values
            .Select(static file => $"{file.Kind}:{file.Path}")
            .OrderBy(static entry => entry, StringComparer.Ordinal)
            .ToArray()
        ?? Array.Empty<string>();

    internal bool HasContentAuthenticatedMacIcuData =>
        _snapshot?.Files.Values.Any(
            static file => file.Kind == RuntimeObservationKind.ContentAuthenticated
                && ChildProcessRuntimeClosureVerifier.IsTrustedMacIcuDataPath(file.Path))
        ?? false;

    /// <summary>
    /// Idempotent: the exchange lets only the first call dispose the snapshot.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _snapshot, null)?.Dispose();
}

/// <summary>
/// Derives from IOException, so the monitor's dedicated catch must stay ahead of its general
/// IOException filter or the exit confirmation would be skipped.
/// </summary>
internal sealed class RuntimeClosureInventoryUnavailableException : IOException
{
    public RuntimeClosureInventoryUnavailableException(Exception innerException)
        : base("The child process runtime inventory became unavailable during enumeration.", innerException)
    {
    }
}

/// <summary>
/// Sealed runtime inventory evidence retained with a PDF worker process. Explicit opaque
/// Linux maps/files are content-authenticated; kernel-metadata maps are byte-free object
/// identities without later application-content authentication.
/// </summary>
internal sealed record RuntimeObservedModule(
    string Path,
    long Length,
    string? Sha256,
    bool AppOwned,
    string ObjectIdentity,
    RuntimeObservationKind Kind = RuntimeObservationKind.ContentAuthenticated,
    RuntimePlatformMetadata? PlatformMetadata = null)
{
    /// <summary>
    /// Path is not compared because callers pair modules by path first. Example: two content
    /// entries with equal length, owner flag, identity and hashes differing only in letter case
    /// match, since the hash comparison ignores case.
    /// </summary>
    internal bool Matches(RuntimeObservedModule other)
    {
        if (Length != other.Length
            || AppOwned != other.AppOwned
            || Kind != other.Kind
            || !string.Equals(ObjectIdentity, other.ObjectIdentity, StringComparison.Ordinal))
        {
            return false;
        }

        // Content-authenticated entries must both carry a hash and no platform metadata; the other
        // kind must carry no hash, not be app-owned, and have value-equal platform metadata.
        return Kind == RuntimeObservationKind.ContentAuthenticated
            ? Sha256 is not null
                && other.Sha256 is not null
                && PlatformMetadata is null
                && other.PlatformMetadata is null
                && Sha256.Equals(other.Sha256, StringComparison.OrdinalIgnoreCase)
            : Sha256 is null
                && other.Sha256 is null
                && !AppOwned
                && PlatformMetadata is not null
                && PlatformMetadata == other.PlatformMetadata;
    }

    /// <summary>
    /// NUL separators keep adjacent fields from running together, and the leading kind tag keeps
    /// the two layouts distinct; the metadata part uses the record's generated ToString text.
    /// </summary>
    internal string SnapshotIdentity =>
        Kind == RuntimeObservationKind.ContentAuthenticated
            ? $"content\0{Length}\0{Sha256}\0{AppOwned}\0{ObjectIdentity}"
            : $"kernel-metadata\0{Length}\0{AppOwned}\0{ObjectIdentity}\0{PlatformMetadata}";
}

/// <summary>UID, GID, mode, high-resolution mtime, and Darwin state sealed from
/// one fstat64 inode with the file's content-observation class.</summary>
internal sealed record RuntimePlatformMetadata(
    uint UserId,
    uint GroupId,
    ushort Mode,
    long ModifiedSeconds,
    long ModifiedNanoseconds,
    uint Flags,
    uint Generation,
    bool Executable,
    bool MaximumExecutable);
