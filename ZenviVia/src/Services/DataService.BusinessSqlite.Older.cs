/*
 * Decides whether business data is read from the business.sqlite shadow or from the flat JSON and
 * CSV files. The SQLite snapshot is loaded and then checked against a snapshot rebuilt from the
 * flat files, comparing row count, amount-cents sum and DTO hash for each store. SQLite is used
 * only when that check is clean. Each outcome, good or bad, is cached under a key built from file
 * stamps, and a shared lock guards the cache. After the data folder is replaced, the shadow is
 * migrated again or deleted, and the cache is cleared.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using CsvHelper;
using CsvHelper.Configuration;
using Dapper;
using ZenviVia.Controllers;
using ZenviVia.FinanceCore;
using Markdig;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Logging;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// These files, together with business.sqlite, make up the read-cache key. A change in the size
    /// or write time of any file listed here forces a fresh load and parity check. Changes to files
    /// not listed here do not.
    /// </summary>
    private static readonly string[] BusinessSqliteFlatSourceFiles =
    [
        "invoices.json",
        "business-1099-payments.csv",
        "business-assets.csv",
        "business-mileage.csv",
        "business-monthly.csv",
        "business-settings.csv",
        "schedule-c-mapping.csv"
    ];

    public string BusinessSqlitePath { get; }
    /// <summary>
    /// When false, TryLoadBusinessSqliteReadSnapshot returns at its first check and never opens the
    /// SQLite file or touches the cache.
    /// </summary>
    private readonly bool _businessSqliteReadPathEnabled;
    /// <summary>
    /// Serializes cache lookup, load, parity check and cache write. Concurrent callers wait for the
    /// first one and then find its cache entry instead of repeating the load.
    /// </summary>
    private readonly object _businessSqliteReadSnapshotGate = new();

    /// <summary>
    /// Returns true only when status.UsingSqlite is true. Status is set on every path, and on every
    /// false path the snapshot is Empty.
    /// </summary>
    private bool TryLoadBusinessSqliteReadSnapshot(out BusinessSqliteSnapshot snapshot, out BusinessSqliteReadSourceStatus status)
    {
        // Assigned first so that every early return below leaves the snapshot Empty.
        snapshot = BusinessSqliteSnapshot.Empty;
        if (!_businessSqliteReadPathEnabled)
        {
            status = new BusinessSqliteReadSourceStatus(
                FlagEnabled: false,
                UsingSqlite: false,
                Reason: "business SQLite read path disabled by Storage:BusinessSqliteReadPath=false; using flat files.",
                Array.Empty<BusinessSqliteParityMetric>());
            return false;
        }

        // The reason from TryUseBusinessSqlite is passed through with " Using flat files."
        // appended.
        if (!TryUseBusinessSqlite(out var sqliteFlagReason))
        {
            status = new BusinessSqliteReadSourceStatus(
                FlagEnabled: true,
                UsingSqlite: false,
                Reason: sqliteFlagReason + " Using flat files.",
                Array.Empty<BusinessSqliteParityMetric>());
            return false;
        }

        if (!File.Exists(BusinessSqlitePath))
        {
            status = new BusinessSqliteReadSourceStatus(
                FlagEnabled: true,
                UsingSqlite: false,
                Reason: "business.sqlite is missing; using flat files.",
                Array.Empty<BusinessSqliteParityMetric>());
            return false;
        }

        // Built before taking the lock. This costs one file stat per source file plus one for the
        // SQLite file.
        var requestCacheKey = BuildBusinessSqliteReadSnapshotCacheKey();
        lock (_businessSqliteReadSnapshotGate)
        {
            // A negative outcome is also served from the cache, so a failed parity check is not
            // repeated until some file stamp changes. The null-conditional treats a missing cache
            // as a miss.
            if (_businessSqliteReadSnapshotCache?.Key == requestCacheKey)
            {
                snapshot = _businessSqliteReadSnapshotCache.Snapshot;
                status = _businessSqliteReadSnapshotCache.Status;
                return status.UsingSqlite;
            }

            try
            {
                // A miss reads both stores in full: the SQLite snapshot here and the flat-file
                // snapshot inside CheckBusinessSqliteParity.
                var candidate = OpenBusinessSqliteStore().LoadSnapshot();
                var parity = CheckBusinessSqliteParity(candidate);
                // A skipped check is treated the same as a mismatch. The reason carries either the
                // skip reason or every recorded difference.
                if (parity.Skipped || !parity.IsMatch)
                {
                    status = new BusinessSqliteReadSourceStatus(
                        FlagEnabled: true,
                        UsingSqlite: false,
                        Reason: parity.Skipped ? parity.Reason + " Using flat files." : "business.sqlite parity is not clean; using flat files. " + string.Join(" ", parity.Differences),
                        parity.Metrics);
                    // The failure is cached with an Empty snapshot, so a cache hit returns false
                    // along with the same status.
                    _businessSqliteReadSnapshotCache = new BusinessSqliteReadSnapshotCache(
                        requestCacheKey,
                        BusinessSqliteSnapshot.Empty,
                        status);
                    return false;
                }

                snapshot = candidate;
                status = new BusinessSqliteReadSourceStatus(
                    FlagEnabled: true,
                    UsingSqlite: true,
                    Reason: "business.sqlite parity is clean; reading business stores from the keyed shadow.",
                    parity.Metrics);
                _businessSqliteReadSnapshotCache = new BusinessSqliteReadSnapshotCache(
                    requestCacheKey,
                    snapshot,
                    status);
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the parity failures above, an exception is not cached, so the next call
                // tries the load and check again.
                status = new BusinessSqliteReadSourceStatus(
                    FlagEnabled: true,
                    UsingSqlite: false,
                    Reason: "business.sqlite could not be opened for reads (" + ex.GetType().Name + "); using flat files.",
                    Array.Empty<BusinessSqliteParityMetric>());
                snapshot = BusinessSqliteSnapshot.Empty;
                return false;
            }
        }
    }

    /// <summary>
    /// Clears the cache, then either drops the shadow or rebuilds it from the flat files. The
    /// shadow is kept only if the migration reports a match. The second invalidation clears
    /// anything cached between the two steps.
    /// </summary>
    private void RefreshBusinessSqliteShadowAfterDataFolderReplace()
    {
        InvalidateBusinessSqliteReadSnapshotCache();
        if (!TryUseBusinessSqlite(out _))
        {
            // When SQLite is not in use, the old shadow is removed so it cannot outlive the data
            // it was built from.
            DeleteBusinessSqliteShadowIfExists();
            return;
        }

        var migration = MigrateBusinessSqliteFromFlatFiles();
        // On a mismatch, the shadow is deleted so later reads find business.sqlite missing and
        // fall back to flat files.
        if (!migration.IsMatch)
        {
            DeleteBusinessSqliteShadowIfExists();
        }
        InvalidateBusinessSqliteReadSnapshotCache();
    }

    /// <summary>
    /// Any failure while rebuilding or comparing becomes a Diverged report with no metrics. The
    /// caller therefore reports the exception text as a parity difference instead of reaching its
    /// own catch block.
    /// </summary>
    private BusinessSqliteParityReport CheckBusinessSqliteParity(BusinessSqliteSnapshot actual)
    {
        try
        {
            var flatFiles = BuildBusinessSqliteSnapshotFromFlatFiles();
            return CompareBusinessSqliteSnapshots("parity-check", flatFiles, actual);
        }
        catch (Exception ex)
        {
            return BusinessSqliteParityReport.Diverged("parity-check", new[]
                {
                    "parity check failed: " + ex.GetType().Name + ": " + ex.Message
                },
                Array.Empty<BusinessSqliteParityMetric>());
        }
    }

    /// <summary>
    /// For example, a 2048-byte SQLite file gives a first part of "2048:" followed by the
    /// write-time ticks. The second part looks like
    /// "invoices.json:2048:…|business-1099-payments.csv:missing|…", with one segment per source
    /// file in list order.
    /// </summary>
    private BusinessSqliteReadSnapshotCacheKey BuildBusinessSqliteReadSnapshotCacheKey()
        => new(
            FileStamp(BusinessSqlitePath),
            string.Join("|", BusinessSqliteFlatSourceFiles.Select(fileName => fileName + ":" + FileStamp(DataPath(fileName)))));

    private void InvalidateBusinessSqliteReadSnapshotCache()
    {
        lock (_businessSqliteReadSnapshotGate)
        {
            _businessSqliteReadSnapshotCache = null;
        }
    }

    /// <summary>
    /// A missing file stamps as "missing", so creating or deleting a file also changes the key.
    /// </summary>
    private static string FileStamp(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return "missing";
        }

        return $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
    }

    /// <summary>
    /// Arguments follow the snapshot's positional order: invoices, 1099 payments, assets, mileage,
    /// monthly, settings, Schedule C mapping.
    /// </summary>
    private BusinessSqliteSnapshot BuildBusinessSqliteSnapshotFromFlatFiles()
        => new(
            LoadInvoiceStoreFromFlatFile(),
            LoadContractorPaymentsFromFlatFile(),
            LoadBusinessAssetsFromFlatFile(),
            LoadBusinessMileageFromFlatFile(),
            LoadBusinessMonthlyFromFlatFile(),
            LoadBusinessSettingsFromFlatFile(),
            LoadScheduleCMappingFromFlatFile());

    /// <summary>
    /// A missing file and a JSON null both give an empty InvoiceStore. Malformed JSON throws, and
    /// CheckBusinessSqliteParity turns that into a failed check. Both stores are normalized the
    /// same way as for persistence, so they compare like a saved store.
    /// </summary>
    private InvoiceStore LoadInvoiceStoreFromFlatFile()
    {
        if (!DataFileExists("invoices.json"))
        {
            var emptyStore = new InvoiceStore();
            InvoiceService.NormalizeStoreForPersistence(emptyStore);
            return emptyStore;
        }

        var store = JsonSerializer.Deserialize<InvoiceStore>(ReadDataText("invoices.json")) ?? new InvoiceStore();
        InvoiceService.NormalizeStoreForPersistence(store);
        return store;
    }

    /// <summary>
    /// Rows whose Id is zero, negative or unparseable get sequential ids, starting from the value
    /// NextSyntheticId derives from all the parsed ids. Among duplicate ids, only the first row in
    /// file order is kept.
    /// </summary>
    private IReadOnlyList<Business1099PaymentDto> LoadContractorPaymentsFromFlatFile()
    {
        var rows = ReadCsv("business-1099-payments.csv").ToList();
        var normalized = new List<Business1099PaymentDto>();
        var nextSyntheticId = NextSyntheticId(rows.Select(row => IntValue(row.GetValueOrDefault("Id", ""))));
        foreach (var row in rows)
        {
            var id = IntValue(row.GetValueOrDefault("Id", ""));
            normalized.Add(new Business1099PaymentDto(
                id <= 0 ? nextSyntheticId++ : id,
                DateValue(row.GetValueOrDefault("Date", "")),
                row.GetValueOrDefault("Vendor", ""),
                RoundMoney(ParseMoney(row.GetValueOrDefault("Amount", ""))),
                row.GetValueOrDefault("Purpose", ""),
                row.GetValueOrDefault("Notes", "")));
        }

        return normalized.GroupBy(row => row.Id).Select(group => group.First()).ToList();
    }

    private IReadOnlyList<BusinessAssetDto> LoadBusinessAssetsFromFlatFile()
    {
        var rows = new List<BusinessAssetDto>();
        foreach (var row in ReadCsv("business-assets.csv"))
        {
            // Unlike payments and mileage, assets without a positive AssetId are dropped instead
            // of given a synthetic id.
            var assetId = IntValue(row.GetValueOrDefault("AssetId", ""));
            if (assetId <= 0)
            {
                continue;
            }

            // The whitespace check covers a column that is present but blank, which the lookup
            // default alone would not.
            var vehicleClass = row.GetValueOrDefault("VehicleClass", "None");
            if (string.IsNullOrWhiteSpace(vehicleClass))
            {
                vehicleClass = "None";
            }

            // Method defaults to "Section179". BusinessUsePct is parsed with the invariant
            // culture, so "50" gives 50m and an unparseable value gives 100m. Duplicate AssetIds
            // keep the first row.
            rows.Add(new BusinessAssetDto(
                assetId,
                DateValue(row.GetValueOrDefault("AcquiredDate", "")),
                row.GetValueOrDefault("Description", ""),
                RoundMoney(ParseMoney(row.GetValueOrDefault("Cost", ""))),
                row.GetValueOrDefault("Method", "Section179"),
                NullableDateValue(row.GetValueOrDefault("DisposedDate", "")),
                row.GetValueOrDefault("Notes", ""),
                vehicleClass,
                decimal.TryParse(row.GetValueOrDefault("BusinessUsePct", "100"), NumberStyles.Number, CultureInfo.InvariantCulture, out var pct) ? pct : 100m));
        }

        return rows.GroupBy(row => row.AssetId).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Uses the same synthetic-id and first-wins dedup scheme as the 1099 payments loader.
    /// </summary>
    private IReadOnlyList<BusinessMileageTripDto> LoadBusinessMileageFromFlatFile()
    {
        var rows = ReadCsv("business-mileage.csv").ToList();
        var trips = new List<BusinessMileageTripDto>();
        var nextSyntheticId = NextSyntheticId(rows.Select(row => IntValue(row.GetValueOrDefault("Id", ""))));
        foreach (var row in rows)
        {
            var id = IntValue(row.GetValueOrDefault("Id", ""));
            trips.Add(new BusinessMileageTripDto(
                id <= 0 ? nextSyntheticId++ : id,
                DateValue(row.GetValueOrDefault("Date", "")),
                row.GetValueOrDefault("StartLocation", ""),
                row.GetValueOrDefault("EndLocation", ""),
                row.GetValueOrDefault("Purpose", ""),
                DecimalValue(row.GetValueOrDefault("Miles", "")),
                row.GetValueOrDefault("Notes", "")));
        }

        return trips.GroupBy(row => row.Id).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Rows with a blank Month are dropped. Months are grouped after CleanParityString and without
    /// regard to case, so two rows whose months differ only that way keep the first.
    /// </summary>
    private IReadOnlyList<BusinessMonthlyDto> LoadBusinessMonthlyFromFlatFile()
        => ReadCsv("business-monthly.csv")
            .Where(row => !string.IsNullOrWhiteSpace(row.GetValueOrDefault("Month", "")))
            .Select(row => new BusinessMonthlyDto(
                row.GetValueOrDefault("Month", ""),
                RoundMoney(ParseMoney(row.GetValueOrDefault("Revenue", ""))),
                RoundMoney(ParseMoney(row.GetValueOrDefault("Expenses", ""))),
                RoundMoney(ParseMoney(row.GetValueOrDefault("Net Cash Margin", ""))),
                row.GetValueOrDefault("Notes", "")))
            .GroupBy(row => CleanParityString(row.Month), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

    /// <summary>
    /// Rows with a blank Key are dropped. Keys differing only in case, such as "Theme" and "theme",
    /// keep the first row.
    /// </summary>
    private IReadOnlyList<BusinessSettingDto> LoadBusinessSettingsFromFlatFile()
        => ReadCsv("business-settings.csv")
            .Where(row => !string.IsNullOrWhiteSpace(row.GetValueOrDefault("Key", "")))
            .Select(row => new BusinessSettingDto(
                row.GetValueOrDefault("Key", ""),
                row.GetValueOrDefault("Value", ""),
                row.GetValueOrDefault("Notes", "")))
            .GroupBy(row => row.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

    /// <summary>
    /// Section defaults to "Expense". Rows with a CategoryId of zero or less, including unparseable
    /// ones, are removed after projection. Duplicate CategoryIds are not collapsed.
    /// </summary>
    private IReadOnlyList<ScheduleCMappingDto> LoadScheduleCMappingFromFlatFile()
        => ReadCsv("schedule-c-mapping.csv")
            .Select(row => new ScheduleCMappingDto(
                IntValue(row.GetValueOrDefault("CategoryId", "")),
                row.GetValueOrDefault("ScheduleCLine", ""),
                row.GetValueOrDefault("LineLabel", ""),
                row.GetValueOrDefault("Section", "Expense"),
                row.GetValueOrDefault("CategoryName", ""),
                row.GetValueOrDefault("Notes", "")))
            .Where(row => row.CategoryId > 0)
            .ToList();

    /// <summary>
    /// Both snapshots are normalized before metrics are built, so only differences that survive
    /// normalization count. The loop walks the expected stores, and each store can add up to three
    /// difference lines: row count, cents sum and hash.
    /// </summary>
    private static BusinessSqliteParityReport CompareBusinessSqliteSnapshots(string reason, BusinessSqliteSnapshot expected, BusinessSqliteSnapshot actual)
    {
        var expectedNormalized = NormalizeForBusinessSqliteParity(expected);
        var actualNormalized = NormalizeForBusinessSqliteParity(actual);
        var expectedMetrics = BuildParityMetrics(expectedNormalized);
        var actualMetrics = BuildParityMetrics(actualNormalized);
        var differences = new List<string>();

        foreach (var expectedMetric in expectedMetrics)
        {
            // Metrics are paired by store name. A store with no counterpart produces a single
            // "missing" line and skips the other comparisons.
            var actualMetric = actualMetrics.FirstOrDefault(m => m.Store == expectedMetric.Store);
            if (actualMetric is null)
            {
                differences.Add(expectedMetric.Store + ": missing from SQLite parity metrics.");
                continue;
            }

            if (actualMetric.RowCount != expectedMetric.RowCount)
            {
                differences.Add($"{expectedMetric.Store}: row count flat={expectedMetric.RowCount} sqlite={actualMetric.RowCount}.");
            }

            if (actualMetric.AmountCentsSum != expectedMetric.AmountCentsSum)
            {
                differences.Add($"{expectedMetric.Store}: amount cents flat={expectedMetric.AmountCentsSum} sqlite={actualMetric.AmountCentsSum}.");
            }

            if (!string.Equals(actualMetric.DtoHash, expectedMetric.DtoHash, StringComparison.Ordinal))
            {
                differences.Add($"{expectedMetric.Store}: DTO hash flat={expectedMetric.DtoHash} sqlite={actualMetric.DtoHash}.");
            }
        }

        // Either result carries the SQLite-side metrics, which end up in the read status.
        return differences.Count == 0
            ? BusinessSqliteParityReport.Match(reason, actualMetrics)
            : BusinessSqliteParityReport.Diverged(reason, differences, actualMetrics);
    }
}
