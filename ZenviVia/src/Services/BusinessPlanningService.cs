/*
 * Declares immutable positional records that only hold values; two instances with equal fields
 * compare equal.
 */
namespace ZenviVia.Services;

/// <summary>
/// Plain-record DTOs carrying the row shapes of the business tables.
/// </summary>

public sealed record BusinessMonthlyDto(
    string Month,
    decimal Revenue,
    decimal Expenses,
    decimal NetCashMargin,
    string? Notes);

/// <summary>
/// Value is a plain string, so typed settings are parsed by whoever reads them.
/// </summary>
public sealed record BusinessSettingDto(string Key, string Value, string? Notes);

public sealed record ScheduleCMappingDto(
    int CategoryId,
    string ScheduleCLine,
    string LineLabel,
    string Section,
    string CategoryName,
    string? Notes);

/// <summary>
/// Only DisposedDate, Notes and VehicleClass may be null.
/// </summary>
public sealed record BusinessAssetDto(
    int AssetId,
    DateTime AcquiredDate,
    string Description,
    decimal Cost,
    string Method,
    DateTime? DisposedDate,
    string? Notes,
    string? VehicleClass,
    decimal BusinessUsePct);

/// <summary>
/// Miles is a decimal, so fractional distances keep exact base-ten values.
/// </summary>
public sealed record BusinessMileageTripDto(
    int Id,
    DateTime TripDate,
    string StartLocation,
    string EndLocation,
    string Purpose,
    decimal Miles,
    string? Notes);
