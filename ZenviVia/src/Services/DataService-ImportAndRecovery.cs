/*
 * Builds a preview of a CSV transaction import without writing anything, and inspects recovery
 * archives and the local recovery store. The import path checks the raw text's size, emptiness and
 * strict CSV structure first. It then parses the table and picks a column mapping from a manual
 * mapping, a matched preset or a diagnosis, and resolves each row's account. Each row is
 * validated, then classified as unreadable, account unresolved, duplicate, set aside or ready. The
 * strict validator walks the text field by field through three helpers. The store inspection holds
 * the write lease and journal mutex while it checks household identity, each journal against its
 * committed revision, and the record, capture and planning files both on disk and with pending
 * writes applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Every failure check returns a refusal before any row is built. On success the build
        /// holds exactly one preview row per data row, at the same index, each with a status and,
        /// unless ready, a reason.
        /// </summary>
        private PhoneCsvImportBuild BuildPhoneCsvImportRows(Guid householdId, string csvText, string? sourceUrl, int? targetAccountId,
            string[]? manualMapping, string? manualDateFormat, PhoneCsvImportAccountRoute[]? accountRoutingOverrides, ImportSignAnswer? signAnswer = null)
        {
            // The limit is counted in UTF-8 bytes: 2 * 1024 * 1024 = 2,097,152. The refusal
            // message divides it back down to show 2 MB.
            const int maxImportBytes = 2 * 1024 * 1024;
            // This is checked after a headerless first line has been moved into the data, so that
            // line counts as a row.
            const int maxImportRows = 2000;
            const int maxPayeeLength = 120;
            const int maxTextLength = 500;

            if (string.IsNullOrEmpty(csvText))
            {
                return Refuse("empty_file", "This file has no content.");
            }

            // UTF-8 byte count, not character count, so text with multi-byte characters reaches
            // the limit sooner.
            if (Encoding.UTF8.GetByteCount(csvText) > maxImportBytes)
            {
                return Refuse("file_too_large", $"This file is larger than this phone host's {maxImportBytes / 1024 / 1024} MB import limit.");
            }

            // The structural check runs on the raw text before parsing, so ragged rows, stray
            // quotes and NUL characters never reach the table parser.
            string? structureError = ValidateStrictCsvStructure(csvText);
            if (structureError is not null)
            {
                return Refuse("malformed_csv", structureError);
            }

            OwnedCsvTable table = OwnedCsvReader.Parse(csvText, false);
            if (table.Headers.Count == 0)
            {
                return Refuse("empty_file", "This file has no header row or data.");
            }

            string[] headers = table.Headers.ToArray();
            string[] sourceHeaders = headers;
            // Each row is projected into header order by name, and an absent field becomes an
            // empty string. This makes every row an array indexed like the header array.
            List<string[]> rows = table.Rows.Select(row => sourceHeaders.Select(h => row.GetField(h) ?? "").ToArray()).ToList();
            // When the first line looks like data, it is put back as row 0 and replaced by
            // synthetic headers of the same length. Column positions, and so the mapping, stay
            // aligned.
            bool firstLineIsData = CsvImportDiagnoser.FirstLineIsData(headers);
            if (firstLineIsData)
            {
                rows.Insert(0, headers.Select(h => h ?? "").ToArray());
                headers = CsvImportDiagnoser.SyntheticHeaders(headers.Length);
            }

            if (rows.Count > maxImportRows)
            {
                return Refuse("too_many_rows", $"This file has more than {maxImportRows:N0} rows, this phone host's import limit.");
            }

            ImportPreset? preset = ImportPresets.Match(headers, sourceUrl);
            string[] mapping;
            string dateFormat;
            string? presetName = null;
            bool manualMapped = false;
            List<string> notes = new List<string>();
            // The account list is loaded once and reused for card detection, target validation,
            // routing checks, name matching and account names on rows.
            var existingAccounts = LoadAccountsFromFlatFile();
            bool targetIsCard = targetAccountId is int chosenId
                && ImportSignConvention.IsCardDestination(existingAccounts.SingleOrDefault(a => a.AccountId == chosenId));

            // Presets with row filters are refused before a manual mapping is considered, so a
            // manual mapping cannot get such a layout past this check.
            if (preset is not null && preset.RowFilters is { Length: > 0 })
            {
                return Refuse("desktop_only_layout", "This " + preset.Name + " export lists invoices and bills as well as bank and card rows. Import it on the desktop app, which adds the bank and card transactions and lists what it leaves out.");
            }

            // A manual mapping needs exactly one field per column, each from the vocabulary
            // (compared ordinally, so case matters), plus an explicit date format from the date
            // vocabulary.
            if (manualMapping is not null)
            {
                if (manualMapping.Length != headers.Length
                    || manualMapping.Any(f => !PhoneCsvImportFieldVocabulary.Contains(f, StringComparer.Ordinal)))
                {
                    return Refuse("invalid_manual_mapping", "The column mapping does not match this file or uses an unsupported field.");
                }

                if (manualDateFormat is null || !PhoneCsvImportDateFormatVocabulary.Contains(manualDateFormat, StringComparer.Ordinal))
                {
                    return Refuse("manual_mapping_requires_date_format", "Choose a date format for this file's Date column before importing with a manual mapping.");
                }

                mapping = manualMapping;
                dateFormat = manualDateFormat;
                manualMapped = true;
            }
            else if (preset is not null && preset.TargetType == "transactions")
            {
                mapping = ImportPresets.BuildMapping(preset, headers);
                dateFormat = preset.DateFormat;
                presetName = preset.Name;
            }
            else
            {
                // A preset for another target type is refused here rather than being sent to the
                // diagnoser.
                if (preset is not null)
                {
                    return Refuse("unsupported_target", "This looks like a " + preset.TargetType + " file. This phone host only imports transaction CSVs.");
                }

                CsvDiagnosis diagnosis = CsvImportDiagnoser.Diagnose(headers, rows, "transactions", targetIsCard, signAnswer, firstLineIsData);
                if (diagnosis.TargetType != "transactions")
                {
                    return Refuse("unsupported_target", "This file doesn't look like a transaction export. This phone host only imports transaction CSVs.");
                }

                mapping = diagnosis.Mapping;
                dateFormat = diagnosis.DateFormat;
                notes.AddRange(diagnosis.Notes);
                // Diagnosed mappings need a Date field and at least one amount field. A file with
                // only an inflow column passes this check.
                bool hasDate = mapping.Contains("Date", StringComparer.Ordinal);
                bool hasAmount = mapping.Any(f => f == "Amount (signed)" || f == "Amount (inflow)" || f == "Amount (outflow)");
                if (!hasDate || !hasAmount)
                {
                    return Refuse("ambiguous_mapping", "BrimeMex couldn't confidently find a date and an amount column in this file. Map the columns manually and try again.");
                }
            }

            // IndexOf gives -1 for an unmapped field, which Field turns into an empty string. If a
            // field is mapped twice, only its first column is used.
            int dateColumn = Array.IndexOf(mapping, "Date");
            int payeeColumn = Array.IndexOf(mapping, "Payee");
            int descriptionColumn = Array.IndexOf(mapping, "Description");
            int categoryColumn = Array.IndexOf(mapping, "Category");
            int notesColumn = Array.IndexOf(mapping, "Notes");
            int accountColumn = Array.IndexOf(mapping, "Account");
            bool hasAccountColumn = accountColumn >= 0;
            (int Id, string Name)[] openAccounts = existingAccounts
                .Where(a => !a.Closed)
                .Select(a => (a.AccountId, a.AccountName))
                .ToArray();

            // Without an account column, every row goes to the chosen target, which must exist and
            // be open. With an account column, the target is not used for rows.
            if (!hasAccountColumn)
            {
                Account? target = targetAccountId is int wantedId
                    ? existingAccounts.SingleOrDefault(a => a.AccountId == wantedId)
                    : null;
                if (target is null || target.Closed)
                {
                    return Refuse("invalid_account", "Choose an open account for this file before importing.");
                }
            }

            // Keys compare case-insensitively, so routes for "Checking" and "checking" count as
            // the same source name and are refused as a duplicate.
            Dictionary<string, int> overridesByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (accountRoutingOverrides is not null)
            {
                foreach (PhoneCsvImportAccountRoute route in accountRoutingOverrides)
                {
                    if (string.IsNullOrWhiteSpace(route.SourceAccountName))
                    {
                        return Refuse("invalid_account_routing", "An account routing entry has no source account name.");
                    }

                    if (!overridesByName.TryAdd(route.SourceAccountName, route.AccountId))
                    {
                        return Refuse("invalid_account_routing", "An account routing entry names the same source account twice.");
                    }

                    if (!openAccounts.Any(a => a.Id == route.AccountId))
                    {
                        return Refuse("invalid_account_routing", "An account routing entry names an account this phone doesn't recognize as open.");
                    }
                }
            }

            // Results are cached per name, failed matches (null) included, so each distinct name
            // is resolved once per build.
            Dictionary<string, int?> resolvedByName = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);

            // Maps a source account name onto this phone's open accounts, case-insensitively and
            // trimmed: an explicit routing wins, otherwise only a single exact match is accepted.
            int? ResolveAccount(string name)
            {
                // Names arrive already trimmed by Field, so both the cache and the routing lookup
                // see trimmed text.
                if (resolvedByName.TryGetValue(name, out int? cached))
                {
                    return cached;
                }

                int? resolved;
                if (overridesByName.TryGetValue(name, out int routedId))
                {
                    resolved = routedId;
                }
                else
                {
                    (int Id, string Name)[] matches = openAccounts
                        .Where(a => string.Equals(a.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    // If two open accounts share a name after trimming and case folding, the match
                    // is ambiguous and the row stays unresolved.
                    resolved = matches.Length == 1 ? matches[0].Id : null;
                }

                resolvedByName[name] = resolved;
                return resolved;
            }

            // These two lists stay index-aligned with rows. Unreadable rows are still added so
            // that the duplicate flags line up by index.
            List<LedgerTransaction> transactions = new List<LedgerTransaction>(rows.Count);
            List<(string Date, string Payee, string Description, string Category, string Notes, string AccountName, int? AccountId, string Amount, string? Error)> parsed =
                new List<(string, string, string, string, string, string, int?, string, string?)>(rows.Count);

            for (int index = 0; index < rows.Count; index++)
            {
                string[] row = rows[index];
                // Trims each cell. An unmapped (-1) or out-of-range column yields an empty string.
                string Field(int column)
                {
                    if (column < 0 || column >= row.Length)
                    {
                        return "";
                    }

                    return row[column].Trim();
                }

                string dateText = Field(dateColumn);
                string payeeText = Field(payeeColumn);
                string descriptionText = Field(descriptionColumn);
                string category = Field(categoryColumn);
                string rowNotes = Field(notesColumn);
                // Payee and description fill in for each other. A row with only the description
                // "Coffee" gets payee "Coffee" and description "Coffee".
                string payee = payeeText.Length > 0 ? payeeText : descriptionText;
                string description = descriptionText.Length > 0 ? descriptionText : payee;

                string accountName;
                int? accountId;
                if (hasAccountColumn)
                {
                    accountName = Field(accountColumn);
                    // An empty account cell gives a null id. The row is then marked account
                    // unresolved but is left out of the unmatched-name list.
                    accountId = accountName.Length > 0 ? ResolveAccount(accountName) : null;
                }
                else
                {
                    // Single cannot fail here, because the check above already refused a target
                    // that doesn't exist.
                    accountName = existingAccounts.Single(a => a.AccountId == targetAccountId).AccountName;
                    accountId = targetAccountId;
                }

                string? error = null;
                // Checks run in order and only the first error is kept. The payee must be 1 to 120
                // characters with no control characters.
                if (payee.Length < 1 || payee.Length > maxPayeeLength || payee.Any(char.IsControl))
                {
                    error = "The payee/description text is empty, too long, or contains control characters.";
                }
                else if (description.Length > maxTextLength || description.Any(char.IsControl))
                {
                    error = "The description text is too long or contains control characters.";
                }
                else if (rowNotes.Length > maxTextLength || rowNotes.Any(char.IsControl))
                {
                    error = "The notes text is too long or contains control characters.";
                }

                // The date is parsed only when the text checks passed. Otherwise it stays null and
                // the row shows its raw date text.
                DateTime? date = error is null ? ParsePhoneCsvImportDate(dateText, dateFormat) : null;
                if (error is null && !date.HasValue)
                {
                    error = "The date column couldn't be read for this row.";
                }

                decimal amount = 0m;
                string canonicalAmount = "";
                if (error is null)
                {
                    // The amount is read from a trimmed copy of every cell. The second out value
                    // is discarded.
                    string[] trimmedRow = row.Select(value => value.Trim()).ToArray();
                    ImportAmountReadStatus readStatus = ImportAmountSigns.TryRead(mapping, trimmedRow, TryParsePhoneCsvImportMoney, out amount, out _);
                    bool read = readStatus == ImportAmountReadStatus.Ok;
                    // Only presets that name a direction header adjust the amount, and only when
                    // the mapping has no direction column. The adjustment can replace the amount
                    // or fail the read.
                    if (read && preset is not null && preset.AmountDirectionHeader.Length > 0
                        && !mapping.Contains("Direction (debit/credit)", StringComparer.Ordinal))
                    {
                        read = preset.TryNormalizeAmount(headers, row, amount, out amount);
                    }

                    // An unsupported direction is reported before the generic read failure, so the
                    // user gets the specific message.
                    if (readStatus == ImportAmountReadStatus.UnsupportedDirection)
                    {
                        error = "The direction column doesn't say Debit or Credit for this row, so BrimeMex can't tell whether it is money in or out. Change that value to Debit or Credit in the file and import it again.";
                    }
                    else if (!read)
                    {
                        error = "The amount column couldn't be read for this row.";
                    }
                    else if (amount == 0m)
                    {
                        error = "A transaction amount cannot be zero.";
                    }
                    else if (!TryCanonicalizeAmount(amount, out canonicalAmount))
                    {
                        error = "This amount has more precision than this phone can record, or is larger than this phone's import limit.";
                    }
                }

                // Rows with errors still get a transaction carrying default values (account 0,
                // default date, amount 0 or whatever was read), so indexes stay aligned. Their
                // status comes from the error, not from these values.
                transactions.Add(new LedgerTransaction
                {
                    AccountId = accountId.GetValueOrDefault(),
                    AccountName = accountName,
                    Date = date.GetValueOrDefault(),
                    Amount = amount,
                    Payee = payee,
                    Description = description,
                    Notes = rowNotes,
                    Source = "phone-csv-import"
                });
                parsed.Add((dateText, payee, description, category, rowNotes, accountName, accountId, canonicalAmount, error));
            }

            // The duplicate flags are read by index, in the same order as transactions.
            var (_, _, duplicateFlags) = PreviewLedgerAppend(transactions);
            // Rows dated on or before this journal cutoff are marked set aside. When the journal
            // has no cutoff, no row is.
            string? setAsideText = ReadLocalRecordJournal(householdId).TransactionsSetAsideThrough;
            DateTime? setAsideThrough = setAsideText is not null ? ParseLocalDate(setAsideText) : null;

            // Lists names only from rows that are otherwise readable, with no duplicates (ignoring
            // case) and sorted, so the caller can offer routing for each one.
            string[] unmatchedAccountNames = hasAccountColumn
                ? parsed
                    .Where(m => m.Error is null && !m.AccountId.HasValue && m.AccountName.Length > 0)
                    .Select(m => m.AccountName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : [];

            PhoneCsvImportRow[] importRows = new PhoneCsvImportRow[rows.Count];
            for (int index = 0; index < importRows.Length; index++)
            {
                var entry = parsed[index];
                LedgerTransaction transaction = transactions[index];

                // Status precedence is unreadable, then account unresolved, then duplicate, then
                // set aside, then ready. A duplicate row inside the set-aside period reports
                // Duplicate.
                PhoneCsvImportRowStatus status;
                if (entry.Error is not null)
                {
                    status = PhoneCsvImportRowStatus.Unreadable;
                }
                else if (hasAccountColumn && !entry.AccountId.HasValue)
                {
                    status = PhoneCsvImportRowStatus.AccountUnresolved;
                }
                else if (duplicateFlags[index])
                {
                    status = PhoneCsvImportRowStatus.Duplicate;
                }
                else if (setAsideThrough is DateTime through && transaction.Date.Date <= through)
                {
                    status = PhoneCsvImportRowStatus.SetAsidePeriod;
                }
                else
                {
                    status = PhoneCsvImportRowStatus.Ready;
                }

                // Unreadable rows show their raw date text and blank amounts. Other rows show an
                // ISO date, the canonical amount and a currency display string.
                string amountText = entry.Error is null ? entry.Amount : "";
                string displayAmount = entry.Error is not null ? "" : transaction.Amount.ToString("C2", UsCulture.Instance);
                string rowDate = entry.Error is not null
                    ? entry.Date
                    : transaction.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                string? reason = status switch
                {
                    PhoneCsvImportRowStatus.Unreadable => entry.Error,
                    PhoneCsvImportRowStatus.AccountUnresolved => "No unambiguous match among this phone's existing accounts.",
                    PhoneCsvImportRowStatus.Duplicate => "Already in this account's ledger.",
                    PhoneCsvImportRowStatus.SetAsidePeriod => "Transactions dated on or before " + SetAsideDay(setAsideThrough!.Value) + " were set aside from this phone, and it can't tell this row from one of those, so it isn't imported.",
                    _ => null
                };

                importRows[index] = new PhoneCsvImportRow(index, rowDate, entry.Payee, entry.Description, amountText, displayAmount,
                    entry.Category, entry.Notes, entry.AccountName, entry.AccountId, status, reason);
            }

            // The sign question considers every resolved account, not just the chosen target, so a
            // row routed to a card account can trigger it.
            bool anyCardDestination = parsed
                .Select(m => m.AccountId)
                .OfType<int>()
                .Distinct()
                .Any(id => ImportSignConvention.IsCardDestination(existingAccounts.SingleOrDefault(a => a.AccountId == id)));
            ImportSignQuestion? signQuestion = ImportSignConvention.Ask(headers, rows, sourceUrl, mapping, anyCardDestination, signAnswer);
            // The question's message is added to the notes once. The ordinal check stops it
            // repeating when the diagnoser already gave the same note.
            if (signQuestion is not null && !notes.Contains(signQuestion.Message, StringComparer.Ordinal))
            {
                notes.Add(signQuestion.Message);
            }

            return new PhoneCsvImportBuild(importRows, presetName, manualMapped, dateFormat, hasAccountColumn, unmatchedAccountNames, notes.ToArray(), null, null);
        }

        /// <summary>
        /// Accepts only amounts with at most two decimal places that the local amount reader parses
        /// back without an ArgumentException. On failure the out value stays an empty string.
        /// </summary>
        private static bool TryCanonicalizeAmount(decimal raw, out string canonical)
        {
            canonical = "";
            // Round-trip through the local reader so only amounts it accepts are written.
            if (decimal.Round(raw, 2) != raw)
            {
                return false;
            }

            string text = LocalAmount(raw);

            try
            {
                ParseLocalAmount(text);
            }
            catch (ArgumentException)
            {
                return false;
            }

            canonical = text;
            return true;
        }

        /// <summary>
        /// Dates outside the years 1900 to 2199 are treated as unreadable, and any time of day is
        /// dropped.
        /// </summary>
        private static DateTime? ParsePhoneCsvImportDate(string value, string format = "auto")
        {
            if (!ImportTextParsing.TryParseImportDate(value, format, out DateTime parsed)
                || parsed.Year < 1900 || parsed.Year > 2199)
            {
                return null;
            }

            return parsed.Date;
        }

        /// <summary>
        /// Wraps the shared money parser to match the delegate shape that the amount reader
        /// expects.
        /// </summary>
        private static bool TryParsePhoneCsvImportMoney(string s, out decimal value)
        {
            return ImportTextParsing.TryParseImportMoney(s, out value);
        }

        // Strict structural validation for the CSV ingestion path: refuses embedded NUL
        // characters, unterminated quoted fields, text after a closing quote, and ragged rows.
        private static string? ValidateStrictCsvStructure(string text)
        {
            // NUL is checked over the whole text before scanning, so its message comes before any
            // row-level error.
            if (text.Contains('\0'))
            {
                return "This file contains an invalid null (NUL) character.";
            }

            int n = text.Length;
            int i = 0;
            // A byte-order mark is skipped only at the very start of the text.
            if (n > 0 && text[0] == '\uFEFF')
            {
                i = 1;
            }

            int? expected = null;
            int records = 0;
            // Blank lines (\n, \r or \r\n) are skipped and not counted, so row numbers in messages
            // count non-blank records, with the header as row 1.
            while (i < n)
            {
                if (text[i] == '\n')
                {
                    i++;
                    continue;
                }

                if (text[i] == '\r')
                {
                    i++;
                    if (i < n && text[i] == '\n')
                    {
                        i++;
                    }
                    continue;
                }

                records++;
                (int Columns, string? Error, int NextStart) record = ReadStrictRecord(text, i, n);
                if (record.Error is not null)
                {
                    return $"Row {records}: {record.Error}";
                }

                // The first record sets the expected column count. Example: with a 3-column
                // header, a 4-column second record gives "Row 2 has 4 column(s); the header has
                // 3."
                expected ??= record.Columns;
                if (record.Columns != expected)
                {
                    return $"Row {records} has {record.Columns} column(s); the header has {expected}.";
                }

                i = record.NextStart;
            }

            return null;
        }

        /// <summary>
        /// Reads fields until one ends at a line break or the end of the text. A trailing comma
        /// adds an empty field, so "a,b," counts 3 columns. On a field error the column count and
        /// next position are returned as 0.
        /// </summary>
        private static (int Columns, string? Error, int NextStart) ReadStrictRecord(string text, int start, int n)
        {
            int i = start;
            int columns = 0;
            bool last;
            do
            {
                (string? fieldError, int nextStart, last) = ReadStrictField(text, i, n);
                if (fieldError is not null)
                {
                    return (0, fieldError, 0);
                }

                columns++;
                i = nextStart;
            }
            while (!last);

            return (columns, null, i);
        }

        // Read one field and the separator that ends it. Spaces before an opening quote and
        // after a closing quote are accepted.
        private static (string? Error, int NextStart, bool LastField) ReadStrictField(string text, int i, int n)
        {
            // Leading spaces are skipped only to detect an opening quote. An unquoted field is
            // rescanned from i, so those spaces stay part of its value.
            int j = i;
            while (j < n && text[j] == ' ')
            {
                j++;
            }

            if (j < n && text[j] == '"')
            {
                int k = j + 1;
                bool closed = false;
                while (k < n)
                {
                    // A doubled quote is an escaped quote and is skipped as a pair. Line breaks
                    // inside quotes don't end the field, so a quoted field can span lines.
                    if (text[k] == '"')
                    {
                        if (k + 1 < n && text[k + 1] == '"')
                        {
                            k += 2;
                            continue;
                        }

                        closed = true;
                        k++;
                        break;
                    }

                    k++;
                }

                if (!closed)
                {
                    return ("an unterminated quoted field.", 0, false);
                }

                int p = k;
                while (p < n && text[p] == ' ')
                {
                    p++;
                }

                // After a closing quote, only spaces may come before the comma, line break or end
                // of text. Example: "a"b is refused.
                if (p < n && text[p] != ',' && text[p] != '\r' && text[p] != '\n')
                {
                    return ("extra characters after a closing quote.", 0, false);
                }

                return EndField(text, p, n);
            }

            // An unquoted field runs to the next comma or line break. Quote characters inside it
            // are not checked.
            int q = i;
            while (q < n && text[q] != ',' && text[q] != '\r' && text[q] != '\n')
            {
                q++;
            }

            return EndField(text, q, n);
        }

        /// <summary>
        /// A comma continues the record. The end of text, \r (optionally followed by \n) or \n ends
        /// it and returns the position where the next record starts.
        /// </summary>
        private static (string? Error, int NextStart, bool LastField) EndField(string text, int pos, int n)
        {
            if (pos >= n)
            {
                return (null, pos, true);
            }

            if (text[pos] == ',')
            {
                return (null, pos + 1, false);
            }

            if (text[pos] == '\r')
            {
                int next = pos + 1;
                if (next < n && text[next] == '\n')
                {
                    next++;
                }

                return (null, next, true);
            }

            return (null, pos + 1, true);
        }

        /// <summary>
        /// The span is copied into an array for the archive opener. The opened contents are
        /// disposed when this returns, after their metadata and validation result have been
        /// captured.
        /// </summary>
        public static PhoneRecoveryArchiveInspection InspectPhoneRecoveryArchive(ReadOnlySpan<byte> archive, ReadOnlySpan<byte> recoveryKey)
        {
            using PhoneRecoveryArchiveContents contents = PhoneRecoveryArchive.Open(archive.ToArray(), recoveryKey);
            return new PhoneRecoveryArchiveInspection(contents.Metadata, ValidatePhoneRecoveryArchiveContents(contents));
        }

        /// <summary>
        /// The write lease and the journal mutex are held for the whole inspection, so files read
        /// at different steps cannot change in between. They are released in reverse order when the
        /// method exits.
        /// </summary>
        public PhoneRecoveryStoreInspection InspectPhoneRecoveryStore(Guid householdId)
        {
            using IDisposable lease = AcquireDataWriteLease();
            using IDisposable mutex = EnterPhoneJournalStateMachine();
            RequirePhoneRecoveryFlatFileHost();

            ValidatePhoneRecoveryInventory();

            // Encryption is required before the household profile is read, and a missing or
            // different household identity throws instead of returning a result.
            RequireLocalHouseholdEncryption();
            LocalHouseholdProfile? profile = LoadLocalHousehold();
            if (profile is null)
            {
                throw new InvalidDataException("Household identity is missing.");
            }
            if (profile.HouseholdId != householdId)
            {
                throw new InvalidDataException("Household identity changed.");
            }

            LocalRecordJournal journal = ReadLocalRecordJournal(householdId);
            // SingleOrDefault throws if more than one receipt carries an intent, so at most one
            // pending record write is considered.
            LocalRecordIntent? pendingRecord = journal.Receipts.SingleOrDefault(r => r.Intent is not null)?.Intent;
            string committedRevision = LocalRecordsRevision(householdId);
            // A pending intent with a follow-up step, a pending intent without one, and no pending
            // intent are each checked differently. Only when nothing is pending must the committed
            // revision equal the journal's revision.
            if (pendingRecord?.Then is not null)
            {
                PendingLocalRecordWrites(journal, pendingRecord);
            }
            else if (pendingRecord is not null)
            {
                ValidateLocalRecordIntent(journal, pendingRecord);
            }
            else if (committedRevision != journal.Revision)
            {
                throw new InvalidDataException("Record revision does not match request history.");
            }
            // Record files are validated as stored and then with the pending after-image applied,
            // so both the current state and the state after the pending write must be valid.
            string[] recordRows = LocalRecordFiles.Select(ReadLocalRecordFile).ToArray();
            ValidatePhoneRecoveryRows(recordRows);

            Dictionary<string, string>? afterImage = pendingRecord is null ? null : LocalRecordIntentAfterImage(pendingRecord);
            if (afterImage is not null)
            {
                ValidatePhoneRecoveryRows(LocalRecordFiles.Select(f =>
                    afterImage.TryGetValue(f, out string? pending) ? pending : ReadLocalRecordFile(f)).ToArray());
            }

            // Captures follow the same pattern: pending intent validation, otherwise a revision
            // check, then rows checked on disk and with the pending file content applied.
            LocalCaptureJournal captureJournal = ReadCaptureJournal(householdId);
            LocalCaptureIntent? pendingCapture = captureJournal.Receipts.SingleOrDefault(r => r.Intent is not null)?.Intent;
            string committedCaptureRevision = LocalCaptureRevision(householdId);
            if (pendingCapture is not null)
            {
                ValidateCaptureIntent(captureJournal, pendingCapture);
            }
            else if (committedCaptureRevision != captureJournal.Revision)
            {
                throw new InvalidDataException("Capture revision does not match request history.");
            }
            ValidatePhoneRecoveryCaptureRows(CaptureRecordFiles.Select(ReadLocalRecordFile).ToArray());
            if (pendingCapture is not null)
            {
                ValidatePhoneRecoveryCaptureRows(CaptureRecordFiles.Select(f => f == pendingCapture.File ? pendingCapture.Content : ReadLocalRecordFile(f)).ToArray());
            }

            // A pending budget journal counts as needing attention just as a pending record write
            // does.
            LocalBudgetJournal budgetJournal = InspectPhoneRecoveryPlanning(householdId);
            bool recordRequestOrAttention = pendingRecord is not null || budgetJournal.Pending is not null;

            if (pendingRecord?.File == PhoneBusinessSettingsFile)
            {
                ValidatePhoneRecoveryBusinessSettings(pendingRecord.Content);
            }
            // Category references are checked only when the pending write changes transactions and
            // at least one planning file exists. The categories are read from disk.
            if (afterImage is not null
                && afterImage.TryGetValue("transactions.csv", out string? pendingTransactions)
                && PhoneRecoveryPlanningNames.Any(DataFileExists))
            {
                ValidatePhoneRecoveryCategoryReferences(ReadLocalRecordFile("categories.csv"), pendingTransactions);
            }

            // The record commitment comes from the committed revision, not the pending one, and
            // the stored digest is computed while the lease is still held.
            return new PhoneRecoveryStoreInspection(
                profile,
                PhoneRecoveryRecordCommitment(committedRevision),
                recordRequestOrAttention,
                ComputePhoneRecoveryStoredDigest(),
                committedCaptureRevision,
                pendingCapture is not null);
        }
    }
}
