using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// What would be destroyed by removing a given credit card account, so the caller can show
    /// an honest confirmation before it happens.
    /// <see cref="IsEmpty"/> is the safe, undecorated case: the account exists, but its only
    /// presence in the store is the catalog's own tracker row, with no perks and no balance
    /// transfers.
    /// </summary>
    public sealed record CreditCardRemovalAssessment(
        string CardName,
        string Last4,
        bool Exists,
        int TrackerRows,
        int Perks,
        int BalanceTransfers,
        bool HasLinkedAccount)
    {
        /// <summary>The account exists and nothing else in the store references it.</summary>
        public bool IsEmpty => Exists && TrackerRows == 1 && Perks == 0 && BalanceTransfers == 0;

        /// <summary>
        /// The user-data rows the catalog's own tracker row is joined by,
        /// one human-readable fragment each, for a confirmation message's
        /// "that will also remove ..." list. Empty when <see cref="IsEmpty"/>.
        /// </summary>
        public IReadOnlyList<string> Attachments
        {
            get
            {
                var attachments = new List<string>();
                // One tracker row is the catalog's own, so only extra rows count as duplicates.
                // With 3 rows the fragment reports all 3 sharing this name and last four.
                if (TrackerRows > 1)
                    attachments.Add($"a duplicated entry in credit-card-tracker.csv ({TrackerRows} rows share this name and last four)");
                if (Perks > 0)
                    attachments.Add(Counted(Perks, "perk row"));
                if (BalanceTransfers > 0)
                    attachments.Add(Counted(BalanceTransfers, "recorded balance transfer"));
                // The fragment order is tracker duplicates, then perks, then balance transfers,
                // which is the order a confirmation message lists them.
                return attachments;
            }
        }
    }

    private sealed class ReadBackHookScope : IDisposable
    {
        private readonly DataService _owner;

        public ReadBackHookScope(DataService owner) => _owner = owner;

        /// <summary>
        /// Clears the hook unconditionally, so disposing more than once has no further effect.
        /// </summary>
        public void Dispose()
            => _owner._recoveryConfirmReadHook = null;
    }

    private sealed class PhoneJournalStateMachineLease : IDisposable
    {
        private readonly DataService _owner;
        private bool _disposed;

        public PhoneJournalStateMachineLease(DataService owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // The guard lets a repeated Dispose decrement the depth only once, keeping it paired
            // with the lease that raised it.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _owner._phoneJournalStateMachineDepth--;
        }
    }

    private sealed class TrackedDataLease : IDisposable
    {
        private readonly DataService _owner;
        private readonly IDisposable _lease;
        private bool _disposed;

        public TrackedDataLease(DataService owner, IDisposable lease)
        {
            _owner = owner;
            _lease = lease;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The inner lease is disposed before the depth drops, so the depth still counts this
            // lease while it is being released.
            _lease.Dispose();
            _owner._dataLeaseDepth.Value--;
            _disposed = true;
        }
    }

    private sealed class DataWriteLease : IDisposable
    {
        private readonly IDisposable _pin;
        private Mutex _mutex;

        public DataWriteLease(Mutex mutex, IDisposable pin)
        {
            _pin = pin;
            _mutex = mutex;
        }

        public void Dispose()
        {
            // Swapping the mutex out atomically makes only the first Dispose release it, so a
            // second or concurrent call cannot release a mutex this lease no longer owns. A Mutex
            // must also be released on the thread that acquired it.
            var mutex = Interlocked.Exchange(ref _mutex, null!);
            if (mutex is null)
            {
                return;
            }

            try
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
            finally
            {
                _pin?.Dispose();
            }
        }
    }

    private sealed class TransactionAuditEntry
    {
        public int TransactionId { get; set; }
        public DateTime ChangedAtUtc { get; set; }
        public string Action { get; set; } = "";
        public string MutationId { get; set; } = "";
        public TransactionAuditSnapshot? Before { get; set; }
        public TransactionAuditSnapshot? After { get; set; }
    }
}
