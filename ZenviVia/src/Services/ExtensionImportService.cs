/*
 * Turns a bank export uploaded by the browser extension, either CSV text or a spreadsheet, into
 * ledger transactions, or into a failure result with an error code. ImportAsync reads the upload
 * into bytes, lets IsXlsxFile choose a reader, matches a preset on the headers and rejects preset
 * kinds that need the manual page. It then routes the rows to an open account, found first by a
 * saved bank-account mapping keyed on an id taken from the request URL, then by last-4 digits,
 * else to an unsaved inbox account. BuildLedgerTransactions converts the rows, and the append runs
 * under a write lease only after a cross-source overlap preview finds nothing. DetectPresetInfo
 * repeats the reading and preset gates without saving anything.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.Core;
using ZenviVia.Pages;
using ZenviVia.Services;

namespace ZenviVia.Services;

/// <summary>
/// Processes file uploads from the browser extension.
/// Validates, routes to account, and saves as pending review transactions.
/// </summary>
public class ExtensionImportService
{
    /// <summary>
    /// Supplies the open accounts, the saved bank-account mappings, the write lease, the overlap
    /// preview and the ledger append that ImportAsync uses.
    /// </summary>
    private readonly DataService _data;
    private readonly ILogger<ExtensionImportService> _log;

    public ExtensionImportService(DataService data, ILogger<ExtensionImportService> log)
    {
        _data = data;
        _log = log;
    }

    /// <summary>
    /// Returns only the preset name, or null whenever DetectPresetInfo finds no usable preset.
    /// </summary>
    public string? DetectPreset(byte[] bytes, string? fileName)
    {
        return DetectPresetInfo(bytes, fileName)?.Name;
    }

    /// <summary>
    /// Applies the same parse, header and preset gates as ImportAsync, in the same order, so a file
    /// shown here as detected passes those gates on import. Rows are read but discarded.
    /// </summary>
    public DetectedImportPreset? DetectPresetInfo(byte[] bytes, string? fileName)
    {
        if (bytes == null || bytes.Length == 0) return null;

        try
        {
            string[] headers;

            if (IsXlsxFile(fileName, bytes))
            {
                (headers, _) = ReadHeadersAndRowsFromXlsx(bytes);
            }
            else
            {
                (headers, _) = ReadHeadersAndRowsFromCsv(bytes);
            }

            if (headers.Length == 0) return null;

            // Unlike ImportAsync, no source URL is passed to Match here, so only the headers are
            // available to it.
            var preset = ImportPresets.Match(headers, null);
            // Any preset that ImportAsync would refuse is reported here as not detected.
            if (preset is null
                || preset.TargetType != "transactions"
                || preset.RowsAreAccountActivity
                || preset.RowFilters.Length > 0)
            {
                return null;
            }

            return new DetectedImportPreset(
                preset.Name,
                ImportPresets.RequiresReviewedAccountRouting(preset, headers));
        }
        catch
        {
            // Any exception from either reader or the preset code becomes null, so detection never
            // throws to its caller.
            return null;
        }
    }

    /// <summary>
    /// Main entry point.
    /// </summary>
    public async Task<ExtensionImportResult> ImportAsync(
        Stream csvStream,
        string? fileName,
        string? sourceUrl,
        string? accountLast4,
        string? detectedFormatHint,
        string? requestUrl = null,
        string? pageTitle = null)
    {
        // Copy to byte array for format detection
        byte[] bytes;
        // The upload is read into memory once, because both IsXlsxFile and the chosen reader need
        // the complete bytes.
        using (var ms = new MemoryStream())
        {
            await csvStream.CopyToAsync(ms);
            bytes = ms.ToArray();
        }

        // An empty upload fails here, before any reader runs.
        if (bytes.Length == 0)
        {
            return ExtensionImportResult.Fail("empty_file", "Uploaded file had no content");
        }

        // 1. Determine file type
        var isXlsx = IsXlsxFile(fileName, bytes);

        // 2. Read headers and rows
        string[] headers;
        List<string[]> rows;

        // A reader exception is logged and turned into a failure whose code names the format that
        // was tried.
        try
        {
            if (isXlsx)
            {
                (headers, rows) = ReadHeadersAndRowsFromXlsx(bytes);
            }
            else
            {
                (headers, rows) = ReadHeadersAndRowsFromCsv(bytes);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Extension import parse failed");
            return ExtensionImportResult.Fail(isXlsx ? "xlsx_parse_failed" : "csv_parse_failed",
                "We couldn't read that file — it may not be a complete bank export.");
        }

        // Both readers return empty headers for a file with no usable first line or header row.
        if (headers.Length == 0)
        {
            return ExtensionImportResult.Fail("no_headers", "File had no header row we could find");
        }

        // 3. Match preset
        var preset = ImportPresets.Match(headers, sourceUrl);
        // The unmatched headers are returned so the caller can show what the file contained.
        if (preset is null)
        {
            return ExtensionImportResult.Fail(
                "format_not_recognized",
                "No built-in preset matches these headers. Use the manual /Import page.",
                headers);
        }

        // The gates run in a fixed order: target type, then account activity, then row filters.
        // Each one returns before any account lookup or write happens.
        if (preset.TargetType != "transactions")
        {
            return ExtensionImportResult.Fail(
                "unsupported_target",
                $"Preset '{preset.Name}' is a {preset.TargetType} import, which isn't supported via the extension yet.",
                preset: preset.Name);
        }

        if (preset.RowsAreAccountActivity)
        {
            return ExtensionImportResult.Fail(
                "account_activity_manual_only",
                $"'{preset.Name}' is investment-account activity — import it on the /Import page so it's recorded as account transfers, not income or spending.",
                preset: preset.Name);
        }

        if (preset.RowFilters.Length > 0)
        {
            return ExtensionImportResult.Fail(
                "ledger_report_manual_only",
                $"'{preset.Name}' lists invoices and bills as well as bank and card rows — import it on the /Import page, which adds the bank and card transactions and lists what it leaves out.",
                preset: preset.Name);
        }

        // This check comes after the preset gates, so a headers-only file of a refused preset
        // reports the preset reason rather than the missing rows.
        if (rows.Count == 0)
        {
            return ExtensionImportResult.Fail("no_rows", "File had headers but no data rows", preset: preset.Name);
        }

        // 4. Build mapping
        var mapping = ImportPresets.BuildMapping(preset, headers);

        // When the preset names per-row destination accounts, the import stops unsaved. The result
        // is marked Retryable so the caller can send the user to review the routing.
        if (ImportPresets.RequiresReviewedAccountRouting(preset, headers))
        {
            var routingReview = ExtensionImportResult.Fail(
                "account_routing_review_required",
                $"'{preset.Name}' names the accounts its rows belong to. Review those destinations in Import Center before importing; nothing was saved.",
                preset: preset.Name);
            routingReview.Retryable = true;
            return routingReview;
        }

        // 5. Find or create target account
        var accounts = _data.LoadAccounts().Where(a => !a.Closed).ToList();
        // The target account is resolved among open accounts only, in this order: a saved mapping
        // for the URL's bank account id, then an exact Last4 match, then an account name
        // containing the digits. If none of these matches, an unsaved inbox account is used.
        Account? targetAccount = null;
        string matchedBy = "fallback";

        // Try to extract bank account ID from URL for smart matching
        var bankAccountId = ExtractBankAccountId(preset.Name, requestUrl);
        // A mapping whose account is closed or gone leaves targetAccount null, so the lookup falls
        // through to the last-4 matching below.
        if (!string.IsNullOrEmpty(bankAccountId))
        {
            // Look for existing mapping: (bankPreset, bankAccountId) → brimeMexAccountId
            var savedMapping = _data.FindBankAccountMapping(preset.Name, bankAccountId);
            if (savedMapping is not null)
            {
                targetAccount = accounts.FirstOrDefault(a => a.AccountId == savedMapping.BrimeMexAccountId);
                if (targetAccount is not null) matchedBy = "mapping";
            }
        }

        // Fall back to last-4 matching if no mapping found
        if (targetAccount is null && !string.IsNullOrWhiteSpace(accountLast4))
        {
            // For example, " 1234 " becomes "1234". The first account whose Last4 equals it,
            // ignoring case, wins. Failing that, the first account whose name contains "1234"
            // wins.
            var last4 = accountLast4.Trim();
            targetAccount = accounts.FirstOrDefault(a =>
                !string.IsNullOrEmpty(a.Last4) &&
                string.Equals(a.Last4, last4, StringComparison.OrdinalIgnoreCase));

            if (targetAccount is null)
            {
                targetAccount = accounts.FirstOrDefault(a =>
                    a.AccountName?.Contains(last4, StringComparison.OrdinalIgnoreCase) == true);
            }

            // When both the mapping and the last-4 lookups miss, matchedBy stays "fallback".
            if (targetAccount is not null) matchedBy = "last4";
        }

        // Build descriptive account name for inbox import source with preset and account of origin
        var presetName = preset.Name;
        string accountInfo;
        // A bank account id longer than 12 characters is shortened: a 36-character id becomes "#"
        // plus its first 8 characters plus "…", while an id of 12 characters or fewer is kept
        // whole. With no id, last-4 "1234" gives "·1234", and with neither the label is empty.
        if (!string.IsNullOrEmpty(bankAccountId))
        {
            // Shorten long account IDs to first 8 chars + "…" for readability
            accountInfo = bankAccountId.Length > 12 ? "#" + bankAccountId.Substring(0, 8) + "…" : "#" + bankAccountId;
        }
        else if (!string.IsNullOrEmpty(accountLast4))
        {
            accountInfo = "·" + accountLast4;
        }
        else
        {
            accountInfo = "";
        }

        // The inbox account has AccountId 0 and is not saved here. Its name carries the preset and
        // the origin label, for example "Browser Extension Inbox (P ·1234)" for a preset named P.
        if (targetAccount is null)
        {
            // Create virtual account: actual bank + account of origin for filtering and debugging
            targetAccount = new Account
            {
                AccountId = 0,
                AccountName = string.IsNullOrEmpty(accountInfo)
                    ? $"Browser Extension Inbox ({presetName})"
                    : $"Browser Extension Inbox ({presetName} {accountInfo})"
            };
        }

        // 6. Build pending transactions
        // Store originating bank name (for per-bank limits), account "of origin" (bank_account_id, for tracking/filtering), and page title for drill-down context
        var importSource = $"extension:{fileName} @ {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}";
        // The source string holds " | "-separated key=value fields after the file name and UTC
        // timestamp, for example "extension:a.csv @ <time> | bank=P | bank_account_id=123".
        if (!string.IsNullOrEmpty(bankAccountId))
        {
            importSource += $" | bank={presetName} | bank_account_id={bankAccountId}";
        }
        else
        {
            importSource += $" | bank={presetName}";
        }

        // Append sanitized page title for transaction drill-down context (truncate to avoid bloat)
        if (!string.IsNullOrEmpty(pageTitle))
        {
            // Pipes in the title become "/" so the title cannot add a field to the " | "-separated
            // source string. A title over 120 characters is cut to 120 characters plus "…".
            var sanitizedTitle = pageTitle.Replace("|", "/").Trim();
            if (sanitizedTitle.Length > 120)
                sanitizedTitle = sanitizedTitle.Substring(0, 120) + "…";
            importSource += $" | page_title={sanitizedTitle}";
        }

        // Passing null for the money parser makes BuildLedgerTransactions use the default import
        // money parser.
        var (toAppend, parseErrors, sourceRowNumbers) = BuildLedgerTransactions(
            headers, rows, mapping, preset, preset.DateFormat, targetAccount, importSource, null);

        // If no row survives parsing, nothing is written. Up to three parse errors are returned as
        // a sample.
        if (toAppend.Count == 0)
        {
            return ExtensionImportResult.Fail(
                "no_parseable_rows",
                "All rows failed to parse (bad dates? missing amounts?)",
                preset: preset.Name,
                parseErrors: parseErrors.Count,
                parseErrorSample: parseErrors.Take(3).ToList());
        }

        // 7. Append to ledger with confirmation-prevented duplicate detection
        using var writeLease = _data.AcquireDataWriteLease();
        // The lease is held until the method returns, so the preview and the append below see the
        // same ledger. The preview yields one array of candidate matches per row, in toAppend
        // order; only the indexes of rows with at least one match are kept.
        var crossSourceCandidates = _data.PreviewLedgerAppendForReview(toAppend)
            .PossibleCrossSourceMatches
            .Select((matches, index) => new { Index = index, Matches = matches })
            .Where(candidate => candidate.Matches.Length > 0)
            .ToArray();
        // A single possible overlap blocks the whole batch. Up to three sample lines pair each
        // imported row with its first match, using sourceRowNumbers, which is parallel to
        // toAppend, to give the file row.
        if (crossSourceCandidates.Length > 0)
        {
            var result = ExtensionImportResult.Fail(
                "possible_cross_source_overlap",
                "This capture may overlap transactions imported from another source. Open Import Center and review the matching statement before adding these rows.",
                preset: preset.Name,
                parseErrors: parseErrors.Count,
                parseErrorSample: parseErrors.Take(3).ToList());
            result.Retryable = true;
            result.PossibleCrossSourceOverlaps = crossSourceCandidates.Length;
            result.PossibleCrossSourceOverlapSample = crossSourceCandidates
                .Take(3)
                .Select(candidate =>
                {
                    var imported = toAppend[candidate.Index];
                    var existing = candidate.Matches[0];
                    return $"Row {sourceRowNumbers[candidate.Index]}: {imported.Date:yyyy-MM-dd} {imported.Amount:0.00} {imported.Description} may match {existing.Date:yyyy-MM-dd} {existing.Amount:0.00} {existing.Description}.";
                })
                .ToList();
            return result;
        }
        // The overlap flag is false because the preview above found no overlaps. The append
        // returns how many rows were added and how many it skipped as duplicates.
        var (appended, skippedDups) = _data.AppendLedgerTransactions(toAppend, possibleCrossSourceOverlapsReviewed: false);

        // On success the result reports counts, the parse-error sample, how the account was
        // matched and the source string stored on each transaction.
        return new ExtensionImportResult
        {
            Ok = true,
            Imported = appended,
            Skipped = skippedDups,
            ParseErrors = parseErrors.Count,
            ParseErrorSample = parseErrors.Count > 0 ? parseErrors.Take(3).ToList() : null,
            Preset = preset.Name,
            Account = new ExtensionImportAccount
            {
                Id = targetAccount.AccountId,
                Name = targetAccount.AccountName,
                MatchedBy = matchedBy
            },
            SourceUrl = sourceUrl,
            ImportSource = importSource
        };
    }

    internal static (List<LedgerTransaction> rows, List<string> errors, List<int> sourceRowNumbers) BuildLedgerTransactions(
        string[] headers,
        List<string[]> rows,
        string[] mapping,
        ImportPreset preset,
        string dateFormat,
        Account account,
        string importSource,
        ImportMoneyParser? parseMoney = null)
    {
        parseMoney ??= ImportTextParsing.TryParseImportMoney;
        // mapping runs parallel to headers, and mapping[k] names the field type of column k.
        // IndexOf returns -1 for a field type that no column carries.
        int FindIdx(string fieldType) => Array.IndexOf(mapping, fieldType);

        var dateIdx = FindIdx("Date");
        var descIdx = FindIdx("Description");
        var payeeIdx = FindIdx("Payee");
        _ = FindIdx("Category");
        var notesIdx = FindIdx("Notes");

        var toAppend = new List<LedgerTransaction>();
        var parseErrors = new List<string>();
        var sourceRowNumbers = new List<int>();

        for (int i = 0; i < rows.Count; i++)
        {
            var f = rows[i];
            // A row too short to reach the date column is rejected before the date cell is read.
            if (f.Length <= dateIdx)
            {
                parseErrors.Add($"Row {i + 2}: too few columns");
                continue;
            }

            var dateRaw = f[dateIdx]?.Trim() ?? "";
            // The date is parsed with the preset's date format.
            if (!TryParseDate(dateRaw, dateFormat, out var date))
            {
                parseErrors.Add($"Row {i + 2}: bad date '{dateRaw}'");
                continue;
            }

            // TryRead works out the amount and its sign from the mapped amount columns and reports
            // one of several statuses. Each failure status below produces its own message.
            var amountStatus = ImportAmountSigns.TryRead(
                mapping,
                f,
                parseMoney,
                out var amount,
                out var amountError);
            if (amountStatus == ImportAmountReadStatus.Missing)
            {
                parseErrors.Add($"Row {i + 2}: missing amount");
                continue;
            }
            // If the default parser accepts the rejected text, the value was readable money that
            // TryRead still refused. The message then says it is not exact cents, instead of
            // calling it bad.
            if (amountStatus == ImportAmountReadStatus.InvalidAmount)
            {
                parseErrors.Add(ImportTextParsing.TryParseImportMoney(amountError, out _)
                    ? $"Row {i + 2}: amount '{amountError}' is not exact cents, so it is left out rather than rounded"
                    : $"Row {i + 2}: bad amount '{amountError}'");
                continue;
            }
            if (amountStatus == ImportAmountReadStatus.UnsupportedDirection)
            {
                parseErrors.Add($"Row {i + 2}: unsupported amount direction '{amountError}'");
                continue;
            }
            // When a Direction column is mapped, the amount from TryRead is kept as read.
            // Otherwise the preset may rewrite the amount or reject the row.
            if (!mapping.Contains("Direction (debit/credit)", StringComparer.Ordinal)
                && !preset.TryNormalizeAmount(headers, f, amount, out amount))
            {
                parseErrors.Add($"Row {i + 2}: unsupported amount direction");
                continue;
            }

            // Unmapped or missing columns give an empty string instead of throwing.
            var description = descIdx >= 0 && descIdx < f.Length ? (f[descIdx]?.Trim() ?? "") : "";
            var payee = payeeIdx >= 0 && payeeIdx < f.Length ? (f[payeeIdx]?.Trim() ?? "") : "";

            // Fallback: use description if payee is mapped but empty, or vice versa
            if (string.IsNullOrWhiteSpace(payee)) payee = description;
            if (string.IsNullOrWhiteSpace(description)) description = payee;

            var notes = notesIdx >= 0 && notesIdx < f.Length ? (f[notesIdx]?.Trim() ?? "") : "";

            // Every row is built uncategorized and counted in the budget. It takes the given
            // account's id, which is 0 for the inbox account.
            toAppend.Add(new LedgerTransaction
            {
                Date = date,
                AccountId = account.AccountId,
                AccountName = account.AccountName,
                Amount = amount,
                Description = description,
                Payee = payee,
                CategoryId = null,
                Notes = notes,
                Source = importSource,
                ExcludedFromBudget = false
            });
            // Recorded only for rows that were kept, so index n here matches toAppend[n].
            sourceRowNumbers.Add(i + 2);
        }

        return (toAppend, parseErrors, sourceRowNumbers);
    }

    /// <summary>
    /// Extract bank-specific account ID from URL for per-bank/per-account routing.
    /// Chase: ?accountId=123456789 → "123456789"
    /// Amex: &amp;account_key=&lt;hex key&gt; → the hex key
    /// Citi: /accounts/a1b2c3d4-e5f6-7890-abcd-ef1234567890/ → "a1b2c3d4-e5f6-7890-abcd-ef1234567890"
    /// </summary>
    public static string ExtractBankAccountId(string presetName, string? url)
    {
        // The preset name is lowercased and compared with each of three known names, and each name
        // has its own URL pattern. A missing URL, an unknown preset or a pattern miss gives "",
        // never null.
        if (string.IsNullOrWhiteSpace(url)) return "";

        var name = (presetName ?? "").ToLowerInvariant();

        // Chase account_activity_text_csv202_*
        if (name == "chase")
        {
            // Takes the digits of an accountId query parameter, for example "987654" from
            // "...?x=1&accountId=987654".
            var chaseMatch = Regex.Match(url, @"[?&]accountId=(\d+)", RegexOptions.IgnoreCase);
            if (chaseMatch.Success) return chaseMatch.Groups[1].Value;
        }

        // Amex cli_transactions_cli_line_by_line_table_*
        if (name == "american express" || name == "amex")
        {
            // The account_key value must be at least 16 hex characters long, otherwise the result
            // is "".
            var amexMatch = Regex.Match(url, @"[?&]account_key=([A-Fa-f0-9]{16,})", RegexOptions.IgnoreCase);
            if (amexMatch.Success) return amexMatch.Groups[1].Value;
        }

        // Citi cards_transactions_table_20*
        if (name == "citi")
        {
            // Takes a path segment of 12 or more hex digits or dashes that sits between
            // "/accounts/" and the next "/".
            var citiMatch = Regex.Match(url, @"/accounts/([0-9a-f-]{12,})/", RegexOptions.IgnoreCase);
            if (citiMatch.Success) return citiMatch.Groups[1].Value;
        }

        return "";
    }

    internal static bool IsXlsxFile(string? fileName, byte[] bytes)
    {
        // A known extension decides the reader on its own, and ".xls" and ".xlsm" also go to the
        // spreadsheet reader. For any other extension, or none, the bytes decide.
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        if (ext == ".xlsx" || ext == ".xls" || ext == ".xlsm")
            return true;
        if (ext == ".csv" || ext == ".txt")
            return false;
        // Check ZIP magic bytes (PK\x03\x04)
        return bytes.Length >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4B;
    }

    /// <summary>
    /// Decodes the bytes as UTF-8, strips a byte-order mark, drops any summary lines above the
    /// header, then reads the rest with CsvHelper. Missing fields and bad data are tolerated, and
    /// fields are trimmed.
    /// </summary>
    internal static (string[] headers, List<string[]> rows) ReadHeadersAndRowsFromCsv(byte[] bytes)
    {
        var text = MaybeStripSummaryBlock(DataService.StripBom(Encoding.UTF8.GetString(bytes)));
        using var sr = new StringReader(text);

        var cfg = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.Trim
        };

        using var csv = new CsvReader(sr, cfg);
        // Text with no records at all gives empty headers, which callers treat as having no header
        // row.
        if (!csv.Read()) return (Array.Empty<string>(), new List<string[]>());
        csv.ReadHeader();

        var headers = csv.HeaderRecord ?? Array.Empty<string>();
        var rows = new List<string[]>();

        // A headerless bank export already contains its first transaction when CsvReader
        // consumes the first record. Treat it as data and synthesise column names rather
        // than losing that row or previewing its values as a header.
        if (CsvImportDiagnoser.FirstLineIsData(headers))
        {
            // The first record was consumed as the header, so its values are copied into the first
            // data row before placeholder names replace them.
            rows.Add(headers.ToArray());
            headers = CsvImportDiagnoser.SyntheticHeaders(headers.Length);
        }

        while (csv.Read())
        {
            // Each row is cut or padded to the header count. Extra fields are dropped, and absent
            // ones become "".
            var row = new string[headers.Length];
            for (var i = 0; i < headers.Length; i++)
                row[i] = csv.GetField(i) ?? "";
            rows.Add(row);
        }

        return (headers, rows);
    }

    /// <summary>
    /// Reads only the first worksheet's used range, capped at 50 columns and 1000 rows. Number
    /// cells are converted to text with XlsxNumberText, and all other cells use their trimmed
    /// string.
    /// </summary>
    internal static (string[] headers, List<string[]> rows) ReadHeadersAndRowsFromXlsx(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var xlsWb = new XLWorkbook(ms);

        var xlsWs = xlsWb.Worksheets.FirstOrDefault();
        if (xlsWs == null)
            return (Array.Empty<string>(), new List<string[]>());

        var allRows = new List<string[]>();
        var xlsRange = xlsWs.RangeUsed();
        if (xlsRange == null)
            return (Array.Empty<string>(), new List<string[]>());

        var maxCols = Math.Min(50, xlsRange.ColumnCount());
        var maxRows = Math.Min(1000, xlsRange.RowCount());

        for (int r = 1; r <= maxRows; r++)
        {
            var row = new string[maxCols];
            for (int c = 1; c <= maxCols; c++)
            {
                var cell = xlsRange.Cell(r, c);
                if (cell.DataType == XLDataType.Number && cell.TryGetValue<double>(out var num))
                    row[c - 1] = Pages.ImportModel.XlsxNumberText(num, cell.GetString().Trim());
                else
                    row[c - 1] = cell.GetString().Trim();
            }
            allRows.Add(row);
        }

        // Find header row (contains date + amount/debit/credit)
        int headerRow = 0;
        // Only the first 20 rows are searched for a header. If none qualifies, row 0 is used as
        // the header.
        for (int i = 0; i < Math.Min(20, allRows.Count); i++)
        {
            if (LooksLikeTransactionsHeader(string.Join(",", allRows[i])))
            {
                headerRow = i;
                break;
            }
        }

        // Trailing blank header cells are dropped, so a header "Date, Amount, , " keeps two
        // columns, and every data row is cut to that width.
        var firstHeaderRow = allRows[headerRow];
        // Trim trailing empty columns
        int lastNonEmpty = -1;
        for (int i = 0; i < firstHeaderRow.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(firstHeaderRow[i]))
                lastNonEmpty = i;
        }
        // A header row with no text at all gives empty results, which callers treat as having no
        // header.
        if (lastNonEmpty < 0) return (Array.Empty<string>(), new List<string[]>());

        var trimmedHeader = firstHeaderRow.Take(lastNonEmpty + 1).ToArray();
        var data = new List<string[]>();
        var firstDataRow = headerRow + 1;

        // A header row that is really data gets placeholder names, and reading starts at that row
        // so it stays a transaction.
        if (CsvImportDiagnoser.FirstLineIsData(trimmedHeader))
        {
            trimmedHeader = CsvImportDiagnoser.SyntheticHeaders(trimmedHeader.Length);
            firstDataRow = headerRow;
        }

        for (int i = firstDataRow; i < allRows.Count; i++)
        {
            var f = allRows[i];
            // A row that is blank within the header width is skipped rather than returned as an
            // empty transaction.
            if (f.Take(trimmedHeader.Length).Any(c => !string.IsNullOrWhiteSpace(c)))
            {
                var rec = new string[trimmedHeader.Length];
                for (int j = 0; j < trimmedHeader.Length; j++)
                    rec[j] = j < f.Length ? f[j] : "";
                data.Add(rec);
            }
        }

        return (trimmedHeader, data);
    }

    /// <summary>
    /// Removes preamble lines such as account summaries above the real header. Text of fewer than
    /// three lines, or whose first line already looks like a header, is returned unchanged.
    /// </summary>
    private static string MaybeStripSummaryBlock(string csvText)
    {
        if (string.IsNullOrEmpty(csvText)) return csvText;

        var lines = csvText.Replace("\r\n", "\n").Split('\n');
        if (lines.Length < 3) return csvText;

        if (LooksLikeTransactionsHeader(lines[0])) return csvText;

        var scanLimit = Math.Min(20, lines.Length);
        for (var i = 1; i < scanLimit; i++)
        {
            if (LooksLikeTransactionsHeader(lines[i]))
                return string.Join("\n", lines.Skip(i));
        }

        return csvText;
    }

    /// <summary>
    /// Splits on plain commas, so quoted commas are not treated specially. A line needs three
    /// non-empty fields and matches from at least two of the five keyword groups, found by
    /// substring.
    /// </summary>
    private static bool LooksLikeTransactionsHeader(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;

        var nonEmptyCount = line.Split(',').Count(f => !string.IsNullOrWhiteSpace(f));
        if (nonEmptyCount < 3) return false;

        var lower = line.ToLowerInvariant();
        int score = 0;
        if (lower.Contains("date")) score++;
        if (lower.Contains("amount") || lower.Contains("debit") || lower.Contains("credit")) score++;
        if (lower.Contains("description") || lower.Contains("payee") || lower.Contains("merchant")) score++;
        if (lower.Contains("balance") || lower.Contains("running bal")) score++;
        if (lower.Contains("category")) score++;

        // For example, "Date,Description,Amount" scores 3 and passes. "Posted,Memo,Value" scores 0
        // and fails.
        return score >= 2;
    }

    private static bool TryParseDate(string raw, string? fmt, out DateTime date)
    {
        return ImportTextParsing.TryParseImportDate(raw, fmt, out date);
    }

    private static bool TryParseMoney(string raw, out decimal value, out string errorValue)
    {
        errorValue = raw?.Trim() ?? "";
        return ImportTextParsing.TryParseImportMoney(raw, out value);
    }
}

/// <summary>
/// Carries the detected preset name and whether its rows need account routing reviewed, using the
/// same test that makes ImportAsync stop.
/// </summary>
public sealed record DetectedImportPreset(
    string Name,
    bool RequiresAccountRoutingReview);

/// <summary>
/// Result of importing from extension.
/// </summary>
public class ExtensionImportResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public int Imported { get; set; }
    public int Skipped { get; set; }
    public int ParseErrors { get; set; }
    public string? Preset { get; set; }
    public ExtensionImportAccount? Account { get; set; }
    public string? SourceUrl { get; set; }
    public string? ImportSource { get; set; }
    public string[]? Headers { get; set; }
    public List<string>? ParseErrorSample { get; set; }
    /// <summary>
    /// Set to true only for the routing-review and cross-source-overlap failures. In both cases
    /// nothing was saved.
    /// </summary>
    public bool Retryable { get; set; }
    /// <summary>
    /// Counts rows that had at least one possible match, and the sample holds at most three of
    /// them.
    /// </summary>
    public int PossibleCrossSourceOverlaps { get; set; }
    public List<string>? PossibleCrossSourceOverlapSample { get; set; }

    /// <summary>
    /// Builds a failure with Retryable false and zero import counts. Headers are filled only when
    /// the caller passes them, which ImportAsync does only for an unrecognized format.
    /// </summary>
    public static ExtensionImportResult Fail(string error, string message, string[]? headers = null, string? preset = null, int parseErrors = 0, List<string>? parseErrorSample = null)
    {
        return new ExtensionImportResult
        {
            Ok = false,
            Error = error,
            Message = message,
            Headers = headers,
            Preset = preset,
            ParseErrors = parseErrors,
            ParseErrorSample = parseErrorSample
        };
    }
}

/// <summary>
/// Account info for extension import response.
/// </summary>
public class ExtensionImportAccount
{
    /// <summary>
    /// This is 0 when MatchedBy is "fallback", because the inbox account used then is never saved.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string MatchedBy { get; set; } = ""; // "mapping", "last4", "fallback"
}
