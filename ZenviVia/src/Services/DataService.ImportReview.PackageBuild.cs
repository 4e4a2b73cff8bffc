/*
 * Validates a staged import batch against the reviewer's per-source choices and turns them into an
 * ImportReviewPackage plan, returned with a preview token, the overlap requirements and the
 * candidate row identities. Source accounts are checked and hashed first. Each is then mapped to
 * an ignored, existing or to-be-created destination. Balances, readable transactions and
 * unreadable rows are turned into entity mutations, candidate rows, row decisions and warnings.
 * Candidates are compared against the ledger for exact duplicates and cross-source overlaps before
 * transaction mutations, receipt entities and account summaries are assembled. The `finalizing`
 * flag decides whether the package ID is newly generated or taken from the choices, and whether
 * overlap rows must carry an explicit keep or skip choice.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZenviVia.Services;

/// <summary>
/// Coordinator-only P1 import review contract family and its build/finalize guard.
/// A package is a sealed, idempotent plan; ledger mutation remains outside this guard.
/// </summary>
public partial class DataService
{
    /// <summary>
    /// Runs entirely in memory over the three inputs and the account and category catalogs it
    /// reloads; any failed check throws InvalidDataException before a package exists, so a caller
    /// never receives a partly built plan. The same `staged` and `choices` can be built once with
    /// `finalizing` false for a preview and again with it true. In that second pass
    /// `choices.PreviewId` becomes the package ID, so every operation ID derived from `idSource`
    /// comes out the same both times.
    /// </summary>
    private DataService.CoordinatorBuildResult BuildImportReviewPackageCore(StagedImportBatch staged,
                                          ImportReviewChoices choices,
                                          bool finalizing)
    {
        // ---- Shape, finite-set and foreign-input limits -----------------
        ValidateCoordinatorText(staged.NormalizationContractVersion, "normalization contract version", 128, false);
        // Both fingerprints must be hex strings of the SHA-256 hex length; they are copied into
        // the package and the staged one also seeds the receipt operation ID.
        RequireHex(staged.SourceFingerprint, Sha256HexLength, "source fingerprint");
        RequireHex(staged.StagedSourceFingerprint, Sha256HexLength, "staged-source fingerprint");
        // Ordinal comparison means a differently cased "Private-File" or "usd" is rejected, not
        // normalized.
        if (!string.Equals(staged.SourceKind, "private-file", StringComparison.Ordinal))
        {
            throw new InvalidDataException("P1 accepts only the private-file source kind.");
        }
        if (!string.Equals(staged.CurrencyCode, "USD", StringComparison.Ordinal))
        {
            throw new InvalidDataException("P1 accepts only normalized USD transaction amounts.");
        }

        // Each collection is copied to an array once so later passes, counts and the preview token
        // all see the same snapshot. A null collection throws here rather than being treated as
        // empty.
        var stagedSources = (staged.SourceAccounts
            ?? throw new InvalidDataException("The staged source-account inventory is missing.")).ToArray();
        var stagedBalances = (staged.Balances
            ?? throw new InvalidDataException("The staged balances are missing.")).ToArray();
        var stagedTransactions = (staged.Transactions
            ?? throw new InvalidDataException("The staged transactions are missing.")).ToArray();
        var stagedUnreadable = (staged.UnreadableRows
            ?? throw new InvalidDataException("The staged unreadable-row inventory is missing.")).ToArray();
        var sourceAccountChoices = (choices.SourceAccounts
            ?? throw new InvalidDataException("The source-account choices are missing.")).ToArray();
        var possibleOverlaps = (choices.PossibleOverlaps
            ?? throw new InvalidDataException("The possible-overlap choices are missing.")).ToArray();
        // Null entries are rejected up front so later loops can dereference every item without
        // checks.
        if (stagedSources.Any(static item => item is null)
            || stagedBalances.Any(static item => item is null)
            || stagedTransactions.Any(static item => item is null)
            || stagedUnreadable.Any(static item => item is null)
            || sourceAccountChoices.Any(static item => item is null)
            || possibleOverlaps.Any(static item => item is null))
        {
            throw new InvalidDataException("The staged import or its review choices contain an empty entry.");
        }
        // A batch without source accounts has nothing to route, even if it carries rows.
        if (stagedSources.Length == 0)
        {
            throw new InvalidDataException("The staged import contains no source accounts to review.");
        }
        // Balances, transactions and unreadable rows share one 10000-row budget, so for example
        // 6000 transactions plus 4001 balances fail even though neither count alone is large.
        // Overlap choices are capped at 200.
        if (stagedSources.Length > MaxStagedImportSourceAccounts
            || stagedBalances.Length + stagedTransactions.Length + stagedUnreadable.Length > 10000
            || sourceAccountChoices.Length > MaxStagedImportSourceAccounts
            || possibleOverlaps.Length > 200)
        {
            throw new InvalidDataException("The staged import exceeds the bounded P1 review limits.");
        }

        // These three maps are keyed by the raw staged reference. The hashed value in
        // sourceRefHashByRef is what appears in the package; raw references are used only for
        // lookups and for the returned candidate identities.
        var stagedByRef = new Dictionary<string, StagedImportSourceAccount>(StringComparer.Ordinal);
        var sourceRefHashByRef = new Dictionary<string, string>(StringComparer.Ordinal);
        var sourceDirectionByRef = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var account in stagedSources)
        {
            ValidateCoordinatorText(account.SourceAccountRef, "source-account reference",
                100, false);
            ValidateCoordinatorText(account.DisplayName, "source-account display name",
                100, false);
            // TryAdd fails on a repeated reference, so later lookups by reference are unambiguous.
            if (!stagedByRef.TryAdd(account.SourceAccountRef, account))
            {
                throw new InvalidDataException("The staged source-account references are not unique.");
            }
            ValidateStagedSourceBinding(account.Binding);
            // Unbound sources get a direction derived from the file fingerprint and their
            // reference. Bound sources hash only the binding ID, so the same binding yields the
            // same direction whichever file it arrives in.
            var direction = account.Binding is null
                ? PrivateImportSourceDirection(staged.SourceFingerprint, account.SourceAccountRef)
                : StableLowerHex("import-review-binding-direction-v1", account.Binding.BindingId);
            // A manual-content-identity source must have exactly one choice, and that choice must
            // be match-existing with a positive account ID. It may carry no binding and no staged
            // balances. The Where scan counts matches itself because duplicate choices are only
            // rejected later in the choice loop.
            if (account.UseManualContentIdentity)
            {
                var choice = sourceAccountChoices.Where(choice => choice.SourceAccountRef == account.SourceAccountRef).ToArray();
                if (account.Binding is not null || choice.Length != 1 || choice[0].InventoryAction != "match-existing"
                    || choice[0].ExistingAccountId is null or <= 0
                    || stagedBalances.Any(balance => balance.SourceAccountRef == account.SourceAccountRef))
                {
                    throw new InvalidDataException("Manual content identities require one existing transaction destination and no source binding.");
                }

                // For manual sources the direction is replaced by one derived from the chosen
                // existing account ID, so it no longer depends on the file fingerprint or the
                // reference.
                direction = ManualImportSourceDirection(choice[0].ExistingAccountId!.Value);
            }
            sourceDirectionByRef[account.SourceAccountRef] = direction;
            // The hashed reference mixes in the direction, so the same raw reference under a
            // different binding, file or manual destination gives a different package-facing
            // reference.
            sourceRefHashByRef[account.SourceAccountRef] = StableLowerHex(
                "import-review-source-account-v1", account.SourceAccountRef, direction);
        }

        // Indexes choices by raw reference; a second choice for the same reference throws.
        var reviewBySource = new Dictionary<string, ImportReviewSourceAccountChoice>(StringComparer.Ordinal);
        foreach (var choice in sourceAccountChoices)
        {
            ValidateCoordinatorText(choice.SourceAccountRef, "chosen source-account reference",
                100, false);
            if (!reviewBySource.TryAdd(choice.SourceAccountRef, choice))
            {
                throw new InvalidDataException("The import review contains more than one choice for a source account.");
            }
        }
        // Equal counts plus every choice key existing in the staged map means choices and staged
        // sources match one to one, with no missing or extra choice.
        if (reviewBySource.Count != stagedByRef.Count
            || reviewBySource.Keys.Any(sourceRef => !stagedByRef.ContainsKey(sourceRef)))
        {
            throw new InvalidDataException("The import review choices do not exactly cover the staged source accounts.");
        }

        // Destination IDs and names are re-selected immediately before build/finalize.
        var accounts = LoadAccountsFromFlatFile();
        // ToDictionary below would throw on a repeated ID; this check reports the catalog problem
        // with a specific message first.
        if (accounts.Select(account => account.AccountId).Distinct().Count() != accounts.Count)
        {
            throw new InvalidDataException("The account catalog contains duplicate account ids and cannot anchor an import review.");
        }
        var accountById = accounts.ToDictionary(account => account.AccountId);

        // A build generates a new package ID; finalization reuses the choices' preview ID.
        var idSource = finalizing ? choices.PreviewId : NewImportReviewPackageId();

        // destinationsByKey collects the package's destinations, and creatingSourceByDestination
        // enforces one source per destination key. packageDestinationBySource and
        // createdAccountIdBySource let later row loops find each non-ignored source's destination
        // and the account ID to stamp on its transactions.
        var destinationsByKey = new Dictionary<string, ImportReviewDestinationRef>(StringComparer.Ordinal);
        var creatingSourceByDestination = new Dictionary<string, string>(StringComparer.Ordinal);
        var packageDestinationBySource = new Dictionary<string, ImportReviewDestinationRef>(StringComparer.Ordinal);
        var createdAccountIdBySource = new Dictionary<string, int>(StringComparer.Ordinal);
        var entityMutations = new List<ImportReviewEntityMutation>();
        // Placeholder IDs for accounts that do not exist yet count down from -1 so they can never
        // collide with positive catalog IDs.
        int createdAccountOperationSeed = -1;
        var sourceSummaries = new List<ImportReviewSourceAccount>();
        // Sorting by ordinal reference fixes the order of summaries and of the negative
        // placeholder IDs. The same choices therefore give the same assignment on build and on
        // finalize.
        foreach (var source in stagedSources.OrderBy(static account => account.SourceAccountRef, StringComparer.Ordinal))
        {
            var choice = reviewBySource[source.SourceAccountRef];
            // An ignored source gets no destination entry, so its rows are later recorded as
            // ignored and its balances are dropped.
            if (choice.InventoryAction == "ignore")
            {
                if (choice.ExistingAccountId.HasValue || choice.NewAccount is not null)
                {
                    throw new InvalidDataException("An ignored source account cannot select a destination.");
                }
            }
            else if (choice.InventoryAction == "match-existing")
            {
                if (choice.NewAccount is not null)
                {
                    throw new InvalidDataException("An existing-account choice cannot also create an account.");
                }
                if (source.IdentityAmbiguous)
                {
                    throw new InvalidDataException("An ambiguous source account must be resolved before it can select a destination.");
                }
                // The `is not > 0` pattern rejects both a null ID and a zero or negative one
                // before the catalog lookup.
                if (choice.ExistingAccountId is not > 0
                    || !accountById.TryGetValue(choice.ExistingAccountId.Value, out var account))
                {
                    throw new InvalidDataException("A reviewed destination is not in the current account catalog.");
                }
                if (account.Closed)
                {
                    throw new InvalidDataException("P1 cannot route a staged import into a closed account.");
                }

                var destination = ImportReviewDestinationRef.Existing(account.AccountId, account.AccountName);
                // Destination keys are tracked across both existing and created destinations. Two
                // sources matched to the same existing account collide here and throw.
                if (!creatingSourceByDestination.TryAdd(destination.Key, source.SourceAccountRef))
                {
                    throw new InvalidDataException("P1 cannot route more than one source feed into the same destination account in one review.");
                }
                destinationsByKey.Add(destination.Key, destination);
                packageDestinationBySource.Add(source.SourceAccountRef, destination);
                createdAccountIdBySource.Add(source.SourceAccountRef, account.AccountId);
            }
            else if (choice.InventoryAction is "create-active" or "create-closed")
            {
                // Bound sources may only use match-existing; creating a new account for them is
                // refused.
                if (source.Binding is not null)
                {
                    throw new InvalidDataException("This reviewed source binding must target an existing canonical account.");
                }
                if (choice.ExistingAccountId.HasValue || choice.NewAccount is null)
                {
                    throw new InvalidDataException("A create-account choice must carry only its exact new-account fields.");
                }
                if (source.IdentityAmbiguous)
                {
                    throw new InvalidDataException("An ambiguous source account must be resolved before it can create a destination.");
                }
                ValidateNewAccountChoice(choice.NewAccount);
                // The operation ID hashes the package ID with the hashed source reference and
                // keeps only the leading CalendarUidSecretBytes characters. It serves as both the
                // new account's entity key and its destination key material.
                var operationId = StableLowerHex("import-review-account-v1", idSource,
                    sourceRefHashByRef[source.SourceAccountRef])[..CalendarUidSecretBytes];
                var destination = ImportReviewDestinationRef.Create(operationId, choice.NewAccount.AccountName);
                if (!creatingSourceByDestination.TryAdd(destination.Key, source.SourceAccountRef))
                {
                    throw new InvalidDataException("A reviewed create-account destination is repeated.");
                }
                destinationsByKey.Add(destination.Key, destination);
                packageDestinationBySource.Add(source.SourceAccountRef, destination);
                // The post-decrement gives the first created source -1 and the second -2.
                // Transactions for those sources carry that negative ID until the account is
                // actually created.
                createdAccountIdBySource.Add(source.SourceAccountRef, createdAccountOperationSeed--);
                // Field values are plain strings; Closed becomes "true" or "false" from the chosen
                // action, and fields are listed in name order.
                entityMutations.Add(new ImportReviewEntityMutation
                {
                    OperationId = operationId,
                    EntityClass = "account",
                    Action = "create",
                    EntityKey = operationId,
                    DestinationKey = destination.Key,
                    Fields =
                    [
                        new ImportReviewMutationField { Name = "AccountName", Value = choice.NewAccount.AccountName },
                        new ImportReviewMutationField { Name = "AccountSubtype", Value = choice.NewAccount.AccountSubtype },
                        new ImportReviewMutationField { Name = "AccountType", Value = choice.NewAccount.AccountType },
                        new ImportReviewMutationField { Name = "Closed", Value = (choice.InventoryAction == "create-closed").ToString().ToLowerInvariant() },
                        new ImportReviewMutationField { Name = "Institution", Value = choice.NewAccount.Institution },
                        new ImportReviewMutationField { Name = "Notes", Value = choice.NewAccount.Notes },
                        new ImportReviewMutationField { Name = "Owner", Value = choice.NewAccount.Owner }
                    ]
                });
            }
            else
            {
                throw new InvalidDataException("The import review contains an unsupported source-account inventory action.");
            }

            // Ignored sources have no destination, so their summary carries an empty destination
            // key instead of null.
            var destinationKey = packageDestinationBySource.TryGetValue(source.SourceAccountRef, out var destinationRef)
                ? destinationRef.Key : string.Empty;
            sourceSummaries.Add(new ImportReviewSourceAccount
            {
                SourceAccountRef = sourceRefHashByRef[source.SourceAccountRef],
                DisplayName = source.DisplayName,
                BindingId = choice.InventoryAction == "ignore" ? null : source.Binding?.BindingId,
                IdentityAmbiguous = source.IdentityAmbiguous,
                InventoryAction = choice.InventoryAction,
                DestinationKey = destinationKey
            });
            // A bound, non-ignored source also yields an upsert keyed by its binding ID, pointing
            // at the destination chosen above.
            if (source.Binding is not null && choice.InventoryAction != "ignore")
            {
                entityMutations.Add(new ImportReviewEntityMutation
                {
                    OperationId = source.Binding.BindingId,
                    EntityClass = "binding",
                    Action = "upsert",
                    EntityKey = source.Binding.BindingId,
                    DestinationKey = destinationKey,
                    Fields =
                    [
                        new ImportReviewMutationField { Name = "InstitutionKey", Value = source.Binding.InstitutionKey },
                        new ImportReviewMutationField { Name = "SourceAccountKey", Value = source.Binding.SourceAccountKey }
                    ]
                });
            }
        }

        // Transactions and unreadable rows share seenTransactions, so one source row key cannot
        // appear as both a readable and an unreadable row.
        var seenBalances = new HashSet<(string SourceAccountRef, string SourceBalanceKey)>();
        var seenTransactions = new HashSet<(string SourceAccountRef, string SourceRowKey)>();
        var candidates = new List<CoordinatorCandidateRow>();
        var rowDecisions = new List<ImportReviewRowDecision>();
        var warnings = new List<ImportReviewWarning>();
        // Categories with non-positive IDs are dropped. Any ID or name, compared
        // case-insensitively, that occurs more than once is left out of the lookups, so an
        // ambiguous category can never be resolved.
        var categories = LoadCategoriesFromFlatFile()
            .Where(static category => category.CategoryId > 0)
            .ToArray();
        var categoryById = categories.GroupBy(static category => category.CategoryId)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single());
        var categoryByName = categories.GroupBy(static category => category.Name, StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single(), StringComparer.OrdinalIgnoreCase);
        // The rule engine only sees category IDs that survived the uniqueness filter.
        var ruleEngine = BuildCategoryRuleEngine(categoryById.Keys.ToHashSet());
        // Both source labels are derived from the package ID, so every row written by this package
        // carries the same Source value.
        var reviewedBalanceSource = ImportReviewBalanceSource(idSource);
        var reviewedTransactionSource = ImportReviewLedgerSource(idSource);
        foreach (var balance in stagedBalances.OrderBy(static balance => balance.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(static balance => balance.SourceBalanceKey, StringComparer.Ordinal))
        {
            RequireStagedSource(stagedByRef, balance.SourceAccountRef);
            ValidateStagedBalance(balance);
            // Balance keys only need to be unique within one source account; the same key under
            // two sources is allowed.
            if (!seenBalances.Add((balance.SourceAccountRef, balance.SourceBalanceKey)))
            {
                throw new InvalidDataException("The staged import repeats a balance key within one source account.");
            }
            // Validation and duplicate checks run before this skip, so an ignored source's
            // balances must still be well formed even though they produce nothing.
            if (reviewBySource[balance.SourceAccountRef].InventoryAction == "ignore")
            {
                continue;
            }
            var destination = packageDestinationBySource[balance.SourceAccountRef];
            // The balance operation ID hashes the package ID, the hashed source reference and the
            // balance key, so it stays stable for the same package and input.
            var operationId = StableLowerHex("import-review-balance-v1", idSource,
                sourceRefHashByRef[balance.SourceAccountRef], balance.SourceBalanceKey)[..CalendarUidSecretBytes];
            // Amounts use the invariant "0.00" format, so 1234.5 becomes "1234.50", and dates use
            // yyyy-MM-dd. Missing loan or vested amounts become empty strings, not null.
            entityMutations.Add(new ImportReviewEntityMutation
            {
                OperationId = operationId,
                EntityClass = "balance",
                Action = "append",
                EntityKey = operationId,
                DestinationKey = destination.Key,
                Fields =
                [
                    new ImportReviewMutationField { Name = "AsOfDate", Value = balance.AsOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                    new ImportReviewMutationField { Name = "Balance", Value = balance.Balance.ToString("0.00", CultureInfo.InvariantCulture) },
                    new ImportReviewMutationField { Name = "LoanOutstanding", Value = balance.LoanOutstanding?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty },
                    new ImportReviewMutationField { Name = "Notes", Value = balance.Notes },
                    new ImportReviewMutationField { Name = "Source", Value = reviewedBalanceSource },
                    new ImportReviewMutationField { Name = "VestedBalance", Value = balance.VestedBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty }
                ]
            });
        }

        // Counts how often each natural-hash digest has been seen among manual-identity rows
        // across the whole batch, giving repeated identical rows distinct ordinals.
        var duplicateReceiptEvidenceHints = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var stagedTransaction in stagedTransactions.OrderBy(static transaction => transaction.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(static transaction => transaction.SourceRowKey, StringComparer.Ordinal))
        {
            RequireStagedSource(stagedByRef, stagedTransaction.SourceAccountRef);
            ValidateStagedTransaction(stagedTransaction);
            if (!seenTransactions.Add((stagedTransaction.SourceAccountRef, stagedTransaction.SourceRowKey)))
            {
                throw new InvalidDataException("The staged import repeats a source row key within one source account.");
            }

            // The row identity is built from the staged source, its direction and the row key, so
            // a change of direction or binding changes every identity of that source.
            var identity = CoordinatorSourceRowIdentity(stagedByRef[stagedTransaction.SourceAccountRef],
                sourceDirectionByRef[stagedTransaction.SourceAccountRef], stagedTransaction.SourceRowKey);
            var sourceRef = sourceRefHashByRef[stagedTransaction.SourceAccountRef];
            var choice = reviewBySource[stagedTransaction.SourceAccountRef];
            // Rows of ignored sources still get a decision with an identity, but never a candidate
            // or mutation.
            if (choice.InventoryAction == "ignore")
            {
                rowDecisions.Add(new ImportReviewRowDecision
                {
                    SourceRowIdentity = identity,
                    SourceAccountRef = sourceRef,
                    Decision = "ignored"
                });
                continue;
            }
            var destination = packageDestinationBySource[stagedTransaction.SourceAccountRef];
            // AccountId is either a catalog ID or a negative placeholder from the source loop, and
            // AccountName is the destination's display name, which for new accounts is the chosen
            // name.
            var transaction = new LedgerTransaction
            {
                Date = stagedTransaction.Date,
                AccountId = createdAccountIdBySource[stagedTransaction.SourceAccountRef],
                AccountName = destination.DisplayName,
                Amount = stagedTransaction.Amount,
                Description = stagedTransaction.Description,
                Payee = stagedTransaction.Payee,
                Source = reviewedTransactionSource,
                Notes = stagedTransaction.Notes,
                SourceRowIdentity = identity
            };
            // For manual-content sources the staged identity is replaced. Two rows with the same
            // natural digest get ordinals 1 and 2 and so different identities. Because rows are
            // sorted by reference and row key, the same input yields the same ordinals.
            if (stagedByRef[stagedTransaction.SourceAccountRef].UseManualContentIdentity)
            {
                var digest = TransactionNaturalHashBase(transaction);
                var ordinal = duplicateReceiptEvidenceHints.GetValueOrDefault(digest) + 1;
                duplicateReceiptEvidenceHints[digest] = ordinal;
                transaction.SourceRowIdentity = ManualImportRowIdentity(transaction, ordinal);
            }
            // Categorization runs on the built transaction after its identity is final; its
            // source-category details travel alongside in the candidate row.
            var category = MaterializeReviewedCategorization(stagedTransaction, transaction, ruleEngine,
                categoryById, categoryByName, stagedSources);
            candidates.Add(new CoordinatorCandidateRow(stagedTransaction.SourceAccountRef, stagedTransaction.SourceRowKey,
                sourceRef, destination.Key, transaction, category.SourceCategory,
                category.SourceCategoryResolution, category.ResolvedCategoryName,
                category.TransferAttentionCode));
        }

        // Unreadable rows produce an "unreadable" decision and an attention warning whose code
        // appends the validated reason code, but they never produce a mutation.
        foreach (var unreadable in stagedUnreadable.OrderBy(static row => row.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(static row => row.SourceRowKey, StringComparer.Ordinal))
        {
            RequireStagedSource(stagedByRef, unreadable.SourceAccountRef);
            RequireLowerHex(unreadable.SourceRowKey, Sha256HexLength, "unreadable source row key");
            ValidateReasonCode(unreadable.ReasonCode);
            if (!seenTransactions.Add((unreadable.SourceAccountRef, unreadable.SourceRowKey)))
            {
                throw new InvalidDataException("The staged import repeats a source row key within one source account.");
            }
            var identity = CoordinatorSourceRowIdentity(stagedByRef[unreadable.SourceAccountRef],
                sourceDirectionByRef[unreadable.SourceAccountRef], unreadable.SourceRowKey);
            var sourceRef = sourceRefHashByRef[unreadable.SourceAccountRef];
            // The warning's destination key is empty for ignored sources; otherwise it points at
            // the destination the row would have gone to.
            var destinationKey = reviewBySource[unreadable.SourceAccountRef].InventoryAction == "ignore"
                ? string.Empty
                : packageDestinationBySource[unreadable.SourceAccountRef].Key;
            rowDecisions.Add(new ImportReviewRowDecision
            {
                SourceRowIdentity = identity,
                SourceAccountRef = sourceRef,
                Decision = "unreadable"
            });
            warnings.Add(new ImportReviewWarning
            {
                Code = "unreadable-row-" + unreadable.ReasonCode,
                Severity = "attention",
                SourceAccountRef = sourceRef,
                DestinationKey = destinationKey,
                Message = "A staged row could not be normalized and will not be written."
            });
        }

        // Overlap choices are indexed by raw reference and row key, the same pair each candidate
        // carries, so they can be looked up per candidate below.
        var overlapByRow = new Dictionary<(string SourceAccountRef, string SourceRowKey), ImportReviewOverlapChoice>();
        foreach (var choice in possibleOverlaps)
        {
            RequireStagedSource(stagedByRef, choice.SourceAccountRef);
            RequireLowerHex(choice.SourceRowKey, Sha256HexLength, "overlap source row key");
            // Only the two explicit decision values are accepted; anything else, including an
            // empty value, throws.
            if (choice.Decision is not ("possible-overlap-accepted" or "possible-overlap-rejected"))
            {
                throw new InvalidDataException("A possible-overlap choice must explicitly keep or skip its row.");
            }
            if (!overlapByRow.TryAdd((choice.SourceAccountRef, choice.SourceRowKey), choice))
            {
                throw new InvalidDataException("The import review repeats a possible-overlap choice.");
            }
        }

        var mutations = new List<ImportReviewTransactionMutation>();
        // The preview arrays are indexed by position in `candidates`, so candidates must not be
        // reordered or filtered between this call and the loop.
        var appendReview = PreviewLedgerAppendForReview(candidates.Select(static row => row.Ledger).ToArray());
        var overlapRequirements = new List<ImportReviewOverlapRequirement>();
        var overlapChoicesUsed = new HashSet<(string SourceAccountRef, string SourceRowKey)>();
        for (var index = 0; index < candidates.Count; index++)
        {
            var candidate = candidates[index];
            string decision;
            // An exact duplicate takes precedence over an overlap check: it gets no overlap
            // requirement and no warning, and is not written.
            if (appendReview.IsExactDuplicate[index])
            {
                decision = "exact-duplicate";
            }
            else if (appendReview.PossibleCrossSourceMatches[index].Length != 0)
            {
                var rowKey = (candidate.StagedSourceAccountRef, candidate.SourceRowKey);
                overlapRequirements.Add(BuildOverlapRequirement(candidate, appendReview.PossibleCrossSourceMatches[index]));
                // On finalize, an overlap row without a choice throws InvalidOperationException,
                // unlike the InvalidDataException used for malformed input elsewhere here.
                if (finalizing)
                {
                    if (!overlapByRow.TryGetValue(rowKey, out var choice))
                    {
                        throw new InvalidOperationException("A possible cross-source overlap must be explicitly kept or skipped before the review package can be saved.");
                    }
                    overlapChoicesUsed.Add(rowKey);
                    decision = choice.Decision;
                }
                else
                {
                    // A non-finalizing build treats every overlap as skipped, so the preview
                    // writes none of them, while overlapRequirements still lists them for the
                    // reviewer.
                    decision = "possible-overlap-rejected";
                }
                // Each overlap row adds one warning, coded as kept or skipped according to the
                // decision that applies.
                warnings.Add(new ImportReviewWarning
                {
                    Code = decision == "possible-overlap-accepted" ? "possible-overlap-kept" : "possible-overlap-skipped",
                    Severity = "attention",
                    SourceAccountRef = candidate.PackageSourceAccountRef,
                    DestinationKey = candidate.DestinationKey,
                    Message = "A nearby same-money row from another source was reviewed explicitly."
                });
            }
            else
            {
                decision = "accept";
            }

            // Only accepted rows and kept overlaps get an operation ID and a mutation. Exact
            // duplicates and skipped overlaps keep an empty operation ID in their decision.
            var receivesMutation = decision is "accept" or "possible-overlap-accepted";
            var transactionOperationId = receivesMutation
                ? StableLowerHex("import-review-transaction-v1", idSource,
                    candidate.Ledger.SourceRowIdentity)[..CalendarUidSecretBytes]
                : string.Empty;
            rowDecisions.Add(new ImportReviewRowDecision
            {
                SourceRowIdentity = candidate.Ledger.SourceRowIdentity,
                SourceAccountRef = candidate.PackageSourceAccountRef,
                Decision = decision,
                TransactionOperationId = transactionOperationId
            });
            if (receivesMutation)
            {
                mutations.Add(new ImportReviewTransactionMutation
                {
                    OperationId = transactionOperationId,
                    SourceAccountRef = candidate.PackageSourceAccountRef,
                    DestinationKey = candidate.DestinationKey,
                    Date = candidate.Ledger.Date,
                    Amount = candidate.Ledger.Amount,
                    Description = candidate.Ledger.Description,
                    Payee = candidate.Ledger.Payee,
                    CategoryId = candidate.Ledger.CategoryId,
                    Subcategory = candidate.Ledger.Subcategory,
                    Tags = candidate.Ledger.Tags,
                    TransferGroupId = candidate.Ledger.TransferGroupId,
                    Source = candidate.Ledger.Source,
                    Notes = candidate.Ledger.Notes,
                    ExcludedFromBudget = candidate.Ledger.ExcludedFromBudget,
                    CategorySource = candidate.Ledger.CategorySource,
                    SourceCategory = candidate.SourceCategory,
                    SourceCategoryResolution = candidate.SourceCategoryResolution,
                    ResolvedCategoryName = candidate.ResolvedCategoryName,
                    TransferAttentionCode = candidate.TransferAttentionCode,
                    SourceRowIdentity = candidate.Ledger.SourceRowIdentity
                });
            }
        }
        // Each choice must have been used by a current overlap row. A choice for a row that now
        // reads as an exact duplicate, as a plain accept, or that no longer exists makes the
        // counts differ and throws.
        if (finalizing && overlapChoicesUsed.Count != overlapByRow.Count)
        {
            throw new InvalidDataException("A possible-overlap choice does not describe a current cross-source overlap.");
        }

        // Decisions and mutations are sorted by hashed reference and identity, not staged order,
        // so the package layout does not depend on the input sequence.
        rowDecisions = rowDecisions
            .OrderBy(static decision => decision.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(static decision => decision.SourceRowIdentity, StringComparer.Ordinal)
            .ToList();
        mutations = mutations.OrderBy(static mutation => mutation.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(static mutation => mutation.SourceRowIdentity, StringComparer.Ordinal)
            .ToList();
        // Transfer pairing runs on the already sorted mutation list and receives the package ID
        // and source summaries.
        PairReviewedSameBatchTransfers(idSource, mutations, sourceSummaries);
        // Summaries are built after pairing so they reflect the final mutation list.
        var accountSummaries = sourceSummaries
            .Select(source => BuildCoordinatorSummary(source, rowDecisions, mutations))
            .ToList();
        // Each entity mutation expects exactly one write under its own operation ID.
        var receiptEntities = entityMutations.Select(static mutation => new ImportReviewReceiptEntityPlan
        {
            OperationId = mutation.OperationId,
            EntityClass = mutation.EntityClass,
            EntityKey = mutation.EntityKey,
            DestinationKey = mutation.DestinationKey,
            ExpectedWriteCount = 1
        }).ToList();
        // When a class has no mutations, a zero entry is added for it, so account, binding,
        // balance and transaction each appear in every receipt plan.
        if (!entityMutations.Any(static mutation => mutation.EntityClass == "account"))
        {
            receiptEntities.Add(ZeroReceiptEntity("account"));
        }
        if (!entityMutations.Any(static mutation => mutation.EntityClass == "binding"))
        {
            receiptEntities.Add(ZeroReceiptEntity("binding"));
        }
        if (!entityMutations.Any(static mutation => mutation.EntityClass == "balance"))
        {
            receiptEntities.Add(ZeroReceiptEntity("balance"));
        }
        if (mutations.Count == 0)
        {
            receiptEntities.Add(ZeroReceiptEntity("transaction"));
        }
        else
        {
            // Transaction receipt entities use the row identity as the entity key, not the
            // operation ID.
            receiptEntities.AddRange(mutations.Select(static mutation => new ImportReviewReceiptEntityPlan
            {
                OperationId = mutation.OperationId,
                EntityClass = "transaction",
                EntityKey = mutation.SourceRowIdentity,
                DestinationKey = mutation.DestinationKey,
                ExpectedWriteCount = 1
            }));
        }

        // Ticks are cut to whole seconds, so 12:00:00.7 UTC becomes 12:00:00 UTC, and the kind
        // stays Utc.
        var createdAt = DateTime.UtcNow;
        createdAt = new DateTime(createdAt.Ticks - (createdAt.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        // Destinations, entity mutations and warnings are sorted by ordinal key here. Source
        // summaries keep the sorted order of the source loop.
        var package = new ImportReviewPackage
        {
            PackageId = idSource,
            SchemaVersion = 2,
            CreatedAtUtc = createdAt,
            SourceFingerprint = staged.SourceFingerprint,
            StagedSourceFingerprint = staged.StagedSourceFingerprint,
            NormalizationContractVersion = staged.NormalizationContractVersion,
            SourceKind = staged.SourceKind,
            CurrencyCode = staged.CurrencyCode,
            SourceAccounts = sourceSummaries,
            Destinations = destinationsByKey.Values.OrderBy(static destination => destination.Key, StringComparer.Ordinal).ToList(),
            RowDecisions = rowDecisions,
            TransactionMutations = mutations,
            EntityMutations = entityMutations.OrderBy(static mutation => mutation.OperationId, StringComparer.Ordinal).ToList(),
            AccountSummaries = accountSummaries,
            Warnings = warnings.OrderBy(static warning => warning.SourceAccountRef, StringComparer.Ordinal)
                .ThenBy(static warning => warning.Code, StringComparer.Ordinal).ToList(),
            ReceiptPlan = new ImportReviewReceiptPlan
            {
                OperationId = StableLowerHex("import-review-receipt-v1", idSource,
                    staged.StagedSourceFingerprint)[..CalendarUidSecretBytes],
                Entities = receiptEntities
            }
        };
        package.Revisions = CaptureImportReviewRevisionSnapshot(package.Destinations);
        // The token is computed over the inputs, derived summaries, candidates, duplicate flags,
        // overlap requirements and the revision snapshot, so a change in any of them gives a
        // different token.
        var previewToken = ComputeCoordinatorPreviewToken(idSource, staged, sourceAccountChoices,
            stagedBalances, stagedTransactions, stagedUnreadable, sourceSummaries, candidates,
            appendReview.IsExactDuplicate, overlapRequirements, package.Revisions);
        // The candidate list pairs each raw staged reference and row key with its final identity,
        // including identities rewritten for manual-content sources.
        return new CoordinatorBuildResult(package, previewToken, overlapRequirements,
            candidates.Select(static candidate => new ImportReviewCandidateIdentity
            {
                SourceAccountRef = candidate.StagedSourceAccountRef,
                SourceRowKey = candidate.SourceRowKey,
                SourceRowIdentity = candidate.Ledger.SourceRowIdentity
            }).ToList());
    }
}
