using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>Parses one amount cell; the import's money parsers (ImportTextParsing) fit it.</summary>
public delegate bool ImportMoneyParser(string text, out decimal value);

/// <summary>How reading one row's amount went.</summary>
public enum ImportAmountReadStatus
{
    Ok,
    /// <summary>No amount column is mapped, or every mapped amount cell is blank.</summary>
    Missing,
    /// <summary>An amount cell is filled but does not parse; the error text is that cell.</summary>
    InvalidAmount,
    /// <summary>The mapped direction column holds no direction word; the error text is that cell.</summary>
    UnsupportedDirection,
}

/// <summary>
/// Reads one signed amount from a CSV row under its column mapping: money out is negative, money in
/// positive. "Amount (signed)" is taken as written, "Amount (outflow)" alone has its sign flipped,
/// an inflow/outflow pair is combined, and a "Direction (debit/credit)" column signs the amount.
/// </summary>
public static class ImportAmountSigns
{
    public const string Signed = "Amount (signed)";
    public const string Outflow = "Amount (outflow)";
    public const string Inflow = "Amount (inflow)";
    public const string Direction = "Direction (debit/credit)";

    private static readonly HashSet<string> EnglishMoneyOut = new(StringComparer.OrdinalIgnoreCase) { "Debit", "DR", "Withdrawal" };
    private static readonly HashSet<string> EnglishMoneyIn = new(StringComparer.OrdinalIgnoreCase) { "Credit", "CR", "Deposit" };
    private static readonly HashSet<string> FrenchMoneyOut = new(StringComparer.OrdinalIgnoreCase) { "Débit", "Retrait" };
    private static readonly HashSet<string> FrenchMoneyIn = new(StringComparer.OrdinalIgnoreCase) { "Crédit", "Dépôt" };

    public static ImportAmountReadStatus TryRead(
        IReadOnlyList<string> mapping,
        IReadOnlyList<string> row,
        ImportMoneyParser parse,
        out decimal amount,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(parse);
        amount = 0m;
        error = "";
        int signed = IndexOf(mapping, Signed), outflow = IndexOf(mapping, Outflow);
        int inflow = IndexOf(mapping, Inflow), direction = IndexOf(mapping, Direction);

        if (signed < 0 && (inflow >= 0 || outflow >= 0))
        {
            // Split columns: a row fills one side; a blank side counts as nothing.
            var inStatus = ReadCell(row, inflow, parse, out var inValue, out error);
            if (inStatus == ImportAmountReadStatus.InvalidAmount) return inStatus;
            var outStatus = ReadCell(row, outflow, parse, out var outValue, out error);
            if (outStatus == ImportAmountReadStatus.InvalidAmount) return outStatus;
            if (inStatus == ImportAmountReadStatus.Missing && outStatus == ImportAmountReadStatus.Missing)
                return ImportAmountReadStatus.Missing;
            // A lone outflow column writes purchases positive, so its sign is flipped; in a pair
            // each side is a size, money in minus money out.
            amount = inflow < 0 ? -outValue
                : outflow < 0 ? inValue
                : Math.Abs(inValue) - Math.Abs(outValue);
        }
        else
        {
            var status = ReadCell(row, signed, parse, out amount, out error);
            if (status != ImportAmountReadStatus.Ok) return status;
        }

        if (direction >= 0)
        {
            var word = direction < row.Count ? (row[direction] ?? "").Trim() : "";
            if (!TryReadDirection(word, out var moneyOut))
            {
                error = word;
                amount = 0m;
                return ImportAmountReadStatus.UnsupportedDirection;
            }
            amount = moneyOut ? -Math.Abs(amount) : Math.Abs(amount);
        }
        return ImportAmountReadStatus.Ok;
    }

    /// <summary>
    /// Whether a whole cell is a direction word, English (Debit, Credit, DR, CR, Withdrawal,
    /// Deposit) or French (Débit, Crédit, Retrait, Dépôt), and which way it points.
    /// </summary>
    public static bool TryReadDirection(string value, out bool moneyOut)
    {
        var word = (value ?? "").Trim();
        moneyOut = EnglishMoneyOut.Contains(word) || FrenchMoneyOut.Contains(word);
        return moneyOut || EnglishMoneyIn.Contains(word) || FrenchMoneyIn.Contains(word);
    }

    public static bool IsEnglishDirectionWord(string value)
    {
        var word = (value ?? "").Trim();
        return EnglishMoneyOut.Contains(word) || EnglishMoneyIn.Contains(word);
    }

    public static bool IsFrenchMoneyOutWord(string value) => FrenchMoneyOut.Contains((value ?? "").Trim());

    private static int IndexOf(IReadOnlyList<string> mapping, string field)
    {
        for (int i = 0; i < mapping.Count; i++)
            if (string.Equals(mapping[i], field, StringComparison.Ordinal)) return i;
        return -1;
    }

    private static ImportAmountReadStatus ReadCell(IReadOnlyList<string> row, int column, ImportMoneyParser parse,
        out decimal value, out string error)
    {
        value = 0m;
        error = "";
        var text = column >= 0 && column < row.Count ? (row[column] ?? "").Trim() : "";
        if (text.Length == 0) return ImportAmountReadStatus.Missing;
        if (!parse(text, out value))
        {
            error = text;
            value = 0m;
            return ImportAmountReadStatus.InvalidAmount;
        }
        return ImportAmountReadStatus.Ok;
    }
}
