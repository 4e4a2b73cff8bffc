using System;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// Connection factory for the finance service's permanent SQLCipher database. The data
/// key is used only inside <see cref="DataService.WithUnwrappedDek{T}"/> to open the
/// keyed connection.
/// </summary>
public sealed class PersonalSqliteConnectionFactory
{
    private readonly DataService _data;
    private readonly string _dbPath;

    public PersonalSqliteConnectionFactory(DataService data, string dbPath)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _dbPath = string.IsNullOrWhiteSpace(dbPath)
            ? throw new ArgumentException("A database path is required.", nameof(dbPath))
            : dbPath;
    }

    public SqliteConnection Open()
    {
        // The connection is opened inside the callback, so the unwrapped key is reachable only for
        // the duration of the open call.
        return _data.WithUnwrappedDek(dek => BusinessSqliteConnectionFactory.OpenKeyedDatabase(_dbPath, dek));
    }
}
