using System.Globalization;

namespace ZenviVia.FinanceCore;

/// <summary>
/// One effective category line of a transaction's split *portfolio*: the unsplit parent as a
/// single 0/0-marker line, or one line per split. <see cref="AmountDollars"/> carries the same
/// sign as the parent.
/// </summary>
/// <param name="CategoryId">The line's category.</param>
/// <param name="AmountDollars">The line amount, sign matching the parent transaction.</param>
/// <param name="SplitIndex">1-based split order (0 for an unsplit parent).</param>
/// <param name="SplitTotal">Number of splits, or 0 for an unsplit parent.</param>
/// <param name="Notes">The split's own note (empty for an unsplit parent).</param>
/// <param name="IsBusinessShare">Whether the split is marked as a business share.</param>
public readonly record struct EffectiveCategoryLine(
    int CategoryId,
    decimal AmountDollars,
    int SplitIndex,
    int SplitTotal,
    string Notes,
    bool IsBusinessShare = false)
{
    public bool IsSplit => SplitTotal > 0;
}

/// <summary>
/// Pure, dependency-free helpers for transaction split allocation: the effective portfolio, the
/// allocation invariant the editor enforces, and percent-based split shares.
/// </summary>
public static class SplitAllocationMath
{
    /// <summary>
    /// The effective category portfolio of a transaction: its splits when it has them, otherwise
    /// the parent category as a single unsplit portfolio.
    /// </summary>
    public static IReadOnlyList<EffectiveCategoryLine> EffectiveLines(
        int parentCategoryId,
        decimal parentAmountDollars,
        IReadOnlyList<(int CategoryId, decimal AmountDollars, string Notes, bool IsBusinessShare)>? splits)
    {
        // A null or empty split list falls back to the parent as one line marked with SplitIndex 0
        // and SplitTotal 0.
        if (splits is not { Count: > 0 })
        {
            return new[]
            {
                new EffectiveCategoryLine(parentCategoryId, parentAmountDollars, 0, 0, "")
            };
        }

        var lines = new EffectiveCategoryLine[splits.Count];
        for (var index = 0; index < splits.Count; index++)
        {
            var split = splits[index];
            // SplitIndex is 1-based so that 0 stays free as the unsplit marker. A null note
            // becomes an empty string.
            lines[index] = new EffectiveCategoryLine(
                split.CategoryId, split.AmountDollars, index + 1, splits.Count,
                split.Notes ?? "", split.IsBusinessShare);
        }

        return lines;
    }

    /// <summary>
    /// The allocation invariant the editor enforces: every line is a nonzero whole-cent amount
    /// carrying the parent's sign, and the lines sum exactly to the parent. Returns the blocking
    /// message, or null when the allocation is sound.
    /// </summary>
    public static string? ValidateAllocation(
        decimal parentAmountDollars,
        IReadOnlyList<decimal> lineAmountsDollars)
    {
        ArgumentNullException.ThrowIfNull(lineAmountsDollars);
        if (lineAmountsDollars.Count == 0)
        {
            return "Add at least one split line.";
        }

        // A zero parent has no sign for the lines to match and leaves no nonzero line that could
        // sum to it.
        if (parentAmountDollars == 0m)
        {
            return "A $0.00 transaction has nothing to split.";
        }

        var parentSign = Math.Sign(parentAmountDollars);
        decimal sum = 0m;

        foreach (var line in lineAmountsDollars)
        {
            // Any digit past the cents fails, such as 10.005. Trailing zeros like 10.500 still
            // pass, because decimal equality ignores scale.
            if (decimal.Round(line, 2) != line)
            {
                return "Split amounts must be whole cents; " +
                    line.ToString(CultureInfo.InvariantCulture) + " has more than two decimals.";
            }

            if (line == 0m)
            {
                return "Each split line needs an amount other than $0.00.";
            }

            // Lines with mixed signs could still sum to the parent, so every line must match the
            // parent's sign.
            if (Math.Sign(line) != parentSign)
            {
                return parentSign < 0
                    ? "Every split line of money out must be negative, like the transaction itself."
                    : "Every split line of money in must be positive, like the transaction itself.";
            }

            sum += line;
        }

        // The sum must match exactly, to the cent. A remainder of −0.01 on a −100.00 parent means
        // one cent is still left to assign.
        if (sum != parentAmountDollars)
        {
            var remaining = parentAmountDollars - sum;
            return
                $"Splits add up to {FormatDollars(sum)}, but the transaction is " +
                $"{FormatDollars(parentAmountDollars)} ({FormatDollars(remaining)} left to assign).";
        }

        return null;
    }

    /// <summary>
    /// The whole-cent share a split carries as a percent of the parent magnitude, sign
    /// preserved. Null when the percent is outside 0-100.
    /// </summary>
    public static long? PercentShareCents(long parentCents, decimal percent)
    {
        if (percent < 0m || percent > 100m)
        {
            return null;
        }

        // Rounding works on the magnitude with midpoints away from zero, then the sign is
        // restored, so positive and negative parents round the same way. For example, 33.333% of
        // −1001 cents gives −334.
        var magnitude = (long)decimal.Round(
            Math.Abs(parentCents) * percent / 100m, 0, MidpointRounding.AwayFromZero);
        // A zero parent yields 0 whatever the percent.
        return magnitude * Math.Sign(parentCents);
    }

    private static string FormatDollars(decimal amount) =>
        (amount < 0m ? "-$" : "$") +
        Math.Abs(amount).ToString("N2", CultureInfo.InvariantCulture);
}
