using System.Text.Json;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    // Preview stamps the matched preset's contract onto the staged copy before
    // writing it, so the confirmation step applies the reviewed shape rather
    // than recomputing it:
    //  - whether the rows are account activity;
    //  - the money-normalization contract version; and
    //  - a generic spreadsheet's reviewed account-routing columns, which
    //    remain mandatory at final import.
    // Cleared for every other format, so a different upload applies none.
    private static void StampPresetContracts(StagedFile staged)
    {
        // An invoice history report is rejected before preset matching, so it never gets stamped
        // with a contract.
        if (FreshBooksHistory.IsHistoryReport(staged.Headers))
            throw new InvoiceHistoryReportException();
        var p = ImportPresets.Match(staged.Headers, staged.SourceUrl);
        staged.RowsAreAccountActivity = p?.RowsAreAccountActivity == true;
        staged.MoneyNormalizationContractVersion =
            p?.MoneyNormalizationContractVersion ?? "manual-mapping-v1";
        // These are the column indexes that the preset's own mapping assigns to Account. The list
        // is empty when no preset matched or the preset needs no reviewed routing.
        staged.RequiredAccountRoutingColumns = p is not null &&
            ImportPresets.RequiresReviewedAccountRouting(p, staged.Headers)
            ? ImportPresets.BuildMapping(p, staged.Headers)
                .Select((field, index) => (Field: field, Index: index))
                .Where(item => string.Equals(item.Field, AccountField, StringComparison.Ordinal))
                .Select(item => item.Index)
                .ToArray()
            : [];
    }

    private static IReadOnlyList<int> RequiredAccountRoutingColumnsFor(StagedFile staged)
    {
        // Stored indexes are clipped to the header range, deduplicated and sorted ascending,
        // because the caller compares them in order. For example, [3, 1, 3, 9] with five headers
        // becomes [1, 3].
        var explicitColumns = (staged.RequiredAccountRoutingColumns ?? [])
            .Where(index => index >= 0 && index < staged.Headers.Length)
            .Distinct()
            .OrderBy(index => index)
            .ToArray();
        // An empty stored list, whether never stamped or stamped empty, falls back to matching the
        // preset again from headers and source.
        if (explicitColumns.Length > 0) return explicitColumns;
        var preset = ImportPresets.Match(staged.Headers, staged.SourceUrl);
        if (preset is null || !ImportPresets.RequiresReviewedAccountRouting(preset, staged.Headers))
            return [];
        return ImportPresets.BuildMapping(preset, staged.Headers)
            .Select((field, index) => (Field: field, Index: index))
            .Where(item => string.Equals(item.Field, AccountField, StringComparison.Ordinal))
            .Select(item => item.Index)
            .ToArray();
    }

    /// <summary>
    /// A null, empty or whitespace stored version counts as missing. The preset is then matched
    /// again, and the manual-mapping version is the last fallback.
    /// </summary>
    private static string MoneyNormalizationContractVersionFor(StagedFile staged)
        => !string.IsNullOrWhiteSpace(staged.MoneyNormalizationContractVersion)
            ? staged.MoneyNormalizationContractVersion!
            : ImportPresets.Match(staged.Headers, staged.SourceUrl)?.MoneyNormalizationContractVersion
                ?? "manual-mapping-v1";

    private static bool TryValidateRequiredAccountRouting(StagedFile staged, string[] fieldMapping,
        string targetType, out string error)
    {
        error = "";
        var required = RequiredAccountRoutingColumnsFor(staged);
        if (required.Count == 0) return true;
        // This list is ascending by construction, so SequenceEqual against the sorted required
        // list compares the same columns. An extra Account column, or a missing one, fails the
        // check.
        var actual = (fieldMapping ?? [])
            .Select((field, index) => (Field: field, Index: index))
            .Where(item => string.Equals(item.Field, AccountField, StringComparison.Ordinal))
            .Select(item => item.Index)
            .ToArray();
        // When routing is required, any target other than "transactions" fails. A mapping whose
        // length differs from the header count also fails, since its indexes would no longer line
        // up with the reviewed columns.
        if (!string.Equals(targetType, "transactions", StringComparison.Ordinal) ||
            fieldMapping is null || fieldMapping.Length != staged.Headers.Length ||
            !actual.SequenceEqual(required))
        {
            error = "This household export names the account for each row. " +
                    "Keep its Account column mapped to Account and review every destination " +
                    "before importing; nothing was saved.";
            return false;
        }
        return true;
    }

    private static bool TryValidateLockedImportContract(
        StagedFile staged,
        string[] fieldMapping,
        string? dateFormat,
        string targetType,
        bool confirmSourceAccount,
        out string error)
    {
        error = "";
        // A staged file with no locked contract always passes.
        if (!staged.HasLockedImportContract) return true;
        // Row identities must pair one-to-one with rows. The mapping, date format and target type
        // must equal the locked values ordinally, element by element.
        if (staged.SourceRowIdentities.Length != staged.Rows.Count ||
            fieldMapping is null ||
            !staged.LockedFieldMapping.AsSpan().SequenceEqual(fieldMapping, StringComparer.Ordinal) ||
            !string.Equals(dateFormat, staged.LockedDateFormat, StringComparison.Ordinal) ||
            !string.Equals(targetType, staged.LockedTargetType, StringComparison.Ordinal))
        {
            error = "The verified OFX/QFX import contract changed. Re-upload the file before continuing.";
            return false;
        }
        // The contract is checked before the account confirmation, so a changed contract always
        // asks for a re-upload first.
        if (!confirmSourceAccount)
        {
            error = $"Confirm that this {staged.SourceAccountKind} ending " +
                    $"{staged.SourceAccountLast4} belongs in the account you selected.";
            return false;
        }
        return true;
    }

    public IActionResult OnPostAdjustReviewPackage(
        string stagingId,
        string packageId,
        string packageHash,
        string? batchId = null)
    {
        try
        {
            RetireCsvReviewPackage(stagingId, packageId, packageHash);
        }
        catch (FileNotFoundException)
        {
            // Another tab or Back navigation already retired this exact review.
            // Return to the generic choices rather than resurrecting its mapping.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not retire a hash-bound import review before adjusting its mapping");
            ErrorMessage = "BrimeMex could not safely retire that review package, so it kept the " +
                "current review in place. Close any program holding the DataFolder file and try " +
                "Adjust mapping again.";
        }
        return RedirectToPage(new { stagingId, batchId });
    }

    private void RetireCsvReviewPackage(string stagingId, string packageId, string packageHash)
    {
        // The lease is held across the ownership check, the cancel and the staged save, so no
        // other import can change the package or the staged file in between.
        using var _ = _data.AcquireDataWriteLease();
        var staged = LoadStaged(stagingId);
        if (staged?.ReviewedCsvOptions is not null)
        {
            var reviewBytes = ReadStagedReviewBytes(stagingId);
            // Ownership and byte fingerprint are verified before anything is cancelled. Any
            // exception here leaves the package and the reviewed options untouched.
            RequireCsvReceiptOwner(staged, reviewBytes, packageId, packageHash);
            var reviewPackage = _data.LoadImportReviewPackage(packageId, packageHash);
            if (!string.Equals(
                    reviewPackage.Package.StagedSourceFingerprint,
                    Services.DataService.ComputeImportSourceFingerprint(reviewBytes),
                    StringComparison.Ordinal))
                throw new InvalidOperationException("This review belongs to different staged bytes.");
        }

        // The package is cancelled even when the staged file is missing or carries no reviewed
        // options.
        _data.CancelImportReviewPackage(packageId, packageHash);
        if (staged?.ReviewedCsvOptions is not null)
        {
            // The reviewed options are cleared only after the package is retired, so a failed
            // cancel keeps the review in force.
            staged.ReviewedCsvOptions = null;
            SaveStaged(staged);
        }
    }

    public IActionResult OnPostAnswerSignQuestion(string stagingId, int amountColumn,
        string readAs, string? returnTo = null, bool businessQuickStart = false,
        string? batchId = null, string? packageId = null, string? packageHash = null)
    {
        Staged = LoadStaged(stagingId);
        var mapping = ReadPendingMapping(stagingId);
        var draft = ReadReviewDraft(stagingId);
        if (Staged is null || mapping is null || draft is null)
        {
            ErrorMessage = "BrimeMex couldn’t bring back this review’s choices, so nothing changed. " +
                           "Answer the question at the top of the mapping step below — " +
                           "both answers are there.";
            return RedirectToPage(new { stagingId, batchId });
        }

        var fieldMapping = mapping.FieldMapping.ToArray();
        // Only these two readings are accepted. Any other value sends the user back to the mapping
        // step.
        bool readsColumn = readAs == "Amount (outflow)" || readAs == "Amount (signed)";
        // Route names mean the amount is split by routing, which this shortcut does not answer.
        // The column must still be read as one of the two questioned amount kinds.
        if (!readsColumn || mapping.RouteNames.Length != 0 ||
            amountColumn < 0 || amountColumn >= fieldMapping.Length ||
            fieldMapping[amountColumn] is not ("Amount (signed)" or "Amount (outflow)"))
        {
            ErrorMessage = "That column is no longer read as an amount the question can answer here. " +
                           "Answer it on the mapping step below, then preview again.";
            return RedirectToPage(new { stagingId, batchId });
        }

        // Retiring happens only when both package references are present. A partial reference
        // skips retirement and goes straight to preview.
        if (!string.IsNullOrEmpty(packageId) && !string.IsNullOrEmpty(packageHash))
        {
            try { RetireCsvReviewPackage(stagingId, packageId!, packageHash!); }
            catch (FileNotFoundException)
            {
                // Another tab or Back navigation already retired this exact
                // review; continue with the current staged bytes.
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not retire a hash-bound import review before re-reading its amount column");
                ErrorMessage = "BrimeMex could not safely retire that review package, so it kept the " +
                    "current review in place. Close any program holding the DataFolder file and try again.";
                return RedirectToPage(new { stagingId, batchId });
            }
        }

        // The preview is rebuilt from the pending mapping and draft, with the answer passed in its
        // formatted form.
        return OnPostPreview(stagingId, fieldMapping, draft.AccountId, mapping.DateFormat,
            mapping.TargetType, draft.SaveProfile, draft.ProfileName, mapping.EquityShape,
            returnTo, businessQuickStart, draft.NewBusinessAccountName, draft.NewBusinessInstitution,
            false, null, null, null, null, batchId,
            new ImportSignAnswer(amountColumn, readAs).Format());
    }

    // The question only matters when its readings would change what lands;
    // when nothing would be added, its warning and column marker are dropped.
    private static void DropSignQuestionWhenNothingLands(ImportPreviewVm vm, ImportSignQuestion question)
    {
        // A zero or negative add count both count as "nothing lands".
        if (question is not null && vm.WouldAdd <= 0)
        {
            vm.Warnings.Remove(question.Message);
            vm.SignQuestionColumn = null;
        }
    }

    public IActionResult OnPostCancel(string stagingId, string? batchId = null,
        string? packageId = null, string? packageHash = null)
    {
        // Both messages are cleared so the finally block sees only errors from this request.
        ErrorMessage = null;
        CancellationRecoveryMessage = null;
        using var _ = _data.AcquireDataWriteLease();
        try
        {
            var staged = LoadStaged(stagingId);
            if (staged?.ReviewedCsvOptions is not null)
            {
                var reviewBytes = ReadStagedReviewBytes(stagingId);
                RequireCsvReceiptOwner(staged, reviewBytes, packageId, packageHash);
            }
            return CancelStagedReview(stagingId, batchId, packageId, packageHash);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not safely cancel the staged import");
            ErrorMessage = "This file has an import that still needs recovery. BrimeMex kept its " +
                           "review and temporary file. Open the current review and finish the " +
                           "earlier import.";
            return RedirectToPage(new { stagingId, batchId });
        }
        finally
        {
            // The recovery message copies whatever error this request set, or null, but only when
            // encryption is locked and the service allows cancellation to pass an unreadable
            // registry.
            if (_data.EncryptionLocked && _data.ImportCancellationCanPassUnreadableRegistry())
                CancellationRecoveryMessage = ErrorMessage;
        }
    }

    private IActionResult CancelStagedReview(string stagingId, string? batchId,
        string? packageId, string? packageHash)
    {
        // The staged review is the last durable carrier of its committed
        // reservations. A cancel hands them to the journal first and keeps
        // staging in place whenever that hand-off cannot be completed.
        // Runs inside the caller's lease: cancel must not race another
        // import for either the review package or the staged file.
        if (!string.IsNullOrWhiteSpace(packageId) || !string.IsNullOrWhiteSpace(packageHash))
        {
            // Supplying only one of the two references is treated as a broken request. Nothing is
            // cancelled or deleted.
            if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(packageHash))
            {
                ErrorMessage = "That review package reference is incomplete, so BrimeMex kept both " +
                               "the review and staged file in place.";
                return RedirectToBatchOrImport(batchId, stagingId);
            }
            try
            {
                // The package is retired before the staged file is touched. If this fails, the
                // staged file stays too.
                _data.CancelImportReviewPackage(packageId!, packageHash!);
            }
            catch (FileNotFoundException)
            {
                // Retrying a cancel can find the review already retired. The
                // staged-file/journal cleanup below is idempotent.
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not retire a hash-bound import review during cancellation");
                ErrorMessage = "BrimeMex could not safely cancel that durable review package, so it " +
                    "kept the staged file too. Close any program holding the DataFolder file and " +
                    "cancel it again.";
                return RedirectToBatchOrImport(batchId, stagingId);
            }
        }
        IReadOnlyList<string>? carriedByStaged = null;
        // Identifiers that are not staging ids skip loading, the hand-off and journal settling.
        // Only the package cancel and redirect apply to them.
        if (IsStagingId(stagingId))
        {
            var stagedFile = LoadStaged(stagingId);
            // An unreadable survivor could itself still carry the work list:
            // deleting it would lose that record, so fail closed.
            if (stagedFile is null && _data.DataFileExists(StagingFile(stagingId)))
            {
                ErrorMessage = "BrimeMex cannot read this review, so it kept it in place as the " +
                               "last record of what its cleanup may still owe. Cancelling again " +
                               "will not remove it; nothing else is needed — the details stay " +
                               "preserved.";
                return RedirectToBatchOrImport(batchId, stagingId);
            }
            // This is null when the staged file is absent, in which case no hand-off is attempted.
            carriedByStaged = stagedFile?.CommittedReservations;
        }
        if (carriedByStaged is { Count: > 0 } &&
            !TryHandOffCommittedReservations(stagingId, carriedByStaged, out var blockedForGood))
        {
            ErrorMessage = blockedForGood
                ? "BrimeMex kept it in place on purpose — this review is the last record of cleanup " +
                  "entries that cannot be read, and cancelling again will not remove it. Nothing else " +
                  "is needed; the details stay preserved."
                : "BrimeMex could not finish cleaning up this review, so it kept it in place rather " +
                  "than leave the account recovery half-done. Close any program holding the " +
                  "DataFolder file and cancel it again.";
            return RedirectToBatchOrImport(batchId, stagingId);
        }

        // The order matters. The staged file is deleted only after the journal covers its
        // reservations, and settling runs afterwards, so at every moment one durable record names
        // the owed work.
        DeleteStaged(stagingId);
        ForgetMappingStep();
        // The staged copy is passed so that an empty journal can be rewritten from it before
        // settling.
        if (IsStagingId(stagingId)) RetireCommittedReservations(stagingId, carriedByStaged);
        return RedirectToBatchOrImport(batchId, stagingId);
    }

    // Settles the committed import-account reservations recorded in a staged
    // import's journal. Each entry is checked against the reservation
    // registry: entries the registry no longer holds are complete, entries
    // still held for the same account are released, and entries held for a
    // different account are left in place. The journal is deleted only when
    // nothing is left owing.
    private void RetireCommittedReservations(string stagingId,
        IReadOnlyList<string>? carriedByStaged = null)
    {
        // When the journal is empty, the review's own copy is written back
        // first so a later retry can still name the work. An unreadable
        // journal is left untouched.
        var journalFile = CommittedReservationsFile(stagingId);
        var text = "";
        var unreadable = false;
        // A read failure is kept apart from an empty journal. Settling stops without writing, so
        // unreadable contents are never replaced.
        try { text = _data.ReadDataText(journalFile); }
        catch (Exception ex)
        {
            unreadable = true;
            _log.LogDebug(ex, "Could not read the committed-reservation journal");
        }
        if (unreadable) return;
        // If the rewrite fails, it is only logged. This run still settles from the in-memory text,
        // and the journal stays empty for any retry.
        if (text.Length == 0 && carriedByStaged is { Count: > 0 })
        {
            text = string.Join('\n', carriedByStaged);
            try { _data.WriteDataText(journalFile, text); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not re-establish the committed-reservation journal " +
                                    "during cancel");
            }
        }
        // The journal is deleted only when nothing is owed. Deletion failures are logged, not
        // thrown.
        if (text.Length == 0)
        {
            // Nothing is owed; remove the empty or missing journal.
            TryDeleteCommittedJournal(journalFile);
            return;
        }

        // Continue after a release conflict so every independent entry gets
        // its own chance, and never delete the journal while anything is
        // left owing.
        var allReleased = true;
        // Entries that cannot be parsed; kept verbatim.
        var unreadableRows = new List<string>();
        // Entries the registry holds for a different account; kept verbatim.
        var stuckRows = new List<string>();
        var entries = SplitCommittedReservationEntries(text);
        foreach (var entry in entries)
        {
            // An entry that cannot be parsed blocks deletion but does not stop later entries from
            // being settled.
            if (!TryParseCommittedReservation(entry.Trim(), out var operationId, out var accountId))
            {
                unreadableRows.Add(entry);
                continue;
            }
            // A row the registry no longer holds is a completed entry.
            int? registered;
            try { registered = _data.ImportAccountReservationId(operationId); }
            catch (Exception ex)
            {
                // A registry error is neither complete nor stuck. It keeps the journal without
                // being counted in the blocked logs.
                allReleased = false;
                _log.LogWarning(ex, "Could not check a committed import account reservation against the registry");
                continue;
            }
            // A null answer means the registry no longer holds the entry, so it is already
            // complete and not released again.
            if (registered == null) continue;
            // An entry held for another account is left alone, since releasing it would free
            // someone else's reservation.
            if (registered != accountId)
            {
                stuckRows.Add(entry);
                continue;
            }
            try { _data.CompleteImportAccountReservation(operationId, accountId); }
            catch (Exception ex)
            {
                allReleased = false;
                _log.LogWarning(ex, "Could not retire a committed import account reservation");
            }
        }
        // The journal is kept whole, including entries released in this run. A retry finds those
        // no longer registered and skips them as complete.
        if (!allReleased || unreadableRows.Count > 0 || stuckRows.Count > 0)
        {
            if (unreadableRows.Count > 0)
                _log.LogWarning("Import cleanup for {StagingId} is blocked: {Count} entry(ies) " +
                    "cannot be read. The journal is preserved verbatim.", stagingId, unreadableRows.Count);
            if (stuckRows.Count > 0)
                _log.LogWarning("Import cleanup for {StagingId} is blocked: {Count} entry(ies) " +
                    "cannot be reconciled with the account registry. The journal is " +
                    "preserved verbatim.", stagingId, stuckRows.Count);
            return;
        }
        TryDeleteCommittedJournal(journalFile);
    }

    // Journal entry parsing and splitting live in ImportAccountReservationJournal
    // so every reader shares one definition.
    private static bool TryParseCommittedReservation(string entry, out string operationId,
        out int accountId)
        => ImportAccountReservationJournal.TryParseEntry(entry, out operationId, out accountId);

    /// <summary>
    /// This is the comparison key: the trimmed operation id, a colon, then the account id in
    /// invariant digits, for example "op-7:42".
    /// </summary>
    private static string NormalizeCommittedReservation(string operationId, int accountId)
        => operationId.Trim() + ":" + accountId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static IReadOnlyList<string> SplitCommittedReservationEntries(string text)
        => ImportAccountReservationJournal.SplitEntries(text);

    private void TryDeleteCommittedJournal(string journalFile)
    {
        try { _data.DeleteDataFile(journalFile); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not remove the committed-reservation journal");
        }
    }

    private bool TryWriteCommittedReservationsJournal(string stagingId,
        List<(string OperationId, int AccountId)> reservations)
    {
        // An empty list needs no journal and reports success without writing.
        if (reservations.Count == 0) return true;
        try
        {
            _data.WriteDataText(
                CommittedReservationsFile(stagingId),
                string.Join('\n', reservations.Select(entry => entry.OperationId + ":" + entry.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not write the committed-reservation journal before staged cleanup");
            return false;
        }
    }

    // The hand-off half of cleanup: make the journal cover every reservation
    // the staged review still names before that review may be deleted. Returns
    // false when the review must keep its carrier role. `blockedForGood` is set
    // when the carried list or the journal holds entries that cannot be read,
    // so retrying cannot help.
    private bool TryHandOffCommittedReservations(string stagingId,
        IReadOnlyList<string> carried, out bool blockedForGood)
    {
        blockedForGood = false;
        var journalFile = CommittedReservationsFile(stagingId);

        // Ordinal set, so duplicate carried entries collapse to one required key.
        var required = new HashSet<string>(StringComparer.Ordinal);
        var unreadableCount = 0;
        foreach (var entry in carried)
        {
            var trimmed = (entry ?? "").Trim();
            if (trimmed.Length > 0 && TryParseCommittedReservation(
                    trimmed, out var operationId, out var accountId))
                required.Add(NormalizeCommittedReservation(operationId, accountId));
            else
                unreadableCount++;
        }
        // A single unreadable carried entry blocks the hand-off for good. Retrying cannot make it
        // parse.
        if (unreadableCount > 0)
        {
            // The carrier itself is unreadable: never discard it — it is the
            // only remaining record of owed work this app can see.
            blockedForGood = true;
            _log.LogWarning("Staged review for {StagingId} carries {Count} entry(ies) that cannot " +
                            "be read; keeping the review as the last handle.", stagingId, unreadableCount);
            return false;
        }
        // This is reached only when every carried entry is blank-free and parseable. With the
        // caller's non-empty list, it returns early only if carried was empty.
        if (required.Count == 0) return true;

        // A journal that already covers the list is left as is, so a repeated cancel does not
        // rewrite it.
        if (CommittedJournalCovers(journalFile, required)) return true;

        // A journal that cannot be read at all also counts as unreadable here, so it is never
        // overwritten.
        if (JournalHoldsUnreadableEntries(journalFile))
        {
            // Data this app cannot read is never overwritten. Keep the staged
            // review as the carrier.
            blockedForGood = true;
            _log.LogWarning("Committed-reservation journal for {StagingId} holds entries " +
                            "that cannot be read; not overwriting it, and keeping the staged " +
                            "review.", stagingId);
            return false;
        }

        // Union with whatever else the journal holds and rewrite in one shot:
        // other imports' entries are never ours to drop here.
        var merged = new List<string>(required);
        // Entries are rewritten in normalized form. Any parseable entry belonging to another
        // import is preserved, and earlier checks guarantee no unparseable ones are present.
        foreach (var key in ReadCommittedJournalEntries(journalFile))
            if (!required.Contains(key)) merged.Add(key);
        try
        {
            _data.WriteDataText(journalFile, string.Join('\n', merged));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not hand the committed reservations to the journal during cancel");
            return false;
        }
        // The write is confirmed by reading it back. A write that silently fell short still keeps
        // the staged review.
        if (CommittedJournalCovers(journalFile, required)) return true;
        _log.LogWarning("Committed-reservation journal for {StagingId} still does not contain the " +
                        "carried work list after writing it; keeping the staged review.", stagingId);
        return false;
    }

    // The journal's parseable entries, normalized; an unreadable journal reads as empty.
    private List<string> ReadCommittedJournalEntries(string journalFile)
    {
        var keys = new List<string>();
        string text;
        try
        {
            text = _data.ReadDataText(journalFile);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Committed-reservation journal could not be read");
            return keys;
        }
        if (text.Length == 0) return keys;
        foreach (var entry in SplitCommittedReservationEntries(text))
        {
            if (TryParseCommittedReservation(entry.Trim(), out var operationId, out var accountId))
                keys.Add(NormalizeCommittedReservation(operationId, accountId));
        }
        return keys;
    }

    /// <summary>
    /// Coverage is a subset test. Extra journal entries never cause failure.
    /// </summary>
    private bool CommittedJournalCovers(string journalFile, HashSet<string> required)
    {
        var have = new HashSet<string>(ReadCommittedJournalEntries(journalFile), StringComparer.Ordinal);
        return required.IsSubsetOf(have);
    }

    // Counts entries that block cleanup: those that cannot be parsed, and
    // those the reservation registry holds for a different account.
    private System.ValueTuple<int?, int> CountBlockedEntries(IEnumerable<string> entries)
    {
        var unreadable = 0;
        var stuck = 0;
        foreach (var entry in entries)
        {
            if (!TryParseCommittedReservation((entry ?? "").Trim(), out var operationId, out var accountId))
            {
                unreadable++;
                continue;
            }
            // An entry the registry no longer holds is complete; one held for
            // another account is stuck.
            try
            {
                var registered = _data.ImportAccountReservationId(operationId);
                // Registry failures and entries the registry no longer holds both count as neither
                // unreadable nor stuck.
                if (registered is int heldFor && heldFor != accountId) stuck++;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Could not check a journal entry against the reservation registry");
            }
        }
        return (unreadable, stuck);
    }

    private System.ValueTuple<int?, int> CountBlockedJournalEntries(string journalFile)
    {
        string text;
        try
        {
            text = _data.ReadDataText(journalFile);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Committed-reservation journal could not be read");
            return (null, 0);
        }
        // An empty or missing journal reports nothing blocked. A read failure reports an unknown
        // unreadable count.
        return text.Length == 0 ? (0, 0) : CountBlockedEntries(SplitCommittedReservationEntries(text));
    }

    // Conservative byte authority for cancellation: unlike CountBlockedJournalEntries,
    // this fails closed on a read exception, so a temporary share lock cannot
    // turn unreadable ownership into an empty, overwritable list.
    private bool JournalHoldsUnreadableEntries(string journalFile)
    {
        string text;
        try
        {
            text = _data.ReadDataText(journalFile);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Committed-reservation journal could not be read");
            return true;
        }
        if (text.Length == 0) return false;
        foreach (var entry in SplitCommittedReservationEntries(text))
            if (!TryParseCommittedReservation(entry.Trim(), out _, out _)) return true;
        return false;
    }

    // Every review or journal that still owes committed naming work, for
    // Index's blocked-cleanup list. Enumerated from the staging directory
    // rather than the session's stagingId, so a later import in the same
    // session does not mask one left from an earlier import.
    private List<BlockedCleanup> LoadBlockedCleanups()
    {
        // Keyed by staging id. A readable review with carried entries replaces the journal's
        // counts for the same id, and an unreadable review replaces them with an unknown count.
        var found = new Dictionary<string, (int? Unreadable, int Stuck)>(StringComparer.Ordinal);
        try
        {
            var paths = _data.EnumerateDataFilesRecursive("_staging").ToList();
            // A .committed journal can survive a cancel whose review was lost
            // afterward — still blocked and still worth one retry from Index.
            foreach (var path in paths.Where(p =>
                         p.EndsWith(".committed", StringComparison.OrdinalIgnoreCase)))
            {
                var journalId = Path.GetFileNameWithoutExtension(path);
                if (IsStagingId(journalId))
                    found[journalId] = CountBlockedJournalEntries(CommittedReservationsFile(journalId));
            }
            foreach (var path in paths.Where(p =>
                         p.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            {
                var id = Path.GetFileNameWithoutExtension(path);
                if (!IsStagingId(id)) continue;
                var staged = LoadStaged(id);
                if (staged is null)
                {
                    // Present but unreadable: it cannot say whether it still
                    // owes cleanup work, but it is a review this app is
                    // keeping, so it is listed too.
                    if (_data.DataFileExists(StagingFile(id))) found[id] = (null, 0);
                    continue;
                }
                var carried = staged.CommittedReservations;
                // A readable review with no carried entries adds nothing, even if a journal was
                // counted under its id.
                if (carried is { Count: > 0 })
                {
                    found[id] = CountBlockedEntries(carried);
                }
            }
        }
        catch (Exception ex)
        {
            // An enumeration failure is logged and whatever was found so far is still returned.
            _log.LogWarning(ex, "Could not enumerate blocked cleanup journals");
        }
        // Listed newest-looking id first, by descending ordinal order of the staging id.
        return found
            .Select(entry => new BlockedCleanup(entry.Key, entry.Value.Unreadable, entry.Value.Stuck))
            .OrderByDescending(entry => entry.StagingId, StringComparer.Ordinal)
            .ToList();
    }

    // Settles every committed journal whose staged file is already gone,
    // through the same registry-validated path cancel uses.
    private void SweepOrphanedCommittedReservations()
    {
        try
        {
            var orphanedJournals = _data.EnumerateDataFilesRecursive("_staging")
                .Where(path => path.EndsWith(".committed", StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var path in orphanedJournals)
            {
                var id = Path.GetFileNameWithoutExtension(path);
                // Only journals whose staged file no longer exists are settled. A surviving review
                // keeps its own cancel path.
                if (IsStagingId(id) && !_data.DataFileExists(StagingFile(id)))
                    RetireCommittedReservations(id);
            }
        }
        catch (Exception ex)
        {
            // Any failure ends the sweep for the remaining journals. Each one is retried on the
            // next sweep.
            _log.LogWarning(ex, "Could not sweep orphaned committed-reservation journals");
        }
    }
}
