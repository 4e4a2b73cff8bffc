/*
 * Finishes a staged import: it reloads the staged review and rejects the post if its locked
 * contract, account routing, batch destinations or the preview's ledger or balance revision token
 * no longer match. Under a data writer lease it then writes transactions, balances, mileage trips,
 * equity grants or holdings. For transactions and balances it appends a pending receipt before the
 * write and rewrites it with the final counts afterwards, so a write that stops midway leaves the
 * pending marker behind. After the commit it may save a mapping profile, journals accounts created
 * for this file, removes the staged copy and serializes a summary for the next page. Failures
 * after the commit become warnings, not a failed import.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>
    /// Every path ends in a redirect. A rejected check sets ErrorMessage and returns to this staged
    /// review, keeping stagingId and batchId; in several places it also keeps the business
    /// quick-start context. Success sets LastImportJson and goes to the normalized quick-start
    /// return, or else to the batch or Import page. The checks made before the lease are repeated
    /// under it, because another write can land between the preview and the commit.
    /// </summary>
    public IActionResult OnPostImport(string stagingId, string[] fieldMapping,
        int accountId, string dateFormat, string targetType, bool saveProfile,
        string? profileName, string? equityShape = null, string? returnTo = null,
        bool businessQuickStart = false, bool createBusinessAccount = false,
        string? newBusinessAccountName = null, string? newBusinessInstitution = null,
        bool confirmSourceAccount = false, bool? confirmSourceHistory = null,
        string? ledgerRevisionToken = null, string[]? crossSourceDecisions = null,
        string[]? routeNames = null, string[]? routeTargets = null, string? batchId = null)
    {
        // This first copy may be null if the staged directory is already gone; for CSV it is
        // replaced by the re-read below.
        var staged    = LoadStaged(stagingId);
        // A CSV review takes the writer lease before it is read again.
        var reviewLock = staged?.DetectedFormat == "csv" ? _data.AcquireDataWriteLease() : null;
        // The finally block releases the CSV review lease on every return and every exception,
        // including the early redirects.
        try
        {
        // Re-read AFTER taking the writer/recovery lock. The earlier copy proves the
        // request exists and selects a page, but a parallel cancel or another write
        // may remove this staged directory before we can commit. Rebinding to a
        // just-loaded immutable snapshot prevents every later step from reading a
        // different staged review than its fingerprint and locked contract.
        if (reviewLock is not null)
            staged = LoadStaged(stagingId);
        // A null here covers both a missing staging id and a directory removed between the two
        // reads.
        if (staged is null)
        {
            ErrorMessage = "Staging file not found — please re-upload.";
            return RedirectToBatchOrImport(batchId, stagingId);
        }

        // The locked contract compares the posted mapping, date format, target type and
        // source-account confirmation with what the review froze; any mismatch stops the import
        // before anything is remembered or written.
        if (!TryValidateLockedImportContract(staged, fieldMapping, dateFormat, targetType,
                confirmSourceAccount, out var contractError))
        {
            ErrorMessage = contractError;
            return RedirectToPage(new { stagingId, batchId });
        }

        // A CSV carrying reviewed options has to finish through its own final confirmation, so
        // this handler writes nothing for it.
        if (staged.ReviewedCsvOptions is not null)
        {
            ErrorMessage = "This CSV has a reviewed confirmation. Review the retained file and use its final confirmation; no rows were written.";
            return RedirectToPage(new { stagingId, batchId });
        }

        // A reviewed OFX/QFX package imports here only through the quick start.
        if (IsCoreReviewedOfx(staged) && !businessQuickStart)
        {
            ErrorMessage = "This OFX/QFX review must be frozen into its Core package before it can import. Review the retained file again; no rows were written.";
            return RedirectToPage(new { stagingId, batchId });
        }

        // Account routing is checked once here, without the lease, so an obviously bad post fails
        // fast; the commit path resolves routing again under the lease.
        if (!TryValidateRequiredAccountRouting(staged, fieldMapping, targetType, out var requiredRoutingError))
        {
            ErrorMessage = requiredRoutingError;
            return RedirectToPage(new { stagingId, batchId });
        }

        // The batch destination choices are checked here and again right after the writer lease is
        // taken, because they can change between the two checks.
        if (!TryRevalidateBatchDestinationChoices(
                staged, stagingId, batchId, fieldMapping, accountId,
                routeNames, routeTargets, out var batchDestinationError))
        {
            ErrorMessage = batchDestinationError;
            return RedirectToPage(new { stagingId, batchId });
        }

        if (staged.HasLockedImportContract)
        {
            // A locked reviewed-contract import remains exact after commit. A new
            // reusable mapping would claim evidence bound to a now-deleted file.
            saveProfile = false;
        }

        // Remember the reviewed choices before the write.
        RememberMappingStep(stagingId, fieldMapping, dateFormat, targetType,
            equityShape, routeNames, routeTargets);
        // These remembered choices are stored before any write, so the redirects that follow can
        // show the same account, profile and new-account fields the user just submitted.
        RememberReviewDraft(stagingId, accountId, saveProfile, profileName,
            newBusinessAccountName, newBusinessInstitution);

        // The quick start picks a Business destination first and then hands its
        // existing import summary back to that starter.
        businessQuickStart = businessQuickStart
            || string.Equals(NormalizeQuickStartReturn(returnTo),
                BusinessQuickStartReturn, StringComparison.Ordinal);
        // The quick-start flag is also set when returnTo normalizes to the business quick-start
        // return, even if the form did not post businessQuickStart.
        if (businessQuickStart)
        {
            // A brand-new Explore library intentionally holds no account, but the
            // user still deserves a specific reason their earned button did nothing.
            var boundary = ZenviVia.Services.ExploreGuards.ExploreOwnDataBoundary(
                this, "import-business-account");
            // A non-null boundary result is returned as it is and ends the request before any
            // lease or write.
            if (boundary is not null) return boundary;
        }

        // The business quick start takes only transaction and balance files.
        if (businessQuickStart && targetType is not "transactions" and not "balances")
        {
            ErrorMessage = "The business quick start accepts a transaction or balance file. Use the full Import Center for other file types.";
            return RedirectToPage(new { stagingId, batchId, reviewType = "business",
                returnToken = BusinessQuickStartReturn });
        }
        // A new Business account is only created in the quick start. An accountId of -1 there
        // means "new account"; outside the quick start, -1 leaves createBusinessAccount false.
        createBusinessAccount = businessQuickStart
            && (createBusinessAccount || accountId == -1);
        // Only transaction files contribute named-account evidence; every other target starts with
        // an empty list.
        var statementEvidenceAccounts = targetType == "transactions"
            ? DistinctAccountNames(staged, fieldMapping)
            : Array.Empty<string>();
        // Named rows route themselves only when the file names at least one account and no row
        // lacks a routable name. Example: three names with one blank-account row gives false, and
        // the selector account is required.
        var routesStatementEvidence = statementEvidenceAccounts.Count > 0
            && !HasUnroutableRows(staged, fieldMapping);
        // When this is true (mileage, equity or a fully routed transaction file), no selector
        // account is resolved here. Holdings and balances are not in the list, so they always need
        // a selector or a new Business account.
        var needsAnInvestmentAccount = targetType
            is "mileage" or "equity"
            || routesStatementEvidence;
        var reviewedAccounts = _data.LoadAccounts();
        Account? reviewedImportAccount = null;
        if (!needsAnInvestmentAccount)
        {
            // The selector is the destination for rows that do not name one.
            reviewedImportAccount = createBusinessAccount
                ? new Account
                {
                    AccountId = -1,
                    AccountName = newBusinessAccountName?.Trim() ?? "",
                    Institution = newBusinessInstitution?.Trim() ?? "",
                    AccountType = "Business",
                    AccountSubtype = BusinessSubtypeFor(staged),
                }
                : reviewedAccounts.FirstOrDefault(a => a.AccountId == accountId);
            // The message depends on the situation. If the file names some accounts, the unnamed
            // rows need a destination. If any open account exists, the chosen id was not found.
            // With no open account at all, the user is told to add one first.
            if (reviewedImportAccount is null)
            {
                ErrorMessage = statementEvidenceAccounts.Count > 0
                    ? "Some rows in this file do not name an account. Choose the account those rows should go to."
                    : reviewedAccounts.Any(a => !a.Closed)
                    ? "Selected account not found."
                    : "Add an account first — imported transactions are filed against one. Open Accounts, add your main checking account, then drop this file again.";
                return RedirectToPage(new { stagingId, batchId });
            }

            // The draft's name was trimmed above, so a name made only of spaces is rejected here
            // before any reservation is made.
            if (createBusinessAccount && string.IsNullOrWhiteSpace(reviewedImportAccount.AccountName))
            {
                ErrorMessage = "The new Business account needs a name.";
                return RedirectToPage(new { stagingId, batchId, reviewType = "business",
                    returnToken = BusinessQuickStartReturn });
            }
        }

        // This flag decides how the catch blocks report a failure. Once it is true, later errors
        // are warnings on a successful import, not a failed import.
        var committedThroughLedger = false;
        // It is normalized once so that both success paths and the post-commit catch redirect to
        // the same local target.
        var safeReturnTo = NormalizeQuickStartReturn(returnTo);
        try
        {
        // The source tag joins the file name, the UTC time to the second and a new GUID without
        // dashes, so each attempt gets a distinct tag. The receipt summary later uses this tag to
        // find the rows this import wrote.
        var importSource = $"{staged.FileName} @ {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} #{Guid.NewGuid():N}";
        // rowsConsolidated is only set by the mileage path; it is added to the skipped count in
        // the generic receipt.
        int written = 0, skipped = 0, unreadable = 0, rowsConsolidated = 0;
        // The saved record is rewritten AFTER the commit so it carries the final
        // counts; an import that fails midway leaves the "pending" marker in place.
        RecentImport? pendingLog = null;
        int routedDestinationCount = 0;
        var destinationNames = new List<string>();
        var receiptAccountIds = new List<int>();
        // Only ids above zero are collected; the profile's sign-convention answer is bound to
        // these accounts.
        var committedAccountIds = new HashSet<int>();
        // This is set only when the confirmed new Business account is actually reserved; it is
        // later journaled with that account's id.
        string? accountCreationOperationId = null;
        // Creates (or reopens, on a retry) the confirmed new Business account under this file's
        // account-creation operation id and returns the stored account.
        Account ReserveConfirmedBusinessAccount(Account draft, out string operationId)
        {
            // The operation id comes from the staged file, the target type and the draft. A retry
            // of the same file therefore produces the same id and gets back the account stored the
            // first time.
            operationId = ImportAccountOperationId(staged!, targetType, draft);
            var createdId = _data.CreateOrLoadImportAccount(operationId, draft.AccountName, draft.AccountSubtype, draft.Institution, "");
            // First throws if the returned id is not among the loaded accounts; that exception
            // reaches the general catch before anything is committed.
            return _data.LoadAccounts().First(account => account.AccountId == createdId);
        }
        // Reservations created by account routing, recorded in the committed-reservation journal.
        var committedReservations = new List<(string Operation, int AccountId)>();
        // These messages travel with the summary. All of them are counted, but only the first
        // eight are serialized.
        var foreignStatementNames = new List<string>();
        ImportRowNotes? noteRows = null;

        // The source binding id is fixed before the lease only for a transaction import into a
        // confirmed new Business account whose staged file binds its source identity to the
        // destination.
        if (targetType == "transactions"
            && createBusinessAccount
            && staged.BindSourceIdentityToDestinationAccount)
            staged.SourceBindingId = ImportSourceBindingOperationId(
                staged, targetType, reviewedImportAccount);

        // Every revalidation and write from here to the end of the block runs while this writer
        // lease is held.
        using (_data.AcquireDataWriteLease())
        {
        // This repeats the earlier batch destination check, now under the lease, so a concurrent
        // change cannot slip in between the check and the write.
        if (!TryRevalidateBatchDestinationChoices(
                staged, stagingId, batchId, fieldMapping, accountId,
                routeNames, routeTargets, out var lockedDestinationError))
        {
            ErrorMessage = lockedDestinationError;
            return RedirectToPage(new { stagingId, batchId });
        }

        if (!needsAnInvestmentAccount && !createBusinessAccount)
        {
            // Pin the selected account's live row while we hold the writer lease.
            // A delete/type change committed during preparation must not let us save
            // an entirely different account's mapping or file it under a stale name.
            reviewedImportAccount = _data.LoadAccounts()
                .FirstOrDefault(a => a.AccountId == accountId);
            // A null here means the account was deleted after the preview; the user must review
            // again rather than import into a different row.
            if (reviewedImportAccount is null)
            {
                ErrorMessage = "The selected account changed after this preview. Review the file again and choose its current destination.";
                return RedirectToPage(new { stagingId, batchId });
            }
        }

        // For transactions, three things are checked before any row is built: whether a Core
        // review should take over, the ledger revision token, and the staged OFX binding.
        if (targetType == "transactions")
        {
            // An ordinary CSV without an account column goes through its Core review
            // whenever that review can represent it.
            if (staged.DetectedFormat == "csv"
                && string.IsNullOrWhiteSpace(batchId)
                && !fieldMapping.Contains(AccountField, StringComparer.Ordinal))
            {
                // Routing is resolved with its final argument false here and true in the commit
                // path below. Any returned error stops the import.
                var (previewAccountsByName, _, previewRoutingError) = ResolveAccountRouting(
                    staged, targetType, DistinctAccountNames(staged, fieldMapping),
                    routeNames, routeTargets, false);
                if (previewRoutingError is not null)
                {
                    ErrorMessage = previewRoutingError;
                    return RedirectToPage(new { stagingId, batchId });
                }
                var primaryEvidence = new List<CoreReviewRowEvidence>();
                var secondaryEvidence = new List<CoreReviewRowEvidence>();
                // The rows built here use the "preview" source and fill both evidence lists, which
                // are used only to decide whether the Core review can represent this file.
                var (previewRows, previewUnreadable) = BuildTransactionRowsWithCoreEvidence(
                    staged, fieldMapping, reviewedImportAccount, dateFormat, "preview",
                    previewAccountsByName, primaryEvidence, secondaryEvidence, null);
                // If the Core review can represent the file, this handler refuses and sends the
                // user to that review; no rows or accounts exist yet.
                if (CanRepresentCoreImportReview(staged, stagingId, batchId, previewRows,
                        primaryEvidence, secondaryEvidence, previewUnreadable,
                        businessQuickStart, saveProfile, fieldMapping, out _))
                {
                    ErrorMessage = "Review this CSV and confirm its exact changes before importing. No rows or accounts were saved.";
                    return RedirectToPage(new { stagingId, batchId });
                }
            }

            var revalidatedLedgerRevision = _data.TransactionImportRevisionToken(accountId);
            // A missing token fails just like a stale one. An import only proceeds when the posted
            // token matches the live token exactly, compared ordinally.
            if (string.IsNullOrWhiteSpace(ledgerRevisionToken)
                || !string.Equals(ledgerRevisionToken, revalidatedLedgerRevision, StringComparison.Ordinal))
            {
                ErrorMessage = "Your transaction history changed after this preview. Review the file again so every added or skipped row is current.";
                return RedirectToPage(new { stagingId, batchId });
            }

            // The binding target is -1 for a new Business account, the selector account's id
            // otherwise, and 0 when rows route themselves and no selector account was resolved.
            var bindingTargetAccountId = createBusinessAccount
                ? -1
                : reviewedImportAccount?.AccountId ?? 0;
            // confirmSourceHistory feeds the binding decision. On failure the redirect keeps the
            // quick-start review type and return token so the user stays in the business starter.
            if (!TryResolveStagedOfxBinding(
                    staged, bindingTargetAccountId, confirmSourceHistory, out var bindingError))
            {
                ErrorMessage = bindingError;
                return RedirectToPage(new
                {
                    stagingId,
                    batchId,
                    reviewType = businessQuickStart ? "business" : null,
                    returnToken = NormalizeQuickStartReturn(returnTo)
                });
            }
        }

        // Balance imports use their own revision token, built from the account id, and compare it
        // the same way as transactions: a blank or differing token rejects the post.
        if (targetType == "balances")
        {
            // A confirmed new account has no number until this writer lease creates it;
            // its reservation, if any, stands in for the preview's revision token.
            var previewAccountId = accountId;
            if (createBusinessAccount)
            {
                // A reservation exists only if an earlier attempt of this same operation already
                // created the account. Without one, the preview is matched against id -1.
                var reservedId = _data.ImportAccountReservationId(
                    ImportAccountOperationId(staged, targetType, reviewedImportAccount));
                previewAccountId = reservedId ?? -1;
            }
            var revalidatedBalanceRevision = _data.BalanceImportRevisionToken(previewAccountId);
            if (string.IsNullOrWhiteSpace(ledgerRevisionToken)
                || !string.Equals(ledgerRevisionToken, revalidatedBalanceRevision, StringComparison.Ordinal))
            {
                ErrorMessage = "Your accounts or balance history changed after this preview. Review the file again before importing its snapshots.";
                return RedirectToPage(new { stagingId, batchId });
            }
        }

        // Routing resolved here, under the lease, is the routing the rows are actually filed with.
        if (targetType == "transactions")
        {
            // Named rows route to existing accounts or to accounts reserved for this
            // import; the routing is resolved again under this writer lease.
            var (resolvedAccountsByName, routedReservations, routingError) = ResolveAccountRouting(
                staged, targetType, DistinctAccountNames(staged, fieldMapping),
                routeNames, routeTargets, true);
            // Reservations are collected before the error check; when routing fails, the method
            // returns and the list is not used.
            committedReservations.AddRange(routedReservations);
            if (routingError is not null)
            {
                ErrorMessage = routingError;
                return RedirectToPage(new { stagingId, batchId,
                    reviewType = businessQuickStart ? "business" : null,
                    returnToken = NormalizeQuickStartReturn(returnTo) });
            }
            // A non-zero count switches the receipt and summary labels from a single account to
            // the routed destinations.
            routedDestinationCount = resolvedAccountsByName?.Count ?? 0;
            noteRows = new ImportRowNotes();
            // noteRows collects rows left out of the file and transfers whose other side has no
            // rows in this file; both become receipt notes.
            var (txns, skippedRows) = BuildTransactionRows(
                staged, fieldMapping, reviewedImportAccount, dateFormat, importSource,
                resolvedAccountsByName, noteRows);
            // Counts are summed over every left-out reason. Example: values 2 and 1 give 3 and the
            // plural sentence; a total of 1 uses the singular wording.
            var rowsLeftOut = noteRows.LeftOut.Values.Sum();
            if (rowsLeftOut > 0)
                foreignStatementNames.Add(
                    $"{rowsLeftOut:N0} row{(rowsLeftOut == 1 ? " that isn't a bank or card transaction was" : "s that aren't bank or card transactions were")} left out, as the review listed.");
            if (routedDestinationCount > 0)
                destinationNames = DistinctDestinationNames(txns);
            unreadable = skippedRows;
            var committableRows = txns.Count;
            // With no committable rows, the message can name accounts an earlier attempt already
            // reserved for this file's account names. Each name is looked up under the same
            // operation id routing uses, ids of zero or less are dropped, live accounts are kept,
            // and duplicates by id are removed.
            if (committableRows == 0)
            {
                // GroupBy then First keeps a single account per id, so ToDictionary does not meet
                // a duplicate key.
                var liveAccountsById = _data.LoadAccounts()
                    .GroupBy(a => a.AccountId)
                    .ToDictionary(g => g.Key, g => g.First());
                var failedAccountIds = DistinctAccountNames(staged, fieldMapping)
                    .Select(name => _data.ImportAccountReservationId(
                        ImportAccountOperationId(staged, targetType, new Account { AccountName = name })))
                    .Where(reservedId => reservedId is > 0)
                    .Select(reservedId => liveAccountsById.TryGetValue(reservedId!.Value, out var liveAccount)
                        ? liveAccount : null)
                    .Where(live => live is not null).Select(live => live!)
                    .DistinctBy(live => live.AccountId).ToList();
                ErrorMessage = UnreadableTransactionRowsMessage(failedAccountIds);
                return RedirectToPage(new { stagingId, batchId,
                    reviewType = businessQuickStart ? "business" : null,
                    returnToken = NormalizeQuickStartReturn(returnTo) });
            }

            // A confirmed new Business account takes every row filed under its draft id.
            if (createBusinessAccount)
            {
                // The draft id, -1, is captured before the reservation replaces the draft with the
                // stored account.
                var reservedAccountId = reviewedImportAccount!.AccountId;
                reviewedImportAccount = ReserveConfirmedBusinessAccount(
                    reviewedImportAccount, out accountCreationOperationId);
                // With no routing, every row moves to the new account. With routing, only rows
                // still carrying the draft id move. Example: two routed names plus unnamed rows
                // leaves the named rows on their own accounts.
                foreach (var row in txns)
                {
                    if (resolvedAccountsByName is null
                        || resolvedAccountsByName.Count == 0
                        || row.AccountId == reservedAccountId)
                    {
                        row.AccountId = reviewedImportAccount.AccountId;
                        row.AccountName = reviewedImportAccount.AccountName;
                    }
                }
            }
            // Only ids above zero are collected, so rows still on a draft id are excluded.
            committedAccountIds.UnionWith(txns.Select(row => row.AccountId).Where(id => id > 0));
            // The OFX source binding is saved before the ledger append, under the same lease.
            if (staged.BindSourceIdentityToDestinationAccount && reviewedImportAccount is not null)
            {
                _data.SaveOfxSourceBinding(
                    reviewedImportAccount.AccountId,
                    staged.SourceAccountBindingKey,
                    staged.SourceBindingId,
                    staged.SourceInstitutionBindingKey);
            }

            // A backup is taken only for large files. Its failure is logged and the import goes on
            // without it.
            if (txns.Count >= BackupBeforeImportThreshold)
            {
                try { _backup.CreateBackup("pre-import-"); }
                catch (Exception ex) { _log.LogWarning(ex, "Pre-import backup failed (continuing the import)"); }
            }

            // The import-log gate covers the preview, the pending receipt and the append together,
            // so two imports cannot interleave their receipts and ledger writes.
            lock (ImportLogGate)
            {
                // The overlap flags are indexed like txns; the code below relies on index i in the
                // flags matching row i.
                var preview = _data.PreviewLedgerAppendForReview(txns);

                // Reject an unusually large batch of possible overlaps.
                var overlapReviewCount = preview.IsPossibleCrossSourceOverlap.Count(value => value);
                // The limit is exclusive: exactly the maximum number of overlaps is still
                // reviewed; one more rejects the file.
                if (overlapReviewCount > MaxCrossSourceOverlapReviews)
                {
                    ErrorMessage = $"This file has more than {MaxCrossSourceOverlapReviews:N0} possible overlaps to review safely. Export a smaller date range and try again.";
                    return RedirectToPage(new { stagingId, batchId });
                }

                // Each possible overlap row maps its decision key to its current index in txns;
                // the keys are compared ordinally.
                var overlapRowsByKey = txns
                    .Select((row, index) => new
                    {
                        Index = index,
                        Key = CrossSourceDecisionKey(row, index),
                        IsOverlap = preview.IsPossibleCrossSourceOverlap[index]
                    })
                    .Where(item => item.IsOverlap)
                    .ToDictionary(item => item.Key, item => item.Index, StringComparer.Ordinal);
                // The posted decisions have to cover the full set of overlap keys. The rows whose
                // keys come back in keptOverlapKeys are the ones removed from txns below.
                if (!TryParseCrossSourceDecisions(
                        crossSourceDecisions, overlapRowsByKey.Keys.ToHashSet(StringComparer.Ordinal),
                        out var keptOverlapKeys))
                {
                    ErrorMessage = "Choose Keep or Skip for every possible cross-source overlap, then confirm the import again.";
                    return RedirectToPage(new { stagingId, batchId });
                }
                // Indices are removed from highest to lowest so that earlier removals do not shift
                // later ones. Example: removing 2 and then 5 in ascending order would delete the
                // row originally at 6.
                var skippedOverlapRows = keptOverlapKeys
                    .Select(key => overlapRowsByKey[key])
                    .OrderByDescending(index => index)
                    .ToArray();
                var overlapSkipped = skippedOverlapRows.Length;
                foreach (var index in skippedOverlapRows) txns.RemoveAt(index);

                // This second preview runs on the trimmed list, so its paired-skip flags line up
                // with the new indices.
                var (projectedRows, projectedSkipped, projectedPairedSkipped) = _data.PreviewLedgerAppend(txns);
                // insertableTransactions is used only for receipt names, receipt ids and one-sided
                // transfer notes; the append below still receives every row in txns.
                var insertableTransactions = txns
                    .Where((_, index) => !projectedPairedSkipped[index])
                    .ToList();
                // A one-sided transfer is reported only when its transfer group survived into the
                // rows that will actually be inserted.
                if (noteRows is not null && noteRows.OneSidedTransfers is { Count: > 0 } oneSided)
                {
                    var landedGroups = insertableTransactions
                        .Select(r => r.TransferGroupId).ToHashSet(StringComparer.Ordinal);
                    var dropped = oneSided.Count(t => landedGroups.Contains(t.Item1));
                    if (dropped > 0)
                        foreignStatementNames.Add(
                            $"{dropped:N0} transfer{(dropped == 1 ? "" : "s")} to an account with no rows in this file {(dropped == 1 ? "was" : "were")} added on one side only and kept out of income and spending, as the review listed.");
                }
                // Destination names and ids come from rows projected to insert, so an account
                // whose rows were all duplicates is left off the receipt.
                if (routedDestinationCount > 0)
                {
                    // Trust the projected rows after identity skipping. A receipt may
                    // list the destinations that contributed actual inserted rows.
                    receiptAccountIds = insertableTransactions
                        .Select(t => t.AccountId).Where(id => id > 0).Distinct().ToList();
                    var receiptNames = DistinctDestinationNames(insertableTransactions);
                    if (receiptNames.Count > 0) destinationNames = receiptNames;
                }

                // Example for AccountsCreated: two routed reservations plus a new Business account
                // gives 3. A file left with no rows is recorded straight away as committed.
                pendingLog = new RecentImport
                {
                    ImportedAt = DateTime.UtcNow, FileName = staged.FileName,
                    RowsWritten = projectedRows, RowsSkipped = projectedSkipped + overlapSkipped, RowsUnreadable = unreadable,
                    AccountsCreated = committedReservations.Count + (accountCreationOperationId is null ? 0 : 1),
                    TargetType = targetType,
                    // This reports the account that actually filed each part of
                    // the file — a statement routed across accounts must not
                    // announce one account that never received its rows.
                    AccountName = routedDestinationCount > 0
                        ? RoutedDestinationLabel(destinationNames, reviewedImportAccount, targetType, false, false)
                        : DestinationLabel(reviewedImportAccount, targetType),
                    ImportSource = importSource,
                    PromoteBusinessAccountId = businessQuickStart && !createBusinessAccount && reviewedImportAccount is not null
                        ? reviewedImportAccount.AccountId : 0,
                    CommitState = txns.Count == 0 ? "committed" : "pending"
                };

                // When every row was removed as an overlap, nothing is appended; the receipt is
                // stored as committed and the account can still be promoted.
                if (txns.Count == 0)
                {
                    // Nothing new to write: the receipt is recorded as committed.
                    written = 0; skipped = projectedSkipped + overlapSkipped;
                    UpsertImportLog(pendingLog);
                    committedThroughLedger = true;
                    if (pendingLog.PromoteBusinessAccountId > 0
                        && _data.MarkAccountAsBusiness(pendingLog.PromoteBusinessAccountId))
                    {
                        pendingLog.PromoteBusinessAccountId = 0;
                        // The receipt is stored again so the cleared promotion request is saved.
                        UpsertImportLog(pendingLog);
                    }
                }
                else
                {
                    // The pending receipt is appended before the ledger write, so a failed append
                    // leaves a visible pending marker.
                    AppendImportLog(pendingLog);
                    var (w, s) = _data.AppendLedgerTransactions(txns, true);
                    // The ledger's own skip count replaces the preview's; overlap removals are
                    // added on top because the ledger never saw those rows.
                    written = w; skipped = s; committedThroughLedger = true;
                    skipped += overlapSkipped;

                    // Promote the account only after the import has completed.
                    if (pendingLog.PromoteBusinessAccountId > 0
                        && _data.MarkAccountAsBusiness(pendingLog.PromoteBusinessAccountId))
                    {
                        // Clearing the request stops the stored receipt from asking for the
                        // promotion again; the upsert below saves this.
                        pendingLog.PromoteBusinessAccountId = 0;
                    }

                    // The data has now committed; rewrite the pending marker with
                    // the final counts.
                    pendingLog.RowsWritten = written;
                    pendingLog.RowsSkipped = skipped;
                    pendingLog.CommitState = "committed";
                    // A failed receipt refresh is only logged. The ledger is already written, and
                    // the pending receipt is left to reconcile later.
                    try { UpsertImportLog(pendingLog); }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Import receipt refresh failed after ledger commit; the pending receipt will reconcile on the next Import Center load");
                    }
                }
            }
        }
        else if (targetType == "balances")
        {
            var (balances, unreadableRows) = BuildBalanceRows(staged, fieldMapping,
                reviewedImportAccount, dateFormat, importSource);
            unreadable = unreadableRows;
            // The empty-check runs before the account reservation, so unreadable-only files never
            // create a Business account.
            if (balances.Count == 0)
            {
                // No account or balance is written ahead of unreadable-only rows.
                ErrorMessage = "No balance rows were readable, so no account or balance was saved.";
                return RedirectToPage(new { stagingId, batchId,
                    reviewType = businessQuickStart ? "business" : null,
                    returnToken = NormalizeQuickStartReturn(returnTo) });
            }
            if (createBusinessAccount)
            {
                reviewedImportAccount = ReserveConfirmedBusinessAccount(
                    reviewedImportAccount!, out accountCreationOperationId);
                // Every balance row moves to the newly stored account, because balance rows do not
                // route.
                foreach (var b in balances) b.AccountId = reviewedImportAccount.AccountId;
            }
            // A repeated exact file plus written-account operation carries the same source.
            importSource = "Balance import #" + BalanceImportOperationId(
                staged, fieldMapping, dateFormat, reviewedImportAccount!.AccountId);
            // Each snapshot carries the deterministic source; the unique source built earlier is
            // not used for balances.
            foreach (var b in balances) b.Source = importSource;
            lock (ImportLogGate)
            {
                // The counts come from a preview of the balance write. When the preview finds
                // nothing new, the receipt is committed and no append happens.
                var (previewWritten, previewSkipped) = _data.PreviewAccountBalancesForImport(balances);
                pendingLog = new RecentImport
                {
                    ImportedAt = DateTime.UtcNow, FileName = staged.FileName,
                    RowsWritten = previewWritten, RowsSkipped = previewSkipped, RowsUnreadable = unreadable,
                    TargetType = targetType,
                    AccountName = reviewedImportAccount.AccountName,
                    ImportSource = importSource,
                    PromoteBusinessAccountId = businessQuickStart && !createBusinessAccount
                        ? reviewedImportAccount.AccountId : 0,
                    CommitState = previewWritten == 0 ? "committed" : "pending"
                };
                if (previewWritten == 0)
                {
                    written = 0; skipped = previewSkipped;
                    committedThroughLedger = true;
                }
                else
                {
                    // As with transactions, the pending receipt is appended before the balance
                    // write and rewritten with final counts afterwards.
                    AppendImportLog(pendingLog);
                    var (w, s) = _data.AppendAccountBalancesForImport(balances);
                    written = w; skipped = s; committedThroughLedger = true;
                    if (pendingLog.PromoteBusinessAccountId > 0
                        && _data.MarkAccountAsBusiness(pendingLog.PromoteBusinessAccountId))
                    {
                        pendingLog.PromoteBusinessAccountId = 0;
                    }
                    pendingLog.RowsWritten = written;
                    pendingLog.RowsSkipped = skipped;
                    pendingLog.CommitState = "committed";
                    try { UpsertImportLog(pendingLog); }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Balance-import receipt refresh failed after the balance commit; the pending receipt will reconcile on the next Import Center load");
                    }
                }
            }
        }
        else if (targetType == "mileage")
        {
            // Mileage has no pending receipt; its counts go into the generic receipt further down,
            // with consolidated trips added to the skipped count.
            var (trips, unreadableRows, _, _) = BuildMileageRows(staged, fieldMapping, dateFormat);
            unreadable = unreadableRows;
            (written, skipped, rowsConsolidated) = _data.ImportMileageTrips(trips);
            committedThroughLedger = true;
        }
        else if (targetType == "equity")
        {
            int awardCount, valuationCount;
            List<string> grantWarnings;
            (awardCount, valuationCount, grantWarnings, unreadable) =
                ApplyEquityMapping(staged, fieldMapping, equityShape, dateFormat);
            // The award count is reported as written and the valuation count travels in the
            // skipped slot; grant warnings join the receipt notes.
            written = awardCount; skipped = valuationCount; foreignStatementNames.AddRange(grantWarnings);
            committedThroughLedger = true;
        }
        else if (targetType == "holdings")
        {
            // A holdings file is one account's positions and imports into the selected account.
            var (positions, unreadableRows, holdingsNotes) = BuildHoldingRows(staged, fieldMapping, dateFormat);
            unreadable = unreadableRows;
            foreignStatementNames.AddRange(holdingsNotes);
            // Holdings always use the selector account resolved earlier. Updated and skipped
            // positions are both reported as skipped.
            var holdings = _data.ImportHoldingsSnapshot(reviewedImportAccount!.AccountId, positions);
            committedThroughLedger = true;
            written = holdings.Added;
            skipped = holdings.Updated + holdings.Skipped;
            foreignStatementNames.AddRange(HoldingsSnapshotWarnings(holdings, false));
        }
        else
        {
            // An unknown target type returns after the lease-protected checks, with nothing
            // written.
            ErrorMessage = "Unknown target type.";
            return RedirectToPage(new { stagingId, batchId });
        }

        // Non-transaction quick-start imports mark the account Business here, after the write. A
        // failed mark adds a warning and does not fail the import.
        if (targetType != "transactions" && businessQuickStart && !createBusinessAccount
            && reviewedImportAccount is not null && !_data.MarkAccountAsBusiness(reviewedImportAccount.AccountId))
        {
            foreignStatementNames.Add("The rows imported, but " + reviewedImportAccount.AccountName
                + " could not be marked Business. Change its type on Accounts before"
                + " relying on the Schedule C view.");
        }

        // This is worked out before any profile save, so a profile saved by this request does not
        // count. It suppresses the layout-sharing offer when a preset or a saved profile already
        // recognizes these headers.
        var saveEvidenceUpdated = ZenviVia.Services.ImportPresets.Match(staged.Headers, staged.SourceUrl) is not null
            || LoadProfiles().Any(p => ProfileMatches(p, fieldMapping, staged.Headers));
        // The profile name comes from the posted name, then the account name, then the file name
        // without its extension. A blank posted name is then replaced by the inferred name when
        // that resolves.
        if (saveProfile)
        {
            var profile = new ImportProfile
            {
                Name = string.IsNullOrWhiteSpace(profileName)
                    ? reviewedImportAccount?.AccountName ?? Path.GetFileNameWithoutExtension(staged.FileName)
                    : profileName!,
                HeaderFingerprint = string.Join("|", staged.Headers),
                FieldMapping = fieldMapping, DateFormat = dateFormat, TargetType = targetType,
                EquityShape = targetType == "equity" ? equityShape ?? "grants" : "grants",
                LastUsed = DateTime.UtcNow
            };
            // The sign-convention answer is bound only to accounts that really received rows in
            // this import.
            var (answer, answerAccountIds) =
                SignAnswerForProfile(staged, fieldMapping, LoadProfiles(), committedAccountIds);
            profile.SignConventionAnswer = answer;
            profile.SignConventionAnswerAccountIds = answerAccountIds;
            if (string.IsNullOrWhiteSpace(profileName))
                profile.Name = ResolveInferredProfileName(profile);
            // The profile is optional recognition memory, never account data. Keep
            // the committed import as success if its save fails.
            if (!string.IsNullOrWhiteSpace(profile.Name))
            {
                // The exception filter turns a save failure into a warning only after a commit;
                // otherwise the exception reaches the general catch.
                try { SaveProfile(profile); }
                catch (Exception ex) when (committedThroughLedger)
                {
                    _log.LogWarning(ex, "Import profile save failed after the data commit");
                    foreignStatementNames.Add("The rows imported, but this mapping profile could not be saved. Your imported data is safe; save the mapping on a future file instead of retrying this import.");
                }
            }
        }

        // Mileage, equity and holdings never set pendingLog, so their receipt is appended here
        // with the final counts.
        if (pendingLog is null)
        {
            // Paths that did not prepare their own receipt are recorded here.
            AppendImportLog(new RecentImport
            {
                ImportedAt = DateTime.UtcNow,
                FileName = staged.FileName,
                RowsWritten = written,
                RowsSkipped = skipped + rowsConsolidated,
                RowsUnreadable = unreadable,
                TargetType = targetType,
                AccountName = reviewedImportAccount?.AccountName
                    ?? (targetType == "equity" ? "Equity grants" : "Mileage log"),
                ImportSource = importSource
            });
        }

        // The new Business account, if any, is listed first, followed by the routed reservations.
        // An entry is added only for a stored id above zero.
        var reservedOperations = new List<(string Operation, int AccountId)>();
        if (accountCreationOperationId is not null && reviewedImportAccount is not null
            && reviewedImportAccount.AccountId > 0)
        {
            reservedOperations.Add((accountCreationOperationId, reviewedImportAccount.AccountId));
        }
        reservedOperations.AddRange(committedReservations);
        // A journal is written only when data committed and at least one account was created or
        // reserved.
        var committedTracking = committedThroughLedger && reservedOperations.Count > 0;
        var committedIntentWritten = committedTracking
            && TryWriteCommittedReservationsJournal(stagingId, reservedOperations);
        // Manual fallback (only when the retained journal could not be created):
        // keep the staged copy as a last-resort recovery path rather than erasing
        // the only resolvable locator for already-committed new accounts.
        var stagedCleanedUp = false;
        // If the journal could not be written, the staged copy is kept and records each
        // reservation as operation:id. Example: id 42 is stored as "op:42", formatted with the
        // invariant culture.
        if (committedTracking && !committedIntentWritten)
        {
            var fallback = new List<string>(reservedOperations.Count);
            foreach (var reservation in reservedOperations)
                fallback.Add(reservation.Operation + ":"
                    + reservation.AccountId.ToString(CultureInfo.InvariantCulture));
            staged.CommittedReservations = fallback;
            var markedCommitted = false;
            // Whether the staged copy could be updated decides which of the two recovery warnings
            // the user sees.
            try { SaveStaged(staged); markedCommitted = true; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not mark the staged review as committed after the journal write failed");
            }
            _log.LogWarning("Skipped staged cleanup because the committed-reservation journal could not be written");
            foreignStatementNames.Add(markedCommitted
                ? "The rows imported, but BrimeMex could not finish its cleanup, so it kept the temporary review copy on purpose — that copy now carries what the cleanup still owes. Close any program holding the DataFolder file, then cancel the leftover review from Import Center and BrimeMex will finish the job."
                : "The rows imported, but BrimeMex could not finish its cleanup and could not record what is still owed. Leave the temporary review copy in place — do NOT cancel it — and close any program holding the DataFolder file; re-importing the same file will resume into the same account.");
        }
        else
        {
            // The staged copy is deleted only when no journal was needed or the journal was
            // written.
            try { DeleteStaged(stagingId); stagedCleanedUp = true; }
            catch (Exception ex) when (committedThroughLedger)
            {
                // The data already committed. Do not translate cleanup failure into
                // a failed-import message.
                _log.LogWarning(ex, "Staged import cleanup failed after the data commit");
                foreignStatementNames.Add("The rows imported, but BrimeMex could not remove its temporary review copy. Do not re-import this file; close any program holding the DataFolder file and cancel the leftover review later.");
            }
        }

        // Once the staged copy is gone and the journal exists, the journal is retired. If its file
        // is still present afterwards, the user is told the step will finish on the next Import
        // Center visit.
        if (stagedCleanedUp && committedIntentWritten)
        {
            RetireCommittedReservations(stagingId, null);
            if (_data.DataFileExists(CommittedReservationsFile(stagingId)))
            {
                foreignStatementNames.Add("The rows imported and the staged review was removed, but BrimeMex could not finish one account-recovery cleanup step. Your account and imported data are safe, and BrimeMex will finish this step next time you open Import Center.");
            }
        }

        // Warnings about duplicated field assignments are added to the receipt after every write
        // and cleanup step.
        foreignStatementNames.AddRange(ZenviVia.Services.ImportMappingChecks.DuplicateFieldWarnings(
            fieldMapping, staged.Headers));

        // "This batch" receipt: how many of the just-imported charges are
        // projected now due, plus the top recurring obligations they form. A
        // receipt-only failure degrades to the count-only receipt rather than
        // failing a successful import.
        var receiptDueCards = 0;
        string[]? receiptTopSeries = null;
        // Only transaction imports get the due-charge count and recurring-series receipt; the
        // other targets keep zero and null.
        if (targetType == "transactions")
        {
            try
            {
                // The ids are the routed destinations that received rows, else the selector
                // account, else none.
                IReadOnlyCollection<int> receiptIds = routedDestinationCount > 0
                    ? receiptAccountIds
                    : reviewedImportAccount is null ? Array.Empty<int>() : new[] { reviewedImportAccount.AccountId };
                (receiptDueCards, var receiptTopSeriesList) = _data.SummarizeImportForReceipt(
                    importSource, receiptIds);
                // At most three series are shown. C0 formats the monthly median as currency with
                // no decimals in the current culture; for example, 49.6 shows as "~$50/mo" under
                // en-US.
                receiptTopSeries = receiptTopSeriesList.Take(3).Select(r =>
                    $"{r.DisplayPayee} · ~{r.MedianMonthly:C0}/mo").ToArray();
            }
            catch (Exception ex) when (committedThroughLedger)
            {
                // The filter lets only post-commit failures degrade to a warning; the counts-only
                // receipt still goes out.
                _log.LogWarning(ex, "Import receipt summary failed after the data commit");
                foreignStatementNames.Add("The rows imported, but the category and recurring-payment summary could not be calculated just now.");
            }
        }

        // A layout-sharing offer is built only for non-batch imports whose headers nothing already
        // recognized, and only when sharing is not turned off.
        var layoutOffer = RecordLayoutOffer(
            !saveEvidenceUpdated && string.IsNullOrWhiteSpace(batchId)
                && !ZenviVia.Services.ImportLayoutShare.TurnedOff(_data)
                ? ZenviVia.Services.ImportLayoutShare.Build(
                    staged, targetType, fieldMapping, dateFormat, written)
                : null);

        // The label mirrors the one on the stored receipt: routed destinations when rows were
        // routed, else the single destination.
        LastImportJson = JsonSerializer.Serialize(new ImportSummary(written, skipped, unreadable,
            routedDestinationCount > 0 ? RoutedDestinationLabel(destinationNames, reviewedImportAccount, targetType, false, false)
                : DestinationLabel(reviewedImportAccount, targetType), importSource, targetType,
            staged.FileName, foreignStatementNames.Count, foreignStatementNames.Take(8).ToArray(),
            receiptDueCards, receiptTopSeries, rowsConsolidated, layoutOffer));
        // The remembered mapping step is cleared only on success paths; the early error redirects
        // keep it for the retry.
        ForgetMappingStep();
        // LocalRedirect only accepts the normalized local return target.
        if (safeReturnTo is not null) return LocalRedirect(safeReturnTo);
        return RedirectToBatchOrImport(batchId, stagingId);
        }
        }
        catch (OfxSourceBindingRegistryException ex)
        {
            // These three specific exceptions are caught before the general one; their messages or
            // fixed texts go straight to the user and nothing is reported as committed.
            _log.LogWarning(ex, "OFX source binding registry needs recovery before import");
            ErrorMessage = ex.Message;
            return RedirectToPage(new { stagingId, batchId });
        }
        catch (CrossSourceReviewLimitException ex)
        {
            _log.LogWarning(ex, "Import overlap review exceeded its safe bound");
            ErrorMessage = ex.Message;
            return RedirectToPage(new { stagingId, batchId });
        }
        catch (BusinessCorrectionHistoryUnreadableException ex)
        {
            _log.LogWarning(ex, "Mileage import stopped: a business correction history record could not be verified");
            ErrorMessage = MileageHistoryUnreadableMessage;
            return RedirectToPage(new { stagingId, batchId });
        }
        catch (Exception ex)
        {
            // A failure after the data commit is shown as a warning success, so the user is not
            // pushed to upload the same file again.
            if (committedThroughLedger)
            {
                // The ledger write already succeeded. Do not call the whole import
                // failed, because they could easily import it again.
                _log.LogWarning(ex, "Import post-commit cleanup failed after data was saved");
                SuccessMessage = "⚠ Your data was imported, but BrimeMex could not finish an optional receipt or cleanup step. Do not re-upload the file; reopen Import Center to confirm the committed receipt, then close any file another program has open before cleaning up the leftover review.";
                ForgetMappingStep();
                if (safeReturnTo is not null) return LocalRedirect(safeReturnTo);
                return RedirectToBatchOrImport(batchId, stagingId);
            }

            // Before a commit, the import is reported as not finished, and the user is sent back
            // to the same staged review to retry.
            _log.LogWarning(ex, "Import commit failed");
            ErrorMessage = ErrorCopy.CouldntFinish("The import",
                "Imports only add rows or update the account you picked; existing transactions are intact, and holdings imports match by account and symbol instead of creating duplicate positions.",
                "Return to this staged review and try again. Do not re-upload: BrimeMex keeps the same recovery operation attached to this review so a created account or balance batch cannot be duplicated.",
                true);
            return RedirectToPage(new { stagingId, batchId });
        }
        }
        finally
        {
            // reviewLock is null for files that are not CSV, so only a CSV review releases a lease
            // here.
            reviewLock?.Dispose();
        }
    }
}
