/*
 * Turns the rows of a staged import file into ledger transactions, counts the rows it cannot read,
 * and can collect per-row review evidence and notes along the way. The main builder walks the rows
 * in order and applies checks for date, left-out label, amount and preset normalisation before it
 * builds a transaction. A row whose counterpart is another routed account becomes a pair of
 * transactions sharing a transfer group. The static helpers derive each row's source account and
 * its row key, mostly as SHA-256 hex strings. The builder may create the Transfer category in the
 * data store, but not when the import source is "preview".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>Builds the ledger rows of a staged file with a chosen column mapping.</summary>
    private (List<LedgerTransaction> Rows, int Unreadable) BuildTransactionRowsWithCoreEvidence(
        StagedFile staged, string[] mapping, Account account, string dateFormat, string importSource,
        IReadOnlyDictionary<string, Account>? accountRouting,
        List<CoreReviewRowEvidence>? acceptedRows = null, List<CoreReviewRowEvidence>? unreadableRows = null,
        ImportRowNotes? rowNotes = null)
    {
        // The code treats a negative index as an unmapped field, so an unmapped description,
        // payee, category or notes column reads as an empty string.
        var dateIdx = FindIdx(mapping, "Date");
        var signedIdx = FindIdx(mapping, "Amount (signed)");
        var descIdx = FindIdx(mapping, "Description");
        var payeeIdx = FindIdx(mapping, "Payee");
        var catIdx = FindIdx(mapping, "Category");
        var notesIdx = FindIdx(mapping, "Notes");
        var accIdx = FindIdx(mapping, AccountField);
        // Routing per row needs a mapped account column and a non-empty routing table; otherwise
        // every row is booked in the single chosen account.
        var routes = accIdx >= 0 && accountRouting != null && accountRouting.Count > 0;
        // One signed column is enough, and so is either an inflow or an outflow column on its own.
        var ok = signedIdx >=0 || mapping.Any(m => m == "Amount (inflow)" || m == "Amount (outflow)");
        // The Date check runs before the Amount check, so a mapping that lacks both reports the
        // missing Date.
        if (dateIdx < 0) throw new InvalidOperationException("You must map one column to Date.");
        if (!ok) throw new InvalidOperationException("You must map at least one column to Amount.");

        // Category names match regardless of case, so "groceries" in the file finds "Groceries";
        // ToDictionary throws if two stored names differ only by case.
        var catByName = _data.LoadCategories().ToDictionary(c => c.Name, c => c.CategoryId, StringComparer.OrdinalIgnoreCase);

        var accountActivity = staged.RowsAreAccountActivity;
        int? transferCatId = catByName.TryGetValue("Transfer", out var tci) ? tci : null;
        // For account-activity files the Transfer category is created up front, except in preview,
        // where transfers keep a null category when none exists yet.
        if (accountActivity && transferCatId is null && importSource != "preview")
        {
            transferCatId = _data.AppendCategory("Transfer").CategoryId;
        }
        var list = new List<LedgerTransaction>();
        int unreadable = 0;
        // A null preset skips every preset step below: left-out labels, amount normalisation,
        // own-account names and explicit transfers.
        var preset = ImportPresets.Match(staged.Headers, staged.SourceUrl);
        var ownNames = OwnAccountNames(staged, accIdx, preset);
        for (int r = 0; r < staged.Rows.Count; r++)
        {
            var row = staged.Rows[r];
            if (IsRowAllBlank(row)) continue;
            // Keys and sources are computed only when an evidence list was passed in; if either
            // stays null, no evidence is recorded for the row.
            var sourceRowKey = unreadableRows != null || acceptedRows != null ? CoreReviewSourceRowKey(staged, r, row) : null;
            var missingSource = sourceRowKey != null ? CoreReviewSourceForRow(staged, row, accIdx, routes, account, accountRouting) : null;
            // A row too short to reach the date column counts as unreadable, the same as a date
            // that fails to parse; it is never checked for a left-out label.
            if (row.Length <= dateIdx || !TryParseDate((row[dateIdx] ?? "").Trim(), dateFormat, out var d))
            {
                unreadable++;
                if (unreadableRows != null && missingSource is { } unreadableSource)
                    unreadableRows.Add(CoreReviewEvidence(sourceRowKey, unreadableSource));
                continue;
            }
            // A row the preset recognises as left out is skipped and counted
            // before any amount is read, provided it carries more than a date.
            var leftOut = preset?.LeftOutLabel(staged.Headers, row);
            if (leftOut is not null)
            {
                // A left-out row counts under its label and is neither unreadable nor evidence,
                // but only if some cell other than the date is non-blank; a date-only row goes on
                // to the amount check.
                if (row.Where((_, index) => index != dateIdx).Any(cell => !string.IsNullOrWhiteSpace(cell)))
                {
                    if (rowNotes != null)
                        rowNotes.LeftOut[leftOut] = rowNotes.LeftOut.GetValueOrDefault(leftOut) + 1;
                    continue;
                }
            }
            // Any status other than Ok counts the row as unreadable; the second out value is
            // discarded.
            if (ImportAmountSigns.TryRead(mapping, row, ImportTextParsing.TryParseImportTransactionMoney, out var amt, out _)
                != ImportAmountReadStatus.Ok)
            {
                unreadable++;
                if (unreadableRows != null && missingSource is { } amountSource)
                    unreadableRows.Add(CoreReviewEvidence(sourceRowKey, amountSource));
                continue;
            }
            // With a recognised preset and no mapped Direction column, the
            // preset normalises the amount itself.
            if (preset is not null
                && !((IReadOnlyList<string>)mapping).Contains("Direction (debit/credit)", StringComparer.Ordinal)
                && !preset.TryNormalizeAmount(staged.Headers, row, amt, out amt))
            {
                unreadable++;
                if (unreadableRows != null && missingSource is { } normalizeSource)
                    unreadableRows.Add(CoreReviewEvidence(sourceRowKey, normalizeSource));
                continue;
            }
            var description = (descIdx >= 0 && descIdx < row.Length ? (row[descIdx] ?? "") : "").Trim();
            var payee = (payeeIdx >= 0 && payeeIdx < row.Length ? (row[payeeIdx] ?? "") : "").Trim();
            // A missing payee or description falls back on the other.
            if (string.IsNullOrWhiteSpace(payee))
                payee = description;
            // When both are blank, both stay empty.
            if (string.IsNullOrWhiteSpace(description))
                description = payee;
            // Prefer a category name already in the CSV if known
            string catName = (catIdx >= 0 && catIdx < row.Length ? (row[catIdx] ?? "") : "").Trim();
            int? catId = null;
            // An unknown category name leaves the category unset, but the raw name still goes into
            // the accepted evidence.
            if (catIdx >= 0 && catIdx < row.Length && !string.IsNullOrWhiteSpace(catName) && catByName.TryGetValue(catName, out var cid))
                catId = cid;

            string notes = (notesIdx >= 0 && notesIdx < row.Length ? (row[notesIdx] ?? "") : "").Trim();
            var rowAccount = account;
            // The lookup uses the routing table's own comparer; a blank or unrouted account cell
            // keeps the fallback account.
            if (routes && accIdx < row.Length)
            {
                var who = (row[accIdx] ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(who) && accountRouting!.TryGetValue(who, out var routed)) rowAccount = routed;
            }
            // Throwing here abandons the whole build, so no partial list is returned.
            if (rowAccount is null) throw new InvalidOperationException("A row named no account and no fallback account was chosen for this import.");
            var t = new LedgerTransaction
            {
                Date = d, AccountId = rowAccount.AccountId, AccountName = rowAccount.AccountName,
                Amount = amt, Description = description, Payee = payee,
                CategoryId = catId, Notes = notes, Source = importSource, ExcludedFromBudget = false,
            };
            if (staged.SourceRowIdentities.Length != 0)
            {
                // Identities are indexed by the row position r, blank rows included, so the two
                // arrays must have the same length; for example, 10 rows with 9 identities throws.
                if (staged.SourceRowIdentities.Length != staged.Rows.Count)
                    throw new InvalidDataException("The staged source-row identities do not match the staged rows.");
                t.SourceRowIdentity = staged.BindSourceIdentityToDestinationAccount
                    ? BindSourceIdentityToDestinationAccount(staged.SourceRowIdentities[r], staged.SourceBindingId)
                    : staged.SourceRowIdentities[r];
            }
            if (accountActivity)
                AccountActivityClassifier.MarkAsAccountTransfer(t, transferCatId);
            // When the row's counterpart is another routed account, the transfer
            // keeps both ends: the two rows share one group, the counterpart row
            // stays out of budget spending, and each is booked in its own account.
            if (routes)
            {
                // This step is reached only when routes is true, so routing has a mapped account
                // column and a non-empty table.
                var other = TransferCounterpart(staged, row, accIdx, preset, ownNames);
                if (other is not null && accountRouting!.TryGetValue(other, out var counterpart))
                {
                    // The paired row carries the same Transfer category as this one.
                    if (!transferCatId.HasValue && importSource != "preview")
                        transferCatId = _data.AppendCategory("Transfer").CategoryId;
                    // The group id is the prefix plus the first 24 lowercase hex characters of a
                    // SHA-256 over row index, ISO date, invariant amount, account name and
                    // counterpart name, joined by the 0x1F separator; the index keeps two
                    // identical rows in separate groups.
                    var groupId = ImportTransferGroupPrefix + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(
                        '\u001f',
                        r.ToString(CultureInfo.InvariantCulture),
                        d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        amt.ToString(CultureInfo.InvariantCulture),
                        rowAccount.AccountName,
                        other))))[..24].ToLowerInvariant();
                    AccountActivityClassifier.MarkAsAccountTransfer(t, transferCatId);
                    // This row stays in the budget, and so does any row the classifier leaves
                    // unexcluded; only the counterpart row below is forced out.
                    t.TransferGroupId = groupId;
                    list.Add(t);
                    // The counterpart is the mirror booking: -50.00 out of checking becomes +50.00
                    // in the routed savings account. Its identity gains ":counterpart" so the two
                    // ends stay distinct, while a null or empty identity is kept unchanged.
                    list.Add(new LedgerTransaction
                    {
                        Date = d, AccountId = counterpart.AccountId, AccountName = counterpart.AccountName,
                        Amount = -amt, Description = description, Payee = payee,
                        CategoryId = transferCatId, Notes = notes, Source = importSource,
                        ExcludedFromBudget = true, TransferGroupId = groupId,
                        SourceRowIdentity = string.IsNullOrEmpty(t.SourceRowIdentity) ? t.SourceRowIdentity : t.SourceRowIdentity + ":counterpart",
                    });
                    // One evidence entry covers the whole pair, keyed by the original row.
                    if (acceptedRows != null && missingSource is { } acceptedSource)
                        acceptedRows.Add(CoreReviewEvidence(sourceRowKey, acceptedSource, catName));
                    continue;
                }
            }
            // Reached only when the row had no routed counterpart. The group hash then uses the
            // counterpart cell text instead of a routed account name.
            if (preset?.IsExplicitTransfer(staged.Headers, row) == true)
            {
                // A row the preset flags as a transfer, whose other end is not
                // routed, is kept as a one-sided transfer with its own group.
                if (!transferCatId.HasValue && importSource != "preview")
                    transferCatId = _data.AppendCategory("Transfer").CategoryId;
                var counterpart = CounterpartCell(staged, row, preset);
                AccountActivityClassifier.MarkAsAccountTransfer(t, transferCatId);
                t.TransferGroupId = ImportOneSidedTransferPrefix + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(
                    '\u001f',
                    r.ToString(CultureInfo.InvariantCulture),
                    d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    amt.ToString(CultureInfo.InvariantCulture),
                    rowAccount.AccountName,
                    counterpart))))[..24].ToLowerInvariant();
                // The group id and counterpart text are recorded so the one-sided transfers can be
                // reported after the import.
                rowNotes?.OneSidedTransfers.Add((t.TransferGroupId, counterpart));
            }
            list.Add(t);
            if (acceptedRows != null && missingSource is { } singleSource)
                acceptedRows.Add(CoreReviewEvidence(sourceRowKey, singleSource, catName));
        }
        // Blank and left-out rows are excluded from the unreadable count.
        return (list, unreadable);
    }

    /// <summary>
    /// Names the source account a row's review evidence belongs to: the routed
    /// file account, the OFX statement account, or the chosen fallback account.
    /// </summary>
    private static (string Ref, string Name, Account Account)? CoreReviewSourceForRow(
        StagedFile staged,
        IReadOnlyList<string> row,
        int accountIdx,
        bool routesPerRow,
        Account? fallback,
        IReadOnlyDictionary<string, Account>? accountRouting)
    {
        // A routed row is attributed to the file's own account name rather than to the destination
        // account.
        if (routesPerRow && accountIdx < row.Count)
        {
            var fileAccount = (row[accountIdx] ?? "").Trim();
            if (fileAccount.Length > 0 && accountRouting!.TryGetValue(fileAccount, out var account))
            {
                // TryGetValue succeeded, so this recovers the key as it is stored in the table,
                // and the label keeps that spelling.
                var sourceName = accountRouting.Keys.First(key => string.Equals(key, fileAccount, StringComparison.OrdinalIgnoreCase));
                return (CoreReviewFileAccountRef(sourceName), sourceName, account);
            }
        }
        if (fallback is null) return null;
        // A binding key is used as the OFX reference only when it is exactly 64 characters long;
        // otherwise the manual-account reference below applies.
        if (staged.BindSourceIdentityToDestinationAccount && staged.SourceAccountBindingKey.Length == 64)
        {
            // The durable account identity belongs in the source reference; the
            // source name is the statement's own account label.
            var accountKind = string.IsNullOrWhiteSpace(staged.SourceAccountKind) ? AccountField
                : staged.SourceAccountKind.Trim();
            // A kind of "Savings" with last four "0042" gives the name "Savings ending 0042"; a
            // blank kind falls back to the account field label.
            var last4 = string.IsNullOrWhiteSpace(staged.SourceAccountLast4) ? ""
                : " ending " + staged.SourceAccountLast4.Trim();
            return ($"ofx:{staged.SourceAccountBindingKey}", accountKind + last4, fallback);
        }
        // The invariant culture keeps the account id digits the same on every machine.
        return ($"manual-account:{fallback.AccountId.ToString(CultureInfo.InvariantCulture)}", fallback.AccountName, fallback);
    }

    private static string CoreReviewFileAccountRef(string sourceName)
    {
        // The name is trimmed and uppercased before hashing, so " checking " and "CHECKING" share
        // a reference; the NUL separator keeps the fixed label and the name apart.
        var byteIdentity = string.Join(
            "\0",
            "private-import-source-account-v1",
            sourceName.Trim().ToUpperInvariant());
        return $"file-account:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(byteIdentity))).ToLowerInvariant()}";
    }

    /// <summary>
    /// Unreadable rows use the default empty category, because no category was read for them.
    /// </summary>
    private static CoreReviewRowEvidence CoreReviewEvidence(
        string? sourceRowKey,
        (string Ref, string Name, Account Account) source,
        string sourceCategory = "") => new(
        sourceRowKey,
        source.Ref,
        source.Name,
        source.Account.AccountId,
        source.Account.AccountName,
        sourceCategory);

    private static string? CoreReviewSourceRowKey(StagedFile staged, int rowIndex, IReadOnlyList<string> row)
    {
        // An OFX row's key is its destination-bound source-row identity.
        if (staged.BindSourceIdentityToDestinationAccount)
        {
            // Each row position needs its own identity, and this check runs even when the
            // builder's own identity step would not be reached.
            if (staged.SourceRowIdentities.Length != staged.Rows.Count)
                throw new InvalidDataException("The staged OFX source-row identities do not match the staged rows.");
            var destinationBound = BindSourceIdentityToDestinationAccount(
                staged.SourceRowIdentities[rowIndex],
                staged.SourceBindingId);
            const string prefix = "ofx:v1:";
            // This accepts only the shape produced by BindSourceIdentityToDestinationAccount,
            // "ofx:v1:" followed by 64 hex characters, and it returns just those 64 characters.
            if (!destinationBound.StartsWith(prefix, StringComparison.Ordinal)
                || destinationBound.Length != prefix.Length + 64)
                throw new InvalidDataException("The staged OFX source-row identity is invalid.");
            return destinationBound[prefix.Length..];
        }
        // Any other source hashes the row's index and cells.
        var byteIdentity = System.Text.Json.JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            lineage = "private-import-review-row",
            rowIndex,
            cells = row,
        });
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(byteIdentity)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// A staged file may be committed after core review when it is a ready batch
    /// item, or outside a batch when it is a reviewed OFX file or a CSV file.
    /// </summary>
    private bool CanCommitCoreReview(StagedFile staged, string batchId, string stagingId)
        => IsReadyBatchItem(batchId, stagingId) || (string.IsNullOrWhiteSpace(batchId)
            && (IsCoreReviewedOfx(staged) || staged.DetectedFormat == "csv"));
    /// <summary>
    /// Binds a staged OFX source-row identity to the destination account's
    /// binding id.
    /// </summary>
    internal static string BindSourceIdentityToDestinationAccount(
        string sourceRowIdentity,
        string bindingId)
    {
        // The binding id must be exactly 32 lowercase hex characters; uppercase letters are
        // rejected.
        if (bindingId.Length != 32 || bindingId.Any(character =>
                character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new InvalidDataException("The staged OFX source binding is invalid.");
        // The NUL-joined fixed label ties the hash to this purpose, so the same row bound to
        // another destination binding gets another identity.
        var byteIdentity = string.Join(
            "\0",
            "destination-bound-ofx-v1",
            bindingId,
            sourceRowIdentity);
        return $"ofx:v1:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(byteIdentity))).ToLowerInvariant()}";
    }

    /// <summary>
    /// The kind is trimmed before lookup, and matching then follows the dictionary's own comparer.
    /// </summary>
    internal static bool HasExplicitBusinessSubtype(string sourceAccountKind)
        => BusinessSubtypeByAccountKind.ContainsKey(sourceAccountKind.Trim());

    /// <summary>
    /// A kind with no entry falls back to "Business Bank Account", so callers that need to tell a
    /// real match from the default use HasExplicitBusinessSubtype.
    /// </summary>
    internal static string BusinessSubtypeFor(string sourceAccountKind) =>
        BusinessSubtypeByAccountKind.TryGetValue(sourceAccountKind.Trim(), out var subtype)
            ? subtype : "Business Bank Account";

    /// <summary>
    /// Reads the business subtype from the statement's own account kind.
    /// </summary>
    private static string BusinessSubtypeFor(StagedFile staged) => BusinessSubtypeFor(staged.SourceAccountKind);
}
