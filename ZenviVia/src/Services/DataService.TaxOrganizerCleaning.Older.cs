/*
 * Cleans Schedule C tax organizer sections (cost of goods, accrual adjustments, contractors and
 * vehicles) into fresh objects. Each choice answer goes through TaxOrganizerAnswer.Normalize with
 * its allowed values, money is rounded to cents and text is trimmed and cut to a length. It also
 * saves the main organizer answers as per-year business settings, and it reads and rewrites the
 * category-to-Schedule-C-line mapping CSV, which it then shadows to SQLite. The last members give
 * partner-scoped account visibility: one filters accounts by owner, and four return fixed null or
 * false values.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Dapper;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Builds a new organizer instead of changing the input. Amount fields lose negatives and are
    /// rounded to two places; for example -5.678 becomes 0 and 12.345 becomes 12.34, because
    /// decimal Math.Round rounds a midpoint to the even digit. Notes go through CleanOrganizerText
    /// with an 800-character cap.
    /// </summary>
    private static ScheduleCCogsOrganizer CleanCogs(ScheduleCCogsOrganizer item)
    {
        // Clamps before rounding, so no negative value can survive as a tiny negative after
        // rounding.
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

    /// <summary>
    /// Unlike CleanCogs, the adjustment amounts keep their sign and are only rounded to cents, so a
    /// -150.555 receivables adjustment is stored as -150.56, not clamped to zero.
    /// </summary>
    private static ScheduleCAccrualOrganizer CleanAccrual(ScheduleCAccrualOrganizer item)
    {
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
    /// A null value becomes an empty string. Redaction runs on the whole trimmed string before the
    /// cut, so the length limit applies to the redacted result; for example a 900-character note is
    /// cut to its first 800 characters after redaction.
    /// </summary>
    private static string CleanOrganizerText(string? value, int length)
    {
        var text = RedactTaxIdentifiers((value ?? "").Trim());
        return text.Length <= length ? text : text[..length];
    }

    /// <summary>
    /// Text fields use CleanContractorText with limits per field (160 for names and the street
    /// line, 80 for city, 40 for state, 20 for postal code, 600 for notes). Backup withholding is
    /// clamped at zero and rounded to cents, like the COGS amounts.
    /// </summary>
    private static ScheduleCContractorOrganizer CleanContractor(ScheduleCContractorOrganizer item) => new()
    {
        VendorName = CleanContractorText(item.VendorName, 160),
        LegalName = CleanContractorText(item.LegalName, 160),
        BusinessName = CleanContractorText(item.BusinessName, 160),
        AddressLine1 = CleanContractorText(item.AddressLine1, 160),
        City = CleanContractorText(item.City, 80),
        State = CleanContractorText(item.State, 40),
        PostalCode = CleanContractorText(item.PostalCode, 20),
        W9Status = TaxOrganizerAnswer.Normalize(item.W9Status, "on-file", "requested", "missing", "not-applicable"),
        TaxClassification = TaxOrganizerAnswer.Normalize(item.TaxClassification, "individual", "c-corp", "s-corp", "partnership", "llc-c", "llc-s", "llc-p", "trust-estate", "other", "unsure"),
        ExemptPayeeStatus = TaxOrganizerAnswer.Normalize(item.ExemptPayeeStatus, "exempt", "not-exempt", "unsure"),
        TinHandling = TaxOrganizerAnswer.Normalize(item.TinHandling, "secure-w9", "supplied-separately", "missing", "not-applicable"),
        PaymentMethod = TaxOrganizerAnswer.Normalize(item.PaymentMethod, "cash-check-ach", "card", "third-party", "mixed", "other", "unsure"),
        BackupWithholdingAmount = Math.Round(Math.Max(0, item.BackupWithholdingAmount), 2),
        FilingRequirement = TaxOrganizerAnswer.Normalize(item.FilingRequirement, "required", "not-required", "preparer-review"),
        FilingStatus = TaxOrganizerAnswer.Normalize(item.FilingStatus, "filed", "will-file", "not-required", "missing"),
        Notes = CleanContractorText(item.Notes, 600)
    };

    /// <summary>
    /// With createId set, a blank or whitespace Id gets a new GUID in "N" format (32 hex digits, no
    /// hyphens). With it unset, a blank Id stays empty. Miles are clamped at zero and rounded to
    /// one decimal, so 120.46 becomes 120.5. Money is clamped and rounded to cents.
    /// </summary>
    private static ScheduleCVehicleOrganizer CleanVehicle(ScheduleCVehicleOrganizer item, bool createId)
    {
        decimal Amount(decimal value) => Math.Round(Math.Max(0, value), 2);
        decimal Miles(decimal value) => Math.Round(Math.Max(0, value), 1);
        // Trimming first means an Id of only spaces counts as blank for the createId check below.
        var id = (item.Id ?? "").Trim();
        if (createId && string.IsNullOrWhiteSpace(id)) id = Guid.NewGuid().ToString("N");
        // PlacedInServiceDate keeps null as null and drops any time of day from a set date.
        return new ScheduleCVehicleOrganizer
        {
            Id = CleanVehicleText(id, 64),
            Description = CleanVehicleText(item.Description, 160),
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
            Notes = CleanVehicleText(item.Notes, 600)
        };
    }

    /// <summary>
    /// Stores each organizer answer as its own business setting under TaxOrganizerKey(year, field),
    /// so each year keeps a separate set of answers. The upserts run one by one in the order
    /// listed. Choice fields are normalized against their allowed values, and address fields are
    /// sanitized with fixed length limits.
    /// </summary>
    public void SaveScheduleCTaxOrganizer(ScheduleCTaxOrganizer organizer)
    {
        // Negative amounts are stored as "0.00". The invariant culture fixes the decimal point, so
        // 1234.5 is saved as "1234.50" under any locale.
        string Amount(decimal value) => Math.Max(0, value).ToString("0.00", CultureInfo.InvariantCulture);
        var year = organizer.Year;
        // The year is read once into a local and captured by this helper, so every key written
        // here belongs to the same year.
        void Save(string field, string value) => UpsertBusinessSetting(TaxOrganizerKey(year, field), value);
        Save("EntityTaxTreatment", TaxOrganizerAnswer.Normalize(organizer.EntityTaxTreatment, "sole-proprietor", "disregarded-single-member-llc", "statutory-employee", "qualified-joint-venture", "partnership", "s-corporation", "c-corporation", "rental", "farm", "other", "unsure"));
        Save("DistinctBusinessScope", TaxOrganizerAnswer.Normalize(organizer.DistinctBusinessScope, "one-business", "multiple-businesses", "unsure"));
        Save("AddressLine1", Sanitize(organizer.AddressLine1, 160));
        Save("City", Sanitize(organizer.City, 80));
        Save("State", Sanitize(organizer.State, 40));
        Save("PostalCode", Sanitize(organizer.PostalCode, 20));
        Save("EinHandling", TaxOrganizerAnswer.Normalize(organizer.EinHandling, "not-needed", "supplied-separately", "missing"));
        Save("MaterialParticipation", TaxOrganizerAnswer.Normalize(organizer.MaterialParticipation, "yes", "no", "unsure"));
        Save("Payments1099Required", TaxOrganizerAnswer.Normalize(organizer.Payments1099Required, "yes", "no", "unsure"));
        Save("Payments1099Filed", TaxOrganizerAnswer.Normalize(organizer.Payments1099Filed, "yes", "no", "not-applicable", "unsure"));
        Save("AllIncomeRecorded", TaxOrganizerAnswer.Normalize(organizer.AllIncomeRecorded, "yes", "no", "unsure"));
        Save("ReceivedFormsReconciled", TaxOrganizerAnswer.Normalize(organizer.ReceivedFormsReconciled, "yes", "none", "no", "unsure"));
        Save("ProcessorGrossRecorded", TaxOrganizerAnswer.Normalize(organizer.ProcessorGrossRecorded, "yes", "not-applicable", "no", "unsure"));
        Save("Forms1099NecAmount", Amount(organizer.Forms1099NecAmount));
        Save("Forms1099MiscAmount", Amount(organizer.Forms1099MiscAmount));
        Save("Forms1099KAmount", Amount(organizer.Forms1099KAmount));
        Save("HasInventory", TaxOrganizerAnswer.Normalize(organizer.HasInventory, "yes", "no", "unsure"));
        Save("HasEmployees", TaxOrganizerAnswer.Normalize(organizer.HasEmployees, "yes", "no", "unsure"));
        Save("HasMultiStateActivity", TaxOrganizerAnswer.Normalize(organizer.HasMultiStateActivity, "yes", "no", "unsure"));
        Save("AtRiskStatus", TaxOrganizerAnswer.Normalize(organizer.AtRiskStatus, "all", "some", "unsure"));
    }

    /// <summary>
    /// Builds one review row per category from the stored mapping rows. Each row shows the stored
    /// line and label and, when ScheduleCLineCatalog can resolve them for the given year, the
    /// resolved line and display label; otherwise those two are empty and the row is marked
    /// invalid.
    /// </summary>
    public IReadOnlyList<ScheduleCMappingReviewRow> LoadScheduleCMappingReview(int year)
    {
        var rows = new Dictionary<int, ScheduleCMappingReviewRow>();
        foreach (var row in ReadScheduleCMappingRows())
        {
            // Rows whose CategoryId is missing, not an integer, zero or negative are skipped.
            if (!int.TryParse(row.GetValueOrDefault("CategoryId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var categoryId) || categoryId <= 0) continue;
            var storedLine = row.GetValueOrDefault("ScheduleCLine", "").Trim();
            var label = row.GetValueOrDefault("LineLabel", "").Trim();
            var categoryName = row.GetValueOrDefault("CategoryName", "").Trim();
            var notes = row.GetValueOrDefault("Notes", "");
            var valid = ScheduleCLineCatalog.TryResolveMappedLine(year, storedLine, label, notes, out var definition);
            // Assigning by key means that when several rows share a category, the last one read
            // replaces the earlier ones.
            rows[categoryId] = new ScheduleCMappingReviewRow(
                categoryId,
                categoryName,
                storedLine,
                label,
                valid ? definition.Line : "",
                valid ? ScheduleCLineCatalog.DisplayLabel(definition, label) : "",
                valid);
        }

        // Ordering is by category name, ignoring case, not by file order or id.
        return rows.Values
            .OrderBy(row => row.CategoryName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns false with a message for the user when the category id is not positive or the line
    /// is not a literal line in the catalog for that year. Otherwise it rewrites the whole mapping
    /// CSV so that the category ends up with exactly one row.
    /// </summary>
    public bool UpsertScheduleCMappingForYear(int categoryId, int year, string selectedLine, out string error)
    {
        error = "";
        if (categoryId <= 0)
        {
            error = "Choose a valid business category.";
            return false;
        }

        if (!ScheduleCLineCatalog.TryGetLiteralLine(year, selectedLine, out var definition))
        {
            error = "Choose a Schedule C line from the list.";
            return false;
        }

        // If no loaded category has this id, the written row uses the name "Category N", for
        // example "Category 42".
        var categoryName = LoadCategories().FirstOrDefault(category => category.CategoryId == categoryId)?.Name
            ?? $"Category {categoryId}";
        var conceptToPersist = definition.Concept;
        // Reading the current file, rebuilding it and writing it back all run inside the single
        // WithDataWriteLock callback.
        WithDataWriteLock(() =>
        {
            var sb = new StringWriter(CultureInfo.InvariantCulture);
            // The header order must match the argument order of every WriteCsvRow call below.
            sb.WriteLine("ScheduleCLine,LineLabel,Section,CategoryId,CategoryName,Notes");
            foreach (var row in ReadCsv("schedule-c-mapping.csv"))
            {
                if (int.TryParse(row.GetValueOrDefault("CategoryId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowCategoryId) && rowCategoryId == categoryId)
                {
                    var existingNotes = row.GetValueOrDefault("Notes", "");
                    var existingConcept = ScheduleCLineCatalog.ConceptFromMappingNotes(existingNotes);
                    // The existing row's concept is kept only when its notes carry one and its
                    // stored line still resolves, for this year, to the same line as the new
                    // choice (compared ignoring case). Picking a different line replaces the
                    // concept with the one from the new definition.
                    if (existingConcept is not null
                        && ScheduleCLineCatalog.TryResolveMappedLine(
                            year,
                            row.GetValueOrDefault("ScheduleCLine", ""),
                            row.GetValueOrDefault("LineLabel", ""),
                            existingNotes,
                            out var existingDefinition)
                        && string.Equals(existingDefinition.Line, definition.Line, StringComparison.OrdinalIgnoreCase))
                    {
                        conceptToPersist = existingConcept;
                    }
                    // Every old row for this category is dropped here, however many there are, and
                    // one replacement is appended after the loop.
                    continue;
                }
                // Rows for other categories are copied as they are, except that a missing Section
                // is written as "Expense".
                WriteCsvRow(sb, row.GetValueOrDefault("ScheduleCLine", ""), row.GetValueOrDefault("LineLabel", ""), row.GetValueOrDefault("Section", "Expense"), row.GetValueOrDefault("CategoryId", ""), row.GetValueOrDefault("CategoryName", ""), row.GetValueOrDefault("Notes", ""));
            }
            // The new row always goes at the end of the file. Its section is "Income" only for
            // income lines; every other section is written as "Expense".
            WriteCsvRow(
                sb,
                definition.Line,
                definition.Label,
                definition.Section == ScheduleCLineSection.Income ? "Income" : "Expense",
                categoryId.ToString(CultureInfo.InvariantCulture),
                categoryName,
                ScheduleCLineCatalog.MappingNotesFor(conceptToPersist));
            WriteDataText("schedule-c-mapping.csv", sb.ToString());
            // The SQLite shadow is updated only after the CSV text has been written.
            ShadowBusinessSqliteAfterBusinessWrite("schedule-c-mapping.csv");
        });
        return true;
    }

    /// <summary>
    /// A blank or whitespace partner name becomes null; any other value is returned unchanged and
    /// not trimmed.
    /// </summary>
    private string? EffectivePartner(string? explicitPartner) => string.IsNullOrWhiteSpace(explicitPartner) ? null : explicitPartner;

    /// <summary>
    /// Returns null for a blank name. Otherwise it returns the ids of accounts whose Owner equals
    /// the name or "Joint", ignoring case in both checks.
    /// </summary>
    public HashSet<int>? VisibleAccountIdsForOwner(string? partnerShortName)
    {
        if (string.IsNullOrWhiteSpace(partnerShortName)) return null;
        return LoadAccounts()
            .Where(a => string.Equals(a.Owner, partnerShortName, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(a.Owner, "Joint", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.AccountId)
            .ToHashSet();
    }
    /// <summary>
    /// These four members always return null or false, whatever the service's state.
    /// </summary>
    public string? CurrentPartnerShortName => null;
    public bool IsRequestScopedToPartner => false;
    public HashSet<string>? CurrentVisibleAccountNames() => null;
    public HashSet<int>? CurrentVisibleAccountIds() => null;
}
