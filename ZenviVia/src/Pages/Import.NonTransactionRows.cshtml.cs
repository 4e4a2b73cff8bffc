/*
 * Handles the parts of an import that are not plain transaction rows. It attaches a staged OFX/QFX
 * file to one stored source-history binding on the destination account, and it builds stable keys
 * and checks the keep/skip answers for rows that may duplicate another source. It also turns
 * staged spreadsheet rows into balance, mileage or holdings rows and phrases holdings-snapshot
 * results as warnings. The row builders find column positions in the mapping array by header name
 * through FindIdx and count the rows they reject. Binding resolution reads stored bindings and
 * ledger rows and may write the chosen binding id back to the staged file through SaveStaged.
 */
#nullable enable
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;
using System.Security.Cryptography;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    #region Mapping

    /// <summary>
    /// Returns true when the staged file needs no binding, or when one binding id has been chosen
    /// and stored on the staged file; otherwise it returns false with a user-facing message.
    /// confirmSourceHistory is three-state: null means the user has not been asked, and true or
    /// false is their answer about continuing an existing history.
    /// </summary>
    private bool TryResolveStagedOfxBinding(StagedFile staged, int destinationAccountId, bool? confirmSourceHistory, out string error)
    {
        error = "";
        if (!staged.BindSourceIdentityToDestinationAccount)
            return true;
        // Both keys must be exactly 64 lowercase hex characters. Uri.IsHexDigit accepts A–F as
        // well as a–f, so char.IsUpper is what rejects the uppercase forms.
        if (staged.SourceAccountBindingKey.Length != 64 ||
            staged.SourceAccountBindingKey.Any(character => !Uri.IsHexDigit(character) || char.IsUpper(character)))
        {
            error = "The staged OFX source account binding is missing or invalid. Re-upload the file.";
            return false;
        }
        // An empty institution key is allowed and means the file has no complete institution
        // identifier; any non-empty key must have the same shape as the account key.
        if (staged.SourceInstitutionBindingKey.Length > 0 &&
            (staged.SourceInstitutionBindingKey.Length != 64 ||
             staged.SourceInstitutionBindingKey.Any(character => !Uri.IsHexDigit(character) || char.IsUpper(character))))
        {
            error = "The staged OFX institution binding is invalid. Re-upload the file.";
            return false;
        }

        // Bindings come back for every account that uses this source key, and the ledger is loaded
        // once so HasLiveLedgerRows can reuse it for each candidate.
        var currentBindings = _data.LoadOfxSourceBindings(staged.SourceAccountBindingKey);
        var ledgerRows = _data.LoadLedgerTransactions();

        // A binding counts as live only if the account still holds a ledger row whose source-row
        // identity is one of this file's rows bound to that binding id (the overlap with its history),
        // as the import wrote it or as its reviewed package did (ofx-row: and the bound key).
        bool HasLiveLedgerRows(OfxSourceBindingInfo binding)
        {
            // The set uses ordinal comparison because the identities are exact tokens, so case or
            // culture must not make two different identities match.
            var boundIdentities = staged.SourceRowIdentities
                .Select(identity => BindSourceIdentityToDestinationAccount(identity, binding.BindingId))
                .SelectMany(identity => new[] { identity, DataService.OfxSourceRowIdentity(identity["ofx:v1:".Length..]) })
                .ToHashSet(StringComparer.Ordinal);
            return ledgerRows.Any(row => row.AccountId == binding.AccountId
                && row.SourceRowIdentity is { } identity && boundIdentities.Contains(identity));
        }

        // A binding on another account blocks the import only while that account still holds rows
        // from this file. Once those rows are undone or moved, the binding no longer counts.
        // Grouping keeps one binding per account and binding-id pair, so each pair goes through
        // the ledger scan once.
        var redirected = currentBindings
            .Where(binding => binding.AccountId != destinationAccountId)
            .GroupBy(binding => (binding.AccountId, binding.BindingId))
            .Select(group => group.First())
            .FirstOrDefault(HasLiveLedgerRows);
        if (redirected is not null)
        {
            var accountName = _data.LoadAccounts().FirstOrDefault(account => account.AccountId == redirected.AccountId)?.AccountName;
            error = string.IsNullOrWhiteSpace(accountName)
                ? "This OFX/QFX activity was already imported to another account. Undo or move that import before choosing a different destination."
                : $"This OFX/QFX activity was already imported to {accountName}. Undo or move that import before choosing a different destination.";
            return false;
        }
        var destinationBindings = currentBindings
            .Where(binding => binding.AccountId == destinationAccountId)
            .ToArray();
        // Without an institution key, the file can only join an existing history on this account
        // after an explicit yes. A missing answer and a no are both refused here.
        if (staged.SourceInstitutionBindingKey.Length == 0 && destinationBindings.Length != 0 && confirmSourceHistory != true)
        {
            error = "This file does not include a complete financial-institution identifier. Confirm that it belongs to the same OFX/QFX source history already stored in this BrimeMex account, or choose a separate account for a different bank or card.";
            return false;
        }
        string[] candidateBindingIds;
        if (staged.SourceInstitutionBindingKey.Length > 0)
        {
            // With an institution key, only bindings recorded under that same key can be continued
            // directly.
            candidateBindingIds = destinationBindings
                .Where(binding => binding.InstitutionKey == staged.SourceInstitutionBindingKey)
                .Select(binding => binding.BindingId)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (candidateBindingIds.Length == 0)
            {
                // Legacy bindings are the ones stored with no institution key, reduced to one
                // entry per binding id.
                var legacy = destinationBindings
                    .Where(binding => binding.InstitutionKey.Length == 0)
                    .GroupBy(binding => binding.BindingId, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .ToArray();
                var legacyWithHistory = legacy
                    .Where(HasLiveLedgerRows)
                    .Select(binding => binding.BindingId)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // The branches run in order. One legacy id with live rows is adopted unless the
                // user said no, and several such ids are refused. Otherwise, legacy ids that have
                // not been asked about trigger the question. A yes adopts the only legacy id when
                // it is also the destination's only binding id, and a yes with more ids is
                // refused. A no leaves the candidates empty, so a new binding is used. Example:
                // two legacy ids with no live rows give the question when null, a refusal when
                // true, and a new binding when false.
                if (legacyWithHistory.Length == 1 && confirmSourceHistory != false)
                    candidateBindingIds = legacyWithHistory;
                else if (legacyWithHistory.Length > 1 && confirmSourceHistory != false)
                {
                    error = "This account has more than one indistinguishable OFX source history. Import a file with a complete prior overlap or choose the original source account.";
                    return false;
                }
                else if (legacy.Length != 0 && !confirmSourceHistory.HasValue)
                {
                    error = "Choose whether this qualified OFX/QFX file continues the existing institution-neutral source history or belongs to a different bank or card source.";
                    return false;
                }
                else if (confirmSourceHistory == true && legacy.Length == 1
                         && destinationBindings.Select(binding => binding.BindingId).Distinct(StringComparer.Ordinal).Count() == 1)
                    candidateBindingIds = [legacy[0].BindingId];
                else if (confirmSourceHistory == true && legacy.Length != 0)
                {
                    error = "This account has more than one possible institution-neutral OFX source history. Import a file with overlapping prior FITIDs or choose the original source account so BrimeMex does not guess.";
                    return false;
                }
            }
        }
        else
            candidateBindingIds = currentBindings
                .Where(binding => binding.AccountId == destinationAccountId)
                .Select(binding => binding.BindingId)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        string bindingId;
        // The staged file's own id is reused only when it is 32 characters long, the length Guid's
        // "N" format produces. Any other value is replaced by a fresh Guid.
        if (candidateBindingIds.Length == 0)
            bindingId = staged.SourceBindingId.Length == 32 ? staged.SourceBindingId : Guid.NewGuid().ToString("N");
        else if (candidateBindingIds.Length == 1)
            bindingId = candidateBindingIds[0];
        else
        {
            // Several candidates are narrowed to the ones whose history still holds rows from this
            // file. Anything other than exactly one survivor is refused rather than picked
            // arbitrarily.
            var matchingBindings = destinationBindings
                .Where(binding => candidateBindingIds.Contains(binding.BindingId))
                .GroupBy(binding => binding.BindingId, StringComparer.Ordinal)
                .Select(group => group.First())
                .Where(HasLiveLedgerRows)
                .Select(binding => binding.BindingId)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (matchingBindings.Length != 1)
            {
                error = "This merged account has more than one indistinguishable OFX source history. Choose the original unmerged account or import a file that overlaps its prior history so BrimeMex can identify the source safely.";
                return false;
            }
            bindingId = matchingBindings[0];
        }
        // The staged file is saved only when the id changes, so a repeat call that reaches the
        // same answer does not rewrite it.
        if (!string.Equals(staged.SourceBindingId, bindingId, StringComparison.Ordinal))
        {
            staged.SourceBindingId = bindingId;
            SaveStaged(staged);
        }
        return true;
    }

    #endregion // Mapping


    #region Cross-source decisions

    /// <summary>
    /// Builds a lowercase 64-character SHA-256 hex key from a version tag, the row index, the date,
    /// the amount fixed to two decimals, the description, the payee and the source identity (empty
    /// when null). Invariant culture keeps the text the same on any server; for example 12.5 always
    /// becomes "12.50". The NUL separator keeps fields from running together, so "ab"+"c" and
    /// "a"+"bc" hash differently. The row index separates identical rows that sit at different
    /// positions.
    /// </summary>
    internal static string CrossSourceDecisionKey(LedgerTransaction transaction, int rowIndex)
    {
        var material = string.Join('\0',
            "cross-source-review-v1",
            rowIndex.ToString(CultureInfo.InvariantCulture),
            transaction.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            transaction.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            transaction.Description,
            transaction.Payee,
            transaction.SourceRowIdentity ?? "");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// Each decision must read "keep|id" or "skip|id", split at the first '|'. The method returns
    /// false for a missing or edge separator, any other verb, an identity not in the expected set,
    /// or an identity decided twice. It returns true only when every expected identity was decided
    /// exactly once. Null input counts as no decisions, so it succeeds only for an empty expected
    /// set. On false, skipIdentities may already hold some entries.
    /// </summary>
    internal static bool TryParseCrossSourceDecisions(IEnumerable<string> decisions, IReadOnlySet<string> expectedIdentities, out HashSet<string> skipIdentities)
    {
        skipIdentities = new HashSet<string>(StringComparer.Ordinal);
        var decided = new HashSet<string>(StringComparer.Ordinal);
        foreach (var decision in decisions ?? Array.Empty<string>())
        {
            var separator = decision.IndexOf('|');
            if (separator <= 0 || separator == decision.Length - 1)
                return false;
            var verb = decision.Substring(0, separator);
            var identity = decision.Substring(separator + 1);
            if (verb is not ("keep" or "skip") || !expectedIdentities.Contains(identity) || !decided.Add(identity))
                return false;
            if (verb == "skip")
                skipIdentities.Add(identity);
        }
        return decided.SetEquals(expectedIdentities);
    }

    #endregion // Cross-source decisions


    #region Rows

    /// <summary>
    /// A row whose cells are all null, empty or whitespace counts as blank, and so does a
    /// zero-length row.
    /// </summary>
    private static bool IsRowAllBlank(string[] row)
    {
        for (int i = 0; i < row.Length; i++)
            if (!string.IsNullOrWhiteSpace(row[i])) return false;
        return true;
    }

    /// <summary>
    /// Returns one balance per parsed row, dated by the Date column and valued by the "Amount
    /// (signed)" column, plus a count of rejected rows. Blank rows are ignored without being
    /// counted. The method throws before reading any rows when either column is unmapped.
    /// </summary>
    private (List<AccountBalance>, int) BuildBalanceRows(StagedFile staged, string[] mapping, Account account, string dateFormat, string importSource)
    {
        int dateIdx = FindIdx(mapping, "Date");
        int amountIdx = FindIdx(mapping, "Amount (signed)");
        if (dateIdx < 0 || amountIdx < 0)
            throw new InvalidOperationException("Balance import needs both Date and Amount columns mapped.");

        var balances = new List<AccountBalance>();
        int skipped = 0;
        foreach (var row in staged.Rows)
        {
            if (IsRowAllBlank(row)) continue;
            // A row too short to reach both mapped columns is counted as skipped instead of
            // causing an index error.
            if (row.Length <= Math.Max(dateIdx, amountIdx) || !TryParseDate(row[dateIdx]?.Trim() ?? "", dateFormat, out var date))
            { skipped++; continue; }
            if (!TryParseMoney(row[amountIdx], out var balance))
            { skipped++; continue; }
            balances.Add(new AccountBalance
            {
                AccountId = account.AccountId,
                AsOfDate = date,
                Balance = balance,
                Source = importSource
            });
        }
        return (balances, skipped);
    }

    /// <summary>
    /// Returns the accepted trips, the count of rows with a bad or missing date, counts of
    /// trip-type values that were excluded, and counts of accepted values that are not exactly
    /// "Business". Both dictionaries ignore case, so "business" and "BUSINESS" share one counter
    /// under whichever spelling appeared first.
    /// </summary>
    private (List<MileageImportRow>, int, Dictionary<string, int>, Dictionary<string, int>) BuildMileageRows(StagedFile staged, string[] mapping, string dateFormat)
    {
        // An unmapped column or a row too short to reach it gives an empty string, so optional
        // text fields never throw.
        string Cell(string[] row, int idx) => idx < 0 || idx >= row.Length ? "" : row[idx]?.Trim() ?? "";

        int dateIdx = FindIdx(mapping, "Date");
        int milesIdx = FindIdx(mapping, "Miles");
        int kmIdx = FindIdx(mapping, "Distance (km)");
        int startIdx = FindIdx(mapping, "Start");
        int endIdx = FindIdx(mapping, "End");
        int purposeIdx = FindIdx(mapping, "Purpose");
        int notesIdx = FindIdx(mapping, "Notes");
        int tripTypeIdx = FindIdx(mapping, "Trip type");
        if (dateIdx < 0)
            throw new InvalidOperationException("You must map one column to Date.");
        if (milesIdx < 0 && kmIdx < 0)
            throw new InvalidOperationException("You must map a Miles (or Distance (km)) column.");

        var trips = new List<MileageImportRow>();
        int skipped = 0;
        var excludedTripTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var nonExactBusinessTripTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in staged.Rows)
        {
            if (IsRowAllBlank(row)) continue;
            if (row.Length <= dateIdx || !TryParseDate(row[dateIdx]?.Trim() ?? "", dateFormat, out var date))
            { skipped++; continue; }

            decimal miles = 0m;
            // The Miles column wins whenever it is mapped and present in the row. Kilometres are
            // used only otherwise and are converted and rounded to one decimal; for example 10 km
            // becomes 6.21371 and then 6.2.
            if (milesIdx >= 0 && milesIdx < row.Length)
                miles = DataService.ParseDistance(row[milesIdx]);
            else if (kmIdx >= 0 && kmIdx < row.Length)
                miles = Math.Round(DataService.ParseDistance(row[kmIdx]) * 0.621371m, 1);
            // Rows with zero or negative distance are dropped silently and are not added to the
            // skipped count.
            if (miles <= 0m) continue;

            // When no trip-type column is mapped, or the row is too short to reach it, the row is
            // treated as business travel.
            if (tripTypeIdx >= 0 && tripTypeIdx < row.Length)
            {
                var tripType = row[tripTypeIdx]?.Trim() ?? "";
                if (!IsBusinessTripType(tripType))
                {
                    // GetValueOrDefault yields 0 the first time a value is seen, so its counter
                    // starts at 1.
                    excludedTripTypes[tripType] = excludedTripTypes.GetValueOrDefault(tripType) + 1;
                    continue;
                }
                if (!IsExactlyBusiness(tripType))
                    nonExactBusinessTripTypes[tripType] = nonExactBusinessTripTypes.GetValueOrDefault(tripType) + 1;
            }

            trips.Add(new MileageImportRow
            {
                Date = date,
                Start = Cell(row, startIdx),
                End = Cell(row, endIdx),
                Purpose = Cell(row, purposeIdx),
                Miles = miles,
                Notes = Cell(row, notesIdx)
            });
        }
        return (trips, skipped, excludedTripTypes, nonExactBusinessTripTypes);
    }

    /// <summary>
    /// A value qualifies when it contains "business", does not contain "personal" (both ignoring
    /// case) and does not match NegatedBusiness. For example, "Business/Personal" is rejected.
    /// </summary>
    internal static bool IsBusinessTripType(string value)
    {
        if (!value.Contains("business", StringComparison.OrdinalIgnoreCase)) return false;
        if (value.Contains("personal", StringComparison.OrdinalIgnoreCase)) return false;
        return !NegatedBusiness.IsMatch(value);
    }

    /// <summary>
    /// Trimming first means " business " still counts as exactly Business.
    /// </summary>
    internal static bool IsExactlyBusiness(string value)
        => string.Equals(value.Trim(), "Business", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists the five most frequent values, ties ordered by value ignoring case, each with its
    /// count, then folds the rest into one summary. Example: seven values give five named entries
    /// plus "2 other values (n)", where n is their combined count. An empty dictionary gives an
    /// empty string.
    /// </summary>
    internal static string DescribeTripTypeValues(IReadOnlyDictionary<string, int> values)
    {
        var ordered = values
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var parts = ordered
            .Take(5)
            .Select(kv => $"{QuoteValue(kv.Key)} ({kv.Value:N0})")
            .ToList();
        if (ordered.Count > 5)
        {
            var otherCount = ordered.Skip(5).Sum(kv => kv.Value);
            parts.Add($"{ordered.Count - 5:N0} other value{(ordered.Count - 5 == 1 ? "" : "s")} ({otherCount:N0})");
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Requires Symbol and Quantity to be mapped, then leaves parsing to HoldingsImportMapper with
    /// today's date as a reference. It warns about symbols that repeat after trimming, ignoring
    /// case and reported in uppercase. The rows are passed to
    /// DataService.ConsolidateHoldingsSnapshotRows before being returned.
    /// </summary>
    private (List<HoldingImportRow>, int, List<string>) BuildHoldingRows(StagedFile staged, string[] mapping, string dateFormat)
    {
        if (FindIdx(mapping, "Symbol") < 0)
            throw new InvalidOperationException("Map one column to Symbol.");
        if (FindIdx(mapping, "Quantity") < 0)
            throw new InvalidOperationException("Map one column to Quantity.");

        var rows = HoldingsImportMapper.BuildRows(staged.Rows, mapping, dateFormat, DateTime.Today, out var warnings, out var skipped);
        var duplicateSymbols = rows
            .GroupBy(r => r.Symbol.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key.ToUpperInvariant())
            .ToArray();
        if (duplicateSymbols.Length != 0)
            warnings.Add("These symbols appear more than once: " + string.Join(", ", duplicateSymbols) + ". Each row is a total position, not a purchase. Only the last row for each symbol is used, once.");
        return (DataService.ConsolidateHoldingsSnapshotRows(rows), skipped, warnings);
    }

    /// <summary>
    /// Yields one message for each result count or symbol list that is non-empty. The preview flag
    /// switches the wording between what will happen and what did happen. Because this is an
    /// iterator, nothing is built until the caller enumerates it.
    /// </summary>
    private static IEnumerable<string> HoldingsSnapshotWarnings(HoldingsImportResult result, bool preview)
    {
        // The plural suffix follows the count, so a count of 1 reads "1 existing multi-lot
        // position".
        if (result.Skipped > 0)
            yield return $"{result.Skipped} existing multi-lot position{(result.Skipped == 1 ? "" : "s")} {(preview ? "will keep" : "kept")} its lot quantity and cost basis intact: {string.Join(", ", result.SkippedSymbols)}. The snapshot can refresh name, class, and price; update lots on /Holdings to change those amounts.";
        if (result.BasisReplaced > 0)
            yield return $"{result.BasisReplaced} existing position{(result.BasisReplaced == 1 ? "" : "s")} {(preview ? "will have its total cost basis updated" : "had its total cost basis updated")} from this snapshot: {string.Join(", ", result.BasisReplacedSymbols)}. Positions without a cost basis in the file keep the basis you already entered.";
        if (result.UndatedSharesAddedSymbols.Length != 0)
            yield return $"Your dated tax lots {(preview ? "will stay" : "stayed")} on file; new shares {(preview ? "will go" : "went")} into a lot with no acquisition date: {string.Join(", ", result.UndatedSharesAddedSymbols)}. This file has no purchase dates. Add the acquisition date on /Holdings; any flagged cost basis and share allocation must also be confirmed before those lots can count toward harvest losses.";
        if (result.DatedLotsReducedSymbols.Length != 0)
            yield return $"The file lists fewer shares than your dated tax lot: {string.Join(", ", result.DatedLotsReducedSymbols)}. The share count {(preview ? "will update" : "updated")} and your acquisition date {(preview ? "will stay" : "stayed")} intact. A supplied cost basis is used; a share decrease alone does not show whether shares were sold or split.";
        if (result.BasisRetainedOnReductionSymbols.Length != 0)
            yield return $"Fewer shares with no cost basis supplied: {string.Join(", ", result.BasisRetainedOnReductionSymbols)}. Your total cost basis {(preview ? "will stay" : "stayed")} unchanged because this snapshot cannot establish a sale or a split. Confirm the basis on /Holdings before relying on gain or loss estimates.";
        if (result.StatementBasisNotAppliedSymbols.Length != 0)
            yield return $"The file's cost basis is lower than the basis on your dated tax lots, so your lots {(preview ? "will keep" : "kept")} theirs: {string.Join(", ", result.StatementBasisNotAppliedSymbols)}. Check the basis on /Holdings.";
        if (result.UnconfirmedBasisSymbols.Length != 0)
            yield return $"Cost basis or share allocation {(preview ? "will need" : "needs")} confirmation: {string.Join(", ", result.UnconfirmedBasisSymbols)}. Recorded costs are retained for review; affected lot gains and harvest losses are withheld until you confirm each flagged lot's broker share count and total cost basis on /Holdings. Saving a date alone does not confirm cost basis.";
    }

    #endregion // Rows
}
