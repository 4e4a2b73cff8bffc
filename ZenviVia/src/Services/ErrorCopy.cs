namespace ZenviVia.Services;

/// <summary>
/// The shape of a failure banner: it says what didn't happen, then what the
/// reader can do about it, instead of a stack-trace-like message with nothing
/// to do next repeated at every failure site.
/// </summary>
public static class ErrorCopy
{
    /// <summary>
    /// A complete banner about something that didn't finish: what failed,
    /// whether the work is safe, what to do next, and a note that technical
    /// detail was logged.
    ///
    /// Every part is optional, so a banner can stop where it honestly should (no
    /// "retry" line where there is nothing the person could do). Parts are
    /// trimmed, and the subject's trailing full stop is dropped so the sentence
    /// reads the same whether the caller included it or not.
    /// </summary>
    public static string CouldntFinish(string whatFailed, string reassurance, string nextStep,
        bool detailsLogged = true, bool offsiteBackupReminder = false)
    {
        // Trimming runs again after the full stop is removed, so "Saving the budget . " becomes
        // "Saving the budget". Empty or null falls back to "That didn't finish."
        var what = (whatFailed ?? string.Empty).Trim().TrimEnd('.').Trim();
        var sb = new System.Text.StringBuilder();
        sb.Append(what.Length == 0 ? "That didn't finish." : what + " didn't finish.");
        var says = reassurance?.Trim();
        // A blank or whitespace-only part adds nothing, not even a space.
        if (!string.IsNullOrEmpty(says)) sb.Append(' ').Append(says);
        var next = nextStep?.Trim();
        if (!string.IsNullOrEmpty(next)) sb.Append(' ').Append(next);
        // Where a failure may have left part of the work written, the banner can point at the
        // offsite backup as the way back.
        if (offsiteBackupReminder) sb.Append(" If anything looks wrong afterward, your offsite backup still holds the data from before this.");
        // The note is on unless the caller opts out, so a banner that logged nothing must pass
        // false.
        if (detailsLogged) sb.Append(" (Details logged, not shown.)");
        return sb.ToString();
    }
}
