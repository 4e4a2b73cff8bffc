using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>Imports an equity file as vesting events or as grants, depending on the chosen shape.</summary>
    private (int Added, int Skipped, List<string> Errors, int RejectedAmountRows) ApplyEquityMapping(StagedFile staged, string[] mapping, string shape, string dateFormat)
    {
        // Ticker is required for both shapes. Any shape other than "vests", including an empty
        // one, imports as grants.
        if (FindIdx(mapping, "Ticker") < 0) throw new InvalidOperationException("Map one column to Ticker (the stock symbol).");
        if (string.Equals(shape, "vests", StringComparison.OrdinalIgnoreCase))
        {
            if (FindIdx(mapping, "Vest date") < 0 || FindIdx(mapping, "Vested shares") < 0)
                throw new InvalidOperationException("A vesting-events file needs Vest date and Vested shares columns mapped.");
            var rows = EquityImportMapper.BuildVestRows(staged.Rows, mapping, dateFormat, out var errors, out var rejected);
            var r = _data.ImportEquityVests(rows);
            return (r.TotalAdded, r.Skipped, errors, rejected);
        }
        else        // grants
        {
            if (FindIdx(mapping, "Total shares") < 0) throw new InvalidOperationException("A grants file needs a Total shares column mapped.");
            var grants = EquityImportMapper.BuildGrants(staged.Rows, mapping, dateFormat, out var errors, out var rejected);
            var r = _data.ImportEquityGrants(grants);
            return (r.TotalAdded, r.Skipped, errors, rejected);
        }
    }

    /// <summary>
    /// This returns the first match ignoring case, or -1 when nothing matches.
    /// </summary>
    private static int FindIdx(string[] mapping, string target) =>
        Array.FindIndex(mapping, m => string.Equals(m, target, StringComparison.OrdinalIgnoreCase));

    /// <summary>The distinct account names a CSV routes transactions to (in file order, case-insensitively distinct),
    /// using the current column mapping — including the counterpart accounts of local transfers between the file's own accounts.</summary>
    public static IReadOnlyList<string> DistinctAccountNames(StagedFile staged, string[] mapping)
    {
        int idx = FindIdx(mapping, AccountField);
        if (idx < 0) return Array.Empty<string>();
        var preset = ImportPresets.Match(staged.Headers, staged.SourceUrl);
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ownAccounts = OwnAccountNames(staged, idx, preset);
        foreach (var r in staged.Rows)
        {
            // Rows the preset leaves out and rows too short to reach the account column route
            // nowhere, so they add no names.
            if (IsRowAllBlank(r) || idx >= r.Length || preset?.LeftOutLabel(staged.Headers, r) is not null) continue;
            var n = r[idx]?.Trim() ?? "";
            if (n.Length == 0) continue;
            // Names keep first-seen order. The trimmed text is compared case-insensitively, so
            // "Checking" and "checking " count once.
            if (seen.Add(n)) names.Add(n);
            // A transfer's counterpart is added right after the row's own account, which keeps it
            // in file order.
            var counterpart = TransferCounterpart(staged, r, idx, preset, ownAccounts);
            if (counterpart is not null && seen.Add(counterpart)) names.Add(counterpart);
        }
        return names;
    }

    internal static string CounterpartCell(StagedFile staged, string[] row, ImportPreset preset)
    {
        var idx = Array.FindIndex(staged.Headers,
            h => string.Equals(h?.Trim(), preset.TransferCounterpartHeader, StringComparison.OrdinalIgnoreCase));
        return idx >= 0 && idx < row.Length ? row[idx]?.Trim() ?? "" : "";
    }

    internal static HashSet<string> OwnAccountNames(StagedFile staged, int accountIdx, ImportPreset? preset)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without a preset or a counterpart header the set is empty, and TransferCounterpart then
        // always returns null.
        if (preset is null || preset.TransferCounterpartHeader.Length == 0 || accountIdx < 0) return names;
        foreach (var row in staged.Rows)
        {
            if (IsRowAllBlank(row) || accountIdx >= row.Length) continue;
            var name = row[accountIdx]?.Trim() ?? "";
            // Only rows the preset marks as the file's own accounts count, so a counterpart naming
            // an outside payee is never routed.
            if (name.Length > 0 && preset.IsOwnAccountRow(staged.Headers, row)) names.Add(name);
        }
        return names;
    }

    /// <summary>Counterpart account for a local transfer row, or null when the counterpart cell is blank,
    /// isn't one of the file's own accounts, or names the row's own account.</summary>
    internal static string? TransferCounterpart(StagedFile staged, string[] row, int accountIdx, ImportPreset? preset,
        HashSet<string> ownAccounts)
    {
        if (preset is null || ownAccounts.Count == 0) return null;
        var cpIdx = Array.FindIndex(staged.Headers,
            h => string.Equals(h?.Trim(), preset.TransferCounterpartHeader, StringComparison.OrdinalIgnoreCase));
        // A row too short to hold the counterpart column has no counterpart.
        if (cpIdx < 0 || cpIdx >= row.Length) return null;
        var counterpart = row[cpIdx]?.Trim() ?? "";
        var account = accountIdx >= 0 && accountIdx < row.Length ? row[accountIdx]?.Trim() ?? "" : "";
        // A counterpart equal to the row's own account is dropped, so a self-transfer adds no
        // second name.
        return counterpart.Length > 0 && ownAccounts.Contains(counterpart) && !string.Equals(counterpart, account, StringComparison.OrdinalIgnoreCase)
            ? counterpart : null;
    }

    internal static string DestinationLabel(Account? account, string targetType) =>
        account?.AccountName ?? (targetType == "equity" ? "Equity grants" : "Mileage log");

    /// <summary>Warning shown when an existing destination named on a CSV is a closed account.</summary>
    internal static string ClosedDestinationWarning(string accountName) =>
        $"\"{accountName}\" is closed, so on Accounts it appears only in the Closed accounts list. Confirming files rows into it anyway — {ClosedDestinationCorrection}.";

    /// <summary>Same warning when the closed destination's rows are all possible duplicates the user has yet to decide.</summary>
    internal static string ClosedDestinationUndecidedWarning(string accountName) =>
        $"\"{accountName}\" is closed, so on Accounts it appears only in the Closed accounts list. Its rows are all possible duplicates you have yet to decide below — keeping one files it into the closed account, skipping files nothing there; {ClosedDestinationCorrection}.";

    /// <summary>The preview rows' destinations, distinct by the id of the account each one files into (or by name while
    /// the account isn't materialized yet) rather than by displayed name. First occurrence keeps its name.</summary>
    internal static List<string> DistinctDestinationNames(IReadOnlyList<LedgerTransaction> rows)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Distinctness ignores case, and the first row for a key supplies the displayed name.
        foreach (var t in rows)
            if (seen.Add(DestinationKey(t))) names.Add(t.AccountName);
        return names;
    }

    /// <summary>The distinct-by key for <see cref="DistinctDestinationNames"/> — "id:"/"name:" prefixes keep a
    /// materialized id, an unmaterialized name, and a literally-named account from sharing a key.</summary>
    internal static string DestinationKey(LedgerTransaction tx) =>
        tx.AccountId == 0 ? "name:" + tx.AccountName : "id:" + tx.AccountId.ToString(CultureInfo.InvariantCulture);

    /// <summary>The "Send them to:" heading. With several destinations, "up to N accounts" is used when
    /// <paramref name="anyCollapsible"/> says the count may collapse; a single unmaterialized name reads "1 account".</summary>
    internal static string RoutedDestinationLabel(IReadOnlyList<string> destinationNames, Account? account, string targetType,
        bool anyUnmaterialized = false, bool anyCollapsible = false) =>
        destinationNames.Count switch
        {
            0 => DestinationLabel(account, targetType),
            1 => anyUnmaterialized ? "1 account"          // the store will create exactly one account
                                   : destinationNames[0],
            _ => anyCollapsible ? $"up to {destinationNames.Count} accounts"
                                : $"{destinationNames.Count} accounts",
        };

    /// <summary>No-readable-rows failure message. Accounts the routing already created are named, along with
    /// whether they are closed, since no rows were filed into them.</summary>
    internal static string UnreadableTransactionRowsMessage(IReadOnlyList<Account> createdAccounts)
    {
        // With nothing created, the message says no account was saved either.
        if (createdAccounts.Count == 0)
            return "No transaction rows were readable, so no account or activity was saved.";
        var openAccounts = createdAccounts.Where(a => !a.Closed).ToList();
        var closedAccounts = createdAccounts.Where(a => a.Closed).ToList();
        var sentences = new List<string>
        {
            "No transaction rows were readable, so no activity was saved."
        };
        // For example, two open and one closed created accounts give "The 2 accounts…" followed by
        // "One account it made, …, is closed…".
        if (openAccounts.Count == 1)
            sentences.Add("The account this import made for \"" + openAccounts[0].AccountName +
                          "\" is on your Accounts page — routing creates its destinations before it reads any rows, and this attempt filed no rows into it.");
        else if (openAccounts.Count > 1)
            sentences.Add($"The {openAccounts.Count} accounts this import made are on your Accounts page — routing creates its destinations before it reads any rows, and this attempt filed no rows into them.");
        if (closedAccounts.Count == 1)
            sentences.Add("One account it made, \"" + closedAccounts[0].AccountName +
                          "\", is closed, so it appears there only in the Closed accounts list.");
        else if (closedAccounts.Count > 1)
            sentences.Add($"{closedAccounts.Count} accounts it made are closed, so they appear there only in the Closed accounts list.");
        sentences.Add("Where a retry's rows land is decided by the destinations chosen on its preview: a name routed to an existing account files there. Re-uploading this exact file with a \"create\" choice for a name reuses the account this import already made for it — even a closed one that is listed only in the Closed accounts list; correcting the file first makes it a different import, so a \"create\" choice there makes a new account instead of reusing these. Review the routing on the next preview before importing again.");
        return string.Join(" ", sentences);
    }

    /// <summary>True when the Account column isn't mapped or some row that isn't left out has no account name, so
    /// the import needs the fallback account.</summary>
    public static bool HasUnroutableRows(StagedFile staged, string[] mapping)
    {
        int idx = FindIdx(mapping, AccountField);
        // An unmapped Account column means every row needs the fallback account.
        if (idx < 0) return true;
        var preset = ImportPresets.Match(staged.Headers, staged.SourceUrl);
        foreach (var r in staged.Rows)
        {
            if (IsRowAllBlank(r) || preset?.LeftOutLabel(staged.Headers, r) is not null) continue;
            // A short row or a blank account cell is enough; left-out and all-blank rows never
            // count.
            if (idx >= r.Length || string.IsNullOrWhiteSpace(r[idx])) return true;
        }
        return false;
    }

    /// <summary>Turns the preview's per-name routing decisions (parallel <c>route</c>/<c>to</c> fields) into the account
    /// each name files into. A target is either an existing account's id or <see cref="RouteCreateToken"/>, which creates
    /// an account for the name — only when <paramref name="materialize"/> is set; otherwise a placeholder with id 0 stands
    /// in. Returns an error when a name has no decision or its chosen account no longer exists.</summary>
    private (IReadOnlyDictionary<string, Account>? Map, IReadOnlyList<(string BindingKey, int AccountId)> Reservations, string? Error)
        ResolveAccountRouting(StagedFile staged, string targetType, IReadOnlyList<string> fileAccounts, string[]? routeNames, string[]? routeTargets,
                              bool materialize)
    {
        // A file with no routed names returns no map and no error, so the caller uses its single
        // destination.
        if (fileAccounts.Count == 0) return (null, NoReservations, null);

        var decisions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (routeNames is not null && routeTargets is not null)
            for (var j = 0; j < Math.Min(routeNames.Length, routeTargets.Length); j++)
            {
                var n = routeNames[j]?.Trim() ?? "";
                if (n.Length > 0) decisions[n] = routeTargets[j]?.Trim() ?? "";
            }

        // Accounts are loaded once, and every name is checked before anything is created. A
        // missing or stale decision therefore returns before any account exists.
        var byId = _data.LoadAccounts().ToDictionary(a => a.AccountId);
        var resolved = new List<(string Name, Account? Account)>(fileAccounts.Count);
        foreach (var name in fileAccounts)
        {
            // Every account named in the file needs a decision from the preview.
            if (!decisions.TryGetValue(name, out var target) || target.Length == 0)
                return (null, NoReservations, $"Choose where \"{name}\" should go before previewing — every account named in the file needs a destination.");

            // The create token is tested before the integer parse and ignores case. Any other
            // target must parse as an id and still be in the loaded accounts.
            if (string.Equals(target, RouteCreateToken, StringComparison.OrdinalIgnoreCase)) resolved.Add((name, null)); // create one named after the file's account
            else if (!int.TryParse(target, out var id) || !byId.TryGetValue(id, out var existing))
                return (null, NoReservations, $"The destination chosen for \"{name}\" is no longer an account. Pick another.");
            else resolved.Add((name, existing));
        }

        var map = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var reservations = new List<(string BindingKey, int AccountId)>();
        foreach (var (name, existing) in resolved)
        {
            if (existing is not null) { map[name] = existing; continue; }
            // A preview calls this without materializing. The id-0 placeholder makes
            // DestinationKey group it by name.
            if (!materialize)
            {
                // Simulations must not create an account; a placeholder stands in.
                map[name] = new Account { AccountId = 0, AccountName = name };
                continue;
            }
            var draft = new Account { AccountName = name, AccountType = "", AccountSubtype = "", Institution = "" };
            // The id depends on the file's headers and rows and on the trimmed name. Re-running
            // the same file for the same name returns the same created account, even a closed one,
            // while any change to the file yields a new id and a new account.
            var operationId = RoutedAccountOperationId(staged, targetType, name);
            var createdId = _data.CreateOrLoadImportAccount(operationId, draft.AccountName, draft.AccountSubtype, draft.Institution,
                                    "Created while importing a file that named \"" + name + "\". Check its type and owner on Accounts.",
                                    draft.AccountType, "", false);
            // Each created account is recorded with the operation id that made it, for the caller
            // to keep.
            reservations.Add((operationId, createdId));
            // Accounts are reloaded so the map holds the stored account, not the draft. First
            // throws if the created id is absent.
            map[name] = _data.LoadAccounts().First(a => a.AccountId == createdId);
        }
        return (map, reservations, null);
    }

    /// <summary>A routed account create operation is keyed by the file's content and the account name, so repeated
    /// calls for the same file reopen the same account.</summary>
    private static string RoutedAccountOperationId(StagedFile staged, string targetType, string fileAccount) =>
        StableImportOperationId(new { version = 1, scope = "routed-account", targetType = targetType.Trim().ToLowerInvariant(), accountName = fileAccount.Trim(), staged.Headers, rows = staged.Rows });

    private static bool TryParseDate(string s, string dateFormat, out DateTime date) =>
        ImportTextParsing.TryParseImportDate(s, dateFormat, out date);

    /// <summary>The bytes behind a staged file's fingerprint: a canonical form of its detected format, headers,
    /// rows and source currency.</summary>
    private static byte[] PrivateFileSourceBytes(StagedFile staged) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = 1,
            detectedFormat = staged.DetectedFormat,
            headers = staged.Headers,
            rows = staged.Rows,
            sourceCurrency = staged.SourceCurrency
        });

    /// <summary>Plans a refresh batch from the ready staged files: each file's source accounts (its OFX identity, or
    /// the account names its mapping routes to) and the earliest and latest row dates it holds.</summary>
    private static PrivateRefreshBatchPlan BuildPrivateRefreshBatchPlan(IEnumerable<(StagedImportBatchItem Item, StagedFile Staged)> readyItems)
    {
        var artifacts = new List<PrivateRefreshBatchArtifact>();
        foreach (var (item, staged) in readyItems)
        {
            var preset = ImportPresets.Match(staged.Headers, staged.SourceUrl);
            // A locked import contract overrides the preset. With neither, the mapping is empty,
            // so no names or dates come from the mapping.
            var mapping = staged.HasLockedImportContract
                ? staged.LockedFieldMapping
                : (preset is not null ? ImportPresets.BuildMapping(preset, staged.Headers) : null) ?? Array.Empty<string>();
            var dateFormat = staged.HasLockedImportContract ? staged.LockedDateFormat : preset?.DateFormat ?? "auto";

            var sourceAccounts = new List<PrivateRefreshSourceAccountEvidence>();
            // An OFX source identity takes priority over the account names in the file.
            if (!string.IsNullOrWhiteSpace(staged.SourceAccountBindingKey))
            {
                var kind = string.IsNullOrWhiteSpace(staged.SourceAccountKind) ? AccountField : staged.SourceAccountKind.Trim();
                // For example, kind "Checking" with last4 "1234" gives "Checking ending 1234".
                var last4 = string.IsNullOrWhiteSpace(staged.SourceAccountLast4) ? "" : " ending " + staged.SourceAccountLast4.Trim();
                sourceAccounts.Add(new PrivateRefreshSourceAccountEvidence { SourceAccountRef = "ofx:" + staged.SourceAccountBindingKey, DisplayLabel = kind + last4 });
            }
            else if (mapping.Length == staged.Headers.Length)
            {
                sourceAccounts.AddRange(DistinctAccountNames(staged, mapping).Select(name =>
                    new PrivateRefreshSourceAccountEvidence { SourceAccountRef = "file-account:" + name, DisplayLabel = name }));
            }

            DateTime? first = null, last = null;
            // Rows with unparseable dates are skipped. When no row parses, both bounds stay null.
            var dateIdx = mapping.Length == staged.Headers.Length ? FindIdx(mapping, "Date") : -1;
            if (dateIdx >= 0)
                foreach (var row in staged.Rows)
                {
                    if (dateIdx >= row.Length || !TryParseDate(row[dateIdx]?.Trim() ?? "", dateFormat, out var parsed)) continue;
                    // The time part is dropped, so bounds compare whole days.
                    var day = parsed.Date;
                    if (first is null || day < first) first = day;
                    if (last is null || day > last) last = day;
                }

            artifacts.Add(new PrivateRefreshBatchArtifact
            {
                ArtifactId = item.StagingId,
                ContentFingerprint = DataService.ComputeImportSourceFingerprint(PrivateFileSourceBytes(staged)),
                DetectedFormat = staged.DetectedFormat,
                SourceAccounts = sourceAccounts,
                ObservedActivityStart = first,
                ObservedActivityEnd = last,
                PeriodIsSourceDeclaredCoverage = false
            });
        }
        return PrivateRefreshBatchPlanner.Build(artifacts);
    }

    private static bool TryParseMoney(string s, out decimal v) => ImportTextParsing.TryParseImportMoney(s, out v);

    private static int DecimalCommaAmountRows(StagedFile staged, string[] fieldMapping)
    {
        if (fieldMapping is null || fieldMapping.Length == 0) return 0;
        // Only the three amount targets count, matched exactly by case.
        var amountColumns = Enumerable.Range(0, fieldMapping.Length)
            .Where(i => fieldMapping[i] is "Amount (signed)" or "Amount (inflow)" or "Amount (outflow)")
            .ToArray();
        if (amountColumns.Length == 0) return 0;
        // A row counts once even when several of its amount cells look like decimal commas.
        return staged.Rows.Count(row => amountColumns.Any(i => i < row.Length && ImportTextParsing.LooksLikeDecimalComma(row[i])));
    }

    /// <summary>
    /// Staging ids become file names under "_staging/". Allowing only 1 to 64 ASCII letters,
    /// digits, '-' and '_' keeps separators and dots out of the path.
    /// </summary>
    private static bool IsStagingId(string id) => id.Length is > 0 and <= 64 && id.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    private static string ImportAccountOperationId(StagedFile staged, string targetType, Account draft) =>
        StableImportOperationId(new { version = 1, scope = "business-account", targetType = targetType.Trim().ToLowerInvariant(), accountName = draft.AccountName.Trim(), subtype = draft.AccountSubtype.Trim(), institution = draft.Institution.Trim(), sourceAccount = staged.BindSourceIdentityToDestinationAccount ? staged.SourceAccountBindingKey : "", sourceInstitution = staged.BindSourceIdentityToDestinationAccount ? staged.SourceInstitutionBindingKey : "", staged.Headers, rows = staged.Rows });

    private static string BalanceImportOperationId(StagedFile staged, IReadOnlyList<string> fieldMapping,
        string dateFormat, int accountId) =>
        StableImportOperationId(new { version = 1, scope = "balance-import", accountId, dateFormat, fieldMapping, staged.Headers, rows = staged.Rows });

    private static string ImportSourceBindingOperationId(StagedFile staged, string targetType, Account draft) =>
        StableImportOperationId(new { version = 1, scope = "business-account-ofx-source-binding", accountOperationId = ImportAccountOperationId(staged, targetType, draft), sourceAccount = staged.SourceAccountBindingKey, sourceInstitution = staged.SourceInstitutionBindingKey });

    private static string StableImportOperationId<T>(T value)
    {
        // The JSON text of the anonymous value is hashed, so its property names, their order and
        // each "version" field are part of the id. Renaming or reordering a property changes every
        // id, and ids recorded earlier stop matching. SHA-256 gives 64 hex digits; the first 32
        // (128 bits) are kept and lowercased.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)));
        return Convert.ToHexString(bytes)[..32].ToLowerInvariant();
    }

    private static string StagingFile(string id)
    {
        if (!IsStagingId(id)) throw new ArgumentException("The staging ID is invalid.", nameof(id));
        return "_staging/" + id + ".json";
    }

    private static string StagingBatchFile(string id)
    {
        if (!IsStagingId(id)) throw new ArgumentException("The batch ID is invalid.", nameof(id));
        return "_staging/" + id + ".batch.json";
    }

    private static string CommittedReservationsFile(string id)
    {
        if (!IsStagingId(id)) throw new ArgumentException("The staging ID is invalid.", nameof(id));
        return "_staging/" + id + ".committed";
    }

    // Writes the staged file under the data write lease. A reviewed staged file whose import already has a recorded
    // receipt can't be changed until that import is finished.
    private void SaveStaged(StagedFile s)
    {
        // The lease stays held across the read, the compare and the write, so the receipt check
        // and the overwrite see the same file.
        using var lease = _data.AcquireDataWriteLease();
        var newContent = JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = false });
        if (_data.DataFileExists(StagingFile(s.StagingId)))
        {
            var previousBytes = ReadStagedReviewBytes(s.StagingId);
            // The save is refused only when all three hold: the content differs, the stored copy
            // was reviewed, and a receipt exists for the stored bytes. Rewriting identical content
            // always passes.
            if (!previousBytes.AsSpan().SequenceEqual(System.Text.Encoding.UTF8.GetBytes(newContent)) &&
                JsonSerializer.Deserialize<StagedFile>(previousBytes)?.ReviewedCsvOptions is not null &&
                _data.FindImportReviewReceiptForStagedSource(previousBytes) is not null)
            {
                throw new InvalidOperationException("Finish the earlier import before changing its staged review.");
            }
        }
        _data.WriteDataText(StagingFile(s.StagingId), newContent);
    }

    private void RequireCsvReceiptOwner(StagedFile staged, byte[] stagedBytes, string packageId, string packageHash)
    {
        // Only reviewed CSV files carry a receipt owner. Another package claiming a recorded
        // receipt is refused.
        if (staged.ReviewedCsvOptions is null) return;
        var recorded = _data.FindImportReviewReceiptForStagedSource(stagedBytes)?.Receipt;
        if (recorded is not null && (!string.Equals(recorded.PackageId, packageId, StringComparison.Ordinal) ||
                                     !string.Equals(recorded.PackageHash, packageHash, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("This file belongs to an earlier import attempt. Open its current review and finish that import first.");
        }
    }

    private void SaveStagedBatch(StagedImportBatch batch) =>
        _data.WriteDataText(StagingBatchFile(batch.BatchId), JsonSerializer.Serialize(batch, new JsonSerializerOptions { WriteIndented = false }));
}
