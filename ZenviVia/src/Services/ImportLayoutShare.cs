using System.Reflection;
using System.Text.Json;
using ZenviVia.Pages;

namespace ZenviVia.Services;

/// <summary>
/// The layout of one imported file that matched no preset or saved profile, offered for sharing
/// after the import. It holds no text from the file: no rows, no column names, no file name.
/// </summary>
public sealed class ImportLayoutOffer
{
    /// <summary>Offer number; matches the LayoutOfferId carried in the import summary.</summary>
    public string ImportId { get; set; } = "";
    /// <summary>"csv" or "tsv".</summary>
    public string FileKind { get; set; } = "csv";
    public int ColumnCount { get; set; }
    /// <summary>What each column was mapped as, in column order; "(ignore)" for a column not imported.</summary>
    public string[] ColumnRoles { get; set; } = Array.Empty<string>();
    public string DateFormat { get; set; } = "auto";
    /// <summary>"purchases_positive", "purchases_negative", or null when no sign question was answered.</summary>
    public string? SignReading { get; set; }
    public bool HasHeaderRow { get; set; }
    /// <summary>"under_50", "50_to_500" or "over_500".</summary>
    public string RowBucket { get; set; } = "under_50";
    /// <summary>"transactions" or "mileage".</summary>
    public string Target { get; set; } = "transactions";
    public string AppVersion { get; set; } = "dev";
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Keeps the one pending layout offer and the "don't ask again" switch in the data folder, and
/// builds the payload the share page previews and sends.
/// </summary>
public static class ImportLayoutShare
{
    private const string OfferFileName = "import-layout-offer.json";
    private const string TurnedOffFileName = "import-layout-offer-off.txt";

    private static string OfferPath(DataService data) => Path.Combine(data.DataFolder, OfferFileName);
    private static string TurnedOffPath(DataService data) => Path.Combine(data.DataFolder, TurnedOffFileName);

    /// <summary>True once the user chose "Don't ask again".</summary>
    public static bool TurnedOff(DataService data) => File.Exists(TurnedOffPath(data));

    /// <summary>Turns sharing off for good and forgets whatever offer is pending.</summary>
    public static void TurnOff(DataService data)
    {
        DurableFile.WriteAllTextAtomic(TurnedOffPath(data), DateTime.UtcNow.ToString("O"));
        Forget(data);
    }

    /// <summary>
    /// Builds the offer for a committed import, or null when there is nothing to offer: no rows
    /// written, no headers, or a target other than transactions or mileage.
    /// </summary>
    public static ImportLayoutOffer? Build(StagedFile staged, string targetType, string[] fieldMapping,
        string dateFormat, int written)
    {
        if (written <= 0 || staged.Headers.Length == 0)
            return null;
        if (targetType is not ("transactions" or "mileage"))
            return null;

        var roles = staged.Headers
            .Select((_, index) => index < fieldMapping.Length && !string.IsNullOrWhiteSpace(fieldMapping[index])
                ? fieldMapping[index]
                : "(ignore)")
            .ToArray();
        var signReading = ImportSignAnswer.Parse(staged.SignConventionAnswer)?.Reading switch
        {
            "Amount (outflow)" => "purchases_positive",
            "Amount (signed)" => "purchases_negative",
            _ => null,
        };
        var rowCount = staged.Rows.Count;
        var version = Assembly.GetExecutingAssembly().GetName().Version;

        return new ImportLayoutOffer
        {
            ImportId = Guid.NewGuid().ToString("N"),
            FileKind = staged.DetectedFormat == "tsv" ? "tsv" : "csv",
            ColumnCount = staged.Headers.Length,
            ColumnRoles = roles,
            DateFormat = string.IsNullOrWhiteSpace(dateFormat) ? "auto" : dateFormat,
            SignReading = signReading,
            HasHeaderRow = !staged.HeaderRowSynthesized,
            RowBucket = rowCount < 50 ? "under_50" : rowCount <= 500 ? "50_to_500" : "over_500",
            Target = targetType,
            AppVersion = version is null ? "dev" : $"{version.Major}.{version.Minor}.{version.Build}",
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>Saves the offer as the one pending offer, replacing any earlier one.</summary>
    public static void Save(DataService data, ImportLayoutOffer offer) =>
        DurableFile.WriteAllTextAtomic(OfferPath(data), JsonSerializer.Serialize(offer));

    /// <summary>The pending offer, or null when none is pending or it cannot be read.</summary>
    public static ImportLayoutOffer? Load(DataService data)
    {
        var path = OfferPath(data);
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<ImportLayoutOffer>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The pending offer when its number is the one asked for; otherwise null.</summary>
    public static ImportLayoutOffer? LoadFor(DataService data, string? offerId) =>
        !string.IsNullOrEmpty(offerId) && Load(data) is { } offer && offer.ImportId == offerId
            ? offer
            : null;

    /// <summary>Forgets the pending offer, if any.</summary>
    public static void Forget(DataService data)
    {
        var path = OfferPath(data);
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>Forgets the pending offer only when its number matches, so a stale tab clears nothing.</summary>
    public static void ForgetIfCurrent(DataService data, string? offerId)
    {
        if (LoadFor(data, offerId) is not null)
            Forget(data);
    }

    /// <summary>Everything the share page shows and the submit carries.</summary>
    public static Dictionary<string, object> Payload(ImportLayoutOffer offer)
    {
        var payload = new Dictionary<string, object>
        {
            ["file_kind"] = offer.FileKind,
            ["column_count"] = offer.ColumnCount,
            ["column_roles"] = offer.ColumnRoles,
            ["date_format"] = offer.DateFormat,
            ["has_header_row"] = offer.HasHeaderRow,
            ["row_bucket"] = offer.RowBucket,
            ["target"] = offer.Target,
            ["app_version"] = offer.AppVersion,
        };
        if (offer.SignReading is not null)
            payload["sign_reading"] = offer.SignReading;
        return payload;
    }
}
