/*
 * Defines private nested records that hold parsed rows and cached snapshot data, and a memory
 * stream that rejects any write that would take it past 8 MiB and zeroes its buffer when disposed.
 */
using System.Security.Cryptography;

namespace ZenviVia.Services;

public partial class DataService
{
    private sealed record RecurringDocument(
        IReadOnlyList<string> Headers,
        List<Dictionary<string, string>> Rows,
        List<(int Start, int End)> Records);

    /// <summary>
    /// Record value equality compares both stamps, so a change in either one gives an unequal key.
    /// </summary>
    private sealed record PersonalSqliteReadSnapshotCacheKey(string SqliteStamp, string FlatStamp);

    private sealed record PersonalSqliteReadSnapshotCache(
        PersonalSqliteReadSnapshotCacheKey Key,
        PersonalSqliteSnapshot Snapshot,
        PersonalSqliteReadSourceStatus Status);

    private sealed class BoundedAccountantPackStream : MemoryStream
    {
        private void Check(int count)
        {
            // The check runs before the base write, so an oversized write throws with nothing
            // copied; for example, at position 8,388,000 a 700-byte write reaches 8,388,700, which
            // exceeds 8,388,608.
            if (Position + count > 8L * 1024 * 1024)
                throw new InvalidDataException("Accountant Pack exceeds the phone output limit.");
        }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        /// <summary>
        /// Span writes are also checked, so span-based callers cannot bypass the limit.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value) { Check(1); base.WriteByte(value); }
        protected override void Dispose(bool disposing)
        {
            // Wiping happens before base disposal, while the internal buffer is still reachable.
            if (disposing && TryGetBuffer(out var buffer))
                CryptographicOperations.ZeroMemory(buffer.AsSpan());
            base.Dispose(disposing);
        }
    }

    private sealed partial record PhoneCsvImportBuild(
        PhoneCsvImportRow[] Rows,
        string MatchedPresetName,
        bool ManualMappingUsed,
        string DateFormat,
        bool RequiresAccountRouting,
        string[] MissingAccounts,
        string[] Notes,
        string RefusalCode,
        string RefusalMessage);
}
