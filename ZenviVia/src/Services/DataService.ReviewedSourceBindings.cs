/*
 * Checks, removes and rebuilds what a reviewed import wrote to the flat data files: account
 * balances, ledger transactions and source-account bindings. Binding work runs as plan, then
 * classify, then check or write. MaterializeReviewedBindings turns the package's binding mutations
 * into plans, ClassifyReviewedBindingEvidence compares them with the OFX and generic binding
 * registries, and the pending-state check or the writer then acts on that result. Undo checks read
 * the current files and throw before anything is changed. Revision tokens hash data files with the
 * receipt's own OFX bindings taken out, so the tokens can be compared with ones computed before
 * those bindings existed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Settable string callback; nothing in this part of the class invokes it.
    /// </summary>
    public Action<string>? ImportReviewCommitCheckpoint { get; set; }

    /// <summary>
    /// Only reads files and throws, so a refused undo leaves every file unchanged. A receipt
    /// balance row that is already gone passes; only an edited row, or a newer balance on the same
    /// account, blocks the undo.
    /// </summary>
    private void EnsureReviewedBalancesUndoable(ImportReviewCommitReceipt receipt)
    {
        var balances = receipt.Balances ?? [];
        // With no balances and no transactions there is nothing to protect, so neither file is
        // read.
        if (balances.Count == 0 && !receipt.Transactions.Any())
            return;
        var current = LoadAccountBalancesFromFlatFile();
        // Ids written by this same receipt are excluded from the later-balance test below, so the
        // import's own newer rows do not block its undo.
        var receiptIds = balances.Select(balance => balance.BalanceId).ToHashSet();
        foreach (var balance in balances)
        {
            // SingleOrDefault throws if the file holds two rows with this id, which also stops the
            // undo.
            var row = current.SingleOrDefault(candidate => candidate.BalanceId == balance.BalanceId);
            if (row is not null && !ReviewedBalanceRowsEqual(MaterializeReceiptBalance(balance), row))
                throw new InvalidOperationException(
                    "A balance written by this import was edited. Full undo was refused before changing any file.");
            // Example: the receipt wrote balance 40 for account 7, and the file also has id 45 for
            // account 7 that is not in the receipt; id 45 is newer, so undo is refused.
            if (current.Any(candidate =>
                    candidate.AccountId == balance.AccountId && candidate.BalanceId > balance.BalanceId
                    && !receiptIds.Contains(candidate.BalanceId)))
                throw new InvalidOperationException(
                    "A later balance exists for an imported account. Full undo was refused before changing any file.");
        }

        var transactions = LoadLedgerTransactionsFromFlatFile();
        foreach (var transaction in receipt.Transactions)
        {
            var row = transactions.SingleOrDefault(candidate => candidate.TransactionId == transaction.TransactionId);
            // A transaction still counts as the import's own only while its Source equals the
            // receipt's ledger source; a missing row is accepted.
            if (row is not null
                && !string.Equals(row.Source, receipt.LedgerSource, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "A transaction written by this import was edited. Full undo was refused before changing any file.");
        }
    }

    /// <summary>
    /// Rebuilds the balance row that the receipt recorded, so it can be compared field by field
    /// with the current file. Duplicate field names make ToDictionary throw, and a missing field
    /// name throws on lookup.
    /// </summary>
    private static AccountBalance MaterializeReceiptBalance(ImportReviewCommittedBalance evidence)
    {
        var fields = evidence.Fields.ToDictionary(
            field => field.Name,
            field => field.Value,
            StringComparer.Ordinal);
        return new AccountBalance
        {
            BalanceId = evidence.BalanceId,
            AccountId = evidence.AccountId,
            AsOfDate = DateTime.ParseExact(fields["AsOfDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture),
            Balance = decimal.Parse(fields["Balance"], CultureInfo.InvariantCulture),
            LoanOutstanding = ParseCanonicalNullableMoney(fields["LoanOutstanding"]),
            Notes = fields["Notes"],
            Source = fields["Source"],
            VestedBalance = ParseCanonicalNullableMoney(fields["VestedBalance"])
        };
    }

    /// <summary>
    /// Rewrites account_balances.csv without the receipt's rows. Example: the file holds ids 1, 2
    /// and 3 and the receipt lists 2 and 3, so only row 1 is written back.
    /// </summary>
    private void DeleteReviewedBalances(ImportReviewCommitReceipt receipt)
    {
        var ids = (receipt.Balances ?? [])
            .Select(balance => balance.BalanceId)
            .ToHashSet();
        // With no receipt balances the file is left as it is rather than rewritten.
        if (ids.Count == 0)
            return;
        var retained = LoadAccountBalancesFromFlatFile()
            .Where(balance => !ids.Contains(balance.BalanceId))
            .ToList();
        WriteDataText("account_balances.csv", AccountBalanceAppendText(retained, true));
    }

    /// <summary>
    /// Builds one plan per "binding" mutation, sorted by OperationId in ordinal order, which
    /// doubles as the binding id. A DestinationKey missing from destinationAccountIds throws
    /// KeyNotFoundException.
    /// </summary>
    private IReadOnlyList<ImportReviewBindingPlan> MaterializeReviewedBindings(
        ImportReviewPackage package,
        IReadOnlyDictionary<string, int> destinationAccountIds)
    {
        // Duplicate binding ids among source accounts, or in the current generic registry below,
        // make ToDictionary throw.
        var sourceAccountsByBinding = package.SourceAccounts
            .Where(account => !string.IsNullOrEmpty(account.BindingId))
            .ToDictionary(
                account => account.BindingId!,
                account => account,
                StringComparer.Ordinal);
        var currentGenericByBinding = ReadAccountSourceBindings()
            .ToDictionary(binding => binding.BindingId, StringComparer.Ordinal);
        return package.EntityMutations
            .Where(mutation => mutation.EntityClass == "binding")
            .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
            .Select(mutation =>
            {
                var fields = mutation.Fields.ToDictionary(
                    field => field.Name,
                    field => field.Value,
                    StringComparer.Ordinal);
                var sourceAccount = sourceAccountsByBinding.GetValueOrDefault(mutation.OperationId);
                // A fresh record uses the package creation time as both first and last seen,
                // status "active" and identity version "ofx-v1"; the display name falls back to
                // empty when no source account carries this binding id.
                var genericBinding = new AccountSourceBindingRecord(
                    mutation.OperationId,
                    destinationAccountIds[mutation.DestinationKey],
                    "file",
                    "",
                    fields["InstitutionKey"],
                    "",
                    fields["SourceAccountKey"],
                    "",
                    sourceAccount?.DisplayName ?? "",
                    "",
                    package.CreatedAtUtc,
                    package.CreatedAtUtc,
                    null,
                    "active",
                    "ofx-v1",
                    package.NormalizationContractVersion);
                // When the id is already registered, the identity must still match. The existing
                // record then keeps its own status and last success, the earlier first-seen time
                // and the later last-seen time. Example: existing first seen before the package
                // and last seen after it keeps both values.
                if (currentGenericByBinding.TryGetValue(mutation.OperationId, out var currentGeneric))
                {
                    if (!SameAccountSourceBindingIdentity(currentGeneric, genericBinding))
                        throw new InvalidOperationException(
                            "A reviewed account source binding id now names different source identity. The pending receipt and package were preserved for recovery.");
                    genericBinding = genericBinding with
                    {
                        FirstSeenUtc = currentGeneric.FirstSeenUtc < package.CreatedAtUtc
                            ? currentGeneric.FirstSeenUtc
                            : package.CreatedAtUtc,
                        LastSeenUtc = currentGeneric.LastSeenUtc > package.CreatedAtUtc
                            ? currentGeneric.LastSeenUtc
                            : package.CreatedAtUtc,
                        LastSuccessUtc = currentGeneric.LastSuccessUtc,
                        Status = currentGeneric.Status
                    };
                }
                return new ImportReviewBindingPlan(
                    mutation.OperationId,
                    mutation.DestinationKey,
                    destinationAccountIds[mutation.DestinationKey],
                    fields["SourceAccountKey"],
                    fields["InstitutionKey"],
                    genericBinding);
            })
            .ToArray();
    }

    /// <summary>
    /// Reports mismatches through a result object instead of throwing, so each caller chooses its
    /// own error. An empty message means success. On failure, the sets hold only the ids accepted
    /// before the failing plan.
    /// </summary>
    private ImportReviewBindingEvidence ClassifyReviewedBindingEvidence(
        IReadOnlyList<ImportReviewBindingPlan> planned)
    {
        var ofxBindings = ReadOfxSourceBindings();
        var genericBindings = ReadAccountSourceBindings();
        var exactOfx = new HashSet<string>(StringComparer.Ordinal);
        var exactGeneric = new HashSet<string>(StringComparer.Ordinal);
        foreach (var plan in planned)
        {
            var existingOfx = ofxBindings
                .Where(binding => string.Equals(binding.BindingId, plan.BindingId, StringComparison.Ordinal))
                .ToArray();
            if (existingOfx.Length > 0)
            {
                var expected = OfxBindingFor(plan);
                // An OFX id must appear exactly once and compare equal to the planned record, or
                // the id now points at other evidence.
                if (existingOfx.Length != 1 || existingOfx[0] != expected)
                    return new ImportReviewBindingEvidence(exactOfx, exactGeneric,
                        "A reviewed OFX source binding id now names different source evidence. The pending receipt and package were preserved for recovery.");
                exactOfx.Add(plan.BindingId);
            }

            var existingGeneric = genericBindings
                .Where(binding => string.Equals(binding.BindingId, plan.BindingId, StringComparison.Ordinal))
                .ToArray();
            if (existingGeneric.Length > 0)
            {
                // Generic records only need the same identity to pass, but only a fully equal
                // record counts as exact. A record that matches in identity but differs in
                // timestamps or status is still written by the materializing overload.
                if (existingGeneric.Length != 1 || !SameAccountSourceBindingIdentity(existingGeneric[0], plan.GenericBinding))
                    return new ImportReviewBindingEvidence(exactOfx, exactGeneric,
                        "A reviewed account source binding id now names different source evidence. The pending receipt and package were preserved for recovery.");
                if (existingGeneric[0] == plan.GenericBinding)
                    exactGeneric.Add(plan.BindingId);
            }
        }

        return new ImportReviewBindingEvidence(exactOfx, exactGeneric, "");
    }

    /// <summary>
    /// Throws the classification failure first. The receipt must hold as many bindings as there are
    /// plans, which compares counts only, not ids.
    /// </summary>
    private void EnsurePendingReviewedBindingState(
        ImportReviewCommitReceipt receipt,
        IReadOnlyList<ImportReviewBindingPlan> planned,
        ImportReviewBindingEvidence evidence)
    {
        if (evidence.FailureMessage.Length > 0)
            throw new InvalidOperationException(evidence.FailureMessage);
        var bindings = receipt.Bindings ?? [];
        if (bindings.Count != planned.Count)
            throw new InvalidDataException("The pending import receipt does not cover its reviewed source bindings.");
        foreach (var binding in bindings)
        {
            var exactExistingEvidence = evidence.ExactBindingIds.Contains(binding.OperationId);
            // A binding the receipt did not create must already exist exactly as reviewed;
            // otherwise it was removed or changed while the receipt was pending.
            if (!binding.CreatedByReceipt && !exactExistingEvidence)
                throw new InvalidOperationException(
                    "A source binding that existed when this import was reviewed is now missing. The pending receipt and package were preserved for recovery.");
        }
    }

    /// <summary>
    /// Writes only what is not already exact, so running it again after a partial write skips
    /// bindings that are already in place.
    /// </summary>
    private void MaterializeReviewedBindings(
        IReadOnlyList<ImportReviewBindingPlan> planned,
        ImportReviewBindingEvidence evidence)
    {
        if (evidence.FailureMessage.Length > 0)
            throw new InvalidOperationException(evidence.FailureMessage);
        foreach (var plan in planned)
        {
            if (!evidence.ExactBindingIds.Contains(plan.BindingId))
                SaveOfxSourceBindingCore(OfxBindingFor(plan));
            if (!evidence.ExactAccountSourceBindingIds.Contains(plan.BindingId))
                UpsertAccountSourceBindingCore(plan.GenericBinding);
        }
    }

    /// <summary>
    /// A missing file hashes as empty text. The first entry tags the token kind, so this token is
    /// distinct from the existing-target token even over similar files.
    /// </summary>
    private string CurrentImportReviewDependenciesRevisionTokenIgnoringReceiptBindings(
        ImportReviewCommitReceipt receipt)
    {
        string Read(string fileName) => DataFileExists(fileName) ? ReadDataText(fileName) : "";
        var bindingText = CurrentImportReviewBindingTextIgnoringReceiptBindings(receipt);
        return HashCanonical([
            "import-review-dependencies-v1",
            Read("categories.csv"),
            Read("account_balances.csv"),
            bindingText,
            Read("payee-rules.csv")
        ]);
    }

    /// <summary>
    /// Covers transactions, accounts, bindings, categories and payee rules, joined with NUL
    /// separators and SHA-256 hashed into uppercase hex. That digest is then combined with the
    /// account's balance revision token under a second tag.
    /// </summary>
    private string CurrentImportReviewExistingTargetRevisionTokenIgnoringReceiptBindings(
        ImportReviewCommitReceipt receipt,
        int accountId)
    {
        string Read(string fileName) => DataFileExists(fileName) ? ReadDataText(fileName) : "";
        var dependencyText = string.Join('\0', [
            "transaction-import-review-v2",
            accountId.ToString(CultureInfo.InvariantCulture),
            Read("transactions.csv"),
            Read("accounts.csv"),
            CurrentImportReviewBindingTextIgnoringReceiptBindings(receipt),
            Read("categories.csv"),
            Read("payee-rules.csv")
        ]);
        var dependencyHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(dependencyText)));
        return HashCanonical([
            "import-review-existing-target-v1",
            dependencyHash,
            BalanceImportRevisionToken(accountId)]);
    }

    /// <summary>
    /// Returns the OFX registry text as it would read without the bindings this receipt created.
    /// Receipt bindings that already existed stay in the text.
    /// </summary>
    private string CurrentImportReviewBindingTextIgnoringReceiptBindings(ImportReviewCommitReceipt receipt)
    {
        string Read(string fileName) => DataFileExists(fileName) ? ReadDataText(fileName) : "";
        var ofx = ReadOfxSourceBindings();
        foreach (var evidence in (receipt.Bindings ?? []).Where(binding => binding.CreatedByReceipt))
        {
            // Each created binding must still appear exactly once and equal its receipt form
            // before it is removed from the list; any other state throws.
            var expected = OfxBindingFor(evidence);
            var existing = ofx
                .Where(binding => string.Equals(
                    binding.BindingId, evidence.OperationId, StringComparison.Ordinal))
                .ToArray();
            if (existing.Length > 0)
            {
                if (existing.Length != 1 || existing[0] != expected)
                    throw new InvalidOperationException(
                        "A reviewed OFX source binding changed while its receipt was pending. The receipt and package were preserved for recovery.");
                ofx.Remove(existing[0]);
            }
        }

        // A registry that did not exist at preparation, with nothing left, yields "" to match
        // reading a missing file. A null flag re-serializes the list instead. Without receipt
        // bindings the file is read unchanged.
        if ((receipt.Bindings?.Count ?? 0) > 0)
            return receipt.OfxBindingRegistryExistedAtPreparation == false
                && ofx.Count == 0
                ? ""
                : OfxSourceBindingsText(ofx);
        return Read(OfxSourceBindingsFile);
    }

    /// <summary>
    /// Argument order is id, account, source account key and institution key; both overloads must
    /// keep it so that equality checks line up.
    /// </summary>
    private static OfxSourceBinding OfxBindingFor(ImportReviewBindingPlan plan)
        => new(
            plan.BindingId,
            plan.AccountId,
            plan.SourceAccountKey,
            plan.InstitutionKey);

    /// <summary>
    /// Rebuilds an OFX binding from the receipt's named fields; a missing field name throws
    /// KeyNotFoundException.
    /// </summary>
    private static OfxSourceBinding OfxBindingFor(ImportReviewCommittedBinding evidence)
    {
        var fields = evidence.Fields.ToDictionary(
            field => field.Name,
            field => field.Value,
            StringComparer.Ordinal);
        return new OfxSourceBinding(
            evidence.OperationId,
            evidence.AccountId,
            fields["SourceAccountKey"],
            fields["InstitutionKey"]);
    }

    /// <summary>
    /// Returns null unless kind, identity version, normalization version and first-seen time are
    /// all present. The record uses first seen for both timestamps, status "active", and the
    /// official name, or empty text, as display name.
    /// </summary>
    private static AccountSourceBindingRecord? AccountSourceBindingFor(
        ImportReviewCommittedBinding evidence)
    {
        if (string.IsNullOrEmpty(evidence.SourceKind)
            || string.IsNullOrEmpty(evidence.SourceIdentityVersion)
            || string.IsNullOrEmpty(evidence.NormalizationVersion)
            || evidence.FirstSeenUtc is null)
            return null;
        var fields = evidence.Fields.ToDictionary(
            field => field.Name,
            field => field.Value,
            StringComparer.Ordinal);
        return new AccountSourceBindingRecord(
            evidence.OperationId,
            evidence.AccountId,
            evidence.SourceKind,
            "",
            fields["InstitutionKey"],
            "",
            fields["SourceAccountKey"],
            "",
            evidence.OfficialName ?? "",
            "",
            evidence.FirstSeenUtc.Value,
            evidence.FirstSeenUtc.Value,
            null,
            "active",
            evidence.SourceIdentityVersion,
            evidence.NormalizationVersion);
    }

    /// <summary>
    /// Same rule and record shape as the committed-binding overload, but reads the keys from
    /// rollback evidence properties instead of a field list.
    /// </summary>
    private static AccountSourceBindingRecord? AccountSourceBindingFor(
        ImportReviewRollbackBinding evidence)
    {
        if (string.IsNullOrEmpty(evidence.SourceKind)
            || string.IsNullOrEmpty(evidence.SourceIdentityVersion)
            || string.IsNullOrEmpty(evidence.NormalizationVersion)
            || evidence.FirstSeenUtc is null)
            return null;
        return new AccountSourceBindingRecord(
            evidence.BindingId,
            evidence.AccountId,
            evidence.SourceKind,
            "",
            evidence.InstitutionKey,
            "",
            evidence.SourceAccountKey,
            "",
            evidence.OfficialName ?? "",
            "",
            evidence.FirstSeenUtc.Value,
            evidence.FirstSeenUtc.Value,
            null,
            "active",
            evidence.SourceIdentityVersion,
            evidence.NormalizationVersion);
    }
}
