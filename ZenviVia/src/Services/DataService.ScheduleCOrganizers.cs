/*
 * Keeps the per-year Schedule C organizer records for contractors, vehicles, the home office and
 * assets, stored as JSON under named keys and read back, cleaned and de-duplicated. Each list is
 * saved by loading it through a strict reader, removing any entry with the same key, adding the
 * cleaned item and writing the sorted list back, so an unreadable stored list stops the save
 * instead of being replaced. Contractor and asset reviews join these organizers with business
 * payment rows or the asset register for the year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Security.Cryptography;
using System.Globalization;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    private IReadOnlyList<ScheduleCContractorOrganizer> LoadScheduleCContractorsStrict(int year)
    {
        // A null result means nothing is stored yet and yields an empty list, while an unreadable
        // list is left to throw to the caller.
        var loaded = ReadTaxOrganizerJsonStrict<List<ScheduleCContractorOrganizer>>(year, "ContractorsJson", DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCContractorOrganizer);
        if (loaded == null)
        {
            return [];
        }

        // Entries with a blank vendor are dropped, and entries are cleaned before grouping so that
        // names which give the same vendor key collapse to the first one stored.
        return loaded
            .Where(item => !string.IsNullOrWhiteSpace(item.VendorName))
            .Select(CleanContractor)
            .GroupBy(item => ContractorVendorKey(item.VendorName), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.VendorName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<ContractorVendorTotal> SummarizeContractorVendors(int year)
    {
        // The 1099-NEC reporting threshold comes from the year's tax table and is passed to every
        // vendor total.
        var threshold = TaxYearTables.For(year).Reportable1099NecThreshold;
        // Rows whose Date fails invariant-culture parsing are skipped rather than counted in any
        // year, and rows without a vendor key are dropped after grouping.
        return ReadBusinessContractorPaymentRows()
            .Where(row =>
                DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var paidDate) &&
                paidDate.Year == year)
            .GroupBy(row => ContractorVendorKey(row.GetValueOrDefault("Vendor", "")), StringComparer.OrdinalIgnoreCase)
            .Where(group => !string.IsNullOrWhiteSpace(group.Key))
            .Select(group =>
            {
                // The displayed vendor name is the trimmed name from the first row of the group,
                // even if later rows spell it differently.
                var first = group.First();
                // Negative amounts count as zero, so rows of 300, -50 and 200 total 500 with a
                // payment count of 3.
                return new ContractorVendorTotal(
                    first.GetValueOrDefault("Vendor", "").Trim(),
                    group.Sum(row => Math.Max(0m, ParseMoney(row.GetValueOrDefault("Amount")))),
                    group.Count(),
                    threshold);
            })
            .OrderByDescending(item => item.YtdPaid)
            .ThenBy(item => item.Vendor, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Produces one review for each vendor that was paid this year, using its saved organizer or a
    /// blank one, plus one review for each saved organizer whose vendor had no payments.
    /// </summary>
    public IReadOnlyList<ScheduleCContractorReview> LoadScheduleCContractorReviews(int year)
    {
        var organizers = LoadScheduleCContractors(year)
            .ToDictionary(item => ContractorVendorKey(item.VendorName), StringComparer.OrdinalIgnoreCase);
        var rows = SummarizeContractorVendors(year)
            .Select(total => new ScheduleCContractorReview(
                total.Vendor,
                total.YtdPaid,
                total.PaymentCount,
                total.ReportingThreshold,
                organizers.GetValueOrDefault(ContractorVendorKey(total.Vendor)) is { } organizer ? organizer : new ScheduleCContractorOrganizer { VendorName = total.Vendor }))
            .ToList();

        var threshold = TaxYearTables.For(year).Reportable1099NecThreshold;
        var represented = rows.Select(item => ContractorVendorKey(item.VendorName)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Vendors that have an organizer but no payments this year are still listed, with zero
        // paid and zero payments.
        rows.AddRange(organizers.Values
            .Where(item => !represented.Contains(ContractorVendorKey(item.VendorName)))
            .Select(item => new ScheduleCContractorReview(item.VendorName, 0m, 0, threshold, item)));

        // Sorting descending on a boolean puts reviews that need an organizer first, then the
        // largest payments, then names in alphabetical order.
        return rows
            .OrderByDescending(item => item.NeedsOrganizer)
            .ThenByDescending(item => item.YtdPaid)
            .ThenBy(item => item.VendorName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void SaveScheduleCContractor(int year, ScheduleCContractorOrganizer organizer)
    {
        var clean = CleanContractor(organizer);
        // A contractor whose cleaned name is blank is ignored without an error.
        if (string.IsNullOrWhiteSpace(clean.VendorName))
        {
            return;
        }

        // Removing the existing entry with the same vendor key before adding makes this an upsert,
        // so the store keeps one entry per vendor.
        var items = LoadScheduleCContractorsStrict(year)
            .Where(item => !string.Equals(ContractorVendorKey(item.VendorName), ContractorVendorKey(clean.VendorName), StringComparison.OrdinalIgnoreCase))
            .ToList();
        items.Add(clean);
        SaveTaxOrganizerJson(year, "ContractorsJson", items.OrderBy(item => item.VendorName, StringComparer.OrdinalIgnoreCase), DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCContractorOrganizer);
    }

    public void DeleteScheduleCContractor(int year, string vendorName)
    {
        // Any entry whose vendor key matches is removed, and the list is written back even when
        // nothing matched.
        var key = ContractorVendorKey(vendorName);
        var items = LoadScheduleCContractorsStrict(year)
            .Where(item => !string.Equals(ContractorVendorKey(item.VendorName), key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        SaveTaxOrganizerJson(year, "ContractorsJson", items, DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCContractorOrganizer);
    }

    public IReadOnlyList<ScheduleCVehicleOrganizer> LoadScheduleCVehicles(int year)
    {
        // The public loader turns an unreadable stored list into an empty one, while the save and
        // delete methods use the strict loader directly.
        try
        {
            return LoadScheduleCVehiclesStrict(year);
        }
        catch (TaxOrganizerUnreadableException)
        {
            return [];
        }
    }

    private IReadOnlyList<ScheduleCVehicleOrganizer> LoadScheduleCVehiclesStrict(int year)
    {
        var loaded = ReadTaxOrganizerJsonStrict<List<ScheduleCVehicleOrganizer>>(year, "VehiclesJson", DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCVehicleOrganizer);
        if (loaded == null)
        {
            return [];
        }

        // Entries are matched by Id only, ignoring case, and the first of any duplicates is kept.
        return loaded
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .Select(item => CleanVehicle(item, generateId: false))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.Description, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public string SaveScheduleCVehicle(int year, ScheduleCVehicleOrganizer vehicle)
    {
        // CleanVehicle is called with generateId set, and the Id of the cleaned vehicle is what
        // the method returns, so the caller learns the key that was saved.
        var clean = CleanVehicle(vehicle, generateId: true);
        var items = LoadScheduleCVehiclesStrict(year)
            .Where(item => !string.Equals(item.Id, clean.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        items.Add(clean);
        SaveTaxOrganizerJson(year, "VehiclesJson", items.OrderBy(item => item.Description, StringComparer.OrdinalIgnoreCase), DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCVehicleOrganizer);
        return clean.Id;
    }

    public void DeleteScheduleCVehicle(int year, string vehicleId)
    {
        // A null id is treated as an empty string and surrounding spaces are trimmed before
        // matching.
        var id = (vehicleId ?? "").Trim();
        var items = LoadScheduleCVehiclesStrict(year)
            .Where(item => !string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        SaveTaxOrganizerJson(year, "VehiclesJson", items, DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCVehicleOrganizer);
    }

    public ScheduleCHomeOfficeOrganizer LoadScheduleCHomeOfficeOrganizer(int year)
    {
        // The home office organizer is one object rather than a list, and it is cleaned both when
        // loaded and when saved.
        return CleanHomeOffice(LoadTaxOrganizerObject(year, "HomeOfficeJson", DataServiceCaseInsensitiveJsonContext.Default.ScheduleCHomeOfficeOrganizer));
    }

    public void SaveScheduleCHomeOfficeOrganizer(int year, ScheduleCHomeOfficeOrganizer organizer)
    {
        SaveTaxOrganizerObject(year, "HomeOfficeJson", CleanHomeOffice(organizer), DataServiceCaseInsensitiveJsonContext.Default.ScheduleCHomeOfficeOrganizer);
    }

    public IReadOnlyList<ScheduleCAssetOrganizer> LoadScheduleCAssetOrganizers(int year)
    {
        try
        {
            return LoadScheduleCAssetOrganizersStrict(year);
        }
        catch (TaxOrganizerUnreadableException)
        {
            return [];
        }
    }

    private IReadOnlyList<ScheduleCAssetOrganizer> LoadScheduleCAssetOrganizersStrict(int year)
    {
        var loaded = ReadTaxOrganizerJsonStrict<List<ScheduleCAssetOrganizer>>(year, "AssetsJson", DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCAssetOrganizer);
        if (loaded == null)
        {
            return [];
        }

        // Cleaning happens before the filter, so only entries with a positive AssetId after
        // cleaning are kept, one per id, ordered by id.
        return loaded
            .Select(CleanAsset)
            .Where(item => item.AssetId > 0)
            .GroupBy(item => item.AssetId)
            .Select(group => group.First())
            .OrderBy(item => item.AssetId)
            .ToList();
    }

    public IReadOnlyList<ScheduleCAssetReview> LoadScheduleCAssetReviews(int year)
    {
        // The loader has already removed duplicate ids, so building a dictionary keyed by AssetId
        // cannot hit a duplicate key.
        var organizers = LoadScheduleCAssetOrganizers(year)
            .ToDictionary(item => item.AssetId);

        // An asset counts for the year if it was acquired in or before that year and was either
        // never disposed or disposed in or after it, so one disposed during the year is included
        // and one disposed the year before is not.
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
        // Organizers are only saved for a positive AssetId that exists in the asset register, and
        // anything else returns without writing.
        if (clean.AssetId <= 0 || !LoadAssets().Any(asset => asset.AssetId == clean.AssetId))
        {
            return;
        }

        var items = LoadScheduleCAssetOrganizersStrict(year)
            .Where(item => item.AssetId != clean.AssetId)
            .ToList();
        items.Add(clean);
        SaveTaxOrganizerJson(year, "AssetsJson", items.OrderBy(item => item.AssetId), DataServiceCaseInsensitiveJsonContext.Default.ListScheduleCAssetOrganizer);
    }
}
