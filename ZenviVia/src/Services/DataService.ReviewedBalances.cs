
/*
 * Plans, creates, checks and cleans up the accounts and balance snapshots that a reviewed import
 * package describes, keyed by its destination keys and operation ids. The Plan methods fix account
 * and balance ids before anything is written, taking them from a prior commit receipt when one
 * exists and otherwise from the current flat files and account reservations. The Materialize
 * methods build or load rows with those planned ids. The Ensure and Classify methods compare the
 * durable files with the package, the receipt and hash-based revision tokens, and they throw or
 * report inconsistency instead of repairing anything. The cleanup methods drop reservations whose
 * accounts vanished and delete reviewed accounts that are still untouched and unreferenced.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Maps every destination key to an account id. Existing-account destinations map straight to
    /// their stored id, and account mutations get an id from the prior receipt, an existing
    /// reservation or a fresh number above AccountIdFloor.
    /// </summary>
    private Dictionary<string, int> PlanImportReviewDestinationAccountIds(
        ImportReviewPackage package,
        ImportReviewCommitReceipt? priorReceipt)
    {
        // ExistingAccountId!.Value throws if an existing-account destination has no id, and
        // ToDictionary throws on a repeated destination key.
        var result = package.Destinations
            .Where(destination => destination.Kind == "existing-account")
            .ToDictionary(destination => destination.Key, destination => destination.ExistingAccountId!.Value, StringComparer.Ordinal);
        // Sorting by OperationId with ordinal comparison makes fresh ids follow a stable order, so
        // replanning the same package hands out the same sequence.
        var mutations = package.EntityMutations
            .Where(mutation => mutation.EntityClass == "account")
            .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
            .ToList();
        if (mutations.Count == 0)
        {
            return result;
        }

        if (priorReceipt != null)
        {
            // The prior commit already reserved these ids.
            foreach (var mutation in mutations)
            {
                // SingleOrDefault throws if the receipt holds two entries for the same operation
                // and destination key, so an ambiguous receipt stops the plan.
                var committed = priorReceipt.Accounts.SingleOrDefault(account =>
                    string.Equals(account.OperationId, mutation.OperationId, StringComparison.Ordinal)
                    && string.Equals(account.DestinationKey, mutation.DestinationKey, StringComparison.Ordinal));
                // A missing entry or a non-positive id means the receipt cannot back this
                // destination, and guessing a new id could collide with one already written.
                if (committed == null || committed.AccountId <= 0)
                {
                    throw new InvalidDataException("The pending import receipt does not reserve its reviewed account destination.");
                }
                // Add throws if the key is already present, for example when an account mutation
                // reuses an existing-account destination key or two mutations share a key.
                result.Add(mutation.DestinationKey, committed.AccountId);
            }
            return result;
        }

        var accounts = LoadAccountsFromFlatFile();
        var reservations = LoadImportAccountReservations();
        // Fresh ids start one above this floor. If AccountIdFloor returns 12 and neither of two
        // mutations has a reservation, they get 13 and 14 in OperationId order.
        int nextAccountId = AccountIdFloor(accounts, reservations);
        foreach (var mutation in mutations)
        {
            // A reservation for the same operation id wins over a fresh number, so retrying a plan
            // reuses an id reserved earlier.
            var reservation = reservations.SingleOrDefault(entry => string.Equals(entry.OperationId, mutation.OperationId, StringComparison.Ordinal));
            if (reservation != null)
            {
                // A reservation in the created state whose account is no longer in the account
                // file cannot be reused, because its id no longer names the reviewed account.
                if (string.Equals(reservation.State, ImportAccountCreatedState, StringComparison.Ordinal)
                    && accounts.All(account => account.AccountId != reservation.AccountId))
                {
                    throw new InvalidOperationException("The account created for this reviewed import was removed or merged. Cancel the retained review and review the source again.");
                }
                result.Add(mutation.DestinationKey, reservation.AccountId);
                continue;
            }

            // The pre-increment gives floor plus one first, and checked throws OverflowException
            // instead of wrapping past int.MaxValue.
            result.Add(mutation.DestinationKey, checked(++nextAccountId));
        }
        return result;
    }

    /// <summary>
    /// Creates or loads each reviewed account in OperationId order, requires the result to equal
    /// the planned id, then rechecks every account's stored fields through
    /// EnsureReviewedAccountsMaterialized.
    /// </summary>
    private void MaterializeReviewedAccounts(
        ImportReviewPackage package,
        IReadOnlyDictionary<string, int> destinationAccountIds)
    {
        foreach (var mutation in package.EntityMutations
                     .Where(candidate => candidate.EntityClass == "account")
                     .OrderBy(candidate => candidate.OperationId, StringComparer.Ordinal))
        {
            // A missing field name makes the indexers below throw KeyNotFoundException, and
            // bool.Parse throws FormatException unless Closed holds a true or false literal.
            var fields = mutation.Fields.ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);
            int materialized = CreateOrLoadImportAccount(
                mutation.OperationId,
                fields["AccountName"],
                fields["AccountSubtype"],
                fields["Institution"],
                fields["Notes"],
                fields["AccountType"],
                fields["Owner"],
                bool.Parse(fields["Closed"]));
            // CreateOrLoadImportAccount is keyed by operation id, so a different id here means its
            // reservation and this plan disagree, and the write stops before any balance can point
            // at the wrong account.
            if (materialized != destinationAccountIds[mutation.DestinationKey])
            {
                throw new InvalidOperationException("The reviewed account reservation resolved to a different account id.");
            }
        }

        EnsureReviewedAccountsMaterialized(package, destinationAccountIds);
    }

    private void EnsureReviewedAccountsMaterialized(
        ImportReviewPackage package,
        IReadOnlyDictionary<string, int> destinationAccountIds)
    {
        // ToDictionary throws if the account file repeats an AccountId, so duplicate ids stop the
        // check.
        var accounts = LoadAccountsFromFlatFile().ToDictionary(account => account.AccountId);
        foreach (var mutation in package.EntityMutations.Where(candidate => candidate.EntityClass == "account"))
        {
            var fields = mutation.Fields.ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);
            int accountId = destinationAccountIds[mutation.DestinationKey];
            // All seven reviewed fields must match ordinally, so even a case or whitespace edit
            // made after the review counts as a change.
            if (!accounts.TryGetValue(accountId, out var account)
                || !string.Equals(account.AccountName, fields["AccountName"], StringComparison.Ordinal)
                || !string.Equals(account.AccountSubtype, fields["AccountSubtype"], StringComparison.Ordinal)
                || !string.Equals(account.AccountType, fields["AccountType"], StringComparison.Ordinal)
                || account.Closed != bool.Parse(fields["Closed"])
                || !string.Equals(account.Institution, fields["Institution"], StringComparison.Ordinal)
                || !string.Equals(account.Notes, fields["Notes"], StringComparison.Ordinal)
                || !string.Equals(account.Owner, fields["Owner"], StringComparison.Ordinal))
            {
                throw new InvalidOperationException("A reviewed account destination is missing or changed. The pending receipt was preserved for recovery.");
            }
        }
    }

    /// <summary>
    /// Returns true when at least one planned account id for an account mutation already exists in
    /// the account file. Existing-account destinations are not counted.
    /// </summary>
    private bool HasAnyReviewedAccountSideEffect(
        ImportReviewPackage package,
        IReadOnlyDictionary<string, int> destinationAccountIds)
    {
        var accountIds = LoadAccountsFromFlatFile().Select(account => account.AccountId).ToHashSet();
        return package.EntityMutations
            .Where(mutation => mutation.EntityClass == "account")
            .Any(mutation => accountIds.Contains(destinationAccountIds[mutation.DestinationKey]));
    }

    private void ReleaseUnusedReviewedAccountReservations(ImportReviewPackage package)
    {
        // With no reservation file there is nothing to release, and the file is not created.
        if (!DataFileExists(ImportAccountReservationsFile))
        {
            return;
        }

        var operations = package.EntityMutations
            .Where(mutation => mutation.EntityClass == "account")
            .Select(mutation => mutation.OperationId)
            .ToHashSet(StringComparer.Ordinal);
        if (operations.Count == 0)
        {
            return;
        }

        // Reservation ids are checked against the live account file, so a reservation whose
        // account was already created is kept.
        var liveAccountIds = LoadAccountsFromFlatFile().Select(account => account.AccountId).ToHashSet();
        var reservations = LoadImportAccountReservations();
        // This removes only a reservation whose exact id has disappeared. It
        // never renumbers another reservation or discards another account's id.
        reservations.RemoveAll(reservation =>
            operations.Contains(reservation.OperationId) && !liveAccountIds.Contains(reservation.AccountId));
        // The file is rewritten even when RemoveAll removed nothing.
        RewriteImportAccountReservations(reservations);
    }
    /// <summary>
    /// Deletes reviewed accounts only when they still hold exactly the receipt's recorded fields,
    /// have no optional details filled in, and nothing else refers to them. Accounts already gone
    /// are skipped.
    /// </summary>
    private void RemoveUnreferencedReviewedAccounts(ImportReviewCommitReceipt receipt)
    {
        if (receipt.Accounts.Count == 0)
        {
            return;
        }

        var accounts = LoadAccountsFromFlatFile();
        // These id sets are built once before the loop, while OFX source bindings are read inside
        // it and only when no other set holds the id.
        var transactionAccountIds = LoadLedgerTransactionsFromFlatFile().Select(transaction => transaction.AccountId).ToHashSet();
        var balanceAccountIds = LoadAccountBalances().Select(balance => balance.AccountId).ToHashSet();
        var loanAccountIds = LoadLoans().Select(loan => loan.AccountId).ToHashSet();
        var holdingAccountIds = LoadHoldings("holdings.csv").Select(holding => holding.AccountId).ToHashSet();
        var goalAccountIds = LoadGoals().SelectMany(goal => goal.LinkedAccountIds).ToHashSet();
        bool changed = false;

        foreach (var evidence in receipt.Accounts)
        {
            var account = accounts.SingleOrDefault(candidate => candidate.AccountId == evidence.AccountId);
            if (account == null)
            {
                continue;
            }

            var expected = evidence.Fields.ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);
            // Last4, Apy, OpenedDate and LinkedPartnerId are not in the receipt, so any value
            // there means the account was edited after import and it is kept.
            bool unchanged = string.Equals(account.AccountName, expected["AccountName"], StringComparison.Ordinal)
                && string.Equals(account.AccountSubtype, expected["AccountSubtype"], StringComparison.Ordinal)
                && string.Equals(account.AccountType, expected["AccountType"], StringComparison.Ordinal)
                && account.Closed == bool.Parse(expected["Closed"])
                && string.Equals(account.Institution, expected["Institution"], StringComparison.Ordinal)
                && string.Equals(account.Notes, expected["Notes"], StringComparison.Ordinal)
                && string.Equals(account.Owner, expected["Owner"], StringComparison.Ordinal)
                && account.Last4.Length == 0
                && account.Apy.Length == 0
                && account.OpenedDate == null
                && account.LinkedPartnerId == null;
            bool referenced = transactionAccountIds.Contains(account.AccountId)
                || balanceAccountIds.Contains(account.AccountId)
                || loanAccountIds.Contains(account.AccountId)
                || holdingAccountIds.Contains(account.AccountId)
                || goalAccountIds.Contains(account.AccountId)
                || ReadOfxSourceBindings().Any(binding => binding.AccountId == account.AccountId);
            if (unchanged && !referenced)
            {
                accounts.Remove(account);
                changed = true;
            }
        }

        // The accounts file is rewritten only when at least one account was removed.
        if (changed)
        {
            RewriteAccountsCsv(accounts);
        }
    }

    /// <summary>
    /// Maps each balance mutation's operation id to a BalanceId, reusing the receipt's ids on a
    /// retry and otherwise numbering upward from the current maximum.
    /// </summary>
    private Dictionary<string, int> PlanImportReviewBalanceIds(
        ImportReviewPackage package,
        ImportReviewCommitReceipt? priorReceipt)
    {
        var mutations = package.EntityMutations
            .Where(mutation => mutation.EntityClass == "balance")
            .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
            .ToList();
        // With no balance mutations an empty map is returned and neither the receipt nor the
        // balance file is read.
        if (mutations.Count == 0)
        {
            return new Dictionary<string, int>(StringComparer.Ordinal);
        }

        if (priorReceipt != null)
        {
            // The receipt is the only safe memory across a committed/failed return:
            // the ids may already be durable in balance history and must not be
            // recycled by a future, unrelated snapshot.
            var prior = priorReceipt.Balances ?? new List<ImportReviewCommittedBalance>();
            // Single throws unless the receipt holds exactly one entry per operation id. A null
            // Balances list behaves as empty, so any balance mutation then throws.
            return mutations.ToDictionary(
                mutation => mutation.OperationId,
                mutation => prior.Single(evidence => string.Equals(evidence.OperationId, mutation.OperationId, StringComparison.Ordinal)).BalanceId,
                StringComparer.Ordinal);
        }

        // BalanceId is the local identity used by future edits. The checked
        // reservation prevents two sibling account snapshots from receiving
        // the same reusable identity before either append exists.
        int nextId = LoadAccountBalancesFromFlatFile().Select(balance => balance.BalanceId).DefaultIfEmpty(0).Max();
        // Ids run consecutively from the current maximum, or from 0 when the file is empty. With a
        // maximum of 41 and three mutations, they get 42, 43 and 44 in OperationId order.
        return mutations.ToDictionary(
            mutation => mutation.OperationId,
            _ => checked(++nextId),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds balance rows in OperationId order, so with freshly planned ids the list is sorted by
    /// ascending BalanceId. The id maps must cover every balance mutation, or the indexers throw.
    /// </summary>
    private static List<AccountBalance> MaterializeReviewedBalances(
        ImportReviewPackage package,
        IReadOnlyDictionary<string, int> destinationAccountIds,
        IReadOnlyDictionary<string, int> balanceIds)
    {
        return package.EntityMutations
            .Where(mutation => mutation.EntityClass == "balance")
            .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
            .Select(mutation =>
            {
                var fields = mutation.Fields.ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);
                return new AccountBalance
                {
                    BalanceId = balanceIds[mutation.OperationId],
                    AccountId = destinationAccountIds[mutation.DestinationKey],
                    AsOfDate = DateTime.ParseExact(fields["AsOfDate"], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    Balance = decimal.Parse(fields["Balance"], System.Globalization.CultureInfo.InvariantCulture),
                    VestedBalance = ParseCanonicalNullableMoney(fields["VestedBalance"]),
                    LoanOutstanding = ParseCanonicalNullableMoney(fields["LoanOutstanding"]),
                    Source = fields["Source"],
                    Notes = fields["Notes"]
                };
            })
            .ToList();
    }

    private static decimal? ParseCanonicalNullableMoney(string value)
    {
        // An empty string means no value. Anything else must parse as an invariant-culture
        // decimal, so "12.50" gives 12.50.
        return value.Length == 0
            ? null
            : decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Decides whether none, all or part of the planned snapshots are already durable, so a pending
    /// commit can tell a retry from a finished write and refuse mixed states.
    /// </summary>
    private ImportReviewBalanceEvidence ClassifyReviewedBalanceEvidence(
        ImportReviewPackage package,
        IReadOnlyList<AccountBalance> planned,
        IReadOnlyList<AccountBalance> existing)
    {
        if (existing.Where(balance => balance.BalanceId > 0).GroupBy(balance => balance.BalanceId).Any(group => group.Count() != 1))
        {
            // CSV allows duplicated local ids. A repeated id makes the
            // receipt's balance evidence ambiguous, so it is inconsistent
            // rather than eligible for a second append.
            return ImportReviewBalanceEvidence.Inconsistent("The balance history contains a repeated balance id, so reviewed commit evidence is ambiguous. The pending receipt was preserved for recovery.");
        }

        // Any row carrying this package's source must have one of the planned ids. A row with that
        // source and another id means the history no longer matches the receipt.
        var expectedIds = planned.Select(balance => balance.BalanceId).ToHashSet();
        string reviewedSource = ImportReviewBalanceSource(package.PackageId);
        if (existing.Any(balance => string.Equals(balance.Source, reviewedSource, StringComparison.Ordinal)
                                    && !expectedIds.Contains(balance.BalanceId)))
        {
            return ImportReviewBalanceEvidence.Inconsistent("The balance history contains an unexpected snapshot with this package's unique source. The pending receipt was preserved for recovery.");
        }

        int present = 0;
        foreach (var expected in planned)
        {
            var matches = existing.Where(balance => balance.BalanceId == expected.BalanceId).ToList();
            if (matches.Count == 0)
            {
                continue;
            }
            // A planned id must appear once and match every compared field, so an id reused for
            // another snapshot makes the result Inconsistent.
            if (matches.Count != 1 || !ReviewedBalanceRowsEqual(expected, matches[0]))
            {
                return ImportReviewBalanceEvidence.Inconsistent("A reviewed balance id conflicts with the exact durable snapshot. The pending receipt was preserved for recovery.");
            }
            present++;
        }

        // None means the batch was never appended. It is also returned when nothing is planned.
        if (present == 0)
        {
            return ImportReviewBalanceEvidence.None();
        }
        // With three planned rows and two present, the result is Inconsistent and nothing is
        // appended.
        if (present != planned.Count)
        {
            // A crash between appends leaves missing rows. Appending them now,
            // possibly behind a different disk revision, could change intended
            // history order and conflict with any intervening local balance.
            return ImportReviewBalanceEvidence.Inconsistent("Only part of the reviewed balance batch is present. The pending receipt was preserved and no missing snapshots were appended.");
        }
        return ImportReviewBalanceEvidence.All();
    }

    /// <summary>
    /// Compares AsOfDate by calendar date only, so a time part read back from the file does not
    /// break the match. Source and Notes compare ordinally.
    /// </summary>
    private static bool ReviewedBalanceRowsEqual(AccountBalance expected, AccountBalance actual)
    {
        return expected.BalanceId == actual.BalanceId
            && expected.AccountId == actual.AccountId
            && expected.AsOfDate.Date == actual.AsOfDate.Date
            && expected.Balance == actual.Balance
            && expected.VestedBalance == actual.VestedBalance
            && expected.LoanOutstanding == actual.LoanOutstanding
            && string.Equals(expected.Source, actual.Source, StringComparison.Ordinal)
            && string.Equals(expected.Notes, actual.Notes, StringComparison.Ordinal);
    }

    private void EnsureReviewedBalanceIdsAvailable(IReadOnlyList<AccountBalance> planned)
    {
        var existing = LoadAccountBalancesFromFlatFile().Select(balance => balance.BalanceId).ToHashSet();
        // Zero or negative ids fail here as well as ids already in the file, so an append can
        // never duplicate a local id.
        if (planned.Any(balance => balance.BalanceId <= 0 || existing.Contains(balance.BalanceId)))
        {
            throw new InvalidOperationException("A reserved reviewed balance id is no longer available. The pending receipt was preserved for recovery.");
        }
    }

    private string CurrentImportReviewBalanceRevisionToken()
    {
        // Hashes the whole balance file text under a fixed label. A missing file hashes as empty
        // text, so it gets the same token as an empty file.
        return HashCanonical(
            "import-review-balance-file-v1",
            DataFileExists("account_balances.csv") ? ReadDataText("account_balances.csv") : "");
    }

    private string ProjectedImportReviewBalanceRevisionToken(IReadOnlyList<AccountBalance> planned)
    {
        string current = DataFileExists("account_balances.csv") ? ReadDataText("account_balances.csv") : "";
        // Hashes the current text plus the text that would be appended, telling
        // AccountBalanceAppendText whether the file is missing. This equals the current token only
        // if the file later holds exactly that text.
        string projected = current + AccountBalanceAppendText(planned, !DataFileExists("account_balances.csv"));
        return HashCanonical("import-review-balance-file-v1", projected);
    }

    private string CurrentImportReviewNonBalanceDependenciesRevisionToken()
    {
        // Categories, OFX bindings and payee rules are hashed together, so a change to any one of
        // them changes the token, and a missing file counts as empty text.
        return HashCanonical(
            "import-review-non-balance-dependencies-v1",
            DataFileExists("categories.csv") ? ReadDataText("categories.csv") : "",
            DataFileExists(OfxSourceBindingsFile) ? ReadDataText(OfxSourceBindingsFile) : "",
            DataFileExists("payee-rules.csv") ? ReadDataText("payee-rules.csv") : "");
    }

    private void EnsurePendingReviewedBalanceState(
        ImportReviewCommitReceipt receipt,
        ImportReviewBalanceEvidence evidence)
    {
        // A receipt with no balances, null or empty, skips every token check.
        if ((receipt.Balances?.Count ?? 0) == 0)
        {
            return;
        }

        // When all snapshots are present, the file should match the projected post-append hash.
        // Otherwise it should still match the hash taken at review.
        string? balanceToken = evidence.State == "all"
            ? receipt.PlannedBalanceRevisionToken
            : receipt.ReviewedBalanceRevisionToken;
        // A missing token is treated like a mismatch, so an incomplete receipt never passes.
        if (balanceToken == null || receipt.ReviewedNonBalanceDependenciesRevisionToken == null
            || !HashesEqual(balanceToken, CurrentImportReviewBalanceRevisionToken())
            || !HashesEqual(receipt.ReviewedNonBalanceDependenciesRevisionToken, CurrentImportReviewNonBalanceDependenciesRevisionToken()))
        {
            throw new InvalidOperationException("Balances, bindings, categories, or import rules changed outside this pending reviewed write. Its receipt and package were preserved for recovery.");
        }
    }

    /// <summary>
    /// Checks that the package still fits the current data: valid category references, an unchanged
    /// ledger token, and existing-account destinations that still exist, are open and have the
    /// reviewed name.
    /// </summary>
    private void EnsurePendingReviewedBalancePackageCurrent(ImportReviewPackage package)
    {
        ValidateCategoryReferences(package);

        if (!HashesEqual(package.Revisions.LedgerRevisionToken, LedgerRevisionToken()))
        {
            throw new InvalidOperationException("The ledger changed while this reviewed balance write was pending. Its receipt and package were preserved for recovery.");
        }

        var accounts = LoadAccountsFromFlatFile().ToDictionary(account => account.AccountId);
        // The name is compared ordinally with the reviewed DisplayName, so renaming a destination
        // account blocks the pending write.
        if (package.Destinations.Any(destination => destination.Kind == "existing-account"
            && (!accounts.TryGetValue(destination.ExistingAccountId!.Value, out var account)
                || account.Closed
                || !string.Equals(account.AccountName, destination.DisplayName, StringComparison.Ordinal))))
        {
            throw new InvalidOperationException("A reviewed destination changed while this balance write was pending. Its receipt and package were preserved for recovery.");
        }
    }
}
