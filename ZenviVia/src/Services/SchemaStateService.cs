using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Which version of the data-folder schema the household is on: schema-state.json in the data
/// folder when it is there, otherwise version 1 for a folder the schema migration has converted
/// (or created) and 0 for one it has not.
/// </summary>
public sealed class SchemaStateService
{
    public const string FileName = "schema-state.json";
    private readonly DataService _data;

    public SchemaStateService(DataService data) => _data = data;

    public sealed class SchemaState
    {
        [JsonPropertyName("currentVersion")]
        public int CurrentVersion { get; set; }
    }

    public SchemaState Load()
    {
        var folder = _data.DataFolder;
        var path = Path.Combine(folder, FileName);
        if (File.Exists(path))
            return JsonSerializer.Deserialize<SchemaState>(DurableFile.ReadAllBytesShared(path))
                ?? throw new InvalidDataException(FileName + " is empty.");
        return new SchemaState { CurrentVersion = new SchemaMigration(folder).HasRun ? 1 : 0 };
    }
}
