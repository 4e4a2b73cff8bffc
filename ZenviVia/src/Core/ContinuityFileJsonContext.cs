using System.Text.Json.Serialization;

namespace ZenviVia.Core;

/// <summary>Source-generated JSON for the continuity file: the envelope, the proposal sealed
/// inside it, and the signed receipt (ContinuityFileV1).</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ContinuityEnvelope))]
[JsonSerializable(typeof(ContinuityBalanceProposal))]
[JsonSerializable(typeof(ContinuityReceipt))]
internal sealed partial class ContinuityFileJsonContext : JsonSerializerContext;
