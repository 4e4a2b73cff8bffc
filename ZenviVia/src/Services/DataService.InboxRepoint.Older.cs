/*
 * Reassigns transactions that carry an inbox name but no account ID to a real account by rewriting
 * the whole transactions CSV. The work runs inside a write lock that counts nesting depth around a
 * deferred personal SQLite shadow flush.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
	/// <summary>Inbox helper.</summary>
	public int RepointInboxTransactions(string inboxName, int toAccountId)
	{
		// Returns 0 and leaves the file untouched when the name is blank, the ID is not positive,
		// no account has that ID, or the CSV is missing.
		return WithDataWriteLock(() =>
		{
			if (string.IsNullOrWhiteSpace(inboxName) || toAccountId <= 0)
			{
				return 0;
			}

			var target = LoadAccounts().FirstOrDefault(a => a.AccountId == toAccountId);
			if (target is null)
			{
				return 0;
			}

			if (!DataFileExists("transactions.csv"))
			{
				return 0;
			}

			var rows = ReadCsv("transactions.csv");
			var updated = 0;
			var sw = new StringWriter();
			sw.WriteLine(TransactionsCsvHeader);
			foreach (var match in rows)
			{
				// A missing or unparsable AccountId counts as 0, so such rows can match too. The
				// name check ignores case.
				var accountId = int.TryParse(match.GetValueOrDefault("AccountId", "0"), out var oldId) ? oldId : 0;
				var accountName = match.GetValueOrDefault("AccountName", "");
				if (accountId == 0 && string.Equals(accountName, inboxName, StringComparison.OrdinalIgnoreCase))
				{
					match["AccountId"] = toAccountId.ToString(CultureInfo.InvariantCulture);
					match["AccountName"] = target.AccountName;
					updated++;
				}

				// Round-trip all columns when rewriting CSV
				WriteCsvRow(sw,
					match.GetValueOrDefault("TransactionId", ""),
					match.GetValueOrDefault("Date", ""),
					match.GetValueOrDefault("AccountId", ""),
					match.GetValueOrDefault("AccountName", ""),
					match.GetValueOrDefault("Amount", ""),
					match.GetValueOrDefault("Description", ""),
					match.GetValueOrDefault("Payee", ""),
					match.GetValueOrDefault("CategoryId", ""),
					match.GetValueOrDefault("Subcategory", ""),
					match.GetValueOrDefault("Tags", ""),
					match.GetValueOrDefault("TransferGroupId", ""),
					match.GetValueOrDefault("Source", ""),
					match.GetValueOrDefault("Notes", ""),
					match.GetValueOrDefault("ExcludedFromBudget", ""),
					match.GetValueOrDefault("CategorySource", ""));
			}

			// The file is rewritten even when nothing changed. The cache is cleared so later reads
			// see the new rows.
			WriteDataText("transactions.csv", sw.ToString());
			_txCache.Invalidate();
			return updated;
		});
	}

	private T WithDataWriteLock<T>(Func<T> action)
	{
		EnsureEncryptionInit();
		lock (_writeGate)
		{
			// The lock is reentrant on one thread, so nested writes raise this depth further. The
			// flush in finally runs even if the action throws.
			_personalSqliteShadowDeferDepth++;
			try
			{
				return action();
			}
			finally
			{
				_personalSqliteShadowDeferDepth--;
				FlushDeferredPersonalSqliteShadow("data-write");
			}
		}
	}

	/// <summary>
	/// Same locking and flush as the generic overload, for actions with no result.
	/// </summary>
	private void WithDataWriteLock(Action action)
	{
		EnsureEncryptionInit();
		lock (_writeGate)
		{
			_personalSqliteShadowDeferDepth++;
			try
			{
				action();
			}
			finally
			{
				_personalSqliteShadowDeferDepth--;
				FlushDeferredPersonalSqliteShadow("data-write");
			}
		}
	}
}
