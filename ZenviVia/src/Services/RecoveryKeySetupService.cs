namespace ZenviVia.Services;

using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZenviVia.Core;
using Microsoft.Extensions.Logging;

/// <summary>
/// First-time setup of the data recovery key. Owns the pending key, the
/// mounted data folder, and the vault binding between them, so the service cannot be
/// asked to wrap one folder's key to another folder's vault.
/// </summary>
/// <remarks>
/// A pending key's lifetime closes in these ways. Clear drops it. Its own verification
/// enforces Lifetime by discarding it when it is read past the deadline, whoever
/// is calling, so this service needs no second timer. A changed folder drops it, and
/// a definitive save outcome drops it. Nothing is written until the user has chosen
/// Confirm.
/// </remarks>
public sealed class RecoveryKeySetupService
{
    /// <summary>
    /// How long a shown key waits for confirmation: 15 minutes. Nothing is written until
    /// Confirm, so an unconfirmed key is discarded rather than kept:
    /// <see cref="LivePendingLocked"/> destroys an expired one and every later read
    /// sees nothing.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Readback positions are drawn from 1..Groups. GetInt32's upper bound is exclusive, which is
    /// why callers pass Groups + 1.
    /// </summary>
    private const int Groups = 9;

    /// <summary>Current UTC time. A test owns the clock so aging is exact, not slept.</summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Without a logger, _log stays null and a save that throws is reported only through the
    /// returned outcome.
    /// </summary>
    public RecoveryKeySetupService()
    {
    }

    /// <summary>
    /// Registered for DI. The logger records a save whose outcome could not be observed.
    /// </summary>
    public RecoveryKeySetupService(ILogger<RecoveryKeySetupService> log)
    {
        _log = log;
    }

    /// <summary>
    /// Optional app-lock check. When it reports locked, Create stores nothing. The
    /// callback receives no data reference, so asking about lock state cannot wake
    /// the locked encrypted data folder.
    /// </summary>
    public Func<bool>? AppLocked { get; set; }

    /// <summary>
    /// Where a test can step the vault-binding handshake to its exact members.
    /// </summary>
    public enum TestPoint
    {
        /// <summary>Before the binding is read.</summary>
        BeforeBinding,
        /// <summary>Binding read; before the key is generated and stored.</summary>
        AfterBinding,
        /// <summary>After the save attempt, before its outcome is resolved.</summary>
        AfterSave,
    }

    /// <summary>For tests: runs at each <see cref="TestPoint"/>. Unarmed it is null, so
    /// the production path is unchanged. Only a test run may ever arm it.</summary>
    private Action<TestPoint>? _testHook;

    /// <summary>
    /// Installs a pause at one <see cref="TestPoint"/> until the scope is disposed.
    /// </summary>
    /// <remarks>
    /// The hook arms only when an xUnit assembly is loaded, so nothing a release can
    /// link will set it.
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IDisposable InterceptSetupForTests(Action<TestPoint> at)
    {
        ArgumentNullException.ThrowIfNull(at);
        if (!AppDomain.CurrentDomain.GetAssemblies().Any((Assembly a) =>
                (a.GetName().Name ?? "").StartsWith("xunit", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "RecoveryKeySetupService.InterceptSetupForTests is a test seam and only arms inside a test run.");
        }
        _testHook = at;
        return new TestHookScope(this);
    }

    private sealed class TestHookScope(RecoveryKeySetupService owner) : IDisposable
    {
        public void Dispose() => owner._testHook = null;
    }

    private readonly Microsoft.Extensions.Logging.ILogger<RecoveryKeySetupService>? _log;

    /// <summary>
    /// At most one pending key exists at a time. Read and replaced only under _gate.
    /// </summary>
    private Pending? _pending;

    /// <summary>
    /// Clear generation. A Clear bumps it, so a Create that began before the Clear
    /// finishes as Cancelled instead of storing a key.
    /// </summary>
    private long _clearEpoch;

    /// <summary>
    /// Guards _pending and _clearEpoch. The binding read in Create and the save in Confirm run
    /// outside it, so a Clear can land between steps.
    /// </summary>
    private readonly object _gate = new();

    public enum CreateOutcome
    {
        /// <summary>Show the returned view.</summary>
        Created,
        /// <summary>No mounted data folder to put a key in; nothing is pending.</summary>
        NotAvailable,
        /// <summary>The app locked or a Clear ran while the binding was read; nothing was stored.</summary>
        Cancelled,
    }

    /// <summary>
    /// Mint, learn the mounted folder's binding, and store a fresh pending key.
    /// </summary>
    /// <remarks>
    /// This READS the binding and generates the key; it writes nothing — no vault, no manifest, no USB. Any
    /// pending key this replaces is destroyed exactly as <see cref="Clear"/> does.
    /// </remarks>
    public CreateOutcome Create(DataService data)
    {
        ArgumentNullException.ThrowIfNull(data);

        long epoch;
        lock (_gate)
        {
            // Epoch is captured before the unlocked binding read, so a Clear during that read is
            // detectable at 171.
            epoch = _clearEpoch;
        }

        // Learn-only, outside the gate: folder, generation and binding are read together.
        string folder = data.DataFolder;
        long folderGeneration = data.ActiveFolderGeneration;
        _testHook?.Invoke(TestPoint.BeforeBinding);
        RecoveryKeyBinding? binding = data.RecoveryKeySetupBinding();
        if (binding is null)
        {
            // Returns before ClearLocked, so an existing pending key is left untouched.
            return CreateOutcome.NotAvailable;
        }
        _testHook?.Invoke(TestPoint.AfterBinding);

        // Two DISTINCT randomly chosen group indices for the readback. Picking the same
        // number twice would check only one group, and fixed positions would be predictable.
        int first = RandomNumberGenerator.GetInt32(1, Groups + 1);
        int second;
        do
        {
            second = RandomNumberGenerator.GetInt32(1, Groups + 1);
        }
        while (second == first);

        // Recheck the lock now, before storing, and report it as Cancelled.
        if (AppLocked?.Invoke() == true)
        {
            // As with NotAvailable, an already pending key is not dropped here.
            return CreateOutcome.Cancelled;
        }

        lock (_gate)
        {
            if (_clearEpoch != epoch)
            {
                // Cleared while the learn-only preflight ran; do not resurrect setup UI.
                return CreateOutcome.Cancelled;
            }

            // Zeroes the key being replaced before the new one takes its place.
            ClearLocked();
            _pending = new Pending(DataRecoveryKey.Generate(), binding, folder, folderGeneration,
                Math.Min(first, second), Math.Max(first, second),
                UtcNow());
        }
        return CreateOutcome.Created;
    }

    /// <summary>The pending key rendered for the page, or null once cleared.</summary>
    /// <remarks>
    /// The formatted key is NOT returned here. It goes out only through
    /// <see cref="TakeSheetText"/>, once per pending key. KeyId is derived from the key
    /// by DataRecoveryWrap.DeriveKeyId; it is not the key itself.
    /// </remarks>
    public PendingView? Current(DataService data)
    {
        lock (_gate)
        {
            Pending? pending = LivePendingLocked(data);
            return pending is null
                ? null
                : new PendingView(
                    pending.FirstGroup,
                    pending.SecondGroup,
                    DataRecoveryKey.Base32(DataRecoveryWrap.DeriveKeyId(pending.Rk)),
                    pending.SheetShown);
        }
    }

    /// <summary>
    /// The full key, once, for the browser's session-only sheet. Null once cleared or
    /// once already taken: exactly one delivery per pending key, so the page asks for
    /// it from its handler and holds nothing between renders.
    /// </summary>
    public string? TakeSheetText(DataService data)
    {
        lock (_gate)
        {
            Pending? pending = LivePendingLocked(data);
            if (pending is null || pending.SheetShown)
            {
                return null;
            }

            // Marked before formatting and never reset, so a second call for the same pend gets
            // null even if the first caller lost the text.
            pending.SheetShown = true;
            return DataRecoveryKey.Format(pending.Rk);
        }
    }

    public enum ConfirmOutcome
    {
        /// <summary>Confirmed and saved.</summary>
        Saved,
        /// <summary>Either group did not match. Nothing was saved and nothing was cleared.</summary>
        Mismatch,
        /// <summary>Nothing pending: cleared, expired, or the data folder changed since it was generated.</summary>
        NoPendingKey,
        /// <summary>SaveRecoveryKey returned StaleWouldAmbiguous; the pending key is dropped.</summary>
        Stale,
        /// <summary>SaveRecoveryKey returned another non-Saved outcome. Nothing was saved; the pending key is dropped.</summary>
        NotSaved,
        /// <summary>The save threw or reported Unconfirmed. The key may or may not have become durable; the pending key is NOT cleared.</summary>
        Unconfirmed,
        /// <summary>
        /// The save outcome could not be observed, and by then the pending key was no longer
        /// live (cleared, expired, or resolved by another request). Confirm does NOT claim
        /// success: the pend may equally have been discarded without a saved key.
        /// </summary>
        UnconfirmedNoLongerPending,
    }

    /// <summary>
    /// Confirm and save if the readback matches. The ONLY thing in this service that writes.
    /// </summary>
    public ConfirmOutcome Confirm(DataService data, string firstGroup, string secondGroup)
    {
        ArgumentNullException.ThrowIfNull(data);

        Pending pending;
        byte[] rkToSave;
        lock (_gate)
        {
            Pending? live = LivePendingLocked(data);
            if (live is null)
            {
                return ConfirmOutcome.NoPendingKey;
            }

            // Both requested groups are always compared against the formatted key.
            string[] real = DataRecoveryKey.Format(live.Rk).Split('-');
            // Group numbers are 1-based, hence the -1. The non-short-circuit | evaluates both
            // comparisons even when the first fails.
            if (!GroupMatches(real[live.FirstGroup - 1], firstGroup)
                | !GroupMatches(real[live.SecondGroup - 1], secondGroup))
            {
                return ConfirmOutcome.Mismatch;
            }

            // Pin the pend AND a copy of its bytes, so the save works on the copy and the
            // pend can still be checked afterwards.
            pending = live;
            // The save runs outside the gate, where a Clear or expiry may zero live.Rk in place.
            // The clone keeps the bytes being saved intact.
            rkToSave = (byte[])live.Rk.Clone();
        }
        RecoveryKeySaveOutcome? outcome = null;
        try
        {
            // Save against the binding captured when the key was minted.
            outcome = data.SaveRecoveryKey(rkToSave, pending.Binding);
        }
        catch (Exception ex)
        {
            // The exception is swallowed. outcome stays null and is handled below like
            // Unconfirmed.
            _log?.LogWarning(ex, "Saving a confirmed recovery key failed; its outcome is not known, so the key stays pending");
        }
        finally
        {
            // The copy is zeroed on every path, including when the save throws.
            CryptographicOperations.ZeroMemory(rkToSave);
        }

        // No outcome, or an Unconfirmed one, leaves the pend in place; report whether it is still live.
        _testHook?.Invoke(TestPoint.AfterSave);
        bool saveDidNotComplete = outcome is null || outcome == RecoveryKeySaveOutcome.Unconfirmed;
        if (saveDidNotComplete)
        {
            lock (_gate)
            {
                // LivePendingLocked may itself expire or drop the pend here. Reference equality
                // tells whether the same pend survived, not merely some pend.
                return ReferenceEquals(LivePendingLocked(data), pending)
                    ? ConfirmOutcome.Unconfirmed
                    : ConfirmOutcome.UnconfirmedNoLongerPending;
            }
        }

        // Cleared only once SaveRecoveryKey gave a DEFINITIVE answer.
        lock (_gate)
        {
            // Uses _pending directly, not LivePendingLocked. A pend minted by a later Create is
            // never dropped by this older Confirm.
            if (ReferenceEquals(_pending, pending))
            {
                ClearLocked();
            }
        }

        return outcome switch
        {
            RecoveryKeySaveOutcome.Saved => ConfirmOutcome.Saved,
            RecoveryKeySaveOutcome.StaleWouldAmbiguous => ConfirmOutcome.Stale,
            _ => ConfirmOutcome.NotSaved,
        };
    }

    /// <summary>Drop the pending key and cancel any Create in flight. Idempotent.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Bumped even when nothing is pending, so a Create already in flight still finishes as
            // Cancelled.
            _clearEpoch++;
            ClearLocked();
        }
    }

    /// <summary>Whether a live pending key exists for the mounted folder.</summary>
    public bool HasPendingKey(DataService data)
    {
        lock (_gate)
        {
            return LivePendingLocked(data) is not null;
        }
    }

    /// <summary>
    /// A pending key is real only while its lifetime holds and it was minted against the
    /// same mounted folder and generation. Past either, it is destroyed, so the deadline is
    /// enforced by the next read of it rather than by a timer this service would have to run.
    /// </summary>
    private Pending? LivePendingLocked(DataService data)
    {
        if (_pending is null)
        {
            return null;
        }

        // >= makes the deadline exclusive. A key created at 10:00:00 is already gone at 10:15:00.
        // The folder compare is ordinal, so a path differing only in case also counts as a change.
        if (UtcNow() - _pending.CreatedUtc >= Lifetime
            || !string.Equals(_pending.DataFolder, data.DataFolder, StringComparison.Ordinal)
            || _pending.FolderGeneration != data.ActiveFolderGeneration)
        {
            ClearLocked();
            return null;
        }

        return _pending;
    }

    /// <summary>
    /// The ONE place that releases pending-key bytes. Zero the backing array in place
    /// first, so the key does not outlive its pend as a live byte[] the collector
    /// still holds. Every path that drops the pending key — Clear, the lifetime and
    /// folder-mismatch expiries above, and the post-save release — comes through here.
    /// </summary>
    private void ClearLocked()
    {
        // Zeroing happens before the reference is dropped. Once _pending is null the array can no
        // longer be reached to wipe it.
        if (_pending is not null)
        {
            CryptographicOperations.ZeroMemory(_pending.Rk);
        }

        _pending = null;
    }

    /// <summary>
    /// Comparison rule for the two operator readback fields. Spaces and dashes are
    /// ignored, case is folded, and O/0 and I or L/1 are folded, because those are
    /// presentation. Nothing else varies.
    /// </summary>
    private static bool GroupMatches(string expected, string typed)
    {
        if (typed is null)
        {
            return false;
        }

        // Example: typed "ab l-o9" becomes "AB109". The printed group is folded the same way,
        // because the key's own letters include I, L and O.
        static string Fold(string text) => new(text
            .Where(c => c is not (' ' or '-'))
            .Select(c => char.ToUpperInvariant(c) switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                char folded => folded,
            })
            .ToArray());
        string normalized = Fold(typed);
        expected = Fold(expected);

        // The length check exits early and is not constant-time. Only the content comparison is.
        return normalized.Length == expected.Length
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(normalized),
                Encoding.ASCII.GetBytes(expected));
    }

    /// <summary>
    /// What the page may show. Carries no key bytes: <see cref="KeyId"/> is a
    /// DERIVED ID, not the key. The formatted key reaches the page
    /// exactly once, through <see cref="TakeSheetText"/>.
    /// </summary>
    public sealed record PendingView(int FirstGroup, int SecondGroup, string KeyId, bool SheetShown);

    /// <summary>
    /// One unconfirmed key.
    /// </summary>
    /// <remarks>
    /// Carries the binding the key was minted against, so
    /// <see cref="Confirm"/> saves to the one captured here. The <c>SheetShown</c> flag
    /// lives here too, not on the service, so dropping the pending key drops it as well,
    /// and <see cref="ClearLocked"/> zeroes <see cref="Rk"/> from this same holder.
    /// </remarks>
    private sealed class Pending(byte[] rk, RecoveryKeyBinding binding, string dataFolder, long folderGeneration,
        int firstGroup, int secondGroup, DateTime createdUtc)
    {
        public byte[] Rk { get; } = rk;

        public RecoveryKeyBinding Binding { get; } = binding;

        public string DataFolder { get; } = dataFolder;

        public long FolderGeneration { get; } = folderGeneration;

        public int FirstGroup { get; } = firstGroup;

        public int SecondGroup { get; } = secondGroup;

        public DateTime CreatedUtc { get; } = createdUtc;

        /// <summary>The formatted key has been handed out once (<see cref="TakeSheetText"/>). Never reset.</summary>
        public bool SheetShown { get; set; }
    }
}
