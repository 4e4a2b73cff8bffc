/*
 * Reads a household's locally stored phone records and shapes them into read-only views: sorted
 * category options, a month-to-date overview with balance coverage and activity totals, a
 * money-state summary built on that overview, a paged records snapshot, and a CSV export delivered
 * in byte-limited chunks. Each public read acquires two disposable handles in a fixed order, does
 * its checks and journal recovery while holding both, and disposes them in reverse order in nested
 * finally blocks. LoadLocalMoneyState calls LoadLocalOverview while already holding its own
 * handles, so that acquisition sequence is entered again inside it. ValidatePhoneCategoryCatalog
 * is a separate static check on category catalog text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Services;
public partial class DataService
{
    /// <summary>
    /// Absent content must be an empty string. Present content must be at most 262144 UTF-8 bytes,
    /// must pass the shared CSV syntax and category checks, must have at most 200 data rows, and
    /// must have a canonical integer CategoryId in every row.
    /// </summary>
    private static void ValidatePhoneCategoryCatalog(string text, bool present)
    {
        if (!present)
        {
            if (text.Length != 0)
                throw new System.IO.InvalidDataException("Absent category content is invalid.");
        }
        else
        {
            // This counts encoded bytes, not characters, so multi-byte characters use up more of
            // the limit.
            if (Encoding.UTF8.GetByteCount(text) > 262144)
                throw new System.IO.InvalidDataException("Phone category catalog exceeds its limit.");
            DataService.ValidateRecoveryBusinessCsvSyntax(text);
            DataService.ValidatePhoneRecoveryCategories(text);
            var ownedCsvTable = OwnedCsvReader.Parse(text, true);
            if (ownedCsvTable.Rows.Count > 200)
                throw new System.IO.InvalidDataException("Phone category catalog identity or count is invalid.");
            foreach (var ownedCsvRow in ownedCsvTable.Rows)
            {
                var result = 0;
                // NumberStyles.None rejects signs, whitespace and separators, and TryParse fails
                // on an empty field or a value above int.MaxValue. The round-trip comparison also
                // rejects leading zeros: "007" parses to 7, but "7" differs from "007", so the row
                // throws.
                if (!int.TryParse(ownedCsvRow.GetField("CategoryId"), NumberStyles.None, CultureInfo.InvariantCulture, out result) || result.ToString(CultureInfo.InvariantCulture) != ownedCsvRow.GetField("CategoryId"))
                    throw new System.IO.InvalidDataException("Phone category catalog identity or count is invalid.");
            }
        }
    }

/// <summary>
/// Returns only categories with a positive id and a non-blank name, sorted by name without regard
/// to case. Before reading, it confirms the household's records exist, processes the journal and
/// settles preparation dependencies.
/// </summary>
public LocalCategoryOptionsView LoadLocalCategoryOptions(System.Guid householdId)
{
    // The second handle is entered only after this one, and the nested finally blocks dispose them
    // in reverse order. The null-conditional Dispose tolerates a null handle.
    var movieStreamFacade = AcquireDataWriteLease();
    try
    {
        var movieStreamFacade1 = EnterPhoneJournalStateMachine();
        try
        {
            RequireLocalRecords(householdId);
            // Journal recovery runs before any category is loaded, so the read happens only after
            // the recorded intent has been processed.
            RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
            SettlePhonePreparationDependencies(householdId);
            // OrderBy is stable, so categories whose names compare equal keep their loaded order.
            var array = LoadCategories().Where(c => c.CategoryId > 0 && !string.IsNullOrWhiteSpace(c.Name)).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(c => new LocalCategoryOptionView(c.CategoryId, c.Name, c.IsIncome)).ToArray();
            return new LocalCategoryOptionsView(householdId, array);
        }
        finally
        {
            movieStreamFacade1?.Dispose();
        }
    }
    finally
    {
        movieStreamFacade?.Dispose();
    }
}

/// <summary>
/// Returns one chunk of a month-to-date CSV, starting at row offset. The caller passes back the
/// returned next offset with the same expectedRevision until no next offset is returned. If the
/// records change between chunks, the revision check fails and the export must start over.
/// </summary>
public LocalTransactionCsvChunk ExportLocalTransactionsCsv(
  System.Guid householdId,
  string? expectedRevision,
  string? month,
  string? asOf,
  int offset)
{
    // Argument checks run before any handle is acquired, so bad input never touches stored state.
    if (householdId == System.Guid.Empty || !IsLocalHash(expectedRevision) || (offset < 0))
    {
        throw new System.ArgumentException("Invalid export identity, revision or offset.");
    }
    var dateTime1 = ParseLocalDate(asOf);
    // The as-of date fixes the month. Its yyyy-MM form must equal the month argument exactly, so a
    // null or differently formatted month throws.
    if (dateTime1.ToString("yyyy-MM", CultureInfo.InvariantCulture) != month)
    {
        throw new System.ArgumentException("The as-of date must belong to the requested month.");
    }
    var start = new System.DateTime(dateTime1.Year, dateTime1.Month, 1);
    var movieStreamFacade = AcquireDataWriteLease();
    try
    {
        var movieStreamFacade1 = EnterPhoneJournalStateMachine();
        try
        {
            RequireLocalRecords(householdId);
            RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
            // The revision is read after journal recovery, so a recovery that changes the records
            // also invalidates a stale expectedRevision.
            var localRecordsClientRevision = LocalRecordsClientRevision(householdId);
            if (localRecordsClientRevision != expectedRevision)
            {
                throw new System.InvalidOperationException("The records changed. Restart the export.");
            }
            RequirePhoneMonthNotSetAside(householdId, start);
            var flatFileAccounts = LoadAccountsFromFlatFile();
            if (flatFileAccounts.Count > 100)
            {
                throw new System.IO.InvalidDataException("Too many accounts for this phone host.");
            }
            // ToDictionary throws if two accounts share an AccountId.
            Dictionary<int, string> names = flatFileAccounts.ToDictionary(a => a.AccountId, a => a.AccountName);
            var ledgerTransactions = LoadLedgerTransactions();
            // This validates the whole ledger, not just the requested month. Any non-positive id,
            // unknown account, year outside 1900–2199, zero amount, magnitude above
            // 999999999999.99, more than two decimal places, or duplicate TransactionId blocks
            // every chunk.
            if (ledgerTransactions.Any(t => t.TransactionId <= 0 || !names.ContainsKey(t.AccountId) || t.Date.Year < 1900 || (t.Date.Year > 2199 || t.Amount == 0M) || (System.Math.Abs(t.Amount) > 999999999999.99M || decimal.Round(t.Amount, 2) != t.Amount)) || ledgerTransactions.Select(t => t.TransactionId).Distinct().Count() != ledgerTransactions.Count)
            {
                throw new System.IO.InvalidDataException("The transactions cannot be exported by this phone host.");
            }
            // Both bounds are inclusive and compare date parts only. Ordering by date, then by id,
            // keeps row positions stable between chunk requests made with the same revision.
            var array = ledgerTransactions.Where(t =>
            {
                var dateTime2 = t.Date.Date;
                return dateTime2 >= start && dateTime2 <= dateTime1;
            }).OrderBy(t => t.Date.Date).ThenBy(t => t.TransactionId).ToArray();
            // An offset equal to the row count is allowed only when it is zero, so an empty month
            // still yields a header-only chunk. With 5 rows, offsets 0–4 are valid and 5 is
            // rejected.
            if (offset > array.Length || offset == array.Length && offset != 0)
            {
                throw new System.ArgumentException("Invalid export offset.");
            }
            // Only the first chunk carries the header, and its bytes count toward that chunk's
            // limit.
            var stringBuilder = new StringBuilder(offset == 0 ? "TransactionId,Date,AccountId,Account,Payee,Amount,Notes\r\n" : "");
            // The encoder is set to throw on invalid input, so an unpaired surrogate fails the
            // count instead of being silently replaced.
            var encoding = new UTF8Encoding(false, true);
            var int32 = encoding.GetByteCount(stringBuilder.ToString());
            var index = offset;
            for (; index < array.Length; ++index)
            {
                var ledgerTransaction = array[index];
                var str = names[ledgerTransaction.AccountId];
                var separator = ",";
                var values = new[]
                {
                    ledgerTransaction.TransactionId.ToString(CultureInfo.InvariantCulture), ledgerTransaction.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ledgerTransaction.AccountId.ToString(CultureInfo.InvariantCulture), CsvFieldGuard.Escape(str), CsvFieldGuard.Escape(ledgerTransaction.Payee),
                    LocalAmount(ledgerTransaction.Amount), CsvFieldGuard.Escape(ledgerTransaction.Notes)
                };
                var str1 = string.Join(separator, values) + "\r\n";
                var byteCount = encoding.GetByteCount(str1);
                // A row too large to share a chunk with the header could never be emitted, so it
                // throws rather than returning empty chunks forever. The header is ASCII, so its
                // Length equals its byte count.
                if (byteCount > LocalTransactionCsvChunkBytes - "TransactionId,Date,AccountId,Account,Payee,Amount,Notes\r\n".Length)
                {
                    throw new System.IO.InvalidDataException("A transaction exceeds this phone export's row limit.");
                }
                // The row that would overflow is not written, and its index becomes the next
                // chunk's offset.
                if (int32 + byteCount > LocalTransactionCsvChunkBytes)
                {
                    break;
                }
                stringBuilder.Append(str1);
                int32 += byteCount;
            }
            // With 10 rows, if 4 fit starting at offset 0, the next offset is 4. Once the loop
            // reaches the end, the next offset is null.
            return new LocalTransactionCsvChunk(householdId, expectedRevision, month, asOf, $"BrimeMex-transactions-{month}-through-{asOf}.csv", "text/csv; charset=utf-8", array.Length, offset, index < array.Length ? index : default(int?), stringBuilder.ToString());
        }
        finally
        {
            movieStreamFacade1?.Dispose();
        }
    }
    finally
    {
        movieStreamFacade?.Dispose();
    }
}

/// <summary>
/// Summarises saved records through asOf. The month passed to LoadLocalOverview is derived from
/// asOf, so that method's month check always matches.
/// </summary>
public LocalMoneyStateView LoadLocalMoneyState(
  System.Guid householdId,
  string? asOf)
{
    var ladatetime = ParseLocalDate(asOf);
    var movieStreamFacade = AcquireDataWriteLease();
    try
    {
        var movieStreamFacade1 = EnterPhoneJournalStateMachine();
        try
        {
            var localOverview = LoadLocalOverview(householdId, ladatetime.ToString("yyyy-MM", CultureInfo.InvariantCulture), asOf);
            // The contents of these evidence files are folded into the view's revision hash below.
            var array = LocalMoneyStateEvidenceFiles.Select(ReadLocalRecordFile).ToArray();
            // Grouping first means duplicate category ids do not make ToDictionary throw.
            Dictionary<int, Category[]> dictionary1 = LoadCategoriesFromFlatFile().GroupBy(c => c.CategoryId).ToDictionary(g => g.Key, g => g.ToArray());
            HashSet<int> hashset = LoadAllSplitsFromFlatFile().Select(s => s.TransactionId).ToHashSet();
            // These are all transactions through asOf, not only those in the current month.
            Func<LedgerTransaction, bool> predicate1 = t => t.TransactionId > 0 && t.Date.Date <= ladatetime;
            var array1 = LoadLedgerTransactions().Where(predicate1).ToArray();
            // Counts transactions with a zero, null or unknown category, excluding any transaction
            // that has at least one split. A null CategoryId is looked up as 0.
            var int32_1 = array1.Count(t => (t.CategoryId == 0 || !dictionary1.ContainsKey(t.CategoryId ?? 0)) && !hashset.Contains(t.TransactionId));
            var int32_2 = array1.Count(t => t.TransferGroupId.Length > 0);
            // A balance counts as stale only when it is strictly more than 30 days old. One
            // observed 31 days before asOf counts; one observed exactly 30 days before does not.
            var int32_3 = localOverview.Accounts.Count(a => a.Balance != null && a.BalanceAsOf != null && DateOnly.Parse(a.BalanceAsOf, CultureInfo.InvariantCulture) < DateOnly.FromDateTime(ladatetime).AddDays(-30));
            var count1 = localOverview.BalanceCoverage.MissingAccountIds.Length;
            var flag1 = localOverview.Accounts.Length > 0 || array1.Length > 0;
            // Any missing or stale balance, mixed observation dates, or unreviewed category or
            // transfer marks the view as needing review.
            var flag2 = count1 > 0 || int32_3 > 0 || localOverview.BalanceCoverage.HasMixedObservationDates || int32_1 > 0 || int32_2 > 0;
            // An action item is kept only when each checked text field is non-blank, has no
            // surrounding whitespace and is within its length limit, and when it was created on or
            // before asOf.
            var actionQueueSlice = SliceActionQueue(LoadActionItems().Where(a => a.SourceId.Length <= 160 && a.SourceId.Trim().Length > 0 && a.SourceId == a.SourceId.Trim() && a.SourceType.Length <= 80 && a.SourceType.Trim().Length > 0 && (a.SourceType == a.SourceType.Trim() && a.ReasonLead.Length <= 120) && (a.ReasonLead.Trim().Length > 0 && a.ReasonLead == a.ReasonLead.Trim() && a.Reason.Length <= 500) && (a.Reason.Trim().Length > 0 && a.Reason == a.Reason.Trim()) && a.PrimaryActionHref.Length <= 160 && (a.PrimaryActionHref.Trim().Length > 0 && a.PrimaryActionHref == a.PrimaryActionHref.Trim()) && a.CreatedAt.Date <= ladatetime).ToArray(), ladatetime);
            // This takes the first close dated on or before asOf, in whatever order
            // ReadMoneyStateCloses returns them.
            var moneyStateClose1 = ReadMoneyStateCloses().FirstOrDefault(c => c.CloseDate.Date <= ladatetime);
            var dataSanityReport1 = new DataSanityReport();
            // All coverage problems collapse into one generic warning flag rather than one flag
            // per issue.
            dataSanityReport1.Flags = flag2 ? new List<DataSanityFlag> { new() { Severity = "warn", Title = "Phone record coverage needs review" } } : new List<DataSanityFlag>();
            // Net worth is passed as zero here, and only a single sanity flag is provided.
            var moneyStateInputs = new MoneyStateInputs
            {
                UsesActionQueue = true,
                HasAnyData = flag1,
                AsOf = ladatetime,
                TransactionCount = array1.Length,
                RecordedBalanceCount = localOverview.BalanceCoverage.ObservedAccountCount,
                KnownNetWorth = 0M,
                LatestClose = moneyStateClose1,
                Sanity = dataSanityReport1
            };
            var build = MoneyStatePresentation.Build(moneyStateInputs);
            // With no data it shows the start label. With coverage gaps it shows the label built
            // by MoneyStatePresentation. Otherwise it reports that recorded facts are ready.
            var str4 = !flag1 ? "Start your Money State" : (flag2 ? build.StatusLabel : "Recorded facts ready");
            var cards = new List<LocalMoneyStateCard>();
            cards.Add(new LocalMoneyStateCard("balances", "Balance coverage",
                localOverview.Accounts.Length == 0 ? "Add an account and a dated balance to begin." :
                $"{localOverview.BalanceCoverage.ObservedAccountCount} of {localOverview.Accounts.Length} accounts have a balance observation through {asOf}. {count1} missing; {int32_3} older than 30 days. {(localOverview.BalanceCoverage.HasMixedObservationDates ? "Observation dates differ; no combined balance is shown." : "Observations are saved facts, not live bank balances.")}", "records"));
            cards.Add(new LocalMoneyStateCard("categories", "Transaction review",
                array1.Length == 0 ? "No transactions are recorded through this date. This does not confirm that no activity occurred." :
                $"{array1.Length} saved transactions through {asOf}; {int32_1} need category or split review. {int32_2} may be payments or transfers to check. Category and transfer review counts may overlap. Positive and negative entries alone do not establish income or spending.", "records"));
            cards.Add(new LocalMoneyStateCard("queue", "Saved action queue",
                $"{actionQueueSlice.Urgent.Count + actionQueueSlice.ThisWeek.Count + actionQueueSlice.Later.Count} saved open items; {actionQueueSlice.Snoozed.Count} snoozed. This phone view has not refreshed their conditions or generated new items. An empty saved queue does not mean everything is checked.", "none"));
            cards.Add(new LocalMoneyStateCard("close", "Close history",
                moneyStateClose1 == null ? "No archived close is available through this date. This view does not close or reconcile your records." :
                $"A saved close is dated {moneyStateClose1.CloseDate:yyyy-MM-dd}. Current records are not a reconstruction of that close. This view does not close or reconcile your records.", "none"));
            cards.Add(new LocalMoneyStateCard("scope", "What this view can establish", "This is a dated view of saved phone records. Account coverage may be incomplete. Full Money State signals, refreshed actions, runway, and an available-to-spend amount are not evaluated here.", "overview"));
            // The revision is the hash of a version tag, the overview revision, asOf and the
            // evidence file contents, serialized together as one string array.
            return new LocalMoneyStateView(1, householdId, LocalRecordHash(JsonSerializer.Serialize(new [] {
            "local-money-state-v1",
            localOverview.Revision,
            asOf
          } .Concat<string>(array).ToArray<string>(), LocalRecordStorageJsonContext.Default.StringArray)), asOf, build.PeriodLabel, str4, !flag1 ? build.SummaryLine : (flag2 ? "Review the coverage and classification of your saved records below." : "Your saved facts are available. This limited view does not establish that all money checks are complete."), flag1 ? build.BoundaryLine : "No official account or transaction records yet.", array1.Length, int32_1, int32_2, int32_3, localOverview, cards.ToArray());
        }
        finally
        {
            movieStreamFacade1?.Dispose();
        }
    }
    finally
    {
        movieStreamFacade?.Dispose();
    }
}

/// <summary>
/// Builds a month-to-date overview through asOf: the latest eligible balance per account, coverage
/// figures, a net worth when one can be justified, and inflow and outflow totals for the month.
/// </summary>
public LocalOverviewView LoadLocalOverview(
  System.Guid householdId,
  string? month,
  string? asOf)
{
    var ladatetime = ParseLocalDate(asOf);
    if (ladatetime.ToString("yyyy-MM", CultureInfo.InvariantCulture) != month)
    {
        throw new System.ArgumentException("The as-of date must belong to the requested month.");
    }
    var start = new System.DateTime(ladatetime.Year, ladatetime.Month, 1);
    var movieStreamFacade = AcquireDataWriteLease();
    try
    {
        var movieStreamFacade1 = EnterPhoneJournalStateMachine();
        try
        {
            RequireLocalRecords(householdId);
            RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
            SettlePhonePreparationDependencies(householdId);
            RequirePhoneMonthNotSetAside(householdId, start);
            var flatFileAccounts = LoadAccountsFromFlatFile();
            if (flatFileAccounts.Count > 100)
            {
                throw new System.IO.InvalidDataException("Too many accounts for this phone host.");
            }
            // For each account, this keeps the latest balance dated on or before asOf as chosen by
            // OrderAccountBalancesLatestFirst. Entries whose source is "Auto carry-forward", in
            // any case, are ignored.
            Dictionary<int, AccountBalance> dictionary1 = LoadAccountBalancesFromFlatFile().Where(b =>
            {
                var dateTime = b.AsOfDate.Date;
                var primaryDate = ladatetime;
                return dateTime <= primaryDate && !string.Equals(b.Source, "Auto carry-forward", StringComparison.OrdinalIgnoreCase);
            }).GroupBy(b => b.AccountId).ToDictionary(g => g.Key, g => OrderAccountBalancesLatestFirst(g).First());
            var array = flatFileAccounts.Select(a => LocalAccountSnapshot(a, dictionary1.GetValueOrDefault(a.AccountId))).ToArray();
            var array1 = array.Where(a => a.Balance == null).Select(a => a.AccountId).ToArray();
            // Distinct observation dates are sorted ordinally. More than one date marks the
            // coverage as mixed.
            var array2 = array.Where(a => a.BalanceAsOf != null).Select(a => a.BalanceAsOf).Distinct().Order(StringComparer.Ordinal).ToArray();
            // True only when at least one account exists and none is missing a balance.
            var flag = (flatFileAccounts.Count > 0) & (array1.Length == 0);
            // Net worth is computed only when every account has a balance and all balances share
            // one date. Liabilities are subtracted, so an asset of 1000 and a liability of 300
            // give 700. The dictionary lookup cannot miss, because the flag guarantees every
            // account has an entry.
            var amountBoundedDecimal = flag && array2.Length == 1 ? flatFileAccounts.Sum(a => a.IsLiability ? -dictionary1[a.AccountId].Balance : dictionary1[a.AccountId].Balance) : default(decimal?);
            var array3 = LoadLedgerTransactions().Where(t =>
            {
                var dateTime = t.Date.Date;
                var primaryDate = ladatetime;
                var sourceDateTime = start;
                return dateTime >= sourceDateTime && dateTime <= primaryDate;
            }).ToArray();
            // Inflows and outflows are summed separately, and outflows stay negative. Entries of
            // +500 and −200 give totals of 500 and −200 and a net of 300.
            var num1 = array3.Where(t => t.Amount > 0M).Sum(t => t.Amount);
            var num2 = array3.Where(t => t.Amount < 0M).Sum(t => t.Amount);
            var amount = num1 + num2;
            var localRecordsClientRevision = LocalRecordsClientRevision(householdId);
            var month1 = month;
            var asOf1 = asOf;
            var coverage = new LocalBalanceCoverage(flatFileAccounts.Count, flatFileAccounts.Count - array1.Length, array1, array2, array2.Length > 1, flag);
            // Every formatted amount passes LocalOverviewAmount, which throws if the value is out
            // of bounds.
            var netWorth = amountBoundedDecimal.HasValue ? LocalOverviewAmount(amountBoundedDecimal.GetValueOrDefault()) : null;
            var netWorthDisplay = amountBoundedDecimal.HasValue ? LocalMoneyDisplay(amountBoundedDecimal.GetValueOrDefault()) : null;
            var activityTotals = new LocalActivityTotals(array3.Length, LocalOverviewAmount(num1), LocalMoneyDisplay(num1), LocalOverviewAmount(num2), LocalMoneyDisplay(num2), LocalOverviewAmount(amount), LocalMoneyDisplay(amount));
            return new LocalOverviewView(householdId, localRecordsClientRevision, month1, asOf1, array, coverage, netWorth, netWorthDisplay, activityTotals);
        }
        finally
        {
            movieStreamFacade1?.Dispose();
        }
    }
    finally
    {
        movieStreamFacade?.Dispose();
    }
}

/// <summary>
/// Rejects any amount whose magnitude exceeds the fixed decimal bound or that has more than two
/// decimal places, and formats the rest with LocalAmount.
/// </summary>
private static string LocalOverviewAmount(decimal amount)
{
    if (System.Math.Abs(amount) > new decimal(-559939585, 902409669, 54, false, (byte) 2) || decimal.Round(amount, 2) != amount)
        throw new System.IO.InvalidDataException("Overview amount exceeds this phone host's bounds.");
    return LocalAmount(amount);
}

/// <summary>
/// Rejects a negative page offset, then returns the records snapshot for that offset once recovery
/// and dependency settling have run.
/// </summary>
public LocalRecordsView LoadLocalRecords(
  System.Guid householdId,
  int transactionOffset = 0)
{
    if (transactionOffset < 0)
    {
        throw new System.ArgumentException("Invalid page offset.");
    }
    var movieStreamFacade = AcquireDataWriteLease();
    try
    {
        var movieStreamFacade1 = EnterPhoneJournalStateMachine();
        try
        {
            RequireLocalRecords(householdId);
            var localRecordJournal = ReadLocalRecordJournal(householdId);
            // The journal is read and recovered before the snapshot, so the page reflects the
            // recovered state.
            RecoverLocalRecordIntent(localRecordJournal);
            SettlePhonePreparationDependencies(householdId);
            return LocalRecordsSnapshot(householdId, transactionOffset);
        }
        finally
        {
            movieStreamFacade1?.Dispose();
        }
    }
    finally
    {
        movieStreamFacade?.Dispose();
    }
}
}
