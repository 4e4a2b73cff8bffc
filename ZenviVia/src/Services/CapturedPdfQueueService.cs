/*
 * Builds the queue of captured PDF statements from the files DataService lists and from each
 * file's JSON sidecar. It also writes dismissals and BT-content check results back into those
 * sidecars. Load flattens each sidecar into a dictionary of plain values and drops dismissed
 * entries, and also parsed ones unless asked. When a file has no usable BT-content status, Load
 * runs the reader on the PDF and stores the result. Typed getters then read each field with
 * fallbacks, and the list is sorted newest first. LoadPendingBtCandidates and TryDismiss build on
 * Load and the sidecar helpers.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenviVia.Services;

public sealed class CapturedPdfQueueService
{
    private readonly DataService _data;
    private readonly PdfStatementReader _reader;

    public CapturedPdfQueueService(DataService data, PdfStatementReader reader)
    {
        _data = data;
        _reader = reader;
    }

    public List<CapturedPdfQueueItem> Load(bool includeParsed = false)
    {
        var result = new List<CapturedPdfQueueItem>();

        foreach (var pdf in _data.ListCapturedPdfs())
        {
            var meta = ReadSidecar(pdf.FileName);
            if (Bool(meta, "dismissed")) continue;
            var parsed = Bool(meta, "parsed");
            if (parsed && !includeParsed) continue;

            // The result is null when the key is absent or holds unknown text, and that triggers a
            // fresh check. A failed sidecar write is ignored: the status is still used for this
            // load, and the check runs again on the next Load. A check that threw is stored as
            // "not_checked", which parses back, so it is not retried later.
            var status = ParseBtContentStatus(StringOrNull(meta, "bt_content_check"));
            if (status is null)
            {
                status = CheckBtContent(pdf.FileName);
                TryWriteSidecar(pdf.FileName, ("bt_content_check", ToSidecarValue(status.Value)), ("has_bt_content", status == BtContentCheckStatus.Found));
            }

            result.Add(new CapturedPdfQueueItem(
                FileName: pdf.FileName,
                SizeBytes: PlaintextSize(meta, pdf),
                CapturedAt: DateTimeOrDefault(meta, "captured_at", pdf.CreatedUtc),
                BankHostname: StringOrNull(meta, "bank_hostname"),
                SourceUrl: StringOrNull(meta, "source_url"),
                BtContentStatus: status.Value,
                Parsed: parsed,
                ParsedBtId: IntOrNull(meta, "parsed_bt_id"),
                ParsedAt: DateTimeOrNull(meta, "parsed_at"),
                TransactionsImported: Bool(meta, "transactions_imported"),
                TransactionsImportedCount: IntOrNull(meta, "transactions_imported_count"),
                PrivateRefreshSiteName: StringOrNull(meta, "private_refresh_site_name"),
                PrivateRefreshCaptureEvidence: StringOrNull(meta, "private_refresh_capture_evidence"),
                TransactionsImportedAccount: StringOrNull(meta, "transactions_imported_account")));
        }

        // Entries with no parsable captured_at sort by the file's CreatedUtc instead.
        return result.OrderByDescending(p => p.CapturedAt).ToList();
    }

    /// <summary>
    /// Load already sorts newest first, so Take keeps the most recent pending items that have BT
    /// content. A negative maxCount becomes 0 and gives an empty list.
    /// </summary>
    public List<CapturedPdfQueueItem> LoadPendingBtCandidates(int maxCount = 5)
    {
        return Load(includeParsed: false)
            .Where(p => p.HasBtContent)
            .Take(Math.Max(0, maxCount))
            .ToList();
    }

    public bool TryDismiss(string fileName, out string? errorMessage)
    {
        errorMessage = null;
        if (!IsSafeFileName(fileName))
        {
            errorMessage = "Invalid filename.";
            return false;
        }
        if (!_data.CapturedPdfExists(fileName))
        {
            errorMessage = "PDF not found.";
            return false;
        }

        // The timestamp uses the round-trip "o" format in UTC.
        var ok = TryWriteSidecar(
            fileName,
            ("dismissed", true),
            ("dismissed_at", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));
        // Re-reading the sidecar means success requires the dismissed flag to be stored, not just
        // a true return from the write.
        if (!ok || !Bool(ReadSidecar(fileName), "dismissed"))
        {
            errorMessage = "We couldn't dismiss that statement. It's still in the queue, and nothing was deleted.";
            return false;
        }
        return true;
    }

    private static bool IsSafeFileName(string? fileName) => DataService.IsSafeCapturedPdfName(fileName);

    /// <summary>
    /// Any exception from reading or checking the file becomes NotChecked, so one unreadable PDF
    /// does not abort Load.
    /// </summary>
    private BtContentCheckStatus CheckBtContent(string fileName)
    {
        try
        {
            return _reader.CheckBtContent(_data.ReadCapturedPdf(fileName));
        }
        catch (Exception)
        {
            return BtContentCheckStatus.NotChecked;
        }
    }

    /// <summary>
    /// size_bytes counts only as a non-negative long, which ReadSidecar produces for whole numbers.
    /// For example, -1 or 12.5 falls back to StoredBytes.
    /// </summary>
    private static long PlaintextSize(Dictionary<string, object?> meta, CapturedPdfFile pdf)
    {
        if (meta.TryGetValue("size_bytes", out var raw) && raw is long size && size >= 0)
            return size;
        return pdf.StoredBytes;
    }

    /// <summary>
    /// JSON strings become string, whole numbers that fit a long become long, other numbers become
    /// double, and true/false become bool. Objects and arrays become their JSON text. For example,
    /// 42 gives 42L and 4.5 gives 4.5d. A missing sidecar gives an empty dictionary, so every
    /// getter returns its default.
    /// </summary>
    private Dictionary<string, object?> ReadSidecar(string fileName)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        var node = _data.TryReadCapturedPdfSidecar(fileName);
        if (node is null) return result;

        foreach (var (key, value) in node)
        {
            result[key] = value switch
            {
                JsonValue jv when jv.GetValueKind() == JsonValueKind.String => jv.GetValue<string>(),
                JsonValue jv when jv.GetValueKind() == JsonValueKind.Number =>
                    (object?)(jv.TryGetValue<long>(out var l) ? l
                              : jv.TryGetValue<double>(out var d) ? d
                              : jv.ToJsonString()),
                JsonValue jv when jv.GetValueKind() == JsonValueKind.True => true,
                JsonValue jv when jv.GetValueKind() == JsonValueKind.False => false,
                _ => value?.ToJsonString()
            };
        }
        return result;
    }

    /// <summary>
    /// Each update sets or replaces one key: bools and strings keep their JSON type, null stores
    /// null, and anything else is stored as its ToString text. Any exception returns false, so
    /// callers handle a throw the same way as a refused update.
    /// </summary>
    private bool TryWriteSidecar(string fileName, params (string Key, object? Value)[] updates)
    {
        try
        {
            return _data.UpdateCapturedPdfSidecar(fileName, createIfMissing: true, meta =>
            {
                foreach (var (key, value) in updates)
                {
                    JsonValue? node = value switch
                    {
                        bool b => JsonValue.Create(b),
                        string s => JsonValue.Create(s),
                        null => null,
                        _ => JsonValue.Create(value.ToString())
                    };
                    meta[key] = node;
                }
            });
        }
        catch
        {
            return false;
        }
    }

    private static string? StringOrNull(Dictionary<string, object?> meta, string key)
    {
        return meta.TryGetValue(key, out var value) ? value as string : null;
    }

    private static bool Bool(Dictionary<string, object?> meta, string key)
    {
        return meta.TryGetValue(key, out var value) && value is bool b && b;
    }

    private static bool? BoolOrNull(Dictionary<string, object?> meta, string key)
    {
        return meta.TryGetValue(key, out var value) && value is bool b ? b : null;
    }

    /// <summary>
    /// Case and surrounding whitespace are ignored, so " Found " gives Found. Null input gives
    /// null.
    /// </summary>
    private static BtContentCheckStatus? ParseBtContentStatus(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "found" => BtContentCheckStatus.Found,
            "not_found" => BtContentCheckStatus.NotFound,
            "not_checked" => BtContentCheckStatus.NotChecked,
            _ => null
        };
    }

    /// <summary>
    /// This is the inverse of ParseBtContentStatus; NotChecked and any other value are written as
    /// "not_checked".
    /// </summary>
    private static string ToSidecarValue(BtContentCheckStatus status) => status switch
    {
        BtContentCheckStatus.Found => "found",
        BtContentCheckStatus.NotFound => "not_found",
        _ => "not_checked"
    };

    /// <summary>
    /// A long outside the int range returns null. A double is truncated toward zero, so 3.9 gives
    /// 3, and NaN fails both comparisons and returns null. The string "17" gives 17.
    /// </summary>
    private static int? IntOrNull(Dictionary<string, object?> meta, string key)
    {
        if (!meta.TryGetValue(key, out var value) || value is null) return null;
        switch (value)
        {
            case int i: return i;
            case long l: return l is >= int.MinValue and <= int.MaxValue ? (int)l : null;
            case double d: return d is <= int.MaxValue and >= int.MinValue ? (int)d : null;
            case string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed): return parsed;
            default: return null;
        }
    }

    /// <summary>
    /// A missing or non-string value fails TryParse and gives null. Strings without a zone are read
    /// as UTC.
    /// </summary>
    private static DateTime? DateTimeOrNull(Dictionary<string, object?> meta, string key)
    {
        return DateTime.TryParse(StringOrNull(meta, key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;
    }

    private static DateTime DateTimeOrDefault(Dictionary<string, object?> meta, string key, DateTime fallback)
    {
        return DateTimeOrNull(meta, key) ?? fallback;
    }
}

public sealed record CapturedPdfQueueItem(
    string FileName,
    long SizeBytes,
    DateTime CapturedAt,
    string? BankHostname,
    string? SourceUrl,
    BtContentCheckStatus BtContentStatus,
    bool Parsed,
    int? ParsedBtId,
    DateTime? ParsedAt,
    bool TransactionsImported,
    int? TransactionsImportedCount,
    string? PrivateRefreshSiteName,
    string? PrivateRefreshCaptureEvidence,
    string? TransactionsImportedAccount = null)
{
    /// <summary>
    /// Only Found counts; NotChecked and NotFound items are left out of the pending candidates.
    /// </summary>
    public bool HasBtContent => BtContentStatus == BtContentCheckStatus.Found;

    /// <summary>
    /// The comparison is ordinal, so a value that differs only in case does not match.
    /// </summary>
    public bool IsExplicitPrivateRefresh =>
        string.Equals(PrivateRefreshCaptureEvidence, "extension-explicit-download", StringComparison.Ordinal);
}
