/*
 * Bundles a loan with its account, latest balance snapshot and separately carried amount owed into
 * one immutable positional record.
 */
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using Konscious.Security.Cryptography;
using System.Data.Common;

namespace ZenviVia.Services;

public sealed record OpenLoan(Loan Loan, Account Account, AccountBalance LatestBalance, decimal BalanceOwed);
