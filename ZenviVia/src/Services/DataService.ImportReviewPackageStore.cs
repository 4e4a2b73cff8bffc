/*
 * Stores import review packages as JSON files, each sealed with a SHA-256 hash, and checks that a
 * saved review still matches the data files before it is used. A caller first captures a revision
 * snapshot of the ledger, account catalog and import dependency files for its destinations. It
 * then saves a package carrying that snapshot; saving round-trips the package through JSON,
 * validates it, hashes it and writes an envelope of hash plus body within count and byte limits.
 * Loading recomputes the hash from the stored body.
 * EnsureStoredImportReviewPackageRevisionsCurrent recaptures the snapshot and compares every
 * token. Listing and removal run under the same data write lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Each text field is first checked for null, length and control characters, so the Trim call
    /// below never sees null. Only the account name must be non-blank.
    /// </summary>
    private static void ValidateNewAccountChoice(ImportReviewNewAccountChoice account)
    {
        // The length limit for the name is 100 characters.
        ValidateCoordinatorText(account.AccountName, "new-account name", 100);
        ValidateCoordinatorText(account.Institution, "new-account institution", 100, allowBlank: true);
        ValidateCoordinatorText(account.AccountType, "new-account type", 128, allowBlank: true);
        ValidateCoordinatorText(account.AccountSubtype, "new-account subtype", 128, allowBlank: true);
        ValidateCoordinatorText(account.Owner, "new-account owner", 128, allowBlank: true);
        ValidateCoordinatorText(account.Notes, "new-account notes", 2048, allowBlank: true);
        // The blank-allowed fields may be empty but not padded: an Institution of "" passes, while
        // " " passes ValidateCoordinatorText and is then rejected here because " ".Trim() is "".
        foreach (var value in new[]
                 {
                     account.AccountName,
                     account.Institution,
                     account.AccountType,
                     account.AccountSubtype,
                     account.Owner,
                     account.Notes
                 })
        {
            if (!string.Equals(value, value.Trim(), StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "A reviewed new-account field must already be normalized.");
            }
        }
    }

    /// <summary>
    /// The null checks come first so that the Count reads below cannot throw a
    /// NullReferenceException.
    /// </summary>
    private static void GuardCoordinatorCollectionBounds(
        StagedImportBatch staged,
        ImportReviewChoices choices)
    {
        if (staged.SourceAccounts is null ||
            staged.Balances is null ||
            staged.Transactions is null ||
            staged.UnreadableRows is null ||
            choices.SourceAccounts is null ||
            choices.PossibleOverlaps is null)
        {
            throw new InvalidDataException("The staged import or its review choices are incomplete.");
        }
        // Balances, transactions and unreadable rows share a single budget of 10,000 rows: 6,000 +
        // 4,000 + 1 = 10,001 is rejected even though no single list is large. Possible overlaps
        // are capped at 200.
        if (staged.SourceAccounts.Count > MaxStagedImportSourceAccounts ||
            staged.Balances.Count + staged.Transactions.Count + staged.UnreadableRows.Count > 10_000 ||
            choices.SourceAccounts.Count > MaxStagedImportSourceAccounts ||
            choices.PossibleOverlaps.Count > 200)
        {
            throw new InvalidDataException("The staged import exceeds the bounded P1 review limits.");
        }
    }

    /// <summary>
    /// Rejects null, values longer than maxLength, and any control character, which includes tab
    /// and newline. Blank or whitespace-only text is accepted only when allowBlank is set.
    /// </summary>
    private static void ValidateCoordinatorText(
        string value,
        string label,
        int maxLength,
        bool allowBlank = false)
    {
        if (value is null ||
            value.Length > maxLength ||
            value.Any(char.IsControl) ||
            (!allowBlank && string.IsNullOrWhiteSpace(value)))
        {
            throw new InvalidDataException(
                $"The staged {label} is missing or invalid.");
        }
    }

    /// <summary>
    /// Joining with a NUL separator keeps ["ab","c"] and ["a","bc"] from hashing alike as long as
    /// no value contains NUL. The result is 64 lowercase hex characters.
    /// </summary>
    private static string StableLowerHex(params string[] values)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0', values))))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Format "N" gives 32 lowercase hex digits with no hyphens.
    /// </summary>
    public static string NewImportReviewPackageId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Convert.ToHexString yields 64 uppercase hex characters for the SHA-256 digest.
    /// </summary>
    public static string ComputeImportSourceFingerprint(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Destinations are checked against their own rules before the lock is taken. Under the lock,
    /// capture is refused while any stored balance has no destination or any import rule has an
    /// incomplete destination scope.
    /// </summary>
    public ImportReviewRevisionSnapshot CaptureImportReviewRevisionSnapshot(
        IEnumerable<ImportReviewDestinationRef> destinations)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        // The sequence is materialized once, so validation and the snapshot both see the same
        // destinations even if the source enumerable is lazy.
        var refs = destinations.ToList();
        ValidateDestinations(refs);
        return WithDataWriteLock(() =>
        {
            if (NormalizeImportBalances(LoadDataJsonRawImportBalances()).Any(balance =>
                balance.Destination is null))
            {
                throw new InvalidDataException(
                    "BrimeMex already has an unassigned balance snapshot. Assign or remove it before preparing another import review.");
            }
            if (LoadImportRules().Any(rule => HasIncompleteDestinationScope(
                rule.InstitutionScope,
                rule.AccountScope,
                rule.AccountNumberScope,
                rule.OwnerScope)))
            {
                throw new InvalidDataException(
                    "BrimeMex already has an unassigned import rule. Assign or remove it before preparing another import review.");
            }
            return ComputeImportReviewRevisionSnapshot(refs);
        });
    }

    /// <summary>
    /// Runs under the data write lock. The account-catalog token covers the catalog and the
    /// reservations file; the dependencies token covers categories, balances, source bindings and
    /// payee rules together. Targets are ordered by key so arrival order does not matter.
    /// </summary>
    private ImportReviewRevisionSnapshot ComputeImportReviewRevisionSnapshot(List<ImportReviewDestinationRef> refs)
    {
        var accounts = LoadAccountsFromFlatFile();
        // Duplicate ids are caught here because ToDictionary below would otherwise throw an
        // ArgumentException instead of this InvalidDataException.
        if (accounts.Select(account => account.AccountId).Distinct().Count() != accounts.Count)
            throw new InvalidDataException("The account catalog contains duplicate account ids and cannot anchor an import review.");
        var existingAccountsById = accounts.ToDictionary(account => account.AccountId);
        // The null-forgiving operator relies on every existing-account destination carrying an
        // account id.
        var missing = refs.FirstOrDefault(destination => destination.Kind == "existing-account" &&
            !existingAccountsById.ContainsKey(destination.ExistingAccountId!.Value));
        if (missing != null)
            throw new InvalidDataException("Import destination " + missing.Key + " is not in the current account catalog.");
        // This runs only after the missing-account check, so the dictionary indexer always finds
        // the account. The display name must equal the catalog name exactly, including case.
        var renamed = refs.FirstOrDefault(destination => destination.Kind == "existing-account" &&
            !string.Equals(destination.DisplayName, existingAccountsById[destination.ExistingAccountId!.Value].AccountName, StringComparison.Ordinal));
        if (renamed != null)
            throw new InvalidDataException("Import destination " + renamed.Key + " does not use its canonical account name.");
        // Each token is the hash of a label plus file texts, so any change to a listed file's text
        // changes the token. The different labels keep, for example, the catalog token from ever
        // equaling the dependencies token.
        return new ImportReviewRevisionSnapshot
        {
            LedgerRevisionToken = LedgerRevisionToken(),
            AccountCatalogRevisionToken = HashCanonical("import-review-account-catalog-v1",
                ReadDataTextOrBlank("accounts.csv"), ReadDataTextOrBlank(ImportAccountReservationsFile)),
            ImportDependenciesRevisionToken = HashCanonical("import-review-dependencies-v1",
                ReadDataTextOrBlank("categories.csv"), ReadDataTextOrBlank("account_balances.csv"),
                ReadDataTextOrBlank(OfxSourceBindingsFile), ReadDataTextOrBlank("payee-rules.csv")),
            Targets = refs.OrderBy(destination => destination.Key, StringComparer.Ordinal)
                .Select(destination => new ImportReviewTargetRevision
                {
                    DestinationKey = destination.Key,
                    // An existing account is pinned by its own transaction and balance tokens; a
                    // destination still to be created by the files its creation would touch.
                    RevisionToken = destination.Kind == "existing-account"
                        ? HashCanonical("import-review-existing-target-v1",
                            TransactionImportRevisionToken(destination.ExistingAccountId!.Value),
                            BalanceImportRevisionToken(destination.ExistingAccountId!.Value))
                        : HashCanonical("import-review-create-account-v1", destination.CreationOperationId,
                            ReadDataTextOrBlank("accounts.csv"), ReadDataTextOrBlank(ImportAccountReservationsFile),
                            ReadDataTextOrBlank("transactions.csv"), ReadDataTextOrBlank("account_balances.csv"),
                            ReadDataTextOrBlank("categories.csv"), ReadDataTextOrBlank(OfxSourceBindingsFile),
                            ReadDataTextOrBlank("payee-rules.csv"))
                })
                .ToList()
        };
    }

    /// <summary>
    /// The package must load with exactly the expected hash and its category references must still
    /// resolve before the revisions are compared.
    /// </summary>
    public void EnsureStoredImportReviewPackageRevisionsCurrent(
        string packageId,
        string expectedHash)
    {
        WithDataWriteLock(() =>
        {
            var snapshot = LoadImportReviewPackageCore(packageId, expectedHash);
            ValidateCategoryReferences(snapshot.Package);
            ImportReviewRevisionSnapshot currentRevisions;
            try
            {
                currentRevisions = CaptureImportReviewRevisionSnapshot(snapshot.Package.Destinations);
            }
            catch (InvalidDataException exception)
            {
                // Any InvalidDataException from the recapture is rewrapped as a stale-review
                // InvalidOperationException. That includes a missing or renamed destination and an
                // unassigned balance or rule, and the original is kept as the inner exception.
                throw new InvalidOperationException(
                    "This import review is stale because a reviewed destination no longer " +
                    "matches the account catalog. Review the staged source again before committing it.",
                    exception);
            }
            // Every token must match, including each destination's token, before the review counts
            // as current.
            if (!RevisionSnapshotsEqual(snapshot.Package.Revisions, currentRevisions))
            {
                throw new InvalidOperationException(
                    "This import review is stale because the ledger, accounts, balances, or " +
                    "import rules changed. Review the staged source again before committing it.");
            }
        });
    }

    public ImportReviewPackageSnapshot SaveImportReviewPackage(ImportReviewPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        return WithDataWriteLock(() =>
        {
            // Serialization runs before any file checks, so an invalid or oversized package is
            // rejected before storage is touched.
            var frozen = SerializeImportReviewPackageForStorage(package);
            var path = ImportReviewPackageFile(frozen.Frozen.PackageId);
            // A package id that already has a commit receipt can never be overwritten, even with
            // identical content.
            if (DataFileExists(ImportReviewCommitReceiptFile(frozen.Frozen.PackageId)))
            {
                throw new InvalidOperationException(
                    "That import review id already has durable commit evidence and cannot be replaced.");
            }
            // The file being replaced is left out of the count. Re-saving an existing id therefore
            // never counts against the limit, and a new id is accepted while at most 99 others
            // exist.
            var existingPaths = EnumerateStoredImportReviewPackageFiles()
                .Where(existingPath => !string.Equals(existingPath, path, StringComparison.Ordinal))
                .ToList();
            if (existingPaths.Count >= 100)
            {
                throw new InvalidOperationException(
                    $"BrimeMex already has {100.ToString(CultureInfo.InvariantCulture)} saved import reviews. " +
                    "List and cancel an older review before preparing another.");
            }
            long existingEnvelopeBytes = 0;
            foreach (var existingPath in existingPaths)
            {
                // Each file is charged its stored length plus a fixed 29 bytes. The loop stops
                // once the total passes 67,108,864 bytes (64 MiB), because the check below already
                // fails at that point.
                existingEnvelopeBytes = existingEnvelopeBytes + DataFileStoredLength(existingPath) + 29;
                if (existingEnvelopeBytes > 67_108_864L)
                {
                    break;
                }
            }
            var envelopeBytes = Encoding.UTF8.GetByteCount(frozen.StoredJson) + 29;
            // Written as a subtraction to compare against the remaining allowance: with
            // envelopeBytes of 1,000,029, existing files may total at most 66,108,835 bytes.
            if (existingEnvelopeBytes > 67_108_864L - envelopeBytes)
            {
                throw new InvalidOperationException(
                    "Saved import reviews have reached their bounded storage allowance. " +
                    "List and cancel an older review before preparing another.");
            }
            // Writes to the same path for a re-saved id, so the new envelope replaces the old one.
            WriteDataText(path, frozen.StoredJson);
            return new ImportReviewPackageSnapshot(frozen.Frozen, frozen.PackageHash);
        });
    }

    public IReadOnlyList<ImportReviewPackageSummary> ListImportReviewPackages()
    {
        // Sorted newest first with ties broken by id. Unreadable entries have no creation time,
        // and a null sorts lowest, so they appear after dated entries in this descending order.
        return WithDataWriteLock(() => EnumerateStoredImportReviewPackageFiles()
            .Select(ImportReviewPackageSummaryFor)
            .OrderByDescending(static summary => summary.CreatedAtUtc)
            .ThenBy(static summary => summary.PackageId, StringComparer.Ordinal)
            .ToList());
    }

    /// <summary>
    /// Deletes a package only when it is still byte-for-byte the listed file and it really fails to
    /// load. A readable package must be cancelled through its package hash instead.
    /// </summary>
    public void RemoveUnreadableImportReviewPackage(string packageId, string expectedStoredContentHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedStoredContentHash, Sha256HexLength, "stored content hash");
        WithDataWriteLock(() =>
        {
            // Requires working encryption first, so a package is not judged unreadable merely
            // because its data cannot currently be decrypted.
            if (EncryptionLocked || EncryptionError)
            {
                throw new InvalidOperationException(
                    "Unlock healthy data encryption before removing an unreadable import review.");
            }
            var path = ImportReviewPackageFile(packageId);
            // The stored content hash is compared, not the package hash, because an unreadable
            // package has no package hash to match.
            var currentHash = DataFileStoredHash(path);
            if (!HashesEqual(expectedStoredContentHash, currentHash))
            {
                throw new InvalidOperationException(
                    "The unreadable import review changed after it was listed. Inspect its current entry before removing it.");
            }
            var unreadable = false;
            try
            {
                // A missing file raises FileNotFoundException, which is not caught here and
                // propagates. Only data and cryptographic failures count as unreadable.
                LoadImportReviewPackageCore(packageId, expectedHash: null);
            }
            catch (Exception exception) when (exception is InvalidDataException or CryptographicException)
            {
                unreadable = true;
            }
            if (!unreadable)
            {
                throw new InvalidOperationException(
                    "This import review is readable. Cancel it with its package hash instead.");
            }
            GuardUnreadableImportReviewPackageRemovalAgainstCommitReceipt(packageId);
            // The hash is checked a second time because the file could have changed during the
            // load attempt and the receipt check.
            if (!HashesEqual(expectedStoredContentHash, DataFileStoredHash(path)))
            {
                throw new InvalidOperationException(
                    "The unreadable import review changed while it was being inspected. Inspect its current entry before removing it.");
            }
            DeleteDataFile(path);
        });
    }

    public ImportReviewPackageSnapshot LoadImportReviewPackage(string packageId) =>
        LoadImportReviewPackageCore(packageId, expectedHash: null);

    public ImportReviewPackageSnapshot LoadImportReviewPackage(string packageId, string expectedHash) =>
        LoadImportReviewPackageCore(packageId, expectedHash);

    /// <summary>
    /// Validates the package, then hashes the package exactly as given, serialized through the
    /// source-generated context.
    /// </summary>
    public string ComputeImportReviewPackageHash(ImportReviewPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        ValidateImportReviewPackageSafely(package);
        var canonical = JsonSerializer.Serialize(package, ImportReviewPackageJsonContext.Default.ImportReviewPackage);
        return ComputePackageJsonHash(canonical);
    }

    private SerializedImportReviewPackage SerializeImportReviewPackageForStorage(ImportReviewPackage package)
    {
        // Freeze the package first. Later caller mutations cannot change the
        // durable review, and malformed responses are rejected before storage.
        var packageJson = JsonSerializer.Serialize(package, ImportReviewPackageJsonContext.Default.ImportReviewPackage);
        // The round trip produces a separate object graph, so the caller's instance is no longer
        // referenced by what gets stored.
        var detached = JsonSerializer.Deserialize(packageJson, ImportReviewPackageJsonContext.Default.ImportReviewPackage)
            ?? throw new InvalidDataException("The import review package could not be frozen for persistence.");
        ValidateImportReviewPackageSafely(detached);
        ValidateCategoryReferences(detached);
        // The hash is taken over the detached object's serialization, which is the same form a
        // later load produces when it re-serializes the stored body at the hash check.
        var detachedJson = JsonSerializer.Serialize(detached, ImportReviewPackageJsonContext.Default.ImportReviewPackage);
        EnsureImportReviewPackageWithinByteLimit(detached, detachedJson);
        var packageHash = ComputePackageJsonHash(detachedJson);
        // The envelope keeps the hash beside the body so loading can detect a body edited after
        // saving.
        var envelope = new ImportReviewPackageEnvelope
        {
            PackageHash = packageHash,
            Package = detached
        };
        var storedJson = JsonSerializer.Serialize(envelope, ImportReviewPackageJsonContext.Default.ImportReviewPackageEnvelope);
        return new SerializedImportReviewPackage(detached, packageHash, storedJson);
    }

    private IEnumerable<string> EnumerateStoredImportReviewPackageFiles()
    {
        // Keeps only direct children of the package directory, with backslashes normalized so the
        // directory comparison also works for Windows paths. The extension must be exactly
        // ".json", and the file name must pass IsLowerHex with CalendarUidSecretBytes.
        return EnumerateDataFilesRecursive(ImportReviewPackagesDirectory)
            .Where(path => string.Equals(
                Path.GetDirectoryName(path)?.Replace('\\', '/'),
                ImportReviewPackagesDirectory,
                StringComparison.Ordinal))
            .Where(path => string.Equals(Path.GetExtension(path), ".json", StringComparison.Ordinal))
            .Where(path => IsLowerHex(
                Path.GetFileNameWithoutExtension(path),
                CalendarUidSecretBytes));
    }

    /// <summary>
    /// Never throws for a single bad file, so one broken package cannot break the whole listing.
    /// </summary>
    private ImportReviewPackageSummary ImportReviewPackageSummaryFor(string relativePath)
    {
        var id = Path.GetFileNameWithoutExtension(relativePath);
        string storedHash;
        try
        {
            storedHash = DataFileStoredHash(relativePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If even the stored bytes cannot be hashed, the entry has empty hashes and cannot be
            // passed to RemoveUnreadableImportReviewPackage.
            return new ImportReviewPackageSummary(id, "", "", null, 0, IsReadable: false);
        }
        try
        {
            var snapshot = LoadImportReviewPackageCore(id, expectedHash: null);
            return new ImportReviewPackageSummary(
                id,
                snapshot.PackageHash,
                storedHash,
                snapshot.Package.CreatedAtUtc,
                snapshot.Package.TransactionMutations.Count,
                IsReadable: true);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException)
        {
            // An unreadable package still reports its stored content hash, which is the value
            // RemoveUnreadableImportReviewPackage requires.
            return new ImportReviewPackageSummary(
                id,
                "",
                storedHash,
                null,
                0,
                IsReadable: false);
        }
    }

    private static void EnsureImportReviewPackageWithinByteLimit(
        ImportReviewPackage package,
        string? canonical = null)
    {
        // Callers that already hold the canonical JSON pass it in to skip a second serialization.
        canonical ??= JsonSerializer.Serialize(package, ImportReviewPackageJsonContext.Default.ImportReviewPackage);
        // The limit is 8,388,608 bytes (8 MiB) of UTF-8, counted in bytes rather than characters,
        // so multi-byte text reaches it sooner.
        if (Encoding.UTF8.GetByteCount(canonical) > 8_388_608)
        {
            throw new InvalidDataException(
                $"An import review package may not exceed {8_388_608.ToString(CultureInfo.InvariantCulture)} canonical UTF-8 bytes.");
        }
    }

    private ImportReviewPackageSnapshot LoadImportReviewPackageCore(string packageId, string? expectedHash)
    {
        ValidatePackageId(packageId);
        // A malformed expected hash is reported as invalid data up front, while a well-formed one
        // that does not match fails later as an InvalidOperationException.
        if (expectedHash is not null && !IsHex(expectedHash, Sha256HexLength))
        {
            throw new InvalidDataException("The import review package hash is invalid.");
        }
        var path = ImportReviewPackageFile(packageId);
        if (!DataFileExists(path))
        {
            throw new FileNotFoundException(
                "That import review package is no longer available. Review the staged source again.",
                path);
        }
        ImportReviewPackageEnvelope envelope;
        try
        {
            // JSON syntax errors are rewrapped as InvalidDataException, which is the type that
            // listing and removal treat as unreadable.
            envelope = JsonSerializer.Deserialize(ReadDataText(path), ImportReviewPackageJsonContext.Default.ImportReviewPackageEnvelope)
                ?? throw new InvalidDataException("The import review package is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The import review package is unreadable. Its bytes were preserved for recovery.",
                exception);
        }
        if (envelope.Package is null)
        {
            throw new InvalidDataException("The stored import review package is missing its package body.");
        }
        ValidateImportReviewPackageSafely(envelope.Package);
        // Stops a package file copied or renamed under another id from loading as that id.
        if (!string.Equals(envelope.Package.PackageId, packageId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The import review package id does not match its stored file.");
        }
        if (!IsHex(envelope.PackageHash, 64))
        {
            throw new InvalidDataException("The stored import review package hash is invalid.");
        }
        // The hash is recomputed from the parsed body rather than trusted, and the recomputed
        // value is the one returned to callers.
        var canonical = JsonSerializer.Serialize(envelope.Package, ImportReviewPackageJsonContext.Default.ImportReviewPackage);
        var recomputedHash = ComputePackageJsonHash(canonical);
        // Reject tampering in both directions: a body whose stored hash authority
        // was edited cannot become newly acceptable.
        if (!HashesEqual(envelope.PackageHash, recomputedHash))
        {
            throw new InvalidDataException(
                "The import review package changed after review. No import was committed.");
        }
        // The expected hash is compared only after the body has proven consistent with its own
        // stored hash.
        if (expectedHash is not null && !HashesEqual(expectedHash, recomputedHash))
        {
            throw new InvalidOperationException(
                "The submitted import review hash does not match the saved package. No import was committed.");
        }
        return new ImportReviewPackageSnapshot(envelope.Package, recomputedHash);
    }

    private static string ImportReviewPackageFile(string packageId)
    {
        // Validating again here means no path is ever built from an unchecked id, whichever caller
        // supplies it.
        ValidatePackageId(packageId);
        return $"{ImportReviewPackagesDirectory}/{packageId}.json";
    }

    /// <summary>
    /// Produces uppercase hex of the SHA-256 of the UTF-8 bytes. Comparison goes through
    /// HashesEqual, which works on the decoded bytes.
    /// </summary>
    private static string ComputePackageJsonHash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));

    /// <summary>
    /// The first value serves as a label: HashCanonical("import-review-dependencies-v1", a, b)
    /// hashes the label, a and b separated by NUL characters.
    /// </summary>
    private static string HashCanonical(params string[] values) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0', values))));

    private static bool RevisionSnapshotsEqual(
        ImportReviewRevisionSnapshot reviewed,
        ImportReviewRevisionSnapshot current)
    {
        if (!HashesEqual(reviewed.LedgerRevisionToken, current.LedgerRevisionToken) ||
            !HashesEqual(reviewed.AccountCatalogRevisionToken, current.AccountCatalogRevisionToken) ||
            !HashesEqual(reviewed.ImportDependenciesRevisionToken, current.ImportDependenciesRevisionToken) ||
            reviewed.Targets.Count != current.Targets.Count)
        {
            return false;
        }
        // Both lists are sorted by key, so two snapshots whose targets arrive in a different order
        // still compare equal.
        return reviewed.Targets.OrderBy(static target => target.DestinationKey, StringComparer.Ordinal)
            .Zip(current.Targets.OrderBy(static target => target.DestinationKey, StringComparer.Ordinal))
            .All(static pair => string.Equals(
                    pair.First.DestinationKey,
                    pair.Second.DestinationKey,
                    StringComparison.Ordinal) &&
                HashesEqual(pair.First.RevisionToken, pair.Second.RevisionToken));
    }

    private void ValidateCategoryReferences(ImportReviewPackage package)
    {
        // Only positive category ids are considered. A name is kept only for ids that appear
        // exactly once in the catalog.
        var categories = LoadCategoriesFromFlatFile().Where(category => category.CategoryId > 0).ToArray();
        var existingCategoryIds = categories.Select(category => category.CategoryId).ToHashSet();
        var categoryNamesById = categories
            .GroupBy(category => category.CategoryId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().Name);
        // A mutation fails when its id is non-positive or absent, or when it carries a resolved
        // name that differs from the single catalog name. Example: if id 7 appears twice, a
        // mutation with CategoryId 7 passes only when ResolvedCategoryName is null.
        if (package.TransactionMutations.Any(mutation =>
                mutation.CategoryId.HasValue &&
                (mutation.CategoryId.Value <= 0 ||
                 !existingCategoryIds.Contains(mutation.CategoryId.Value) ||
                 mutation.ResolvedCategoryName is not null &&
                 (!categoryNamesById.TryGetValue(mutation.CategoryId.Value, out var currentName) ||
                  !string.Equals(mutation.ResolvedCategoryName, currentName, StringComparison.Ordinal)))))
        {
            throw new InvalidDataException(
                "A reviewed transaction points to a category that is missing or changed in the current category catalog.");
        }
    }

    /// <summary>
    /// A malformed value on either side yields false instead of throwing. The byte comparison is
    /// fixed-time, and FixedTimeEquals returns false for unequal lengths.
    /// </summary>
    private static bool HashesEqual(string left, string right)
    {
        if (!IsHex(left, Sha256HexLength) || !IsHex(right, Sha256HexLength))
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(left),
            Convert.FromHexString(right));
    }
}
