/*
 * Holds one recurring bill or income entry as editable form data, a numbered row that pairs that
 * entry with a monthly figure, and a plan that groups the rows under a version string.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public sealed class PersonalRecurringInput
{
    public string Item { get; set; } = "";
    public string Type { get; set; } = "Bill";
    /// <summary>
    /// ConvertEmptyStringToNull = false keeps a blank submitted value as an empty string rather
    /// than null, so these properties stay non-null as their initialisers promise.
    /// </summary>
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Category { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Owner { get; set; } = "Joint";
    public decimal Amount { get; set; }
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Frequency { get; set; } = "Monthly";
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string DayDate { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Vendor { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Account { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Status { get; set; } = "Active";
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Notes { get; set; } = "";
}

public sealed record PersonalRecurringRow(int Index, PersonalRecurringInput Input, decimal Monthly);

public sealed record PersonalRecurringPlan(string Version, IReadOnlyList<PersonalRecurringRow> Rows);
