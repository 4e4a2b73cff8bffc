/*
 * Records holding per-store parity figures and whether the SQLite read source is enabled and in
 * use.
 */
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed record PersonalSqliteParityMetric(string Store, int RowCount, long AmountCentsSum, string DtoHash);
public sealed record PersonalSqliteReadSourceStatus(bool Enabled, bool UsingSqlite, string Reason, IReadOnlyList<PersonalSqliteParityMetric> Metrics);
