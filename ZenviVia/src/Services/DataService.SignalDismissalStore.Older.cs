/*
 * Persists and reads several kinds of finance data for DataService: signal dismissals in a JSON
 * file, credit-card balances loaded for debt payoff simulation, account-balance snapshots, and
 * subscriptions held in CSV. Every dismissal record passes through NormalizeSignalDismissal on
 * both load and write, so stored keys are trimmed, capped at 220 characters and defaulted the same
 * way keys are built from live signals. CSV changes run inside WithDataWriteLock, and the
 * subscription helpers call the generic UpdateCsvRows and AppendCsvRow, which take that lock again
 * inside their own calls. Reads such as LoadSubscriptions and GetSimCards go through ReadCsv and
 * then parse and default each row.
 */
using System.Text.Json;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    // ---------------- Signal dismissals ----------------

    private void PruneSignalDismissals(IReadOnlyCollection<string> activeKeys, DateTime today)
    {
        // The gate keeps the load, filter and write as one step against other dismissal code that
        // locks the same object.
        lock (_signalDismissalGate)
        {
            var current = LoadSignalDismissalsCore();
            // A record is kept only if its key is still in activeKeys and it is still in force on
            // today; records for signals that no longer appear are dropped.
            var pruned = current
                .Where(r => activeKeys.Contains(r.DismissalKey))
                .Where(r => IsActiveSignalDismissal(r, today))
                .ToList();

            // Filtering can only remove records, so an equal count means nothing changed and the
            // file is not rewritten.
            if (pruned.Count != current.Count)
                WriteSignalDismissalsCore(pruned);
        }
    }

    private List<SignalDismissalRecord> LoadSignalDismissalsCore()
    {
        // No file means no dismissals; WriteSignalDismissalsCore deletes the file when the set
        // becomes empty.
        if (!DataFileExists(SignalDismissalsFile)) return new List<SignalDismissalRecord>();
        try
        {
            // A JSON literal null deserializes to null, which is treated as an empty list.
            var records = JsonSerializer.Deserialize<List<SignalDismissalRecord>>(ReadDataText(SignalDismissalsFile), SignalDismissalJsonOptions)
                          ?? new List<SignalDismissalRecord>();
            // Records are normalized and blank keys dropped, then one record is kept per key
            // ignoring case, the one with the latest DismissedAt. For example, "Rent:Late"
            // dismissed on the 3rd and "rent:late" snoozed on the 5th collapse to the snoozed one.
            return records
                .Select(NormalizeSignalDismissal)
                .Where(r => !string.IsNullOrWhiteSpace(r.DismissalKey))
                .GroupBy(r => r.DismissalKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(r => r.DismissedAt).First())
                .OrderBy(r => r.DismissalKey, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // Any read or parse failure is treated as having no dismissals instead of raising an
            // error.
            return new List<SignalDismissalRecord>();
        }
    }

    private void WriteSignalDismissalsCore(IEnumerable<SignalDismissalRecord> records)
    {
        // Writing does not deduplicate; duplicate keys written here collapse on the next load.
        var normalized = records.Select(NormalizeSignalDismissal)
                                .Where(r => !string.IsNullOrWhiteSpace(r.DismissalKey))
                                .OrderBy(r => r.DismissalKey, StringComparer.OrdinalIgnoreCase)
                                .ToList();
        // An empty set removes the file rather than writing an empty JSON array.
        if (normalized.Count == 0)
        {
            DeleteDataFile(SignalDismissalsFile);
            return;
        }

        WriteDataText(SignalDismissalsFile, JsonSerializer.Serialize(normalized, SignalDismissalJsonOptions));
    }

    private static SignalDismissalRecord NormalizeSignalDismissal(SignalDismissalRecord record)
    {
        // The 220-character cap is the same one SignalDismissalKey uses, so a stored key and a key
        // computed from a signal compare equal.
        var key = CleanSignalToken(record.DismissalKey, 220);
        var recurrence = CleanSignalToken(record.RecurrenceKey, 220);
        // Recurrence falls back to the key, any scope other than "episode" becomes "condition",
        // any status other than "dismissed" becomes "snoozed", a default DismissedAt becomes
        // today, and times are cut to dates.
        return new SignalDismissalRecord
        {
            DismissalKey = key,
            RecurrenceKey = string.IsNullOrWhiteSpace(recurrence) ? key : recurrence,
            DismissalScope = NormalizeSignalDismissalScope(record.DismissalScope),
            Status = string.Equals(record.Status, "dismissed", StringComparison.OrdinalIgnoreCase) ? "dismissed" : "snoozed",
            DismissedAt = record.DismissedAt == default ? DateTime.Today : record.DismissedAt.Date,
            SnoozeUntil = record.SnoozeUntil?.Date
        };
    }

    /// <summary>
    /// The key is the first non-blank of the signal's DismissalKey, its Id, then Room and Title
    /// joined by a colon; with no key or id, Room "Debt" and Title "Card due" give "Debt:Card due".
    /// </summary>
    private static string SignalDismissalKey(AppSignal signal)
    {
        var key = CleanSignalToken(signal.DismissalKey, 220);
        if (!string.IsNullOrWhiteSpace(key)) return key;
        key = CleanSignalToken(signal.Id, 220);
        if (!string.IsNullOrWhiteSpace(key)) return key;
        return CleanSignalToken(signal.Room + ":" + signal.Title, 220);
    }

    private static string NormalizeSignalDismissalScope(string? scope)
        => string.Equals(scope, "episode", StringComparison.OrdinalIgnoreCase) ? "episode" : "condition";

    /// <summary>
    /// A dismissal lasts until pruned; a snooze is active only while SnoozeUntil is strictly after
    /// today, so a snooze until the 10th has expired on the 10th itself.
    /// </summary>
    private static bool IsActiveSignalDismissal(SignalDismissalRecord record, DateTime today)
    {
        if (string.Equals(record.Status, "dismissed", StringComparison.OrdinalIgnoreCase)) return true;
        return record.SnoozeUntil.HasValue && record.SnoozeUntil.Value.Date > today;
    }

    private static string CleanSignalToken(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var trimmed = value.Trim();
        // The cap is applied after trimming, so a 250-character value keeps its first 220
        // characters.
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    // ---------------- Debt sims ----------------

    public List<SimCard> GetSimCards(string? partnerShortName = null)
    {
        // After EffectivePartner resolves the partner, a non-blank name restricts the rows to that
        // owner plus "Joint" cards, matched without regard to case.
        partnerShortName = EffectivePartner(partnerShortName);
        var rows = ReadCsv("credit-card-tracker.csv");
        var cards = new List<SimCard>();
        foreach (var r in rows)
        {
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var owner = r.GetValueOrDefault("Owner", "");
                if (!string.Equals(owner, partnerShortName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(owner, "Joint", StringComparison.OrdinalIgnoreCase)) continue;
            }
            var balance = ParseMoney(r.GetValueOrDefault("Current Balance"));
            // Cards with zero or negative balance are left out of the simulation.
            if (balance <= 0) continue;
            var btApr = ParsePercentAsFraction(r.GetValueOrDefault("BT APR Current"));
            var purchaseApr = ParsePercentAsFraction(r.GetValueOrDefault("Purchase APR"));
            var postPromoApr = ParsePercentAsFraction(r.GetValueOrDefault("Post-Promo BT APR"));
            var promoEnd = ParseDate(r.GetValueOrDefault("BT Promo Ends"));
            // With a promo end date the BT APR is used even when it is zero, as for a 0% promo;
            // without one, the BT APR is used if positive, otherwise the purchase APR.
            var currentApr = promoEnd.HasValue
                ? btApr
                : (btApr > 0 ? btApr : purchaseApr);
            // The rate after the promo is the post-promo BT APR if positive, otherwise the
            // purchase APR. A 0% BT card with a promo end, a blank post-promo rate and a 24.9%
            // purchase APR gets a current rate of zero and a later rate taken from the purchase
            // APR.
            var finalApr = promoEnd.HasValue
                ? (postPromoApr > 0 ? postPromoApr : purchaseApr)
                : currentApr;
            cards.Add(new SimCard
            {
                Name = r.GetValueOrDefault("Card Name", ""),
                Owner = r.GetValueOrDefault("Owner", ""),
                Last4 = r.GetValueOrDefault("Last 4", ""),
                StartBalance = balance,
                Balance = balance,
                CurrentApr = currentApr,
                PostPromoApr = finalApr,
                PromoEnd = promoEnd,
                MinPayment = ParseMoney(r.GetValueOrDefault("Min Payment"))
            });
        }
        return cards;
    }

    public PayoffResult Simulate(IEnumerable<SimCard> initial, decimal monthlyBudget, PayoffStrategy strategy, DateTime startDate)
        => DebtPayoffEngine.Simulate(initial, monthlyBudget, strategy, startDate);

    // ---------------- Snapshots ----------------

    public List<SnapshotRow> ReadSnapshots()
    {
        // Balances are emitted oldest first, each joined to its account by AccountId.
        var balances = LoadAccountBalances();
        // ToDictionary throws if two accounts share an AccountId.
        var accountsById = LoadAccounts().ToDictionary(a => a.AccountId);
        var rows = new List<SnapshotRow>();
        foreach (var balance in balances.OrderBy(b => b.AsOfDate))
        {
            // A balance whose account is not found still yields a row, with blank category, key
            // and name.
            accountsById.TryGetValue(balance.AccountId, out var account);
            rows.Add(new SnapshotRow
            {
                SnapshotDate = balance.AsOfDate,
                Category = account?.AccountType ?? "",
                AccountKey = account?.Last4 ?? "",
                AccountName = account?.AccountName ?? "",
                Balance = balance.Balance,
                Notes = balance.Notes
            });
        }
        return rows;
    }

    // ---------------- CSV editing helpers ----------------

    public void UpdateCsvRows(string fileName, Func<Dictionary<string, string>, bool> matcher, Action<Dictionary<string, string>> updater)
    {
        // The whole read, change and rewrite runs under the data write lock.
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return;
            var lines = ReadDataLines(fileName).ToList();
            var preCommentLines = new List<string>();
            int i = 0;
            // Leading lines starting with "#" are collected until the first other line and are
            // written back unchanged above the header.
            for (; i < lines.Count; i++)
            {
                if (lines[i].TrimStart().StartsWith("#"))
                    preCommentLines.Add(lines[i]);
                else break;
            }
            // Read entire CSV via CsvReader using the full multiline string.
            var csvText = string.Join("\n", lines.Skip(i));
            // Missing fields and bad data are ignored instead of throwing, and values are trimmed,
            // so surrounding whitespace is lost when the file is rewritten.
            var cfg = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true, MissingFieldFound = null, BadDataFound = null,
                TrimOptions = CsvHelper.Configuration.TrimOptions.Trim
            };
            var headerList = new List<string>();
            var rawRows = new List<Dictionary<string, string>>();
            using (var sr = new StringReader(csvText))
            using (var reader = new CsvHelper.CsvReader(sr, cfg))
            {
                reader.Read(); reader.ReadHeader();
                headerList = (reader.HeaderRecord ?? Array.Empty<string>()).ToList();
                while (reader.Read())
                {
                    // Rows use case-insensitive keys, so the matcher and updater can name columns
                    // in any casing.
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in headerList)
                        row[h] = reader.GetField(h) ?? string.Empty;
                    rawRows.Add(row);
                }
            }
            // The updater changes rows in place; a key it adds that is not a header is dropped,
            // because only header columns are written.
            foreach (var row in rawRows)
                if (matcher(row)) updater(row);

            var sb = new System.Text.StringBuilder();
            foreach (var pre in preCommentLines) sb.AppendLine(pre);
            // The file is rewritten in full: comments, header, then every row escaped through
            // CsvEscape, including rows the matcher did not select.
            sb.AppendLine(string.Join(",", headerList.Select(CsvEscape)));
            foreach (var row in rawRows)
                sb.AppendLine(string.Join(",", headerList.Select(h => CsvEscape(row.GetValueOrDefault(h, "")))));
            WriteDataText(fileName, sb.ToString());
        });
    }

    /// <summary>Append a row to a CSV, preserving any leading # comment lines.</summary>
    public void AppendCsvRow(string fileName, Dictionary<string, string> newRow)
    {
        WithDataWriteLock(() =>
        {
            // With no file the row is not written and nothing signals it.
            if (!DataFileExists(fileName)) return;
            var lines = ReadDataLines(fileName);
            string headerLine = "";
            foreach (var line in lines)
                if (!line.StartsWith("#") && !string.IsNullOrWhiteSpace(line)) { headerLine = line; break; }
            var headerList = headerLine.Split(',');

            var sb = new System.Text.StringBuilder();
            // Header names are trimmed before lookup; a column missing from newRow is written
            // empty, and keys of newRow that are not headers are ignored.
            sb.AppendLine(string.Join(",", headerList.Select(h => CsvEscape(newRow.GetValueOrDefault(h.Trim(), "")))));
            AppendDataText(fileName, sb.ToString());
        });
    }

    public void AppendSnapshots(IEnumerable<SnapshotRow> snapshots)
    {
        WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            // Accounts are keyed by name and Last4 ignoring case; two accounts with the same pair
            // make ToDictionary throw.
            var byKey = accounts.ToDictionary(a => a.AccountName + "|" + a.Last4, a => a.AccountId, StringComparer.OrdinalIgnoreCase);
            var balances = new List<AccountBalance>();
            foreach (var s in snapshots)
            {
                // If name plus key does not match, the first account with the same name is used; a
                // snapshot with no name match is skipped.
                if (!byKey.TryGetValue(s.AccountName + "|" + s.AccountKey, out var accountId))
                {
                    var match = accounts.FirstOrDefault(a => string.Equals(a.AccountName, s.AccountName, StringComparison.OrdinalIgnoreCase));
                    if (match is null) continue;
                    accountId = match.AccountId;
                }
                balances.Add(new AccountBalance
                {
                    AccountId = accountId,
                    AsOfDate = s.SnapshotDate,
                    Balance = s.Balance,
                    Source = !string.IsNullOrWhiteSpace(s.Notes) ? s.Notes : "Monthly close",
                    Notes = ""
                });
            }
            // Nothing is appended when no snapshot matched an account.
            if (balances.Count > 0) AppendAccountBalances(balances);
        });
    }

    /// <summary>
    /// Values holding a comma, quote, CR or LF are quoted with inner quotes doubled; the text He
    /// said "hi", ok becomes "He said ""hi"", ok". Null and empty give an empty field.
    /// </summary>
    public static string CsvEscape(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    // ---------------- Subscriptions ----------------

    public SubscriptionSummary GetSubscriptionSummary()
    {
        var s = new SubscriptionSummary();
        s.All = LoadSubscriptions();
        // Detection is given the subscriptions just loaded, so both lists reflect the same read of
        // the file.
        s.Detected = DetectUntrackedSubscriptions(s.All);
        return s;
    }

    /// <summary>Read all subscriptions from CSV.</summary>
    public List<Subscription> LoadSubscriptions()
    {
        var rows = ReadCsv("subscriptions.csv");
        var subs = new List<Subscription>();
        foreach (var r in rows)
        {
            // Rows without an integer id or a start date parseable with the invariant culture are
            // skipped.
            if (!int.TryParse(r.GetValueOrDefault("SubscriptionId"), out var id)) continue;
            if (!DateTime.TryParse(r.GetValueOrDefault("StartDate"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var start)) continue;
            // Optional dates that are blank or unparseable stay null.
            DateTime? promo = null;
            if (DateTime.TryParse(r.GetValueOrDefault("PromoEndDate"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var pe))
                promo = pe;
            DateTime? cancel = null;
            if (DateTime.TryParse(r.GetValueOrDefault("CancelByDate"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var cb))
                cancel = cb;
            DateTime? reviewed = null;
            if (DateTime.TryParse(r.GetValueOrDefault("LastReviewedDate"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var lr))
                reviewed = lr;
            // A blank BillingCycle defaults to "Monthly" and a blank Status to "Active".
            subs.Add(new Subscription
            {
                SubscriptionId = id,
                Merchant = r.GetValueOrDefault("Merchant", ""),
                Category = r.GetValueOrDefault("Category", ""),
                StartDate = start,
                PromoEndDate = promo,
                PromoPrice = ParseMoney(r.GetValueOrDefault("PromoPrice")),
                PostPromoPrice = ParseMoney(r.GetValueOrDefault("PostPromoPrice")),
                BillingCycle = string.IsNullOrWhiteSpace(r.GetValueOrDefault("BillingCycle")) ? "Monthly" : r.GetValueOrDefault("BillingCycle"),
                CancelByDate = cancel,
                Status = string.IsNullOrWhiteSpace(r.GetValueOrDefault("Status")) ? "Active" : r.GetValueOrDefault("Status"),
                Notes = r.GetValueOrDefault("Notes", ""),
                LastReviewedDate = reviewed
            });
        }
        // Exactly "Active" sorts first; within each group, the nearest rollover comes first with
        // no rollover counted as 999 days, then merchant.
        return subs.OrderBy(s => s.Status == "Active" ? 0 : 1).ThenBy(s => s.DaysUntilRollover ?? 999).ThenBy(s => s.Merchant).ToList();
    }

    public int AppendSubscription(Subscription sub)
    {
        return WithDataWriteLock(() =>
        {
            // The new id is one past the largest integer id present, or 1 for an empty file; ids
            // 1, 4 and 2 give 5, and non-integer ids are ignored.
            var rows = ReadCsv("subscriptions.csv");
            int next = 1;
            foreach (var r in rows)
                if (int.TryParse(r.GetValueOrDefault("SubscriptionId"), out var id) && id >= next) next = id + 1;

            const string file = "subscriptions.csv";
            // Dates are written as yyyy-MM-dd and prices with two decimals in the invariant
            // culture so LoadSubscriptions can parse them back; this dictionary matches header
            // names case-sensitively.
            var fields = new Dictionary<string, string>
            {
                ["SubscriptionId"] = next.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Merchant"] = sub.Merchant,
                ["Category"] = sub.Category,
                ["StartDate"] = sub.StartDate.ToString("yyyy-MM-dd"),
                ["PromoEndDate"] = sub.PromoEndDate?.ToString("yyyy-MM-dd") ?? "",
                ["PromoPrice"] = sub.PromoPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                ["PostPromoPrice"] = sub.PostPromoPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                ["BillingCycle"] = sub.BillingCycle,
                ["CancelByDate"] = sub.CancelByDate?.ToString("yyyy-MM-dd") ?? "",
                ["Status"] = sub.Status,
                ["Notes"] = sub.Notes,
                ["LastReviewedDate"] = sub.LastReviewedDate?.ToString("yyyy-MM-dd") ?? ""
            };
            // AppendCsvRow writes nothing if the file is missing, yet the id is still returned.
            AppendCsvRow(file, fields);
            return next;
        });
    }

    public void UpdateSubscriptionStatus(int id, string status)
    {
        if (string.IsNullOrWhiteSpace(status)) return;
        // Only the exact values "Active", "Watched" and "Cancelled" are accepted; anything else
        // returns without a change.
        if (status != "Active" && status != "Watched" && status != "Cancelled") return;
        WithDataWriteLock(() =>
        {
            // Rows are matched by integer id, and a status change also stamps today as the review
            // date.
            UpdateCsvRows("subscriptions.csv",
                r => int.TryParse(r.GetValueOrDefault("SubscriptionId"), out var x) && x == id,
                r =>
                {
                    r["Status"] = status;
                    r["LastReviewedDate"] = DateTime.Today.ToString("yyyy-MM-dd");
                });
        });
    }

    public void MarkSubscriptionReviewed(int id)
    {
        WithDataWriteLock(() =>
        {
            // Only the review date changes here; the status is left as it was.
            UpdateCsvRows("subscriptions.csv",
                r => int.TryParse(r.GetValueOrDefault("SubscriptionId"), out var x) && x == id,
                r => { r["LastReviewedDate"] = DateTime.Today.ToString("yyyy-MM-dd"); });
        });
    }
}
