/*
 * Round-trips a commit receipt envelope through the source-generated JSON context. It checks that
 * a pending receipt keeps its state, leaves CommittedAtUtc null and keeps its transaction's
 * account id, and that the same JSON with one added property is rejected.
 */
using System.Text.Json;
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class ImportReviewReceiptTests
{
    [Fact]
    public void StoredReceiptReadsBackAndRefusesUnknownFields()
    {
        var envelope = new ImportReviewCommitReceiptEnvelope
        {
            ReceiptHash = "abc",
            Receipt = new ImportReviewCommitReceipt
            {
                PackageId = "p1", PackageHash = "h1", CommitState = "pending", PreparedAtUtc = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc),
                ReservedStoredBytes = 4096, PlannedTransactionCount = 2, ReviewedRowCount = 2,
                Transactions = [new ImportReviewCommittedTransaction { OperationId = "op1", AccountId = 3 }],
            },
        };
        var json = JsonSerializer.Serialize(envelope, ImportReviewPackageJsonContext.Default.ImportReviewCommitReceiptEnvelope);
        var back = JsonSerializer.Deserialize(json, ImportReviewPackageJsonContext.Default.ImportReviewCommitReceiptEnvelope)!;
        Assert.Equal("pending", back.Receipt.CommitState);
        Assert.Null(back.Receipt.CommittedAtUtc);
        Assert.Equal(3, back.Receipt.Transactions.Single().AccountId);

        // Inserting an Extra property ahead of ReceiptHash must make deserialization throw
        // JsonException, so unmapped members are expected to be refused, not skipped.
        var tampered = json.Replace("\"ReceiptHash\"", "\"Extra\":1,\"ReceiptHash\"");
        Assert.Throws<JsonException>(() =>
            JsonSerializer.Deserialize(tampered, ImportReviewPackageJsonContext.Default.ImportReviewCommitReceiptEnvelope));
    }
}
