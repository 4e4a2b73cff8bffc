using ZenviVia.Services;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Text;
using ClosedXML.Excel;

namespace ZenviVia.Pages
{
    public partial class ImportModel : PageModel
    {
        /// <summary>
        /// Parse a delimited file (CSV / TSV / TXT) using CsvHelper and build one <see cref="StagedFile"/>.
        /// The upload is read as text with a BOM-aware reader, any short preamble before the header
        /// is dropped, and rows are capped at <c>MaxParsedRows</c>.
        /// </summary>
        private static async Task<StagedFile> ParseDelimitedToStagedFile(IFormFile file, string delimiter, string? detectedFormat)
        {
            await using var raw = file.OpenReadStream();
            using var uploadReader = new StreamReader(raw, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var text = await uploadReader.ReadToEndAsync();
            // Some downloaded ledger-style files have a tiny diagnostic banner before the real
            // header. Strip it only when a header-looking row follows within the first few lines.
            text = MaybeStripDelimitedPreamble(text, delimiter);

            using var reader = new StringReader(text);
            var cfg = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                // Liberal config: tolerate ragged short rows and bad data instead of failing.
                MissingFieldFound = null,
                BadDataFound = null,
                TrimOptions = TrimOptions.Trim,
                Delimiter = delimiter,
            };

            using var csv = new CsvReader(reader, cfg);
            // The first read loads the header line; ReadHeader then records it so later ReadAsync
            // calls return data rows only.
            await csv.ReadAsync();
            csv.ReadHeader();
            var headers = (csv.HeaderRecord ?? Array.Empty<string>()).ToArray();
            // >512 columns is almost certainly a binary file or a delimiter detection that went wrong.
            // Checked once the header's width is known — it bounds every row after it.
            if (headers.Length > 512)
                throw new InvalidOperationException(
                    $"This file has {headers.Length} columns — over the {512}-column limit. "
                    + "That usually means the delimiter wasn't detected; check it's a plain comma-separated CSV.");
            var rows = new List<string[]>();
            // An export can be all data with no header row at all. The parser above just consumed
            // the first line as the header, so a data-shaped header row gets put back as the first
            // data row and the columns read `Column 1` … `Column N`. The call is
            // CsvImportDiagnoser.FirstLineIsData, shared with the xlsx path below.
            bool headerRowSynthesized = CsvImportDiagnoser.FirstLineIsData(headers);
            // The original header cells become row 0, and the synthetic names keep the same width,
            // so every later row still lines up with it.
            if (headerRowSynthesized) { rows.Add(headers); headers = CsvImportDiagnoser.SyntheticHeaders(headers.Length); }
            while (await csv.ReadAsync())
            {
                // The check runs before each add, so the limit counts a synthesized first row too,
                // and at most MaxParsedRows rows are kept.
                if (rows.Count >= MaxParsedRows)
                    throw new InvalidOperationException(
                        $"This file has more than {MaxParsedRows:N0} rows — over the import limit. "
                        + "Split it into smaller files (e.g. by year) and import them one at a time.");
                // Rows are sized to the header width: short rows are padded with "" and extra
                // fields past the header are dropped.
                var row = new string[headers.Length];
                for (var i = 0; i < headers.Length; i++)
                    row[i] = csv.GetField(i) ?? "";
                rows.Add(row);
            }
            return new StagedFile
            {
                StagingId = Guid.NewGuid().ToString("N"),
                FileName = file.FileName,
                UploadedAt = DateTime.UtcNow,
                Headers = headers,
                Rows = rows,
                HeaderRowSynthesized = headerRowSynthesized,
                DetectedFormat = detectedFormat,
            };
        }

        /// <summary>A downloaded ledger-style CSV can begin with a tiny
        /// diagnostic banner before the real header. When the first line does
        /// not look like a header, the next few lines are scanned for one and
        /// everything before it is dropped; otherwise the text is returned as is.</summary>
        private static string MaybeStripDelimitedPreamble(string text, string delimiter)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Lines are split on "\n" after folding CRLF, so a stripped result is rejoined with
            // bare "\n" line endings even if the upload used CRLF.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // Fewer than three lines cannot hold a banner, a header and a data row, so nothing is
            // stripped.
            if (lines.Length < 3) return text;
            if (LooksLikeImportHeader(lines[0], delimiter)) return text;
            // The banner scan is bounded by MaxBatchFiles, so only lines 1 to MaxBatchFiles-1 are
            // probed; a header further down leaves the text untouched.
            var scanLimit = Math.Min(MaxBatchFiles, lines.Length);
            for (var i = 1; i < scanLimit; i++)
            {
                if (LooksLikeImportHeader(lines[i], delimiter))
                    return string.Join("\n", lines.Skip(i));
            }
            return text;
        }

        private static bool LooksLikeImportHeader(string line, string delimiter)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            var fields = SplitHeaderProbe(line, delimiter);
            // A header needs at least three non-blank fields; a one- or two-cell banner line such
            // as a title never qualifies.
            if (fields.Count(f => !string.IsNullOrWhiteSpace(f)) < 3) return false;
            var lower = fields.Select(f => (f ?? "").Trim().Trim('"').ToLowerInvariant()).ToArray();
            bool Has(Func<string, bool> predicate) => lower.Any(predicate);
            var score = 0;
            if (Has(h => h.Contains("date") || h.Contains("posted"))) score++;
            if (Has(h => h.Contains("amount") || h.Contains("debit") || h.Contains("credit"))) score++;
            if (Has(h => h.Contains("description") || h.Contains("payee") || h.Contains("merchant") || h.Contains("transaction"))) score++;
            if (Has(h => h.Contains("balance") || h.Contains("running bal"))) score++;
            if (Has(h => h.Contains("category") || h.Contains("status"))) score++;
            // Symbol and ticker must match exactly, unlike the substring checks above, so words
            // that merely contain them do not count.
            if (Has(h => h == "symbol" || h == "ticker" || h.Contains("cusip"))) score++;
            if (Has(h => h.Contains("quantity") || h.Contains("shares") || h.Contains("units"))) score++;
            if (Has(h => h.Contains("market value") || h.Contains("current value") || h.Contains("cost basis"))) score++;
            // Two separate keyword groups must match, so a single word like "Date" in a banner
            // does not pass. For example "Date,Description,Amount" scores 3, while
            // "Date,Posted,Notes" scores only 1 because both words hit the same group.
            return score >= 2;
        }

        private static string[] SplitHeaderProbe(string line, string delimiter)
        {
            // Only the first character of the delimiter is used for this probe, even though
            // CsvHelper is given the full string.
            var d = string.IsNullOrEmpty(delimiter) ? ',' : delimiter[0];
            var fields = new List<string>();
            var sb = new StringBuilder();
            var inQuotes = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is an escaped literal quote and is kept as
                    // one character; any other quote toggles the quoted state.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else inQuotes = !inQuotes;
                }
                else if (c == d && !inQuotes)
                {
                    fields.Add(sb.ToString().Trim());
                    sb.Clear();
                }
                else sb.Append(c);
            }
            // The last field has no trailing delimiter, so it is added after the loop; an empty
            // line yields one empty field.
            fields.Add(sb.ToString().Trim());
            return fields.ToArray();
        }

        /// <summary>Read the first worksheet of an .xlsx into the same shape as a CSV: header
        /// strings plus rows of strings. Dates are written as yyyy-MM-dd and numbers as plain
        /// text, so the mapper doesn't need to know about xlsx cell types. Every row is filled
        /// out to the full width of the header row so sparse sheets keep aligned row lengths.</summary>
        private static StagedFile ParseXlsxToStagedFile(IFormFile file)
        {
            using var stream = file.OpenReadStream();
            using var wb = new XLWorkbook(stream);
            var sheet = wb.Worksheets.FirstOrDefault() ?? throw new InvalidOperationException("Workbook has no sheets.");
            // Pull every row the sheet says it has — RowsUsed handles trailing empty rows / cells.
            var allRows = sheet.RowsUsed().ToList();
            if (allRows.Count == 0) throw new InvalidOperationException("Sheet is empty.");
            // Defensive row cap, same limit as the delimited path.
            if (allRows.Count - 1 > MaxParsedRows)
                throw new InvalidOperationException(
                    $"This sheet has more than {MaxParsedRows:N0} rows — over the import limit. "
                    + "Split it into smaller files (e.g. by year) and import them one at a time.");
            var headerRow = allRows[0];
            // The header's last used cell sets the width for every row, so data in columns right
            // of it is ignored.
            var lastCol = headerRow.LastCellUsed()?.Address.ColumnNumber ?? 0;
            if (lastCol == 0) throw new InvalidOperationException("Header row has no cells.");
            if (lastCol > 512)
                throw new InvalidOperationException($"This sheet has {lastCol} columns — over the {512}-column limit.");
            var headers = new string[lastCol];
            for (var c = 1; c <= lastCol; c++) headers[c - 1] = headerRow.Cell(c).GetString().Trim();

            // As in the CSV path, a header-less export opens straight on its first data row, so a
            // data-shaped "header" goes back on that row and the columns read Column 1 … Column N
            // (CsvImportDiagnoser.FirstLineIsData).
            var rows = new List<string[]>();
            // The header row is read with the same cell conversion as data rows, so dates and
            // numbers compare alike when it is checked as data.
            var firstRow = ReadXlsxDataRow(headerRow, lastCol);
            bool headerRowSynthesized = CsvImportDiagnoser.FirstLineIsData(firstRow);
            // When synthesized, the trimmed header strings built above are replaced; the first row
            // keeps its converted date and number text.
            if (headerRowSynthesized) { rows.Add(firstRow); headers = CsvImportDiagnoser.SyntheticHeaders(lastCol); }
            foreach (var row in allRows.Skip(1))
            {
                if (rows.Count >= MaxParsedRows)
                    throw new InvalidOperationException(
                        $"This sheet has more than {MaxParsedRows:N0} rows — over the import limit. "
                        + "Split it into smaller files (e.g. by year) and import them one at a time.");
                rows.Add(ReadXlsxDataRow(row, lastCol));
            }
            // Only the first sheet is imported; the file name notes the sheet used so other sheets
            // are not silently missed.
            var sheetNameSuffix = wb.Worksheets.Count > 1 ? $" (workbook has {wb.Worksheets.Count} sheets — using \"{sheet.Name}\")" : "";
            return new StagedFile {
                StagingId = Guid.NewGuid().ToString("N"), FileName = file.FileName + sheetNameSuffix, UploadedAt = DateTime.UtcNow,
                Headers = headers, Rows = rows,
                HeaderRowSynthesized = headerRowSynthesized,
                DetectedFormat = "xlsx",
            };
        }

        /// <summary>Turn one spreadsheet row into the strings the mapper works with.</summary>
        private static string[] ReadXlsxDataRow(IXLRow row, int lastCol)
        {
            var fields = new string[lastCol];
            for (var c = 1; c <= lastCol; c++)
            {
                var cell = row.Cell(c);
                // Dates lose their time part and use a fixed invariant format, so the value does
                // not depend on server culture.
                if (cell.DataType == XLDataType.DateTime && cell.TryGetValue<DateTime>(out var dt)) fields[c - 1] = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                else if (cell.DataType == XLDataType.Number && cell.TryGetValue<double>(out var n)) fields[c - 1] = XlsxNumberText(n, cell.GetString().Trim());
                else fields[c - 1] = cell.GetString().Trim();
            }
            return fields;
        }

        /// <summary>
        /// Returns true only if every condition holds; on any false result reviewedSources may be
        /// empty or partly built, so callers should use it only after true.
        /// </summary>
        private bool CanRepresentCoreImportReview(
            StagedFile staged, string stagingId, string batchId, IReadOnlyList<LedgerTransaction> rows,
            IReadOnlyList<CoreReviewRowEvidence> acceptedRows, IReadOnlyList<CoreReviewRowEvidence> unreadableRows,
            int unreadableCount, bool businessQuickStart, bool saveProfile, string[] fieldMapping, out CoreReviewSource[] reviewedSources)
        {
            reviewedSources = [];
            // A whole-file CSV is one with csv format and no batch id; all other sources may not
            // save a profile on this path.
            var isCsvWholeFile = staged.DetectedFormat == "csv" && string.IsNullOrWhiteSpace(batchId);
            // A whole-file CSV qualifies only if it has rows, none maps an account column, and
            // every row already has a positive AccountId.
            if ((!isCsvWholeFile && saveProfile) || (isCsvWholeFile && (fieldMapping.Contains(AccountField, StringComparer.Ordinal) || rows.Count == 0
                || rows.Any(row => row.AccountId <= 0)))) return false;
            if (CanCommitCoreReview(staged, batchId, stagingId) && !businessQuickStart
                && (!staged.HasLockedImportContract || IsCoreReviewedOfx(staged))
                && !staged.RowsAreAccountActivity
                // A matched preset with row filters stays on the established Preview/Commit path.
                && !(ImportPresets.Match(staged.Headers, staged.SourceUrl)?.RowFilters.Length > 0)
                && staged.CommittedReservations.Count == 0
                && (string.IsNullOrWhiteSpace(staged.SourceCurrency)
                    || string.Equals(staged.SourceCurrency, "USD", StringComparison.OrdinalIgnoreCase))
                // Every parsed row must be accounted for as accepted or unreadable evidence.
                && rows.Count == acceptedRows.Count && unreadableRows.Count == unreadableCount
                && rows.Count + unreadableRows.Count <= 10000
                // Account is the only reviewed taxonomy: a row carrying a subcategory, tags,
                // a transfer group, a budget exclusion or a category source is not representable.
                && !rows.Select((row, index) => (row, evidence: acceptedRows[index])).Any(item =>
                    item.row.AccountId != item.evidence.DestinationAccountId
                    || !string.Equals(item.row.AccountName, item.evidence.DestinationDisplayName, StringComparison.Ordinal)
                    || item.row.Subcategory.Length > 0 || item.row.Tags.Length > 0
                    || item.row.TransferGroupId.Length > 0 || item.row.ExcludedFromBudget
                    || item.row.CategorySource.Length > 0
                    || (staged.DetectedFormat == "csv" && !DataService.IsSupportedImportReviewTransaction(ToCoreImportTransaction(item.row, item.evidence)))))
            {
                // Sources are grouped and sorted by ordinal reference, so the output order does
                // not depend on row order.
                reviewedSources = acceptedRows.Concat(unreadableRows).GroupBy(item => item.SourceAccountRef, StringComparer.Ordinal)
                    .Select(group => new CoreReviewSource(group.Key,
                        group.Select(item => item.SourceDisplayName).Distinct(StringComparer.Ordinal).ToArray(),
                        group.Select(item => item.DestinationAccountId).Distinct().ToArray(),
                        group.Select(item => item.DestinationDisplayName).Distinct(StringComparer.Ordinal).ToArray()))
                    .OrderBy(source => source.SourceAccountRef, StringComparer.Ordinal).ToArray();
                // One file can review several sources. Each source must resolve to exactly one
                // display name and one destination account, and no destination may be shared.
                if (reviewedSources.Length == 0 || reviewedSources.Length > 256
                    || reviewedSources.Any(source => source.DisplayNames.Length != 1
                        || string.IsNullOrWhiteSpace(source.DisplayNames[0]) || source.DisplayNames[0].Length > 256
                        || source.DisplayNames[0].Any(char.IsControl)
                        || source.DestinationAccountIds.Length != 1 || source.DestinationDisplayNames.Length != 1))
                    return false;
                // Only positive destination ids must be unique and live; zero or negative ids are
                // left out of both checks.
                var reviewedAccountIds = reviewedSources.Select(source => source.DestinationAccountIds[0]).Where(accountId => accountId > 0).ToArray();
                if (reviewedAccountIds.Distinct().Count() != reviewedAccountIds.Length) return false;
                // Account ids must be unique in the loaded list, or ToDictionary throws.
                var liveAccounts = _data.LoadAccounts().ToDictionary(item => item.AccountId);
                // A destination must exist, be open and still carry the same name it had during
                // review, or the simpler path is refused.
                if (reviewedSources.Any(source => source.DestinationAccountIds[0] > 0
                    && (!liveAccounts.TryGetValue(source.DestinationAccountIds[0], out var destination) || destination.Closed
                        || !string.Equals(destination.AccountName, source.DestinationDisplayNames[0], StringComparison.Ordinal))))
                    return false;
                return true;
            }
            return false;
        }

        private static StagedImportTransaction ToCoreImportTransaction(LedgerTransaction row, CoreReviewRowEvidence evidence) => new()
        {
            SourceAccountRef = evidence.SourceAccountRef, SourceRowKey = evidence.SourceRowKey,
            Date = DateTime.SpecifyKind(row.Date.Date, DateTimeKind.Unspecified), Amount = row.Amount,
            Description = row.Description, Payee = row.Payee, SourceCategory = evidence.SourceCategory, Notes = row.Notes,
        };
    }
}
