/*
 * Builds a read-only preview of a staged import from the posted column mapping, without adding any
 * rows. It reloads the staged upload and checks the mapping against any locked import contract,
 * required account routing and batch destination choices. It then resolves a single destination
 * account where one is needed and fills an ImportPreviewVm for one of five target types:
 * transactions, balances, mileage, equity or holdings. The transactions path holds a data write
 * lease and either hands off to a core review package or previews the ledger append for
 * duplicates, cross-source overlaps, closed destinations and transfer notes. Each failure sets
 * ErrorMessage and redirects back to the mapping step; success stores Preview and renders the
 * page.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>
    /// The form posts fieldMapping with one entry per staged column, and the code indexes it by
    /// column number. routeNames and routeTargets are passed together to the batch-choice and
    /// routing helpers. accountId and both route arrays can be rewritten by the batch step before
    /// they are used.
    /// </summary>
    public IActionResult OnPostPreview(
        string stagingId, string[] fieldMapping, int accountId, string dateFormat,
        string targetType, bool saveProfile, string profileName, string? equityShape = null,
        string? returnTo = null, bool businessQuickStart = false,
        string? newBusinessAccountName = null, string? newBusinessInstitution = null,
        bool confirmSourceAccount = false, bool? confirmSourceHistory = null,
        string[]? routeNames = null, string[]? routeTargets = null,
        string[]? crossSourceDecisions = null,
        string? batchId = null, string? signAnswer = null)
    {
        // The first load only finds out the staged format. A CSV upload takes a data write lease,
        // and that lease stays held until the method returns because of the using declaration.
        var staged = LoadStaged(stagingId);
        using var csvWriterLease = staged?.DetectedFormat == "csv"
            ? _data.AcquireDataWriteLease()
            : null;
        // Reloading after the lease is held means the rest of the preview works from the staged
        // record as it stands while writes are held off, not from the copy read before the lease.
        if (csvWriterLease is not null)
            staged = LoadStaged(stagingId);
        // A null result can come from either load, so a staging record that disappears after the
        // lease is taken is also caught here.
        if (staged == null)
        {
            ErrorMessage = "Staging file not found — please re-upload.";
            return RedirectToBatchOrImport(batchId, stagingId);
        }
        // When CSV options were already reviewed and a review receipt exists for these exact
        // staged bytes, the page is rebuilt the way a GET would build it instead of making a new
        // preview. A failure to read the bytes or look up the receipt is logged and shown as the
        // CSV recovery message. That redirect keeps returnTo, unlike the validation redirects
        // below.
        if (staged.ReviewedCsvOptions is not null)
        {
            try
            {
                var source = ReadStagedReviewBytes(stagingId);
                if (_data.FindImportReviewReceiptForStagedSource(source) is not null)
                {
                    OnGet(stagingId, batchId, null, returnTo, false);
                    return Page();
                }
            }
            catch (Exception e)
            {
                _log.LogWarning(e, "Could not safely replace CSV review evidence");
                ErrorMessage = CsvRecoveryUnavailableMessage;
                return RedirectToPage(new { stagingId, batchId, returnTo });
            }
        }

        // The checks run in this order: the locked contract first, then required account routing,
        // then batch destination choices. Each one stops at its first error and sends the user
        // back to the mapping step with that message.
        if (!TryValidateLockedImportContract(staged, fieldMapping, dateFormat, targetType,
            confirmSourceAccount, out var importContractError))
        {
            ErrorMessage = importContractError;
            return RedirectToPage(new { stagingId, batchId });
        }

        if (!TryValidateRequiredAccountRouting(staged, fieldMapping, targetType, out var routingError))
        {
            ErrorMessage = routingError;
            return RedirectToPage(new { stagingId, batchId });
        }
        // On success this may overwrite accountId, routeNames and routeTargets through ref, so
        // every later step uses the destinations chosen for the batch rather than the posted
        // values.
        if (!TryApplyBatchDestinationChoices(staged, stagingId, batchId, fieldMapping,
                ref accountId, ref routeNames, ref routeTargets, out var batchChoiceError))
        {
            ErrorMessage = batchChoiceError;
            return RedirectToPage(new { stagingId, batchId });
        }
        // A locked contract never saves a profile, whatever the form's checkbox said.
        if (staged.HasLockedImportContract)
            saveProfile = false;

        // A sign answer is applied only without a locked contract, only when its column is inside
        // the mapping, and only when that column is currently mapped as a signed or outflow
        // amount. For example, if column 3 is mapped "Amount (signed)" and the answer's reading
        // differs, slot 3 takes the answer's reading for this preview.
        var signed = ImportSignAnswer.Parse(signAnswer);
        if (signed is not null && !staged.HasLockedImportContract && signed.Column < fieldMapping.Length &&
            fieldMapping[signed.Column] is "Amount (signed)" or "Amount (outflow)")
        {
            // The mapping is copied before the edit, so the array the caller passed in is not
            // modified.
            fieldMapping = fieldMapping.ToArray();
            fieldMapping[signed.Column] = signed.Reading;
            // The staged file is rewritten only when the formatted answer differs from the stored
            // one. Posting the same answer again causes no write.
            if (!string.Equals(staged.SignConventionAnswer, signed.Format(), StringComparison.Ordinal))
            {
                staged.SignConventionAnswer = signed.Format();
                SaveStaged(staged);
            }
        }

        // The mapping step and the review draft are stored before the quick-start and account
        // checks. Redirects from those checks therefore come back with the user's choices still
        // filled in.
        RememberMappingStep(stagingId, fieldMapping, dateFormat, targetType, equityShape,
            routeNames, routeTargets);
        RememberReviewDraft(stagingId, accountId, saveProfile, profileName,
            newBusinessAccountName, newBusinessInstitution);
        // Quick-start mode turns on either from the posted flag or from a returnTo that normalizes
        // to the business quick-start return value.
        businessQuickStart = businessQuickStart || string.Equals(
            NormalizeQuickStartReturn(returnTo), BusinessQuickStartReturn, StringComparison.Ordinal);
        if (businessQuickStart && targetType is not ("transactions" or "balances"))
        {
            ErrorMessage = "The business quick start accepts a transaction or balance file. Use the full Import Center for holdings, mileage, or equity files.";
            return RedirectToPage(new { stagingId, batchId, returnType = "business", returnTo = BusinessQuickStartReturn });
        }
        // Only transaction files are checked for account names in their rows. When names are
        // present and HasUnroutableRows reports none, each row is routed by its own name and no
        // single destination account is required.
        var unmapped = targetType == "transactions"
            ? DistinctAccountNames(staged, fieldMapping)
            : [];
        var needsPerRowRouting = unmapped.Count > 0 && !HasUnroutableRows(staged, fieldMapping);
        // Under quick start, accountId -1 is the choice to create a new Business account instead
        // of using an existing one.
        var createBusinessAccount = businessQuickStart && accountId == -1;
        Account? account = null;
        // Mileage and equity files have no destination account, and per-row routing replaces the
        // single account. Every other case must end this block with a non-null account or
        // redirect.
        if (targetType is not ("mileage" or "equity") && !needsPerRowRouting)
        {
            if (createBusinessAccount)
            {
                if (string.IsNullOrWhiteSpace(newBusinessAccountName))
                {
                    ErrorMessage = "Name the Business account this file belongs to before previewing.";
                    return RedirectToPage(new { stagingId, batchId, returnType = "business", returnTo = BusinessQuickStartReturn });
                }
                // This account exists only in memory with id -1. It carries the trimmed name, the
                // institution (empty when none was given) and a subtype derived from the staged
                // file.
                account = new Account
                {
                    AccountId = -1,
                    AccountName = newBusinessAccountName.Trim(),
                    Institution = newBusinessInstitution?.Trim() ?? "",
                    AccountType = "Business",
                    AccountSubtype = BusinessSubtypeFor(staged)
                };
            }
            else
            {
                // Closed accounts can match here. Their effect on the preview is decided later, as
                // warnings rather than a refusal.
                account = _data.LoadAccounts().FirstOrDefault(a => a.AccountId == accountId);
            }
            if (account == null)
            {
                // The message depends on what is missing. If the file names accounts, the user
                // must pick where the unnamed rows go. If an open account exists, the user must
                // pick one. With no open accounts at all, the user is told to add an account
                // first.
                ErrorMessage = unmapped.Count > 0
                    ? "Some rows in this file do not name an account. Choose the account those rows should go to."
                    : _data.LoadAccounts().Any(a => !a.Closed)
                    ? "Pick an account before previewing."
                    : "Add an account first — imported transactions are filed against one. Open Accounts, add your main checking account, then drop this file again.";
                // The redirect keeps the business return type and the normalized returnTo, so a
                // quick-start user stays in quick start.
                return RedirectToPage(new
                {
                    stagingId, batchId,
                    returnType = businessQuickStart ? "business" : null,
                    returnTo = NormalizeQuickStartReturn(returnTo)
                });
            }
        }

        try
        {
            // The view model starts with the posted choices and the staged file's facts.
            // AccountName is replaced later for routed transaction files. SourceAccountSummary is
            // filled only under a locked contract, and TotalRows counts every staged row,
            // including ones that will not import.
            var vm = new ImportPreviewVm
            {
                StagingId = stagingId,
                BatchId = batchId ?? "",
                FileName = staged.FileName,
                TargetType = targetType,
                AccountId = accountId,
                AccountName = DestinationLabel(account, targetType),
                DateFormat = dateFormat,
                FieldMapping = fieldMapping,
                RouteNames = routeNames ?? [],
                RouteTargets = routeTargets ?? [],
                SaveProfile = saveProfile,
                ProfileName = profileName,
                EquityShape = equityShape ?? "grants",
                ReturnTo = NormalizeQuickStartReturn(returnTo),
                BusinessQuickStart = businessQuickStart,
                CreateBusinessAccount = createBusinessAccount,
                NewBusinessAccountName = createBusinessAccount ? account?.AccountName ?? "" : "",
                NewBusinessInstitution = createBusinessAccount ? account?.Institution ?? "" : "",
                ConfirmSourceAccount = confirmSourceAccount,
                ConfirmSourceHistory = confirmSourceHistory == true,
                HasLockedImportContract = staged.HasLockedImportContract,
                SourceAccountSummary = staged.HasLockedImportContract
                    ? staged.SourceAccountKind + " ending " + staged.SourceAccountLast4
                    : "",
                SourceCurrency = staged.SourceCurrency,
                TotalRows = staged.Rows.Count
            };
            // Non-transaction targets get the closed-account warning straight away. The
            // transactions path decides later, from which rows would actually land.
            if (account is not null && account.Closed && targetType != "transactions")
                vm.Warnings.Add(ClosedDestinationWarning(account.AccountName));

            // Both quick-start warnings say what confirming will do. A new account is described as
            // created on confirm. An existing account that is not already typed Business is
            // described as being switched to Business.
            if (createBusinessAccount)
                vm.Warnings.Add($"Confirming will create {account!.AccountName} as a Business account; previewing does not create it.");
            else if (businessQuickStart && account is not null &&
                     !string.Equals(account.AccountType, "Business", StringComparison.OrdinalIgnoreCase))
                vm.Warnings.Add($"Confirming will mark {account.AccountName} as Business. No transactions move, and you can change its type back on Accounts.");

            vm.Warnings.AddRange(ImportMappingChecks.DuplicateFieldWarnings(fieldMapping, staged.Headers));
            if (staged.RowsAreAccountActivity)
                vm.Warnings.Add("These look like investment-account activity rows. They'll be recorded as transfers tied to this account, so contributions, dividends, and fund transfers stay in the account's own history but are kept out of your income and spending totals — an investment account's value is meant to come from its holdings and balances, not these flows.");

            // The count of rows that write the amount with a decimal comma also sets the plural
            // forms. With 1 the text reads "1 row writes …", and with 3 it reads "3 rows write …".
            var commaAmounts = DecimalCommaAmountRows(staged, fieldMapping);
            if (commaAmounts > 0)
                vm.Warnings.Add($"{commaAmounts} row{(commaAmounts == 1 ? "" : "s")} write{(commaAmounts == 1 ? "s" : "")} the amount with a comma as the " +
                    $"decimal point (like 12,50). BrimeMex reads a comma only as a thousands separator (1,234.56), so " +
                    $"{(commaAmounts == 1 ? "that row counts" : "those rows count")} as couldn't read instead of importing at the wrong size. " +
                    "Export the file with a decimal point, then import it again.");

            // This counts OFX/QFX transactions that were dropped when the file was staged because
            // they were zero amounts. The count is reported so the review total still adds up.
            if (staged.ZeroAmountRowsLeftOut > 0)
                vm.Warnings.Add(staged.ZeroAmountRowsLeftOut == 1
                    ? "1 transaction in this OFX/QFX file is $0.00. It moves no money, so it was left out; every other transaction is in this review."
                    : $"{staged.ZeroAmountRowsLeftOut} transactions in this OFX/QFX file are $0.00. They move no money, so they were left out; every other transaction is in this review.");

            // The transactions path takes its own write lease for the rest of the branch. It then
            // checks the batch choices again while that lease is held, because the choices were
            // first applied before any lease covered non-CSV files.
            if (targetType == "transactions")
            {
                using var writeLease = _data.AcquireDataWriteLease();
                if (!TryRevalidateBatchDestinationChoices(staged, stagingId, batchId, fieldMapping,
                        accountId, routeNames, routeTargets, out var choiceError))
                {
                    ErrorMessage = choiceError;
                    return RedirectToPage(new { stagingId, batchId });
                }
                // The OFX binding is checked against -1 for an account still to be created, or the
                // resolved account's id, or 0 when rows are routed and there is no single account.
                if (!TryResolveStagedOfxBinding(staged, createBusinessAccount ? -1 : account?.AccountId ?? 0,
                        confirmSourceHistory, out var ofxBindingError))
                {
                    ErrorMessage = ofxBindingError;
                    return RedirectToPage(new
                    {
                        stagingId, batchId, returnType = businessQuickStart ? "business" : null,
                        returnTo = NormalizeQuickStartReturn(returnTo)
                    });
                }
                // Routing turns the account names found in the rows into destination accounts. The
                // resulting map's values can be null, which is why the closed-account scan below
                // filters them.
                var (routedMap, _, routeError) =
                    ResolveAccountRouting(staged, targetType, unmapped, routeNames, routeTargets, false);
                if (routeError is not null)
                {
                    ErrorMessage = routeError;
                    return RedirectToPage(new
                    {
                        stagingId, batchId, returnType = businessQuickStart ? "business" : null,
                        returnTo = NormalizeQuickStartReturn(returnTo)
                    });
                }
                // The two evidence lists and notes are filled as the rows are built. left is the
                // same left-out tally as notes.LeftOut, read later for the ledger notes.
                var coreEvidence = new List<CoreReviewRowEvidence>();
                var inputCoreEvidence = new List<CoreReviewRowEvidence>();
                var notes = new ImportRowNotes();
                var left = notes.LeftOut;
                var (rows, unreadable) = BuildTransactionRowsWithCoreEvidence(
                    staged, fieldMapping, account, dateFormat, "preview", routedMap,
                    coreEvidence, inputCoreEvidence, notes);
                // When no row survives, the message tells apart rows that could not be read, such
                // as a bad date, amount or direction or amounts below a cent, from a file with no
                // data rows.
                if (rows.Count == 0)
                {
                    ErrorMessage = unreadable > 0
                        ? $"Couldn't read any rows — {unreadable} had a date, amount or direction we couldn't use. Check the mapped columns and date format. Transaction amounts must be exact cents; smaller fractions are left out rather than rounded."
                        : "No data rows found in this file.";
                    return RedirectToPage(new { stagingId, batchId });
                }

                // Only positive account ids are looked up. Rows bound for an account that does not
                // exist yet cannot count as card destinations.
                var accountsById = _data.LoadAccounts().ToDictionary(a => a.AccountId);
                var hasCardDestination = rows.Select(row => row.AccountId)
                    .Where(id => id > 0)
                    .Distinct()
                    .Any(id => accountsById.TryGetValue(id, out var destination) &&
                        ImportSignConvention.IsCardDestination(destination));
                // A sign question is asked only without a locked contract. It weighs the staged
                // answer, the mapping, saved profiles and the set of positive destination ids to
                // settle which answer is already in effect.
                ImportSignQuestion? previewSignQuestion = null;
                if (!staged.HasLockedImportContract)
                {
                    var destinationIds = rows
                        .Select(row => row.AccountId)
                        .Where(id => id > 0)
                        .ToHashSet();
                    var effective = EffectiveSignAnswer(
                        staged, fieldMapping, LoadProfiles(), destinationIds);
                    previewSignQuestion = ImportSignConvention.Ask(
                        staged.Headers, staged.Rows, staged.SourceUrl, fieldMapping,
                        hasCardDestination, effective);
                }
                // The question becomes a warning plus three fields that let the form show a choice
                // for that amount column.
                if (previewSignQuestion is not null)
                {
                    vm.Warnings.Add(previewSignQuestion.Message);
                    vm.SignQuestionColumn = previewSignQuestion.AmountColumn;
                    vm.SignQuestionCurrentField = previewSignQuestion.CurrentField;
                    vm.SignQuestionColumnLabel = previewSignQuestion.ColumnLabel;
                }
                // If a core review package can be prepared, its preview replaces everything below
                // and the page is rendered at once. This exit skips the encryption recheck at the
                // end of the method. usesCoreRowRemoval is still read when the standard path runs.
                if (TryPrepareCoreImportReviewPackage(staged, stagingId, batchId, fieldMapping,
                        rows, coreEvidence, inputCoreEvidence, unreadable, saveProfile,
                        businessQuickStart, crossSourceDecisions, dateFormat, profileName,
                        out var corePackage, out var usesCoreRowRemoval))
                {
                    ApplyCoreImportReviewPreview(vm, corePackage);
                    DropSignQuestionWhenNothingLands(vm, previewSignQuestion);
                    Preview = vm;
                    return Page();
                }
                vm.UsesStandardRowRemoval = !usesCoreRowRemoval;
                // The review returns per-row flags in the same order as rows: exact duplicates,
                // possible cross-source overlaps and their existing matches. It also returns the
                // add and skip totals.
                var review = _data.PreviewLedgerAppendForReview(rows);
                var possibleOverlap = review.IsPossibleCrossSourceOverlap;
                var definitelyClosedIds = new HashSet<int>();
                var undecidedClosedIds = new HashSet<int>();
                // Each non-duplicate row with a real account sorts its account into a set. A row
                // flagged as a possible overlap adds it to the undecided set, and any other row
                // adds it to the definite set. One account can land in both sets; for example,
                // account 7 with one clean row and one overlap row gets the definite warning
                // below.
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].AccountId <= 0 || review.IsExactDuplicate[i]) continue;
                    (possibleOverlap[i] ? undecidedClosedIds : definitelyClosedIds)
                        .Add(rows[i].AccountId);
                }
                // Closed destinations come from the single account and from the routed map. They
                // are keyed by id, so an account named by both appears once, and ids of zero or
                // less are skipped.
                var closedDestinations = new Dictionary<int, Account>();
                if (account is not null && account.Closed && account.AccountId > 0)
                    closedDestinations[account.AccountId] = account;
                if (routedMap is not null)
                {
                    foreach (var closed in routedMap.Values.Where(a => a is not null && a.Closed && a.AccountId > 0))
                        closedDestinations[closed!.AccountId] = closed!;
                }
                // A closed account whose rows are all exact duplicates is in neither set, so it
                // gets no warning.
                foreach (var (id, destination) in closedDestinations)
                {
                    if (definitelyClosedIds.Contains(id))
                        vm.Warnings.Add(ClosedDestinationWarning(destination.AccountName));
                    else if (undecidedClosedIds.Contains(id))
                        vm.Warnings.Add(ClosedDestinationUndecidedWarning(destination.AccountName));
                }
                // The overlap limit is checked after the warnings are gathered. A file over the
                // limit is sent back with a request for a smaller date range.
                if (review.IsPossibleCrossSourceOverlap.Count(value => value) > MaxCrossSourceOverlapReviews)
                {
                    ErrorMessage = $"This file has more than {MaxCrossSourceOverlapReviews:N0} possible overlaps to review safely. Export a smaller date range and try again.";
                    return RedirectToPage(new { stagingId, batchId });
                }
                vm.LedgerRevisionToken = _data.TransactionImportRevisionToken(accountId);
                vm.WouldAdd = review.WouldAdd;
                vm.WouldSkipDuplicate = review.WouldSkipDuplicate;
                vm.Unreadable = unreadable;
                // Opening-balance rows are pulled out of the left-out tally and get their own
                // note. GetValueOrDefault gives 0 when no row was left out for that reason.
                var openings = left.GetValueOrDefault("opening balances");
                var leftOut = left.Where(kv => kv.Key != "opening balances")
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                var totalLeftOut = leftOut.Values.Sum();
                // For example, a total of 1 reads "1 row isn't a bank or card transaction, so it's
                // left out: …", and 4 reads "4 rows aren't bank or card transactions, so they're
                // left out: …".
                if (totalLeftOut > 0)
                    vm.LedgerNotes.Add($"{totalLeftOut:N0} row{(totalLeftOut == 1 ? " isn't a bank or card transaction" : "s aren't bank or card transactions")}, so {(totalLeftOut == 1 ? "it's" : "they're")} left out: {ImportPreset.DescribeLeftOutRows(leftOut)}.");
                if (openings > 0)
                    vm.LedgerNotes.Add($"{openings:N0} opening-balance row{(openings == 1 ? " is" : "s are")} left out too, because a starting balance isn't income. It can be set on the account's row in Accounts.");
                // Rows that carry the import transfer prefix are grouped by transfer id. Each row
                // keeps its index so the group can be checked against the review's duplicate
                // flags.
                var importTransferGroups = rows
                    .Select((row, i) => (row, i))
                    .Where(x => x.row.TransferGroupId.StartsWith(ImportTransferGroupPrefix, StringComparison.Ordinal))
                    .GroupBy(x => x.row.TransferGroupId, StringComparer.Ordinal)
                    .ToList();
                // In a group of two rows, a group with no duplicate counts toward halfLanded. A
                // group with one duplicate and one new row counts toward bothAlreadyThere. A group
                // where both rows are duplicates counts toward neither.
                int halfLanded = importTransferGroups
                    .Count(g => g.All(x => !review.IsExactDuplicate[x.i]));
                int bothAlreadyThere = importTransferGroups
                    .Count(g => g.Any(x => review.IsExactDuplicate[x.i]) && g.Any(x => !review.IsExactDuplicate[x.i]));
                if (halfLanded > 0)
                    vm.LedgerNotes.Add($"{halfLanded:N0} transfer{(halfLanded == 1 ? "" : "s")} between your own accounts, such as a card payment from a bank account, {(halfLanded == 1 ? "is" : "are")} listed once in this file. {(halfLanded == 1 ? "It's" : "Each is")} added to both accounts and kept out of income and spending.");
                if (bothAlreadyThere > 0)
                    vm.LedgerNotes.Add($"{bothAlreadyThere:N0} transfer{(bothAlreadyThere == 1 ? "" : "s")} between your own accounts already {(bothAlreadyThere == 1 ? "has" : "have")} one side on file, so only the other side is added, kept out of income and spending. The side already on file isn't changed. It still counts as income or spending unless it's already categorized as a transfer or excluded.");
                // A one-sided transfer is reported only when some non-duplicate row carries its
                // transfer id. Item1 is matched against those ids, and Item2 names the other
                // account. An empty name is shown as an unnamed account, and names are grouped and
                // sorted without regard to case.
                var landedGroups = new HashSet<string>(
                    rows.Where((_, i) => !review.IsExactDuplicate[i]).Select(r => r.TransferGroupId),
                    StringComparer.Ordinal);
                var imported = notes.OneSidedTransfers.Where(t => landedGroups.Contains(t.Item1)).ToList();
                if (imported.Count > 0)
                {
                    var byAccount = imported.GroupBy(t => t.Item2.Length == 0 ? "an unnamed account" : t.Item2,
                            StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                    vm.LedgerNotes.Add(
                        $"{imported.Count:N0} transfer{(imported.Count == 1 ? " names an account" : "s name accounts")} with no rows in this file ({string.Join(", ", byAccount.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))}). " +
                        $"{(imported.Count == 1 ? "It's" : "They're")} added only to the account this file shows, and kept out of income and spending. To add the other side, export a report that includes that account.");
                }
                DropSignQuestionWhenNothingLands(vm, previewSignQuestion);
                // landing holds only the rows that would be added, in file order. When every row
                // is a duplicate, landingRows falls back to all rows so the destination label
                // still names an account.
                var landing = review.IsExactDuplicate
                    .Select((isDuplicate, index) => (Row: rows[index], Duplicate: isDuplicate, Index: index))
                    .Where(x => !x.Duplicate)
                    .Select(x => x.Row)
                    .ToList();
                var landingRows = landing.Count > 0 ? landing : rows;
                // certainDestinations are the destinations that get at least one new row with no
                // overlap question. changesClosedDestination is true when some landing destination
                // has only rows still awaiting an overlap decision.
                var certainDestinations = rows
                    .Where((_, i) => !review.IsExactDuplicate[i] && !possibleOverlap[i])
                    .Select(DestinationKey)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var changesClosedDestination = landing.Count > 0
                    && landingRows.Select(DestinationKey).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Any(key => !certainDestinations.Contains(key));
                // A non-positive account id marks a row whose destination does not exist yet. The
                // last label argument groups as (hasInputDestination and some positive id) or
                // changesClosedDestination.
                var hasInputDestination = landingRows.Any(t => t.AccountId <= 0);
                vm.AccountName = routedMap is { Count: > 0 }
                    ? RoutedDestinationLabel(DistinctDestinationNames(landingRows), account, targetType,
                        hasInputDestination, hasInputDestination && landingRows.Any(t => t.AccountId > 0) || changesClosedDestination)
                    : DestinationLabel(account, targetType);
                // Dates and totals cover landing rows only. An all-duplicate file shows no date
                // range and zero amounts, and Outflow is the negative sum of outgoing amounts.
                vm.MinDate = landing.Count > 0 ? landing.Min(r => r.Date) : null;
                vm.MaxDate = landing.Count > 0 ? landing.Max(r => r.Date) : null;
                vm.NetAmount = landing.Sum(r => r.Amount);
                vm.Inflow = landing.Where(r => r.Amount > 0).Sum(r => r.Amount);
                vm.Outflow = landing.Where(r => r.Amount < 0).Sum(r => r.Amount);
                // Up to six samples are taken from all rows, duplicates included, each flagged so
                // the page can mark it.
                for (int i = 0; i < rows.Count && vm.Samples.Count < 6; i++)
                    vm.Samples.Add(new ImportPreviewVm.SampleRow
                    {
                        Date = rows[i].Date.ToString("MMM d, yyyy"),
                        Payee = string.IsNullOrWhiteSpace(rows[i].Payee) ? rows[i].Description : rows[i].Payee,
                        Amount = rows[i].Amount,
                        IsDuplicate = review.IsExactDuplicate[i],
                        IsPossibleOverlap = review.IsPossibleCrossSourceOverlap[i]
                    });
                // Every possible overlap is listed with its existing matches. Its decision key is
                // built from the row and its index, so two identical rows get different keys.
                for (int i = 0; i < rows.Count; i++)
                {
                    if (!review.IsPossibleCrossSourceOverlap[i]) continue;
                    vm.PossibleOverlaps.Add(new ImportPreviewVm.PossibleOverlapRow
                    {
                        DecisionKey = CrossSourceDecisionKey(rows[i], i),
                        Date = rows[i].Date.ToString("MMM d, yyyy"),
                        Payee = string.IsNullOrWhiteSpace(rows[i].Payee) ? rows[i].Description : rows[i].Payee,
                        Amount = rows[i].Amount,
                        ExistingMatches = review.PossibleCrossSourceMatches[i].Select(existing => new ImportPreviewVm.ExistingOverlapRow
                        {
                            Date = existing.Date.ToString("MMM d, yyyy"),
                            Payee = string.IsNullOrWhiteSpace(existing.Payee) ? existing.Description : existing.Payee,
                            Amount = existing.Amount,
                            Source = existing.Source
                        }).ToList()
                    });
                }
                // This is true only when core row removal applies and at least one overlap needs a
                // decision.
                vm.FinalizesCoreOverlapChoices = usesCoreRowRemoval && vm.PossibleOverlaps.Count > 0;
            }
            else if (targetType == "balances")
            {
                // account is non-null here. Balance files never collect row account names, so
                // per-row routing never applies and the account check above has already passed.
                using var writeLease = _data.AcquireDataWriteLease();
                var previewAccountId = account!.AccountId;
                if (createBusinessAccount)
                {
                    // For a Business account that will be created, the preview uses any id already
                    // reserved for this import operation. Without a reservation it uses -1.
                    var reservedId = _data.ImportAccountReservationId(
                        ImportAccountOperationId(staged, targetType, account));
                    previewAccountId = reservedId ?? -1;
                }
                var (rows, dateUnreadable) = BuildBalanceRows(staged, fieldMapping, account, dateFormat, "preview");
                if (rows.Count == 0)
                {
                    ErrorMessage = "No balance rows found — check the Date and Amount column mapping.";
                    return RedirectToPage(new { stagingId, batchId });
                }
                // Every row is stamped with the preview account and one import source string
                // before the duplicate check. The source string is built from the staged file,
                // mapping, date format and account id.
                var importSource = "Balance import #" + BalanceImportOperationId(staged, fieldMapping, dateFormat, previewAccountId);
                foreach (var row in rows)
                {
                    row.AccountId = previewAccountId;
                    row.Source = importSource;
                }
                var review = _data.PreviewAccountBalancesForImportDetailed(rows);
                vm.LedgerRevisionToken = _data.BalanceImportRevisionToken(previewAccountId);
                vm.WouldAdd = review.Added;
                vm.WouldSkipDuplicate = review.Skipped;
                vm.Unreadable = dateUnreadable;
                // rows is non-empty past the check above, so Min and Max always have a value.
                vm.MinDate = rows.Min(r => r.AsOfDate);
                vm.MaxDate = rows.Max(r => r.AsOfDate);
                for (int i = 0; i < rows.Count && vm.Samples.Count < 6; i++)
                    vm.Samples.Add(new ImportPreviewVm.SampleRow
                    {
                        Date = rows[i].AsOfDate.ToString("MMM d, yyyy"),
                        Payee = "Balance",
                        Amount = rows[i].Balance,
                        IsDuplicate = review.IsDuplicate[i]
                    });
            }
            else if (targetType == "mileage")
            {
                // Mileage needs no account. Alongside the rows it returns tallies of Trip type
                // values that were left out and values that were counted as business.
                var (rows, dateUnreadable, tripTypesLeftOut, tripTypesCounted) = BuildMileageRows(staged, fieldMapping, dateFormat);
                if (rows.Count == 0)
                {
                    ErrorMessage = "No business mileage rows found — check the Date and Miles columns (and the Trip type filter).";
                    return RedirectToPage(new { stagingId, batchId });
                }
                vm.WouldAdd = rows.Count;
                vm.Unreadable = dateUnreadable;
                // Each trip is rounded to one decimal place, midpoints away from zero, before
                // summing. For example, 2.25 and 1.75 become 2.3 and 1.8, for a total of 4.1.
                vm.TotalMiles = rows.Sum(t => Math.Round(t.Miles, 1, MidpointRounding.AwayFromZero));
                var tripTypeNotBusiness = tripTypesLeftOut.Sum(kv => kv.Value);
                vm.NotBusinessSkipped = tripTypeNotBusiness;
                // TripTypeFiltered is true whenever any column is mapped to "Trip type", even when
                // no row was left out.
                vm.TripTypeFiltered = FindIdx(fieldMapping, "Trip type") >= 0;
                if (tripTypeNotBusiness > 0)
                    vm.TripTypeNotes.Add($"{tripTypeNotBusiness:N0} row{(tripTypeNotBusiness == 1 ? " wasn't" : "s weren't")} marked Business in the Trip type column, so {(tripTypeNotBusiness == 1 ? "it's" : "they're")} left out: {DescribeTripTypeValues(tripTypesLeftOut)}. If one of those values means business, change it to Business in the file and upload it again.");
                int tripTypeCountedAsBusiness = tripTypesCounted.Sum(kv => kv.Value);
                if (tripTypeCountedAsBusiness > 0)
                    vm.TripTypeNotes.Add($"{tripTypeCountedAsBusiness:N0} row{(tripTypeCountedAsBusiness == 1 ? " is" : "s are")} counted as business because the Trip type mentions business: {DescribeTripTypeValues(tripTypesCounted)}. If one of those isn't a business trip, change it to Personal in the file and upload it again.");
                vm.MinDate = rows.Min(t => t.Date);
                vm.MaxDate = rows.Max(t => t.Date);
                for (int i = 0; i < rows.Count && vm.Samples.Count < 6; i++)
                    vm.Samples.Add(new ImportPreviewVm.SampleRow
                    {
                        Date = rows[i].Date.ToString("MMM d, yyyy"),
                        Payee = string.IsNullOrWhiteSpace(rows[i].Purpose) ? rows[i].Start + " → " + rows[i].End : rows[i].Purpose,
                        Amount = rows[i].Miles
                    });
            }
            else if (targetType == "equity")
            {
                // Only "vests", in any case, selects the vest shape. Every other value, including
                // null, previews grants.
                if (string.Equals(equityShape, "vests", StringComparison.OrdinalIgnoreCase))
                {
                    var rows = EquityImportMapper.BuildVestRows(staged.Rows, fieldMapping, dateFormat, out var warnings, out var badRows);
                    if (rows.Count == 0)
                    {
                        ErrorMessage = "No vesting rows found — check the Ticker, Vest date, and Vested shares columns.";
                        return RedirectToPage(new { stagingId, batchId });
                    }
                    vm.WouldAdd = rows.Count;
                    vm.Unreadable = badRows;
                    vm.Warnings.AddRange(warnings);
                    vm.MinDate = rows.Min(r => r.VestDate);
                    vm.MaxDate = rows.Max(r => r.VestDate);
                    for (int i = 0; i < rows.Count && vm.Samples.Count < 6; i++)
                        vm.Samples.Add(new ImportPreviewVm.SampleRow
                        {
                            Date = rows[i].VestDate.ToString("MMM d, yyyy"),
                            Payee = rows[i].Ticker + " vest",
                            Amount = rows[i].Shares
                        });
                }
                else
                {
                    var due = EquityImportMapper.BuildGrants(staged.Rows, fieldMapping, dateFormat, out var warnings, out var badRows);
                    if (due.Count == 0)
                    {
                        ErrorMessage = "No grant rows found — check the Ticker and Total shares columns.";
                        return RedirectToPage(new { stagingId, batchId });
                    }
                    vm.WouldAdd = due.Count;
                    vm.Unreadable = badRows;
                    vm.Warnings.AddRange(warnings);
                    // Grants with no grant date are left out of the date range, and their samples
                    // show a dash. If none has a date, the range stays empty.
                    var withDates = due.Where(g => g.GrantDate != default).ToList();
                    if (withDates.Count > 0)
                    {
                        vm.MinDate = withDates.Min(g => g.GrantDate);
                        vm.MaxDate = withDates.Max(g => g.GrantDate);
                    }
                    for (int i = 0; i < due.Count && vm.Samples.Count < 6; i++)
                        vm.Samples.Add(new ImportPreviewVm.SampleRow
                        {
                            Date = due[i].GrantDate == default ? "—" : due[i].GrantDate.ToString("MMM d, yyyy"),
                            Payee = due[i].Ticker + " grant",
                            Amount = due[i].TotalShares
                        });
                }
            }
            else if (targetType == "holdings")
            {
                // account is non-null here, since holdings are neither mileage nor equity and
                // per-row routing applies only to transactions.
                var (rows, badRows, groupsLeftOut) = BuildHoldingRows(staged, fieldMapping, dateFormat);
                if (rows.Count == 0)
                {
                    ErrorMessage = badRows <= 0
                        ? "No holdings rows found — check the Symbol and Quantity columns."
                        : $"No holdings rows found — {badRows} row{(badRows == 1 ? "" : "s")} had a missing symbol or non-positive quantity.";
                    return RedirectToPage(new { stagingId, batchId });
                }
                vm.WouldAdd = rows.Count;
                vm.Unreadable = badRows;
                vm.Warnings.AddRange(groupsLeftOut);
                vm.MinDate = rows.Min(p => p.AsOfDate);
                vm.MaxDate = rows.Max(p => p.AsOfDate);
                // Each holding counts its market value. Without one it counts quantity times price
                // rounded to cents, but only for a positive price, so 10 shares at 12.345 give
                // 123.45.
                vm.NetAmount = rows.Sum(p => p.MarketValue ?? (p.Price.HasValue && p.Price.Value > 0 ? Math.Round(p.Quantity * p.Price.Value, 2) : 0));
                vm.Warnings.AddRange(HoldingsSnapshotWarnings(
                    _data.AssessHoldingsSnapshot(account!.AccountId, rows), true));
                for (int i = 0; i < rows.Count && vm.Samples.Count < 6; i++)
                {
                    var p = rows[i];
                    // The sample value uses any price that is present, unlike the net total, which
                    // counts only positive prices.
                    decimal val = p.MarketValue ?? (p.Price.HasValue ? Math.Round(p.Quantity * p.Price.Value, 2) : 0);
                    vm.Samples.Add(new ImportPreviewVm.SampleRow
                    {
                        Date = p.AsOfDate.ToString("MMM d, yyyy"),
                        Payee = string.IsNullOrWhiteSpace(p.Name) || p.Name == p.Symbol ? p.Symbol : p.Symbol + " · " + p.Name,
                        Amount = val
                    });
                }
            }
            else
            {
                // Any target type besides the five handled above is refused before a preview is
                // stored.
                ErrorMessage = "Unknown target type.";
                return RedirectToPage(new { stagingId, batchId });
            }
            // The encryption state is proven again before the preview is shown. If data turned out
            // to be locked, the user goes to the unlock page and no preview is stored.
            _data.ReproveEncryptionStateForImportPreview();
            if (_data.EncryptionLocked) return Redirect("/UnlockData");
            Preview = vm;
            return Page();
        }
        catch (OfxSourceBindingRegistryException existingBindings)
        {
            // Errors from the OFX binding registry are logged and their own message is shown back
            // on the mapping step.
            _log.LogWarning(existingBindings,
                "OFX source binding registry needs recovery before preview");
            ErrorMessage = existingBindings.Message;
            return RedirectToPage(new { stagingId, batchId });
        }
        catch (CrossSourceReviewLimitException tooMany)
        {
            // This catches the overlap bound when it is raised inside a helper rather than by the
            // count check above, and shows that exception's message.
            _log.LogWarning(tooMany, "Import preview overlap review exceeded its safe bound");
            ErrorMessage = tooMany.Message;
            return RedirectToPage(new { stagingId, batchId });
        }
        catch (DataEncryptionReadRefusedException locked)
        {
            // A refused read of encrypted data sends the user to unlock instead of showing an
            // error message.
            _log.LogWarning(locked,
                "Import preview refused unavailable financial data after the request gate");
            return Redirect("/UnlockData");
        }
        catch (IOException e) when (staged.HasLockedImportContract)
        {
            // The filter applies only under a locked contract. An IOException on any other file
            // falls through to the general handler below with its mapping advice.
            _log.LogWarning(e,
                "Locked OFX/QFX preview could not read an app-managed file");
            ErrorMessage = ErrorCopy.CouldntFinish("The preview",
                "This was only a preview, so nothing was imported and your staged OFX/QFX review was retained.",
                "Close any program using BrimeMex files, pause any folder sync, and retry this retained review. The OFX/QFX mapping and posted-date format remain locked.",
                true);
            return RedirectToPage(new { stagingId, batchId });
        }
        catch (Exception e)
        {
            // Any other failure is logged and reported as a preview that changed nothing, with
            // advice to adjust the mapping or date format.
            _log.LogWarning(e, "Import preview failed");
            ErrorMessage = ErrorCopy.CouldntFinish("The preview", "This was only a preview, so nothing was imported and your data is unchanged.", "Adjust the column mapping or date format above and run the preview again.", true);
            return RedirectToPage(new { stagingId, batchId });
        }
    }
}
