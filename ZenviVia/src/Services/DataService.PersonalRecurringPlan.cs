/*
 * Keeps two CSV-backed data sets: payee rename rules and the personal recurring plan. Rename rules
 * are cached under the data file's last-write stamp and matched as case-insensitive substrings,
 * longest pattern first. Edits rewrite the whole rename file under the data write lock, then clear
 * the rename and transaction caches. Recurring-plan callers get a SHA-256 version of the raw file
 * text and must send it back, so any edit made in between is rejected. Saves and removals splice
 * only one record's text span, leaving comments, blank lines and other rows byte-for-byte intact.
 * The remaining helpers build null-free copies of personal entities and expose the personal SQLite
 * path and migration.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    public List<PayeeRename> LoadPayeeRenames()
    {
        // The last-write stamp is the cache key, so an outside edit to the CSV changes the stamp
        // and forces a re-read on the next call.
        var stamp = DataFileLastWrite("payee-renames.csv");
        if (_renameCache.TryGet(stamp, out var cached)) return cached;
        // The generation is taken before the file is read and passed to Publish together with the
        // stamp used for the lookup.
        var generation = _renameCache.BeginLoad();
        var rows = ReadCsv("payee-renames.csv");
        var renames = new List<PayeeRename>();
        foreach (var r in rows)
        {
            var pattern = r.GetValueOrDefault("Pattern", "");
            var display = r.GetValueOrDefault("DisplayName", "");
            // Rows without a pattern or a display name are dropped. Bad counts become 0 and blank
            // or unparsable dates become DateTime.MinValue, which the writer turns back into
            // blanks.
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(display)) continue;
            renames.Add(new PayeeRename
            {
                Pattern = pattern,
                DisplayName = display,
                UsageCount = int.TryParse(r.GetValueOrDefault("UsageCount", "0"), out var u) ? u : 0,
                LastSeen = ParseDate(r.GetValueOrDefault("LastSeen", "")) ?? DateTime.MinValue,
                CreatedAt = ParseDate(r.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue,
            });
        }
        _renameCache.Publish(generation, renames, stamp);
        return renames;
    }

    public string? ApplyPayeeRenames(string? rawPayee)
    {
        // Null and empty payees are returned unchanged, with no file access.
        if (string.IsNullOrEmpty(rawPayee)) return rawPayee;
        var renames = LoadPayeeRenames();
        if (renames.Count == 0) return rawPayee;
        // Match longest patterns first so a more specific override wins over
        // a generic prefix (e.g. "Apple.com/Bill" beats a generic "Apple").
        foreach (var r in renames.OrderByDescending(r => r.Pattern.Length))
        {
            if (rawPayee.Contains(r.Pattern, StringComparison.OrdinalIgnoreCase))
                return r.DisplayName;
        }
        return rawPayee;
    }

    public bool UpsertPayeeRename(string pattern, string displayName)
    {
        // Loading, editing and rewriting happen inside one lock, so two concurrent upserts cannot
        // both work from the same old list.
        return WithDataWriteLock(() =>
        {
            pattern = (pattern ?? "").Trim();
            displayName = (displayName ?? "").Trim();
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(displayName)) return false;
            // True is returned only when a new rule is added. Blank or oversized input and updates
            // to an existing rule both return false.
            if (pattern.Length > 200 || displayName.Length > 100) return false;
            var renames = LoadPayeeRenames();
            var now = DateTime.UtcNow.Date;
            // An existing rule is found case-insensitively and keeps its stored pattern spelling.
            // Only its display name and last-seen date change, and its usage count stays as it
            // was.
            var existing = renames.FirstOrDefault(r => string.Equals(r.Pattern, pattern, StringComparison.OrdinalIgnoreCase));
            bool isNew;
            if (existing != null)
            {
                existing.DisplayName = displayName;
                existing.LastSeen = now;
                isNew = false;
            }
            else
            {
                renames.Add(new PayeeRename { Pattern = pattern, DisplayName = displayName, UsageCount = 0, LastSeen = now, CreatedAt = now });
                isNew = true;
            }
            WritePayeeRenames("payee-renames.csv", renames);
            _renameCache.Invalidate();
            _txCache.Invalidate();
            return isNew;
        });
    }

    public bool DeletePayeeRename(string pattern)
    {
        return WithDataWriteLock(() =>
        {
            pattern = (pattern ?? "").Trim();
            if (string.IsNullOrEmpty(pattern)) return false;
            var renames = LoadPayeeRenames();
            var before = renames.Count;
            // Every rule whose pattern matches case-insensitively is removed, including duplicates
            // read from the file.
            renames = renames.Where(r => !string.Equals(r.Pattern, pattern, StringComparison.OrdinalIgnoreCase)).ToList();
            // When nothing matched, the method returns false without rewriting the file or
            // clearing any cache.
            if (renames.Count == before) return false;
            WritePayeeRenames("payee-renames.csv", renames);
            _renameCache.Invalidate();
            _txCache.Invalidate();
            return true;
        });
    }

    private void WritePayeeRenames(string fileName, IEnumerable<PayeeRename> renames)
    {
        var columns = new[] { "Pattern", "DisplayName", "UsageCount", "LastSeen", "CreatedAt" };
        var sb = new StringWriter();
        sb.WriteLine(string.Join(",", columns));
        // Rules are written with the most-used first, and ties are broken by ordinal pattern
        // order. Because the load keeps this order, it also settles which of two equal-length
        // patterns wins in ApplyPayeeRenames.
        foreach (var r in renames
            .OrderByDescending(x => x.UsageCount)
            .ThenBy(x => x.Pattern, StringComparer.Ordinal))
        {
            WriteCsvRow(sb, new[]
            {
                r.Pattern,
                r.DisplayName,
                r.UsageCount.ToString(CultureInfo.InvariantCulture),
                r.LastSeen == DateTime.MinValue ? "" : r.LastSeen.ToString("yyyy-MM-dd"),
                r.CreatedAt == DateTime.MinValue ? "" : r.CreatedAt.ToString("yyyy-MM-dd"),
            });
        }
        WriteDataText(fileName, sb.ToString());
    }

    public PersonalRecurringPlan GetPersonalRecurringPlan()
    {
        var text = ReadDataText(PersonalRecurringFile);
        var document = ReadPersonalRecurringDocument(text);
        // Each row keeps its index among all data rows, business rows included, before the filter
        // runs. That index is the one SavePersonalRecurring and RemovePersonalRecurring expect.
        return new(RecurringVersion(text), document.Rows
            .Select((row, index) => (Row: row, Index: index))
            .Where(x => !RecurringRowIsBusinessOwned(x.Row.GetValueOrDefault("Owner")))
            .Select(x => new PersonalRecurringRow(x.Index, RecurringInput(x.Row), ParseMoney(x.Row.GetValueOrDefault("Monthly Equivalent")))).ToList());
    }

    public decimal SavePersonalRecurring(string version, int? index, PersonalRecurringInput input)
    {
        return WithDataWriteLock(() => {
            if (IsRequestScopedToPartner) throw new InvalidOperationException("Only the household holder can change this plan.");
            // The version is a hash of the whole file text, so any change since the plan was read,
            // even whitespace, raises a conflict and nothing is written.
            var text = ReadDataText(PersonalRecurringFile); if (version != RecurringVersion(text)) throw new PersonalRecurringConflictException();
            var document = ReadPersonalRecurringDocument(text);
            var original = index == null ? null : PersonalRecurringTarget(document.Rows, index.Value);
            ValidatePersonalRecurring(input, original);
            // An edit starts from a copy of the original row, so columns the form does not know
            // about are written back unchanged.
            var row = original == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(original, StringComparer.OrdinalIgnoreCase);
            var before = original == null ? null : RecurringInput(original);
            // When neither amount nor frequency changed, the stored Amount and Monthly Equivalent
            // texts are kept verbatim and the monthly value is re-parsed, not recomputed. original
            // is non-null here because a new row always counts as changed.
            var amountChanged = before == null || before.Amount != input.Amount || before.Frequency != input.Frequency;
            // Rounding is away from zero to cents; for example, a monthly equivalent of 33.335
            // becomes 33.34.
            var monthly = amountChanged ? Math.Round(RecurrenceFrequency.MonthlyEquivalent(input.Amount, input.Frequency), 2, MidpointRounding.AwayFromZero) : ParseMoney(original!.GetValueOrDefault("Monthly Equivalent"));
            row["Item"] = input.Item.Trim();
            row["Type"] = input.Type;
            row["Category"] = input.Category.Trim();
            row["Owner"] = input.Owner.Trim();
            row["Amount"] = amountChanged ? input.Amount.ToString("0.00", CultureInfo.InvariantCulture) : original!["Amount"];
            row["Frequency"] = input.Frequency;
            row["Monthly Equivalent"] = amountChanged ? monthly.ToString("0.00", CultureInfo.InvariantCulture) : original!["Monthly Equivalent"];
            // The due cell is rewritten only on a new row or a real change, so an unchanged
            // imported spelling survives the save.
            if (before == null || input.DayDate != before.DayDate) row["Day / Date"] = input.DayDate.Trim();
            row["Customer / Vendor"] = input.Vendor.Trim();
            row["Account / Source"] = input.Account.Trim();
            row["Status"] = input.Status;
            row["Notes"] = input.Notes.Trim();
            // When the due day changes, other due-column aliases are blanked. Otherwise
            // RecurringInput could still pick a stale date from one of them ahead of the new
            // value.
            if (before != null && before.DayDate != input.DayDate)
                foreach (var alias in RecurringDueAliases.Where(a => !string.Equals(a, "Day / Date", StringComparison.OrdinalIgnoreCase) && row.ContainsKey(a))) row[alias] = "";
            // The record is built in the file's own header order, and columns the row lacks become
            // empty cells.
            var replacement = string.Join(",", document.Headers.Select(h => CsvEscape(row.GetValueOrDefault(h, ""))));
            // An append to an empty file writes the default header first. Otherwise trailing line
            // breaks are trimmed so the new row follows exactly one newline. An edit replaces only
            // the target record's span.
            WriteDataText(PersonalRecurringFile, index == null ? (text.Length == 0 ? string.Join(",", PersonalRecurringColumns) + "\n" : text.TrimEnd('\r', '\n') + "\n") + replacement + "\n" : ReplaceRecurringRecord(text, document.Records[index.Value], replacement));
            return monthly;
        });
    }

    public void RemovePersonalRecurring(string version, int index)
    {
        WithDataWriteLock(() => {
            if (IsRequestScopedToPartner) throw new InvalidOperationException("Only the household holder can change this plan.");
            var text = ReadDataText(PersonalRecurringFile); if (version != RecurringVersion(text)) throw new PersonalRecurringConflictException();
            // PersonalRecurringTarget is called only for its checks: it throws for an out-of-range
            // index or a business-owned row before anything is written.
            var document = ReadPersonalRecurringDocument(text); PersonalRecurringTarget(document.Rows, index);
            // Replacing the record with an empty string leaves its line terminator behind. The
            // resulting blank line is skipped the next time the file is read, so indices stay
            // consistent.
            WriteDataText(PersonalRecurringFile, ReplaceRecurringRecord(text, document.Records[index], ""));
        });
    }

    private static Dictionary<string, string> PersonalRecurringTarget(List<Dictionary<string, string>> rows, int index)
    {
        // Business-owned rows are rejected here even when the index is valid, so this page cannot
        // edit or remove them.
        if (index < 0 || index >= rows.Count || RecurringRowIsBusinessOwned(rows[index].GetValueOrDefault("Owner"))) throw new ArgumentException("Choose a personal plan item. Business items are edited on the Business page.");
        return rows[index];
    }

    private PersonalRecurringInput RecurringInput(Dictionary<string, string> r) => new()
    {
        Item = r.GetValueOrDefault("Item", ""), Type = r.GetValueOrDefault("Type", ""), Category = r.GetValueOrDefault("Category", ""), Owner = r.GetValueOrDefault("Owner", ""),
        Amount = ParseMoney(r.GetValueOrDefault("Amount")), Frequency = r.GetValueOrDefault("Frequency", ""),
        // The due day may sit under several column labels; take the first that parses as a date.
        DayDate = RecurringDueAliases.Select(a => r.GetValueOrDefault(a, "")).FirstOrDefault(v => ParseDate(v) != null) ?? r.GetValueOrDefault("Day / Date", ""), Vendor = r.GetValueOrDefault("Customer / Vendor", ""),
        Account = r.GetValueOrDefault("Account / Source", ""), Status = r.GetValueOrDefault("Status", ""), Notes = r.GetValueOrDefault("Notes", "")
    };

    private void ValidatePersonalRecurring(PersonalRecurringInput input, Dictionary<string, string>? original)
    {
        // Null text fields are turned into empty strings first, so the length and character checks
        // below never see null.
        input.Category ??= ""; input.Owner ??= ""; input.DayDate ??= ""; input.Vendor ??= ""; input.Account ??= ""; input.Notes ??= "";
        input.Frequency ??= ""; input.Status ??= "";
        var before = original == null ? null : RecurringInput(original);
        if (before != null)
        {
            // Preserve pre-existing imported tokens, including blank cells, while still validating a genuine edit.
            if (string.Equals(input.Type, before.Type, StringComparison.OrdinalIgnoreCase)) input.Type = before.Type;
            if (string.Equals(input.Frequency, before.Frequency, StringComparison.OrdinalIgnoreCase)) input.Frequency = before.Frequency;
            if (string.Equals(input.Status, before.Status, StringComparison.OrdinalIgnoreCase)) input.Status = before.Status;
        }
        if (string.IsNullOrWhiteSpace(input.Item) || input.Item.Length > 200 || input.Item.Contains('\0')) throw new ArgumentException("Enter an item name of 200 characters or fewer without invalid characters.");
        // The amount must already have at most two decimals: 12.345 rounds to 12.34, which does
        // not equal the input, so it is rejected.
        if (input.Amount <= 0 || input.Amount > 1_000_000_000 || decimal.Round(input.Amount, 2) != input.Amount) throw new ArgumentException("Enter an amount greater than zero, up to 1,000,000,000, with no more than two decimal places.");
        if (input.Type != before?.Type && input.Type != "Income" && !RecurringRowIsPlannedOutflow(input.Type)) throw new ArgumentException("Choose a personal plan type.");
        // A frequency that does not normalize is tolerated only when both frequency and amount are
        // unchanged, so the monthly equivalent never has to be recomputed from it.
        if (RecurrenceFrequency.Normalize(input.Frequency) == null && (before == null || input.Frequency != before.Frequency || input.Amount != before.Amount)) throw new ArgumentException("Choose a repeat interval before changing the amount.");
        if (RecurringRowIsBusinessOwned(input.Owner)) throw new ArgumentException("Business items belong on Business → Recurring P&L.");
        if (input.Status is not ("Active" or "Paused" or "Cancelled" or "Excluded") && input.Status != before?.Status) throw new ArgumentException("Choose Active, Paused, Cancelled, or Excluded.");
        // The due value is checked only when it or the frequency changed, so an old imported value
        // the current rules would reject can stay as it is.
        if (input.DayDate != before?.DayDate || input.Frequency != before?.Frequency)
        {
            if (!string.IsNullOrWhiteSpace(input.DayDate))
            {
                var dayOrDate = input.DayDate.Trim();
                var dayNumber = int.TryParse(dayOrDate, out var n) && n is >= 1 and <= 31 || dayOrDate.Equals("last", StringComparison.OrdinalIgnoreCase);
                // A full date is accepted for any frequency but must fall in years 1900 to 2200. A
                // day number from 1 to 31, or "last", is accepted only when the frequency
                // normalizes to Monthly; for example, "31" on a weekly item throws.
                if (!(DateTime.TryParseExact(dayOrDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) && parsedDate.Year is >= 1900 and <= 2200) && !(RecurrenceFrequency.Normalize(input.Frequency) == "Monthly" && dayNumber)) throw new ArgumentException("Use a full date (YYYY-MM-DD), or for monthly items a day from 1 to 31 or 'last'. Leave it blank if unknown.");
                // Monthly day numbers are stored in canonical form, so "05" is saved as "5".
                if (RecurrenceFrequency.Normalize(input.Frequency) == "Monthly" && int.TryParse(dayOrDate, out var normalizedDay)) input.DayDate = normalizedDay.ToString(CultureInfo.InvariantCulture);
            }
        }
        foreach (var text in new[] { input.Category, input.Owner, input.DayDate, input.Vendor, input.Account, input.Notes }) if (text.Length > 4000 || text.Contains('\0')) throw new ArgumentException("Keep each detail under 4,000 characters and remove invalid characters.");
    }
    private static string RecurringVersion(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// The record span excludes its line terminator, so replacing it keeps the surrounding line
    /// breaks.
    /// </summary>
    private static string ReplaceRecurringRecord(string text, (int Start, int Length) record, string replacement) => text[..record.Start] + replacement + text[(record.Start + record.Length)..];
    private static RecurringDocument ReadPersonalRecurringDocument(string text)
    {
        // An empty file is treated as just the default header with no rows, so the first save can
        // append to it.
        if (text.Length == 0) return new(PersonalRecurringColumns, new(), new());
        // A leading byte-order mark is skipped, so it is never part of the header record's span.
        var records = new List<(int Start, int Length)>(); var bom = text[0] == '\uFEFF' ? 1 : 0; var afterHeader = false;
        for (var position = bom; position < text.Length;)
        {
            var start = position;
            // Lines starting with '#' (after spaces or tabs) are treated as comments only before
            // the header. They are skipped without adding a record.
            if (!afterHeader && text[position..].TrimStart(' ', '\t').StartsWith('#')) { while (position < text.Length && text[position] is not ('\n' or '\r')) position++; }
            else
            {
                // A line that starts with a terminator is blank and produces no record.
                if (text[position] is not ('\n' or '\r'))
                {
                    bool inQuotes = false, closedQuote = false, fieldStart = true;
                    for (; position < text.Length; position++)
                    {
                        var ch = text[position];
                        // Inside quotes, line breaks belong to the field, and a doubled quote is
                        // an escaped quote that does not end the field.
                        if (inQuotes) { if (ch == '"') { if (position + 1 < text.Length && text[position + 1] == '"') position++; else { inQuotes = false; closedQuote = true; } } continue; }
                        if (ch is '\n' or '\r') break;
                        if (ch == ',') { closedQuote = false; fieldStart = true; continue; }
                        if (ch == ' ') continue; // Spaces between fields are allowed.
                        // A quote opens a field only at the start of that field; leading spaces
                        // are allowed because they do not clear fieldStart.
                        if (ch == '"' && fieldStart && !closedQuote) { inQuotes = true; fieldStart = false; continue; }
                        // Any text after a closing quote other than spaces or a comma, or a quote
                        // in the middle of an unquoted field, stops the read before any write can
                        // happen.
                        if (closedQuote || ch == '"') throw new ArgumentException("The recurring file has malformed quoting. Restore a valid copy before editing; nothing was changed.");
                        fieldStart = false;
                    }
                    if (inQuotes) throw new ArgumentException("The recurring file has an unfinished quoted field. Nothing was changed.");
                    // Each record is stored as its span in the original text, so later edits can
                    // splice it without reformatting the rest of the file.
                    records.Add((start, position - start));
                    afterHeader = true;
                }
            }
            // Consume exactly one physical terminator.
            if (position < text.Length && text[position] == '\r') position++;
            if (position < text.Length && text[position] == '\n') position++;
        }
        if (records.Count == 0) throw new ArgumentException("The recurring file has no column header. Restore a valid copy before editing.");
        // Records are joined with "\n" for parsing, so comment lines, blank lines and original
        // terminators do not reach the parser.
        var parsed = OwnedCsvReader.Parse(string.Join("\n", records.Select(r => text.Substring(r.Start, r.Length))), false);
        // The file is rejected if it has duplicate headers (ignoring case), lacks any required
        // column, or has a row whose field count differs from the header.
        if (parsed.Headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsed.Headers.Count || PersonalRecurringColumns.Any(h => !parsed.Headers.Contains(h)) || parsed.Rows.Any(r => r.FieldCount != parsed.Headers.Count)) throw new ArgumentException("The recurring file has missing or duplicate columns, or an incomplete row. Restore a valid copy before editing; nothing was changed.");
        // The header span is dropped from Records, so Records[i] lines up with Rows[i]. Rows use
        // case-insensitive keys, and missing fields become empty strings.
        return new(parsed.Headers, parsed.Rows.Select(r => parsed.Headers.ToDictionary(h => h, h => r.GetField(h) ?? "", StringComparer.OrdinalIgnoreCase)).ToList(), records.Skip(1).ToList());
    }

    private static bool IsDefaultPersonalSqliteReadFile(string fileName, string defaultFileName)
        => string.Equals(NormalizeDataFileName(fileName), defaultFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each copy helper builds a new object and turns null strings into empty strings, while
    /// non-string values are assigned as they are.
    /// </summary>
    private static Account CopyPersonalAccount(Account a) => new()
    {
        AccountId = a.AccountId, AccountName = a.AccountName ?? "", Institution = a.Institution ?? "", AccountType = a.AccountType ?? "",
        AccountSubtype = a.AccountSubtype ?? "", Owner = a.Owner ?? "", Last4 = a.Last4 ?? "", Apy = a.Apy ?? "",
        OpenedDate = a.OpenedDate, Notes = a.Notes ?? "", Closed = a.Closed, LinkedPartnerId = a.LinkedPartnerId
    };

    private static AccountBalance CopyPersonalAccountBalance(AccountBalance b) => new()
    {
        BalanceId = b.BalanceId, AccountId = b.AccountId, AsOfDate = b.AsOfDate, Balance = b.Balance,
        VestedBalance = b.VestedBalance, LoanOutstanding = b.LoanOutstanding, Source = b.Source ?? "", Notes = b.Notes ?? ""
    };

    private static Category CopyPersonalCategory(Category c) => new()
    {
        CategoryId = c.CategoryId, Name = c.Name ?? "", ParentCategoryId = c.ParentCategoryId, IsIncome = c.IsIncome,
        Color = c.Color ?? "", Icon = c.Icon ?? "", Notes = c.Notes ?? ""
    };

    private static LedgerTransaction CopyPersonalLedgerTransaction(LedgerTransaction t) => new()
    {
        TransactionId = t.TransactionId, Date = t.Date, AccountId = t.AccountId, AccountName = t.AccountName ?? "", Amount = t.Amount,
        Description = t.Description ?? "", Payee = t.Payee ?? "", CategoryId = t.CategoryId, Subcategory = t.Subcategory ?? "", Tags = t.Tags ?? "",
        TransferGroupId = t.TransferGroupId ?? "", Source = t.Source ?? "", Notes = t.Notes ?? "", ExcludedFromBudget = t.ExcludedFromBudget,
        ReportExclusionOverride = t.ReportExclusionOverride, CategorySource = t.CategorySource ?? "", SourceRowIdentity = t.SourceRowIdentity
    };

    private static TransactionSplit CopyPersonalTransactionSplit(TransactionSplit s) => new()
    {
        SplitId = s.SplitId, TransactionId = s.TransactionId, CategoryId = s.CategoryId, Amount = s.Amount,
        Notes = s.Notes ?? "", CreatedAt = s.CreatedAt, IsBusiness = s.IsBusiness
    };

    private static TransactionOverride CopyPersonalTransactionOverride(TransactionOverride o) => new()
    {
        PayeeContains = o.PayeeContains ?? "", OverrideUsage = o.OverrideUsage ?? "", Notes = o.Notes ?? ""
    };

    private static Loan CopyPersonalLoan(Loan l) => new()
    {
        AccountId = l.AccountId, LoanType = l.LoanType ?? "", OriginalPrincipal = l.OriginalPrincipal, Apr = l.Apr,
        OriginationDate = l.OriginationDate, MaturityDate = l.MaturityDate, MonthlyPayment = l.MonthlyPayment, EscrowMonthly = l.EscrowMonthly,
        NextPaymentDate = l.NextPaymentDate, Collateral = l.Collateral ?? "", Notes = l.Notes ?? ""
    };

    private static Holding CopyPersonalHoldingWithLots(Holding h) => new()
    {
        HoldingId = h.HoldingId, AccountId = h.AccountId, Symbol = h.Symbol ?? "", Name = h.Name ?? "", Quantity = h.Quantity,
        CostBasisTotal = h.CostBasisTotal, AsOfDate = h.AsOfDate, Notes = h.Notes ?? "", AssetClass = h.AssetClass ?? "",
        Lots = h.Lots.Select(CopyHoldingLot).ToList(), CurrentPrice = h.CurrentPrice, PriceAsOf = h.PriceAsOf, PriceSource = h.PriceSource ?? ""
    };

    private static SecurityPrice CopyPersonalSecurityPrice(SecurityPrice p) => new()
    {
        Symbol = p.Symbol ?? "", Price = p.Price, LastUpdated = p.LastUpdated, Source = p.Source ?? ""
    };

    private static EquityGrant CopyPersonalEquityGrantWithVests(EquityGrant g)
    {
        // The grant is copied without vests first, then given a new vest list with each vest
        // copied individually.
        var copy = CopyEquityGrantWithoutVests(g);
        copy.Vests = g.Vests.Select(CopyEquityVest).ToList();
        return copy;
    }

    public string PersonalSqlitePath => Path.Combine(DataFolder, PersonalSqliteFileName);

    public PersonalSqliteParityReport MigratePersonalSqliteFromFlatFiles()
        => SyncPersonalSqliteFromFlatFiles("migration");
}
