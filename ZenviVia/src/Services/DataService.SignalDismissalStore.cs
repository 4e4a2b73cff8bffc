/*
 * Keeps signal dismissal and snooze records in a JSON data file and provides CSV-store operations
 * for card payoff inputs, account balance snapshots, generic row update and append, and
 * subscriptions. Dismissal records pass through NormalizeSignalDismissal on both load and write,
 * so keys are trimmed, capped at 220 characters, deduplicated ignoring case and sorted before
 * anyone sees them. CSV mutations run inside WithDataWriteLock. AppendSubscription calls
 * AppendCsvRow from inside its own WithDataWriteLock call, so that lock is entered twice on that
 * path.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Extensions.Logging;
using WebJson = System.Text.Json.JsonSerializer;

namespace ZenviVia.Services;

/// <summary>Domain reads/writes across the CSV store and SQLite.</summary>
public partial class DataService
{
    // ---- Signal dismissals / snoozes ------------------------------------------------------
    private void PruneSignalDismissals(IReadOnlyCollection<string> activeKeys, DateTime today)
    {
        // Load, filter and rewrite happen under one gate, so two prunes cannot each read the old
        // list and then overwrite each other's result.
        lock (_signalDismissalGate)
        {
            // A record survives only if its key is still among the active signals and its
            // dismissal or snooze has not lapsed.
            var all = LoadSignalDismissalsCore(out bool unreadable);
            var retained = all
                .Where(r => activeKeys.Contains(r.DismissalKey))
                .Where(r => IsActiveSignalDismissal(r, today))
                .ToList();
            // An unreadable file comes back as an empty list with the flag set, and is then left
            // untouched rather than overwritten. A write also happens only when something was
            // dropped. If every record was dropped, WriteSignalDismissalsCore deletes the file.
            if (!unreadable && retained.Count != all.Count)
                WriteSignalDismissalsCore(retained);
        }
    }

    private List<SignalDismissalRecord> LoadSignalDismissalsCore(out bool unreadable)
    {
        unreadable = false;
        if (!DataFileExists(SignalDismissalsFile))
            return new List<SignalDismissalRecord>();
        try
        {
            var raw = ReadDataText(SignalDismissalsFile);
            var loaded = WebJson.Deserialize(raw, DataServiceWebIndentedJsonContext.Default.ListSignalDismissalRecord)
                         ?? new List<SignalDismissalRecord>();
            // Duplicate keys that differ only in case collapse to the record with the latest
            // DismissedAt. For example, "Low" dismissed on the 3rd and "low" dismissed on the 5th
            // leave only the 5th. Records whose keys are blank after trimming are discarded.
            return loaded
                .Select(NormalizeSignalDismissal)
                .Where(r => !string.IsNullOrWhiteSpace(r.DismissalKey))
                .GroupBy(r => r.DismissalKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(r => r.DismissedAt).First())
                .OrderBy(r => r.DismissalKey, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any exception, whether from reading or from bad JSON, lands here. The caller learns
            // of it only through the flag.
            _log?.LogWarning(ex, "Signal dismissals could not be read; hidden signals show again and the file is left unchanged");
            unreadable = true;
            return new List<SignalDismissalRecord>();
        }
    }

    private void WriteSignalDismissalsCore(IEnumerable<SignalDismissalRecord> records)
    {
        var normalized = records
            .Select(NormalizeSignalDismissal)
            .Where(r => !string.IsNullOrWhiteSpace(r.DismissalKey))
            .OrderBy(r => r.DismissalKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty set removes the file instead of writing an empty array. A later load then takes
        // the missing-file path and returns an empty list.
        if (normalized.Count == 0)
        {
            DeleteDataFile(SignalDismissalsFile);
            return;
        }
        var json = WebJson.Serialize(normalized, DataServiceWebIndentedJsonContext.Default.ListSignalDismissalRecord);
        WriteDataText(SignalDismissalsFile, json);
    }

    private static SignalDismissalRecord NormalizeSignalDismissal(SignalDismissalRecord record)
    {
        // The key is trimmed before the 220-character cap is applied, so surrounding spaces do not
        // count toward the limit.
        var key = CleanSignalToken(record.DismissalKey, 220);
        var recurrence = CleanSignalToken(record.RecurrenceKey, 220);
        // A blank recurrence key falls back to the dismissal key. Any status other than
        // "dismissed", including null, becomes "snoozed". A default DismissedAt becomes today, and
        // both dates lose their time of day.
        return new SignalDismissalRecord
        {
            DismissalKey = key,
            RecurrenceKey = string.IsNullOrWhiteSpace(recurrence) ? key : recurrence,
            DismissalScope = NormalizeSignalDismissalScope(record.DismissalScope),
            Status = string.Equals(record.Status, "dismissed", StringComparison.OrdinalIgnoreCase)
                ? "dismissed" : "snoozed",
            DismissedAt = record.DismissedAt == default ? DateTime.Today : record.DismissedAt.Date,
            SnoozeUntil = record.SnoozeUntil?.Date
        };
    }

    /// <summary>
    /// Prefers the signal's own dismissal key, then its Id, then a Room:Title composite. Each
    /// candidate is trimmed and capped the same way stored keys are, so lookups compare like with
    /// like.
    /// </summary>
    private static string SignalDismissalKey(AppSignal signal)
    {
        var key = CleanSignalToken(signal.DismissalKey, 220);
        if (!string.IsNullOrWhiteSpace(key)) return key;
        key = CleanSignalToken(signal.Id, 220);
        if (!string.IsNullOrWhiteSpace(key)) return key;
        return CleanSignalToken(signal.Room + ":" + signal.Title, 220);
    }

    /// <summary>
    /// Only "episode", in any case, is kept. Null, blank or unknown scopes all become "condition".
    /// </summary>
    private static string NormalizeSignalDismissalScope(string scope)
    {
        if (string.Equals(scope, "episode", StringComparison.OrdinalIgnoreCase)) return "episode";
        return "condition";
    }

    /// <summary>
    /// A dismissal never lapses. A snooze stays active only while SnoozeUntil is strictly after
    /// today: a snooze until the 10th is already inactive on the 10th. A snooze with no date is
    /// inactive.
    /// </summary>
    private static bool IsActiveSignalDismissal(SignalDismissalRecord record, DateTime today)
    {
        if (string.Equals(record.Status, "dismissed", StringComparison.OrdinalIgnoreCase)) return true;
        return record.SnoozeUntil.HasValue && record.SnoozeUntil.Value.Date > today;
    }

    /// <summary>
    /// Null, empty or whitespace input yields an empty string, never null. Callers rely on this
    /// when they test for blank keys.
    /// </summary>
    private static string CleanSignalToken(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var clean = value.Trim();
        return clean.Length <= maxLength ? clean : clean.Substring(0, maxLength);
    }

    // ---- Credit-card sims (starting balances = Current Balance) ----------------------------
    public List<SimCard> GetSimCards(string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var rows = ReadCsv("credit-card-tracker.csv");
        var list = new List<SimCard>();
        foreach (var r in rows)
        {
            // When a partner is in effect, only rows owned by that partner or marked "Joint" (in
            // any case) are kept.
            if (!string.IsNullOrWhiteSpace(partnerShortName))
            {
                var owner = r.GetValueOrDefault("Owner", "");
                if (!string.Equals(owner, partnerShortName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(owner, "Joint", StringComparison.OrdinalIgnoreCase)) continue;
            }
            var bal = ParseMoney(r.GetValueOrDefault("Current Balance"));
            // Cards with a zero, negative or unparseable balance are left out of the simulation.
            if (bal <= 0) continue;
            var currentApr = ParsePercentAsFraction(r.GetValueOrDefault("BT APR Current"));
            var purchaseApr = ParsePercentAsFraction(r.GetValueOrDefault("Purchase APR"));
            var postPromoApr = ParsePercentAsFraction(r.GetValueOrDefault("Post-Promo BT APR"));
            var promoEnd = ParseDate(r.GetValueOrDefault("BT Promo Ends"));
            // With a promo end date, the current BT APR is used as is, even when it is 0, and
            // after the promo the post-promo APR applies, or the purchase APR if the post-promo
            // rate is 0. Without a promo end date, the simulation uses the BT APR if positive,
            // otherwise the purchase APR, and the same rate continues. Example: BT 0, purchase
            // 0.2499, no promo gives 0.2499 for both.
            decimal simApr = promoEnd.HasValue
                ? currentApr
                : currentApr > 0 ? currentApr : purchaseApr;
            decimal simPostPromo = promoEnd.HasValue
                ? postPromoApr > 0 ? postPromoApr : purchaseApr
                : simApr;
            // StartBalance and Balance begin equal. Balance is the figure the payoff engine works
            // down.
            list.Add(new SimCard
            {
                Name = r.GetValueOrDefault("Card Name", ""),
                Owner = r.GetValueOrDefault("Owner", ""),
                Last4 = r.GetValueOrDefault("Last 4", ""),
                StartBalance = bal,
                Balance = bal,
                CurrentApr = simApr,
                PostPromoApr = simPostPromo,
                PromoEnd = promoEnd,
                MinPayment = ParseMoney(r.GetValueOrDefault("Min Payment"))
            });
        }
        return list;
    }

    public PayoffResult Simulate(IEnumerable<SimCard> initial, decimal monthlyBudget, PayoffStrategy strategy, DateTime startDate)
    {
        return DebtPayoffEngine.Simulate(initial, monthlyBudget, strategy, startDate);
    }

    // ---- Snapshots (account balances) -----------------------------------------------------
    public List<SnapshotRow> ReadSnapshots()
    {
        var balances = LoadAccountBalances();
        // ToDictionary throws if two accounts share an AccountId.
        var accounts = LoadAccounts().ToDictionary(a => a.AccountId);
        var list = new List<SnapshotRow>();
        foreach (var b in balances.OrderBy(b => b.AsOfDate))
        {
            // A balance whose account is missing is still returned, with empty category, key and
            // name.
            accounts.TryGetValue(b.AccountId, out var acct);
            list.Add(new SnapshotRow
            {
                AccountId = b.AccountId,
                SnapshotDate = b.AsOfDate,
                Category = acct?.AccountType ?? "",
                AccountKey = acct?.Last4 ?? "",
                AccountName = acct?.AccountName ?? "",
                Balance = b.Balance,
                Notes = b.Notes
            });
        }
        return list;
    }

    // ---- Generic CSV row mutation (match by keys, set fields) -----------------------------
    public void UpdateCsvRows(string fileName, Func<Dictionary<string, string>, bool> matcher, Action<Dictionary<string, string>> updater)
    {
        WithDataWriteLock(() =>
        {
        // A missing file is a silent no-op, and nothing is created.
        if (!DataFileExists(fileName)) return;
        var lines = ReadDataLines(fileName);
        var leadingComments = new List<string>();
        var di = 0;
        // Only the contiguous block of '#' lines at the top is preserved. It is written back
        // verbatim ahead of the header.
        while (di < lines.Length && lines[di].TrimStart().StartsWith("#", StringComparison.Ordinal))
        {
            leadingComments.Add(lines[di]);
            di++;
        }
        var parsed = OwnedCsvReader.Parse(string.Join("\n", lines.Skip(di)));
        var headers = parsed.Headers.ToList();
        // A file with no header row is left unwritten.
        if (headers.Count == 0) return;
        var rows = new List<Dictionary<string, string>>();
        foreach (var cr in parsed.Rows)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each row dictionary gets every header, with absent fields as empty strings. Lookups
            // ignore case, so matchers can use any casing.
            foreach (var h in headers) d[h] = cr.GetField(h) ?? string.Empty;
            rows.Add(d);
        }
        foreach (var r in rows)
        {
            // Only header columns are written back, so keys an updater adds that are not headers
            // are dropped.
            if (matcher(r)) updater(r);
        }
        var outLines = new StringBuilder();
        foreach (var c in leadingComments) outLines.AppendLine(c);
        // The whole file is rebuilt and rewritten: comments, escaped header, then every row in its
        // original order.
        outLines.AppendLine(string.Join(",", headers.Select(CsvEscape)));
        foreach (var row in rows)
            outLines.AppendLine(string.Join(",", headers.Select(h => CsvEscape(row.GetValueOrDefault(h, string.Empty)))));
        WriteDataText(fileName, outLines.ToString());
        });
    }

    // ---- Generic CSV row append (columns follow the file's header) ------------------------
    public void AppendCsvRow(string fileName, Dictionary<string, string> newRow)
    {
        AppendCsvRow(fileName, newRow, null);
    }

    public void AppendCsvRow(string fileName, Dictionary<string, string> newRow, string? createHeader)
    {
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName))
            {
                // Without a header to create the file with, appending to a missing file throws
                // rather than writing headerless rows.
                if (string.IsNullOrWhiteSpace(createHeader))
                    throw new InvalidOperationException("Cannot append to uninitialized CSV store '" + fileName + "'.");
                EnsureCsv(fileName, createHeader);
            }
            // The header is the first line that neither starts with '#' nor is blank. Here the '#'
            // test is made without trimming.
            var header = ReadDataLines(fileName)
                .FirstOrDefault(l => !l.StartsWith("#", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(l)) ?? "";
            if (string.IsNullOrWhiteSpace(header))
                throw new InvalidOperationException("Cannot append to CSV store '" + fileName + "' without a header.");
            var columns = header.Split(',');
            var line = new StringBuilder();
            // Column names are trimmed and looked up in newRow. Missing values write as empty
            // fields, and newRow keys that are not columns are ignored.
            line.AppendLine(string.Join(",", columns.Select(h => CsvEscape(newRow.GetValueOrDefault(h.Trim(), "")))));
            AppendDataText(fileName, line.ToString());
        });
    }

    // ---- Monthly snapshots: AccountBalance source of truth --------------------------------
    public void AppendSnapshots(IEnumerable<SnapshotRow> snapshots)
    {
        WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            // Accounts are indexed by "name|last4", ignoring case, so a snapshot without an id can
            // be resolved by its label.
            var byNameLast4 = accounts
                .GroupBy(a => a.AccountName + "|" + a.Last4, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var toAdd = new List<AccountBalance>();
            foreach (var s in snapshots)
            {
                var acctId = s.AccountId;
                // A positive id must still exist. Any throw here aborts the whole batch before
                // anything is appended.
                if (acctId > 0 && !accounts.Any(a => a.AccountId == acctId))
                    throw new InvalidOperationException("The snapshot account no longer exists.");
                if (acctId <= 0)
                {
                    var key = s.AccountName + "|" + s.AccountKey;
                    // AccountKey plays the role of Last4 here, matching how ReadSnapshots fills
                    // it. If no name|last4 group exists, any account with the same name qualifies.
                    var matches = byNameLast4.GetValueOrDefault(key)
                                  ?? accounts.Where(a => string.Equals(a.AccountName, s.AccountName,
                                      StringComparison.OrdinalIgnoreCase)).ToList();
                    // For card snapshots, only open accounts of type "Credit Card" count.
                    if (s.Category == "Card")
                        matches = matches.Where(a => a.AccountType == "Credit Card" && !a.Closed).ToList();
                    if (s.Category == "Business-Monthly" || matches.Count == 0)
                        continue; // Business balances remain outside the personal ledger.
                    // More than one candidate throws, so a label that fits two accounts writes
                    // none of the batch.
                    if (matches.Count != 1)
                        throw new InvalidOperationException("The snapshot account label is ambiguous. Reload using the account's identity.");
                    acctId = matches[0].AccountId;
                }
                // The snapshot's notes are stored as the balance's Source, defaulting to "Monthly
                // close", while the balance's own Notes stay empty.
                var notes = !string.IsNullOrWhiteSpace(s.Notes) ? s.Notes : "Monthly close";
                toAdd.Add(new AccountBalance
                {
                    AccountId = acctId,
                    AsOfDate = s.SnapshotDate,
                    Balance = s.Balance,
                    Source = notes,
                    Notes = ""
                });
            }
            if (toAdd.Count > 0) AppendAccountBalances(toAdd);
        });
    }

    // ---- CSV escaping --------------------------------------------------------------------
    public static string CsvEscape(string? s)
    {
        // Null and empty both become an empty field.
        if (string.IsNullOrEmpty(s)) return "";
        // Fields containing a comma, quote or line break are quoted with inner quotes doubled. For
        // example, a"b,c becomes "a""b,c".
        if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
    // ---- Subscriptions ---------------------------------------------------------------------
    public SubscriptionSummary GetSubscriptionSummary()
    {
        var all = LoadSubscriptions();
        var detected = DetectUntrackedSubscriptions(all);
        return new SubscriptionSummary { All = all, Detected = detected };
    }

    public List<Subscription> LoadSubscriptions()
    {
        var rows = ReadCsv("subscriptions.csv");
        var list = new List<Subscription>();
        foreach (var r in rows)
        {
            // Rows without an integer id or a start date parseable in the invariant culture are
            // skipped. Optional dates that fail to parse become null.
            if (!int.TryParse(r.GetValueOrDefault("SubscriptionId"), out var id)) continue;
            if (!DateTime.TryParse(r.GetValueOrDefault("StartDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) continue;
            DateTime? promoEnd = null;
            if (DateTime.TryParse(r.GetValueOrDefault("PromoEndDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var pe)) promoEnd = pe;
            DateTime? cancelBy = null;
            if (DateTime.TryParse(r.GetValueOrDefault("CancelByDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var cb)) cancelBy = cb;
            DateTime? lastReviewed = null;
            if (DateTime.TryParse(r.GetValueOrDefault("LastReviewedDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var lr)) lastReviewed = lr;
            list.Add(new Subscription
            {
                SubscriptionId = id,
                Merchant = r.GetValueOrDefault("Merchant", ""),
                Category = r.GetValueOrDefault("Category", ""),
                StartDate = start,
                PromoEndDate = promoEnd,
                PromoPrice = !string.IsNullOrWhiteSpace(r.GetValueOrDefault("PromoPrice")) ? ParseMoney(r.GetValueOrDefault("PromoPrice")) : null,
                PostPromoPrice = ParseMoney(r.GetValueOrDefault("PostPromoPrice")),
                BillingCycle = string.IsNullOrWhiteSpace(r.GetValueOrDefault("BillingCycle")) ? "Monthly" : r.GetValueOrDefault("BillingCycle"),
                CancelByDate = cancelBy,
                Status = string.IsNullOrWhiteSpace(r.GetValueOrDefault("Status")) ? "Active" : r.GetValueOrDefault("Status"),
                Notes = r.GetValueOrDefault("Notes", ""),
                LastReviewedDate = lastReviewed
            });
        }
        // Active subscriptions come first. Then come those with the soonest rollover, with no
        // rollover sorting as 999 days. Merchant, ignoring case, breaks ties.
        return list.OrderBy(s => s.Status == "Active" ? 0 : 1)
                   .ThenBy(s => s.DaysUntilRollover ?? 999)
                   .ThenBy(s => s.Merchant, StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }

    /// <summary>Durable id allocation: the floor records high water early and a failed
    /// append never returns the id.</summary>
    public int AppendSubscription(Subscription sub)
    {
        return WithDataWriteLock(() =>
        {
            // The next id is one above the floor computed from the id store and the ids already in
            // the file.
            var nextId = RecordIdFloor(SubscriptionIdStore, RecordIdsIn("subscriptions.csv", "SubscriptionId")) + 1;
            // The high water mark is raised before the row is written. If the append then fails,
            // this id is still consumed and is not handed out again.
            RaiseRecordIdHighWater(SubscriptionIdStore, new[] { nextId });
            // Passing the full header lets the first subscription create the file. Dates are
            // written as yyyy-MM-dd and prices with two decimals in the invariant culture, which
            // LoadSubscriptions parses back.
            AppendCsvRow("subscriptions.csv", new Dictionary<string, string>
            {
                ["SubscriptionId"] = nextId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Merchant"] = sub.Merchant,
                ["Category"] = sub.Category,
                ["StartDate"] = sub.StartDate.ToString("yyyy-MM-dd"),
                ["PromoEndDate"] = sub.PromoEndDate?.ToString("yyyy-MM-dd") ?? "",
                ["PromoPrice"] = sub.PromoPrice?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                ["PostPromoPrice"] = sub.PostPromoPrice.ToString("0.00", CultureInfo.InvariantCulture),
                ["BillingCycle"] = sub.BillingCycle,
                ["CancelByDate"] = sub.CancelByDate?.ToString("yyyy-MM-dd") ?? "",
                ["Status"] = sub.Status,
                ["Notes"] = sub.Notes,
                ["LastReviewedDate"] = sub.LastReviewedDate?.ToString("yyyy-MM-dd") ?? ""
            }, "SubscriptionId,Merchant,Category,StartDate,PromoEndDate,PromoPrice,PostPromoPrice,BillingCycle,CancelByDate,Status,Notes,LastReviewedDate");
            return nextId;
        });
    }

}
