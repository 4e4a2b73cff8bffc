/*
 * Builds an invoice's display number from a profile's prefix and zero-padded digits.
 */
using System.Globalization;

namespace ZenviVia.Core;

public static class InvoiceNumberFormatter
{
    public static string Format(InvoiceProfile profile, int number)
    {
        var prefix = profile?.NumberPrefix ?? "";
        // Padding is clamped to 0–12, so prefix "INV-" with padding 4 turns 42 into INV-0042.
        var padding = Math.Clamp(profile?.NumberPadding ?? 0, 0, 12);
        var digits = padding > 0
            ? number.ToString($"D{padding}", CultureInfo.InvariantCulture)
            : number.ToString(CultureInfo.InvariantCulture);
        return prefix + digits;
    }
}
