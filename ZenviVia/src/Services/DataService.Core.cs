using System.Globalization;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Name of the reservations file. It is the third file folded into the balance-import revision
    /// token below.
    /// </summary>
    private const string ImportAccountReservationsFile = "import-account-reservations.csv";
    public const int RetirementPlanLimit = 12;
    /// <summary>
    /// Header for a newly created transactions.csv. Its 17 columns are in the same order as the
    /// values AppendLedgerTransactions passes to WriteCsvRow, so a column added here needs a
    /// matching value there.
    /// </summary>
    private const string TransactionsCsvHeader = "TransactionId,Date,AccountId,AccountName,Amount,Description,Payee,CategoryId,Subcategory,Tags,TransferGroupId,Source,Notes,ExcludedFromBudget,CategorySource,SourceRowIdentity,ReportExclusionOverride";
    // The older layouts an append still accepts: without the report-exclusion column, without the
    // source-row identity (the 003 ledger), and as the schema migration first wrote it.
    private const string TransactionsCsvHeaderWithoutReportExclusionOverride = "TransactionId,Date,AccountId,AccountName,Amount,Description,Payee,CategoryId,Subcategory,Tags,TransferGroupId,Source,Notes,ExcludedFromBudget,CategorySource,SourceRowIdentity";
    private const string TransactionsCsvHeaderWithoutSourceRowIdentity = "TransactionId,Date,AccountId,AccountName,Amount,Description,Payee,CategoryId,Subcategory,Tags,TransferGroupId,Source,Notes,ExcludedFromBudget,CategorySource";
    private const string TransactionsCsvHeaderFromInitialMigration = "TransactionId,Date,AccountId,AccountName,Amount,Description,Payee,CategoryId,Subcategory,Tags,TransferGroupId,Source,Notes,ExcludedFromBudget";

    /// <summary>
    /// Builds a fingerprint of the balance-import inputs for one destination account. Any change to
    /// the account id, accounts.csv, account_balances.csv or the reservations file gives a
    /// different token, so a token taken earlier can be compared with a fresh one to see whether
    /// that data moved.
    /// </summary>
    public string BalanceImportRevisionToken(int destinationAccountId)
    {
        string Read(string fileName)
        {
            // A missing file reads as an empty string, so a missing file and an empty file give
            // the same token.
            return DataFileExists(fileName) ? ReadDataText(fileName) : "";
        }

        // The NUL separator keeps the parts from running into each other, so content moved from
        // the end of one file to the start of the next still changes the material. The leading tag
        // string is part of the hashed material.
        var material = string.Join('\0',
            "balance-import-review-v1",
            destinationAccountId.ToString(CultureInfo.InvariantCulture),
            Read("accounts.csv"),
            Read("account_balances.csv"),
            Read(ImportAccountReservationsFile));
        // SHA-256 over the UTF-8 bytes, returned as 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
    }

    public HashSet<string>? VisibleAccountNamesForOwner(string? partnerShortName)
    {
        // A blank partner gives null rather than an empty set, so a caller can tell "no partner
        // given" apart from "partner with no visible accounts".
        if (string.IsNullOrWhiteSpace(partnerShortName)) return null;
        // Keeps accounts owned by the partner or by "Joint", comparing case-insensitively. The set
        // is also case-insensitive, so names that differ only in case collapse to one entry.
        return LoadAccounts()
            .Where(a => string.Equals(a.Owner, partnerShortName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(a.Owner, "Joint", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.AccountName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------
    // Accounts
    // ---------------------------------------------------------------

    public List<Account> LoadAccounts()
    {
        // When the personal SQLite read snapshot is available it is used instead of accounts.csv.
        // Each account is passed through CopyPersonalAccount before it is returned.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Accounts.Select(CopyPersonalAccount).ToList();
        }

        return LoadAccountsFromFlatFile();
    }

    private List<Account> LoadAccountsFromFlatFile()
    {
        // Fields that are missing or fail to parse fall back to defaults. An id becomes 0, Closed
        // is false unless the text parses as a boolean true, and an empty LinkedPartnerId stays
        // null.
        return ReadCsv("accounts.csv")
            .Select(r => new Account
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
                LinkedPartnerId = int.TryParse(r.GetValueOrDefault("LinkedPartnerId", ""), out var linked) ? linked : null
            })
            .ToList();
    }

    // ---------------------------------------------------------------
    // Account balances
    // ---------------------------------------------------------------

    public List<AccountBalance> LoadAccountBalances()
    {
        // Same snapshot-first order as LoadAccounts. The CSV is read only when no snapshot is
        // available.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.AccountBalances.Select(CopyPersonalAccountBalance).ToList();
        }

        return LoadAccountBalancesFromFlatFile();
    }

    private List<AccountBalance> LoadAccountBalancesFromFlatFile()
    {
        // A balance row with an unparsable date gets DateTime.MinValue rather than null, so it
        // sorts before every real date.
        return ReadCsv("account_balances.csv")
            .Select(r => new AccountBalance
            {
                BalanceId = int.TryParse(r.GetValueOrDefault("BalanceId", ""), out var id) ? id : 0,
                AccountId = int.TryParse(r.GetValueOrDefault("AccountId", ""), out var acctId) ? acctId : 0,
                AsOfDate = ParseDate(r.GetValueOrDefault("AsOfDate", "")) ?? DateTime.MinValue,
                Balance = ParseMoney(r.GetValueOrDefault("Balance", "")),
                VestedBalance = ParseMoneyNullable(r.GetValueOrDefault("VestedBalance", "")),
                LoanOutstanding = ParseMoneyNullable(r.GetValueOrDefault("LoanOutstanding", "")),
                Source = r.GetValueOrDefault("Source", ""),
                Notes = r.GetValueOrDefault("Notes", "")
            })
            .ToList();
    }

    // ---------------------------------------------------------------
    // Loans
    // ---------------------------------------------------------------

    public List<Loan> LoadLoans()
    {
        // Snapshot first, then loans.csv, as with the other loaders.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Loans.Select(CopyPersonalLoan).ToList();
        }

        return LoadLoansFromFlatFile();
    }

    private List<Loan> LoadLoansFromFlatFile()
    {
        // A missing loans.csv yields an empty list instead of being passed to ReadCsv.
        if (!DataFileExists("loans.csv"))
        {
            return new List<Loan>();
        }
        return ReadCsv("loans.csv")
            .Select(r => new Loan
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
            })
            .ToList();
    }

    /// <summary>
    /// Upserts a loan keyed by AccountId and rewrites loans.csv in full inside the data write lock.
    /// </summary>
    public void SaveLoan(Loan loan)
    {
        WithDataWriteLock(() =>
        {
            // The current list comes from LoadLoans, so it reflects the SQLite snapshot when one
            // is available. The result is then written to loans.csv.
            var loans = LoadLoans();
            // Removes every loan for the same account before adding the new one, which keeps at
            // most one loan per AccountId.
            loans.RemoveAll(l => l.AccountId == loan.AccountId);
            loans.Add(loan);

            var sw = new StringWriter();
            sw.WriteLine("AccountId,LoanType,OriginalPrincipal,APR,OriginationDate,MaturityDate,MonthlyPayment,EscrowMonthly,NextPaymentDate,Collateral,Notes");
            // Rows are written sorted by AccountId, so the file order is stable regardless of the
            // order in which loans were saved.
            foreach (var l in loans.OrderBy(l => l.AccountId))
            {
                // Money is written with two decimals and APR with four, all in invariant culture.
                // A null escrow or date becomes an empty field, which the loader reads back as
                // null.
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
                    l.Collateral,
                    l.Notes);
            }
            // Replaces the whole file rather than appending, so the write must stay inside the
            // lock with the load above.
            WriteDataText("loans.csv", sw.ToString());
        });
    }

    // ---------------------------------------------------------------
    // Loan amortization projection
    // ---------------------------------------------------------------

    public List<AmortizationRow> ProjectLoanAmortization(
        Loan loan,
        decimal startBalance,
        DateTime startDate,
        decimal extraMonthlyPrincipal = 0m,
        int maxRows = 720)
    {
        var plan = new List<AmortizationRow>();
        // A non-positive payment, a negative APR or a non-positive start balance gives an empty
        // plan. An APR of exactly 0 is allowed and simply yields zero interest.
        if (loan.MonthlyPayment <= 0 || loan.Apr < 0 || startBalance <= 0)
        {
            return plan;
        }

        // APR is a percentage per year. For example, 6 gives 6 / 100 / 12 = 0.005 per month.
        var monthlyRate = loan.Apr / 100m / 12m;
        var balance = startBalance;
        var date = startDate;

        // maxRows caps the loop. The default 720 is 60 years of monthly rows.
        for (var i = 0; i < maxRows; i++)
        {
            // Once the schedule date reaches maturity, one final row pays off whatever balance
            // remains and the loop ends.
            if (loan.MaturityDate.HasValue && date >= loan.MaturityDate.Value)
            {
                // The final row counts as a balloon when the remaining balance exceeds two regular
                // payments. With a 500 payment, a 1,200 remainder is a balloon and an 800
                // remainder is not.
                var balloon = balance > loan.MonthlyPayment * 2m;
                var finalInterest = Math.Round(balance * monthlyRate, 2);
                plan.Add(new AmortizationRow
                {
                    Date = loan.MaturityDate.Value,
                    Payment = balance + finalInterest,
                    Principal = balance,
                    Interest = finalInterest,
                    Balance = 0m,
                    IsBalloon = balloon
                });
                break;
            }

            // Interest is rounded to cents each month. At 0.005 on a balance of 10,000 this is
            // 50.00, so a 200 payment puts 150 toward principal and leaves 9,850.
            var interest = Math.Round(balance * monthlyRate, 2);
            var principal = loan.MonthlyPayment - interest + extraMonthlyPrincipal;
            var payment = loan.MonthlyPayment + extraMonthlyPrincipal;

            // Interest greater than payment plus extra means the balance would grow, so the plan
            // stops with the rows produced so far.
            if (principal < 0) break;                    // loan never amortizes
            // With zero principal the balance never falls. Without a maturity date nothing would
            // end the loop before maxRows, but with one the maturity row above ends it.
            if (principal == 0 && !loan.MaturityDate.HasValue) break; // no principal and no known schedule end

            // The last regular payment is cut down to the remaining balance plus that month's
            // interest, and the balance shown is zero.
            if (principal >= balance)
            {
                principal = balance;
                payment = balance + interest;
                plan.Add(new AmortizationRow { Date = date, Payment = payment, Principal = principal, Interest = interest, Balance = 0m });
                break;
            }

            balance -= principal;
            plan.Add(new AmortizationRow { Date = date, Payment = payment, Principal = principal, Interest = interest, Balance = balance });
            // Each date is computed from startDate rather than from the previous row, so a start
            // on Jan 31 gives Feb 28 and then Mar 31 instead of drifting to the 28th.
            date = startDate.AddMonths(i + 1);
        }

        return plan;
    }

    // ---------------------------------------------------------------
    // Categories
    // ---------------------------------------------------------------

    public List<Category> LoadCategories()
    {
        // Snapshot first, then categories.csv.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Categories.Select(CopyPersonalCategory).ToList();
        }

        return LoadCategoriesFromFlatFile();
    }

    private List<Category> LoadCategoriesFromFlatFile()
    {
        // A category with an empty or unparsable ParentCategoryId gets null, so it is a top-level
        // category.
        return ReadCsv("categories.csv")
            .Select(r => new Category
            {
                CategoryId = int.TryParse(r.GetValueOrDefault("CategoryId", ""), out var id) ? id : 0,
                Name = r.GetValueOrDefault("Name", ""),
                ParentCategoryId = int.TryParse(r.GetValueOrDefault("ParentCategoryId", ""), out var pid) ? pid : null,
                IsIncome = bool.TryParse(r.GetValueOrDefault("IsIncome", ""), out var isInc) && isInc,
                Color = r.GetValueOrDefault("Color", ""),
                Icon = r.GetValueOrDefault("Icon", ""),
                Notes = r.GetValueOrDefault("Notes", "")
            })
            .ToList();
    }

    // ---------------------------------------------------------------
    // Ledger transactions
    // ---------------------------------------------------------------

    public List<LedgerTransaction> LoadLedgerTransactions()
    {
        // Snapshot first, then transactions.csv.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Transactions.Select(CopyPersonalLedgerTransaction).ToList();
        }

        return LoadLedgerTransactionsFromFlatFile();
    }

    private List<LedgerTransaction> LoadLedgerTransactionsFromFlatFile()
    {
        // Files written with older headers lack the later columns, and those fields come back
        // empty or null through the defaults below.
        return ReadCsv("transactions.csv")
            .Select(r => new LedgerTransaction
            {
                TransactionId = int.TryParse(r.GetValueOrDefault("TransactionId", ""), out var id) ? id : 0,
                Date = ParseDate(r.GetValueOrDefault("Date", "")) ?? DateTime.MinValue,
                AccountId = int.TryParse(r.GetValueOrDefault("AccountId", ""), out var acctId) ? acctId : 0,
                AccountName = r.GetValueOrDefault("AccountName", ""),
                Amount = ParseMoney(r.GetValueOrDefault("Amount", "")),
                Description = r.GetValueOrDefault("Description", ""),
                Payee = r.GetValueOrDefault("Payee", ""),
                CategoryId = int.TryParse(r.GetValueOrDefault("CategoryId", ""), out var catId) ? catId : null,
                Subcategory = r.GetValueOrDefault("Subcategory", ""),
                Tags = r.GetValueOrDefault("Tags", ""),
                TransferGroupId = r.GetValueOrDefault("TransferGroupId", ""),
                Source = r.GetValueOrDefault("Source", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                ExcludedFromBudget = ReadReportExclusionOverride(r.GetValueOrDefault("ReportExclusionOverride", "")) ??
                                     (bool.TryParse(r.GetValueOrDefault("ExcludedFromBudget", ""), out var exc) && exc),
                ReportExclusionOverride = ReadReportExclusionOverride(r.GetValueOrDefault("ReportExclusionOverride", "")),
                CategorySource = r.GetValueOrDefault("CategorySource", ""),
                SourceRowIdentity = r.GetValueOrDefault("SourceRowIdentity", "") is { Length: > 0 } birth ? birth : null
            })
            .ToList();
    }

    /// <summary>
    /// Appends new ledger rows and returns how many were written and how many were dropped as
    /// duplicates. The passed-in transaction objects are updated in place with assigned ids and
    /// categories.
    /// </summary>
    public (int Added, int Skipped) AppendLedgerTransactions(
        IEnumerable<LedgerTransaction> transactions,
        bool possibleCrossSourceOverlapsReviewed = false)
    {
        return WithDataWriteLock(() =>
        {
            var isNewFile = !DataFileExists("transactions.csv");
            // Only an existing file goes through EnsureTransactionsCsvSourceIdentityColumn. A new
            // file gets the full header written below instead.
            if (!isNewFile)
            {
            EnsureTransactionsCsvSourceIdentityColumn();
            }

            var existing = LoadLedgerTransactions();
            var incomingRows = transactions.ToList();
            // Runs before any hashing, so rows it rejects stop the append before anything is
            // written.
            ValidateSourceRowIdentities(existing, incomingRows);
            var existingHashes = new HashSet<string>(TransactionHashesWithOccurrences(existing));
            // incomingHashes is indexed in step with incomingRows. Both loops below rely on that
            // alignment.
            var incomingHashes = TransactionHashesWithOccurrences(incomingRows).ToList();
            // Unless the caller says overlaps were reviewed, a new row matching rows from another
            // source aborts the whole batch. The throw happens before anything is appended.
            if (!possibleCrossSourceOverlapsReviewed)
            {
                var overlapMatches = PossibleCrossSourceOverlapMatches(existing, incomingRows);
                // Seeded with the existing hashes, so rows that would be skipped as duplicates,
                // whether already stored or repeated earlier in this batch, are not checked for
                // overlap.
                var blockedIncomingHashes = new HashSet<string>(existingHashes, StringComparer.Ordinal);
                for (var i = 0; i < incomingRows.Count; i++)
                {
                    if (!blockedIncomingHashes.Add(incomingHashes[i])) continue;
                    if (overlapMatches[i].Length > 0)
                    {
                        throw new PossibleCrossSourceOverlapException(incomingRows[i], overlapMatches[i]);
                    }
                }
            }
            // Ids continue from the existing rows. Skipped rows do not use up an id, and rows that
            // arrive with a positive id keep it.
            var nextId = NextTransactionId(existing);
            var added = 0;
            var skipped = 0;

            var sw = new StringWriter();
            if (isNewFile)
            {
                sw.Write(TransactionsCsvHeader + Environment.NewLine);
            }

            var incomingIndex = 0;
            // The rule engine is built lazily, only when some new row has no category.
            CategoryRuleEngine? ruleEngine = null;
            foreach (var tx in incomingRows)
            {
                var hash = incomingHashes[incomingIndex++];
                // Add returns false for a hash already stored or already seen earlier in this
                // batch. Such a row is counted as skipped, and the set grows as rows are accepted.
                if (!existingHashes.Add(hash))
                {
                    skipped++;
                    continue;
                }
                if (tx.TransactionId <= 0) tx.TransactionId = nextId++;

                if (tx.CategoryId == null)
                {
                    // A rule match fills CategoryId and marks the source "rule", unless a source
                    // was already set.
                    ruleEngine ??= BuildCategoryRuleEngine(null);
                    var hit = ruleEngine.Resolve(tx);
                    if (hit != null)
                    {
                        tx.CategoryId = hit.CategoryId;
                        if (string.IsNullOrEmpty(tx.CategorySource)) tx.CategorySource = "rule";
                    }
                }
                else if (tx.CategoryId != null && string.IsNullOrEmpty(tx.CategorySource))
                {
                    tx.CategorySource = "import";
                }

                // Values follow TransactionsCsvHeader order. The override is written as "true",
                // "false" or an empty field.
                WriteCsvRow(sw,
                    tx.TransactionId.ToString(CultureInfo.InvariantCulture),
                    tx.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    tx.AccountId.ToString(CultureInfo.InvariantCulture),
                    tx.AccountName,
                    tx.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                    tx.Description,
                    tx.Payee,
                    tx.CategoryId?.ToString(CultureInfo.InvariantCulture) ?? "",
                    tx.Subcategory,
                    tx.Tags,
                    tx.TransferGroupId,
                    tx.Source,
                    tx.Notes,
                    tx.ExcludedFromBudget ? "true" : "false",
                    tx.CategorySource,
                    tx.SourceRowIdentity ?? "",
                    tx.ReportExclusionOverride?.ToString().ToLowerInvariant() ?? "");
                added++;
            }

            // All accepted rows go out in one append. If every row was skipped, only the header,
            // or nothing at all, is added.
            AppendDataText("transactions.csv", sw.ToString());
            return (added, skipped);
        });
    }
}
