/*
 * Applies one edit or deletion to a single row of the mileage, contractor-payment or asset CSV
 * file, using a pending intent file so an interrupted save can be finished later.
 * CorrectBusinessRecord validates the request and checks it against a hash of the file text the
 * editor loaded. It then splices the new row into the text, writes the intent, and calls
 * ReplayBusinessRecordCorrection. Replay writes the record file, then a per-request receipt,
 * refreshes the SQLite shadow and deletes the intent, in that order. Replay also runs before each
 * new correction, so a leftover intent is completed before anything else is checked, and a
 * repeated request returns its stored receipt.
 */
using System.Text.Json;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
public partial class DataService
{
    /// <summary>
    /// Returns the receipt for this request. A RequestId seen before with an identical canonical
    /// request returns the stored receipt without writing; the same id with a different payload is
    /// refused.
    /// </summary>
    public BusinessCorrectionReceipt CorrectBusinessRecord(BusinessRecordCorrection change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // The lease is held across replay, the revision check, the splice and the intent write, so
        // the file cannot be changed by another writer between the check and the save.
        using var lease = AcquireDataWriteLease();
        try
        {
            // Raised for the duration of the call and lowered in the finally block, including when
            // any check below throws.
            _businessCorrectionDepth++;
            // Finishing a leftover intent first makes the revision check below compare against the
            // file as it stands after that earlier save completes.
            ReplayBusinessRecordCorrection();
            // The id must be a 32-hex-digit GUID without hyphens ("N" format) because it also
            // becomes the receipt file name.
            if (!Guid.TryParseExact(change.RequestId, "N", out _)) throw new InvalidDataException("Open the record again before saving this correction.");
            var file = BusinessRecordFile(change.Kind);
            // Revision must have the length of a hex SHA-256 digest; the earlier
            // BusinessRecordFile call has already rejected an unknown Kind.
            if (change.Revision.Length != Sha256HexLength || change.RowIndex < 0) throw new InvalidDataException("The record reference is incomplete.");
            ValidateCorrectionText(change.Reason, 500);
            // At most 16 fields are accepted, each named in the kind's editable list; Notes may
            // hold 4000 characters and other fields 1000.
            if (change.Values.Count > 16) throw new InvalidDataException("Too many record fields.");
            var allowed = BusinessRecordFields(change.Kind);
            foreach (var submitted in change.Values)
            {
                if (!allowed.Contains(submitted.Key, StringComparer.Ordinal)) throw new InvalidDataException("An unsupported record field was submitted.");
                ValidateCorrectionText(submitted.Value, submitted.Key == "Notes" ? 4000 : 1000);
            }
            // Keys are reordered ordinally so the serialized request, and therefore its hash, does
            // not depend on the order the client sent the fields.
            change.Values = change.Values.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            // The hash covers the whole request, including Reason, Delete, Revision and RowIndex,
            // so any difference in a retry counts as a different correction.
            var requestHash = BusinessCorrectionHash(JsonSerializer.Serialize(change, BusinessCorrectionJsonContext.Default.BusinessRecordCorrection));
            var receiptPath = BusinessCorrectionReceiptFile(change.RequestId);
            if (DataFileExists(receiptPath))
            {
                var existing = LoadBusinessCorrectionReceipt(change.RequestId);
                if (existing.RequestHash != requestHash) throw new InvalidOperationException("That save reference was already used for a different correction. Open the record again.");
                return existing;
            }
            // A missing file is hashed as empty text; if that matches Revision, parsing below
            // still fails for lack of a header.
            var originalText = DataFileExists(file) ? ReadDataText(file) : "";
            // If any other save changed the file after the editor loaded it, the hashes differ and
            // nothing is written.
            if (!string.Equals(BusinessCorrectionHash(originalText), change.Revision, StringComparison.Ordinal)) throw new InvalidOperationException("These records changed while you were editing. Open the current record and review it again; nothing was overwritten.");
            var correctionCsv = ParseBusinessCorrectionCsv(originalText, change.Kind);
            // RowIndex counts data rows only: the header, comment lines and blank lines are not
            // counted.
            if (change.RowIndex >= correctionCsv.Rows.Count) throw new InvalidOperationException("This record is no longer available.");
            var targetRow = correctionCsv.Rows[change.RowIndex];
            Dictionary<string, string>? after = null;
            string newText;
            // Cutting from the row start through its line ending removes the whole line, so no
            // blank line is left behind.
            if (change.Delete) newText = originalText[..targetRow.Start] + originalText[targetRow.EndWithNewline..];
            else
            {
                // Starting from the stored row keeps non-editable columns such as AssetId or Id
                // unchanged.
                after = new Dictionary<string, string>(targetRow.Values, StringComparer.Ordinal);
                // Every editable column present in the file must be submitted; submitted fields
                // with no matching column are ignored.
                foreach (var column in correctionCsv.Columns.Where(column => allowed.Contains(column, StringComparer.Ordinal)))
                {
                    if (!change.Values.TryGetValue(column, out var submittedValue)) throw new InvalidDataException("A record field was missing. Open the record and try again.");
                    var stored = targetRow.Values[column];
                    // Single-line fields lose their line breaks in the editor. If the submission
                    // equals the stored value with CR and LF removed, or is empty while the stored
                    // value is blank, the stored text is kept; for example, stored "A\r\nB" and
                    // submitted "AB" leaves "A\r\nB" untouched.
                    if (IsSingleLineBusinessRecordField(column) && IsUntouchedSingleLineValue(stored, submittedValue)) submittedValue = stored;
                    after[column] = submittedValue;
                }
                // Clearing an existing disposal date on an asset requires the explicit
                // confirmation flag.
                if (change.Kind == "asset" && !string.IsNullOrWhiteSpace(targetRow.Values.GetValueOrDefault("DisposedDate")) && string.IsNullOrWhiteSpace(after.GetValueOrDefault("DisposedDate")) && !change.ConfirmDisposedDateRemoval)
                    throw new InvalidDataException("Confirm removal of the disposal date before saving. This changes depreciation and disposition reporting.");
                // Validation runs on the merged row, so unedited columns must also be valid.
                ValidateBusinessRecordValues(change.Kind, after);
                // Every field is written quoted with inner quotes doubled, so commas and line
                // breaks stay inside one field; columns keep file order.
                var row = string.Join(",", correctionCsv.Columns.Select(column => "\"" + after[column].Replace("\"", "\"\"") + "\""));
                // Splicing up to End rather than EndWithNewline keeps the row's original line
                // ending.
                newText = originalText[..targetRow.Start] + row + originalText[targetRow.End..];
            }
            // The receipt stores the row's values before the change and after it; After is null
            // for a deletion.
            var receipt = new BusinessCorrectionReceipt(change.RequestId, requestHash, change.Kind, DateTime.UtcNow, change.Delete, change.Reason, targetRow.Values, after);
            var intent = new BusinessCorrectionIntent(change.Kind, BusinessCorrectionHash(originalText), BusinessCorrectionHash(newText), newText, receipt);
            // Once the intent holds both hashes and the full new text, replay can complete the
            // save even if the process stops before the record file is written.
            WriteDataText(BusinessCorrectionPendingFile, JsonSerializer.Serialize(intent, BusinessCorrectionJsonContext.Default.BusinessCorrectionIntent));
            // Checkpoint callbacks receive stage names and are skipped when no handler is set.
            BusinessCorrectionCheckpoint?.Invoke("after-intent");
            ReplayBusinessRecordCorrection();
            return receipt;
        }
        finally { _businessCorrectionDepth--; }
    }

    /// <summary>
    /// Each step checks whether it already happened, so replay can resume after a stop at any
    /// checkpoint. The intent is deleted last, so an interruption at any earlier step leaves it on
    /// disk to be replayed.
    /// </summary>
    private void ReplayBusinessRecordCorrection()
    {
        if (!DataFileExists(BusinessCorrectionPendingFile)) return;
        var intent = ParseBusinessCorrectionIntent(ReadDataText(BusinessCorrectionPendingFile));
        var file = BusinessRecordFile(intent.Kind);
        var receiptPath = BusinessCorrectionReceiptFile(intent.Receipt.RequestId);
        // An existing receipt for this request must serialize identically to the intent's receipt;
        // otherwise recovery stops without touching anything.
        if (DataFileExists(receiptPath) && JsonSerializer.Serialize(LoadBusinessCorrectionReceipt(intent.Receipt.RequestId), BusinessCorrectionJsonContext.Default.BusinessCorrectionReceipt) != JsonSerializer.Serialize(intent.Receipt, BusinessCorrectionJsonContext.Default.BusinessCorrectionReceipt)) throw new InvalidDataException("The correction history disagrees with the pending change.");
        // There are three cases. If the file is still at the before hash, the new text is written.
        // If it is already at the after hash, an earlier replay wrote it. Anything else throws,
        // leaving the intent in place.
        var currentHash = BusinessCorrectionHash(DataFileExists(file) ? ReadDataText(file) : "");
        if (currentHash == intent.BeforeHash) WriteDataText(file, intent.AfterText);
        else if (currentHash != intent.AfterHash) throw new InvalidOperationException("The business record file changed outside this saved correction. Its recovery evidence was preserved.");
        BusinessCorrectionCheckpoint?.Invoke("after-record");
        // The receipt is written only if missing, so a replay after the history checkpoint does
        // not rewrite it.
        if (!DataFileExists(receiptPath)) WriteDataText(receiptPath, JsonSerializer.Serialize(intent.Receipt, BusinessCorrectionJsonContext.Default.BusinessCorrectionReceipt));
        BusinessCorrectionCheckpoint?.Invoke("after-history");
        ShadowBusinessSqliteAfterBusinessWrite(file);
        // Removing the intent marks the correction complete.
        DeleteDataFile(BusinessCorrectionPendingFile);
    }

    /// <summary>
    /// Rejects an intent whose kind is unknown or differs from its receipt's kind, whose receipt is
    /// malformed, or whose AfterText does not hash to AfterHash. AfterText must also parse as a
    /// valid file of that kind, so a damaged intent is caught before it overwrites the record file.
    /// </summary>
    private static BusinessCorrectionIntent ParseBusinessCorrectionIntent(string text)
    {
        var intent = JsonSerializer.Deserialize(text, BusinessCorrectionJsonContext.Default.BusinessCorrectionIntent) ?? throw new InvalidDataException("The business correction recovery record is empty.");
        BusinessRecordFile(intent.Kind);
        ValidateBusinessCorrectionReceipt(intent.Receipt);
        if (intent.Receipt.Kind != intent.Kind || !IsBusinessCorrectionHash(intent.BeforeHash) || intent.AfterText is null || intent.AfterHash != BusinessCorrectionHash(intent.AfterText)) throw new InvalidDataException("The business correction recovery record could not be verified.");
        ParseBusinessCorrectionCsv(intent.AfterText, intent.Kind);
        return intent;
    }

    private BusinessCorrectionReceipt LoadBusinessCorrectionReceipt(string id)
    {
        // The request id stored inside must match the id in the file name.
        var receipt = JsonSerializer.Deserialize(ReadDataText(BusinessCorrectionReceiptFile(id)), BusinessCorrectionJsonContext.Default.BusinessCorrectionReceipt) ?? throw new InvalidDataException("A business correction history record is empty.");
        ValidateBusinessCorrectionReceipt(receipt);
        if (receipt.RequestId != id) throw new InvalidDataException("A business correction history record could not be verified.");
        return receipt;
    }

    /// <summary>
    /// Accepts exactly one digest's length of hex digits in either case.
    /// </summary>
    private static bool IsBusinessCorrectionHash(string? value) => value is { Length: Sha256HexLength } && value.All(Uri.IsHexDigit);
    private static void ValidateBusinessCorrectionReceipt(BusinessCorrectionReceipt? receipt)
    {
        // Requires the following: a deletion has no After and an edit has one, no value in Before
        // or After is null, Reason is present, and ChangedAtUtc is set. Kind is checked through
        // BusinessRecordFile.
        if (receipt is not null
            && Guid.TryParseExact(receipt.RequestId, "N", out _)
            && IsBusinessCorrectionHash(receipt.RequestHash)
            && receipt.Before is not null
            && receipt.Before.All(pair => pair.Value is not null)
            && (receipt.Deleted ? receipt.After is null : receipt.After is not null)
            && receipt.After?.All(pair => pair.Value is not null) != false
            && receipt.Reason is not null
            && receipt.ChangedAtUtc != default)
        {
            BusinessRecordFile(receipt.Kind);
            return;
        }
        throw new InvalidDataException("A business correction history record could not be verified.");
    }

    /// <summary>
    /// Returns one more than the largest asset id found in three places: current assets, Before
    /// values in the asset correction history (so ids of deleted assets are not reused), and each
    /// tax year's asset organizer setting. For example, a current maximum of 4 with a deleted asset
    /// 7 in the history gives 8; with nothing found, the result is 1.
    /// </summary>
    private int NextBusinessAssetId(IReadOnlyCollection<BusinessAsset> existing)
    {
        var nextId = existing.Count == 0 ? 0 : existing.Max(asset => asset.AssetId);
        foreach (var item in LoadBusinessCorrectionHistory().Where(item => item.Kind == "asset"))
        {
            // A history entry without a positive integer AssetId aborts the call rather than risk
            // reusing an id.
            if (!item.Before.TryGetValue("AssetId", out var stored) || !int.TryParse(stored, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var stableId) || stableId <= 0)
                throw new InvalidDataException("The asset change history has an invalid identity. No asset was added.");
            nextId = Math.Max(nextId, stableId);
        }
        const string prefix = "TaxOrganizer:";
        const string suffix = ":AssetsJson";
        foreach (var setting in ReadBusinessSettingsRows().Select(s => s.GetValueOrDefault("Key", "")))
        {
            // Only keys made of the prefix, a middle part and the suffix are considered, compared
            // case-insensitively.
            if (setting.Length <= prefix.Length + suffix.Length || !setting.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !setting.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            // The middle part must be unsigned digits; it is read as the tax year.
            if (!int.TryParse(setting[prefix.Length..^suffix.Length], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var taxYear)) continue;
            foreach (var asset in LoadScheduleCAssetOrganizersStrict(taxYear)) nextId = Math.Max(nextId, asset.AssetId);
        }
        // The checked addition throws instead of wrapping when the maximum is int.MaxValue.
        return checked(nextId + 1);
    }

    /// <summary>
    /// Only an N-format GUID is accepted, so the id cannot bring path separators into the receipt
    /// path.
    /// </summary>
    private static string BusinessCorrectionReceiptFile(string id) => Guid.TryParseExact(id, "N", out _) ? "business-record-changes/" + id + ".json" : throw new InvalidDataException("Invalid correction reference.");
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes of the text.
    /// </summary>
    private static string BusinessCorrectionHash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Also serves as the kind check wherever a kind must be valid.
    /// </summary>
    private static string BusinessRecordFile(string kind) => kind switch { "mileage" => "business-mileage.csv", "contractor" => "business-1099-payments.csv", "asset" => "business-assets.csv", _ => throw new InvalidDataException("Choose mileage, contractor payments, or assets.") };
    /// <summary>
    /// AssetId is absent from these lists, so it can never be edited.
    /// </summary>
    public static string[] BusinessRecordFields(string kind) => kind switch
    {
        "mileage" => ["Date", "StartLocation", "EndLocation", "Purpose", "Miles", "Notes"],
        "contractor" => ["Date", "Vendor", "Amount", "Purpose", "Notes"],
        "asset" => ["AcquiredDate", "Description", "Cost", "Method", "DisposedDate", "Notes", "VehicleClass", "BusinessUsePct"],
        _ => throw new InvalidDataException("Unknown business record kind.")
    };
    public static bool IsSingleLineBusinessRecordField(string field) => field is "Vendor" or "Description" or "Purpose" or "StartLocation" or "EndLocation";
    private static bool IsUntouchedSingleLineValue(string stored, string submitted) { var storedOneLine = stored.Replace("\r", "").Replace("\n", ""); return submitted == storedOneLine || (submitted.Length == 0 && string.IsNullOrWhiteSpace(storedOneLine)); }
    /// <summary>
    /// Rejects null, over-length text and control characters other than tab, LF and CR.
    /// </summary>
    private static void ValidateCorrectionText(string? value, int length) { if (value is null || value.Length > length || value.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')) throw new InvalidDataException("A record field is missing, too long, or contains an unsupported character."); }

    private static void ValidateBusinessRecordValues(string kind, Dictionary<string, string> values)
    {
        // Local helpers throw on the first failure; Required trims the value and treats blank as
        // missing.
        string Required(string name) { if (!values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("A required record field is missing."); return value.Trim(); }
        DateTime Date(string name) { var text = Required(name); if (!DateTime.TryParseExact(text, ["yyyy-MM-dd", "M/d/yyyy"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var value)) throw new InvalidDataException("Use YYYY-MM-DD or M/D/YYYY for a record date."); return value; }
        // Number parsing allows only a decimal point, with no sign, thousands separator or
        // exponent. It also requires no more than the given decimal places, so Miles "12.34" fails
        // at one place, and caps three-place values at 9999999.999.
        decimal Number(string name, int places, bool allowZero) { var text = Required(name); var ok = decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) && (allowZero ? value >= 0 : value > 0) && decimal.Round(value, places) == value && value <= (places == 3 ? 9999999.999m : decimal.MaxValue); if (!ok) throw new InvalidDataException("A record amount is outside the supported range."); return value; }
        _ = Date(kind == "asset" ? "AcquiredDate" : "Date");
        if (kind == "mileage") _ = Number("Miles", 1, false);
        if (kind == "contractor") { _ = Number("Amount", 2, false); if (string.IsNullOrWhiteSpace(Required("Vendor"))) throw new InvalidDataException("Enter the contractor name."); }
        if (kind == "asset")
        {
            _ = Number("Cost", 2, false);
            if (string.IsNullOrWhiteSpace(Required("Description"))) throw new InvalidDataException("Enter the asset description.");
            var method = Required("Method");
            if (method is not ("Section179" or "MACRS5" or "MACRS7")) throw new InvalidDataException("Choose a supported depreciation method.");
            // The disposal date is checked only when non-blank and must not precede acquisition.
            if (!string.IsNullOrWhiteSpace(values.GetValueOrDefault("DisposedDate")) && Date("DisposedDate") < Date("AcquiredDate")) throw new InvalidDataException("The disposal date cannot precede acquisition.");
            // BusinessUsePct is checked only when the column exists; Section179 additionally
            // requires more than 50.
            if (values.ContainsKey("BusinessUsePct") && Number("BusinessUsePct", 3, true) > 100) throw new InvalidDataException("Business use must be between 0 and 100 percent.");
            if (Required("Method") == "Section179" && values.ContainsKey("BusinessUsePct") && Number("BusinessUsePct", 3, true) <= 50) throw new InvalidDataException(Section179BusinessUseMessage);
            // VehicleClass must already be in its normalized stored form.
            if (values.ContainsKey("VehicleClass") && NormalizeStoredVehicleClass(Required("VehicleClass")) != Required("VehicleClass")) throw new InvalidDataException("Choose a supported vehicle class.");
        }
    }

    /// <summary>
    /// The first pass scans the raw text and records each record's start, content end and end
    /// including its line ending. It tracks quotes so line breaks inside quoted fields do not split
    /// a record, and skips lines starting with # and blank lines. OwnedCsvReader then parses the
    /// values; its row count must equal the spans minus the header, so spans map one-to-one onto
    /// parsed rows.
    /// </summary>
    private static CorrectionCsv ParseBusinessCorrectionCsv(string text, string kind)
    {
        if (text.Length > MaxAccountStatementRegistryUtf8Bytes) throw new InvalidDataException("This record file is too large for the correction editor.");
        var spans = new List<(int, int, int)>();
        // A leading BOM is excluded from every span, so splicing keeps it in place.
        var bodyStart = text.StartsWith('\uFEFF') ? 1 : 0;
        for (var i = bodyStart; i < text.Length;)
        {
            var start = i;
            var quoted = false;
            var fieldStart = true;
            var afterQuote = false;
            if (text[i] == '#') { while (i < text.Length && text[i] is not '\n' and not '\r') i++; }
            else while (i < text.Length)
            {
                var c = text[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // A doubled quote inside a quoted field is a literal quote and does not
                        // close the field.
                        if (i + 1 < text.Length && text[i + 1] == '"') { i += 2; continue; }
                        quoted = false; afterQuote = true;
                    }
                    i++;
                    continue;
                }
                if (c is '\n' or '\r') break;
                if (c == ',') { fieldStart = true; afterQuote = false; i++; continue; }
                // After a closing quote only spaces may come before a comma or line end; "a"b is
                // rejected.
                if (afterQuote && c != ' ') throw new InvalidDataException("The record file contains malformed CSV quoting.");
                if (c == '"')
                {
                    // A quote may open a field only at its start, optionally after spaces.
                    if (!fieldStart || afterQuote) throw new InvalidDataException("The record file contains malformed CSV quoting.");
                    quoted = true;
                    fieldStart = false;
                }
                else if (c != ' ') fieldStart = false;
                i++;
            }
            if (quoted) throw new InvalidDataException("The record file contains an unfinished quoted field.");
            var contentEnd = i;
            // CRLF, a lone CR or a lone LF is consumed into the third span value.
            if (i < text.Length && text[i] == '\r') i++;
            if (i < text.Length && text[i] == '\n') i++;
            // Empty lines give contentEnd equal to start and produce no span.
            if (contentEnd > start && text[start] != '#') spans.Add((start, contentEnd, i));
        }
        if (spans.Count == 0) throw new InvalidDataException("The record file has no readable header.");
        var table = OwnedCsvReader.Parse(text, true);
        var columns = table.Headers.ToArray();
        // Headers must be non-blank and unique ignoring case, and every row must have as many
        // fields as the header.
        if (columns.Length == 0 || columns.Any(string.IsNullOrWhiteSpace) || columns.Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Length || table.Rows.Count != spans.Count - 1 || table.Rows.Any(row => row.FieldCount != columns.Length)) throw new InvalidDataException("The record file has an ambiguous header or incomplete row.");
        // Asset files need AssetId and the core columns, while VehicleClass and BusinessUsePct are
        // optional; other kinds need all their editable fields.
        var required = kind == "asset"
            ? new[] { "AssetId", "AcquiredDate", "Description", "Cost", "Method", "DisposedDate", "Notes" }
            : BusinessRecordFields(kind);
        if (required.Any(field => !columns.Contains(field, StringComparer.Ordinal))) throw new InvalidDataException("The record file is missing required columns.");
        // Parsed row N pairs with span N+1, since span 0 is the header; a null field becomes "".
        var rows = table.Rows.Select((row, index) => new CorrectionCsvRow(spans[index + 1].Item1, spans[index + 1].Item2, spans[index + 1].Item3, columns.ToDictionary(column => column, column => row.GetField(column) ?? "", StringComparer.Ordinal))).ToList();
        if (kind == "asset")
        {
            var ids = new HashSet<int>();
            foreach (var asset in rows)
            {
                // Asset ids must be positive integers and unique within the file.
                if (!int.TryParse(asset.Values["AssetId"], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var stableId) || stableId <= 0 || !ids.Add(stableId)) throw new InvalidDataException("The asset file contains an invalid or repeated identity.");
            }
        }

        if (kind is "mileage" or "contractor")
        {
            // The Id column is optional and matched ignoring case; only ids IntValue reads as
            // positive must be unique.
            var idColumn = columns.FirstOrDefault(column => column.Equals("Id", StringComparison.OrdinalIgnoreCase));
            if (idColumn is not null)
            {
                var ids = new HashSet<int>();
                foreach (var row in rows)
                {
                    var id = IntValue(row.Values[idColumn]);
                    if (id > 0 && !ids.Add(id)) throw new InvalidDataException("The record file contains a repeated identity. Resolve it before correcting these records.");
                }
            }
        }
        return new CorrectionCsv(columns, rows);
    }

    /// <summary>
    /// Settings come from the SQLite snapshot when it loads, otherwise from the flat file, as
    /// Key/Value/Notes dictionaries.
    /// </summary>
    private List<Dictionary<string, string>> ReadBusinessSettingsRows() => TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _) ? snapshot.Settings.Select(s => Row(("Key", s.Key), ("Value", s.Value), ("Notes", s.Notes))).ToList() : LoadBusinessSettingsFromFlatFile().Select(s => Row(("Key", s.Key), ("Value", s.Value), ("Notes", s.Notes))).ToList();
    /// <summary>
    /// Monthly rows use the same source choice, with amounts formatted through MoneyText.
    /// </summary>
    private List<Dictionary<string, string>> ReadBusinessMonthlyRows() => TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _) ? snapshot.Monthly.Select(m => Row(("Month", m.Month), ("Revenue", MoneyText(m.Revenue)), ("Expenses", MoneyText(m.Expenses)), ("Net Cash Margin", MoneyText(m.NetCashMargin)), ("Notes", m.Notes))).ToList() : LoadBusinessMonthlyFromFlatFile().Select(m => Row(("Month", m.Month), ("Revenue", MoneyText(m.Revenue)), ("Expenses", MoneyText(m.Expenses)), ("Net Cash Margin", MoneyText(m.NetCashMargin)), ("Notes", m.Notes))).ToList();
}
}
