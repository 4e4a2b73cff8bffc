using System.Globalization;

namespace ZenviVia.Services;

/// <summary>
/// The committed-reservation journal of a staged import: one entry a line, the reservation's
/// operation id, a colon, then the reserved account id in invariant digits ("op-7:42").
/// Every reader splits and parses entries here so they share one definition.
/// </summary>
public static class ImportAccountReservationJournal
{
    /// <summary>The journal's non-blank lines, LF or CRLF separated.</summary>
    public static IReadOnlyList<string> SplitEntries(string text) =>
        (text ?? "").Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Trim().Length > 0)
            .ToList();

    /// <summary>Parses one entry. The account id follows the last colon and must be a positive
    /// invariant integer; the operation id before it must not be blank.</summary>
    public static bool TryParseEntry(string entry, out string operationId, out int accountId)
    {
        operationId = "";
        accountId = 0;
        int colon = (entry ?? "").LastIndexOf(':');
        if (colon <= 0) return false;
        string op = entry![..colon];
        if (op.Trim().Length == 0
            || !int.TryParse(entry[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int id)
            || id <= 0)
            return false;
        operationId = op;
        accountId = id;
        return true;
    }
}
