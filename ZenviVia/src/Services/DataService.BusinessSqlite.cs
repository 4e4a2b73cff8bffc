using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
  public string BusinessSqlitePath => Path.Combine(DataFolder, BusinessSqliteFileName);

  public BusinessSqliteParityReport MigrateBusinessSqliteFromFlatFiles() => SyncBusinessSqliteFromFlatFiles("migration");

  /// <summary>
  /// Rebuilds the derived <c>business.sqlite</c> shadow from the flat files after a
  /// business write. The shadow is fully derived from the flat files, so rebuilding
  /// it is idempotent and cannot diverge business data.
  ///
  /// The rebuild is best-effort: failures are returned as a diverged parity report
  /// instead of being thrown. While a financial save is staged or being replayed the
  /// rebuild is skipped.
  /// </summary>
  public BusinessSqliteParityReport ShadowBusinessSqliteAfterBusinessWrite(string reason)
  {
    // While a financial save is staged or replaying, a shadow rebuilt from the
    // committed (old) files would be stale. Skip.
    if (_financialStage is null && !_financialReplay)
      return SyncBusinessSqliteFromFlatFiles("shadow-write:" + reason);
    // The shadow is not rebuilt here; it is rebuilt from the committed files once the staged save
    // or replay finishes.
    return BusinessSqliteParityReport.Skip("Financial save is staged; shadow will be rebuilt from committed files.");
  }

  /// <summary>
  /// Compares a snapshot built from the flat files with the one stored in business.sqlite.
  /// Exceptions are returned as a diverged report, not thrown.
  /// </summary>
  public BusinessSqliteParityReport CheckBusinessSqliteParity()
  {
    if (!TryUseBusinessSqlite(out var skipReason))
      return BusinessSqliteParityReport.Skip(skipReason);

    // A missing shadow counts as diverged, not skipped, so callers see that a migration is needed.
    if (!File.Exists(BusinessSqlitePath))
      return BusinessSqliteParityReport.Diverged("parity-check", ["business.sqlite is missing; run the flat-to-SQLite migration."], []);

    try
    {
      var expected = BuildBusinessSqliteSnapshotFromFlatFiles();
      var store = OpenBusinessSqliteStore();
      var actual = store.LoadSnapshot();
      return CompareBusinessSqliteSnapshots("parity-check", expected, actual);
    }
    catch (Exception ex)
    {
      return BusinessSqliteParityReport.Diverged("parity-check", ["parity check failed: " + ex.GetType().Name + ": " + ex.Message], []);
    }
  }

  public BusinessSqliteReadSourceStatus GetBusinessSqliteReadSourceStatus()
  {
    // Calling the guarded loader also refreshes the memoized snapshot, so this status is the one
    // the next read will use.
    TryLoadBusinessSqliteReadSnapshot(out _, out var status);
    return status;
  }

  public void DeleteBusinessSqliteShadowIfExists()
  {
    // Invalidated both before and after the delete, so a read running alongside cannot keep a
    // snapshot of the deleted file.
    InvalidateBusinessSqliteReadSnapshotCache();
    try
    {
      var path = BusinessSqlitePath;
      if (File.Exists(path))
        File.Delete(path);
    }
    catch
    {
      // Best-effort: the shadow is derived and will be rebuilt on next open.
    }
    finally
    {
      InvalidateBusinessSqliteReadSnapshotCache();
    }
  }

  public Action<string>? BeforeSqliteShadowSync { get; set; }

  /// <summary>
  /// Rebuilds the whole shadow from the flat files, then reads it back and compares. Exceptions
  /// come back as a diverged report.
  /// </summary>
  private BusinessSqliteParityReport SyncBusinessSqliteFromFlatFiles(string reason)
  {
    // Test hook invoked before the shadow sync begins.
    BeforeSqliteShadowSync?.Invoke("business");
    // Invalidated first, so no read can reuse the old snapshot while the rebuild is running.
    InvalidateBusinessSqliteReadSnapshotCache();
    try
    {
      if (!TryUseBusinessSqlite(out var skipReason))
        return BusinessSqliteParityReport.Skip(skipReason);

      // No explicit timeout: a lock timeout throws into the catch below and is
      // reported as a diverged sync. Only the shadow is rebuilt here.
      using var lease = AcquireDataWriteLease();
      // While an account-source restore is incomplete the flat files may be half-restored, so the
      // rebuild is deferred rather than attempted.
      if (HasAccountSourceRestoreIncompleteMarker)
        return BusinessSqliteParityReport.DeferredByIncompleteRestore(reason);
      // State may have changed while acquiring; do not recreate a shadow that
      // can no longer be used.
      if (!TryUseBusinessSqlite(out skipReason))
        return BusinessSqliteParityReport.Skip(skipReason);
      var snapshot = BuildBusinessSqliteSnapshotFromFlatFiles();
      var store = OpenBusinessSqliteStore();
      store.ReplaceSnapshot(snapshot);
      // The stored data is read back instead of trusted, so a lossy write shows up as a parity
      // difference.
      var actual = store.LoadSnapshot();
      return CompareBusinessSqliteSnapshots(reason, snapshot, actual);
    }
    catch (Exception ex)
    {
      return BusinessSqliteParityReport.Diverged(reason, ["sync failed: " + ex.GetType().Name + ": " + ex.Message], []);
    }
    finally
    {
      // business.sqlite is a derived shadow. Invalidate the memoized read snapshot
      // on every exit, success and failure, so it can never outlive a flat-file
      // rewrite and keep serving the previous set.
      InvalidateBusinessSqliteReadSnapshotCache();
    }
  }

  private bool TryUseBusinessSqlite(out string reason)
  {
    // The checks go in order: encryption off, encryption error, locked, then linked files. Only
    // the first failing reason is reported.
    if (!EncryptionEnabled)
    {
      reason = "data encryption is off; no DEK is available for the keyed business SQLite shadow.";
      return false;
    }

    if (EncryptionError)
    {
      reason = "data encryption is in an error state; refusing to open the keyed business SQLite shadow.";
      return false;
    }

    if (EncryptionLocked)
    {
      reason = "data encryption is locked; unlock before syncing the keyed business SQLite shadow.";
      return false;
    }

    var linked = SqliteShadowLinkedEntry(BusinessSqlitePath);
    if (linked != null)
    {
      reason = linked + "; refusing to open the keyed business SQLite shadow through it.";
      return false;
    }

    reason = "";
    return true;
  }

  // Checks the database file AND its -journal/-wal/-shm siblings: a linked sidecar would
  // otherwise redirect SQLite. Fail-closed on a probe error as well as on a positive
  // identification.
  private static string? SqliteShadowLinkedEntry(string dbPath)
  {
    // SQLite may create any of these sidecars next to the database, so each one is checked even
    // when it does not exist yet.
    foreach (var path in new[] { dbPath, dbPath + "-journal", dbPath + "-wal", dbPath + "-shm" })
    {
      try
      {
        if (IsJunctionOrSymbolicLink(path))
          return Path.GetFileName(path) + " is a junction or symbolic link";
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        return Path.GetFileName(path) + " could not be checked for a junction or symbolic link";
      }
    }
    return null;
  }

  private BusinessSqliteStore OpenBusinessSqliteStore() => new(new BusinessSqliteConnectionFactory(this, BusinessSqlitePath));

  /// <summary>
  /// Loads the business snapshot from the keyed SQLite shadow when it is usable and in
  /// parity with the flat files. Returns false when callers must read the flat files.
  /// </summary>
  private bool TryLoadBusinessSqliteReadSnapshot(out BusinessSqliteSnapshot snapshot, out BusinessSqliteReadSourceStatus status)
  {
    // Any interrupted financial write is recovered before the read source is chosen, so the parity
    // check sees the recovered files.
    RecoverFinancialWrite();
    // On every false return the snapshot stays Empty, and callers must read the flat files.
    snapshot = BusinessSqliteSnapshot.Empty;

    // The read path is also bypassed while this instance owns the data write lease, so reads made
    // during a write go to the flat files.
    if (!_businessSqliteReadPathEnabled || OwnsDataWriteLease)
    {
      status = new BusinessSqliteReadSourceStatus(
        Enabled: false,
        UsingSqlite: false,
        "business SQLite read path disabled by Storage:BusinessSqliteReadPath=false; using flat files.",
        []);
      return false;
    }

    if (!TryUseBusinessSqlite(out var skipReason))
    {
      status = new BusinessSqliteReadSourceStatus(
        Enabled: true,
        UsingSqlite: false,
        skipReason + " Using flat files.",
        []);
      return false;
    }

    if (!File.Exists(BusinessSqlitePath))
    {
      status = new BusinessSqliteReadSourceStatus(
        Enabled: true,
        UsingSqlite: false,
        "business.sqlite is missing; using flat files.",
        []);
      return false;
    }

    // The key is built before taking the lock, from file stamps plus the invalidation generation.
    // A stamp change or an invalidation forces a fresh load and parity check.
    var cacheKey = BuildBusinessSqliteReadSnapshotCacheKey();
    lock (_businessSqliteReadSnapshotGate)
    {
      // Cached failures are returned too, so a known-diverged shadow is not re-checked until a
      // stamp or the generation changes.
      if (_businessSqliteReadSnapshotCache?.Key == cacheKey)
      {
        snapshot = _businessSqliteReadSnapshotCache.Snapshot;
        status = _businessSqliteReadSnapshotCache.Status;
        return status.Enabled && status.UsingSqlite;
      }

      try
      {
        var loaded = OpenBusinessSqliteStore().LoadSnapshot();
        var parity = CheckBusinessSqliteParity(loaded);
        if (parity.Skipped || !parity.IsMatch)
        {
          status = new BusinessSqliteReadSourceStatus(
            Enabled: true,
            UsingSqlite: false,
            parity.Skipped
              ? parity.Reason + " Using flat files."
              : "business.sqlite parity is not clean; using flat files. " + string.Join(" ", parity.Differences),
            parity.Metrics);
          // The failed parity result is memoized with an Empty snapshot. Repeated reads then skip
          // the costly comparison until a file changes.
          _businessSqliteReadSnapshotCache = new BusinessSqliteReadSnapshotCache(
            cacheKey,
            BusinessSqliteSnapshot.Empty,
            status);
          return false;
        }

        snapshot = loaded;
        status = new BusinessSqliteReadSourceStatus(
          Enabled: true,
          UsingSqlite: true,
          "business.sqlite parity is clean; reading business stores from the keyed shadow.",
          parity.Metrics);
        _businessSqliteReadSnapshotCache = new BusinessSqliteReadSnapshotCache(
          cacheKey,
          snapshot,
          status);
        return true;
      }
      catch (Exception ex)
      {
        status = new BusinessSqliteReadSourceStatus(
          Enabled: true,
          UsingSqlite: false,
          "business.sqlite could not be opened for reads (" + ex.GetType().Name + "); using flat files.",
          []);
        // Open or load exceptions are not memoized, so the next read tries again.
        snapshot = BusinessSqliteSnapshot.Empty;
        return false;
      }
    }
  }

  private void RefreshBusinessSqliteShadowAfterDataFolderReplace()
  {
    // A data-folder replace (backup restore or first-launch seed) may have just
    // changed the flat files, so any snapshot/status memoized earlier in this
    // process is stale. Invalidate before checking TryUseBusinessSqlite.
    InvalidateBusinessSqliteReadSnapshotCache();

    // Encryption is unusable, so the keyed shadow cannot be rebuilt; it is removed instead of
    // being left behind the replaced files.
    if (!TryUseBusinessSqlite(out _))
    {
      DeleteBusinessSqliteShadowIfExists();
      return;
    }

    // Rebuild the shadow from the just-replaced files; when parity is not clean,
    // evict the derived shadow so the next guarded read rebuilds it.
    if (!MigrateBusinessSqliteFromFlatFiles().IsMatch)
      DeleteBusinessSqliteShadowIfExists();
    // This runs even after a successful rebuild, so the next read builds a new cache key.
    InvalidateBusinessSqliteReadSnapshotCache();
  }

  private BusinessSqliteParityReport CheckBusinessSqliteParity(BusinessSqliteSnapshot actual)
  {
    try
    {
      var expected = BuildBusinessSqliteSnapshotFromFlatFiles();
      return CompareBusinessSqliteSnapshots("parity-check", expected, actual);
    }
    catch (Exception ex)
    {
      return BusinessSqliteParityReport.Diverged("parity-check", ["parity check failed: " + ex.GetType().Name + ": " + ex.Message], []);
    }
  }

  private BusinessSqliteReadSnapshotCacheKey BuildBusinessSqliteReadSnapshotCacheKey()
  {
    var databaseStamp = FileStamp(BusinessSqlitePath);
    // Each source adds "name:length:ticks" to a "|"-joined string. A one-byte edit or a new write
    // time changes the key.
    var sourceStamp = string.Join("|", BusinessSqliteFlatSourceFiles.Select(fileName => fileName + ":" + FileStamp(DataPath(fileName))));
    // The generation makes every cache invalidation a cache miss.
    return new BusinessSqliteReadSnapshotCacheKey(
      databaseStamp,
      sourceStamp,
      Volatile.Read(in _financialReadGeneration));
  }

  /// <summary>
  /// Bumping the generation makes every existing key unequal, with no need to clear the cache
  /// itself.
  /// </summary>
  private void InvalidateBusinessSqliteReadSnapshotCache() => Interlocked.Increment(ref _financialReadGeneration);

  private static string FileStamp(string path)
  {
    var file = new FileInfo(path);
    // A missing file gets a fixed marker, so creating or deleting a source file also changes the
    // key.
    return file.Exists ? file.Length + ":" + file.LastWriteTimeUtc.Ticks : "missing";
  }

  private BusinessSqliteSnapshot BuildBusinessSqliteSnapshotFromFlatFiles() =>
    new(
      LoadInvoiceStoreFromFlatFile(),
      LoadContractorPaymentsFromFlatFile(),
      LoadBusinessAssetsFromFlatFile(),
      LoadBusinessMileageFromFlatFile(),
      LoadBusinessMonthlyFromFlatFile(),
      LoadBusinessSettingsFromFlatFile(),
      LoadScheduleCMappingFromFlatFile())
    {
      // Use the same validated receipt store the primary read path uses, so the two
      // paths stay in parity.
      ExpenseReceipts = ReadExpenseReceiptStore().Receipts.ToArray(),
      ExpenseReceiptBindings = LoadExpenseReceiptBindings(),
    };

  /// <summary>
  /// A missing invoice file yields a normalized default store, the same as an empty one, so both
  /// read paths compare equal.
  /// </summary>
  private InvoiceStore LoadInvoiceStoreFromFlatFile()
  {
    if (!DataFileExists(InvoiceStoreFileName))
    {
      var defaultStore = new InvoiceStore();
      InvoiceNormalization.NormalizeStoreForPersistence(defaultStore);
      return defaultStore;
    }

    var store = JsonSerializer.Deserialize(ReadDataText(InvoiceStoreFileName), DataServiceDefaultJsonContext.Default.InvoiceStore)
      ?? new InvoiceStore();
    InvoiceNormalization.NormalizeStoreForPersistence(store);
    return store;
  }

  private IReadOnlyList<Business1099PaymentDto> LoadContractorPaymentsFromFlatFile()
  {
    var rows = ReadCsv("business-1099-payments.csv").ToList();
    var loaded = new List<Business1099PaymentDto>();
    // Rows without a positive Id get synthetic ids counting up from this start value, in file
    // order.
    var next = NextSyntheticId(rows.Select(row => IntValue(row.GetValueOrDefault("Id", ""))));
    foreach (var row in rows)
    {
      var id = IntValue(row.GetValueOrDefault("Id", ""));
      loaded.Add(new Business1099PaymentDto(
        id > 0 ? id : next++,
        DateValue(row.GetValueOrDefault("Date", "")),
        row.GetValueOrDefault("Vendor", ""),
        RoundMoney(ParseMoney(row.GetValueOrDefault("Amount", ""))),
        row.GetValueOrDefault("Purpose", ""),
        row.GetValueOrDefault("Notes", "")));
    }

    // Rows with a duplicate Id keep only the first row in file order.
    return loaded.GroupBy(row => row.Id).Select(group => group.First()).ToList();
  }

  private IReadOnlyList<BusinessAssetDto> LoadBusinessAssetsFromFlatFile()
  {
    var loaded = new List<BusinessAssetDto>();
    foreach (var row in ReadCsv("business-assets.csv"))
    {
      var assetId = IntValue(row.GetValueOrDefault("AssetId", ""));
      // Unlike contractor payments, assets without a positive AssetId are dropped rather than
      // given a synthetic id.
      if (assetId <= 0)
        continue;
      var vc = row.GetValueOrDefault("VehicleClass", "None");
      // A blank VehicleClass is stored as "None", the same as a missing column.
      if (string.IsNullOrWhiteSpace(vc)) vc = "None";
      // A missing or unparseable BusinessUsePct falls back to 100.
      var bup = decimal.TryParse(row.GetValueOrDefault("BusinessUsePct", "100"), NumberStyles.Number, CultureInfo.InvariantCulture, out var bp)
        ? bp : 100m;

      loaded.Add(new BusinessAssetDto(
        assetId,
        DateValue(row.GetValueOrDefault("AcquiredDate", "")),
        row.GetValueOrDefault("Description", ""),
        RoundMoney(ParseMoney(row.GetValueOrDefault("Cost", ""))),
        row.GetValueOrDefault("Method", "Section179"),
        NullableDateValue(row.GetValueOrDefault("DisposedDate", "")),
        row.GetValueOrDefault("Notes", ""),
        vc,
        bup));
    }

    // Rows with a duplicate AssetId keep only the first row in file order.
    return loaded.GroupBy(row => row.AssetId).Select(group => group.First()).ToList();
  }
}
