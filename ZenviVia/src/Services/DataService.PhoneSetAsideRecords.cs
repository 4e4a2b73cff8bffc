/*
 * Declares nested types for DataService: a plan record describing the JSON writes and exports of a
 * phone set-aside, with an optional account summary; a memory stream that refuses to grow past 64
 * MiB and wipes its contents on disposal; a removal result with one factory per outcome; and small
 * records holding tax table cells. These are plain data carriers apart from the stream.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    private sealed partial record PhoneCsvImportBuild;
    /// <summary>
    /// The optional id floors default to 0 and ClosesThrough and Account to null, so callers can
    /// omit them.
    /// </summary>
    private sealed record PhoneSetAsidePlan(
        (string Location, string Json)[] Writes, (string Target, string Location)[] Exports,
        int ItemCount, int RemainingCount, string[] AttachmentFiles, string Digest,
        string? ClosesThrough = null, int TransactionIdFloor = 0, int BalanceIdFloor = 0,
        PhoneSetAsideAccount? Account = null);
    private sealed record PhoneSetAsideAccount(
        string Name, int Transactions, int Balances, bool Categories,
        string ClosesThrough);

    private sealed class BoundedSetAsideStream : MemoryStream
    {
        private void Check(int count)
        {
            // The limit is measured from Position, not Length; at Position 67,108,860 an 8-byte
            // write gives 67,108,868, which exceeds 67,108,864, so it throws before anything is
            // written.
            if (Position + count > 64L * 1024L * 1024L)
                throw new InvalidDataException("The set-aside file exceeds the phone output limit.");
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count);
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length);
            base.Write(buffer);
        }
        public override void WriteByte(byte value)
        {
            Check(1);
            base.WriteByte(value);
        }
        protected override void Dispose(bool disposing)
        {
            // Clears the written bytes before the base class releases the buffer, so the data does
            // not stay in memory.
            if (disposing && TryGetBuffer(out var bytes))
                CryptographicOperations.ZeroMemory(bytes.AsSpan());
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The factories fix Reason to one of four codes; Ambiguous stores its explanation in
    /// Attachments, and Removed is only set by DeletedRows.
    /// </summary>
    public sealed record RecordRemovalResult(
        bool Deleted,
        string Reason,
        string Label,
        IReadOnlyList<string> Attachments,
        int Removed = 0)
    {
        public static RecordRemovalResult DeletedRows(string label, int removed)
            => new(true, "deleted", label, Array.Empty<string>(), removed);
        public static RecordRemovalResult NotFound(string label)
            => new(false, "not_found", label, Array.Empty<string>());
        public static RecordRemovalResult Ambiguous(string label, string why)
            => new(false, "ambiguous", label, new[] { why });
        public static RecordRemovalResult Attached(string label, IReadOnlyList<string> attachments)
            => new(false, "attached", label, attachments);
    }


    private sealed record TaxCell(int Start, int End, string Value);
    private sealed record TaxTable(List<TaxCell[]> Rows, int KeyIndex, int ValueIndex);
}
