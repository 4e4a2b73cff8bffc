/*
 * Declares two private nested types for DataService: a record that ties a personal SQLite snapshot
 * to its cache key and read status, and a mutable audit entry for one change to a transaction.
 */
using System.Data.Common;
using System.IO.Compression;
using Dapper;
using ZenviVia.FinanceCore;
using ZenviVia.Web.Models;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    private sealed record PersonalSqliteReadSnapshotCache(
        PersonalSqliteReadSnapshotCacheKey Key,
        PersonalSqliteSnapshot Snapshot,
        PersonalSqliteReadSourceStatus Status);

    private sealed class TransactionAuditEntry
    {
        public string MutationId { get; set; } = "";
        public string Action { get; set; } = "";
        public int TransactionId { get; set; }
        public DateTime ChangedAtUtc { get; set; }
        /// <summary>
        /// Both snapshots are nullable, so an entry may hold only one side of the change.
        /// </summary>
        public TransactionAuditSnapshot? Before { get; set; }
        public TransactionAuditSnapshot? After { get; set; }
    }
}
