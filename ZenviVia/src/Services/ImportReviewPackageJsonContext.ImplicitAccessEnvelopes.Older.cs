using System.Text.Json.Serialization;

namespace ZenviVia.Services;

[JsonSourceGenerationOptions(
    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(ImportReviewPackage))]
[JsonSerializable(typeof(ImportReviewPackageEnvelope))]
[JsonSerializable(typeof(ImportReviewCommitReceipt))]
[JsonSerializable(typeof(ImportReviewCommitReceiptEnvelope))]
[JsonSerializable(typeof(ImportReviewScopedRollbackIntent))]
[JsonSerializable(typeof(ImportReviewScopedRollbackIntentEnvelope))]
[JsonSerializable(typeof(AccountSourceMutationIntent))]
[JsonSerializable(typeof(AccountSourceMutationIntentEnvelope))]
[JsonSerializable(typeof(AccountStatementRegistry))]
[JsonSerializable(typeof(AccountSourceTransactionStateRegistry))]
sealed partial class ImportReviewPackageJsonContext : JsonSerializerContext
{
}
