/*
 * Gathers one period's receipt-check expenses under the data write lease. It builds business and
 * personal account id sets, a category-name map, splits by transaction id and the Schedule C line
 * rules. Ledger transactions are filtered through ReceiptCheckAudit.ReportsPeriod and
 * ReceiptScheduleC.IsMarkedExpense, ordered by date then id, and mapped to expenses, with null
 * results dropped.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService
{
    public (IReadOnlyList<ReceiptCheckExpense> Transactions, IReadOnlyDictionary<int, string> CategoryNames) LoadReceiptCheckExpenses(BusinessReportPeriod period)
    {
        // The lease is held until the method returns, so every load below reads under it.
        using var lease = AcquireDataWriteLease();
        var businessAccountIds = LoadAccounts().Where(CountsInBusinessHistory).Select(account => account.AccountId).ToHashSet();
        // A repeated category id keeps the first name it appears with.
        var categories = LoadCategories().GroupBy(category => category.CategoryId)
            .ToDictionary(group => group.Key, group => group.First().Name);
        var personalAccountIds = LoadAccounts().Where(account => !IsBusinessAccountType(account.AccountType))
            .Select(account => account.AccountId).ToHashSet();
        var lineRules = LoadScheduleCLineRules();
        var splitsByTxId = LoadSplitsByTxId();
        bool IsReceiptCheckCandidate(LedgerTransaction transaction)
        {
            // A transaction with no split entry passes null splits to the expense check.
            IReadOnlyList<TransactionSplit>? splits = splitsByTxId.GetValueOrDefault(transaction.TransactionId);
            return ReceiptCheckAudit.ReportsPeriod(transaction, businessAccountIds, period)
                && ReceiptScheduleC.IsMarkedExpense(
                   transaction, personalAccountIds, categories, lineRules, splits);
        }
        // Ordering by id after date keeps same-day rows in a fixed order; ReceiptExpense may
        // return null, and OfType drops those.
        var transactions = LoadLedgerTransactions().Where(IsReceiptCheckCandidate)
            .OrderBy(transaction => transaction.Date)
            .ThenBy(transaction => transaction.TransactionId)
            .Select(transaction => ReceiptCheckAudit.ReceiptExpense(transaction, period,
                categories.GetValueOrDefault(transaction.CategoryId),
                transaction.HasSplits))
            .OfType<ReceiptCheckExpense>().ToList();
        return (transactions, categories);
    }
}
