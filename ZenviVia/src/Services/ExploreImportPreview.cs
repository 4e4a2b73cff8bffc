using ZenviVia.Models;
using System.Globalization;
using System.IO;

namespace ZenviVia.Services;

/// <summary>
/// A read-only import preview for the Explore demo: put in a CSV, XLSX, OFX or
/// QFX export from a bank and see what the import would make of it — the
/// detected layout, the column mapping, the sign rule, totals and a bounded set
/// of rows — with nothing written anywhere.
/// </summary>
/// <remarks>
/// OFX and QFX statements go through the core's <c>OfxStatementParser</c>;
/// CSV and Excel files go through the same header/row readers, preset
/// detection and ledger-row builder the import uses.
/// </remarks>
public static class ExploreImportPreview
{
    /// <summary>
    /// How many transaction rows a preview retains for display. The counts and
    /// totals are still the whole-file result; only the table is bounded.
    /// </summary>
    public const int ShownRowLimit = 100;

    /// <summary>
    /// Files the preview will read.
    /// </summary>
    internal static readonly string[] PreviewableExtensions = [".csv", ".xlsx", ".ofx", ".qfx"];

    /// <summary>
    /// Reviews one exported file and answers what the import would make of it.
    /// OFX and QFX files go to the statement parser; CSV and Excel files go
    /// through preset detection, column mapping, and sign-rule classification.
    /// </summary>
    public static ExploreImportPreviewResult Build(byte[] bytes, string? fileName, DataService data)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(data);
        // Only the leaf name is kept, so any directory in the client-sent name never reaches a
        // message. Null reads as "".
        var leaf = Path.GetFileName(fileName ?? "");
        var ext = Path.GetExtension(leaf).ToLowerInvariant();
        // The checks run in order: empty, then size, then type. An empty file therefore gets
        // "empty" even when its extension is unsupported.
        if (bytes.Length == 0)
            return ExploreImportPreviewResult.Refused(leaf, "That file is empty.");
        // The limit is 25 × 1024 × 1024 = 26,214,400 bytes; the long arithmetic rules out int
        // overflow.
        if (bytes.Length > 25L * 1024 * 1024)
            return ExploreImportPreviewResult.Refused(leaf,
                $"That file is over the {25L} MB import limit.");
        if (ext is ".pdf")
            return ExploreImportPreviewResult.Refused(leaf,
                "Statement PDFs aren't part of the preview yet. Try the CSV, Excel, OFX or QFX export from the same bank.");
        // Extensions were lower-cased above, so ".CSV" matches ".csv".
        if (!PreviewableExtensions.Contains(ext))
            return ExploreImportPreviewResult.Refused(leaf,
                "The preview reads CSV, Excel (.xlsx), OFX and QFX files — the transaction exports most banks and card issuers offer.");
        try
        {
            return ext is ".ofx" or ".qfx"
                ? BuildFromOfx(bytes, leaf, ext, data)
                : BuildFromTable(bytes, leaf, ext, data);
        }
        catch (OfxStatementParseException ex)
        {
            return ExploreImportPreviewResult.Refused(leaf, ex.PublicMessage);
        }
        catch (Exception)
        {
            return ExploreImportPreviewResult.Refused(leaf,
                "That file couldn't be read as a bank export. Check that it's the CSV, Excel, OFX or QFX file the bank produced, unedited.");
        }
    }

    /// <summary>
    /// An OFX or QFX statement rides the core's named parser rather than any
    /// preset library or column mapping. Each parsed row carries an ISO date and
    /// an invariant-culture signed amount, which are kept exactly as exported.
    /// </summary>
    static ExploreImportPreviewResult BuildFromOfx(byte[] bytes, string leaf, string ext, DataService data)
    {
        var statement = OfxStatementParser.Parse(bytes);
        var preview = PreviewAccount();
        var rows = new List<LedgerTransaction>(statement.Rows.Count);
        var errors = new List<string>();
        var sourceRows = new List<int>();
        for (var i = 0; i < statement.Rows.Count; i++)
        {
            var p = statement.Rows[i];
            // A row needs at least four fields: an ISO date, an invariant amount, a name and a
            // memo. Failing any of these puts it in errors instead of rows.
            if (p.Length < 4
                || !DateTime.TryParseExact(p[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || !decimal.TryParse(p[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            {
                // A row that can't be read is reported rather than guessed at.
                errors.Add($"Transaction {i + 1}: couldn't be read");
                continue;
            }
            rows.Add(new LedgerTransaction
            {
                Date = date,
                AccountId = preview.AccountId,
                AccountName = preview.AccountName,
                Amount = amount, // signed — kept exactly as exported
                Payee = p[2],
                Description = string.IsNullOrWhiteSpace(p[2]) ? p[3] : p[2],
                Notes = p[3],
                SourceRowIdentity = i < statement.SourceRowIdentities.Length
                    ? statement.SourceRowIdentities[i] : "",
            });
            // sourceRows stays parallel to rows, one entry per kept row, holding the 1-based
            // statement position. Summarize indexes both lists with the same i.
            sourceRows.Add(i + 1);
        }
        var last4 = statement.AccountLast4;
        // The account suffix is shown only when it is exactly four letters or digits; anything
        // else is left out of the label.
        var safeLast4 = last4 is { Length: 4 }
            && last4.All(char.IsLetterOrDigit) ? last4 : "";
        var layout = ext.TrimStart('.').ToUpperInvariant() + " statement · " +
            statement.AccountKind + (safeLast4.Length > 0 ? " ending " + safeLast4 : "") +
            (string.IsNullOrWhiteSpace(statement.Currency) ? "" : " · " + statement.Currency);
        var result = new ExploreImportPreviewResult
        {
            Ok = true,
            FileName = leaf,
            FormatLabel = ext.TrimStart('.').ToUpperInvariant(),
            DetectedLayout = layout,
            SignRule =
                "OFX and QFX files carry a signed amount for every transaction. It is kept exactly as the bank wrote it: a negative amount is money out, a positive one is money in.",
            ColumnMapping =
            [
                new PreviewColumn("DTPOSTED", "Date"),
                new PreviewColumn("TRNAMT", "Amount (signed)"),
                new PreviewColumn("NAME", "Payee"),
                new PreviewColumn("MEMO", "Notes"),
            ],
            TotalRowsRead = statement.Rows.Count,
        };
        return Summarize(result, rows, sourceRows, errors, data);
    }

    /// <summary>
    /// Reads a CSV or .xlsx file into headers and rows; preset detection and
    /// column mapping then run on them as the import would run them.
    /// </summary>
    static ExploreImportPreviewResult BuildFromTable(byte[] bytes, string leaf, string ext, DataService data)
    {
        var isXlsx = ext == ".xlsx";
        var (headers, rows) = isXlsx
            ? ExtensionImportService.ReadHeadersAndRowsFromXlsx(bytes)
            : ExtensionImportService.ReadHeadersAndRowsFromCsv(bytes);
        var formatLabel = isXlsx ? "Excel" : "CSV";
        // The size limits are checked after reading, so a file over them is refused before any
        // preset work runs.
        if (headers.Length == 0)
            return ExploreImportPreviewResult.Refused(leaf, "That file has no header row, so there are no columns to map.");
        if (headers.Length > 512)
            return ExploreImportPreviewResult.Refused(leaf,
                $"That file has more than {512} columns, which the import doesn't accept.");
        if (rows.Count > 200000)
            return ExploreImportPreviewResult.Refused(leaf,
                $"That file has more than {200000:N0} rows, which the import doesn't accept. Split it by year.");

        // No match still counts as a readable file: Ok is true and a five-row sample is shown.
        var preset = ImportPresets.Match(headers, null);
        if (preset is null)
        {
            var unmatched = new ExploreImportPreviewResult
            {
                Ok = true,
                FileName = leaf,
                FormatLabel = formatLabel,
                DetectedLayout = "No built-in bank layout matched these column headings.",
                UnmatchedHeaders = headers,
                UnmatchedSample = rows.Take(5).ToList(),
                TotalRowsRead = rows.Count,
                LayoutNote =
                    "The import would still read this file: it shows these columns and asks which one is the date, the amount and the payee, then remembers the answer for next time.",
            };
            return unmatched;
        }
        // Account activity is turned away here even when the target type is "transactions".
        if (preset.TargetType != "transactions" || preset.RowsAreAccountActivity)
        {
            var notTransactions = new ExploreImportPreviewResult
            {
                Ok = true,
                FileName = leaf,
                FormatLabel = formatLabel,
                DetectedLayout = preset.Name,
                PresetDescription = preset.Description,
                TotalRowsRead = rows.Count,
                LayoutNote = preset.RowsAreAccountActivity
                    ? "This is investment-account activity. The import records these rows as transfers into and out of the account, so they stay out of household income and spending. The preview covers everyday bank and card transactions."
                    : "This layout imports " + preset.TargetType + ", not transactions. The preview covers everyday bank and card transactions.",
            };
            return notTransactions;
        }

        var mapping = ImportPresets.BuildMapping(preset, headers);
        var preview = PreviewAccount();
        var (rowsBuilt, errors, sourceRows) = ExtensionImportService.BuildLedgerTransactions(
            headers, rows, mapping, preset, preset.DateFormat, preview, "explore-preview",
            ImportTextParsing.TryParseImportTransactionMoney);
        var columnNote = new List<PreviewColumn>();
        // Bounded by both lengths, so a mapping shorter or longer than the headers never indexes
        // out of range.
        for (var i = 0; i < headers.Length && i < mapping.Length; i++)
        {
            // Blank and "(ignore)" columns import nothing, so they are left out of the shown
            // mapping.
            if (string.IsNullOrWhiteSpace(mapping[i]) || mapping[i] == "(ignore)")
                continue;
            columnNote.Add(new PreviewColumn(headers[i], mapping[i]));
        }
        var result = new ExploreImportPreviewResult
        {
            Ok = true,
            FileName = leaf,
            FormatLabel = formatLabel,
            DetectedLayout = preset.Name,
            PresetDescription = preset.Description,
            SignRule = SignRuleFor(mapping, preset),
            ColumnMapping = columnNote,
            TotalRowsRead = rows.Count,
            RoutingNote = ImportPresets.RequiresReviewedAccountRouting(preset, headers)
                ? "This file names more than one account. The import asks which BrimeMex account each one belongs to before anything is added."
                : null,
        };
        return Summarize(result, rowsBuilt, sourceRows, errors, data);
    }

    /// <summary>
    /// The preview's totals and shown rows for either file format's
    /// already-parsed rows, using <see cref="DataService"/>'s own
    /// <see cref="DataService.FlagRepeatsWithinBatch"/> and
    /// <see cref="DataService.CountExactDuplicatesAgainst"/>.
    /// </summary>
    static ExploreImportPreviewResult Summarize(
        ExploreImportPreviewResult result,
        List<LedgerTransaction> rows,
        List<int> sourceRows,
        List<string> errors,
        DataService data)
    {
        result.RowsMapped = rows.Count;
        result.ParseErrorCount = errors.Count;
        result.ParseErrorSample = errors.Take(5).ToList();
        foreach (var row in rows)
        {
            // A zero amount lands in neither total and is counted separately. MoneyOutTotal sums
            // negatives, so it is zero or below.
            if (row.Amount > 0m)
            {
                result.MoneyInCount++;
                result.MoneyInTotal += row.Amount;
            }
            else if (row.Amount < 0m)
            {
                result.MoneyOutCount++;
                result.MoneyOutTotal += row.Amount;
            }
            else
            {
                result.ZeroAmountCount++;
            }
        }
        // Min and Max would throw on an empty list, so both dates stay unset when no row was
        // built.
        if (rows.Count > 0)
        {
            result.FirstDate = rows.Min(r => r.Date);
            result.LastDate = rows.Max(r => r.Date);
        }

        // The flags are indexed parallel to rows, which is why repeatedFlags[i] lines up with
        // rows[i] below.
        var repeatedFlags = DataService.FlagRepeatsWithinBatch(rows);
        result.RepeatedRowCount = repeatedFlags.Count(flag => flag);
        // "Would add" uses the same duplicate count as the real import. Against an
        // empty store nothing matches, so the file's full row count is what a first
        // import would add; against an identical second import every row matches
        // the one before it, so nothing would be added.
        int duplicateOfFirst = DataService.CountExactDuplicatesAgainst(
            Array.Empty<LedgerTransaction>(), rows);
        result.WouldAddFirstImport = rows.Count - duplicateOfFirst;
        // Comparing the rows with themselves models importing the same file twice.
        var secondImport = rows.Count - DataService.CountExactDuplicatesAgainst(rows, rows);
        result.WouldAddSecondImport = secondImport;

        // Category matching runs on the shown rows only, so the page cost stays
        // bounded by the preview cap.
        for (var i = 0; i < rows.Count && i < ShownRowLimit; i++)
        {
            var row = rows[i];
            HeuristicMatch? match = null;
            // A failure in matching leaves the row unmatched instead of failing the whole preview.
            try { match = data.MatchHeuristic(row.Payee, row.Amount); }
            catch
            {
                // A row with no match is shown as unmatched on this read-only surface.
            }
            if (match is not null) result.ShownRowsCategorized++;
            // sourceRows[i] gives the file's own row number, which can differ from i + 1 when
            // earlier rows failed to parse.
            result.Rows.Add(new PreviewRow(sourceRows[i], row.Date, row.Payee, row.Amount, match?.CategoryName, match?.Pattern, repeatedFlags[i]));
        }
        return result;
    }

    /// <summary>
    /// The placeholder account the preview's rows are built against; no real
    /// account's name or number is ever used.
    /// </summary>
    static Account PreviewAccount() => new() { AccountId = 0, AccountName = "Preview" };

    static string SignRuleFor(string[] mapping, ImportPreset preset)
    {
        // A preset that names its own direction column signs each amount from it.
        if (!string.IsNullOrWhiteSpace(preset.AmountDirectionHeader))
            return "This layout states each row's direction in its \"" + preset.AmountDirectionHeader + "\" column, and the amount is signed from that: money out is negative, money in is positive.";
        var hasInflow = mapping.Contains("Amount (inflow)");
        var hasOutflow = mapping.Contains("Amount (outflow)");
        if (hasInflow && hasOutflow)
            return "This layout puts money in and money out in separate columns. The import combines them into one signed amount: money out is negative, money in is positive.";
        // An outflow column on its own means the single column is read with its sign flipped.
        if (hasOutflow)
            return "This layout has one amount column that writes purchases as positive numbers and payments as negative ones. The import flips each sign, so money out ends up negative and money in positive.";
        // An unconfirmed sign is described before the default case, so amounts are stated as read
        // exactly as written.
        if (preset.AmountSignUnconfirmed)
            return "This layout has one amount column, and BrimeMex hasn't yet confirmed which way this bank writes a purchase. The amounts below are read as written, so a positive amount counts as money in. Before anything is added, the import asks whether this file shows purchases as positive numbers, unless you have already answered that for the same account.";
        return "This layout has one amount column. The import reads it with this bank's sign convention, so money out ends up negative and money in positive.";
    }
}

/// <summary>One mapped column for display: the bank's own header and what it becomes.</summary>
public sealed record PreviewColumn(
    string FileColumn,
    string ImportsAs);
