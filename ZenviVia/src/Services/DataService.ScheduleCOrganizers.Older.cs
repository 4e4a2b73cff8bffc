/*
 * Keeps per-year Schedule C organizer data (contractors, vehicles, home office, assets, cost of
 * goods, accrual) as JSON strings in business settings, each under the key TaxOrganizerKey builds
 * from the year and a field name. List loaders deserialize, pass each item through a Clean helper,
 * drop blank and duplicate entries and sort, while blank or malformed JSON yields an empty list or
 * a new object instead of an exception. Saves read, modify and write: they load the current list,
 * remove the entry with the same key, add the cleaned item and rewrite the whole array. Review
 * methods join saved organizer entries with contractor payment rows or asset records for one year.
 */
using System.Globalization;
using System.Text.Json;
using ZenviVia.FinanceCore;
using ZenviVia.Web.Models;

namespace ZenviVia.Services;

public partial class DataService
{
    public IReadOnlyList<ScheduleCContractorOrganizer> LoadScheduleCContractors(int year)
    {
        // A missing or whitespace-only setting means nothing has been saved for this year.
        var raw = ReadBusinessSettingString(TaxOrganizerKey(year, "ContractorsJson"), "");
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            // Only items with a non-blank VendorName are kept. Grouping uses VendorKey with a
            // case-insensitive comparer, so "Acme  Supply" and "acme supply" collapse to one
            // entry, and the first one in stored order wins.
            return (JsonSerializer.Deserialize<List<ScheduleCContractorOrganizer>>(raw, TaxOrganizerJsonOptions) ?? [])
                .Where(item => !string.IsNullOrWhiteSpace(item.VendorName))
                .Select(CleanContractor)
                .GroupBy(item => VendorKey(item.VendorName), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.VendorName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Builds one review per vendor paid in the year, plus one per saved organizer that has no
    /// payments, all sharing the 1099-NEC threshold from TaxYearTables for that year.
    /// </summary>
    public IReadOnlyList<ScheduleCContractorReview> LoadScheduleCContractorReviews(int year)
    {
        var threshold = TaxYearTables.For(year).Reportable1099NecThreshold;
        var organizers = LoadScheduleCContractors(year).ToDictionary(item => VendorKey(item.VendorName), StringComparer.OrdinalIgnoreCase);
        var paymentRows = new List<Dictionary<string, string>>();
        foreach (var row in ReadBusinessContractorPaymentRows())
        {
            var dateText = row.GetValueOrDefault("Date");
            // Rows are skipped if their Date does not parse under the invariant culture or falls
            // in another year.
            if (DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date.Year == year)
            {
                paymentRows.Add(row);
            }
        }

        // Rows with a blank or missing Vendor group under the empty key, and the Where drops that
        // group.
        var reviews = paymentRows
            .GroupBy(row => VendorKey(row.GetValueOrDefault("Vendor", "")), StringComparer.OrdinalIgnoreCase)
            .Where(group => !string.IsNullOrWhiteSpace(group.Key))
            .Select(group =>
            {
                // The display name is the trimmed Vendor of the group's first row, with its inner
                // spacing left as written in that row.
                var vendor = group.First().GetValueOrDefault("Vendor", "").Trim();
                // If no organizer is saved for the vendor, a blank one carrying only the name is
                // used, so every review has an organizer.
                var organizer = organizers.GetValueOrDefault(group.Key) ?? new ScheduleCContractorOrganizer { VendorName = vendor };
                // Each amount is clamped at zero before summing, so negative rows add nothing. For
                // example, rows of 600, -50 and 25 give 625 paid over 3 payments, and clamped rows
                // still count as payments.
                return new ScheduleCContractorReview(
                    vendor,
                    group.Sum(row => Math.Max(0, ParseMoney(row.GetValueOrDefault("Amount")))),
                    group.Count(),
                    threshold,
                    organizer);
            })
            .ToList();

        // Organizer entries whose vendor had no payment rows this year are still listed, with 0
        // paid and 0 payments.
        var represented = reviews.Select(item => VendorKey(item.VendorName)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        reviews.AddRange(organizers.Values
            .Where(item => !represented.Contains(VendorKey(item.VendorName)))
            .Select(item => new ScheduleCContractorReview(item.VendorName, 0, 0, threshold, item)));

        // Reviews with NeedsOrganizer true sort first, then by largest amount paid, then by name.
        return reviews
            .OrderByDescending(item => item.NeedsOrganizer)
            .ThenByDescending(item => item.YtdPaid)
            .ThenBy(item => item.VendorName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A cleaned entry with a blank name is ignored. Otherwise it replaces any saved entry with the
    /// same VendorKey, so changing only case or spacing overwrites that entry rather than adding
    /// one.
    /// </summary>
    public void SaveScheduleCContractor(int year, ScheduleCContractorOrganizer organizer)
    {
        var clean = CleanContractor(organizer);
        if (string.IsNullOrWhiteSpace(clean.VendorName)) return;
        var items = LoadScheduleCContractors(year)
            .Where(item => !string.Equals(VendorKey(item.VendorName), VendorKey(clean.VendorName), StringComparison.OrdinalIgnoreCase))
            .ToList();
        items.Add(clean);
        SaveTaxOrganizerJson(year, "ContractorsJson", items.OrderBy(item => item.VendorName, StringComparer.OrdinalIgnoreCase));
    }

    public void DeleteScheduleCContractor(int year, string vendorName)
    {
        // A null name gives an empty key. No loaded entry has an empty key, so nothing is removed,
        // but the field is still rewritten.
        var key = VendorKey(vendorName);
        var items = LoadScheduleCContractors(year)
            .Where(item => !string.Equals(VendorKey(item.VendorName), key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        SaveTaxOrganizerJson(year, "ContractorsJson", items);
    }

    /// <summary>
    /// Vehicles are keyed by Id. Entries without an Id are dropped, and assignId: false keeps
    /// loading from supplying one.
    /// </summary>
    public IReadOnlyList<ScheduleCVehicleOrganizer> LoadScheduleCVehicles(int year)
    {
        var raw = ReadBusinessSettingString(TaxOrganizerKey(year, "VehiclesJson"), "");
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            return (JsonSerializer.Deserialize<List<ScheduleCVehicleOrganizer>>(raw, TaxOrganizerJsonOptions) ?? [])
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .Select(item => CleanVehicle(item, assignId: false))
                .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.Description, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Returns the Id the entry was stored under, taken from the cleaned copy with assignId: true,
    /// so the caller learns the id of a vehicle saved without one. An entry with the same Id,
    /// compared case-insensitively, is replaced.
    /// </summary>
    public string SaveScheduleCVehicle(int year, ScheduleCVehicleOrganizer vehicle)
    {
        var clean = CleanVehicle(vehicle, assignId: true);
        var items = LoadScheduleCVehicles(year)
            .Where(item => !string.Equals(item.Id, clean.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        items.Add(clean);
        SaveTaxOrganizerJson(year, "VehiclesJson", items.OrderBy(item => item.Description, StringComparer.OrdinalIgnoreCase));
        return clean.Id;
    }

    public void DeleteScheduleCVehicle(int year, string vehicleId)
    {
        // The id is trimmed and null is treated as empty before the case-insensitive match.
        var id = (vehicleId ?? "").Trim();
        var items = LoadScheduleCVehicles(year)
            .Where(item => !string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        SaveTaxOrganizerJson(year, "VehiclesJson", items);
    }

    public ScheduleCHomeOfficeOrganizer LoadScheduleCHomeOfficeOrganizer(int year)
    {
        // A missing or malformed setting gives a new default object, which is still cleaned so
        // callers always get normalized values.
        return CleanHomeOffice(LoadTaxOrganizerObject<ScheduleCHomeOfficeOrganizer>(year, "HomeOfficeJson"));
    }

    public void SaveScheduleCHomeOfficeOrganizer(int year, ScheduleCHomeOfficeOrganizer organizer)
    {
        SaveTaxOrganizerObject(year, "HomeOfficeJson", CleanHomeOffice(organizer));
    }

    public IReadOnlyList<ScheduleCAssetOrganizer> LoadScheduleCAssetOrganizers(int year)
    {
        var raw = ReadBusinessSettingString(TaxOrganizerKey(year, "AssetsJson"), "");
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            // Cleaning runs before the filter, and CleanAsset clamps negative ids to 0, so entries
            // with zero or negative ids are both dropped. The first entry for each AssetId wins.
            return (JsonSerializer.Deserialize<List<ScheduleCAssetOrganizer>>(raw, TaxOrganizerJsonOptions) ?? [])
                .Select(CleanAsset)
                .Where(item => item.AssetId > 0)
                .GroupBy(item => item.AssetId)
                .Select(group => group.First())
                .OrderBy(item => item.AssetId)
                .ToList();
        }
        catch (JsonException) { return []; }
    }

    public IReadOnlyList<ScheduleCAssetReview> LoadScheduleCAssetReviews(int year)
    {
        // ToDictionary cannot meet a duplicate key here because the loader has already grouped by
        // AssetId.
        var organizers = LoadScheduleCAssetOrganizers(year).ToDictionary(item => item.AssetId);
        // An asset is included when it was acquired in or before the year and either has no
        // disposal date or was disposed in or after that year. An asset disposed mid-year
        // therefore still appears for that year.
        return LoadAssets()
            .Where(asset => asset.AcquiredDate.Year <= year && (!asset.DisposedDate.HasValue || asset.DisposedDate.Value.Year >= year))
            .OrderBy(asset => asset.Description, StringComparer.OrdinalIgnoreCase)
            .ThenBy(asset => asset.AssetId)
            .Select(asset => new ScheduleCAssetReview(
                asset,
                organizers.TryGetValue(asset.AssetId, out var organizer) ? organizer : new ScheduleCAssetOrganizer()))
            .ToList();
    }

    public void SaveScheduleCAssetOrganizer(int year, ScheduleCAssetOrganizer organizer)
    {
        var clean = CleanAsset(organizer);
        // Saving is ignored for ids of zero or below, and for ids that match no asset returned by
        // LoadAssets.
        if (clean.AssetId <= 0 || !LoadAssets().Any(asset => asset.AssetId == clean.AssetId)) return;
        var items = LoadScheduleCAssetOrganizers(year)
            .Where(item => item.AssetId != clean.AssetId)
            .ToList();
        items.Add(clean);
        SaveTaxOrganizerJson(year, "AssetsJson", items.OrderBy(item => item.AssetId));
    }

    public ScheduleCCogsOrganizer LoadScheduleCCogsOrganizer(int year)
    {
        return CleanCogs(LoadTaxOrganizerObject<ScheduleCCogsOrganizer>(year, "CogsJson"));
    }

    public void SaveScheduleCCogsOrganizer(int year, ScheduleCCogsOrganizer organizer)
    {
        SaveTaxOrganizerObject(year, "CogsJson", CleanCogs(organizer));
    }

    public ScheduleCAccrualOrganizer LoadScheduleCAccrualOrganizer(int year)
    {
        return CleanAccrual(LoadTaxOrganizerObject<ScheduleCAccrualOrganizer>(year, "AccrualJson"));
    }

    public void SaveScheduleCAccrualOrganizer(int year, ScheduleCAccrualOrganizer organizer)
    {
        SaveTaxOrganizerObject(year, "AccrualJson", CleanAccrual(organizer));
    }

    /// <summary>
    /// Returns new T() when the setting is blank, when it deserializes to null (for example the
    /// JSON literal null), or when the JSON is malformed.
    /// </summary>
    private T LoadTaxOrganizerObject<T>(int year, string field) where T : new()
    {
        var raw = ReadBusinessSettingString(TaxOrganizerKey(year, field), "");
        if (string.IsNullOrWhiteSpace(raw)) return new T();
        try { return JsonSerializer.Deserialize<T>(raw, TaxOrganizerJsonOptions) ?? new T(); }
        catch (JsonException) { return new T(); }
    }

    private void SaveTaxOrganizerObject<T>(int year, string field, T value)
    {
        UpsertBusinessSetting(TaxOrganizerKey(year, field), JsonSerializer.Serialize(value, TaxOrganizerJsonOptions));
    }

    /// <summary>
    /// The sequence is serialized as a JSON array, so any OrderBy passed in is evaluated at this
    /// point and sets the stored order.
    /// </summary>
    private void SaveTaxOrganizerJson<T>(int year, string field, IEnumerable<T> values)
    {
        UpsertBusinessSetting(TaxOrganizerKey(year, field), JsonSerializer.Serialize(values, TaxOrganizerJsonOptions));
    }

    /// <summary>
    /// Trims the value and collapses runs of space characters into one space, so "  Acme   Tools "
    /// becomes "Acme Tools". Tabs are left as they are and case is unchanged, so callers compare
    /// keys case-insensitively.
    /// </summary>
    private static string VendorKey(string? value) => string.Join(' ', (value ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Returns a new object rather than changing the argument. Each answer goes through
    /// TaxOrganizerAnswer.Normalize with its list of allowed values, start dates lose their time
    /// part, and Notes go through CleanOrganizerText with a limit of 800.
    /// </summary>
    private static ScheduleCHomeOfficeOrganizer CleanHomeOffice(ScheduleCHomeOfficeOrganizer item)
    {
        // Clamps negative amounts to 0 and rounds to cents with decimal.Round's default banker's
        // rounding, so -3 becomes 0 and 12.345 becomes 12.34.
        decimal Amount(decimal value) => decimal.Round(Math.Max(0, value), 2);
        return new ScheduleCHomeOfficeOrganizer
        {
            RegularExclusiveUse = TaxOrganizerAnswer.Normalize(item.RegularExclusiveUse, "yes", "exception", "no", "unsure"),
            QualificationReason = TaxOrganizerAnswer.Normalize(item.QualificationReason, "principal-place", "clients", "separate-structure", "storage", "daycare", "preparer-review"),
            MultipleHomes = TaxOrganizerAnswer.Normalize(item.MultipleHomes, "yes", "no", "unsure"),
            HomeOwnership = TaxOrganizerAnswer.Normalize(item.HomeOwnership, "owned", "rented", "other", "unsure"),
            PersonalDeductionMethod = TaxOrganizerAnswer.Normalize(item.PersonalDeductionMethod, "standard", "itemized", "unsure"),
            BusinessUseStartDate = item.BusinessUseStartDate?.Date,
            DirectCasualtyLosses = Amount(item.DirectCasualtyLosses),
            DirectRealEstateTaxes = Amount(item.DirectRealEstateTaxes),
            DirectInsurance = Amount(item.DirectInsurance),
            DirectRent = Amount(item.DirectRent),
            DirectRepairs = Amount(item.DirectRepairs),
            DirectUtilities = Amount(item.DirectUtilities),
            DirectOtherExpenses = Amount(item.DirectOtherExpenses),
            IndirectCasualtyLosses = Amount(item.IndirectCasualtyLosses),
            IndirectMortgageInterest = Amount(item.IndirectMortgageInterest),
            IndirectRealEstateTaxes = Amount(item.IndirectRealEstateTaxes),
            IndirectInsurance = Amount(item.IndirectInsurance),
            IndirectRent = Amount(item.IndirectRent),
            IndirectRepairs = Amount(item.IndirectRepairs),
            IndirectUtilities = Amount(item.IndirectUtilities),
            IndirectOtherExpenses = Amount(item.IndirectOtherExpenses),
            PriorOperatingExpenseCarryover = Amount(item.PriorOperatingExpenseCarryover),
            PriorCasualtyAndDepreciationCarryover = Amount(item.PriorCasualtyAndDepreciationCarryover),
            HomeBasisOrFmv = Amount(item.HomeBasisOrFmv),
            LandBasisOrFmv = Amount(item.LandBasisOrFmv),
            DepreciationRecordsStatus = TaxOrganizerAnswer.Normalize(item.DepreciationRecordsStatus, "first-year", "prior-form-available", "preparer-will-calculate", "missing"),
            ExpensesComplete = TaxOrganizerAnswer.Normalize(item.ExpensesComplete, "yes", "no", "unsure"),
            CarryoversReviewed = TaxOrganizerAnswer.Normalize(item.CarryoversReviewed, "yes", "no", "unsure"),
            SummaryTotalReconciled = TaxOrganizerAnswer.Normalize(item.SummaryTotalReconciled, "yes", "no", "unsure"),
            Notes = CleanOrganizerText(item.Notes, 800)
        };
    }

    /// <summary>
    /// Follows the same pattern as CleanHomeOffice and also clamps AssetId at 0, which the loader
    /// and SaveScheduleCAssetOrganizer then treat as invalid.
    /// </summary>
    private static ScheduleCAssetOrganizer CleanAsset(ScheduleCAssetOrganizer item)
    {
        decimal Amount(decimal value) => decimal.Round(Math.Max(0, value), 2);
        return new ScheduleCAssetOrganizer
        {
            AssetId = Math.Max(0, item.AssetId),
            PlacedInServiceDate = item.PlacedInServiceDate?.Date,
            PropertyClass = TaxOrganizerAnswer.Normalize(item.PropertyClass, "3-year", "5-year", "7-year", "10-year", "15-year", "20-year", "qip", "software", "listed-property", "other", "preparer-review"),
            DepreciationMethod = TaxOrganizerAnswer.Normalize(item.DepreciationMethod, "section-179", "macrs-gds", "ads", "straight-line", "other", "preparer-review"),
            BonusTreatment = TaxOrganizerAnswer.Normalize(item.BonusTreatment, "claimed", "elected-out", "not-eligible", "preparer-review"),
            BeginningAdjustedBasis = Amount(item.BeginningAdjustedBasis),
            PriorDepreciation = Amount(item.PriorDepreciation),
            Section179Carryover = Amount(item.Section179Carryover),
            PriorAmountsReviewed = TaxOrganizerAnswer.Normalize(item.PriorAmountsReviewed, "yes", "no", "unsure"),
            RecordsComplete = TaxOrganizerAnswer.Normalize(item.RecordsComplete, "yes", "no", "unsure"),
            DispositionStatus = TaxOrganizerAnswer.Normalize(item.DispositionStatus, "not-applicable", "complete", "preparer-review"),
            DispositionProceeds = Amount(item.DispositionProceeds),
            DispositionExpenses = Amount(item.DispositionExpenses),
            Notes = CleanOrganizerText(item.Notes, 800)
        };
    }
}
