using Microsoft.AspNetCore.Http;

namespace ZenviVia.Pages;

/// <summary>
/// Reads the recovery-code POST form (the <c>rk1</c>–<c>rk9</c> inputs) and
/// normalises it into the single key string the unlock engine expects.
/// </summary>
public static class RecoveryKeyInput
{
    /// <summary>Number of input groups.</summary>
    public const int Groups = 9;

    /// <summary>
    /// Largest combined length of all groups that is passed on as typed.
    /// </summary>
    private const int MaxTypedLength = 400;

    /// <summary>
    /// Normalises the nine per-group inputs into the key string the unlock form
    /// submits: each group's value, joined with <c>'-'</c>. Returns
    /// <see langword="null"/> when no group has any typed content, and a fixed
    /// placeholder of 37 <c>'X'</c> characters when the combined length exceeds
    /// <see cref="MaxTypedLength"/>.
    /// </summary>
    public static string Read(IFormCollection form)
    {
        ArgumentNullException.ThrowIfNull(form);
        var groups = new string[Groups];
        var total = 0;
        var anyTyped = false;
        for (var index = 0; index < Groups; index++)
        {
            // A missing field yields an empty StringValues, so ToString gives an empty string
            // rather than null; absent boxes count as empty.
            var group = form[$"rk{index + 1}"].ToString();
            groups[index] = group;
            // Total counts only typed characters, not the eight separators, so nine boxes of 44
            // characters (396) still pass.
            total += group.Length;
            // A single non-empty box is enough to avoid the null result; empty boxes still appear
            // as empty segments between dashes.
            anyTyped |= group.Length > 0;
        }

        if (!anyTyped)
        {
            return null;
        }

        // Keep the total bounded: oversized input is replaced by a fixed
        // placeholder and must not reach the unlock engine.
        return total > MaxTypedLength ? new string('X', 37) : string.Join("-", groups);
    }
}
