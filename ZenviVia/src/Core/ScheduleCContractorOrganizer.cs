/*
 * Holds one vendor's contractor answers as strings that default to empty, plus a backup
 * withholding amount, with a check for whether enough has been entered to count as started.
 */
namespace ZenviVia.Core;

/// <summary>
/// Structured W-9/1099-NEC preparation facts for a specific contractor or supplier.
/// Full tax identifiers are intentionally not stored here.
/// </summary>
public sealed class ScheduleCContractorOrganizer
{
    public string VendorName { get; set; } = "";
    public string LegalName { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public string AddressLine1 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string W9Status { get; set; } = "";
    public string TaxClassification { get; set; } = "";
    public string ExemptPayeeStatus { get; set; } = "";
    public string TinHandling { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string FilingRequirement { get; set; } = "";
    public string FilingStatus { get; set; } = "";
    public decimal BackupWithholdingAmount { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>
    /// Requires a vendor name and at least one of legal name, W-9 status, tax classification or
    /// filing requirement; a vendor with only an address, notes or a withholding amount gives
    /// false, and so does any answer set without a vendor name.
    /// </summary>
    public bool HasAny =>
        !string.IsNullOrWhiteSpace(VendorName) &&
        (!string.IsNullOrWhiteSpace(LegalName) ||
         !string.IsNullOrWhiteSpace(W9Status) ||
         !string.IsNullOrWhiteSpace(TaxClassification) ||
         !string.IsNullOrWhiteSpace(FilingRequirement));
}
