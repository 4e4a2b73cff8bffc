/*
 * Stores each return year's Schedule C organizer sections as JSON strings in the business settings
 * table, under keys of the form TaxOrganizer:YEAR:FIELD. Every load and save passes the object
 * through a Clean method that rebuilds it with amounts clamped and rounded, answers run through
 * TaxOrganizerAnswer.Normalize and free text bounded. Reads go through ReadTaxOrganizerJsonStrict,
 * which tells a key never saved (null) apart from one saved but unreadable (exception). Loading
 * swallows that exception and returns an empty object, while saving lets it escape, so a damaged
 * value is never overwritten silently. FindUnreadableTaxOrganizers scans the settings rows and
 * uses the same strict read to report every damaged field.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Cleans the loaded object, including the empty one returned when nothing is saved or the
    /// value is unreadable, so callers always get normalized fields.
    /// </summary>
    public ScheduleCCogsOrganizer LoadScheduleCCogsOrganizer(int year)
    {
        // The "CogsJson" field name must match the one ProbeTaxOrganizer maps to the same type, or
        // the unreadable-value scan would read it with a different shape.
        return CleanCogs(LoadTaxOrganizerObject(year, "CogsJson", DataServiceCaseInsensitiveJsonContext.Default.ScheduleCCogsOrganizer));
    }

    public void SaveScheduleCCogsOrganizer(int year, ScheduleCCogsOrganizer organizer)
    {
        // Cleaning happens before serialization, so the stored JSON holds only normalized answers
        // and clamped amounts. The save throws if the COGS value already stored cannot be read.
        SaveTaxOrganizerObject(year, "CogsJson", CleanCogs(organizer), DataServiceCaseInsensitiveJsonContext.Default.ScheduleCCogsOrganizer);
    }

    public ScheduleCAccrualOrganizer LoadScheduleCAccrualOrganizer(int year)
    {
        // Same pattern as the COGS loader, but CleanAccrual keeps negative amounts because accrual
        // adjustments are signed.
        return CleanAccrual(LoadTaxOrganizerObject(year, "AccrualJson", DataServiceCaseInsensitiveJsonContext.Default.ScheduleCAccrualOrganizer));
    }

    public void SaveScheduleCAccrualOrganizer(int year, ScheduleCAccrualOrganizer organizer)
    {
        // Throws TaxOrganizerUnreadableException, rather than overwriting, when the existing
        // AccrualJson value for the year will not parse.
        SaveTaxOrganizerObject(year, "AccrualJson", CleanAccrual(organizer), DataServiceCaseInsensitiveJsonContext.Default.ScheduleCAccrualOrganizer);
    }

    /// <summary>
    /// Reads one return year's saved organizer object, substituting an empty object when nothing
    /// is saved or the saved value can no longer be read. Nothing is rewritten here, so a damaged
    /// value stays in place.
    /// </summary>
    private T LoadTaxOrganizerObject<T>(int year, string field, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
        where T : class, new()
    {
        // Only TaxOrganizerUnreadableException is caught. Any other failure from the settings read
        // or the deserializer reaches the caller.
        try
        {
            // Null here means the key is blank or missing, so a new default-constructed T stands
            // in for a year the user never filled in.
            return ReadTaxOrganizerJsonStrict(year, field, typeInfo) ?? new T();
        }
        catch (TaxOrganizerUnreadableException)
        {
            return new T();
        }
    }

    /// <summary>
    /// Reads one return year's organizer JSON. Returns null when nothing is saved and throws
    /// <see cref="TaxOrganizerUnreadableException"/> when the saved value is not valid JSON, is
    /// the JSON literal null, or is a list with a null entry.
    /// </summary>
    private T? ReadTaxOrganizerJsonStrict<T>(
        int year,
        string field,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo) where T : class
    {
        // The fallback "" makes a missing row and an empty row look the same, and both take the
        // null return below.
        var json = ReadBusinessSettingString(TaxOrganizerKey(year, field), "");
        if (string.IsNullOrWhiteSpace(json))
        {
            // Never saved: the empty path in the caller, never this throw.
            return null;
        }

        T? value;
        try
        {
            // Deserializes through the supplied source-generated JsonTypeInfo, so the shape read
            // is decided by the context entry the caller passes in.
            value = JsonSerializer.Deserialize(json, typeInfo);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // The section label comes from TaxOrganizerSectionFor, so the message can name the
            // part of the organizer affected even though only the field key is known here.
            throw new TaxOrganizerUnreadableException(year, field, TaxOrganizerSectionFor(field), exception);
        }

        // BrimeMex never writes the JSON literal null or a list with a null entry, so either one
        // counts as unreadable.
        if (value is null)
        {
            throw new TaxOrganizerUnreadableException(
                year,
                field,
                TaxOrganizerSectionFor(field),
                new InvalidDataException("The saved value is the JSON literal null, which BrimeMex never writes."));
        }

        // Applies to the list-typed sections (contractors, vehicles, assets) that
        // ProbeTaxOrganizer reads. Single-object sections skip this loop.
        if (value is System.Collections.IList list)
        {
            // One null element is enough to reject the whole list. For example, [{...}, null]
            // throws even though the first entry is fine.
            foreach (var element in list)
            {
                if (element is null)
                {
                    throw new TaxOrganizerUnreadableException(
                        year,
                        field,
                        TaxOrganizerSectionFor(field),
                        new InvalidDataException("The saved list has an empty (null) entry, which BrimeMex never writes."));
                }
            }
        }

        // Reached only when the JSON parsed to a non-null value with no null list entries.
        return value;
    }

    /// <summary>
    /// Writes one return year's organizer object, throwing instead when the value already saved
    /// can no longer be read.
    /// </summary>
    private void SaveTaxOrganizerObject<T>(int year, string field, T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
        where T : class
    {
        // Called only for its side effect. The result is discarded, and the call throws when the
        // stored value is unreadable, which stops the upsert on the next line from replacing
        // damaged data. A never-saved key returns null and lets the write go ahead.
        ReadTaxOrganizerJsonStrict(year, field, typeInfo);
        // Writes through UpsertBusinessSetting, so the row is inserted on first save and replaced
        // after that, under the same key the readers use.
        UpsertBusinessSetting(TaxOrganizerKey(year, field), JsonSerializer.Serialize(value, typeInfo));
    }

    /// <summary>
    /// List writer with no strict pre-read. Whatever value is stored is overwritten
    /// unconditionally. ToList materializes the sequence once so the serializer sees a
    /// List&lt;T&gt; matching typeInfo.
    /// </summary>
    private void SaveTaxOrganizerJson<T>(int year, string field, IEnumerable<T> values, System.Text.Json.Serialization.Metadata.JsonTypeInfo<List<T>> typeInfo)
    {
        UpsertBusinessSetting(TaxOrganizerKey(year, field), JsonSerializer.Serialize(values.ToList(), typeInfo));
    }

    /// <summary>
    /// Which section a return year's saved tax organizer field belongs to, for
    /// TaxOrganizerUnreadableException's message. An unknown field gets a generic label.
    /// </summary>
    private static string TaxOrganizerSectionFor(string field)
    {
        // The match is exact and case-sensitive. When nothing matches, FirstOrDefault yields a
        // default tuple whose Item2 is null, and the generic label is used instead.
        return TaxOrganizerJsonFields.FirstOrDefault(
            item => item.Item1 == field).Item2 ?? "tax organizer details";
    }

    /// <summary>
    /// Every saved tax organizer field that will not read back, optionally for one return year
    /// only, newest year first.
    /// </summary>
    public IReadOnlyList<UnreadableTaxOrganizer> FindUnreadableTaxOrganizers(int? year = null)
    {
        // Collects only fields that fail the strict read. Fields that read back fine, or were
        // never saved, leave nothing here.
        var found = new List<UnreadableTaxOrganizer>();
        foreach (var row in ReadBusinessSettingsRows())
        {
            // A row with no Key yields "", which splits into a single part and is skipped by the
            // shape check. For example, "TaxOrganizer:2023:CogsJson" gives ["TaxOrganizer",
            // "2023", "CogsJson"] and row year 2023.
            var parts = row.GetValueOrDefault("Key", "").Split(':');
            // Only keys of the shape TaxOrganizer:YEAR:FIELD are probed; any other row is left as stored.
            if (parts.Length != 3 || !string.Equals(parts[0], "TaxOrganizer", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowYear)
                || year is int requested && rowYear != requested)
            {
                // Skips keys with the wrong prefix or part count, a non-integer year, or a year
                // other than the requested one when a year filter is given.
                continue;
            }

            // Each known field is probed once per year.
            var field = TaxOrganizerJsonFields.FirstOrDefault(
                entry => string.Equals(entry.Item1, parts[2], StringComparison.OrdinalIgnoreCase)).Item1;
            // The duplicate check looks only at entries already in found. A field name not in
            // TaxOrganizerJsonFields resolves to null and is skipped.
            if (field is null || found.Any(
                    item => item.Year == rowYear && item.Field == field))
            {
                continue;
            }

            try
            {
                // Re-reads the setting by year and canonical field rather than using this row's
                // value. Rows whose keys differ only in case therefore resolve to the same stored
                // setting.
                ProbeTaxOrganizer(rowYear, field);
            }
            catch (TaxOrganizerUnreadableException exception)
            {
                // The report takes year, field and section from the exception, so its section text
                // is the same one a failed save would show.
                found.Add(new UnreadableTaxOrganizer(exception.Year, exception.Field, exception.Section));
            }
        }

        // Newest year first. Within a year, entries are ordered by section label using ordinal
        // (case-sensitive) comparison, so the order is stable regardless of culture.
        return found
            .OrderByDescending(item => item.Year)
            .ThenBy(item => item.Section, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Throws <see cref="TaxOrganizerUnreadableException"/> when one saved organizer field will
    /// not read back.
    /// </summary>
    private void ProbeTaxOrganizer(int year, string field)
    {
        // Each case passes the type that section's own loader and saver use, so this probe fails
        // in exactly the cases where saving that section would throw.
        var options = DataServiceCaseInsensitiveJsonContext.Default;
        // A field with no case here is probed with nothing and never reported, even when
        // FindUnreadableTaxOrganizers matched it.
        switch (field)
        {
            // Contractors, vehicles and assets are stored as lists, so their probes also reject
            // lists that contain null entries.
            case "ContractorsJson": ReadTaxOrganizerJsonStrict(year, field, options.ListScheduleCContractorOrganizer); break;
            case "VehiclesJson": ReadTaxOrganizerJsonStrict(year, field, options.ListScheduleCVehicleOrganizer); break;
            case "AssetsJson": ReadTaxOrganizerJsonStrict(year, field, options.ListScheduleCAssetOrganizer); break;
            case "HomeOfficeJson": ReadTaxOrganizerJsonStrict(year, field, options.ScheduleCHomeOfficeOrganizer); break;
            case "CogsJson": ReadTaxOrganizerJsonStrict(year, field, options.ScheduleCCogsOrganizer); break;
            case "AccrualJson": ReadTaxOrganizerJsonStrict(year, field, options.ScheduleCAccrualOrganizer); break;
            case "ReturnHandoffJson": ReadTaxOrganizerJsonStrict(year, field, options.ScheduleCReturnHandoff); break;
        }
    }

    /// <summary>
    /// Trims the name and collapses runs of spaces into one, keeping letter case. For example, "
    /// Acme   Co " becomes "Acme Co" and null becomes "". Only the space character is split on, so
    /// tabs stay inside words.
    /// </summary>
    public static string ContractorVendorKey(string? value) => string.Join(" ", (value ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// A private alias, so vendor matching inside the service uses the same key rule as the public
    /// helper.
    /// </summary>
    private static string VendorKey(string? value) => ContractorVendorKey(value);

    private static ScheduleCHomeOfficeOrganizer CleanHomeOffice(ScheduleCHomeOfficeOrganizer item)
    {
        // Negative amounts clamp to 0, then Math.Round on decimal rounds half to even at two
        // places. For example, -5 becomes 0 and 12.345 becomes 12.34.
        decimal Amount(decimal value) => Math.Round(Math.Max(0, value), 2);
        // Builds a new object instead of changing the argument, so the caller's instance is left
        // as it was.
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
    /// Uses the same clamp-then-round rule as the home office amounts. AssetId is clamped so a
    /// negative id is stored as 0.
    /// </summary>
    private static ScheduleCAssetOrganizer CleanAsset(ScheduleCAssetOrganizer item)
    {
        decimal Amount(decimal value) => Math.Round(Math.Max(0, value), 2);
        return new ScheduleCAssetOrganizer
        {
            AssetId = Math.Max(0, item.AssetId),
            // Assets enter and age from dates; the displayed YYYY-MM-DD day is kept as typed.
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

    /// <summary>
    /// All seven COGS amounts use the non-negative rule. Inventory values, purchases and costs are
    /// never stored below zero.
    /// </summary>
    private static ScheduleCCogsOrganizer CleanCogs(ScheduleCCogsOrganizer item)
    {
        decimal Amount(decimal value) => Math.Round(Math.Max(0, value), 2);
        return new ScheduleCCogsOrganizer
        {
            InventoryMethod = TaxOrganizerAnswer.Normalize(item.InventoryMethod, "inventory", "nonincidental-supplies", "financial-books", "other", "preparer-review"),
            ValuationMethod = TaxOrganizerAnswer.Normalize(item.ValuationMethod, "cost", "lower-cost-market", "other", "not-applicable", "preparer-review"),
            ChangedMethod = TaxOrganizerAnswer.Normalize(item.ChangedMethod, "yes", "no", "unsure"),
            Form3115Status = TaxOrganizerAnswer.Normalize(item.Form3115Status, "filed", "will-file", "not-applicable", "preparer-review", "missing"),
            BeginningInventory = Amount(item.BeginningInventory),
            Purchases = Amount(item.Purchases),
            PersonalUseWithdrawals = Amount(item.PersonalUseWithdrawals),
            CostOfLabor = Amount(item.CostOfLabor),
            MaterialsAndSupplies = Amount(item.MaterialsAndSupplies),
            OtherCosts = Amount(item.OtherCosts),
            EndingInventory = Amount(item.EndingInventory),
            PartIIIComplete = TaxOrganizerAnswer.Normalize(item.PartIIIComplete, "yes", "no", "unsure"),
            BooksLine4Reconciled = TaxOrganizerAnswer.Normalize(item.BooksLine4Reconciled, "yes", "no", "unsure"),
            Notes = CleanOrganizerText(item.Notes, 800)
        };
    }

    private static ScheduleCAccrualOrganizer CleanAccrual(ScheduleCAccrualOrganizer item)
    {
        // Rounds without clamping, because receivable, payable and other accrual adjustments can
        // be negative. For example, -12.345 becomes -12.34 (half to even) and stays negative.
        decimal Signed(decimal value) => Math.Round(value, 2);
        return new ScheduleCAccrualOrganizer
        {
            ReconciliationStatus = TaxOrganizerAnswer.Normalize(item.ReconciliationStatus, "prepared", "secure-attachment", "preparer-will-complete", "missing"),
            ReceivablesAdjustment = Signed(item.ReceivablesAdjustment),
            PayablesAdjustment = Signed(item.PayablesAdjustment),
            InventoryAdjustment = Signed(item.InventoryAdjustment),
            OtherIncomeAdjustment = Signed(item.OtherIncomeAdjustment),
            OtherExpenseAdjustment = Signed(item.OtherExpenseAdjustment),
            Section481Adjustment = Signed(item.Section481Adjustment),
            MethodChange = TaxOrganizerAnswer.Normalize(item.MethodChange, "yes", "no", "unsure"),
            Form3115Status = TaxOrganizerAnswer.Normalize(item.Form3115Status, "filed", "will-file", "not-applicable", "preparer-review", "missing"),
            Notes = CleanOrganizerText(item.Notes, 800)
        };
    }

    /// <summary>
    /// Null becomes "", then the trimmed text is redacted and cut to at most length characters. For
    /// example, 900 characters with length 800 keeps the first 800.
    /// </summary>
    private static string CleanOrganizerText(string? value, int length)
    {
        // Tax identifiers are redacted before the length cap.
        var text = RedactTaxIdentifiers((value ?? "").Trim());
        // Because the cap comes after redaction, any replacement text redaction inserts counts
        // toward the limit.
        return text.Length <= length ? text : text[..length];
    }

    /// <summary>
    /// Free-text fields get their own caps: 160 for names and address, 80 for city, 40 for state,
    /// 20 for postal code and 600 for notes. Each one is redacted before it is cut.
    /// </summary>
    private static ScheduleCContractorOrganizer CleanContractor(ScheduleCContractorOrganizer item)
    {
        return new ScheduleCContractorOrganizer
        {
            VendorName = CleanOrganizerText(item.VendorName, 160),
            LegalName = CleanOrganizerText(item.LegalName, 160),
            BusinessName = CleanOrganizerText(item.BusinessName, 160),
            AddressLine1 = CleanOrganizerText(item.AddressLine1, 160),
            City = CleanOrganizerText(item.City, 80),
            State = CleanOrganizerText(item.State, 40),
            PostalCode = CleanOrganizerText(item.PostalCode, 20),
            W9Status = TaxOrganizerAnswer.Normalize(item.W9Status, "on-file", "requested", "missing", "not-applicable"),
            TaxClassification = TaxOrganizerAnswer.Normalize(item.TaxClassification, "individual", "c-corp", "s-corp", "partnership", "llc-c", "llc-s", "llc-p", "trust-estate", "other", "unsure"),
            ExemptPayeeStatus = TaxOrganizerAnswer.Normalize(item.ExemptPayeeStatus, "exempt", "not-exempt", "unsure"),
            TinHandling = TaxOrganizerAnswer.Normalize(item.TinHandling, "secure-w9", "supplied-separately", "missing", "not-applicable"),
            PaymentMethod = TaxOrganizerAnswer.Normalize(item.PaymentMethod, "cash-check-ach", "card", "third-party", "mixed", "other", "unsure"),
            BackupWithholdingAmount = Math.Round(Math.Max(0, item.BackupWithholdingAmount), 2),
            FilingRequirement = TaxOrganizerAnswer.Normalize(item.FilingRequirement, "required", "not-required", "preparer-review"),
            FilingStatus = TaxOrganizerAnswer.Normalize(item.FilingStatus, "filed", "will-file", "not-required", "missing"),
            Notes = CleanOrganizerText(item.Notes, 600)
        };
    }

    /// <summary>
    /// generateId controls whether a blank id is replaced. When it is false, a blank id stays
    /// blank. An existing id is only trimmed, so it stays stable across saves.
    /// </summary>
    private static ScheduleCVehicleOrganizer CleanVehicle(ScheduleCVehicleOrganizer item, bool generateId)
    {
        decimal Amount(decimal value) => Math.Round(Math.Max(0, value), 2);
        // Mileage keeps one decimal place and clamps negatives to 0. For example, 120.25 becomes
        // 120.2 (half to even) and -3 becomes 0.
        decimal Miles(decimal value) => Math.Round(Math.Max(0, value), 1);
        var id = (item.Id ?? "").Trim();
        if (generateId && string.IsNullOrWhiteSpace(id))
        {
            // The "N" format gives 32 hex digits with no hyphens, which are then bounded by
            // Sha256HexLength below.
            id = Guid.NewGuid().ToString("N");
        }
        return new ScheduleCVehicleOrganizer
        {
            Id = BoundedNonNull(id, Sha256HexLength),
            Description = BoundedNonNull(item.Description, 160),
            // A vehicle enters and ages by date; the displayed YYYY-MM-DD day is kept as typed.
            PlacedInServiceDate = item.PlacedInServiceDate?.Date,
            OwnershipType = TaxOrganizerAnswer.Normalize(item.OwnershipType, "owned", "leased", "unsure"),
            DeductionMethod = TaxOrganizerAnswer.Normalize(item.DeductionMethod, "standard", "actual", "preparer-review"),
            BusinessMiles = Miles(item.BusinessMiles),
            CommutingMiles = Miles(item.CommutingMiles),
            OtherMiles = Miles(item.OtherMiles),
            AvailableForPersonalUse = TaxOrganizerAnswer.Normalize(item.AvailableForPersonalUse, "yes", "no", "unsure"),
            OtherVehicleAvailable = TaxOrganizerAnswer.Normalize(item.OtherVehicleAvailable, "yes", "no", "unsure"),
            EvidenceAvailable = TaxOrganizerAnswer.Normalize(item.EvidenceAvailable, "yes", "no", "unsure"),
            EvidenceWritten = TaxOrganizerAnswer.Normalize(item.EvidenceWritten, "yes", "no", "unsure"),
            TripLogReconciled = TaxOrganizerAnswer.Normalize(item.TripLogReconciled, "yes", "no", "unsure"),
            UsedStandardMileageFirstYear = TaxOrganizerAnswer.Normalize(item.UsedStandardMileageFirstYear, "yes", "no", "not-applicable", "unsure"),
            UsedStandardMileageEveryLeaseYear = TaxOrganizerAnswer.Normalize(item.UsedStandardMileageEveryLeaseYear, "yes", "no", "not-applicable", "unsure"),
            FiveOrMoreVehiclesAtOnce = TaxOrganizerAnswer.Normalize(item.FiveOrMoreVehiclesAtOnce, "yes", "no", "unsure"),
            ClaimedDepreciationOrSection179 = TaxOrganizerAnswer.Normalize(item.ClaimedDepreciationOrSection179, "yes", "no", "unsure"),
            ActualExpensesComplete = TaxOrganizerAnswer.Normalize(item.ActualExpensesComplete, "yes", "no", "not-applicable", "unsure"),
            DepreciationStatus = TaxOrganizerAnswer.Normalize(item.DepreciationStatus, "asset-schedule", "not-applicable", "preparer-review"),
            FuelAndOil = Amount(item.FuelAndOil),
            Insurance = Amount(item.Insurance),
            RepairsAndMaintenance = Amount(item.RepairsAndMaintenance),
            RegistrationAndLicenses = Amount(item.RegistrationAndLicenses),
            LeasePayments = Amount(item.LeasePayments),
            GarageRent = Amount(item.GarageRent),
            Tires = Amount(item.Tires),
            ParkingAndTolls = Amount(item.ParkingAndTolls),
            VehicleLoanInterest = Amount(item.VehicleLoanInterest),
            PersonalPropertyTax = Amount(item.PersonalPropertyTax),
            OtherActualExpenses = Amount(item.OtherActualExpenses),
            Notes = BoundedNonNull(item.Notes, 600)
        };
    }

    /// <summary>
    /// Writes every settings row that makes up one return year's organizer.
    /// </summary>
    public void SaveScheduleCTaxOrganizer(ScheduleCTaxOrganizer organizer)
    {
        // Each key and value from ComposeScheduleCTaxOrganizerSettings is written by its own
        // UpsertBusinessSetting call. Unlike SaveTaxOrganizerObject, there is no strict read of
        // the existing values first.
        foreach (var setting in ComposeScheduleCTaxOrganizerSettings(organizer))
        {
            UpsertBusinessSetting(setting.Key, setting.Value);
        }
    }
}
