/*
 * Reads and writes the ledger's transactions, a per-transaction change audit, accounts, balances
 * and loans, and projects loan amortization schedules. Ledger writes replace the whole
 * transactions.csv and then invalidate the transaction cache. Audit rows are built by Audit and
 * Snapshot and appended with JSON before/after snapshots. LoadTransactionAudit reads them back and
 * drops any row whose snapshots fail to parse or validate. The account, balance, loan and ledger
 * loaders try the SQLite read snapshot first and fall back to CSV files. SaveLoan rewrites
 * loans.csv inside the data write lock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ClosedXML.Excel;
using CsvHelper;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Replaces transactions.csv with one row per transaction, in the order given, using
    /// invariant-culture numbers, "yyyy-MM-dd" dates and lowercase "true"/"false" so the file reads
    /// the same under any locale.
    /// </summary>
    private void WriteWorkbenchLedger(IEnumerable<LedgerTransaction> transactions)
    {
        var sw = new StringWriter(CultureInfo.InvariantCulture);
        sw.WriteLine(TransactionsCsvHeader);
        foreach (var t in transactions)
        {
            WriteCsvRow(sw,
                t.TransactionId.ToString(CultureInfo.InvariantCulture),
                t.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                t.AccountId.ToString(CultureInfo.InvariantCulture),
                t.AccountName,
                t.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                t.Description,
                t.Payee,
                t.CategoryId?.ToString(CultureInfo.InvariantCulture) ?? "",
                t.Subcategory,
                t.Tags,
                t.TransferGroupId,
                t.Source,
                t.Notes,
                t.ExcludedFromBudget ? "true" : "false",
                t.CategorySource);
        }
        // The cache is invalidated only after the file has been written, so a read that follows
        // reloads the new rows rather than serving the old ones.
        WriteDataText("transactions.csv", sw.ToString());
        _txCache.Invalidate();
    }

    /// <summary>
    /// Takes the entries as a list once so the sequence is enumerated a single time; an empty batch
    /// returns before the file is touched, so no header-only file is ever created.
    /// </summary>
    private void AppendTransactionAudit(IEnumerable<TransactionAuditEntry> entries)
    {
        var batch = entries.ToList();
        if (batch.Count == 0)
        {
            return;
        }
        var sw = new StringWriter(CultureInfo.InvariantCulture);
        // The header goes in only when the file does not exist yet, so repeated appends add rows
        // under a single header line.
        if (!DataFileExists(TransactionAuditFile))
        {
            sw.WriteLine(TransactionAuditHeader);
        }

        foreach (var entry in batch)
        {
            // A null Before or After is stored as an empty cell. The timestamp uses the round-trip
            // "O" format, which LoadTransactionAudit parses back with RoundtripKind.
            WriteCsvRow(sw,
                entry.MutationId,
                entry.TransactionId.ToString(CultureInfo.InvariantCulture),
                entry.Action,
                entry.ChangedAtUtc.ToString("O", CultureInfo.InvariantCulture),
                entry.Before is null ? "" : JsonSerializer.Serialize(entry.Before, TransactionAuditJson),
                entry.After is null ? "" : JsonSerializer.Serialize(entry.After, TransactionAuditJson));
        }
        AppendDataText(TransactionAuditFile, sw.ToString());
    }

    /// <summary>
    /// A missing audit file yields an empty list. Otherwise each CSV row becomes an entry only if
    /// it passes the checks below.
    /// </summary>
    private List<TransactionAuditEntry> LoadTransactionAudit()
    {
        if (!DataFileExists(TransactionAuditFile))
        {
            return [];
        }
        var entries = new List<TransactionAuditEntry>();
        foreach (var row in ReadCsv(TransactionAuditFile))
        {
            // Rows with a non-integer TransactionId or a blank MutationId are skipped.
            if (!int.TryParse(row.GetValueOrDefault("TransactionId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var transactionId))
            {
                continue;
            }
            var mutationId = row.GetValueOrDefault("MutationId", "").Trim();
            if (mutationId.Length == 0)
            {
                continue;
            }
            var beforeJson = row.GetValueOrDefault("BeforeJson", "");
            var afterJson = row.GetValueOrDefault("AfterJson", "");
            var before = DeserializeAuditSnapshot(beforeJson);
            var after = DeserializeAuditSnapshot(afterJson);
            // A row is kept only if every non-blank JSON cell deserializes, each present snapshot
            // passes IsValidAuditSnapshot for this row's id, and at least one snapshot exists. For
            // example, a blank BeforeJson with a valid AfterJson is kept with Before null. A
            // malformed AfterJson also gives a null after, but the cell is not blank, so the row
            // is dropped.
            if (!string.IsNullOrWhiteSpace(beforeJson) && before is null
                || !string.IsNullOrWhiteSpace(afterJson) && after is null
                || before is not null && !IsValidAuditSnapshot(before, transactionId)
                || after is not null && !IsValidAuditSnapshot(after, transactionId)
                || before is null && after is null)
            {
                continue;
            }
            // An unparseable timestamp becomes DateTime.MinValue instead of causing the row to be
            // dropped.
            var changedAt = DateTime.TryParse(row.GetValueOrDefault("ChangedAtUtc", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedChangedAt)
                ? parsedChangedAt
                : DateTime.MinValue;
            entries.Add(new TransactionAuditEntry
            {
                MutationId = mutationId,
                TransactionId = transactionId,
                Action = row.GetValueOrDefault("Action", ""),
                ChangedAtUtc = changedAt,
                Before = before,
                After = after,
            });
        }
        return entries;
    }

    /// <summary>
    /// Blank text and malformed JSON both return null. The caller tells them apart by checking
    /// whether the cell itself was blank.
    /// </summary>
    private static TransactionAuditSnapshot? DeserializeAuditSnapshot(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<TransactionAuditSnapshot>(json, TransactionAuditJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A snapshot must carry a transaction and a split list, and its id must match the audit row.
    /// The date must be non-default and every listed string field non-null. Every split must belong
    /// to the same transaction, have a positive CategoryId and non-null Notes. An empty split list
    /// passes because All returns true on an empty sequence.
    /// </summary>
    private static bool IsValidAuditSnapshot(TransactionAuditSnapshot snapshot, int transactionId)
    {
        var transaction = snapshot.Transaction;
        if (transaction is null || snapshot.Splits is null || transaction.TransactionId != transactionId)
        {
            return false;
        }
        if (transaction.Date == default
            || transaction.AccountName is null
            || transaction.Description is null
            || transaction.Payee is null
            || transaction.Subcategory is null
            || transaction.Tags is null
            || transaction.TransferGroupId is null
            || transaction.Source is null
            || transaction.Notes is null
            || transaction.CategorySource is null)
        {
            return false;
        }
        return snapshot.Splits.All(split =>
            split.TransactionId == transactionId
            && split.CategoryId > 0
            && split.Notes is not null);
    }

    /// <summary>
    /// Stamps the entry with DateTime.UtcNow at the moment of the call, so the entry should be
    /// built when the change happens.
    /// </summary>
    private static TransactionAuditEntry Audit(
        string mutationId,
        int transactionId,
        string action,
        TransactionAuditSnapshot? before,
        TransactionAuditSnapshot? after) =>
        new()
        {
            MutationId = mutationId,
            TransactionId = transactionId,
            Action = action,
            ChangedAtUtc = DateTime.UtcNow,
            Before = before,
            After = after,
        };

    /// <summary>
    /// Builds new transaction and split objects field by field, with splits ordered by SplitId.
    /// Changing the source objects later therefore leaves an already-taken snapshot as it was.
    /// </summary>
    private static TransactionAuditSnapshot Snapshot(LedgerTransaction transaction, IEnumerable<TransactionSplit> splits) =>
        new()
        {
            Transaction = CopyWorkbenchTransaction(transaction),
            Splits = splits
                .OrderBy(s => s.SplitId)
                .Select(s => new TransactionSplit
                {
                    SplitId = s.SplitId,
                    TransactionId = s.TransactionId,
                    CategoryId = s.CategoryId,
                    Amount = s.Amount,
                    Notes = s.Notes,
                    CreatedAt = s.CreatedAt,
                })
                .ToList(),
        };

    /// <summary>
    /// Produces a comparison string for a snapshot; null gives "&lt;missing&gt;". The date is cut
    /// to the day and amounts are fixed to two decimals. Splits are sorted by CategoryId, Amount
    /// and Notes, and SplitId and CreatedAt are dropped. For example, splits (category 5, 10) and
    /// (category 3, 2.5) in either order serialize with category 3 first as "2.50", so snapshots
    /// that differ only in split ids, split order, creation time or time of day match.
    /// </summary>
    private static string SnapshotFingerprint(TransactionAuditSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return "<missing>";
        }
        var t = snapshot.Transaction;
        return JsonSerializer.Serialize(new
        {
            t.TransactionId,
            Date = t.Date.Date,
            t.AccountId,
            t.AccountName,
            Amount = t.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            t.Description,
            t.Payee,
            t.CategoryId,
            t.Subcategory,
            t.Tags,
            t.TransferGroupId,
            t.Source,
            t.Notes,
            t.ExcludedFromBudget,
            t.CategorySource,
            Splits = snapshot.Splits
                .OrderBy(s => s.CategoryId)
                .ThenBy(s => s.Amount)
                .ThenBy(s => s.Notes)
                .Select(s => new
                {
                    s.CategoryId,
                    Amount = s.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                    s.Notes,
                })
                .ToArray(),
        }, TransactionAuditJson);
    }

    /// <summary>
    /// Field-by-field copy that Snapshot uses, so the audit copy does not share the instance held
    /// by the caller.
    /// </summary>
    private static LedgerTransaction CopyWorkbenchTransaction(LedgerTransaction t) =>
        new LedgerTransaction
        {
            TransactionId = t.TransactionId,
            Date = t.Date,
            AccountId = t.AccountId,
            AccountName = t.AccountName,
            Amount = t.Amount,
            Description = t.Description,
            Payee = t.Payee,
            CategoryId = t.CategoryId,
            Subcategory = t.Subcategory,
            Tags = t.Tags,
            TransferGroupId = t.TransferGroupId,
            Source = t.Source,
            Notes = t.Notes,
            ExcludedFromBudget = t.ExcludedFromBudget,
            CategorySource = t.CategorySource,
        };

    /// <summary>
    /// Zero and negative ids become null, so 0 maps to null and 7 stays 7.
    /// </summary>
    private static int? NormalizeCategoryId(int? categoryId) =>
        categoryId is > 0 ? categoryId : null;

    /// <summary>
    /// Null becomes "" and other text is trimmed.
    /// </summary>
    private static string NormalizeWorkbenchText(string? value) =>
        (value ?? "").Trim();

    /// <summary>
    /// Splits on commas, trims each tag, drops empty ones and removes case-insensitive duplicates,
    /// keeping the first spelling. For example, " food,Food, ,travel" becomes "food, travel".
    /// </summary>
    private static string NormalizeTags(string? value) =>
        string.Join(", ", (value ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Uses the payee when it has any non-whitespace text, otherwise the description.
    /// </summary>
    private static string DisplayTransactionName(LedgerTransaction row) =>
        !string.IsNullOrWhiteSpace(row.Payee) ? row.Payee : row.Description;

    /// <summary>
    /// Returns a fresh GUID as 32 hex digits without hyphens.
    /// </summary>
    private static string NewTransactionMutationId() =>
        Guid.NewGuid().ToString("N");

    /// <summary>
    /// A blank name returns null rather than an empty set. Otherwise the result holds the names of
    /// accounts whose Owner equals the given name or "Joint", compared case-insensitively.
    /// </summary>
    public HashSet<string>? VisibleAccountNamesForOwner(string? partnerShortName)
    {
        if (string.IsNullOrWhiteSpace(partnerShortName)) return null;
        return LoadAccounts()
            .Where(a => string.Equals(a.Owner, partnerShortName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(a.Owner, "Joint", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.AccountName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns accounts from the SQLite read snapshot when one loads, mapped through
    /// CopyPersonalAccount into a new list; otherwise reads accounts.csv.
    /// </summary>
    public List<Account> LoadAccounts()
    {
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Accounts.Select(CopyPersonalAccount).ToList();
        }

        return LoadAccountsFromFlatFile();
    }

    /// <summary>
    /// Unparseable fields fall back to defaults: AccountId 0, Closed false, LinkedPartnerId null.
    /// </summary>
    private List<Account> LoadAccountsFromFlatFile()
    {
        return ReadCsv("accounts.csv").Select(r => new Account
        {
            AccountId = int.TryParse(r.GetValueOrDefault("AccountId", ""), out var id) ? id : 0,
            AccountName = r.GetValueOrDefault("AccountName", ""),
            Institution = r.GetValueOrDefault("Institution", ""),
            AccountType = r.GetValueOrDefault("AccountType", ""),
            AccountSubtype = r.GetValueOrDefault("AccountSubtype", ""),
            Owner = r.GetValueOrDefault("Owner", ""),
            Last4 = r.GetValueOrDefault("Last4", ""),
            Apy = r.GetValueOrDefault("APY", ""),
            OpenedDate = ParseDate(r.GetValueOrDefault("OpenedDate", "")),
            Notes = r.GetValueOrDefault("Notes", ""),
            Closed = bool.TryParse(r.GetValueOrDefault("Closed", ""), out var c) && c,
            LinkedPartnerId = int.TryParse(r.GetValueOrDefault("LinkedPartnerId", ""), out var p) ? p : null
        }).ToList();
    }

    /// <summary>
    /// Same pattern as LoadAccounts: the SQLite snapshot first, then account_balances.csv.
    /// </summary>
    public List<AccountBalance> LoadAccountBalances()
    {
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.AccountBalances.Select(CopyPersonalAccountBalance).ToList();
        }

        return LoadAccountBalancesFromFlatFile();
    }

    /// <summary>
    /// A missing or unparseable AsOfDate becomes DateTime.MinValue, and the ids default to 0.
    /// </summary>
    private List<AccountBalance> LoadAccountBalancesFromFlatFile()
    {
        return ReadCsv("account_balances.csv").Select(r => new AccountBalance
        {
            BalanceId = int.TryParse(r.GetValueOrDefault("BalanceId", ""), out var id) ? id : 0,
            AccountId = int.TryParse(r.GetValueOrDefault("AccountId", ""), out var aid) ? aid : 0,
            AsOfDate = ParseDate(r.GetValueOrDefault("AsOfDate", "")) ?? DateTime.MinValue,
            Balance = ParseMoney(r.GetValueOrDefault("Balance", "")),
            VestedBalance = ParseMoneyNullable(r.GetValueOrDefault("VestedBalance", "")),
            LoanOutstanding = ParseMoneyNullable(r.GetValueOrDefault("LoanOutstanding", "")),
            Source = r.GetValueOrDefault("Source", ""),
            Notes = r.GetValueOrDefault("Notes", "")
        }).ToList();
    }

    public List<Loan> LoadLoans()
    {
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Loans.Select(CopyPersonalLoan).ToList();
        }

        return LoadLoansFromFlatFile();
    }

    /// <summary>
    /// Unlike the account loaders, this returns an empty list when loans.csv is absent.
    /// </summary>
    private List<Loan> LoadLoansFromFlatFile()
    {
        if (!DataFileExists("loans.csv")) return [];
        return ReadCsv("loans.csv").Select(r => new Loan
        {
            AccountId = int.TryParse(r.GetValueOrDefault("AccountId", ""), out var id) ? id : 0,
            LoanType = r.GetValueOrDefault("LoanType", ""),
            OriginalPrincipal = ParseMoney(r.GetValueOrDefault("OriginalPrincipal", "")),
            Apr = ParseMoney(r.GetValueOrDefault("APR", "")),
            OriginationDate = ParseDate(r.GetValueOrDefault("OriginationDate", "")),
            MaturityDate = ParseDate(r.GetValueOrDefault("MaturityDate", "")),
            MonthlyPayment = ParseMoney(r.GetValueOrDefault("MonthlyPayment", "")),
            EscrowMonthly = ParseMoneyNullable(r.GetValueOrDefault("EscrowMonthly", "")),
            NextPaymentDate = ParseDate(r.GetValueOrDefault("NextPaymentDate", "")),
            Collateral = r.GetValueOrDefault("Collateral", ""),
            Notes = r.GetValueOrDefault("Notes", "")
        }).ToList();
    }

    /// <summary>
    /// Under the data write lock it loads every loan, removes any with the same AccountId, adds the
    /// given loan and rewrites loans.csv sorted by AccountId. AccountId therefore acts as the key,
    /// leaving at most one loan per account after the save. APR is written with four decimals,
    /// while the money fields use two.
    /// </summary>
    public void SaveLoan(Loan loan)
    {
        WithDataWriteLock(() =>
        {
            var loans = LoadLoans();
            loans.RemoveAll(l => l.AccountId == loan.AccountId);
            loans.Add(loan);
            var sw = new StringWriter();
            sw.WriteLine("AccountId,LoanType,OriginalPrincipal,APR,OriginationDate,MaturityDate,MonthlyPayment,EscrowMonthly,NextPaymentDate,Collateral,Notes");
            foreach (var l in loans.OrderBy(l => l.AccountId))
            {
                WriteCsvRow(sw,
                    l.AccountId.ToString(CultureInfo.InvariantCulture),
                    l.LoanType,
                    l.OriginalPrincipal.ToString("0.00", CultureInfo.InvariantCulture),
                    l.Apr.ToString("0.0000", CultureInfo.InvariantCulture),
                    l.OriginationDate?.ToString("yyyy-MM-dd") ?? "",
                    l.MaturityDate?.ToString("yyyy-MM-dd") ?? "",
                    l.MonthlyPayment.ToString("0.00", CultureInfo.InvariantCulture),
                    l.EscrowMonthly?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    l.NextPaymentDate?.ToString("yyyy-MM-dd") ?? "",
                    l.Collateral, l.Notes);
            }
            WriteDataText("loans.csv", sw.ToString());
        });
    }

    /// <summary>
    /// Simulates monthly payments from startBalance. It returns no rows when the payment is not
    /// positive, the APR is negative or the balance is not positive. maxRows caps the number of
    /// months simulated.
    /// </summary>
    public List<AmortizationRow> ProjectLoanAmortization(
        Loan loan,
        decimal startBalance,
        DateTime startDate,
        decimal extraMonthlyPrincipal = 0m,
        int maxRows = 720)
    {
        var rows = new List<AmortizationRow>();
        if (loan.MonthlyPayment <= 0 || loan.Apr < 0 || startBalance <= 0) return rows;

        // APR is an annual percentage, so 6 gives 0.005 per month.
        var monthlyRate = loan.Apr / 100m / 12m;
        var balance = startBalance;
        var date = startDate;

        for (int i = 0; i < maxRows; i++)
        {
            // Once the date reaches maturity, the remaining balance is paid off in one last row
            // dated at maturity, adding one month of interest. That row is flagged as a balloon
            // when the balance is more than twice the monthly payment.
            if (loan.MaturityDate is { } maturity && date >= maturity)
            {
                var isBalloon = balance > loan.MonthlyPayment * 2;
                var interest = Math.Round(balance * monthlyRate, 2);
                rows.Add(new AmortizationRow
                {
                    Date = maturity,
                    Payment = balance + interest,
                    Principal = balance,
                    Interest = interest,
                    Balance = 0m,
                    IsBalloon = isBalloon
                });
                break;
            }

            // Interest is rounded to cents each month, and principal is the payment minus interest
            // plus any extra. For example, a balance of 1000 at 12% APR gives interest 10.00; with
            // a payment of 100, principal is 90 and the balance drops to 910.
            var interestPortion = Math.Round(balance * monthlyRate, 2);
            var principalPortion = loan.MonthlyPayment - interestPortion + extraMonthlyPrincipal;
            var payment = loan.MonthlyPayment + extraMonthlyPrincipal;

            // When the principal would clear the balance, it is capped at the balance and the
            // payment shrinks to match. For example, a balance of 50 with 0.50 interest pays 50.50
            // and ends the schedule.
            if (principalPortion >= balance)
            {
                principalPortion = balance;
                payment = balance + interestPortion;
                rows.Add(new AmortizationRow
                {
                    Date = date, Payment = payment, Principal = principalPortion,
                    Interest = interestPortion, Balance = 0m, IsBalloon = false
                });
                break;
            }

            balance -= principalPortion;
            rows.Add(new AmortizationRow
            {
                Date = date, Payment = payment, Principal = principalPortion,
                Interest = interestPortion, Balance = balance, IsBalloon = false
            });
            // AddMonths clamps to the last day of the month, so a Jan 31 start moves to Feb 28 or
            // 29, and later rows keep that smaller day.
            date = date.AddMonths(1);
        }
        return rows;
    }

    /// <summary>
    /// Same pattern as the other loaders: the SQLite snapshot's transactions first, then the
    /// flat-file loader.
    /// </summary>
    public List<LedgerTransaction> LoadLedgerTransactions()
    {
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Transactions.Select(CopyPersonalLedgerTransaction).ToList();
        }

        return LoadLedgerTransactionsFromFlatFile();
    }
}
