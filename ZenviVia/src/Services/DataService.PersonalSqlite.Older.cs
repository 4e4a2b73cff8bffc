/*
 * Keeps two kinds of personal data: payee rename rules, stored in a CSV file and cached by that
 * file's last-write stamp, and a keyed SQLite shadow of the personal flat files. Writes to any
 * flat source file mark the shadow dirty. The shadow is then rebuilt at once or, inside a deferral
 * scope, later by a flush. Each rebuild replaces the whole SQLite snapshot from the flat files and
 * compares the reloaded result with them. Reads use the SQLite snapshot only when that comparison
 * is clean. The result is cached under a key made of the file stamps and a generation counter, and
 * every invalidation bumps that counter.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    // ==========================================
    // Payee Rules
    // ==========================================

    public List<PayeeRename> LoadPayeeRenames()
    {
        var fileStamp = DataFileLastWrite("payee-renames.csv");
        // A cache hit requires the stamp to match the file's current last-write stamp, so an edit
        // to the CSV made outside these methods still forces a reload.
        if (_renameCache.TryGet(fileStamp, out var cached)) return cached;
        // The token from BeginLoad goes back to Publish together with the stamp read before
        // parsing, so the published list is tied to the file state it was read from.
        var gen = _renameCache.BeginLoad();
        var rows = ReadCsv("payee-renames.csv");
        var renames = new List<PayeeRename>();
        foreach (var r in rows)
        {
            var pattern = r.GetValueOrDefault("Pattern", "");
            var display = r.GetValueOrDefault("DisplayName", "");
            // Rows missing either a pattern or a display name are dropped silently rather than
            // failing the whole load.
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(display)) continue;
            renames.Add(new PayeeRename
            {
                Pattern = pattern,
                DisplayName = display,
                UsageCount = int.TryParse(r.GetValueOrDefault("UsageCount", "0"), out var usage) ? usage : 0,
                LastSeen = ParseDate(r.GetValueOrDefault("LastSeen", "")) ?? DateTime.MinValue,
                CreatedAt = ParseDate(r.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue,
            });
        }
        _renameCache.Publish(gen, renames, fileStamp);
        return renames;
    }

    public string ApplyPayeeRenames(string rawPayee)
    {
        if (string.IsNullOrEmpty(rawPayee)) return rawPayee;
        var rules = LoadPayeeRenames();
        if (rules.Count == 0) return rawPayee;
        // Try longest patterns first so specific rules win over generic ones
        foreach (var rule in rules.OrderByDescending(r => r.Pattern.Length))
        {
            // This is a case-insensitive substring match, not a whole-word or prefix match, so a
            // short pattern can hit inside unrelated payees.
            if (rawPayee.Contains(rule.Pattern, StringComparison.OrdinalIgnoreCase))
                return rule.DisplayName;
        }
        return rawPayee;
    }

    public bool UpsertPayeeRename(string pattern, string displayName)
    {
        // The load, modify, write and invalidate steps all run inside the data write lock, so two
        // concurrent upserts cannot each write a list missing the other's rule.
        return WithDataWriteLock(() =>
        {
            var p = (pattern ?? "").Trim();
            var d = (displayName ?? "").Trim();
            // A false result means either that the input was rejected or that an existing rule was
            // updated; true means only that a new rule was added.
            if (string.IsNullOrEmpty(p) || string.IsNullOrEmpty(d)) return false;
            // The limits apply to the trimmed values: at most 200 characters for a pattern and 100
            // for a display name.
            if (p.Length > 200 || d.Length > 100) return false;
            var rules = LoadPayeeRenames();
            var today = DateTime.UtcNow.Date;
            // Matching is case-insensitive, so "amzn" updates a stored "AMZN" rule. The stored
            // pattern keeps its original casing, UsageCount and CreatedAt.
            var existing = rules.FirstOrDefault(r => string.Equals(r.Pattern, p, StringComparison.OrdinalIgnoreCase));
            bool created;
            if (existing != null)
            {
                existing.DisplayName = d;
                existing.LastSeen = today;
                created = false;
            }
            else
            {
                rules.Add(new PayeeRename { Pattern = p, DisplayName = d, UsageCount = 0, LastSeen = today, CreatedAt = today });
                created = true;
            }
            WritePayeeRenames("payee-renames.csv", rules);
            _renameCache.Invalidate();
            // Both caches are dropped after the write, so the next load re-reads the CSV and
            // transactions recompute their payees with the new rule.
            _txCache.Invalidate(); // rename affects Payee computed field
            return created;
        });
    }

    public bool DeletePayeeRename(string pattern)
    {
        return WithDataWriteLock(() =>
        {
            var p = (pattern ?? "").Trim();
            if (string.IsNullOrEmpty(p)) return false;
            var rules = LoadPayeeRenames();
            var before = rules.Count;
            // Every rule whose pattern equals the trimmed input, ignoring case, is removed, which
            // also clears any case-variant duplicates.
            rules = rules.Where(r => !string.Equals(r.Pattern, p, StringComparison.OrdinalIgnoreCase)).ToList();
            // When nothing matched, the file is not rewritten and the caches stay valid.
            if (rules.Count == before) return false;
            WritePayeeRenames("payee-renames.csv", rules);
            _renameCache.Invalidate();
            _txCache.Invalidate();
            return true;
        });
    }

    private void WritePayeeRenames(string fileName, IEnumerable<PayeeRename> renames)
    {
        var sb = new StringWriter();
        sb.WriteLine("Pattern,DisplayName,UsageCount,LastSeen,CreatedAt");
        // Rows are written by descending UsageCount, then by Pattern. Later loads see this order,
        // and ApplyPayeeRenames uses it to break ties between patterns of equal length.
        foreach (var r in renames.OrderByDescending(x => x.UsageCount).ThenBy(x => x.Pattern))
        {
            WriteCsvRow(sb, new[]
            {
                r.Pattern,
                r.DisplayName,
                r.UsageCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                r.LastSeen == DateTime.MinValue ? "" : r.LastSeen.ToString("yyyy-MM-dd"),
                r.CreatedAt == DateTime.MinValue ? "" : r.CreatedAt.ToString("yyyy-MM-dd")
            });
        }
        WriteDataText(fileName, sb.ToString());
    }

    /// <summary>
    /// Both names are compared after normalization and case-insensitively, so "\\accounts.csv"
    /// matches "accounts.csv".
    /// </summary>
    private static bool IsDefaultPersonalSqliteReadFile(string fileName, string defaultFileName)
    {
        return string.Equals(NormalizeDataFileName(fileName), defaultFileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This and the following Copy helpers build fresh instances and turn null strings into "".
    /// This gives flat-file and SQLite snapshots the same empty-string form when they are compared.
    /// </summary>
    private static Account CopyPersonalAccount(Account a) => new()
    {
        AccountId = a.AccountId,
        AccountName = a.AccountName ?? "",
        Institution = a.Institution ?? "",
        AccountType = a.AccountType ?? "",
        AccountSubtype = a.AccountSubtype ?? "",
        Owner = a.Owner ?? "",
        Last4 = a.Last4 ?? "",
        Apy = a.Apy ?? "",
        OpenedDate = a.OpenedDate,
        Notes = a.Notes ?? "",
        Closed = a.Closed,
        LinkedPartnerId = a.LinkedPartnerId,
    };

    private static AccountBalance CopyPersonalAccountBalance(AccountBalance b) => new()
    {
        BalanceId = b.BalanceId,
        AccountId = b.AccountId,
        AsOfDate = b.AsOfDate,
        Balance = b.Balance,
        VestedBalance = b.VestedBalance,
        LoanOutstanding = b.LoanOutstanding,
        Source = b.Source ?? "",
        Notes = b.Notes ?? "",
    };

    private static Category CopyPersonalCategory(Category c) => new()
    {
        CategoryId = c.CategoryId,
        Name = c.Name ?? "",
        ParentCategoryId = c.ParentCategoryId,
        IsIncome = c.IsIncome,
        Color = c.Color ?? "",
        Icon = c.Icon ?? "",
        Notes = c.Notes ?? "",
    };

    private static LedgerTransaction CopyPersonalLedgerTransaction(LedgerTransaction t) => new()
    {
        TransactionId = t.TransactionId,
        Date = t.Date,
        AccountId = t.AccountId,
        AccountName = t.AccountName ?? "",
        Amount = t.Amount,
        Description = t.Description ?? "",
        Payee = t.Payee ?? "",
        CategoryId = t.CategoryId,
        Subcategory = t.Subcategory ?? "",
        Tags = t.Tags ?? "",
        TransferGroupId = t.TransferGroupId ?? "",
        Source = t.Source ?? "",
        Notes = t.Notes ?? "",
        ExcludedFromBudget = t.ExcludedFromBudget,
        CategorySource = t.CategorySource ?? "",
    };

    private static TransactionSplit CopyPersonalTransactionSplit(TransactionSplit s) => new()
    {
        SplitId = s.SplitId,
        TransactionId = s.TransactionId,
        CategoryId = s.CategoryId,
        Amount = s.Amount,
        Notes = s.Notes ?? "",
        CreatedAt = s.CreatedAt,
    };

    private static TransactionOverride CopyPersonalTransactionOverride(TransactionOverride o) => new()
    {
        PayeeContains = o.PayeeContains ?? "",
        OverrideUsage = o.OverrideUsage ?? "",
        Notes = o.Notes ?? "",
    };

    private static Loan CopyPersonalLoan(Loan l) => new()
    {
        AccountId = l.AccountId,
        LoanType = l.LoanType ?? "",
        OriginalPrincipal = l.OriginalPrincipal,
        Apr = l.Apr,
        OriginationDate = l.OriginationDate,
        MaturityDate = l.MaturityDate,
        MonthlyPayment = l.MonthlyPayment,
        EscrowMonthly = l.EscrowMonthly,
        NextPaymentDate = l.NextPaymentDate,
        Collateral = l.Collateral ?? "",
        Notes = l.Notes ?? "",
    };

    /// <summary>
    /// Lots are copied element by element through CopyHoldingLot, so the copy does not share its
    /// Lots list with the source.
    /// </summary>
    private static Holding CopyPersonalHoldingWithLots(Holding h) => new()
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
        Lots = h.Lots.Select(CopyHoldingLot).ToList(),
        CurrentPrice = h.CurrentPrice,
        PriceAsOf = h.PriceAsOf,
        PriceSource = h.PriceSource ?? "",
    };

    private static SecurityPrice CopyPersonalSecurityPrice(SecurityPrice p) => new()
    {
        Symbol = p.Symbol ?? "",
        Price = p.Price,
        LastUpdated = p.LastUpdated,
        Source = p.Source ?? "",
    };

    /// <summary>
    /// The grant is copied without vests first, and then each vest is copied through CopyEquityVest
    /// into a new list.
    /// </summary>
    private static EquityGrant CopyPersonalEquityGrantWithVests(EquityGrant g)
    {
        var grant = CopyEquityGrantWithoutVests(g);
        grant.Vests = g.Vests.Select(CopyEquityVest).ToList();
        return grant;
    }

    public string PersonalSqlitePath => Path.Combine(DataFolder, PersonalSqliteFileName);

    public PersonalSqliteParityReport MigratePersonalSqliteFromFlatFiles()
    {
        return SyncPersonalSqliteFromFlatFiles("migration");
    }

    /// <summary>
    /// The reason is recorded with a "shadow-write:" prefix, so a write of a file named x.csv is
    /// reported as "shadow-write:x.csv".
    /// </summary>
    public PersonalSqliteParityReport ShadowPersonalSqliteAfterPersonalWrite(string reason)
    {
        return SyncPersonalSqliteFromFlatFiles($"shadow-write:{reason}");
    }

    /// <summary>
    /// The read cache is invalidated before any locking, so even a write whose sync is skipped or
    /// deferred stops readers from reusing a snapshot built on the old files.
    /// </summary>
    private void MarkPersonalSqliteShadowDirty(string fileName)
    {
        var normalized = NormalizeDataFileName(fileName);
        // Only files in the flat source set feed the shadow, and writes to any other file are
        // ignored here.
        if (!PersonalSqliteFlatSourceFileSet.Contains(normalized)) return;
        InvalidatePersonalSqliteReadSnapshotCache();
        var flushNow = false;
        lock (_writeGate)
        {
            // While a sync is running, nothing is recorded. The sync already rebuilds from the
            // current flat files, and any write it triggers must not start a nested sync.
            if (_personalSqliteShadowSyncDepth > 0) return;
            if (_personalSqliteShadowDeferDepth > 0)
            {
                _personalSqliteShadowDirty = true;
                // Only the first dirty file in a deferral scope is kept as the reason, and later
                // writes just keep the flag set.
                if (string.IsNullOrWhiteSpace(_personalSqliteShadowDirtyReason))
                    _personalSqliteShadowDirtyReason = fileName;
                return;
            }
            flushNow = true;
        }
        // The sync runs after the lock is released, and it takes _writeGate itself to change the
        // sync depth.
        if (flushNow)
            ShadowPersonalSqliteAfterPersonalWrite(fileName);
    }

    private void FlushDeferredPersonalSqliteShadow(string fallbackReason)
    {
        string reason;
        lock (_writeGate)
        {
            // Nothing happens while an outer deferral scope is still open or when no write marked
            // the shadow dirty.
            if (_personalSqliteShadowDeferDepth > 0 || !_personalSqliteShadowDirty) return;
            // The caller's reason wins unless it is blank or the generic "data-write". In that
            // case the first dirty file name is used, for example "data-write" plus a dirty
            // "x.csv" gives "x.csv". If both are blank, the fallback is used as is.
            reason = !string.IsNullOrWhiteSpace(fallbackReason) && !string.Equals(fallbackReason, "data-write", StringComparison.Ordinal)
                ? fallbackReason
                : _personalSqliteShadowDirtyReason;
            if (string.IsNullOrWhiteSpace(reason))
                reason = fallbackReason;
            // The flag is cleared inside the lock before the sync runs, so a write that lands
            // during the sync marks the shadow dirty again rather than being lost.
            _personalSqliteShadowDirty = false;
            _personalSqliteShadowDirtyReason = "";
        }
        ShadowPersonalSqliteAfterPersonalWrite(reason);
    }

    private static string NormalizeDataFileName(string fileName)
    {
        // Backslashes become forward slashes and leading slashes are stripped, so "\\sub\\x.csv"
        // becomes "sub/x.csv". A null input becomes "".
        return (fileName ?? "").Replace('\\', '/').TrimStart('/');
    }

    public PersonalSqliteParityReport CheckPersonalSqliteParity()
    {
        if (!TryUsePersonalSqlite(out var skippedReason))
            return PersonalSqliteParityReport.Skip(skippedReason);
        // A missing database counts as a divergence rather than a skip, because encryption is
        // usable and the shadow should exist.
        if (!File.Exists(PersonalSqlitePath))
            return PersonalSqliteParityReport.Diverged("parity-check", new[]
            {
                "personal.sqlite is missing; run the personal flat-to-SQLite migration."
            });

        try
        {
            var flatSnapshot = BuildPersonalSqliteSnapshotFromFlatFiles();
            var actual = OpenPersonalSqliteStore().LoadSnapshot();
            return ComparePersonalSqliteSnapshots("parity-check", flatSnapshot, actual);
        }
        catch (Exception ex)
        {
            return PersonalSqliteParityReport.Diverged("parity-check", new[] { $"parity check failed: {ex.GetType().Name}: {ex.Message}" });
        }
    }

    public PersonalSqliteReadSourceStatus GetPersonalSqliteReadSourceStatus()
    {
        // This runs the full read path, so asking for the status can itself load, compare and
        // cache a snapshot.
        _ = TryLoadPersonalSqliteReadSnapshot(out _, out var status);
        return status;
    }

    public void DeletePersonalSqliteShadowIfExists()
    {
        // The cache is invalidated both before and after the delete, so no snapshot cached in
        // between refers to a file that is gone.
        InvalidatePersonalSqliteReadSnapshotCache();
        try
        {
            var path = PersonalSqlitePath;
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best-effort only.
        }
        finally
        {
            InvalidatePersonalSqliteReadSnapshotCache();
        }
    }

    private PersonalSqliteParityReport SyncPersonalSqliteFromFlatFiles(string reason)
    {
        // Any cached read snapshot is dropped first, because the SQLite file is about to be
        // replaced.
        InvalidatePersonalSqliteReadSnapshotCache();
        PersonalSqliteSnapshot? warmSnapshot = null;
        PersonalSqliteReadSourceStatus? warmStatus = null;
        try
        {
            if (!TryUsePersonalSqlite(out var skippedReason))
                return PersonalSqliteParityReport.Skip(skippedReason);

            // The raised depth makes MarkPersonalSqliteShadowDirty return early for the whole
            // rebuild, and the inner finally always lowers it again.
            lock (_writeGate) _personalSqliteShadowSyncDepth++;
            try
            {
                var flatSnapshot = BuildPersonalSqliteSnapshotFromFlatFiles();
                var connectionFactory = new PersonalSqliteConnectionFactory(this, PersonalSqlitePath);
                var store = new PersonalSqliteStore(connectionFactory);
                // The whole SQLite content is replaced with the flat snapshot and read back, so
                // the comparison checks what SQLite actually stored, not what was sent.
                var actual = store.ReplaceSnapshotAndReload(flatSnapshot);
                var parityReport = ComparePersonalSqliteSnapshots(reason, flatSnapshot, actual);

                // The read snapshot is only warmed when the reloaded SQLite snapshot matches the
                // flat files exactly. The reloaded snapshot is the SQLite-sourced read model.
                if (parityReport is { Skipped: false, IsMatch: true } && _personalSqliteReadPathEnabled && Monitor.IsEntered(_writeGate))
                {
                    warmSnapshot = ReconstructPersonalSqliteSnapshotForRead(actual);
                    warmStatus = new PersonalSqliteReadSourceStatus(
                        true,
                        true,
                        "personal.sqlite parity is clean; personal read snapshot is available from the keyed shadow.",
                        parityReport.Metrics);
                }

                return parityReport;
            }
            finally
            {
                lock (_writeGate) _personalSqliteShadowSyncDepth--;
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the store, is reported as a divergence naming the
            // exception type and message, so callers never see a throw from here.
            return PersonalSqliteParityReport.Diverged(reason, new[] { $"sync failed: {ex.GetType().Name}: {ex.Message}" });
        }
        finally
        {
            // This outer finally runs on every path, including the early skip. It invalidates
            // first and then warms, so the warm publish reads the new generation and is not
            // discarded.
            InvalidatePersonalSqliteReadSnapshotCache();
            if (warmSnapshot != null && warmStatus != null)
                WarmPersonalSqliteReadSnapshotCache(warmSnapshot, warmStatus);
        }
    }

    private bool TryUsePersonalSqlite(out string reason)
    {
        // The checks run in this order, so a disabled setup reports "off" even if it is also
        // locked. On success the reason is the empty string.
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

        reason = "";
        return true;
    }

    private PersonalSqliteStore OpenPersonalSqliteStore()
    {
        return new PersonalSqliteStore(new PersonalSqliteConnectionFactory(this, PersonalSqlitePath));
    }

    private bool TryLoadPersonalSqliteReadSnapshot(out PersonalSqliteSnapshot snapshot, out PersonalSqliteReadSourceStatus status)
    {
        snapshot = PersonalSqliteSnapshot.Empty;
        // A thread holding the data write lock always reads flat files. This keeps reads made in
        // the middle of a write from seeing a shadow that has not been rebuilt yet.
        if (Monitor.IsEntered(_writeGate))
        {
            status = new PersonalSqliteReadSourceStatus(_personalSqliteReadPathEnabled, false, "read issued while holding the data write lock; using flat files.");
            return false;
        }
        if (!_personalSqliteReadPathEnabled)
        {
            status = new PersonalSqliteReadSourceStatus(false, false, "personal SQLite read path disabled by Storage:PersonalSqliteReadPath=false; using flat files.");
            return false;
        }
        if (!TryUsePersonalSqlite(out var skippedReason))
        {
            status = new PersonalSqliteReadSourceStatus(true, false, $"{skippedReason} Using flat files.");
            return false;
        }
        if (!File.Exists(PersonalSqlitePath))
        {
            status = new PersonalSqliteReadSourceStatus(true, false, "personal.sqlite is missing; using flat files.");
            return false;
        }

        // The first check takes only the snapshot lock, so cache hits never wait behind a rebuild
        // in progress.
        var cacheKey = BuildPersonalSqliteReadSnapshotCacheKey();
        lock (_personalSqliteReadSnapshotGate)
        {
            if (_personalSqliteReadSnapshotCache?.Key == cacheKey)
            {
                snapshot = _personalSqliteReadSnapshotCache.Snapshot;
                status = _personalSqliteReadSnapshotCache.Status;
                // A cached failure returns false with its stored status. A parity mismatch is
                // therefore not reloaded again until some stamp in the key changes or the cache is
                // invalidated.
                return status.UsingSqlite;
            }
        }

        // Rebuilds are serialized, and the key is rebuilt and the cache rechecked because another
        // thread may have published while this one waited.
        lock (_personalSqliteReadRebuildGate)
        {
            cacheKey = BuildPersonalSqliteReadSnapshotCacheKey();
            long cacheGeneration;
            lock (_personalSqliteReadSnapshotGate)
            {
                // The generation taken here lets the later publish detect an invalidation that
                // happens during the slow load and compare.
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
                var actual = OpenPersonalSqliteStore().LoadSnapshot();
                var parity = CheckPersonalSqliteParity(actual);
                if (parity.Skipped || !parity.IsMatch)
                {
                    status = new PersonalSqliteReadSourceStatus(
                        true,
                        false,
                        parity.Skipped
                            ? $"{parity.Reason} Using flat files."
                            : $"personal.sqlite parity is not clean; using flat files. {string.Join(" ", parity.Differences)}",
                        parity.Metrics);
                    // The failed result is cached with an empty snapshot, so readers fall back to
                    // flat files without repeating the load.
                    PublishPersonalSqliteReadSnapshotCache(cacheKey, cacheGeneration, PersonalSqliteSnapshot.Empty, status);
                    return false;
                }

                snapshot = ReconstructPersonalSqliteSnapshotForRead(actual);
                status = new PersonalSqliteReadSourceStatus(
                    true,
                    true,
                    "personal.sqlite parity is clean; personal read snapshot is available from the keyed shadow.",
                    parity.Metrics);
                PublishPersonalSqliteReadSnapshotCache(cacheKey, cacheGeneration, snapshot, status);
                return true;
            }
            catch (Exception ex)
            {
                // Open or load errors are not cached, so the next read tries SQLite again.
                status = new PersonalSqliteReadSourceStatus(true, false, $"personal.sqlite could not be opened for reads ({ex.GetType().Name}); using flat files.");
                snapshot = PersonalSqliteSnapshot.Empty;
                return false;
            }
        }
    }

    private void RefreshPersonalSqliteShadowAfterDataFolderReplace()
    {
        InvalidatePersonalSqliteReadSnapshotCache();
        // With encryption unusable, a shadow left from the replaced folder cannot be kept in step,
        // so it is removed.
        if (!TryUsePersonalSqlite(out _))
        {
            DeletePersonalSqliteShadowIfExists();
            return;
        }

        var report = MigratePersonalSqliteFromFlatFiles();
        // A shadow that does not match the new folder's flat files is deleted rather than left in
        // place, and reads then use flat files because the file is missing.
        if (!report.IsMatch)
            DeletePersonalSqliteShadowIfExists();
        InvalidatePersonalSqliteReadSnapshotCache();
    }

    private PersonalSqliteParityReport CheckPersonalSqliteParity(PersonalSqliteSnapshot actual)
    {
        try
        {
            var flatSnapshot = BuildPersonalSqliteSnapshotFromFlatFiles();
            return ComparePersonalSqliteSnapshots("parity-check", flatSnapshot, actual);
        }
        catch (Exception ex)
        {
            return PersonalSqliteParityReport.Diverged("parity-check", new[] { $"parity check failed: {ex.GetType().Name}: {ex.Message}" });
        }
    }

    private PersonalSqliteReadSnapshotCacheKey BuildPersonalSqliteReadSnapshotCacheKey()
    {
        // The key combines the SQLite file stamp with "name:stamp" for each flat source file
        // joined by "|", for example "a.csv:S1|b.csv:S2". A change to any of these files gives a
        // new key.
        return new PersonalSqliteReadSnapshotCacheKey(
            FileStamp(PersonalSqlitePath),
            string.Join("|", PersonalSqliteFlatSourceFiles.Select(fileName =>
                fileName + ":" + FileStamp(DataPath(fileName)))));
    }

    private void PublishPersonalSqliteReadSnapshotCache(
        PersonalSqliteReadSnapshotCacheKey cacheKey,
        long cacheGeneration,
        PersonalSqliteSnapshot snapshot,
        PersonalSqliteReadSourceStatus status)
    {
        // The current key is computed before taking the lock, so no file-system calls run while
        // readers are blocked.
        var currentKey = BuildPersonalSqliteReadSnapshotCacheKey();
        lock (_personalSqliteReadSnapshotGate)
        {
            // The result is dropped if an invalidation bumped the generation, or if any file
            // changed after the caller built its key, so a stale snapshot is never cached under a
            // fresh key.
            if (_personalSqliteReadSnapshotCacheGeneration != cacheGeneration || currentKey != cacheKey) return;
            _personalSqliteReadSnapshotCache = new PersonalSqliteReadSnapshotCache(cacheKey, snapshot, status);
        }
    }

    private void InvalidatePersonalSqliteReadSnapshotCache()
    {
        lock (_personalSqliteReadSnapshotGate)
        {
            _personalSqliteReadSnapshotCache = null;
            // Bumping the generation makes every rebuild already in flight discard its result in
            // PublishPersonalSqliteReadSnapshotCache.
            _personalSqliteReadSnapshotCacheGeneration++;
        }
    }

    private void WarmPersonalSqliteReadSnapshotCache(
        PersonalSqliteSnapshot snapshot,
        PersonalSqliteReadSourceStatus status)
    {
        // The key and generation are taken at warm time, so the snapshot is published only if
        // nothing changed between this point and the publish.
        var cacheKey = BuildPersonalSqliteReadSnapshotCacheKey();
        long cacheGeneration;
        lock (_personalSqliteReadSnapshotGate)
        {
            cacheGeneration = _personalSqliteReadSnapshotCacheGeneration;
        }
        PublishPersonalSqliteReadSnapshotCache(cacheKey, cacheGeneration, snapshot, status);
    }

    private PersonalSqliteSnapshot BuildPersonalSqliteSnapshotFromFlatFiles()
    {
        // The flat data goes through the same read reconstruction and is then stripped to the
        // stored form. This way it can be compared directly with what PersonalSqliteStore loads.
        return StripPersonalReadSnapshotForSqlite(BuildPersonalReadSnapshotFromFlatFiles());
    }

    private PersonalSqliteSnapshot BuildPersonalReadSnapshotFromFlatFiles()
    {
        // Fourteen row sets are gathered, one loader each, in the positional order the
        // PersonalSqliteSnapshot constructor takes them.
        return ReconstructPersonalSqliteSnapshotForRead(new PersonalSqliteSnapshot(
            LoadPersonalAccountsFromFlatFile(),
            LoadPersonalAccountBalancesFromFlatFile(),
            LoadPersonalCategoriesFromFlatFile(),
            LoadPersonalTransactionsFromFlatFile(),
            LoadPersonalTransactionSplitsFromFlatFile(),
            LoadPersonalTransactionOverridesFromFlatFile(),
            LoadPersonalLoansFromFlatFile(),
            LoadPersonalHoldingsFromFlatFile(),
            LoadPersonalHoldingLotsFromFlatFile(),
            LoadPersonalPricesFromFlatFile(),
            LoadPersonalRetirementInputsFromFlatFile(),
            LoadPersonalEquityGrantsFromFlatFile(),
            LoadPersonalEquityVestsFromFlatFile(),
            LoadPersonalEquitySalesFromFlatFile()));
    }

    private IReadOnlyList<Account> LoadPersonalAccountsFromFlatFile() =>
        LastWinsBy(LoadAccountsFromFlatFile(), a => a.AccountId, null);

    private IReadOnlyList<AccountBalance> LoadPersonalAccountBalancesFromFlatFile() =>
        LastWinsBy(LoadAccountBalancesFromFlatFile(), b => b.BalanceId, null);

    private IReadOnlyList<Category> LoadPersonalCategoriesFromFlatFile() =>
        LastWinsBy(LoadCategoriesFromFlatFile(), c => c.CategoryId, null);

    private IReadOnlyList<LedgerTransaction> LoadPersonalTransactionsFromFlatFile() =>
        LastWinsBy(LoadLedgerTransactionsFromFlatFile(), t => t.TransactionId, null);

    private IReadOnlyList<TransactionSplit> LoadPersonalTransactionSplitsFromFlatFile() =>
        LastWinsBy(LoadAllSplitsFromFlatFile(), s => s.SplitId, null);

    /// <summary>
    /// Overrides are keyed by their trimmed PayeeContains value compared ignoring case, so " Foo"
    /// and "foo" share one key.
    /// </summary>
    private IReadOnlyList<TransactionOverride> LoadPersonalTransactionOverridesFromFlatFile() =>
        LastWinsBy(
            LoadTransactionOverridesFromFlatFile(),
            o => (o.PayeeContains ?? "").Trim(),
            StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<Loan> LoadPersonalLoansFromFlatFile() =>
        LastWinsBy(LoadLoansFromFlatFile(), l => l.AccountId, null);

    /// <summary>
    /// Holdings are stripped of their lots here because the lots come separately from
    /// holding_lots.csv in the next loader.
    /// </summary>
    private IReadOnlyList<Holding> LoadPersonalHoldingsFromFlatFile() =>
        LastWinsBy(
            LoadHoldingsFromFlatFile("holdings.csv").Select(CopyHoldingWithoutLots),
            h => h.HoldingId,
            null);

    private IReadOnlyList<HoldingLot> LoadPersonalHoldingLotsFromFlatFile() =>
        LastWinsBy(LoadHoldingLotsFromFlatFile("holding_lots.csv"), l => l.LotId, null);

    /// <summary>
    /// Prices share a key per trimmed symbol ignoring case, so "vti" and "VTI " count as the same
    /// symbol.
    /// </summary>
    private IReadOnlyList<SecurityPrice> LoadPersonalPricesFromFlatFile() =>
        LastWinsBy(
            LoadPricesFromFlatFile("prices.csv"),
            p => (p.Symbol ?? "").Trim(),
            StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<PersonalKeyValueRow> LoadPersonalRetirementInputsFromFlatFile() =>
        LastWinsBy(
            ReadCsv("retirement-inputs.csv")
                .Where(row => !string.IsNullOrWhiteSpace(row.GetValueOrDefault("Key", "")))
                .Select(row => new PersonalKeyValueRow(
                    row.GetValueOrDefault("Key", ""),
                    row.GetValueOrDefault("Value", ""),
                    row.GetValueOrDefault("Notes", ""))),
            r => (r.Key ?? "").Trim(),
            StringComparer.OrdinalIgnoreCase);
}
