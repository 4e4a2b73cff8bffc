/*
 * Serves the business read paths (Schedule C mapping, mileage, contractor payments and assets)
 * either from the keyed SQLite shadow snapshot or from the flat-file loaders. Each reader first
 * asks TryLoadBusinessSqliteReadSnapshot, which returns true only when the shadow is usable,
 * present and in clean parity with the flat files. Both branches project into the same shape, so
 * callers cannot tell which source answered. Row values are formatted with the invariant culture
 * so the text matches regardless of the machine's locale.
 */
using System.Globalization;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
  private List<Dictionary<string, string>> ReadScheduleCMappingRows()
  {
    // A skipped, diverged or failed load returns false and falls through to the flat-file branch
    // below.
    if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
      return snapshot.ScheduleCMapping.Select(m => Row(
        ("ScheduleCLine", m.ScheduleCLine), ("LineLabel", m.LineLabel),
        ("Section", m.Section), ("CategoryId", m.CategoryId.ToString(CultureInfo.InvariantCulture)),
        ("CategoryName", m.CategoryName), ("Notes", m.Notes))).ToList();
    return LoadScheduleCMappingFromFlatFile().Select(m => Row(
      ("ScheduleCLine", m.ScheduleCLine), ("LineLabel", m.LineLabel),
      ("Section", m.Section), ("CategoryId", m.CategoryId.ToString(CultureInfo.InvariantCulture)),
      ("CategoryName", m.CategoryName), ("Notes", m.Notes))).ToList();
  }

  /// <summary>
  /// Miles uses a format with optional fractional digits, which keeps every significant digit but
  /// drops trailing zeros, so 12.50 becomes "12.5" and 3.0 becomes "3".
  /// </summary>
  private List<Dictionary<string, string>> ReadBusinessMileageRows()
  {
    if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
      return snapshot.Mileage.Select(m => Row(
        ("Id", m.Id.ToString(CultureInfo.InvariantCulture)), ("Date", DateText(m.TripDate)),
        ("StartLocation", m.StartLocation), ("EndLocation", m.EndLocation),
        ("Purpose", m.Purpose), ("Miles", m.Miles.ToString("0.#############################", CultureInfo.InvariantCulture)),
        ("Notes", m.Notes))).ToList();
    return LoadBusinessMileageFromFlatFile().Select(m => Row(
      ("Id", m.Id.ToString(CultureInfo.InvariantCulture)), ("Date", DateText(m.TripDate)),
      ("StartLocation", m.StartLocation), ("EndLocation", m.EndLocation),
      ("Purpose", m.Purpose), ("Miles", m.Miles.ToString("0.#############################", CultureInfo.InvariantCulture)),
      ("Notes", m.Notes))).ToList();
  }

  private List<Dictionary<string, string>> ReadBusinessContractorPaymentRows()
  {
    if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
      return snapshot.ContractorPayments.Select(p => Row(
        ("Id", p.Id.ToString(CultureInfo.InvariantCulture)), ("Date", DateText(p.PaidOn)),
        ("Vendor", p.Vendor), ("Amount", MoneyText(p.Amount)),
        ("Purpose", p.Purpose), ("Notes", p.Notes))).ToList();
    return LoadContractorPaymentsFromFlatFile().Select(p => Row(
      ("Id", p.Id.ToString(CultureInfo.InvariantCulture)), ("Date", DateText(p.PaidOn)),
      ("Vendor", p.Vendor), ("Amount", MoneyText(p.Amount)),
      ("Purpose", p.Purpose), ("Notes", p.Notes))).ToList();
  }

  /// <summary>
  /// The BusinessAsset mapping is repeated in both branches; keep the two field lists in step or
  /// the sources will return different objects.
  /// </summary>
  private List<BusinessAsset> LoadBusinessAssetsFromReadPath()
  {
    if (TryLoadBusinessSqliteReadSnapshot(out var snapshot, out _))
    {
      return snapshot.Assets.Select(a => new BusinessAsset
      {
        AssetId = a.AssetId, AcquiredDate = a.AcquiredDate, Description = a.Description,
        Cost = a.Cost, Method = a.Method, DisposedDate = a.DisposedDate, Notes = a.Notes,
        VehicleClass = a.VehicleClass, BusinessUsePct = a.BusinessUsePct,
      }).ToList();
    }
    return LoadBusinessAssetsForReadFromFlatFile();
  }

  private List<BusinessAsset> LoadBusinessAssetsForReadFromFlatFile()
  {
    return LoadBusinessAssetsFromFlatFile().Select(a => new BusinessAsset
    {
      AssetId = a.AssetId, AcquiredDate = a.AcquiredDate, Description = a.Description,
      Cost = a.Cost, Method = a.Method, DisposedDate = a.DisposedDate, Notes = a.Notes,
      VehicleClass = a.VehicleClass, BusinessUsePct = a.BusinessUsePct,
    }).ToList();
  }

  /// <summary>
  /// Keys compare case-insensitively and null values become "", so a lookup such as "id" finds
  /// "Id"; a repeated key would throw.
  /// </summary>
  private static Dictionary<string, string> Row(params (string Key, string Value)[] values)
    => values.ToDictionary(v => v.Key, v => v.Value ?? "", StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Always two decimal places, so 12.5 becomes "12.50".
  /// </summary>
  private static string MoneyText(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

  /// <summary>
  /// An unset (default) DateTime becomes an empty string rather than a year-one date.
  /// </summary>
  private static string DateText(DateTime value) => value == default ? "" : value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
