using System.Text.Json.Serialization;

namespace ZenviVia.Services;

// Source-generated JSON metadata for the local journals the DataService pieces persist, in the
// camelCase the other local contexts use.

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LocalRecordJournal))]
[JsonSerializable(typeof(LocalHouseholdProfile))]
[JsonSerializable(typeof(LocalRecordCommand))]
[JsonSerializable(typeof(string[]))]
internal sealed partial class LocalRecordStorageJsonContext : JsonSerializerContext
{
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LocalCaptureJournal))]
[JsonSerializable(typeof(LocalRecordCommand))]
internal sealed partial class LocalCaptureStorageJsonContext : JsonSerializerContext
{
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LocalBudgetJournal))]
internal sealed partial class LocalBudgetStorageJsonContext : JsonSerializerContext
{
}
