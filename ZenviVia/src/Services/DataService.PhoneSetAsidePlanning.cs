/*
 * Plans and packages moving older records off the phone ("setting them aside"), and later refuses
 * reports whose period those moves left incomplete. PlanPhoneSetAside picks, for one kind of
 * record, the rows dated on or before a chosen day, refuses ranges that would break transfers,
 * splits, carried-over budgets or future-dated closes, and splits the data into the text that
 * stays and the text that leaves. The shared overload hashes every input of the plan into a
 * digest. BuildPhoneSetAsideFile turns a plan into the ZIP the user confirms saving. The stored
 * set-aside markers are read back by the tax-year and monthly checks.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.Json;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Each kind loads all of its rows and picks those dated on or before through, ordered by date
    /// then id. Except for the account kind, the row with the highest id is never picked, so at
    /// least one row always stays. For example, notes with ids 1, 2 and 3, all dated before
    /// through, give ids 1 and 2 set aside and id 3 kept. An unknown kind throws ArgumentException.
    /// </summary>
    private PhoneSetAsidePlan PlanPhoneSetAside(Guid householdId, string kind, DateTime through, int accountId, string revision)
    {
        switch (kind)
        {
            case "notes":
            {
                var notes = LoadNotesFromFlatFile();
                // On an empty list the maximum falls back to 0, and with no rows nothing can be
                // picked anyway.
                var newest = notes.Select(n => n.Id).DefaultIfEmpty(0).Max();
                var selected = notes.Where(n => n.Date <= through && n.Id != newest)
                    .OrderBy(n => n.Date).ThenBy(n => n.Id).ToList();
                var ids = selected.Select(n => n.Id).ToHashSet();
                // The remaining text is rebuilt from every note not picked, and the export text
                // from the picked notes. The item count and total feed the single-file overload,
                // which works out the remaining count.
                return PlanPhoneSetAside(householdId, kind, through, accountId, revision, "notes.csv", NotesCsvText(notes.Where(n => !ids.Contains(n.Id))),
                    NotesCsvText(selected), selected.Count, notes.Count, []);
            }
            case "mileage":
            {
                var trips = LoadBusinessMileageFromFlatFile().ToList();
                var newest = trips.Select(t => t.Id).DefaultIfEmpty(0).Max();
                var selected = trips.Where(t => t.TripDate <= through && t.Id != newest)
                    .OrderBy(t => t.TripDate).ThenBy(t => t.Id).ToList();
                var ids = selected.Select(t => t.Id).ToHashSet();
                var plan = PlanPhoneSetAside(householdId, kind, through, accountId, revision, "business-mileage.csv", MileageCsvText(trips.Where(t => !ids.Contains(t.Id))),
                    MileageCsvText(selected), selected.Count, trips.Count, []);
                // ClosesThrough is the latest picked trip day, not through itself, so
                // RefuseFutureClose only objects when a picked trip really lies after today.
                return RefuseFutureClose(kind, plan with
                {
                    ClosesThrough = LatestDay(selected.Select(t => t.TripDate))
                });
            }
            case "receipts":
            {
                var receipts = LoadReceiptsFromFlatFile();
                var newest = receipts.Select(r => r.Id).DefaultIfEmpty(0).Max();
                var setAside = new List<LocalReceiptEntry>();
                long total = 0;
                foreach (var receipt in receipts.Where(r => r.Date <= through && r.Id != newest).OrderBy(r => r.Date).ThenBy(r => r.Id))
                {
                    // The first receipt is always taken, even if it alone is over the budget.
                    // After that the loop stops at the first receipt that would overflow instead
                    // of skipping it, so the picked set stays a date-ordered prefix. With sizes of
                    // 40 MiB, 30 MiB and 1 MiB, only the first is taken: 40 + 30 exceeds 64 MiB,
                    // and the 1 MiB receipt after it is never reached.
                    if (setAside.Count > 0 && total + receipt.SizeBytes > PhoneSetAsideAttachmentBudget) break;
                    setAside.Add(receipt);
                    total += receipt.SizeBytes;
                }
                var ids = setAside.Select(r => r.Id).ToHashSet();
                // Only picked receipts with a non-empty attachment name contribute attachment
                // files, which are later hashed into the digest and copied into the ZIP.
                return PlanPhoneSetAside(householdId, kind, through, accountId, revision, "receipt-evidence.csv", ReceiptsCsvText(receipts.Where(r => !ids.Contains(r.Id))),
                    ReceiptsCsvText(setAside), setAside.Count, receipts.Count,
                    setAside.Where(r => r.AttachmentFileName.Length > 0).Select(r => r.AttachmentFileName).ToArray());
            }
            case "transactions":
            {
                var transactions = LoadLedgerTransactions();
                var newest = transactions.Select(t => t.TransactionId).DefaultIfEmpty(0).Max();
                var selected = transactions.Where(t => t.Date <= through && t.TransactionId != newest).OrderBy(t => t.Date).ThenBy(t => t.TransactionId).ToList();
                var ids = selected.Select(t => t.TransactionId).ToHashSet();
                // Transactions that share a non-empty transfer group are the two sides of one
                // transfer. For example, if transaction 5 is picked and transaction 9 in the same
                // group is not, the next check refuses.
                var transfers = selected.Select(t => t.TransferGroupId)
                    .Where(g => g.Length > 0).ToHashSet(StringComparer.Ordinal);
                if (transactions.Any(t => !ids.Contains(t.TransactionId) && transfers.Contains(t.TransferGroupId)))
                    throw new PhoneExitRefusedException("A transfer in this range is paired with a transaction that would stay. Choose a different day so both sides move together.");
                // Any split attached to a picked transaction refuses the whole range.
                if (LoadAllSplits().Any(s => ids.Contains(s.TransactionId)))
                    throw new PhoneExitRefusedException("A split transaction (one purchase divided across categories) is in this range. Choose an earlier day.");
                // The carried-over budget check runs only when something is actually picked, so an
                // empty pick reaches the "nothing can be set aside" refusal instead.
                if (selected.Count > 0) RefuseCarriedOverBudget(through, wholeAccount: false);
                var plan = PlanPhoneSetAside(householdId, kind, through, accountId, revision, "transactions.csv", WorkbenchLedgerCsvText(transactions.Where(t => !ids.Contains(t.TransactionId))),
                    WorkbenchLedgerCsvText(selected), selected.Count, transactions.Count, []);
                return RefuseFutureClose(kind, plan with
                {
                    ClosesThrough = LatestDay(selected.Select(t => t.Date))
                });
            }
            // Moves one whole account with all its transactions and balances, and there is no
            // newest-id exclusion. The account equal to AccountIdFloor is refused instead.
            // requireItems is false, so an account with no transactions or balances can still be
            // set aside.
            case "account":
            {
                var accounts = LoadAccountsFromFlatFile();
                var account = accounts.SingleOrDefault(a => a.AccountId == accountId);
                if (account is null) throw new ArgumentException("Choose an existing account.");
                if (accountId == AccountIdFloor(accounts, LoadImportAccountReservations()))
                    throw new PhoneExitRefusedException(NewestAccountStaysMessage);
                var ledger = LoadLedgerTransactions();
                var transactions = ledger
                    .Where(t => t.AccountId == accountId)
                    .OrderBy(t => t.Date).ThenBy(t => t.TransactionId).ToList();
                var allBalances = LoadAccountBalancesFromFlatFile();
                var balances = allBalances
                    .Where(b => b.AccountId == accountId)
                    .OrderBy(b => b.AsOfDate).ThenBy(b => b.BalanceId).ToList();
                // The latest day among the account's transactions and balances must not be after
                // through. With no data, DateTime.MinValue passes the check.
                var newestDataDate = transactions.Select(t => t.Date.Date)
                    .Concat(balances.Select(b => b.AsOfDate.Date))
                    .DefaultIfEmpty(DateTime.MinValue).Max();
                if (newestDataDate > through)
                    throw new PhoneExitRefusedException($"This account has items dated as late as {SetAsideDay(newestDataDate)}. Choose that day or later to set the account aside with everything in it.");
                var transactionIds = transactions.Select(t => t.TransactionId).ToHashSet();
                var transferGroups = transactions.Select(t => t.TransferGroupId)
                    .Where(g => g.Length > 0).ToHashSet(StringComparer.Ordinal);
                var linked = ledger
                    .Where(t => transferGroups.Contains(t.TransferGroupId)).ToList();
                // A transfer group that reaches a transaction outside this account refuses. The
                // message suggests the latest date among the linked transactions, since a
                // transactions set-aside through that day moves both sides.
                if (linked.Any(t => !transactionIds.Contains(t.TransactionId)))
                    throw new PhoneExitRefusedException($"A transfer links this account to a transaction in another account. Set aside transactions from all accounts through {SetAsideDay(linked.Max(t => t.Date.Date))} first, which moves both sides together.");
                if (LoadAllSplits().Any(s => transactionIds.Contains(s.TransactionId)))
                    throw new PhoneExitRefusedException("This account has a split transaction (one purchase divided across categories), and the phone can't set aside a split.");
                // closesThrough stays null when there are no transactions, so RefuseFutureClose
                // lets a balances-only account through.
                string? closesThrough = null;
                if (transactions.Count > 0)
                {
                    var latestTransaction = transactions.Max(t => t.Date.Date);
                    // The budget check uses the latest transaction day rather than through,
                    // because the whole account leaves regardless of the chosen day.
                    RefuseCarriedOverBudget(latestTransaction, wholeAccount: true);
                    closesThrough = latestTransaction.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                var balanceIds = balances.Select(b => b.BalanceId).ToHashSet();
                var exports = new List<(string Name, string Content)>();
                // These entries are the rewritten files that stay on the phone. A file is only
                // listed when something is taken out of it, while accounts.csv is always rewritten
                // without this account.
                if (transactions.Count > 0) exports.Add(("transactions.csv", WorkbenchLedgerCsvText(ledger.Where(t => !transactionIds.Contains(t.TransactionId)))));
                if (balances.Count > 0) exports.Add(("account_balances.csv", AccountBalanceAppendText(allBalances.Where(b => !balanceIds.Contains(b.BalanceId)).ToList(), header: true)));
                exports.Add(("accounts.csv", AccountsCsvText(accounts.Where(a => a.AccountId != accountId))));
                // These entries are the set-aside content for the ZIP: the account row, its
                // transactions, and categories.csv when present, since the transactions refer to
                // categories.
                var returned = new List<(string Name, string Content)>
                {
                    ("accounts.csv", AccountsCsvText([account])),
                };
                if (transactions.Count > 0)
                {
                    returned.Add(("transactions.csv", WorkbenchLedgerCsvText(transactions)));
                    if (DataFileExists("categories.csv")) returned.Add(("categories.csv", ReadLocalRecordFile("categories.csv")));
                }
                if (balances.Count > 0)
                    returned.Add(("account_balances.csv", AccountBalanceAppendText(balances, header: true)));
                // Stay-behind files go in the writes slot and set-aside files in the exports slot.
                // The item count adds transactions and balances, and the remaining count is the
                // number of other accounts.
                var plan = PlanPhoneSetAside(householdId, kind, through, accountId, revision,
                    exports.ToArray(), returned.ToArray(), transactions.Count + balances.Count, accounts.Count - 1, [], false);
                // The id floors are the highest set-aside transaction and balance ids, or 0 when
                // there are none.
                return RefuseFutureClose(kind, plan with
                {
                    ClosesThrough = closesThrough,
                    TransactionIdFloor = transactionIds.DefaultIfEmpty(0).Max(),
                    BalanceIdFloor = balanceIds.DefaultIfEmpty(0).Max(),
                    Account = new PhoneSetAsideAccount(account.AccountName,
                        transactions.Count, balances.Count,
                        returned.Any(e => e.Name == "categories.csv"), closesThrough)
                });
            }
            case "balances":
            {
                if (!LoadAccountsFromFlatFile().Any(a => a.AccountId == accountId))
                    throw new ArgumentException("Choose an existing account.");
                var balances = LoadAccountBalancesFromFlatFile();
                var newest = balances.Select(b => b.BalanceId).DefaultIfEmpty(0).Max();
                // The account's latest balance, by OrderAccountBalancesLatestFirst's order, is
                // never picked, as well as the globally newest balance id. The account therefore
                // keeps a current balance.
                var latest = OrderAccountBalancesLatestFirst(balances.Where(b => b.AccountId == accountId)).FirstOrDefault()?.BalanceId;
                var selected = balances.Where(b => b.AccountId == accountId && b.AsOfDate <= through && b.BalanceId != newest && b.BalanceId != latest)
                    .OrderBy(b => b.AsOfDate).ThenBy(b => b.BalanceId).ToList();
                var ids = selected.Select(b => b.BalanceId).ToHashSet();
                // The remaining text keeps every other account's balances untouched. Only picked
                // ids are removed.
                return PlanPhoneSetAside(householdId, kind, through, accountId, revision, "account_balances.csv", AccountBalanceAppendText(balances.Where(b => !ids.Contains(b.BalanceId)).ToList(), header: true),
                    AccountBalanceAppendText(selected, header: true), selected.Count, balances.Count, []);
            }
            default: throw new ArgumentException("Unsupported set-aside kind.");
        }
    }

    // Receipt attachments set aside in one run stay within the phone output limit that
    // BoundedSetAsideStream enforces (64 MiB).
    private const long PhoneSetAsideAttachmentBudget = 64L * 1024L * 1024L;

    /// <summary>
    /// Single-file kinds write and export under the same file name. The remaining count is total
    /// minus picked, so 10 notes with 4 picked leave 6.
    /// </summary>
    private PhoneSetAsidePlan PlanPhoneSetAside(Guid householdId, string kind, DateTime through, int accountId, string revision,
        string file, string remaining, string export, int picked, int total, string[] attachments)
        => PlanPhoneSetAside(householdId, kind, through, accountId, revision, new[] { (file, remaining) }, new[] { (file, export) }, picked, total - picked, attachments, true);

    /// <summary>
    /// Refuses an empty pick when requireItems is set, then builds the plan with a SHA-256 digest
    /// over its inputs. Each value is fed through AppendLengthPrefixed in a fixed order: a version
    /// tag, household, kind, day, account id, revision, every export, every write, then each
    /// attachment's name and content hash. A change to any of these yields a different digest, so
    /// the digest identifies exactly this plan.
    /// </summary>
    private PhoneSetAsidePlan PlanPhoneSetAside(Guid householdId, string kind, DateTime through, int accountId, string revision,
        (string, string)[] writes, (string, string)[] exports, int picked, int remaining, string[] attachments, bool requireItems = true)
    {
        if (requireItems && picked == 0)
            throw new PhoneExitRefusedException("Nothing dated on or before that day can be set aside.");
        LengthPrefixedDigest state;
        // Only the account kind writes more than one file, so only there do file names enter the digest.
        var includeFileNames = kind == "account";
        state.digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            AppendLengthPrefixed("phone-set-aside-v1", ref state);
            AppendLengthPrefixed(householdId.ToString("D"), ref state);
            AppendLengthPrefixed(kind, ref state);
            AppendLengthPrefixed(through.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ref state);
            AppendLengthPrefixed(accountId.ToString(CultureInfo.InvariantCulture), ref state);
            AppendLengthPrefixed(revision, ref state);
            foreach (var (exportFile, exportText) in exports)
            {
                if (includeFileNames) AppendLengthPrefixed(exportFile, ref state);
                AppendLengthPrefixed(exportText, ref state);
            }
            foreach (var (writeFile, writeText) in writes)
            {
                if (includeFileNames) AppendLengthPrefixed(writeFile, ref state);
                AppendLengthPrefixed(writeText, ref state);
            }
            foreach (var attachment in attachments)
            {
                // Attachments enter the digest by the hex SHA-256 of their bytes rather than the
                // raw bytes. The buffer is zeroed once it has been hashed.
                var bytes = ReadDataBytes(attachment);
                try
                {
                    AppendLengthPrefixed(attachment, ref state);
                    AppendLengthPrefixed(Convert.ToHexString(SHA256.HashData(bytes)), ref state);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
            return new PhoneSetAsidePlan(writes, exports, picked, remaining, attachments, Convert.ToHexString(state.digest.GetHashAndReset()));
        }
        finally
        {
            // The hash object is disposed on both the success and the refusal paths.
            state.digest?.Dispose();
        }
    }

    /// <summary>
    /// Passes the plan through unchanged when it has no ClosesThrough or that day is not after
    /// today. Otherwise it refuses with a kind-specific message. Kinds other than mileage and
    /// account fall into the transaction wording.
    /// </summary>
    private static PhoneSetAsidePlan RefuseFutureClose(string kind, PhoneSetAsidePlan plan)
    {
        if (plan.ClosesThrough is null || ParseLocalDate(plan.ClosesThrough) <= DateTime.Today)
            return plan;
        var day = SetAsideDay(ParseLocalDate(plan.ClosesThrough));
        var message = kind switch
        {
            "mileage" => $"A mileage trip in this range is dated {day}, after today. Setting it aside would stop this phone taking new entries dated on or before that day. Choose a day before it, or set this aside once that date has passed. If the trip's date was entered by mistake, correct it first.",
            "account" => $"This account has a transaction dated {day}, after today. Setting the account aside would stop this phone taking new entries dated on or before that day. Set the account aside once that date has passed. If that date was entered by mistake, correct it first.",
            _ => $"A transaction in this range is dated {day}, after today. Setting it aside would stop this phone taking new entries dated on or before that day. Choose a day before it, or set this aside once that date has passed. If the date was entered by mistake, correct it first.",
        };
        throw new PhoneExitRefusedException(message);
    }

    // Spending history is saved per month, so budget lines that carry
    // their leftover into later months read everything dated on or
    // before their month. A set-aside date inside such a month would
    // silently change those carried amounts on the surviving phone.
    private void RefuseCarriedOverBudget(DateTime through, bool wholeAccount)
    {
        // Works at month granularity. A through day in the middle of a month becomes the first of
        // that month, so a rollover line stored for that month or any earlier one refuses.
        var throughMonth = new DateTime(through.Year, through.Month, 1);
        var carried = LoadStoredBudgetMonthRows()
            .Where(row => row.Rollover && row.Month <= throughMonth)
            .Select(row => row.Month).ToList();
        if (carried.Count == 0) return;
        // The message names the earliest carried month and the through month in invariant-culture
        // English month names.
        var from = carried.Min().ToString("MMMM yyyy", CultureInfo.InvariantCulture);
        var through1 = throughMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
        var message = wholeAccount
            ? $"A budget line carries its leftover into later months, starting in {from}, and that carry-over reads this account's spending. " +
              $"Turn off carry-over for budget lines in {through1} and earlier, then set the account aside."
            : $"A budget line carries its leftover into later months, starting in {from}, and that carry-over reads these transactions. " +
              $"Turn off carry-over for budget lines in {through1} and earlier, or choose a day before {from}.";
        throw new PhoneExitRefusedException(message);
    }

    // The confirmable file: a ZIP holding what will be set aside plus
    // the accounts and categories rows it refers to.
    private byte[] BuildPhoneSetAsideFile(string kind, DateTime through, PhoneSetAsidePlan plan)
    {
        // The set-aside stream caps the output size. The archive is opened with leaveOpen true,
        // and ToArray is called only after the archive block ends, so the ZIP's closing directory
        // is already written to the stream.
        using var output = new BoundedSetAsideStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Text(string name, string content)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                // Every entry gets the same fixed timestamp instead of the current time, so the
                // archive bytes depend only on the content.
                entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                // UTF-8 is written without a byte order mark.
                using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                writer.Write(content);
            }
            Text("README.txt", PhoneSetAsideReadme(kind, through, plan.ItemCount, plan.Account));
            foreach (var (name, content) in plan.Exports) Text(name, content);
            // The transactions and balances kinds add the current accounts.csv for reference. The
            // account kind already carries its own account row in its exports.
            if (kind == "transactions" || kind == "balances") Text("accounts.csv", ReadLocalRecordFile("accounts.csv"));
            if (kind == "transactions" && DataFileExists("categories.csv")) Text("categories.csv", ReadLocalRecordFile("categories.csv"));
            foreach (var fileName in plan.AttachmentFiles)
            {
                // No compression: JPEGs do not shrink, and compressing
                // them would burn CPU on the phone for nothing.
                var bytes = ReadDataBytes(fileName);
                try
                {
                    var entry = zip.CreateEntry(fileName, CompressionLevel.NoCompression);
                    entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using var stream = entry.Open();
                    stream.Write(bytes);
                }
                finally
                {
                    // Attachment buffers are zeroed after being written, as they are when hashed
                    // during planning.
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Null is accepted. Any other value must be exactly yyyy-MM-dd with a year from 1900 to 2199.
    /// </summary>
    private static bool IsStoredSetAsideThrough(string? value)
    {
        if (value is null) return true;
        if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return false;
        return parsed.Year is >= 1900 and <= 2199;
    }

    /// <summary>
    /// Keeps the later of the stored and the new day. An ordinal comparison is enough here because
    /// fixed-width yyyy-MM-dd text sorts in date order. A null current value always takes the new
    /// day.
    /// </summary>
    private static string? LaterSetAsideThrough(string? current, string throughDate)
    {
        var candidate = ParseLocalDate(throughDate).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return current is null || string.CompareOrdinal(current, candidate) < 0 ? candidate : current;
    }

    (string? TransactionsThrough, string? MileageThrough) ReadPhoneSetAsideMarkers(Guid householdId)
    {
        // The transactions marker comes from the record journal, and the mileage marker comes from
        // the capture journal.
        return (ReadLocalRecordJournal(householdId).TransactionsSetAsideThrough,
            ReadCaptureJournal(householdId).MileageSetAsideThrough);
    }

    // Tax figures give the picture for a whole year. A year half set
    // aside would total up to something true but incomplete, so the year
    // is refused outright when either kind of record was set aside
    // within it.
    private void RequirePhoneTaxYearNotSetAside(Guid householdId, int taxYear)
    {
        // Any tax year up to and including the year of a marker is refused. A transactions marker
        // in some year refuses that year's figures and every earlier year's figures.
        var (transactions, mileage) = ReadPhoneSetAsideMarkers(householdId);
        if (transactions is not null && taxYear <= ParseLocalDate(transactions).Year)
            throw new PhoneSetAsidePeriodException(SetAsidePeriodMessage("Transactions", transactions, $"{taxYear.ToString(CultureInfo.InvariantCulture)} figures"));
        if (mileage is not null && taxYear <= ParseLocalDate(mileage).Year)
            throw new PhoneSetAsidePeriodException(SetAsidePeriodMessage("Mileage trips", mileage, $"{taxYear.ToString(CultureInfo.InvariantCulture)} figures"));
    }

    // A monthly summary covers exactly one month.
    private void RequirePhoneMonthNotSetAside(Guid householdId, DateTime month)
    {
        var transactions = ReadLocalRecordJournal(householdId).TransactionsSetAsideThrough;
        // A month is refused when its first day is on or before the marker. A marker on the 10th
        // of a month therefore refuses that whole month and all earlier ones.
        if (transactions is not null && new DateTime(month.Year, month.Month, 1) <= ParseLocalDate(transactions))
            throw new PhoneSetAsidePeriodException(SetAsidePeriodMessage("Transactions", transactions, $"{month.ToString("MMMM yyyy", CultureInfo.InvariantCulture)} summary"));
    }

    /// <summary>
    /// Builds the refusal text from the item name, the stored day shown through SetAsideDay, and
    /// the period being reported.
    /// </summary>
    private static string SetAsidePeriodMessage(string items, string through, string period)
        => $"{items} dated on or before {SetAsideDay(ParseLocalDate(through))} were set aside from this phone, so its {period} would leave them out. " +
           "They were copied into the file you confirmed saving when you set them aside.";
}
