/*
 * Keeps a keyed SQLite mirror ("shadow") of the personal finance flat files in step with them, and
 * decides whether personal reads may be served from it. A write to a tracked flat file reaches
 * MarkPersonalSqliteShadowDirty. That either syncs at once or, inside a deferral scope, sets a
 * dirty flag that FlushDeferredPersonalSqliteShadow later turns into a single sync. A sync builds
 * a snapshot from the flat files, replaces the SQLite contents with it, reloads, and compares the
 * two; on a clean match it warms a read cache. Reads go through TryLoadPersonalSqliteReadSnapshot,
 * which falls back to flat files whenever parity or preconditions fail. Cached results are keyed
 * by file stamps plus a generation counter that every invalidation bumps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Public entry for a post-write sync; the reason passed on is the caller's text prefixed with
    /// "shadow-write:".
    /// </summary>
    public PersonalSqliteParityReport ShadowPersonalSqliteAfterPersonalWrite(string reason)
    {
        return SyncPersonalSqliteFromFlatFiles("shadow-write:" + reason);
    }

    /// <summary>
    /// Names are normalized before the set lookup, so "\\x.csv" and "x.csv" are treated alike. The
    /// read cache is invalidated before the gate is taken, even when the sync itself is skipped or
    /// deferred below.
    /// </summary>
    private void MarkPersonalSqliteShadowDirty(string fileName)
    {
        if (!_personalSqliteShadowWriteEnabled)
            return;
        if (!PersonalSqliteFlatSourceFileSet.Contains(NormalizeDataFileName(fileName)))
            return;
        InvalidatePersonalSqliteReadSnapshotCache();

        var syncNow = false;
        lock (_writeGate)
        {
            // A sync already running on this service rebuilds from the flat files anyway, so marks
            // raised while the depth is above zero are dropped instead of starting a nested sync.
            if (_personalSqliteShadowSyncDepth > 0)
                return;

            // Inside a deferral scope only the first non-blank file name becomes the reason; later
            // files in the same batch set the flag but leave the reason alone.
            if (_personalSqliteShadowDeferDepth > 0)
            {
                _personalSqliteShadowDirty = true;
                if (string.IsNullOrWhiteSpace(_personalSqliteShadowDirtyReason))
                    _personalSqliteShadowDirtyReason = fileName;
                return;
            }

            syncNow = true;
        }

        // The sync runs after the gate is released; syncNow carries the decision out of the locked
        // block.
        if (syncNow)
            ShadowPersonalSqliteAfterPersonalWrite(fileName);
    }

    /// <summary>
    /// Flushes the single coalesced keyed-shadow sync for a batch of personal writes once the outermost
    /// write scope exits, so a bulk import syncs the shadow once instead of once per row.
    /// </summary>
    private void FlushDeferredPersonalSqliteShadow(string fallbackReason)
    {
        // While a financial write is staged, being replayed, or has an intent file on disk, this
        // returns before touching the dirty flag. The pending sync therefore stays recorded for a
        // later flush.
        if (_financialStage != null || _financialReplay || File.Exists(DataPath(FinancialIntentFile)))
            return;

        string? reason;
        lock (_writeGate)
        {
            // Only the outermost scope (depth zero) flushes, and only when some tracked file was
            // marked.
            if (_personalSqliteShadowDeferDepth > 0 || !_personalSqliteShadowDirty)
                return;
            // Prefer a specific scope reason; use the recorded write reason when the scope reason is
            // the generic "data-write", and the scope reason again when no write reason was captured.
            reason = !string.IsNullOrWhiteSpace(fallbackReason) &&
                     !string.Equals(fallbackReason, "data-write", StringComparison.Ordinal)
                ? fallbackReason
                : _personalSqliteShadowDirtyReason;
            if (string.IsNullOrWhiteSpace(reason))
                reason = fallbackReason;
            // The flag and reason are cleared under the gate before syncing, so marks arriving
            // during the sync start a fresh batch.
            _personalSqliteShadowDirty = false;
            _personalSqliteShadowDirtyReason = "";
        }

        ShadowPersonalSqliteAfterPersonalWrite(reason);
    }

    /// <summary>
    /// Backslashes become forward slashes, leading slashes are dropped, and null becomes empty; for
    /// example "\\dir\\f.csv" gives "dir/f.csv".
    /// </summary>
    private static string NormalizeDataFileName(string? fileName)
    {
        return (fileName ?? "").Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Compares the flat files against the stored shadow without writing anything. A missing
    /// database is reported as diverged rather than skipped, and any exception becomes a diverged
    /// report carrying the exception type and message.
    /// </summary>
    public PersonalSqliteParityReport CheckPersonalSqliteParity()
    {
        if (!TryUsePersonalSqlite(out var skipReason))
            return PersonalSqliteParityReport.Skip(skipReason);
        if (!File.Exists(PersonalSqlitePath))
        {
            return PersonalSqliteParityReport.Diverged("parity-check", new[]
            {
                "personal.sqlite is missing; run the personal flat-to-SQLite migration."
            }, []);
        }

        try
        {
            var expected = BuildPersonalSqliteSnapshotFromFlatFiles();
            var actual = OpenPersonalSqliteStore().LoadSnapshot();
            return ComparePersonalSqliteSnapshots("parity-check", expected, actual);
        }
        catch (Exception e)
        {
            return PersonalSqliteParityReport.Diverged(
                "parity-check",
                new[] { "parity check failed: " + e.GetType().Name + ": " + e.Message }, []);
        }
    }

    /// <summary>
    /// Runs the whole read-load path just for its status. Side effects still happen:
    /// financial-write recovery, and possibly publishing to the cache.
    /// </summary>
    public PersonalSqliteReadSourceStatus GetPersonalSqliteReadSourceStatus()
    {
        _ = TryLoadPersonalSqliteReadSnapshot(out _, out var status);
        return status;
    }

    /// <summary>
    /// The cache is invalidated both before and after the delete, and the finally keeps the second
    /// invalidation even when the delete throws and is swallowed.
    /// </summary>
    public void DeletePersonalSqliteShadowIfExists()
    {
        InvalidatePersonalSqliteReadSnapshotCache();
        try
        {
            var path = PersonalSqlitePath;
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort lifecycle cleanup; callers on fail-closed paths must not die
            // because the optional shadow is temporarily locked or already missing.
        }
        finally
        {
            InvalidatePersonalSqliteReadSnapshotCache();
        }
    }

    /// <summary>
    /// Every outcome becomes a report: disabled writes, unusable encryption and an incomplete
    /// restore give skip or deferred reports, and any exception gives a diverged one. The cache is
    /// always invalidated on the way out.
    /// </summary>
    private PersonalSqliteParityReport SyncPersonalSqliteFromFlatFiles(string reason)
    {
        if (!_personalSqliteShadowWriteEnabled)
            return PersonalSqliteParityReport.Skip("The host disabled personal SQLite shadow writes.");

        // The hook runs before the precondition checks, so it fires even when the sync ends up
        // skipped.
        BeforeSqliteShadowSync?.Invoke("personal");
        InvalidatePersonalSqliteReadSnapshotCache();
        PersonalSqliteSnapshot? warmedSnapshot = null;
        PersonalSqliteReadSourceStatus? warmedStatus = null;
        try
        {
            if (!TryUsePersonalSqlite(out var skipReason))
                return PersonalSqliteParityReport.Skip(skipReason);

            using var outerLease = AcquireDataWriteLease();
            // An incomplete account-source restore defers the sync; the report carries the reason
            // so callers can see why nothing was written.
            if (HasAccountSourceRestoreIncompleteMarker)
                return PersonalSqliteParityReport.DeferredByIncompleteRestore(reason);
            // Usability is checked again after the write lease is acquired, because encryption
            // state or the path may have changed while waiting for it.
            if (!TryUsePersonalSqlite(out skipReason))
                return PersonalSqliteParityReport.Skip(skipReason);
            lock (_writeGate)
            {
                // Raising the depth makes any MarkPersonalSqliteShadowDirty calls triggered during
                // this sync return early.
                _personalSqliteShadowSyncDepth++;
            }

            try
            {
                var flatFilesSnapshot = BuildPersonalSqliteSnapshotFromFlatFiles();
                // The store writes the flat-file snapshot and returns what it now holds, so the
                // comparison below checks the round trip, not only the input.
                var sqliteSnapshot = OpenPersonalSqliteStore().ReplaceSnapshotAndReload(flatFilesSnapshot);
                var report = ComparePersonalSqliteSnapshots(reason, flatFilesSnapshot, sqliteSnapshot);
                // Warming needs a clean match, the read path enabled, and the current thread
                // holding _writeGate at this point; otherwise the cache is just left invalidated.
                if (report is { Skipped: false, IsMatch: true } && _personalSqliteReadPathEnabled &&
                    Monitor.IsEntered(_writeGate))
                {
                    // The warmed copy is only prepared here; it is published in the outer finally,
                    // after the last invalidation, so it registers under the newest generation.
                    warmedSnapshot = ReconstructPersonalSqliteSnapshotForRead(sqliteSnapshot);
                    warmedStatus = new PersonalSqliteReadSourceStatus(
                        Enabled: true,
                        UsingSqlite: true,
                        Reason: "personal.sqlite parity is clean; personal read snapshot is available from the keyed shadow.",
                        Metrics: report.Metrics);
                }

                return report;
            }
            finally
            {
                lock (_writeGate)
                {
                    _personalSqliteShadowSyncDepth--;
                }
            }
        }
        catch (Exception e)
        {
            return PersonalSqliteParityReport.Diverged(
                reason,
                new[] { "sync failed: " + e.GetType().Name + ": " + e.Message }, []);
        }
        finally
        {
            // Invalidate then warm: warming reads the bumped generation, and if another
            // invalidation slips in between, the publish is rejected and the next read rebuilds.
            InvalidatePersonalSqliteReadSnapshotCache();
            if (warmedSnapshot != null && warmedStatus != null)
                WarmPersonalSqliteReadSnapshotCache(warmedSnapshot, warmedStatus);
        }
    }

    /// <summary>
    /// Checks run in order (encryption off, error, locked, then a linked path entry), and the first
    /// failure supplies the reason. On success the reason is empty.
    /// </summary>
    private bool TryUsePersonalSqlite(out string reason)
    {
        if (!EncryptionEnabled)
        {
            reason = "data encryption is off; no DEK is available for the keyed personal SQLite shadow.";
            return false;
        }

        if (EncryptionError)
        {
            reason = "data encryption is in an error state; refusing to open the keyed personal SQLite shadow.";
            return false;
        }

        if (EncryptionLocked)
        {
            reason = "data encryption is locked; unlock before syncing the keyed personal SQLite shadow.";
            return false;
        }

        // personal.sqlite mirrors the personal finance dataset; a symlink on it (or any ancestor up to
        // the data folder) would let the keyed shadow be written outside the data folder.
        var linked = SqliteShadowLinkedEntry(PersonalSqlitePath);
        if (linked != null)
        {
            reason = linked + "; refusing to open the keyed personal SQLite shadow through it.";
            return false;
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// Each call builds a fresh store and connection factory; no store instance is kept between
    /// calls.
    /// </summary>
    private PersonalSqliteStore OpenPersonalSqliteStore()
    {
        return new PersonalSqliteStore(new PersonalSqliteConnectionFactory(this, PersonalSqlitePath));
    }

    /// <summary>
    /// Returns true only when the shadow matches the flat files; on every false path the snapshot
    /// is Empty and status explains the fallback.
    /// </summary>
    private bool TryLoadPersonalSqliteReadSnapshot(
        out PersonalSqliteSnapshot snapshot,
        out PersonalSqliteReadSourceStatus status)
    {
        // File-backed reads load money/account data, so a financial-write intent must be recovered
        // before the snapshot path reads (otherwise an unrecovered intent serves split-brain data).
        RecoverFinancialWrite();
        snapshot = PersonalSqliteSnapshot.Empty;
        // A read made while this thread holds the write gate or lease falls back to flat files
        // without looking at or filling the cache.
        if (Monitor.IsEntered(_writeGate) || OwnsDataWriteLease)
        {
            status = new PersonalSqliteReadSourceStatus(
                _personalSqliteReadPathEnabled,
                false,
                "read issued while holding the data write lock; using flat files.",
                Array.Empty<PersonalSqliteParityMetric>());
            return false;
        }

        if (!_personalSqliteReadPathEnabled)
        {
            status = new PersonalSqliteReadSourceStatus(
                false,
                false,
                "personal SQLite read path disabled by Storage:PersonalSqliteReadPath=false; using flat files.",
                Array.Empty<PersonalSqliteParityMetric>());
            return false;
        }

        if (!TryUsePersonalSqlite(out var skipReason))
        {
            status = new PersonalSqliteReadSourceStatus(
                true,
                false,
                skipReason + " Using flat files.",
                Array.Empty<PersonalSqliteParityMetric>());
            return false;
        }

        if (!File.Exists(PersonalSqlitePath))
        {
            status = new PersonalSqliteReadSourceStatus(
                true,
                false,
                "personal.sqlite is missing; using flat files.",
                Array.Empty<PersonalSqliteParityMetric>());
            return false;
        }

        // Fast path: checks the cache holding only the snapshot gate, so hits never wait on a
        // rebuild in progress.
        var cacheKey = BuildPersonalSqliteReadSnapshotCacheKey();
        lock (_personalSqliteReadSnapshotGate)
        {
            if (_personalSqliteReadSnapshotCache?.Key == cacheKey)
            {
                snapshot = _personalSqliteReadSnapshotCache.Snapshot;
                status = _personalSqliteReadSnapshotCache.Status;
                return status.UsingSqlite;
            }
        }

        // The rebuild gate lets one thread rebuild at a time. The key is rebuilt and the cache
        // re-checked, so threads that waited reuse the first thread's result when the file stamps
        // have not changed.
        lock (_personalSqliteReadRebuildGate)
        {
            cacheKey = BuildPersonalSqliteReadSnapshotCacheKey();
            long cacheGeneration;
            lock (_personalSqliteReadSnapshotGate)
            {
                // The generation is captured before loading; an invalidation during the load makes
                // the later publish discard this result.
                cacheGeneration = _personalSqliteReadSnapshotCacheGeneration;
                if (_personalSqliteReadSnapshotCache?.Key == cacheKey)
                {
                    snapshot = _personalSqliteReadSnapshotCache.Snapshot;
                    status = _personalSqliteReadSnapshotCache.Status;
                    return status.UsingSqlite;
                }
            }

            try
            {
                var shadow = OpenPersonalSqliteStore().LoadSnapshot();
                var report = CheckPersonalSqliteParity(shadow);
                // Failed parity is cached too, as an Empty snapshot with its status, so repeated
                // reads with unchanged stamps skip the comparison; exceptions below are not
                // cached.
                if (report.Skipped || !report.IsMatch)
                {
                    status = new PersonalSqliteReadSourceStatus(
                        true,
                        false,
                        report.Skipped
                            ? report.Reason + " Using flat files."
                            : "personal.sqlite parity is not clean; using flat files. " +
                              string.Join(" ", report.Differences),
                        report.Metrics);
                    PublishPersonalSqliteReadSnapshotCache(
                        cacheKey,
                        cacheGeneration,
                        PersonalSqliteSnapshot.Empty,
                        status);
                    return false;
                }

                // The shadow is reshaped for reads, with lots nested into holdings and vests into
                // grants, before it is cached and returned.
                snapshot = ReconstructPersonalSqliteSnapshotForRead(shadow);
                status = new PersonalSqliteReadSourceStatus(
                    true,
                    true,
                    "personal.sqlite parity is clean; personal read snapshot is available from the keyed shadow.",
                    report.Metrics);
                PublishPersonalSqliteReadSnapshotCache(cacheKey, cacheGeneration, snapshot, status);
                return true;
            }
            catch (Exception e)
            {
                status = new PersonalSqliteReadSourceStatus(
                    true,
                    false,
                    "personal.sqlite could not be opened for reads (" + e.GetType().Name + "); using flat files.",
                    Array.Empty<PersonalSqliteParityMetric>());
                snapshot = PersonalSqliteSnapshot.Empty;
                return false;
            }
        }
    }

    /// <summary>
    /// After the data folder is swapped, the shadow is deleted if SQLite cannot be used. Otherwise
    /// it is re-migrated, and deleted if the migration report is not a match, so a stale database
    /// never survives a folder replace.
    /// </summary>
    private void RefreshPersonalSqliteShadowAfterDataFolderReplace()
    {
        InvalidatePersonalSqliteReadSnapshotCache();
        if (!TryUsePersonalSqlite(out _))
        {
            DeletePersonalSqliteShadowIfExists();
            return;
        }

        if (!MigratePersonalSqliteFromFlatFiles().IsMatch)
            DeletePersonalSqliteShadowIfExists();
        InvalidatePersonalSqliteReadSnapshotCache();
    }

    /// <summary>
    /// Same comparison as the public check, but against a snapshot the caller already loaded, so
    /// the database is read only once per rebuild.
    /// </summary>
    private PersonalSqliteParityReport CheckPersonalSqliteParity(PersonalSqliteSnapshot actual)
    {
        try
        {
            var expected = BuildPersonalSqliteSnapshotFromFlatFiles();
            return ComparePersonalSqliteSnapshots("parity-check", expected, actual);
        }
        catch (Exception e)
        {
            return PersonalSqliteParityReport.Diverged(
                "parity-check",
                new[] { "parity check failed: " + e.GetType().Name + ": " + e.Message }, []);
        }
    }

    /// <summary>
    /// The key joins the database stamp with "name:stamp" for each flat source file separated by
    /// "|". A change to any one of them yields a different key.
    /// </summary>
    private PersonalSqliteReadSnapshotCacheKey BuildPersonalSqliteReadSnapshotCacheKey()
    {
        return new PersonalSqliteReadSnapshotCacheKey(
            FileStamp(PersonalSqlitePath),
            string.Join(
                "|",
                PersonalSqliteFlatSourceFiles.Select(fileName => fileName + ":" + FileStamp(DataPath(fileName)))));
    }

    /// <summary>
    /// The key is rebuilt after the caller's work: if the files changed since cacheKey was taken,
    /// or the generation moved, the result is dropped rather than cached under a stale key.
    /// </summary>
    private void PublishPersonalSqliteReadSnapshotCache(
        PersonalSqliteReadSnapshotCacheKey cacheKey,
        long cacheGeneration,
        PersonalSqliteSnapshot snapshot,
        PersonalSqliteReadSourceStatus status)
    {
        var observedKey = BuildPersonalSqliteReadSnapshotCacheKey();
        lock (_personalSqliteReadSnapshotGate)
        {
            if (_personalSqliteReadSnapshotCacheGeneration != cacheGeneration || observedKey != cacheKey)
                return;
            _personalSqliteReadSnapshotCache = new PersonalSqliteReadSnapshotCache(
                cacheKey,
                snapshot,
                status);
        }
    }

    /// <summary>
    /// Bumping the generation rejects any publish that captured the old value, even one whose key
    /// still matches.
    /// </summary>
    private void InvalidatePersonalSqliteReadSnapshotCache()
    {
        lock (_personalSqliteReadSnapshotGate)
        {
            _personalSqliteReadSnapshotCache = null;
            _personalSqliteReadSnapshotCacheGeneration++;
        }
    }

    /// <summary>
    /// Captures the key and generation at warm time, so a change between sync and warm leads the
    /// publish check to discard the snapshot.
    /// </summary>
    private void WarmPersonalSqliteReadSnapshotCache(
        PersonalSqliteSnapshot snapshot,
        PersonalSqliteReadSourceStatus status)
    {
        var cacheKey = BuildPersonalSqliteReadSnapshotCacheKey();
        long cacheGeneration;
        lock (_personalSqliteReadSnapshotGate)
        {
            cacheGeneration = _personalSqliteReadSnapshotCacheGeneration;
        }

        PublishPersonalSqliteReadSnapshotCache(cacheKey, cacheGeneration, snapshot, status);
    }

    /// <summary>
    /// The flat files are first rebuilt into read shape and then stripped again, which gives the
    /// same storage shape the store holds, so the comparison is like for like.
    /// </summary>
    private PersonalSqliteSnapshot BuildPersonalSqliteSnapshotFromFlatFiles()
    {
        return StripPersonalReadSnapshotForSqlite(BuildPersonalReadSnapshotFromFlatFiles());
    }

    private PersonalSqliteSnapshot BuildPersonalReadSnapshotFromFlatFiles()
    {
        return ReconstructPersonalSqliteSnapshotForRead(new PersonalSqliteSnapshot(
            Accounts: LoadPersonalAccountsFromFlatFile(),
            AccountBalances: LoadPersonalAccountBalancesFromFlatFile(),
            Categories: LoadPersonalCategoriesFromFlatFile(),
            Transactions: LoadPersonalTransactionsFromFlatFile(),
            TransactionSplits: LoadPersonalTransactionSplitsFromFlatFile(),
            TransactionOverrides: LoadPersonalTransactionOverridesFromFlatFile(),
            Loans: LoadPersonalLoansFromFlatFile(),
            Holdings: LoadPersonalHoldingsFromFlatFile(),
            HoldingLots: LoadPersonalHoldingLotsFromFlatFile(),
            Prices: LoadPersonalPricesFromFlatFile(),
            RetirementInputs: LoadPersonalRetirementInputsFromFlatFile(),
            EquityGrants: LoadPersonalEquityGrantsFromFlatFile(),
            EquityVests: LoadPersonalEquityVestsFromFlatFile(),
            EquitySales: LoadPersonalEquitySalesFromFlatFile()));
    }

    /// <summary>
    /// Each loader dedups its flat rows through LastWinsBy on one key column; the text keys used
    /// further down are trimmed, null-safe, and compared case-insensitively.
    /// </summary>
    private IReadOnlyList<Account> LoadPersonalAccountsFromFlatFile()
    {
        return LastWinsBy(LoadAccountsFromFlatFile(), account => account.AccountId);
    }

    private IReadOnlyList<AccountBalance> LoadPersonalAccountBalancesFromFlatFile()
    {
        return LastWinsBy(LoadAccountBalancesFromFlatFile(), balance => balance.BalanceId);
    }

    private IReadOnlyList<Category> LoadPersonalCategoriesFromFlatFile()
    {
        return LastWinsBy(LoadCategoriesFromFlatFile(), category => category.CategoryId);
    }

    private IReadOnlyList<LedgerTransaction> LoadPersonalTransactionsFromFlatFile()
    {
        return LastWinsBy(LoadLedgerTransactionsFromFlatFile(), transaction => transaction.TransactionId);
    }

    private IReadOnlyList<TransactionSplit> LoadPersonalTransactionSplitsFromFlatFile()
    {
        return LastWinsBy(LoadAllSplitsFromFlatFile(), split => split.SplitId);
    }

    private IReadOnlyList<TransactionOverride> LoadPersonalTransactionOverridesFromFlatFile()
    {
        // Overrides are keyed by trimmed payee text ignoring case, so " Shop " and "shop" count as
        // the same override.
        return LastWinsBy(
            LoadTransactionOverridesFromFlatFile(),
            over => (over.PayeeContains ?? "").Trim(),
            StringComparer.OrdinalIgnoreCase);
    }

    private IReadOnlyList<Loan> LoadPersonalLoansFromFlatFile()
    {
        return LastWinsBy(LoadLoansFromFlatFile(), loan => loan.AccountId);
    }

    private IReadOnlyList<Holding> LoadPersonalHoldingsFromFlatFile()
    {
        // Holdings are copied without lots because lots are loaded and stored as their own rows.
        return LastWinsBy(
            LoadHoldingsFromFlatFile("holdings.csv").Select(CopyHoldingWithoutLots),
            holding => holding.HoldingId);
    }

    private IReadOnlyList<HoldingLot> LoadPersonalHoldingLotsFromFlatFile()
    {
        return LastWinsBy(LoadHoldingLotsFromFlatFile("holding_lots.csv"), lot => lot.LotId);
    }

    private IReadOnlyList<SecurityPrice> LoadPersonalPricesFromFlatFile()
    {
        return LastWinsBy(LoadPricesFromFlatFile("prices.csv"), price => (price.Symbol ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
    }

    private IReadOnlyList<PersonalKeyValueRow> LoadPersonalRetirementInputsFromFlatFile()
    {
        // Rows with a blank Key are dropped; a missing Value or Notes column becomes an empty
        // string.
        return LastWinsBy(
            ReadCsv(PhoneTaxContextFile)
                .Where(row => !string.IsNullOrWhiteSpace(row.GetValueOrDefault("Key", "")))
                .Select(row => new PersonalKeyValueRow(
                    row.GetValueOrDefault("Key", ""),
                    row.GetValueOrDefault("Value", ""),
                    row.GetValueOrDefault("Notes", ""))),
            row => (row.Key ?? "").Trim(),
            StringComparer.OrdinalIgnoreCase);
    }

    private IReadOnlyList<EquityGrant> LoadPersonalEquityGrantsFromFlatFile()
    {
        // Grants are copied without vests, which come from their own file below.
        return LastWinsBy(
            LoadEquityGrantsRaw("equity-grants.csv").Select(CopyEquityGrantWithoutVests),
            grant => grant.GrantId);
    }

    private IReadOnlyList<EquityVest> LoadPersonalEquityVestsFromFlatFile()
    {
        return LastWinsBy(
            LoadEquityVestsFromFlatFile("equity-vests.csv").Select(CopyEquityVest),
            vest => vest.VestId);
    }

    private IReadOnlyList<EquitySale> LoadPersonalEquitySalesFromFlatFile()
    {
        return LastWinsBy(
            LoadEquitySalesFromFlatFile("equity-sales.csv").Select(CopyEquitySale),
            sale => sale.SaleId);
    }

    /// <summary>
    /// Storage shape: holdings lose their lots and grants lose their vests, and the other lists are
    /// passed through or copied item by item.
    /// </summary>
    private static PersonalSqliteSnapshot StripPersonalReadSnapshotForSqlite(PersonalSqliteSnapshot snapshot)
    {
        return new PersonalSqliteSnapshot(
            Accounts: snapshot.Accounts,
            AccountBalances: snapshot.AccountBalances,
            Categories: snapshot.Categories,
            Transactions: snapshot.Transactions,
            TransactionSplits: snapshot.TransactionSplits,
            TransactionOverrides: snapshot.TransactionOverrides,
            Loans: snapshot.Loans,
            Holdings: snapshot.Holdings.Select(CopyHoldingWithoutLots).ToList(),
            HoldingLots: snapshot.HoldingLots,
            Prices: snapshot.Prices,
            RetirementInputs: snapshot.RetirementInputs,
            EquityGrants: snapshot.EquityGrants.Select(CopyEquityGrantWithoutVests).ToList(),
            EquityVests: snapshot.EquityVests.Select(CopyEquityVest).ToList(),
            EquitySales: snapshot.EquitySales.Select(CopyEquitySale).ToList());
    }

    /// <summary>
    /// Read shape: every list is copied, lots are reattached to holdings, vests are reattached to
    /// grants, and null retirement fields become empty strings.
    /// </summary>
    private static PersonalSqliteSnapshot ReconstructPersonalSqliteSnapshotForRead(PersonalSqliteSnapshot snapshot)
    {
        return new PersonalSqliteSnapshot(
            Accounts: snapshot.Accounts.ToList(),
            AccountBalances: snapshot.AccountBalances.ToList(),
            Categories: snapshot.Categories.ToList(),
            Transactions: snapshot.Transactions.ToList(),
            TransactionSplits: snapshot.TransactionSplits.ToList(),
            TransactionOverrides: snapshot.TransactionOverrides.ToList(),
            Loans: snapshot.Loans.ToList(),
            Holdings: ReconstructPersonalHoldingsForRead(snapshot.Holdings, snapshot.HoldingLots),
            HoldingLots: snapshot.HoldingLots.Select(CopyHoldingLot).ToList(),
            Prices: snapshot.Prices.ToList(),
            RetirementInputs: snapshot.RetirementInputs.Select(row => new PersonalKeyValueRow(
                row.Key ?? "",
                row.Value ?? "",
                row.Notes ?? "")).ToList(),
            EquityGrants: ReconstructPersonalEquityGrantsForRead(snapshot.EquityGrants, snapshot.EquityVests),
            EquityVests: snapshot.EquityVests.Select(CopyEquityVest).ToList(),
            EquitySales: snapshot.EquitySales.Select(CopyEquitySale).ToList());
    }

    /// <summary>
    /// Lots are grouped by HoldingId and ordered by PurchaseDate, then LotId. A holding with lots
    /// takes its totals from them; for example, lots of 10 and 5 shares costing 1000 and 600 give
    /// Quantity 15 and CostBasisTotal 1600. Holdings without lots keep their stored values, and
    /// lots whose HoldingId matches no holding are attached nowhere.
    /// </summary>
    private static List<Holding> ReconstructPersonalHoldingsForRead(
        IReadOnlyList<Holding> holdings,
        IReadOnlyList<HoldingLot> lots)
    {
        var lotsByHolding = lots
            .GroupBy(lot => lot.HoldingId)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(lot => lot.PurchaseDate)
                    .ThenBy(lot => lot.LotId)
                    .Select(CopyHoldingLot)
                    .ToList());

        return holdings.Select(holding =>
        {
            var copy = CopyHoldingWithoutLots(holding);
            if (!lotsByHolding.TryGetValue(copy.HoldingId, out var holdingLots) || holdingLots.Count == 0)
                return copy;

            copy.Lots = holdingLots;
            copy.Quantity = holdingLots.Sum(lot => lot.Quantity);
            copy.CostBasisTotal = holdingLots.Sum(lot => lot.CostBasisTotal);
            return copy;
        }).ToList();
    }

    /// <summary>
    /// Null text fields become empty strings, and Lots starts as a new empty list, so the copy
    /// never shares the source's lot list.
    /// </summary>
    private static Holding CopyHoldingWithoutLots(Holding h)
    {
        return new Holding
        {
            HoldingId = h.HoldingId,
            AccountId = h.AccountId,
            Symbol = h.Symbol ?? "",
            Name = h.Name ?? "",
            Quantity = h.Quantity,
            CostBasisTotal = h.CostBasisTotal,
            AsOfDate = h.AsOfDate,
            Notes = h.Notes ?? "",
            AssetClass = h.AssetClass ?? "",
            Lots = new List<HoldingLot>()
        };
    }

}
