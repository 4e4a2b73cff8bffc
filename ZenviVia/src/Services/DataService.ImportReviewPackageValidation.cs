/*
 * Checks a persisted import review package field by field and throws InvalidDataException at the
 * first inconsistency, so nothing is applied from a package that fails. The checks run in a fixed
 * order: header, revision tokens, destinations, source accounts, transaction mutations, entity
 * mutations, row decisions, summaries, warnings and the receipt plan. Each stage builds key sets
 * and dictionaries that later stages use to resolve cross-references, so reordering stages can
 * turn a clear rejection into a dictionary or null exception. ValidateImportReviewPackageSafely
 * wraps the whole pass and turns the common runtime exceptions that malformed values raise into
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Konscious.Security.Cryptography;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Returns normally only if every check passes; the first failing check throws
        /// InvalidDataException and the later checks never run.
        /// </summary>
        private static void ValidateImportReviewPackage(ImportReviewPackage package)
        {
            ValidatePackageId(package.PackageId);
            // Only schema versions 1 and 2 pass, so 0 or 3 is rejected; the version also decides
            // how category evidence and transfer pairs are checked further down.
            if (package.SchemaVersion < 1 || package.SchemaVersion > 2)
                throw new InvalidDataException(string.Format(
                    CultureInfo.InvariantCulture,
                    "Import review package schema {0} is unsupported.",
                    package.SchemaVersion));
            // DateTime.MinValue counts as unset, and a value whose Kind is Local or Unspecified
            // fails even if its clock time is correct.
            if (package.CreatedAtUtc == DateTime.MinValue || package.CreatedAtUtc.Kind != DateTimeKind.Utc)
                throw new InvalidDataException("An import review package must carry its UTC creation time.");

            // Both fingerprints must be hex strings of the SHA-256 hex length that RequireHex
            // enforces.
            RequireHex(package.SourceFingerprint, Sha256HexLength, "source fingerprint");
            RequireHex(package.StagedSourceFingerprint, Sha256HexLength, "staged-source fingerprint");
            RequireNotBlank(package.NormalizationContractVersion, "normalization contract version");
            // Ordinal comparison makes the match case-sensitive, so "Private-File" is rejected.
            if (!string.Equals(package.SourceKind, "private-file", StringComparison.Ordinal))
                throw new InvalidDataException("Import review package schema v1 accepts only private-file sources.");
            if (!string.Equals(package.CurrencyCode, "USD", StringComparison.Ordinal))
                throw new InvalidDataException("Import review package schema v1 accepts only normalized USD amounts.");

            if (package.Revisions == null)
                throw new InvalidDataException("The import review revision snapshot is missing.");
            RequireHex(package.Revisions.LedgerRevisionToken, Sha256HexLength, "ledger revision token");
            RequireHex(package.Revisions.AccountCatalogRevisionToken, Sha256HexLength, "account-catalog revision token");
            RequireHex(package.Revisions.ImportDependenciesRevisionToken, Sha256HexLength, "import-dependencies revision token");

            // Destinations are checked for null entries before ValidateDestinations, because the
            // key sets built next read each destination's Key.
            var destinations = package.Destinations ?? throw new InvalidDataException("The import review destinations are missing.");
            if (destinations.Any(destination => destination == null))
                throw new InvalidDataException("The import review contains an empty destination.");
            ValidateDestinations(destinations);
            // These ToHashSet and ToDictionary calls come after ValidateDestinations has rejected
            // duplicate keys, so ToDictionary cannot throw on a repeated key.
            var destinationKeys = destinations.Select(destination => destination.Key).ToHashSet(StringComparer.Ordinal);
            var destinationByKey = destinations.ToDictionary(destination => destination.Key, StringComparer.Ordinal);
            var targetRevisions = package.Revisions.Targets ?? throw new InvalidDataException("The import review target revisions are missing.");
            // Equal counts, distinct keys and membership in the destination set together force a
            // one-to-one cover: with destinations A and B, targets [A, A] fail the distinct check
            // and [A, C] fail the membership check.
            if (targetRevisions.Any(target => target == null) ||
                targetRevisions.Count != destinations.Count ||
                targetRevisions.Select(target => target.DestinationKey).Distinct(StringComparer.Ordinal).Count() != targetRevisions.Count ||
                targetRevisions.Any(target => !destinationKeys.Contains(target.DestinationKey) || !IsHex(target.RevisionToken, Sha256HexLength)))
                throw new InvalidDataException("The import review target revisions do not exactly cover its destinations.");

            var accounts = package.SourceAccounts ?? throw new InvalidDataException("The import review source-account inventory is missing.");
            if (accounts.Any(account => account == null))
                throw new InvalidDataException("The import review contains an empty source-account entry.");
            // Duplicates are rejected before the ToDictionary below, which would otherwise throw
            // ArgumentException on a repeated reference.
            if (accounts.Select(account => account.SourceAccountRef).Distinct(StringComparer.Ordinal).Count() != accounts.Count)
                throw new InvalidDataException("The import review source-account identities are not unique.");
            var accountRefs = accounts.Select(account => account.SourceAccountRef).ToHashSet(StringComparer.Ordinal);
            var accountByRef = accounts.ToDictionary(account => account.SourceAccountRef, StringComparer.Ordinal);
            foreach (var account in accounts)
            {
                RequireNotBlank(account.SourceAccountRef, "source-account identity");
                // BindingId is optional; when present it must be lowercase hex sized by
                // CalendarUidSecretBytes, because it must later equal a binding mutation's
                // operation id.
                if (!string.IsNullOrEmpty(account.BindingId))
                    RequireLowerHex(account.BindingId, CalendarUidSecretBytes, "source-account binding id");
                if (!KnownInventoryAction(account.InventoryAction))
                    throw new InvalidDataException("The import review contains an unknown inventory action.");
                // An account that is ambiguous or ignored must leave DestinationKey empty; any
                // other account must name a known destination. A null DestinationKey throws
                // NullReferenceException, which the safe wrapper converts.
                if (account.IdentityAmbiguous)
                {
                    if (account.DestinationKey.Length != 0)
                        throw new InvalidDataException("An ambiguous source account cannot silently select a destination.");
                }
                else if (account.InventoryAction == "ignore")
                {
                    if (account.DestinationKey.Length != 0)
                        throw new InvalidDataException("An ignored source account cannot select a destination.");
                }
                else if (!destinationKeys.Contains(account.DestinationKey))
                {
                    throw new InvalidDataException("A source-account decision points to an unknown destination.");
                }

                // After the checks above, a non-empty key is always a known destination, so the
                // indexer below cannot miss.
                if (account.DestinationKey.Length > 0)
                {
                    var destination = destinationByKey[account.DestinationKey];
                    // The action must agree with the destination kind: match-existing needs an
                    // existing-account destination, and create-active or create-closed needs a
                    // create-account one. Other actions are not constrained here.
                    if (account.InventoryAction == "match-existing" && destination.Kind != "existing-account")
                        throw new InvalidDataException("A match-existing inventory action must point to an existing account.");
                    if ((account.InventoryAction == "create-active" || account.InventoryAction == "create-closed") &&
                        destination.Kind != "create-account")
                        throw new InvalidDataException("A create inventory action must point to a stable account-creation reference.");
                }

                ValidateFields(account.MetadataDecisions, "source-account metadata decisions");
            }

            var transactions = package.TransactionMutations ?? throw new InvalidDataException("The import review transaction mutations are missing.");
            if (transactions.Any(mutation => mutation == null))
                throw new InvalidDataException("The import review contains an empty transaction mutation.");
            // Uniqueness is checked here so that the ToDictionary over operation ids in the
            // row-decision stage cannot throw.
            if (transactions.Select(mutation => mutation.OperationId).Distinct(StringComparer.Ordinal).Count() != transactions.Count)
                throw new InvalidDataException("The import review transaction operation ids are not unique.");
            foreach (var mutation in transactions)
            {
                RequireLowerHex(mutation.OperationId, CalendarUidSecretBytes, "transaction operation id");
                if (!accountRefs.Contains(mutation.SourceAccountRef))
                    throw new InvalidDataException("A transaction mutation points to an unknown source account.");
                if (!destinationKeys.Contains(mutation.DestinationKey))
                    throw new InvalidDataException("A transaction mutation points to an unknown destination.");
                var sourceAccount = accountByRef[mutation.SourceAccountRef];
                // A mutation must follow its source account's reviewed decision, so an ambiguous
                // or ignored account may not receive transactions, and the destinations must match
                // exactly.
                if (sourceAccount.IdentityAmbiguous ||
                    sourceAccount.InventoryAction == "ignore" ||
                    !string.Equals(sourceAccount.DestinationKey, mutation.DestinationKey, StringComparison.Ordinal))
                    throw new InvalidDataException("A transaction mutation does not match its reviewed source-account destination decision.");
                // Dates must be date-only values of Kind Unspecified, so a Local or Utc value, or
                // any nonzero time of day, is rejected.
                if (mutation.Date == DateTime.MinValue || mutation.Date.Kind != DateTimeKind.Unspecified || mutation.Date.TimeOfDay != TimeSpan.Zero)
                    throw new InvalidDataException("A transaction mutation must use a normalized date without a local time or offset.");
                // Rounding to two places changes any value with finer precision: 12.345 rounds to
                // 12.34 and fails, while 12.30 equals 12.3 as a decimal and passes.
                if (decimal.Round(mutation.Amount, 2) != mutation.Amount)
                    throw new InvalidDataException("A transaction mutation amount must be exact to cents.");
                ValidateImportReviewAmount(mutation.Amount, "transaction mutation amount");
                // Each mutation's Source must equal the value derived from this package's id,
                // which ties the mutation to this package.
                if (!string.Equals(mutation.Source, ImportReviewLedgerSource(package.PackageId), StringComparison.Ordinal))
                    throw new InvalidDataException("A transaction mutation must use the package-unique import review source.");
                if (!IsCanonicalSourceRowIdentity(mutation.SourceRowIdentity))
                    throw new InvalidDataException("A transaction mutation does not use a canonical bounded source-row identity.");
                // A mutation with no CategoryId must carry an empty CategorySource; a null
                // CategorySource throws NullReferenceException and is converted by the safe
                // wrapper.
                if (!mutation.CategoryId.HasValue && mutation.CategorySource.Length != 0)
                    throw new InvalidDataException("An uncategorized transaction cannot claim category provenance.");
                ValidateImportReviewCategoryEvidence(mutation, accountByRef, package.SchemaVersion);
            }
            // Transfer pairs are checked only after every transaction mutation has passed its own
            // checks, using the same account map and schema version.
            ValidateImportReviewTransferPairs(
                package.PackageId,
                transactions,
                accountByRef,
                package.SchemaVersion);

            var entities = package.EntityMutations ?? throw new InvalidDataException("The import review entity mutations are missing.");
            if (entities.Any(mutation => mutation == null))
                throw new InvalidDataException("The import review contains an empty entity mutation.");
            // Operation ids must be unique across both lists together: an entity id that equals a
            // transaction id fails even when each list is unique on its own.
            if (entities.Select(mutation => mutation.OperationId).Concat(
                        transactions.Select(mutation => mutation.OperationId)).Distinct(StringComparer.Ordinal).Count() !=
                entities.Count + transactions.Count)
                throw new InvalidDataException("The import review operation ids are not unique across its mutation plan.");
            foreach (var mutation in entities)
            {
                RequireLowerHex(mutation.OperationId, CalendarUidSecretBytes, "entity operation id");
                RequireNotBlank(mutation.EntityClass, "entity class");
                // The "transaction" entity class is reserved, so transactions can only enter
                // through the typed list checked above.
                if (mutation.EntityClass == "transaction")
                    throw new InvalidDataException("Transaction mutations must use the typed transaction mutation plan.");
                RequireNotBlank(mutation.Action, "entity action");
                RequireNotBlank(mutation.EntityKey, "entity key");
                // An entity's destination is optional; an empty key skips the check, but a
                // non-empty one must be known.
                if (mutation.DestinationKey.Length > 0 && !destinationKeys.Contains(mutation.DestinationKey))
                    throw new InvalidDataException("An entity mutation points to an unknown destination.");
                ValidateFields(mutation.Fields, "entity mutation fields");
                ValidateEntityMutationShape(mutation, destinationByKey);
            }
            // The ToDictionary here cannot hit a duplicate, because all operation ids were proven
            // unique across the mutation plan above.
            var exactBindings = entities
                .Where(mutation => mutation.EntityClass == "binding")
                .ToDictionary(mutation => mutation.OperationId, StringComparer.Ordinal);
            // Each account with a BindingId needs a binding mutation whose operation id equals it
            // and whose destination matches the account's. This loop checks only the direction
            // from accounts to bindings.
            foreach (var account in accounts.Where(account => !string.IsNullOrEmpty(account.BindingId)))
            {
                if (!exactBindings.TryGetValue(account.BindingId!, out var binding) ||
                    !string.Equals(binding.DestinationKey, account.DestinationKey, StringComparison.Ordinal))
                    throw new InvalidDataException("A source account does not point to its exact reviewed binding mutation.");
            }
            // Account-creation mutations are checked against destinations and accounts only after
            // every entity mutation has passed its own checks.
            ValidateAccountCreationMutations(destinations, accounts, entities);

            var rows = package.RowDecisions ?? throw new InvalidDataException("The import review row decisions are missing.");
            if (rows.Any(decision => decision == null))
                throw new InvalidDataException("The import review contains an empty row decision.");
            // Each source row may carry only one decision; two decisions with the same identity
            // are rejected.
            if (rows.Select(decision => decision.SourceRowIdentity).Distinct(StringComparer.Ordinal).Count() != rows.Count)
                throw new InvalidDataException("The import review source-row decisions are not unique.");
            var mutationIds = transactions.Select(mutation => mutation.OperationId).ToHashSet(StringComparer.Ordinal);
            var mutationById = transactions.ToDictionary(mutation => mutation.OperationId, StringComparer.Ordinal);
            // Tracks which transaction mutations have been claimed; Add returns false when a
            // second row points at the same mutation.
            var usedTransactionIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var decision in rows)
            {
                if (!IsCanonicalSourceRowIdentity(decision.SourceRowIdentity))
                    throw new InvalidDataException("A row decision does not use a canonical bounded source-row identity.");
                if (!accountRefs.Contains(decision.SourceAccountRef))
                    throw new InvalidDataException("A row decision points to an unknown source account.");
                if (!KnownRowDecision(decision.Decision))
                    throw new InvalidDataException("The import review contains an unknown row decision.");
                // A decision that writes a transaction must claim one unused mutation with the
                // same row identity and source account. Any other decision must leave
                // TransactionOperationId empty.
                if (DecisionWritesTransaction(decision.Decision))
                {
                    if (!mutationIds.Contains(decision.TransactionOperationId) || !usedTransactionIds.Add(decision.TransactionOperationId))
                        throw new InvalidDataException("An accepted row does not point to its exact transaction mutation.");
                    var mutation = mutationById[decision.TransactionOperationId];
                    if (!string.Equals(decision.SourceRowIdentity, mutation.SourceRowIdentity, StringComparison.Ordinal) ||
                        !string.Equals(decision.SourceAccountRef, mutation.SourceAccountRef, StringComparison.Ordinal))
                        throw new InvalidDataException("An accepted row decision does not match the source identity of its transaction mutation.");
                }
                else if (decision.TransactionOperationId.Length != 0)
                {
                    throw new InvalidDataException("A non-accepted row cannot point to a transaction mutation.");
                }
            }
            // Together with the Add check above, this makes accepted rows and mutations
            // one-to-one: three mutations with only two accepted rows fail here.
            if (!usedTransactionIds.SetEquals(mutationIds))
                throw new InvalidDataException("The accepted row decisions do not exactly cover the transaction mutations.");

            // Summaries are checked against the final transaction and row sets, so this step must
            // run after both are validated.
            ValidateAccountSummaries(package.AccountSummaries, transactions, rows, accountByRef, destinationKeys);

            if (package.Warnings == null)
                throw new InvalidDataException("The import review warnings are missing.");
            if (package.Warnings.Any(warning => warning == null))
                throw new InvalidDataException("The import review contains an empty warning.");
            foreach (var warning in package.Warnings)
            {
                RequireNotBlank(warning.Code, "warning code");
                RequireNotBlank(warning.Severity, "warning severity");
                RequireNotBlank(warning.Message, "warning message");
                // A warning's account and destination references are optional; empty strings mean
                // the warning is not tied to one, and non-empty ones must resolve.
                if (warning.SourceAccountRef.Length > 0 && !accountRefs.Contains(warning.SourceAccountRef))
                    throw new InvalidDataException("An import warning points to an unknown source account.");
                if (warning.DestinationKey.Length > 0 && !destinationKeys.Contains(warning.DestinationKey))
                    throw new InvalidDataException("An import warning points to an unknown destination.");
            }

            // The receipt plan is checked last, against the validated transactions, entities and
            // destination keys.
            ValidateReceiptPlan(package.ReceiptPlan, transactions, entities, destinationKeys);
        }

        /// <summary>
        /// Runs the full validation so that callers only ever see InvalidDataException for the
        /// listed failure kinds; any other exception type passes through unchanged.
        /// </summary>
        private static void ValidateImportReviewPackageSafely(ImportReviewPackage package)
        {
            try
            {
                ValidateImportReviewPackage(package);
            }
            catch (InvalidDataException)
            {
                // A bare rethrow keeps the original message and stack trace, rather than wrapping
                // a validation failure inside another one.
                throw;
            }
            catch (Exception exception) when (exception is NullReferenceException or ArgumentException or
                InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
            {
                // The original exception is kept as the inner exception, so the failing value can
                // still be traced while callers handle a single exception type.
                throw new InvalidDataException("The import review package contains a malformed persisted value.", exception);
            }
        }

        /// <summary>
        /// Checks that destination keys are unique and non-blank, and that each key is the
        /// canonical form of its kind, so the same account or creation step always yields the same
        /// key.
        /// </summary>
        private static void ValidateDestinations(IReadOnlyCollection<ImportReviewDestinationRef> destinations)
        {
            if (destinations.Any(destination => destination == null))
                throw new InvalidDataException("The import review contains an empty destination.");
            // An ordinal distinct count below the total means at least two destinations share a
            // key, which would make lookups by key ambiguous.
            if (destinations.Select(destination => destination.Key).Distinct(StringComparer.Ordinal).Count() != destinations.Count)
                throw new InvalidDataException("The import review destination keys are not unique.");
            foreach (var destination in destinations)
            {
                RequireNotBlank(destination.Key, "destination key");
                RequireNotBlank(destination.DisplayName, "destination display name");
                if (destination.Kind == "existing-account")
                {
                    // An existing destination needs a positive account id, no creation id, and a
                    // key built from the id with invariant digits: id 42 must use "account:42", so
                    // "account:042" fails.
                    if (!destination.ExistingAccountId.HasValue ||
                        destination.ExistingAccountId.Value <= 0 ||
                        destination.CreationOperationId.Length != 0 ||
                        !string.Equals(destination.Key, "account:" + destination.ExistingAccountId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                        throw new InvalidDataException("An existing import destination must use its positive canonical account id.");
                }
                else if (destination.Kind == "create-account")
                {
                    // A create destination's operation id must be lowercase hex sized by
                    // CalendarUidSecretBytes, and its key must be "create:" followed by that id,
                    // with no existing account id.
                    RequireLowerHex(
                        destination.CreationOperationId,
                        CalendarUidSecretBytes,
                        "account-creation operation id");
                    if (destination.ExistingAccountId.HasValue ||
                        !string.Equals(destination.Key, "create:" + destination.CreationOperationId, StringComparison.Ordinal))
                        throw new InvalidDataException("A new import destination must use its stable creation operation id.");
                }
                else
                {
                    // Any other kind, including null or a case variant such as "Existing-Account",
                    // is rejected because the comparisons above are exact.
                    throw new InvalidDataException("The import review contains an unknown destination kind.");
                }
            }
        }
    }
}
