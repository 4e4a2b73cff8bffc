/*
 * Declares nested records and structs for the data service: cached read snapshots with their
 * status, invoice profile values, category seeding results and connected-account review plans.
 * RecurringDay is the only type with logic; it turns a day of the month into a real date by
 * clamping it to the month's length, or by taking the month's last day.
 */
using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

public partial class DataService
{
    private sealed record BusinessSqliteReadSnapshotCache(
        BusinessSqliteReadSnapshotCacheKey Key,
        BusinessSqliteSnapshot? Snapshot,
        BusinessSqliteReadSourceStatus Status);

    internal sealed record InvoiceProfileParityDto(
        string BusinessName,
        string Details,
        string PaymentInstructions,
        string PaymentLink,
        string CurrencySymbol,
        string LogoFileName,
        string AccentColor,
        string NumberPrefix,
        int NumberPadding,
        string PageSize,
        int NextInvoiceNumber,
        int NextEstimateNumber);

    private readonly struct RecurringDay
    {
        /// <summary>
        /// Zero marks the last day of the month, so OnDay(0) behaves the same as LastDayOfMonth.
        /// </summary>
        private readonly int _day;

        private RecurringDay(int day)
        {
            _day = day;
        }

        public static RecurringDay OnDay(int day) => new(day);

        public static RecurringDay LastDayOfMonth => new(0);

        public bool IsLastDayOfMonth => _day == 0;

        public int DayIn(int year, int month)
        {
            int daysInMonth = DateTime.DaysInMonth(year, month);
            // Short months clamp the day. For example, day 31 in February 2024 gives Min(31, 29) =
            // 29.
            return IsLastDayOfMonth ? daysInMonth : Math.Min(_day, daysInMonth);
        }

        /// <summary>
        /// An out-of-range month throws from DateTime.DaysInMonth inside DayIn, before the DateTime
        /// constructor runs.
        /// </summary>
        public DateTime DateIn(int year, int month) => new(year, month, DayIn(year, month));
    }

    private readonly record struct RecurringObligationWindow(RecurringDay Start, RecurringDay End);

    public record SeedCategory(string Name, bool IsIncome);

    public record CategorySeedResult(int Added, int AlreadyExisted, List<string> AddedNames);

    private sealed record PreparedConnectedReview(
        AccountSourceBindingRecord Planned,
        AccountSourceMatchRequest MatchRequest,
        string? ReplacedBindingId = null,
        bool ExplicitlyConfirmed = false);

    private sealed partial record ConnectedDisposition(
        string Kind,
        AccountSourceBindingRecord? Planned,
        AccountSourceBindingRecord? Current,
        AccountSourceBindingRecord? Replaced);
}
