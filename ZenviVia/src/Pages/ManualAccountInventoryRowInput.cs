/*
 * Represents one row of the manual account inventory form and converts it to and from a fixed
 * nine-field text record in invariant culture, so a row can be staged and later restored. Headers
 * names the columns in the same order ToStagedRow writes them and FromStagedRow reads them.
 * Normalized trims the text and drops the time from the balance date, and IsBlank lets callers
 * tell rows the user never filled in.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace ZenviVia.Pages;

/// <summary>One row on the manual account inventory form. Text fields are plain strings and the balance and
/// its date are nullable, so an untouched blank row stays blank.</summary>
public sealed class ManualAccountInventoryRowInput
{
    /// <summary>
    /// Its length is the field count FromStagedRow requires, so adding a column means changing this
    /// array, ToStagedRow and the indexes in FromStagedRow together.
    /// </summary>
    public static readonly string[] Headers =
    {
        "Account name", "Institution", "Type", "Subtype", "Owner", "Notes", "Closed", "Balance", "Balance as of"
    };

    /// <summary>
    /// ValidateNever makes model validation skip these text fields, so an empty value here produces
    /// no validation error.
    /// </summary>
    [ValidateNever] public string AccountName { get; set; } = "";
    [ValidateNever] public string Institution { get; set; } = "";
    [ValidateNever] public string AccountType { get; set; } = "";
    [ValidateNever] public string AccountSubtype { get; set; } = "";
    [ValidateNever] public string Owner { get; set; } = "";
    [ValidateNever] public string Notes { get; set; } = "";
    public bool Closed { get; set; }
    public decimal? Balance { get; set; }
    public DateTime? BalanceAsOf { get; set; }

    /// <summary>True when every field is empty or unset, i.e. this row is one the user never filled in.</summary>
    public bool IsBlank =>
        string.IsNullOrWhiteSpace(AccountName) &&
        string.IsNullOrWhiteSpace(Institution) &&
        string.IsNullOrWhiteSpace(AccountType) &&
        string.IsNullOrWhiteSpace(AccountSubtype) &&
        string.IsNullOrWhiteSpace(Owner) &&
        string.IsNullOrWhiteSpace(Notes) &&
        !Closed &&
        !Balance.HasValue &&
        !BalanceAsOf.HasValue;

    /// <summary>
    /// Returns a new instance and leaves this one unchanged; null text becomes empty, and
    /// BalanceAsOf keeps only its date part, so its time becomes midnight.
    /// </summary>
    public ManualAccountInventoryRowInput Normalized()
    {
        return new ManualAccountInventoryRowInput
        {
            AccountName = (AccountName ?? "").Trim(),
            Institution = (Institution ?? "").Trim(),
            AccountType = (AccountType ?? "").Trim(),
            AccountSubtype = (AccountSubtype ?? "").Trim(),
            Owner = (Owner ?? "").Trim(),
            Notes = (Notes ?? "").Trim(),
            Closed = Closed,
            Balance = Balance,
            BalanceAsOf = BalanceAsOf?.Date
        };
    }

    /// <summary>One staged CSV record, with a fixed canonical column order independent of this class's property
    /// order.</summary>
    public string[] ToStagedRow() => new[]
    {
        AccountName,
        Institution,
        AccountType,
        AccountSubtype,
        Owner,
        Notes,
        Closed ? "true" : "false",
        Balance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
        BalanceAsOf?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""
    };

    /// <summary>Inverse of <see cref="ToStagedRow"/>. Strict about a wrong field count or an unparseable
    /// balance/date.</summary>
    public static ManualAccountInventoryRowInput FromStagedRow(string[] values)
    {
        // The count is checked first so the fixed indexes 0 to 8 used below always exist.
        if (values.Length != Headers.Length)
        {
            throw new InvalidDataException("A saved manual account row has the wrong field count.");
        }

        decimal? balance = null;
        // An empty field means no balance; "1234.50" and "1,234.50" both parse because
        // NumberStyles.Number allows thousands separators, while "12.3.4" throws.
        if (values[7].Length > 0)
        {
            if (!decimal.TryParse(values[7], NumberStyles.Number, CultureInfo.InvariantCulture, out var balanceValue))
            {
                throw new InvalidDataException("A saved manual account balance is invalid.");
            }

            balance = balanceValue;
        }

        DateTime? balanceAsOf = null;
        if (values[8].Length > 0)
        {
            // Only the exact yyyy-MM-dd form written by ToStagedRow is accepted, so a value like
            // "5/3/2024" or one carrying a time part throws instead of being guessed at.
            if (!DateTime.TryParseExact(
                    values[8],
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var asOf))
            {
                throw new InvalidDataException("A saved manual account balance date is invalid.");
            }

            balanceAsOf = asOf;
        }

        // Text fields come back exactly as stored, without trimming; Closed is true only for the
        // exact lowercase "true", so "True" or any other text reads as false.
        return new ManualAccountInventoryRowInput
        {
            AccountName = values[0],
            Institution = values[1],
            AccountType = values[2],
            AccountSubtype = values[3],
            Owner = values[4],
            Notes = values[5],
            Closed = string.Equals(values[6], "true", StringComparison.Ordinal),
            Balance = balance,
            BalanceAsOf = balanceAsOf
        };
    }
}
