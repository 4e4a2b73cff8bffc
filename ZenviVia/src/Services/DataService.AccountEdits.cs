using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    private void EnsureTransactionsCsvSourceIdentityColumn()
    {
        // Header comparison against the raw first line (split via IndexOfAny, no string[] from
        // ReadAllLines). Only a genuine header rename pays for a full parse + rewrite.
        var raw = ReadDataText("transactions.csv");
        int end = raw.IndexOfAny(new[] { '\r', '\n' });
        // A leading BOM is stripped so a UTF-8-with-BOM file with the current header is not
        // needlessly rewritten. A file with no line break is treated as header only.
        string header = (end < 0 ? raw : raw.Substring(0, end)).TrimStart('\uFEFF');
        // The comparison is ordinal and exact, so a header that differs only in case or spacing
        // still triggers the rewrite.
        if (string.Equals(header, TransactionsCsvHeader, StringComparison.Ordinal)) return;
        var rows = ReadCsv("transactions.csv");
        var trusted = new StringWriter(CultureInfo.InvariantCulture);
        trusted.WriteLine(TransactionsCsvHeader);
        foreach (var row in rows)
        {
            // Each row is re-emitted in the current column order. A column missing from the old
            // header is written empty.
            WriteCsvRow(trusted,
                row.GetValueOrDefault("TransactionId", ""),
                row.GetValueOrDefault("Date", ""),
                row.GetValueOrDefault("AccountId", ""),
                row.GetValueOrDefault("AccountName", ""),
                row.GetValueOrDefault("Amount", ""),
                row.GetValueOrDefault("Description", ""),
                row.GetValueOrDefault("Payee", ""),
                row.GetValueOrDefault("CategoryId", ""),
                row.GetValueOrDefault("Subcategory", ""),
                row.GetValueOrDefault("Tags", ""),
                row.GetValueOrDefault("TransferGroupId", ""),
                row.GetValueOrDefault("Source", ""),
                row.GetValueOrDefault("Notes", ""),
                row.GetValueOrDefault("ExcludedFromBudget", ""),
                row.GetValueOrDefault("CategorySource", ""),
                row.GetValueOrDefault("SourceRowIdentity", ""),
                row.GetValueOrDefault("ReportExclusionOverride", ""));
        }
        // Only a genuine header rename reaches here.
        WriteKnownLedgerMutation("transactions.csv", trusted.ToString());
    }

    // Account-specific balance editing (preserves AccountId).
    public bool SaveAccountEdit(string accountName, string last4, decimal balance, DateTime asOfDate,
        string institution, string type, string owner, string notes,
        decimal vestedAmount, decimal loanOutstanding)
        => WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            var match = accounts.FirstOrDefault(a =>
                string.Equals(a.AccountName, accountName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Last4 ?? "", last4 ?? "", StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;
            return SaveAccountEditCore(accounts, match, balance, asOfDate, institution, type, owner, notes, vestedAmount, loanOutstanding);
        });

    // Edit via the account's stable identity. Unlike the Name+Last4 overload, a
    // blank Last4 addresses the account rather than the first nameless match.
    public bool SaveAccountEdit(int accountId, decimal balance, DateTime asOfDate,
        string institution, string type, string owner, string notes,
        decimal vestedAmount, decimal loanOutstanding, string businessSubtype = null)
        => WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            var match = accounts.FirstOrDefault(a => a.AccountId == accountId);
            if (match == null) return false;
            return SaveAccountEditCore(accounts, match, balance, asOfDate, institution, type, owner, notes, vestedAmount, loanOutstanding, businessSubtype);
        });

    private bool SaveAccountEditCore(List<Account> accounts, Account match, decimal balance, DateTime asOfDate,
        string institution, string type, string owner, string notes,
        decimal vestedAmount, decimal loanOutstanding, string businessSubtype = null)
    {
        // A blank field means "leave unchanged", so an edit cannot clear the institution, owner or
        // notes.
        if (!string.IsNullOrWhiteSpace(institution)) match.Institution = institution;
        if (!string.IsNullOrWhiteSpace(owner)) match.Owner = owner;
        if (!string.IsNullOrWhiteSpace(notes)) match.Notes = notes;
        if (!string.IsNullOrWhiteSpace(type))
        {
            // The combined legacy value arrives on the type field; split it into type and
            // subtype so no triple-type value reaches accounts.csv.
            var parts = SplitLegacyType(type);
            match.AccountType = parts.Type;
            match.AccountSubtype = parts.Subtype;
        }
        // This runs after the type split, so a newly applied Business type can accept the subtype
        // choice in the same edit.
        ApplyBusinessSubtypeChoice(match, businessSubtype);
        // accounts.csv is rewritten before the balance row is appended. If the append fails, the
        // detail edit remains saved.
        RewriteAccountsCsv(accounts);
        // The type is checked after the split and the subtype choice above, so a type just edited
        // to Loan also stores its balance as a positive magnitude.
        if (string.Equals(match.AccountType, "Loan", StringComparison.OrdinalIgnoreCase))
            balance = Math.Abs(balance);
        AppendAccountBalances(new[] { new AccountBalance
        {
            AccountId = match.AccountId,
            AsOfDate = asOfDate,
            Balance = balance,
            VestedBalance = vestedAmount > 0 ? vestedAmount : null,
            LoanOutstanding = loanOutstanding >= 0 && loanOutstanding != 0 ? loanOutstanding : null,
            Source = "/Accounts edit",
            Notes = ""
        } });
        return true;
    }

    /// <summary>
    /// Retroactively reclassifies an existing account as a business account,
    /// preserving the ledger identity (`AccountId`) so its entire history remains intact.
    /// Bounded debt with a known business subtype keeps that liability subtype, other bounded
    /// debt is recorded in Notes, a card-shaped account gets the Credit Card subtype, other
    /// liabilities become a business Loan, and an account left without a subtype keeps its
    /// former type as the subtype.
    /// Returns `false` (leaving the account untouched) when the account is missing or
    /// already closed.
    /// </summary>
    public bool MarkAccountAsBusiness(int accountId)
        => WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            // A closed account is treated the same as a missing one and yields false.
            var target = accounts.FirstOrDefault(a => a.AccountId == accountId && !a.Closed);
            if (target is null)
            {
                return false;
            }
            // An account that is already Business reports success without rewriting accounts.csv.
            if (target.AccountType.Equals("Business", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            ApplyBusinessAccountDesignation(target);
            RewriteAccountsCsv(accounts);
            return true;
        });

    private static void ApplyBusinessAccountDesignation(Account account)
    {
        // Repeated conversion is a no-op, so the provenance note is never appended twice.
        if (account.AccountType.Equals("Business", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The combined legacy view of the outgoing type and subtype.
        string priorLegacyType = string.IsNullOrWhiteSpace(account.AccountSubtype)
            ? account.AccountType.Trim()
            : account.AccountType.Trim() + " - " + account.AccountSubtype.Trim();

        // The branches are ordered: bounded debt with a mapped business subtype wins first, then
        // card shape, then other liabilities. A type that matches none of them falls through with
        // its subtype untouched.
        if (Account.IsBoundedAccountType(account.AccountType)
            && BusinessSubtypeByBoundedDebtType.TryGetValue(account.AccountType.Trim(), out var boundedSubtype))
        {
            account.AccountSubtype = boundedSubtype;
            account.Notes = AppendBusinessConversionProvenance(account.Notes, priorLegacyType);
        }
        else if (Account.IsBoundedAccountType(account.AccountType) && !account.IsLiability
                 && Account.IsBusinessLiabilitySubtype(account.AccountSubtype))
        {
            // Unmodeled bounded debt: record the prior type in Notes rather than drop it.
            account.Notes = AppendBusinessConversionProvenance(account.Notes, priorLegacyType);
            // This keeps the bounded type itself as the subtype, after the prior legacy value has
            // already been recorded in Notes.
            account.AccountSubtype = account.AccountType.Trim();
        }
        else if (Account.IsCreditCardShape(account.AccountType))
        {
            account.AccountSubtype = "Credit Card";
            account.Notes = AppendBusinessConversionProvenance(account.Notes, priorLegacyType);
        }
        else if (account.IsLiability)
        {
            // Non-bounded liability: keep it labelled as a loan so it is never presented
            // as a plain Business asset.
            var loanLabel = account.AccountSubtype.Trim();
            if (loanLabel.Length == 0 && account.AccountType.StartsWith("Loan", StringComparison.OrdinalIgnoreCase))
            {
                // When no subtype is set, the descriptor is recovered from a legacy type such as
                // "Loan (Auto)" or "Loan - Auto", giving "Auto".
                loanLabel = account.AccountType.Substring("Loan".Length).TrimStart(' ', '-', '(').TrimEnd(')').Trim();
            }

            // A bare or redundant label collapses to plain "Loan". Any other label becomes "Loan -
            // X", so the subtype never reads "Loan - Loan".
            account.AccountSubtype = loanLabel.Length == 0 || loanLabel.Equals("Loan", StringComparison.OrdinalIgnoreCase)
                ? "Loan"
                : "Loan - " + loanLabel;
        }
        // The old type is captured before it is overwritten, so an account that reaches this point
        // without a subtype keeps its former type as the subtype.
        string legacyOldType = account.AccountType;
        account.AccountType = "Business";
        if (string.IsNullOrWhiteSpace(account.AccountSubtype))
        {
            account.AccountSubtype = legacyOldType.Trim();
        }
    }

    // Apply a known Business subtype label as the designation subtype; an arbitrary
    // label is ignored.
    private static void ApplyBusinessSubtypeChoice(Account match, string businessSubtype)
    {
        // The choice applies only when the account's type already starts with Business. It must
        // equal a known label, ignoring case, and the canonical casing of that label is stored.
        if (string.IsNullOrWhiteSpace(businessSubtype) ||
            !match.AccountType.StartsWith("Business", StringComparison.OrdinalIgnoreCase))
            return;
        var choice = businessSubtype.Trim();
        foreach (var known in Account.BusinessSubtypeChoices)
        {
            if (known.Label.Equals(choice, StringComparison.OrdinalIgnoreCase))
            {
                match.AccountSubtype = known.Label;
                return;
            }
        }
    }

    private static string AppendBusinessConversionProvenance(string existingNotes, string priorLegacyType)
    {
        if (string.IsNullOrWhiteSpace(priorLegacyType))
        {
            return existingNotes ?? "";
        }

        // For example, prior "Loan - Auto" with notes "Joint" gives "Joint Converted to Business
        // from Loan - Auto.".
        string provenance = "Converted to Business from " + priorLegacyType.Trim() + ".";
        string trimmed = (existingNotes ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return provenance;
        }
        return trimmed + " " + provenance;
    }

    // Split a legacy combined 'Type - Subtype' value by its recognized type prefix
    // (Liquid, Retirement, Real Estate, Loan, Business, Reference). Values outside the
    // recognized families pass through unsplit.
    private static (string Type, string Subtype) SplitLegacyType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ("", "");
        }
        var value = raw;
        if (value.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase))
        {
            // 'Liquid' alone (no descriptor) is a valid type with an empty subtype.
            return ("Liquid", value.Length > "Liquid".Length ? value.Substring("Liquid".Length).TrimStart(' ', '-').Trim() : "");
        }
        if (value.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase))
        {
            // 'Retirement' alone is a valid type, stored subtype empty.
            return ("Retirement", value.Length > "Retirement".Length ? value.Substring("Retirement".Length).TrimStart(' ', '-', '(').TrimEnd(')').Trim() : "");
        }
        if (value.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase))
        {
            // A bare 'Real Estate' defaults to the Property subtype.
            return ("Real Estate", value.Length > "Real Estate".Length ? value.Substring("Real Estate".Length).TrimStart(' ', '-').Trim() : "Property");
        }
        // The prefix test is by StartsWith, so any value beginning with "Loan" is split here,
        // whatever follows it.
        if (value.StartsWith("Loan", StringComparison.OrdinalIgnoreCase))
        {
            // 'Loan' alone (no descriptor) is a valid type.
            return ("Loan", value.Length > "Loan".Length ? value.Substring("Loan".Length).TrimStart(' ', '-').Trim() : "");
        }
        if (value.StartsWith("Business", StringComparison.OrdinalIgnoreCase))
        {
            // 'Business' alone is a valid type; no default descriptor is stored, so a
            // bare Business round-trips bare.
            return ("Business", value.Length > "Business".Length ? value.Substring("Business".Length).TrimStart(' ', '-').Trim() : "");
        }
        // Any descriptor after "Reference" is discarded.
        if (value.StartsWith("Reference", StringComparison.OrdinalIgnoreCase))
        {
            return ("Reference", "");
        }
        // An unrecognized value is kept whole as the type, with leading and trailing spaces
        // intact.
        return (value, "");
    }


    private void RewriteAccountsCsv(List<Account> accounts)
    {
        // Ids from the flat file on disk are combined with the in-memory list, so the high-water
        // mark also covers ids that are absent from the list being written, such as an account
        // just removed by a merge.
        RaiseAccountIdHighWater(LoadAccountsFromFlatFile().Select(a => a.AccountId).Concat(accounts.Select(a => a.AccountId)));
        WriteDataText("accounts.csv", AccountsCsvText(accounts));
        _txCache.Invalidate();
    }

    private static string AccountsCsvText(IEnumerable<Account> accounts)
    {
        var sb = new StringWriter();
        sb.WriteLine("AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId");
        foreach (var a in accounts)
        {
            WriteCsvRow(sb, a.AccountId.ToString(CultureInfo.InvariantCulture), a.AccountName, a.Institution, a.AccountType, a.AccountSubtype, a.Owner, a.Last4, a.Apy,
                a.OpenedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                a.Notes, a.Closed ? "true" : "false",
                a.LinkedPartnerId?.ToString(CultureInfo.InvariantCulture) ?? "");
        }
        return sb.ToString();
    }

    public int CreateAccount(string accountName, string accountType, string accountSubtype,
        string institution, string owner, string last4, string notes, bool closed = false)
        => WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            // The new id is one above the highest id seen in the accounts and the import
            // reservations. checked makes an id past int.MaxValue throw instead of wrapping to a
            // negative id.
            var newId = checked(AccountIdFloor(accounts, LoadImportAccountReservations()) + 1);
            var account = new Account
            {
                AccountId = newId,
                AccountName = accountName.Trim(),
                Institution = institution?.Trim() ?? "",
                AccountType = accountType.Trim(),
                AccountSubtype = accountSubtype?.Trim() ?? "",
                Owner = owner?.Trim() ?? "",
                Last4 = last4?.Trim() ?? "",
                Apy = "",
                OpenedDate = null,
                Notes = notes?.Trim() ?? "",
                Closed = closed,
                LinkedPartnerId = null
            };
            accounts.Add(account);
            RewriteAccountsCsv(accounts);
            return newId;
        });

    public int MergeAccounts(int fromAccountId, int toAccountId)
    {
        // Test seam: runs on this thread immediately before the merge enters its
        // write section. Null unless a test sets it.
        BeforeMergeAccountsLock?.Invoke();
        return RunFinancialWrite(() =>
        {
        // A self-merge, or an id that is non-positive, returns 0 without touching any file. The
        // same 0 is returned when either account is missing.
        if (fromAccountId == toAccountId || fromAccountId <= 0 || toAccountId <= 0) return 0;
        var accounts = LoadAccounts();
        var toAccount = accounts.FirstOrDefault(a => a.AccountId == toAccountId);
        var fromAccount = accounts.FirstOrDefault(a => a.AccountId == fromAccountId);
        if (toAccount == null || fromAccount == null) return 0;

        // Source-bound accounts must be merged through their sealed plan; the guard is
        // checked inside the write section.
        if (HasReviewedAccountSourceEvidenceForMerge(fromAccountId, toAccountId))
        {
            throw new AccountMergeRequiresSealedPlanException(
                "A source-bound account must use PreviewCanonicalAccountMerge and ApplyCanonicalAccountMerge so its reviewed money plan is sealed and recoverable.");
        }

        // Carry the source account's OFX bindings into the target before transaction
        // and balance rows are repointed.
        CopyOfxSourceBindings(fromAccountId, toAccountId);
        // Count merged tx rows in the SAME atomic pass as the rewrite (no pre-count read).
        int merged = 0;
        if (DataFileExists("transactions.csv"))
        {
            var rows = ReadCsv("transactions.csv");
            var sb = new StringWriter();
            sb.WriteLine(TransactionsCsvHeader);
            foreach (var t in rows)
            {
                // A row whose AccountId does not parse is written back unchanged and is not
                // counted.
                if (int.TryParse(t.GetValueOrDefault("AccountId", "0"), out int aid) && aid == fromAccountId)
                {
                    t["AccountId"] = toAccountId.ToString(CultureInfo.InvariantCulture);
                    // The denormalized AccountName is refreshed so merged rows show the target's
                    // name.
                    t["AccountName"] = toAccount.AccountName;
                    merged++;
                }

                WriteCsvRow(sb,
                    t.GetValueOrDefault("TransactionId", ""),
                    t.GetValueOrDefault("Date", ""),
                    t.GetValueOrDefault("AccountId", ""),
                    t.GetValueOrDefault("AccountName", ""),
                    t.GetValueOrDefault("Amount", ""),
                    t.GetValueOrDefault("Description", ""),
                    t.GetValueOrDefault("Payee", ""),
                    t.GetValueOrDefault("CategoryId", ""),
                    t.GetValueOrDefault("Subcategory", ""),
                    t.GetValueOrDefault("Tags", ""),
                    t.GetValueOrDefault("TransferGroupId", ""),
                    t.GetValueOrDefault("Source", ""),
                    t.GetValueOrDefault("Notes", ""),
                    t.GetValueOrDefault("ExcludedFromBudget", ""),
                    t.GetValueOrDefault("CategorySource", ""),
                    t.GetValueOrDefault("SourceRowIdentity", ""),
                    t.GetValueOrDefault("ReportExclusionOverride", ""));
            }

            WriteKnownLedgerMutation("transactions.csv", sb.ToString());
        }

        // Update account_balances: rewrite remapped references.
        if (DataFileExists("account_balances.csv"))
        {
            var balanceRows = ReadCsv("account_balances.csv");
            var bsb = new StringWriter();
            bsb.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
            foreach (var b in balanceRows)
            {
                // Balance rows are only re-keyed, never deduplicated. The target can hold two
                // balances for the same date after the merge.
                if (int.TryParse(b.GetValueOrDefault("AccountId", "0"), out int aid) && aid == fromAccountId)
                    b["AccountId"] = toAccountId.ToString(CultureInfo.InvariantCulture);

                WriteCsvRow(bsb,
                    b.GetValueOrDefault("BalanceId", ""),
                    b.GetValueOrDefault("AccountId", ""),
                    b.GetValueOrDefault("AsOfDate", ""),
                    b.GetValueOrDefault("Balance", ""),
                    b.GetValueOrDefault("VestedBalance", ""),
                    b.GetValueOrDefault("LoanOutstanding", ""),
                    b.GetValueOrDefault("Source", ""),
                    b.GetValueOrDefault("Notes", ""));
            }
            WriteDataText("account_balances.csv", bsb.ToString());
        }

        // Repoint source bindings AFTER the rows above have been repointed but
        // BEFORE the source account record is removed below.
        RepointOfxSourceBindings(fromAccountId, toAccountId);
        RepointAccountSourceBindings(fromAccountId, toAccountId);

        // Update goals
        var goals = LoadGoals();
        // Goals are rewritten only when some goal links the source account.
        if (goals.Any(g => g.LinkedAccountIds.Contains(fromAccountId)))
        {
            foreach (var goal in goals)
            {
                // Distinct drops the duplicate that arises when a goal already linked both
                // accounts.
                goal.LinkedAccountIds = goal.LinkedAccountIds
                    .Select(id => id == fromAccountId ? toAccountId : id)
                    .Distinct()
                    .ToList();
            }

            WriteGoals(goals);

        }

        // Remove the merged account from the account list
        accounts.RemoveAll(a => a.AccountId == fromAccountId);
        RewriteAccountsCsv(accounts);
        _txCache.Invalidate();
        // This counts transaction rows only. It is 0 when there is no transactions file, even
        // though the merge still ran.
        return merged;
        });
    }

    public List<InboxGroupInfo> GetInboxTransactionGroups()
    {
        var transactions = LoadLedgerTransactions();
        return transactions
            .Where(t => t.AccountId == 0)
            .GroupBy(t => t.AccountName ?? "")
            .Select(g =>
            {
                var list = g.ToList();
                var topPayees = list
                    .Where(t => !string.IsNullOrWhiteSpace(t.Payee))
                    .GroupBy(t => t.Payee, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(p => p.Count())
                    .Take(3)
                    .Select(p => p.Key)
                    .ToList();
                // The page title and bank account id are read from the first row only. Other rows
                // in the group may carry different values.
                var pageTitle = ExtractFromSource(list[0].Source, "page_title");
                var bankAccountId = ExtractFromSource(list[0].Source, "bank_account_id");
                return new InboxGroupInfo
                {
                    InboxName = g.Key,
                    Count = list.Count,
                    EarliestDate = list.Min(t => t.Date),
                    LatestDate = list.Max(t => t.Date),
                    TopPayees = topPayees,
                    PageTitle = pageTitle,
                    BankAccountId = bankAccountId,
                };
            })
            .OrderByDescending(x => x.Count)
            .ToList();
    }

    private static string ExtractFromSource(string source, string key)
    {
        if (string.IsNullOrWhiteSpace(source)) return "";
        // The key must follow a pipe, so a key at the very start of the source string is not
        // matched. The value is captured lazily up to the next pipe or the end, and trailing
        // whitespace is dropped. For example, "x | page_title= Savings |y" yields "Savings".
        var pattern = @"\|\s*" + Regex.Escape(key) + @"=([^|]+?)\s*(?:\||$)";
        var m = Regex.Match(source, pattern);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }
}
