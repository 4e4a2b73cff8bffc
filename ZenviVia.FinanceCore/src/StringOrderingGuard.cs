namespace ZenviVia.FinanceCore;

/// <summary>
/// Trap for culture-sensitive ordering of string keys.
///
/// FinanceCore ships in the NativeAOT phone engine and that runtime runs with
/// <c>InvariantGlobalization=true</c>. Under invariant globalization the
/// culture-<b>sensitive</b> <c>string.CompareTo(string)</c>/<c>Array.Sort(string[])</c> silently become
/// <b>ordinal</b>, while a PC running the normal globalized .NET still
/// culture-sorts. So an unspecified-comparison string sort orders the same data
/// differently on phone and desktop. This guard makes that mistake a compile
/// error in FinanceCore so it cannot regress.
///
/// Sorts on string keys here must name their comparer: StringComparer.Ordinal for
/// identifiers, tokens, ids, paths, persisted order, and fingerprints; or
/// StringComparer.OrdinalIgnoreCase for a display list a human reads alphabetically. Under
/// invariant globalization these resolve to ordinal for every culture, so
/// desktop and phone emit bytes-for-bytes identical results.
/// </summary>
internal static class StringOrderingGuard
{
    /// <summary>
    /// Shared by the compile-time error and the runtime exception, so both tell the caller the same
    /// fix.
    /// </summary>
    private const string Message =
        "Sorting by a string key in ZenviVia.FinanceCore requires an explicit StringComparer. " +
        "FinanceCore ships in the NativeAOT phone engine under InvariantGlobalization=true, where the " +
        "default culture-sensitive comparer silently becomes ordinal — so this sort would order the same " +
        "data differently on phone and desktop. Pass StringComparer.Ordinal for identifiers/tokens/" +
        "persisted order/fingerprints, or StringComparer.OrdinalIgnoreCase for a list a human reads " +
        "alphabetically. See ZenviVia.FinanceCore/StringOrderingGuard.cs.";

    /// <summary>
    /// Extension methods in FinanceCore's own namespace are found before those imported from
    /// System.Linq. A string-key sort without a comparer therefore binds here and fails to compile.
    /// Calls that pass a comparer don't match these two-parameter shapes, so they still reach
    /// Enumerable.
    /// </summary>
    [Obsolete(Message, error: true)]
    public static IOrderedEnumerable<T> OrderBy<T>(this IEnumerable<T> source, Func<T, string> keySelector)
        => throw new NotSupportedException(Message);

    [Obsolete(Message, error: true)]
    public static IOrderedEnumerable<T> OrderByDescending<T>(this IEnumerable<T> source, Func<T, string> keySelector)
        => throw new NotSupportedException(Message);

    [Obsolete(Message, error: true)]
    public static IOrderedEnumerable<T> ThenBy<T>(this IOrderedEnumerable<T> source, Func<T, string> keySelector)
        => throw new NotSupportedException(Message);

    [Obsolete(Message, error: true)]
    public static IOrderedEnumerable<T> ThenByDescending<T>(this IOrderedEnumerable<T> source, Func<T, string> keySelector)
        => throw new NotSupportedException(Message);

    /// <summary>
    /// Order and OrderDescending on strings use the default comparer, so they are trapped the same
    /// way.
    /// </summary>
    [Obsolete(Message, error: true)]
    public static IOrderedEnumerable<string> Order(this IEnumerable<string> source)
        => throw new NotSupportedException(Message);

    [Obsolete(Message, error: true)]
    public static IOrderedEnumerable<string> OrderDescending(this IEnumerable<string> source)
        => throw new NotSupportedException(Message);

    /// <summary>
    /// Min and Max on strings compare with the default comparer too. The chosen element can
    /// therefore differ between runtimes, just as a sort can.
    /// </summary>
    [Obsolete(Message, error: true)]
    public static string Min(this IEnumerable<string> source)
        => throw new NotSupportedException(Message);

    [Obsolete(Message, error: true)]
    public static string Max(this IEnumerable<string> source)
        => throw new NotSupportedException(Message);

    /// <summary>
    /// MinBy and MaxBy with a string key hit the same default-comparer problem.
    /// </summary>
    [Obsolete(Message, error: true)]
    public static T MinBy<T>(this IEnumerable<T> source, Func<T, string> keySelector)
        => throw new NotSupportedException(Message);

    [Obsolete(Message, error: true)]
    public static T MaxBy<T>(this IEnumerable<T> source, Func<T, string> keySelector)
        => throw new NotSupportedException(Message);
}
