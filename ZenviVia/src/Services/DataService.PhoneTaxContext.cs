/*
 * Builds the wording for phone set-aside messages and readme notes, and loads and saves a phone's
 * household tax assumptions (household type, income, state), which are stored in a small Key/Value
 * CSV file. Loading and applying both hold a data write lease and the phone journal state machine
 * for the whole call. Each then replays pending journal intent and settles preparation
 * dependencies before returning a snapshot. Applying validates and normalizes the input, treats a
 * reused request ID with the same content as a retry, and checks the expected revision. It then
 * rewrites only the matching value cells in the stored text and records the new content as a
 * journal intent, which recovery applies. The parser rejects ambiguous quoting, duplicate keys,
 * oversized text, and any text that OwnedCsvReader reads differently.
 */
using System.Data;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
namespace ZenviVia.Services;
public partial class DataService
{
    /// <summary>
    /// Picks one of two wordings: if the parsed day is today, the message says "today" and still
    /// names the day; otherwise it names only the day. Either way, entries dated that day or
    /// earlier are refused.
    /// </summary>
    static string SetAsideClosedMessage(string items, string through)
    {
        var day = ParseLocalDate(through);
        return day == DateTime.Today
            ? $"{items} dated on or before today, {SetAsideDay(day)}, were set aside from this phone, " +
              "so it doesn't take new entries dated today or earlier. Entries dated tomorrow or later are accepted."
            : $"{items} dated on or before {SetAsideDay(day)} were set aside from this phone, " +
              "so it doesn't take new entries dated that day or earlier. Entries dated after it are accepted.";
    }
    // Latest date in a set of retained rows, as a date key for the set-aside export.
    static string? LatestDay(IEnumerable<DateTime> dates)
    {
        // DefaultIfEmpty keeps Max from throwing on an empty sequence, and DateTime.MinValue then
        // doubles as the "no rows" marker, so the method returns null.
        var latest = dates.Select(d => d.Date).DefaultIfEmpty(DateTime.MinValue).Max();
        // Invariant culture keeps the yyyy-MM-dd key the same on every device locale.
        return latest == DateTime.MinValue ? null : latest.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }
    // Long form such as "June 1, 2026" for the plain-text note beside the CSV export.
    static string SetAsideDay(DateTime date) =>
        date.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The plain-text note that goes beside the CSV files of a phone set-aside. For an account
    /// set-aside it names the account and the transaction, balance, and category CSVs that cover it.
    /// </summary>
    static string PhoneSetAsideReadme(string kind, DateTime through, int count, PhoneSetAsideAccount? account)
    {
        // Any count other than 1, including 0, takes the plural; for example 1 gives "1
        // transaction" and 3 gives "3 transactions".
        static string Count(int h, string one, string many) =>
            h.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (h == 1 ? one : many);
        if (account is not null)
        {
            var covered = new List<string>();
            // Only nonzero counts are named. With 3 transactions and 1 balance, content reads
            // "with 3 transactions and 1 recorded balance, all dated on or before …,", and the
            // trailing comma leads into "copied from".
            if (account.Transactions > 0) covered.Add(Count(account.Transactions, "transaction", "transactions"));
            if (account.Balances > 0) covered.Add(Count(account.Balances, "recorded balance", "recorded balances"));
            var content = covered.Count == 0 ? "with nothing recorded in it" : $"with {string.Join(" and ", covered)}, all dated on or before {SetAsideDay(through)},";
            var sentence = new StringBuilder()
                .Append("BrimeMex Money: an account set aside from your phone\r\n\r\n").Append(System.Globalization.CultureInfo.InvariantCulture, $"This file holds the account \"{account.Name}\" {content} copied from BrimeMex Money on your phone.\r\n\r\n")
                .Append("BrimeMex removes the account and these items from the phone when you confirm there that this file is saved; it can't check the file itself. Phone backups made before then still include them.\r\n\r\n")
                .Append("The .csv files are CSV files: plain-text tables that spreadsheet apps such as Excel or Numbers can open. accounts.csv holds the account itself");
            if (account.Transactions > 0) sentence.Append(", and transactions.csv its transactions");
            // The punctuation depends on the transactions clause: if both kinds exist, balances
            // start a new sentence; if only balances exist, they join the accounts.csv sentence
            // with ", and".
            if (account.Balances > 0) sentence.Append(account.Transactions > 0 ? ". account_balances.csv holds its recorded balances" : ", and account_balances.csv its recorded balances");
            sentence.Append('.');
            if (account.Categories) sentence.Append(" categories.csv names the categories these transactions use.");
            // ClosesThrough is a date string, so it is parsed before being written in long form.
            if (account.ClosesThrough is not null) sentence.Append(" On the phone, tax-year and monthly summaries that include dates on or before ").Append(SetAsideDay(ParseLocalDate(account.ClosesThrough))).Append(" are no longer shown, because they would leave these transactions out.");
            return sentence.Append("\r\n").ToString();
        }
        // Any kind not listed, not only "balances", falls through to the recorded-balance wording.
        // The extra balances sentence below is added only when kind is exactly "balances".
        var (item, items, csv) = kind switch
        {
            "notes" => ("note", "notes", "notes.csv"),
            "mileage" => ("mileage trip", "mileage trips", "business-mileage.csv"),
            "receipts" => ("receipt", "receipts", "receipt-evidence.csv"),
            "transactions" => ("transaction", "transactions", "transactions.csv"),
            _ => ("recorded balance", "recorded balances", "account_balances.csv"),
        };
        var text = new StringBuilder()
            .Append("BrimeMex Money: items set aside from your phone\r\n\r\n")
            .Append(System.Globalization.CultureInfo.InvariantCulture, $"This file holds {count} {(count == 1 ? item : items)} dated on or before {SetAsideDay(through)}, ")
            .Append("copied from BrimeMex Money on your phone.\r\n\r\n")
            .Append("BrimeMex removes these items from the phone when you confirm there that this file is saved; it can't check the file itself. Phone backups made before then still include them.\r\n\r\n")
            .Append(System.Globalization.CultureInfo.InvariantCulture, $"{csv} is a CSV file, a plain-text table that spreadsheet apps such as Excel or Numbers can open.");
        if (kind == "receipts") text.Append(" The receipt-evidence folder holds the photo or PDF attached to each receipt that has one, named by its receipt number.");
        if (kind == "transactions") text.Append(" accounts.csv and categories.csv name the accounts and categories these rows refer to. Balances you recorded stay as you entered them. On the phone, tax-year and monthly summaries for the period these transactions cover are no longer available.");
        if (kind == "balances") text.Append(" accounts.csv names the account these balances belong to.");
        return text.Append("\r\n").ToString();
    }
    /// <summary>
    /// Recovery runs before the read, so the snapshot reflects any write that was journaled but
    /// interrupted. The lease and state machine are released in reverse order when the method
    /// returns.
    /// </summary>
    public PhoneTaxContextView LoadPhoneTaxContext(Guid householdId)
    {
        using var _ = AcquireDataWriteLease();
        using var __ = EnterPhoneJournalStateMachine();
        RequirePhoneRecoveryFlatFileHost();
        RequireLocalRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        SettlePhonePreparationDependencies(householdId);
        return PhoneTaxContextSnapshot(householdId);
    }
    public PhoneTaxContextView ApplyPhoneTaxContext(PhoneTaxContextCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Identity and input checks run before any lock is taken, so malformed requests fail
        // without touching the journal.
        if (command.HouseholdId == Guid.Empty || command.RequestId == Guid.Empty || !IsLocalHash(command.ExpectedRevision))
            throw new ArgumentException("Invalid tax-context request identity.");
        var inputs = NormalizePhoneTaxContext(command.HouseholdType, command.AnnualHouseholdIncome, command.StateCode);
        // The fingerprint covers the whole serialized command under a versioned prefix. A repeated
        // request ID counts as a retry only when every field matches.
        var fingerprint = LocalRecordHash("phone-tax-context-command-v1:" +
            JsonSerializer.Serialize(command, PhoneTaxContextJsonContext.Default.PhoneTaxContextCommand));
        using var _ = AcquireDataWriteLease();
        using var __ = EnterPhoneJournalStateMachine();
        RequirePhoneRecoveryFlatFileHost();
        RequireLocalRecords(command.HouseholdId);
        var journal = ReadLocalRecordJournal(command.HouseholdId);
        // The reuse check runs against the journal as read, before recovery, so a mismatched reuse
        // throws before any pending intent is replayed.
        var retry = journal.Receipts.SingleOrDefault(r => r.RequestId == command.RequestId);
        if (retry is not null && retry.Fingerprint != fingerprint) throw new InvalidOperationException("Request ID was reused with different content.");
        journal = RecoverLocalRecordIntent(journal);
        SettlePhonePreparationDependencies(command.HouseholdId);
        // A matching retry returns the current snapshot without the revision check, so repeating
        // an already applied request succeeds even if the data has moved on since.
        if (retry is not null) return PhoneTaxContextSnapshot(command.HouseholdId);
        // Optimistic concurrency: the client revision is derived from the journal and the current
        // base revision, and it must equal what the caller last loaded.
        var baseRevision = LocalRecordsRevision(command.HouseholdId, null, null);
        if (LocalRecordsClientRevision(journal, baseRevision) != command.ExpectedRevision)
            throw new InvalidOperationException("Tax context changed. Reload before saving.");
        // ComposePhoneTaxContext parses the stored text first, so a stored file that is malformed
        // or unsupported makes the save throw instead of being overwritten.
        var stored = ReadLocalRecordFile(PhoneTaxContextFile);
        var content = ComposePhoneTaxContext(stored, inputs);
        // The intent carries the base revision, the target revision of the new content, and the
        // full new file text, so recovery can apply it later without the command.
        var intent = new LocalRecordIntent(baseRevision,
            LocalRecordsRevision(command.HouseholdId, PhoneTaxContextFile, content),
            PhoneTaxContextFile, content, null);
        // The receipt goes into the journal before the save, so a retry after an interruption
        // finds it by request ID. The saved journal then goes through the same recovery step that
        // loading uses.
        journal.Receipts.Add(new LocalRecordReceipt(command.RequestId, fingerprint, intent));
        RecoverLocalRecordIntent(SaveLocalRecordJournal(journal));
        return PhoneTaxContextSnapshot(command.HouseholdId);
    }
    PhoneTaxContextView PhoneTaxContextSnapshot(Guid householdId)
    {
        // The view reports only whether each value is nonblank, not the values themselves; an
        // empty file yields three false flags.
        var values = PhoneTaxContextValues(ParsePhoneTaxContextText(ReadLocalRecordFile(PhoneTaxContextFile)));
        return new PhoneTaxContextView(
            householdId,
            LocalRecordsClientRevision(householdId),
            LoadAccountantTaxContext(),
            !string.IsNullOrWhiteSpace(values[0]),
            !string.IsNullOrWhiteSpace(values[1]),
            !string.IsNullOrWhiteSpace(values[2]));
    }
    static string[] NormalizePhoneTaxContext(string? household, decimal? income, string? state)
    {
        // Length limits are checked before trimming, so surrounding whitespace counts toward the
        // 16 and 8 character caps.
        if (household is null || state is null || household.Length > 16 || state.Length > 8 ||
            household.Any(char.IsControl) || state.Any(char.IsControl))
            throw new ArgumentException("Invalid household tax assumptions.");
        household = household.Trim().ToLowerInvariant();
        state = state.Trim().ToUpperInvariant();
        // Because && binds tighter than ||, the state lookup runs only for a nonblank state. An
        // empty household or state is allowed and means unset.
        if ((household is not ("" or "joint" or "single")) || state.Length > 0 && StateTaxData.Find(state) is null ||
            income is < 0 or > 999_999_999_999.99m)
            throw new ArgumentException("Choose supported household/state assumptions and a nonnegative income in dollars and cents.");
        // Income must already have at most two decimal places: 1234.567 is rejected, while 1234.50
        // is kept and formatted as "1234.5".
        if (income is not null && decimal.Round(income.Value, 2) != income.Value)
            throw new ArgumentException("Choose supported household/state assumptions and a nonnegative income in dollars and cents.");
        // Returns values in household, income, state order; a null income becomes an empty string.
        return [household, income?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "", state];
    }
    static TaxTable ParsePhoneTaxContextText(string text)
    {
        // The cap is on UTF-8 bytes, not characters, so non-ASCII text reaches the limit sooner.
        if (Encoding.UTF8.GetByteCount(text) > PhoneTaxContextLimit)
            throw new InvalidDataException("Tax context exceeds the phone limit.");
        var rows = new List<TaxCell[]>();
        var i = text.StartsWith('\uFEFF') ? 1 : 0;
        while (i < text.Length)
        {
            // Blank lines produce no row at all.
            if (text[i] is '\n' or '\r')
            {
                SkipTaxNewline(text, ref i);
                continue;
            }
            // Comment rows may only precede the header; the canonical check below skips the
            // same leading comment lines.
            var lookahead = i;
            while (lookahead < text.Length && text[lookahead] == ' ')
                lookahead++;
            // A '#' line is a comment only before the header row; after it, such a line is parsed
            // as data.
            if (rows.Count == 0 && lookahead < text.Length && text[lookahead] == '#')
            {
                while (i < text.Length && text[i] is not '\n' and not '\r') i++;
                continue;
            }
            var row = new List<TaxCell>();
            while (true)
            {
                // The cell span starts before leading spaces and, for quoted fields, includes the
                // quotes. ComposePhoneTaxContext replaces that whole span.
                var fieldStart = i;
                while (i < text.Length && text[i] == ' ') i++;
                string value;
                if (i < text.Length && text[i] == '"')
                {
                    i++;
                    var builder = new StringBuilder();
                    bool closed = false;
                    while (i < text.Length)
                    {
                        // A doubled quote inside a quoted field stands for one quote; commas and
                        // line breaks inside quotes are kept in the value.
                        var c = text[i++];
                        if (c != '"') builder.Append(c);
                        else if (i < text.Length && text[i] == '"') { builder.Append('"'); i++; }
                        else { closed = true; break; }
                    }
                    if (!closed) throw new InvalidDataException("Tax context has an unterminated quoted field.");
                    while (i < text.Length && text[i] == ' ') i++;
                    // After a closing quote only spaces may come before the comma or line end, so
                    // text like "a"b is rejected.
                    if (i < text.Length && text[i] is not '\n' and not '\r' and not ',')
                        throw new InvalidDataException("Tax context has malformed quoting.");
                    value = builder.ToString();
                }
                else
                {
                    while (i < text.Length && text[i] is not '\n' and not '\r' and not ',')
                    {
                        // A bare quote inside an unquoted field is rejected rather than taken
                        // literally.
                        if (text[i] == '"') throw new InvalidDataException("Tax context has malformed quoting.");
                        i++;
                    }
                    // Only spaces are trimmed from unquoted values; tabs stay in the value.
                    value = text[fieldStart..i].Trim(' ');
                }
                // End stops at the comma or line break, so the separator is never part of the
                // cell.
                row.Add(new TaxCell(fieldStart, i, value));
                if (row.Count > 64) throw new InvalidDataException("Too many tax-context columns.");
                if (i >= text.Length || text[i] != ',') break;
                i++;
            }
            rows.Add(row.ToArray());
            // The limit of 1025 rows allows the header plus 1024 settings.
            if (rows.Count > 1025)
                throw new InvalidDataException("Too many tax-context settings.");
            SkipTaxNewline(text, ref i);
        }
        // A file with no rows, for example only comments, returns -1 column indexes.
        // PhoneTaxContextValues skips the header and finds no rows, so it never uses them;
        // ComposePhoneTaxContext adds a header first.
        if (rows.Count == 0) return new TaxTable(rows, -1, -1);
        var header = rows[0].Select(c => c.Value).ToArray();
        var key = Array.FindIndex(header, h => h.Equals("Key", StringComparison.OrdinalIgnoreCase));
        var value2 = Array.FindIndex(header, h => h.Equals("Value", StringComparison.OrdinalIgnoreCase));
        // The header needs both Key and Value (matched without regard to case), no blank names,
        // and no duplicate names ignoring case.
        if (key < 0 || value2 < 0 || header.Any(string.IsNullOrWhiteSpace) ||
            header.Distinct(StringComparer.OrdinalIgnoreCase).Count() != header.Length)
            throw new InvalidDataException("Tax context has ambiguous or missing headers.");
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every data row must match the header width and have a nonblank key of at most 100
        // characters with no control characters, unique ignoring case.
        foreach (var r in rows.Skip(1))
            if (r.Length != header.Length || string.IsNullOrWhiteSpace(r[key].Value) ||
                r[key].Value.Length > 100 || r[key].Value.Any(char.IsControl) || !keys.Add(r[key].Value))
                throw new InvalidDataException("Tax context has incomplete or duplicate settings.");
        // Cross-check: drop the leading comment lines, reparse with OwnedCsvReader, and require
        // the same headers, row count, and field values after line endings are normalized. Any
        // disagreement between the two readers is rejected.
        var sourceLines = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var index = 0;
        while (index < sourceLines.Length && sourceLines[index].TrimStart().StartsWith('#')) index++;
        var table = OwnedCsvReader.Parse(string.Join('\n', sourceLines.Skip(index)), false);
        if (!table.Headers.SequenceEqual(header) || table.Rows.Count != rows.Count - 1 ||
            table.Rows.Where((row, index) =>
                row.FieldCount != rows[index + 1].Length ||
                Enumerable.Range(0, row.FieldCount).Any(column =>
                    row.GetField(column) != rows[index + 1][column].Value.Replace("\r\n", "\n").Replace('\r', '\n'))).Any())
            throw new InvalidDataException("Tax context does not have an unambiguous canonical interpretation.");
        var parsed = new TaxTable(rows, key, value2);
        var values = PhoneTaxContextValues(parsed);
        decimal? incomeValue = null;
        if (!string.IsNullOrWhiteSpace(values[1]))
        {
            // Stored income may contain "$", commas, or "~"; for example "$1,234.50" parses as
            // 1234.50 before it is validated.
            if (!decimal.TryParse(values[1].Replace("$", "").Replace(",", "").Replace("~", "").Trim(),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedIncome))
                throw new InvalidDataException("Household income is malformed.");
            incomeValue = parsedIncome;
        }
        // Stored values pass the same checks as new input, but failures surface as
        // InvalidDataException.
        try { NormalizePhoneTaxContext(values[0], incomeValue, values[2]); }
        catch (ArgumentException ex) { throw new InvalidDataException("Stored household assumptions are unsupported.", ex); }
        return parsed;
    }
    static void SkipTaxNewline(string text, ref int p)
    {
        // Treats "\r\n", a lone "\r", or a lone "\n" as one line break and does nothing at the end
        // of the text.
        if (p < text.Length && text[p] == '\r') { p++; if (p < text.Length && text[p] == '\n') p++; }
        else if (p < text.Length && text[p] == '\n') p++;
    }
    /// <summary>
    /// SingleOrDefault cannot throw here because parsing already rejects duplicate keys; a missing
    /// key gives an empty string.
    /// </summary>
    static string[] PhoneTaxContextValues(TaxTable table) =>
        PhoneTaxContextKeys.Select(k => table.Rows.Skip(1).SingleOrDefault(r => r[table.KeyIndex].Value.Equals(k, StringComparison.OrdinalIgnoreCase))?[table.ValueIndex].Value ?? "").ToArray();
    static string ComposePhoneTaxContext(string text, string[] values)
    {
        // An empty source gets a header row first, after a line break if the text lacks one.
        var table = ParsePhoneTaxContextText(text);
        if (table.Rows.Count == 0)
        {
            // With no rows, a Key,Value,Notes header is appended after any comment lines, and the
            // text is reparsed to get cell positions.
            if (text.Length > 0 && text[^1] is not '\n' and not '\r') text += "\n";
            text += "Key,Value,Notes\n";
            table = ParsePhoneTaxContextText(text);
        }
        var replacements = new List<(TaxCell Cell, string Value)>();
        var appended = new List<string>();
        for (var i = 0; i < PhoneTaxContextKeys.Length; i++)
        {
            var existing = table.Rows.Skip(1)
                .SingleOrDefault(r => r[table.KeyIndex].Value.Equals(PhoneTaxContextKeys[i], StringComparison.OrdinalIgnoreCase));
            // An existing row keeps its other columns, spacing, and comments; only its value cell
            // is replaced, escaped by CsvEscape.
            if (existing is not null) replacements.Add((existing[table.ValueIndex], CsvEscape(values[i])));
            else
            {
                // A missing key becomes a new row as wide as the header, with every column other
                // than key and value left blank.
                var fields = Enumerable.Repeat("", table.Rows[0].Length).ToArray();
                fields[table.KeyIndex] = PhoneTaxContextKeys[i]; fields[table.ValueIndex] = values[i];
                appended.Add(string.Join(',', fields.Select(CsvEscape)));
            }
        }
        var builder = new StringBuilder(text);
        // Edits run from the highest offset down, so replacing a later cell never shifts the start
        // of an earlier one.
        foreach (var replacement in replacements.OrderByDescending(r => r.Cell.Start))
        {
            builder.Remove(replacement.Cell.Start, replacement.Cell.End - replacement.Cell.Start);
            builder.Insert(replacement.Cell.Start, replacement.Value);
        }
        if (appended.Count > 0)
        {
            // A newline is added first so appended rows never join the last existing line.
            if (builder.Length > 0 && builder[^1] is not '\n' and not '\r') builder.Append('\n');
            foreach (var row in appended) builder.Append(row).Append('\n');
        }
        var result = builder.ToString();
        // The composed text is reparsed so that a result breaking any parse rule, such as the byte
        // limit, throws before it is journaled.
        _ = ParsePhoneTaxContextText(result);
        return result;
    }
}
