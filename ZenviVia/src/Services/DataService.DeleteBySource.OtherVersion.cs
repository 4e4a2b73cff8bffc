/*
 * Counts and sorts the transactions that carry one source, all under the data write lock. It loads
 * the transaction data and the tax documents with their transaction links, and walks every
 * transaction. A transaction that matches the source but is referenced by an invoice or receipt is
 * kept and tallied. Category snapshots are refreshed for the other matching transactions. The data
 * is written back, and the method returns how many matched without a blocking reference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Shorthand overloads that drop the kept-for-invoice and kept-for-receipt tallies.
        /// </summary>
        public int DeleteTransactionsBySource(string source)
            { return DeleteTransactionsBySource(source, out _, out _); }
        public int DeleteTransactionsBySource(string source, out int keptForInvoices)
            { return DeleteTransactionsBySource(source, out keptForInvoices, out _); }
        public int DeleteTransactionsBySource(string source, out int keptForInvoices, out int keptForReceipts)
        {
            // The tallies live in locals because out parameters can't be captured by the lambda;
            // they are copied out once the locked work returns.
            var keptForInvoiceCount = 0;
            var keptForReceiptCount = 0;
            var deleted = WithDataWriteLock(() =>
            {
            var data = LoadTransactionData();
            var referenced = BuildTaxLinkedTransactionReferences(
                LoadTaxDocumentData(),
                LoadTaxTransactionLinkData());

            var moved = new List<LedgerTransaction>();
            var remaining = new List<LedgerTransaction>();
            foreach (var t in data.Transactions.OrderByDescending(t => t.Date).ThenBy(t => t.Id))
            {
                if (!t.Source.Equals(source, StringComparison.OrdinalIgnoreCase))
                {
                    remaining.Add(t);
                    continue;
                }

                // A transaction with both an invoice and a receipt reference adds one to each
                // tally, so the two counts can overlap.
                if (referenced.ForbidsRemoval(t.Id))
                {
                    remaining.Add(t);
                    if (referenced.HasInvoiceReference(t.Id))
                        keptForInvoiceCount++;
                    if (referenced.HasReceiptReference(t.Id))
                        keptForReceiptCount++;
                    continue;
                }

                moved.Add(t);
            }

            // With no matches, the data is still written back and 0 is returned.
            if (moved.Count == 0)
            {
                WriteTransactionData(data);
                return 0;
            }

            var movedIds = moved
                .Select(item => item.Id)
                .Distinct();

            RefreshCategorySnapshots(movedIds);

            WriteTransactionData(data);
            return moved.Count;
            });
            keptForInvoices = keptForInvoiceCount;
            keptForReceipts = keptForReceiptCount;
            return deleted;
        }
    }
}
