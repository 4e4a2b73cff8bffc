/*
 * Keeps a per-binding record of source transactions, built by replaying ordered event batches and
 * saved as one bounded JSON registry. A batch is validated and matched to its reviewed binding. It
 * is then projected onto the prior state for that binding, but only if the state's hash still
 * equals the hash the batch was prepared against and its sequences continue on from the stored
 * LastSequence. Each event adds, modifies or removes a row keyed by source transaction key, and a
 * posted row may mark a pending row as replaced. The projection yields a plan of hashes, current
 * rows and attention items that flag pending rows which look matched by a posted row but were
 * never linked to it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Returns current rows for every binding, or for one binding when an id is given; a supplied
    /// id is validated first, so a malformed id throws instead of quietly matching nothing. Ordinal
    /// comparers keep the ordering (binding id, then date, then key) independent of culture.
    /// </summary>
    public IReadOnlyList<AccountSourceTransactionCurrentRow> LoadAccountSourceTransactionRows(
        string? bindingId = null)
    {
        if (bindingId is not null)
        {
            ValidateSourceTransactionBindingId(bindingId);
        }

        return LoadAccountSourceTransactionStateRegistry().Bindings
            .Where(state => bindingId is null || string.Equals(state.BindingId, bindingId, StringComparison.Ordinal))
            .SelectMany(CurrentAccountSourceTransactionRows)
            .OrderBy(row => row.BindingId, StringComparer.Ordinal)
            .ThenBy(row => row.Date)
            .ThenBy(row => row.SourceTransactionKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Attention is recomputed from stored state on each call rather than read from storage, then
    /// filtered by each item's Date, which is the posted row's date, against an inclusive range of
    /// periodStart to periodEnd.
    /// </summary>
    internal IReadOnlyList<AccountSourceTransactionAttention> LoadAccountSourceTransactionAttention(
        int accountId,
        DateTime periodStart,
        DateTime periodEnd)
    {
        var bindingIds = LoadAccountSourceBindings(accountId)
            .Select(binding => binding.BindingId)
            .ToHashSet(StringComparer.Ordinal);
        // An account with no bindings returns an empty list without touching the registry file.
        if (bindingIds.Count == 0)
        {
            return [];
        }

        return LoadAccountSourceTransactionStateRegistry().Bindings
            .Where(state => bindingIds.Contains(state.BindingId))
            .SelectMany(ComputeAccountSourceTransactionAttention)
            .Where(attention => attention.Date >= periodStart && attention.Date <= periodEnd)
            .OrderBy(attention => attention.Date)
            .ThenBy(attention => attention.BindingId, StringComparer.Ordinal)
            .ThenBy(attention => attention.PendingSourceTransactionKey, StringComparer.Ordinal)
            .ThenBy(attention => attention.PostedSourceTransactionKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Validates the batch shape, then requires exactly one binding with the batch's id;
    /// SingleOrDefault throws if more than one matches. The normalization version must equal the
    /// binding's, and the binding status must be "active" or "reopened".
    /// </summary>
    private AccountSourceBindingInfo RequireAccountSourceTransactionBinding(
        AccountSourceTransactionEventBatch batch)
    {
        ValidateAccountSourceTransactionBatch(batch);
        var binding = LoadAccountSourceBindings()
            .SingleOrDefault(candidate => string.Equals(candidate.BindingId, batch.BindingId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                "The source transaction event batch does not name a current reviewed account binding.");
        if (!string.Equals(binding.NormalizationVersion, batch.NormalizationVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The source transaction event normalization version does not match its reviewed binding.");
        }

        if (binding.Status is not ("active" or "reopened"))
        {
            throw new InvalidOperationException(
                "The source transaction event binding is not active or reopened.");
        }

        return binding;
    }

    /// <summary>
    /// Computes the new state without saving it, so the caller decides whether to persist the
    /// returned state. With no prior state it starts from a fresh state carrying only the batch's
    /// binding id and normalization version. The before-state hash must equal
    /// batch.ExpectedStateHash, so a batch prepared against an older state is rejected.
    /// </summary>
    private static AccountSourceTransactionProjection ProjectAccountSourceTransactionEvents(
        AccountSourceBindingInfo binding,
        AccountSourceTransactionBindingState? prior,
        AccountSourceTransactionEventBatch batch)
    {
        var started = prior ?? new AccountSourceTransactionBindingState
        {
            BindingId = batch.BindingId,
            NormalizationVersion = batch.NormalizationVersion
        };
        var beforeStateHash = ComputeAccountSourceTransactionStateHash(started);
        if (!HashesEqual(beforeStateHash, batch.ExpectedStateHash))
        {
            throw new InvalidOperationException(
                "The source transaction state changed before this event batch was reviewed.");
        }

        // Events mutate a new list built from Copy of each prior row, not started.Rows itself.
        var rows = started.Rows.Select(AccountSourceTransactionStoredRow.Copy).ToList();
        var sequence = started.LastSequence;
        foreach (var sourceEvent in batch.Events)
        {
            // Each event must carry exactly the next number: with a stored LastSequence of 7, a
            // batch must hold 8, 9, 10 in that order, and a gap or repeat throws. checked raises
            // OverflowException instead of wrapping at the maximum value.
            sequence = checked(sequence + 1);
            if (sourceEvent.Sequence != sequence)
            {
                throw new InvalidDataException("Source transaction event sequences must be contiguous.");
            }

            ApplyAccountSourceTransactionEvent(rows, sourceEvent);
        }

        // Rows are stored sorted by key so the saved order is deterministic. StateHash is assigned
        // after every hashed field is set; the hash itself reads only binding id, normalization
        // version, LastSequence and rows.
        var current = new AccountSourceTransactionBindingState
        {
            BindingId = batch.BindingId,
            NormalizationVersion = batch.NormalizationVersion,
            LastSequence = sequence,
            Rows = rows.OrderBy(row => row.SourceTransactionKey, StringComparer.Ordinal).ToList()
        };
        current.StateHash = ComputeAccountSourceTransactionStateHash(current);
        var batchHash = ComputeAccountSourceTransactionBatchHash(batch);
        var attention = ComputeAccountSourceTransactionAttention(current);
        // The plan hash covers the contract version, account id, binding id, batch hash, before
        // and after state hashes, and the attention hash, so a difference in any of them produces
        // a different plan hash.
        return new AccountSourceTransactionProjection(
            new AccountSourceTransactionEventPlan(
                HashCanonical(
                    AccountSourceTransactionEventContractVersion,
                    binding.AccountId.ToString(CultureInfo.InvariantCulture),
                    batch.BindingId,
                    batchHash,
                    beforeStateHash,
                    current.StateHash,
                    HashAccountSourceTransactionAttention(attention)),
                batchHash,
                batch.BindingId,
                binding.AccountId,
                batch.NormalizationVersion,
                beforeStateHash,
                current.StateHash,
                sequence,
                CurrentAccountSourceTransactionRows(current),
                attention),
            current);
    }

    /// <summary>
    /// Mutates rows in place for one event. The lookup is by ordinal key match; SingleOrDefault
    /// would throw if the list ever held a key twice.
    /// </summary>
    private static void ApplyAccountSourceTransactionEvent(
        List<AccountSourceTransactionStoredRow> rows,
        AccountSourceTransactionEvent sourceEvent)
    {
        var prior = rows.SingleOrDefault(row => string.Equals(
            row.SourceTransactionKey,
            sourceEvent.SourceTransactionKey,
            StringComparison.Ordinal));
        switch (sourceEvent.Kind)
        {
            // An added key must not exist in any status, so a removed or replaced key can never be
            // added again.
            case "added":
            {
                if (prior is not null)
                {
                    throw new InvalidOperationException("An added source transaction key already exists.");
                }

                var row = AccountSourceTransactionStoredRow.FromEvent(sourceEvent);
                rows.Add(row);
                LinkPendingReplacement(rows, row, sourceEvent.ReplacesSourceTransactionKey);
                break;
            }
            // A modify overwrites every value field from the event. Pending to posted is allowed,
            // posted back to pending is not, and the same event may link a pending row it
            // replaces.
            case "modified":
            {
                if (prior is null || !AccountSourceTransactionStatuses.IsCurrent(prior.Status))
                {
                    throw new InvalidOperationException("A modified source transaction is not current.");
                }

                if (prior.Status == "posted" &&
                    sourceEvent.TransactionStatus == "pending")
                {
                    throw new InvalidOperationException(
                        "A posted source transaction cannot move back to pending.");
                }

                prior.Date = sourceEvent.Date;
                prior.AmountMinorUnits = sourceEvent.AmountMinorUnits;
                prior.Description = sourceEvent.Description;
                prior.CurrencyCode = sourceEvent.CurrencyCode;
                prior.Status = sourceEvent.TransactionStatus;
                prior.LastEventId = sourceEvent.EventId;
                prior.LastSequence = sourceEvent.Sequence;
                LinkPendingReplacement(rows, prior, sourceEvent.ReplacesSourceTransactionKey);
                break;
            }
            // A removal keeps the row with status "removed" instead of deleting it, so it still
            // counts in the state hash and its key cannot be reused. It does not restore any
            // pending row this row had replaced.
            case "removed":
            {
                if (prior is null || !AccountSourceTransactionStatuses.IsCurrent(prior.Status))
                {
                    throw new InvalidOperationException("A removed source transaction is not current.");
                }

                prior.Status = "removed";
                prior.LastEventId = sourceEvent.EventId;
                prior.LastSequence = sourceEvent.Sequence;
                prior.ReplacedBySourceTransactionKey = "";
                break;
            }
            default:
                throw new InvalidDataException("The source transaction event kind is invalid.");
        }
    }

    /// <summary>
    /// An empty key means no link. Otherwise the linking row must be posted and must not name
    /// itself, and the target must exist and currently be pending. The target becomes "replaced",
    /// points at the posted key, and takes the posted row's event id and sequence, so both rows
    /// record the same event.
    /// </summary>
    private static void LinkPendingReplacement(
        List<AccountSourceTransactionStoredRow> rows,
        AccountSourceTransactionStoredRow posted,
        string replacesSourceTransactionKey)
    {
        if (string.IsNullOrEmpty(replacesSourceTransactionKey))
        {
            return;
        }

        if (posted.Status != "posted")
        {
            throw new InvalidOperationException("Only a posted transaction can replace a pending transaction.");
        }

        if (string.Equals(
            posted.SourceTransactionKey,
            replacesSourceTransactionKey,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException("A source transaction cannot replace itself.");
        }

        var pending = rows.SingleOrDefault(row => string.Equals(
            row.SourceTransactionKey,
            replacesSourceTransactionKey,
            StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The linked pending source transaction is missing.");
        if (pending.Status != "pending")
        {
            throw new InvalidOperationException("The linked source transaction is not currently pending.");
        }

        pending.Status = "replaced";
        pending.ReplacedBySourceTransactionKey = posted.SourceTransactionKey;
        pending.LastEventId = posted.LastEventId;
        pending.LastSequence = posted.LastSequence;
    }

    /// <summary>
    /// Builds output records only for rows that IsCurrent accepts, ordered by date and then key,
    /// with ordinal key comparison.
    /// </summary>
    private static IReadOnlyList<AccountSourceTransactionCurrentRow> CurrentAccountSourceTransactionRows(
        AccountSourceTransactionBindingState state)
    {
        return state.Rows
            .Where(row => AccountSourceTransactionStatuses.IsCurrent(row.Status))
            .Select(row => new AccountSourceTransactionCurrentRow(
                state.BindingId,
                row.SourceTransactionKey,
                row.Status,
                row.Date,
                row.AmountMinorUnits,
                row.Description,
                row.CurrencyCode,
                row.LastSequence))
            .OrderBy(row => row.Date)
            .ThenBy(row => row.SourceTransactionKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Groups current posted rows by fingerprint. Each current pending row then yields one item for
    /// every posted row with the same fingerprint dated within three days. For example, a pending
    /// 450-minor-unit USD "Coffee" on the 1st matches an identical posted row on the 4th but not
    /// one on the 5th. A pending row that LinkPendingReplacement marked "replaced" no longer has
    /// status "pending", so it yields nothing.
    /// </summary>
    private static IReadOnlyList<AccountSourceTransactionAttention> ComputeAccountSourceTransactionAttention(
        AccountSourceTransactionBindingState state)
    {
        var current = state.Rows
            .Where(row => AccountSourceTransactionStatuses.IsCurrent(row.Status))
            .ToArray();
        var postedByFingerprint = current
            .Where(row => row.Status == "posted")
            .GroupBy(AccountSourceTransactionFingerprint, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var items = new List<AccountSourceTransactionAttention>();
        foreach (var pending in current.Where(row => row.Status == "pending"))
        {
            if (!postedByFingerprint.TryGetValue(
                AccountSourceTransactionFingerprint(pending),
                out var posted))
            {
                continue;
            }

            foreach (var match in posted.Where(posted =>
                         Math.Abs((posted.Date - pending.Date).Days) <= 3))
            {
                items.Add(new AccountSourceTransactionAttention(
                    "pending-posted-linkage-missing",
                    state.BindingId,
                    pending.SourceTransactionKey,
                    match.SourceTransactionKey,
                    match.Date,
                    "A posted source transaction matches a still-current pending transaction without replacement linkage."));
                // Stops with an error once more than 100,000 items accumulate, which keeps one
                // binding from producing an unbounded list.
                if (items.Count > 100_000)
                {
                    throw new InvalidDataException("The source transaction attention set exceeds its bound.");
                }
            }
        }

        return items.OrderBy(item => item.Date)
            .ThenBy(item => item.PendingSourceTransactionKey, StringComparer.Ordinal)
            .ThenBy(item => item.PostedSourceTransactionKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The fingerprint leaves out the date and the key, so rows match on currency, amount and
    /// normalized description, and the date window is applied separately. The leading tag keeps
    /// these hashes distinct from other HashCanonical inputs.
    /// </summary>
    private static string AccountSourceTransactionFingerprint(AccountSourceTransactionStoredRow row)
    {
        return HashCanonical(
            "account-source-pending-posted-candidate-v1",
            row.CurrencyCode,
            row.AmountMinorUnits.ToString(CultureInfo.InvariantCulture),
            NormalizeStatementDescription(row.Description));
    }

    /// <summary>
    /// Hashes each item, then hashes the list with a version tag in front. Item order affects the
    /// result, so this relies on the sorted order from ComputeAccountSourceTransactionAttention; an
    /// empty list still hashes the tag alone.
    /// </summary>
    private static string HashAccountSourceTransactionAttention(
        IReadOnlyList<AccountSourceTransactionAttention> attention)
    {
        return HashCanonical(attention.Select(item => HashCanonical(
                    "account-source-transaction-attention-row-v1",
                    item.Code,
                    item.BindingId,
                    item.PendingSourceTransactionKey,
                    item.PostedSourceTransactionKey,
                    item.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
            .Prepend("account-source-transaction-attention-v1")
            .ToArray());
    }

    /// <summary>
    /// Includes ExpectedStateHash, so identical events aimed at different starting states hash
    /// differently. A default Date, which removed events must carry, is rendered as an empty string
    /// rather than a formatted date.
    /// </summary>
    private static string ComputeAccountSourceTransactionBatchHash(
        AccountSourceTransactionEventBatch batch)
    {
        ValidateAccountSourceTransactionBatch(batch);
        var values = new List<string> { AccountSourceTransactionEventContractVersion };
        values.AddRange([
            batch.BindingId,
            batch.NormalizationVersion,
            batch.ExpectedStateHash
        ]);
        values.AddRange(batch.Events.Select(sourceEvent => HashCanonical(
            "account-source-transaction-event-row-v1",
            sourceEvent.EventId,
            sourceEvent.Sequence.ToString(CultureInfo.InvariantCulture),
            sourceEvent.Kind,
            sourceEvent.SourceTransactionKey,
            sourceEvent.TransactionStatus,
            sourceEvent.ReplacesSourceTransactionKey,
            sourceEvent.Date == default
                ? ""
                : sourceEvent.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            sourceEvent.AmountMinorUnits.ToString(CultureInfo.InvariantCulture),
            sourceEvent.Description,
            sourceEvent.CurrencyCode)));
        return HashCanonical(values.ToArray());
    }

    /// <summary>
    /// Rows are sorted again here so the hash never depends on list order. Dates are reduced to
    /// yyyy-MM-dd, so time of day does not change the hash, and the fields StateHash, LastPlanHash
    /// and LastBatchHash are not hashed.
    /// </summary>
    private static string ComputeAccountSourceTransactionStateHash(
        AccountSourceTransactionBindingState state)
    {
        var values = new List<string> { AccountSourceTransactionEventContractVersion };
        values.AddRange([
            state.BindingId,
            state.NormalizationVersion,
            state.LastSequence.ToString(CultureInfo.InvariantCulture)
        ]);
        values.AddRange(state.Rows
            .OrderBy(row => row.SourceTransactionKey, StringComparer.Ordinal)
            .Select(row => HashCanonical(
                "account-source-transaction-state-row-v1",
                row.SourceTransactionKey,
                row.Status,
                row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                row.AmountMinorUnits.ToString(CultureInfo.InvariantCulture),
                row.Description,
                row.CurrencyCode,
                row.ReplacedBySourceTransactionKey,
                row.LastEventId,
                row.LastSequence.ToString(CultureInfo.InvariantCulture))));
        return HashCanonical(values.ToArray());
    }

    /// <summary>
    /// Rebuilds a plan from fields saved with a committed state. Current rows and attention are
    /// recomputed, but the plan hash and batch hash are the stored values, not recalculated.
    /// </summary>
    private static AccountSourceTransactionEventPlan AccountSourceTransactionPlanFromCommittedState(
        AccountSourceTransactionBindingState state)
    {
        var attention = ComputeAccountSourceTransactionAttention(state);
        return new AccountSourceTransactionEventPlan(
            state.LastPlanHash,
            state.LastBatchHash,
            state.BindingId,
            state.LastAccountId,
            state.NormalizationVersion,
            state.LastBeforeStateHash,
            state.StateHash,
            state.LastSequence,
            CurrentAccountSourceTransactionRows(state),
            attention);
    }

    /// <summary>
    /// A missing file reads as an empty registry. The stored length is checked before the file is
    /// read, then the JSON is parsed and validated before anything uses it.
    /// </summary>
    private AccountSourceTransactionStateRegistry LoadAccountSourceTransactionStateRegistry()
    {
        if (!DataFileExists(AccountSourceTransactionStateFile))
        {
            return new AccountSourceTransactionStateRegistry();
        }

        if (DataFileStoredLength(AccountSourceTransactionStateFile) > 33_558_528L)
        {
            throw new InvalidDataException("The source transaction state registry exceeds its bounded size.");
        }

        AccountSourceTransactionStateRegistry registry;
        try
        {
            // JSON that deserializes to null, such as the literal null, throws here and is wrapped
            // below like any other malformed input.
            registry = JsonSerializer.Deserialize(
                ReadDataText(AccountSourceTransactionStateFile),
                ImportReviewPackageJsonContext.Default.AccountSourceTransactionStateRegistry)
                ?? throw new JsonException("Missing source transaction state registry.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // Parse and unsupported-type errors are reported to callers as InvalidDataException,
            // with the original as the inner exception.
            throw new InvalidDataException("The source transaction state registry is malformed.", exception);
        }

        ValidateAccountSourceTransactionStateRegistry(registry);
        return registry;
    }

    private void SaveAccountSourceTransactionStateRegistry(AccountSourceTransactionStateRegistry registry)
    {
        // The registry is validated before serializing, so an invalid state is never written.
        ValidateAccountSourceTransactionStateRegistry(registry);
        var json = JsonSerializer.Serialize(
            registry,
            ImportReviewPackageJsonContext.Default.AccountSourceTransactionStateRegistry);
        // The limit is on UTF-8 bytes (33,554,432, which is 32 MiB), not characters, and the check
        // happens before WriteDataText, so an oversized registry leaves the existing file as it
        // was.
        if (Encoding.UTF8.GetByteCount(json) > 33_554_432)
        {
            throw new InvalidOperationException("The source transaction state registry exceeds its bounded size.");
        }

        WriteDataText(AccountSourceTransactionStateFile, json);
    }

    private static void ValidateAccountSourceTransactionBatch(
        AccountSourceTransactionEventBatch batch)
    {
        // Checks the binding id, the normalization version, and that the expected hash is hex of
        // length Sha256HexLength.
        ValidateSourceTransactionBindingId(batch.BindingId);
        ValidateSourceTransactionToken(batch.NormalizationVersion, "normalization version");
        RequireHex(batch.ExpectedStateHash, Sha256HexLength, "expected source transaction state hash");
        // A batch holds 1 to 10,000 events, with no null entries and no duplicate event ids under
        // ordinal comparison. The || order matters: the null check runs before EventId is read for
        // the distinct count.
        if (batch.Events is null || batch.Events.Count is < 1 or > 10_000 ||
            batch.Events.Any(sourceEvent => sourceEvent is null) ||
            batch.Events.Select(sourceEvent => sourceEvent.EventId).Distinct(StringComparer.Ordinal).Count() != batch.Events.Count)
        {
            throw new InvalidDataException("The source transaction event batch is invalid.");
        }

        foreach (var sourceEvent in batch.Events)
        {
            ValidateAccountSourceTransactionEvent(sourceEvent);
        }
    }

    private static void ValidateAccountSourceTransactionEvent(
        AccountSourceTransactionEvent sourceEvent)
    {
        // Null strings are rejected first, so the Length reads further down cannot fail. Event ids
        // and keys must pass IsLowerHex with Sha256HexLength, the sequence must be positive, and
        // the kind must be "added", "modified" or "removed". A replacement key is optional but
        // must be valid hex when present.
        if (string.IsNullOrEmpty(sourceEvent.EventId) ||
            string.IsNullOrEmpty(sourceEvent.Kind) ||
            string.IsNullOrEmpty(sourceEvent.SourceTransactionKey) ||
            sourceEvent.TransactionStatus is null ||
            sourceEvent.ReplacesSourceTransactionKey is null ||
            sourceEvent.Description is null ||
            sourceEvent.CurrencyCode is null ||
            !IsLowerHex(sourceEvent.EventId, Sha256HexLength) ||
            sourceEvent.Sequence <= 0 ||
            sourceEvent.Kind is not ("added" or "modified" or "removed") ||
            !IsLowerHex(sourceEvent.SourceTransactionKey, Sha256HexLength) ||
            sourceEvent.ReplacesSourceTransactionKey.Length > 0 &&
                !IsLowerHex(sourceEvent.ReplacesSourceTransactionKey, Sha256HexLength))
        {
            throw new InvalidDataException("A source transaction event identity is invalid.");
        }

        // A removal names only its event id, sequence and key; every value field must be empty,
        // default or zero.
        if (sourceEvent.Kind == "removed")
        {
            if (sourceEvent.TransactionStatus.Length != 0 ||
                sourceEvent.ReplacesSourceTransactionKey.Length != 0 ||
                sourceEvent.Date != default ||
                sourceEvent.AmountMinorUnits != 0 ||
                sourceEvent.Description.Length != 0 ||
                sourceEvent.CurrencyCode.Length != 0)
            {
                throw new InvalidDataException("A removed source transaction event must carry only identity.");
            }

            return;
        }

        // Status must be "pending" or "posted", the description 1 to 512 characters, and the
        // currency three ASCII capitals, so "USD" passes while "usd" or "US" fail.
        if (sourceEvent.TransactionStatus is not ("pending" or "posted") ||
            sourceEvent.Description.Length is < 1 or > 512 ||
            sourceEvent.CurrencyCode.Length != 3 ||
            sourceEvent.CurrencyCode.Any(character => character is < 'A' or > 'Z'))
        {
            throw new InvalidDataException("A source transaction event value is invalid.");
        }

        ValidateSourceTransactionDate(sourceEvent.Date);
        // Only a posted event may carry replacement linkage. This is checked without looking at
        // state; LinkPendingReplacement checks the row's resulting status again when the event is
        // applied.
        if (sourceEvent.ReplacesSourceTransactionKey.Length > 0 &&
            sourceEvent.TransactionStatus != "posted")
        {
            throw new InvalidDataException("Only a posted event may carry pending replacement linkage.");
        }
    }
}
