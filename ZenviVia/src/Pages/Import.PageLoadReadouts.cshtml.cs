/*
 * Loads the import page and builds its summary cards, and checks a staged file's destinations
 * against its batch. TryApplyBatchDestinationChoices turns a batch's reviewed choices into either
 * one destination account or per-account routes, and TryRevalidateBatchDestinationChoices re-runs
 * it on copies to confirm nothing has changed since. The pending mapping step is saved as JSON
 * tied to one staging id, and ReadPendingMapping only returns it once Staged is loaded. OnGet
 * either fills a narrow cancellation-recovery view when the data is encryption-locked, or loads
 * the full import center state in order. The static builders turn counts and summaries into card
 * and readout records for the view.
 */
using System.Globalization;
using System.Text.Json;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>
    /// Routes a staged file to the destinations chosen in its batch review. On success, error is
    /// empty and the file takes one of two paths: a file with an OFX binding key sets only
    /// accountId, and any other file sets only routeNames/routeTargets. Every failure path returns
    /// false before any ref argument is written, so the caller's values stay as they were. It also
    /// returns true with nothing changed when there is no batch id or the batch has no choices.
    /// </summary>
    private bool TryApplyBatchDestinationChoices(
        StagedFile staged,
        string stagingId,
        string batchId,
        string[] fieldMapping,
        ref int accountId,
        ref string[]? routeNames,
        ref string[]? routeTargets,
        out string error)
    {
        error = "";
        // A blank batch id means this is not a batch import, so there is nothing to verify.
        if (string.IsNullOrWhiteSpace(batchId))
            return true;

        var batch = LoadStagedBatch(batchId);
        // The batch must hold this exact staging id with status "ready". All() is true for an
        // empty Items list, so a batch with no items also fails here.
        if (batch is null || batch.Items.All(item =>
            item.Status != "ready" ||
            !string.Equals(item.StagingId, stagingId, StringComparison.Ordinal)))
        {
            error = "BrimeMex could not verify this file against its batch, so it did not apply any batch account destination.";
            return false;
        }

        // A recorded choice error on the batch blocks every destination, even if some choices
        // exist.
        if (!string.IsNullOrWhiteSpace(batch.DestinationChoicesError))
        {
            error = batch.DestinationChoicesError;
            return false;
        }
        // No reviewed choices means the file keeps whatever destination it already had.
        if (batch.DestinationChoices.Count == 0)
            return true;

        // PrivateRefreshPlan being null gives null and the evidence error. SingleOrDefault throws
        // InvalidOperationException if more than one artifact across the groups carries this
        // staging id.
        var exactEvidence = batch.PrivateRefreshPlan?.Groups
            .SelectMany(group => group.Artifacts)
            .SingleOrDefault(candidate => string.Equals(candidate.ArtifactId, stagingId, StringComparison.Ordinal));
        if (exactEvidence is null)
        {
            error = "BrimeMex could not match this file to the reviewed batch evidence. " +
                    "Return to the batch and review it again.";
            return false;
        }

        // References are deduplicated case-insensitively, so "ofx:ABC" and "ofx:abc" count as one
        // planned reference.
        var plannedRefs = exactEvidence.SourceAccounts
            .Select(source => source.SourceAccountRef)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Case-insensitive keys match the dedup above. ToDictionary throws ArgumentException if
        // two choices share a reference that differs only in case.
        var choicesByRef = batch.DestinationChoices.ToDictionary(
            choice => choice.SourceAccountRef,
            StringComparer.OrdinalIgnoreCase);

        // A bound file goes entirely to one account, so the evidence must list exactly the single
        // reference "ofx:" + key. Example: key "123", planned ["OFX:123"] and a choice with
        // DestinationAccountId 7 give accountId = 7, with routes untouched.
        if (!string.IsNullOrWhiteSpace(staged.SourceAccountBindingKey))
        {
            var sourceRef = "ofx:" + staged.SourceAccountBindingKey;
            if (plannedRefs.Length != 1 ||
                !string.Equals(plannedRefs[0], sourceRef, StringComparison.OrdinalIgnoreCase) ||
                !choicesByRef.TryGetValue(sourceRef, out var choice))
            {
                error = "The reviewed batch destinations no longer cover this file's source account. " +
                        "Return to the batch and review them again.";
                return false;
            }
            accountId = choice.DestinationAccountId;
            return true;
        }

        // Without a binding key, each name from the mapped Account column becomes a
        // "file-account:" reference. The set must match the evidence both in count and in
        // membership. Example: names ["Checking","Savings"] match planned
        // ["file-account:checking","file-account:savings"]. A remapped column that yields only
        // ["Checking"] fails on the count.
        var accountNames = DistinctAccountNames(staged, fieldMapping);
        var currentSourceRefs = accountNames.Select(name => "file-account:" + name).ToArray();
        if (currentSourceRefs.Length != plannedRefs.Length ||
            currentSourceRefs.Any(sourceRef => !plannedRefs.Contains(
                sourceRef,
                StringComparer.OrdinalIgnoreCase)))
        {
            error = "The current Account-column mapping no longer matches the reviewed batch evidence. " +
                    "Return to the batch or restore the evidenced mapping; no destination was applied.";
            return false;
        }
        // targets is parallel to accountNames by index, so routeTargets[i] is the destination for
        // routeNames[i]. Ids are written in invariant culture, so 42 becomes "42". If any name has
        // no choice, the method fails before either route array is assigned.
        var targets = new string[accountNames.Count];
        for (var i = 0; i < accountNames.Count; i++)
        {
            if (!choicesByRef.TryGetValue("file-account:" + accountNames[i], out var choice))
            {
                error = "The reviewed batch destinations no longer cover every account identity in this file. " +
                        "Return to the batch and review them again.";
                return false;
            }
            targets[i] = choice.DestinationAccountId.ToString(CultureInfo.InvariantCulture);
        }
        routeNames = accountNames.ToArray();
        routeTargets = targets;
        return true;
    }

    /// <summary>
    /// Checks the caller's destinations against the batch without touching them. It runs the apply
    /// step on copies and succeeds only when the recomputed result equals what the caller already
    /// holds. A batch edit made between preparation and this call therefore surfaces as a failure
    /// rather than a silent reroute.
    /// </summary>
    private bool TryRevalidateBatchDestinationChoices(
        StagedFile staged,
        string stagingId,
        string batchId,
        string[] fieldMapping,
        int accountId,
        string[]? routeNames,
        string[]? routeTargets,
        out string error)
    {
        var currentAccountId = accountId;
        var currentNames = routeNames?.ToArray();
        var currentTargets = routeTargets?.ToArray();
        if (!TryApplyBatchDestinationChoices(
                staged,
                stagingId,
                batchId,
                fieldMapping,
                ref currentAccountId,
                ref currentNames,
                ref currentTargets,
                out error))
        {
            return false;
        }

        // A null array and an empty array compare as equal via ?? []. Names and targets compare
        // ordinally, so a case-only change in an account name counts as a change. Example: the
        // caller holds accountId 7 but the batch now chooses 9, so this returns false with the
        // "changed" error.
        if (currentAccountId == accountId &&
            (currentNames ?? []).SequenceEqual(routeNames ?? [], StringComparer.Ordinal) &&
            (currentTargets ?? []).SequenceEqual(routeTargets ?? [], StringComparer.Ordinal))
        {
            return true;
        }

        error = "The reviewed batch destinations changed while this file was being prepared. " +
                "Review the current batch destinations again; nothing was imported.";
        return false;
    }

    /// <summary>
    /// Record the mapping the reviewer just examined, so a later step on the same import builds its routing
    /// and receipt from THIS mapping. The staging id pins the state to this exact file so a stale value can
    /// never apply to another.
    /// </summary>
    private void RememberMappingStep(string stagingId, string[] fieldMapping, string dateFormat, string targetType,
        string equityShape, string[] routeNames, string[] routeTargets)
        => PendingMappingJson = JsonSerializer.Serialize(new PendingMappingState(
            stagingId,
            fieldMapping ?? Array.Empty<string>(),
            string.IsNullOrWhiteSpace(dateFormat) ? "auto" : dateFormat,
            string.IsNullOrWhiteSpace(targetType) ? "transactions" : targetType,
            string.IsNullOrWhiteSpace(equityShape) ? "grants" : equityShape,
            routeNames ?? Array.Empty<string>(),
            routeTargets ?? Array.Empty<string>()));

    /// <summary>
    /// Returns the remembered mapping only when all of these hold: Staged is loaded, its contract
    /// is not locked, the JSON parses, the staging id matches, and there is one mapping entry per
    /// header. Any miss gives null, so the page falls back to its default mapping. Example: a file
    /// with 5 headers and a saved mapping of 4 entries gives null.
    /// </summary>
    private PendingMappingState? ReadPendingMapping(string staging)
    {
        if (Staged is null || string.IsNullOrWhiteSpace(staging)) return null;
        // A file whose import contract is locked never takes a remembered mapping.
        if (Staged.HasLockedImportContract) return null;
        if (string.IsNullOrWhiteSpace(PendingMappingJson)) return null;
        try
        {
            // A JSON literal null deserializes to null and fails the pattern. Only JsonException
            // is caught, so other exceptions propagate to the caller.
            if (JsonSerializer.Deserialize<PendingMappingState>(PendingMappingJson) is not { } state) return null;
            if (!string.Equals(state.StagingId, staging, StringComparison.Ordinal)) return null;   // wrong/stale file
            return state.FieldMapping.Length == Staged.Headers.Length ? state : null;          // must fit this file
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Source columns the current mapping route depends on. This keeps a
    /// destination-picked bank CSV from falling into the mapping-gap state only
    /// because Pick-by-hand bypassed transaction header detection; transaction,
    /// equity, and account-snapshot routes still require the header(s) they
    /// actually read.
    /// </summary>
    public IReadOnlyList<int> RequiredAccountRoutingColumns =>
        Staged is null
            ? Array.Empty<int>()
            : RequiredAccountRoutingColumnsFor(Staged);
    // A single text note from a finished action, so the reviewer SEES that something happened.
    [TempData] public string? SuccessMessage { get; set; }

    // Internal checked-success wording. User-imported file contents and names never enter this flag.
    [TempData] public bool SuccessLinksToCards { get; set; }

    /// <summary>A deliberately plain failure; imported data is never echoed.</summary>
    [TempData] public string? ErrorMessage { get; set; }

    /// <summary>
    /// A clear next step while an import mutation is blocked by durable import-cleanup recovery.
    /// It contains no account values, source copy, or row/PDF contents.
    /// </summary>
    [TempData] public string? UndoPendingNotice { get; set; }
    /// <summary>
    /// Intent and ReturnTo are set only on OnGet's unlocked path. In recovery-only mode they stay
    /// null, so IsBusinessQuickStart is false there.
    /// </summary>
    public string? Intent { get; private set; }
    public string? ReturnTo { get; private set; }
    public bool IsBusinessQuickStart =>
        string.Equals(Intent, "business", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ReturnTo, BusinessQuickStartReturn, StringComparison.Ordinal);

    /// <summary>True when the physical import inventory was readable but tightly bound data/settings were
    /// unreadable and healthy DATA.GPM2 recovery is present; no mutating import action is served.</summary>
    public bool CancellationRecoveryOnly { get; private set; }

    /// <summary>True only when ordinary save/restore is still structurally valid. If the
    /// physical inventory listing also failed, the gated POST independently refuses to act.</summary>
    public bool CancellationRecoveryCanCancel { get; private set; }

    /// <summary>One diagnostic bit for the narrow something-else-changed case: ordinary
    /// recovery is healthy and GET could run, but the POST verifier also required listed
    /// staging/reservation files that cannot be enumerated. Save/Restore record nothing.</summary>
    public bool CancellationReviewListingFailed { get; private set; }

    // A one-line cancellation-recovery outcome carried across the post/redirect/get.
    [TempData] public string? CancellationRecoveryMessage { get; set; }
    /// <summary>
    /// The redirect aliases fill staging and batch only when the short names are absent. When the
    /// data is encryption-locked, only the recovery fields are set and the method returns before
    /// any account, staging or batch state loads.
    /// </summary>
    public void OnGet(string? staging = null, string? batch = null, string? intent = null,
        string? returnTo = null, bool editManualInventory = false,
        string? stagingId = null, string? batchId = null, string? returnToBatchId = null)
    {
        // The handlers' redirects name the review stagingId and its batch batchId or returnToBatchId.
        staging ??= stagingId;
        // Precedence is explicit batch first, then batchId, then returnToBatchId.
        batch ??= batchId ?? returnToBatchId;
        // The lock state is re-proven first, so the EncryptionLocked check below reads the current
        // state.
        _data.ReproveEncryptionStateForImportCancellation();
        if (_data.EncryptionLocked)
        {
            CancellationRecoveryOnly = true;
            CancellationRecoveryCanCancel = _data.ImportCancellationCanPassUnreadableRegistry();
            // Review ids are listed only when cancellation can proceed; otherwise
            // CancellationReviewIds is not assigned here.
            if (CancellationRecoveryCanCancel)
            {
                // The deliberately narrow listing: the physical _staging namespace only.
                var ids = new SortedSet<string>(StringComparer.Ordinal);
                // The requested staging id is kept even if the folder listing below finds no file
                // for it.
                if (staging is not null && IsStagingId(staging))
                    ids.Add(staging);   // a direct review can also hold pending reservation files
                try
                {
                    foreach (var key in _data.EnumerateDataFilesRecursive("_staging"))
                    {
                        // Keys carry the "_staging/" prefix, which is sliced off. Example:
                        // "_staging/abc.json" and "_staging/abc.committed" both yield "abc", and
                        // the SortedSet keeps it once in ordinal order. A nested key such as
                        // "_staging/x/y.json" is skipped. Any other suffix yields an empty
                        // candidate, which still passes through the IsStagingId check.
                        var name = key["_staging/".Length..];
                        if (name.Contains('/')) continue; // only role files directly in _staging
                        var candidate = name.EndsWith(".json", StringComparison.Ordinal) ? name[..^5]
                            : name.EndsWith(".committed", StringComparison.Ordinal) ? name[..^10]
                            : "";
                        if (IsStagingId(candidate)) ids.Add(candidate);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Save/Restore remain available; only a coexisting, leftover listing read failure is fail-closed.
                    CancellationReviewListingFailed = true;
                    // Ids gathered before the failure, plus the requested staging id, are still
                    // published on the next step.
                    _log.LogWarning(ex, "Could not list saved review names for cancellation recovery");
                }
                CancellationReviewIds = ids.ToArray();
            }
            return;
        }
        SweepOrphanedCommittedReservations();
        BlockedCleanups = LoadBlockedCleanups();
        Intent = intent;
        ReturnTo = NormalizeQuickStartReturn(returnTo);
        var visIds = _data.CurrentVisibleAccountIds();
        // Closed accounts are dropped. A null visibility set means no visibility filter is
        // applied. Names sort with the default string comparer.
        Accounts = _data.LoadAccounts().Where(a => !a.Closed && (visIds is null || visIds.Contains(a.AccountId))).OrderBy(a => a.AccountName).ToList();
        Categories = _data.LoadCategories().OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        Profiles = LoadProfiles();
        FinancialSites = _data.LoadFinancialSites();
        AccountBalances = _data.LoadAccountBalances();
        // Coverage is judged against the local calendar date.
        ManualBalances = BuildManualBalanceCoverage(Accounts, AccountBalances, DateTime.Today);
        HouseholdBasics = _basics?.GetSnapshot() ?? new HouseholdBasicsSnapshot();
        RecentImports = LoadRecentImports();
        ImportLedger = ImportLedgerSummary.From(RecentImports);
        ReceiptStorage = TryInspectReceiptStorage();

        // Captured PDFs are surfaced IN this flow, not only on the Statements page: the reviewer who
        // came to import should see (and clear) what the extension captured without being told to
        // navigate away. Additive — when the queue is empty the card simply isn't shown.
        Pdfs = _pdfQueue?.Load() ?? new List<CapturedPdfQueueItem>();
        LoadWatcherState();
        // Built after LoadWatcherState because the cards read the watcher fields and the Detected
        // count it fills.
        ImportCenterCards = BuildImportCenterCards(
            WatcherEnabled,
            WatcherArmed,
            Detected.Count,
            WatchFolder,
            Pdfs.Count,
            FinancialSites.Count,
            ImportLedger,
            ManualBalances,
            WatchFolders);

        // Re-open the review for a staged file by its temporary id.
        if (!string.IsNullOrWhiteSpace(staging))
        {
            // Staged must be loaded before ReadPendingMapping, which reads it. If LoadStaged
            // returns null, both the pending mapping and the CSV recovery lookup are skipped.
            Staged = LoadStaged(staging);
            PendingMapping = ReadPendingMapping(staging);
            ReviewDraft = ReadReviewDraft(staging);
            if (Staged?.ReviewedCsvOptions is not null)
            {
                try
                {
                    // The lookup runs under a data write lease, which is released when the try
                    // block ends.
                    using var recoveryLease = _data.AcquireDataWriteLease();
                    CsvRecovery = _data.FindImportReviewReceiptForStagedSource(ReadStagedReviewBytes(staging));
                }
                catch (Exception lookupFailed)
                {
                    // Any lookup failure marks recovery as unavailable rather than failing the
                    // page. If the exception names a package id, that unreadable commit receipt is
                    // looked up so the view can point to it.
                    _log.LogWarning(lookupFailed, "Could not read CSV import recovery evidence");
                    CsvRecoveryUnavailable = true;
                    if (ImportReviewCommitReceiptUnreadable.PackageIdOf(lookupFailed) is { } packageId)
                        CsvRecoveryUnreadableReceipt = FindUnreadableCommitReceipt(packageId);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(batch))
        {
            StagedBatch = LoadStagedBatch(batch);
            // The error appears only when the batch file exists but cannot be read. A batch id
            // with no file simply leaves StagedBatch null and shows no message.
            if (StagedBatch is null && IsStagingId(batch) && _data.DataFileExists(StagingBatchFile(batch)))
            {
                ErrorMessage =
                    "BrimeMex cannot read this batch list, so it did not guess which files are ready. " +
                    "The separately staged reviews and captured PDFs remain in your local data folder; " +
                    "nothing was imported from this batch page.";
            }
        }
        // Both loaders run even when batch is blank, receiving that blank or null value.
        LoadManualAccountInventoryState(batch, editManualInventory);
        LoadResumableImportBatches(batch);
        if (!string.IsNullOrWhiteSpace(LastImportJson))
        {
            // Any parse failure, not only JsonException, leaves LastImport null.
            try { LastImport = JsonSerializer.Deserialize<ImportSummary>(LastImportJson); }
            catch { LastImport = null; }
        }
        // The share-layout offer. Only meaningful right after the import this preview is rendering
        // (the offer id matches this commit); once the user shares or dismisses, the marker is gone
        // and this renders nothing.
        var offerId = LastImport?.LayoutOfferId;
        // The offer appears only when LastImport has a non-empty LayoutOfferId and a stored share
        // offer exists for that same import id.
        LayoutShareOffered = offerId is { Length: > 0 } &&
            ImportLayoutShare.Load(_data) is { } offer && offer.ImportId == offerId;
    }

    // The watched-folder state shown by the Downloads card, kept in one place so a post-action
    // redirect and a fresh GET both render the same picture.
    private void LoadWatcherState()
    {
        // OnGet and the post-action redirects both run this, so the Downloads card is filled by
        // one routine.
        WatcherEnabled = _watcher.Enabled;
        WatcherArmed = _watcher.IsArmed;
        WatchFolder = _watcher.WatchFolder;
        AdditionalWatchFolder = _watcher.AdditionalWatchFolder;
        WatchFolders = _watcher.WatchFolders;
        DefaultWatchFolder = _watcher.DefaultWatchFolder;
        // The watcher's own pending list is the single source of truth for the Downloads card.
        Detected = _watcher.Pending.ToList();
        // Extension reviews waiting in staging are not shown for demo data.
        ExtensionReviews = _data.IsMarkedDemoData() || _extensionStaging is null
            ? new List<ExtensionPendingReview>()
            : _extensionStaging.PendingReviews().ToList();
    }

    /// <summary>
    /// Pure and static: builds six cards in a fixed order from the counts passed in. For each card
    /// it picks the body text, the link, the button wording and a tone of "good", "neutral" or
    /// "attention".
    /// </summary>
    public static IReadOnlyList<ImportCenterCard> BuildImportCenterCards(
        bool watcherEnabled,
        bool watcherArmed,
        int detectedCount,
        string watchFolder,
        int capturedPdfCount,
        int financialSiteCount,
        ImportLedgerSummary ledger,
        ManualBalanceCoverage? manualBalances = null,
        IReadOnlyList<string>? watchFolders = null)
    {
        manualBalances ??= ManualBalanceCoverage.Empty;
        // Without an explicit list, the single watchFolder stands in, or no folder at all when it
        // is blank. With more than one folder the label is a count such as "3 folders". Otherwise
        // it is the compacted watchFolder, so "D:\Exports\" becomes "Exports".
        watchFolders ??= string.IsNullOrWhiteSpace(watchFolder) ? Array.Empty<string>() : new[] { watchFolder };
        var folderLabel = watchFolders.Count > 1
            ? $"{watchFolders.Count:N0} folders"
            : CompactPath(watchFolder);
        // Enabled and armed gives "On", enabled but unarmed gives "Paused", and disabled gives
        // "Off". Example: enabled, armed, 1 detected export and folder "D:\Exports" give the body
        // "1 export waiting across Exports."
        var watchState = watcherEnabled
            ? watcherArmed ? "On" : "Paused"
            : "Off";
        var watchBody = watcherEnabled
            ? watcherArmed
                ? detectedCount > 0
                    ? $"{detectedCount:N0} export{(detectedCount == 1 ? "" : "s")} waiting across {folderLabel}."
                    : "Watching " + folderLabel + ". You confirm every import."
                : "Saved, but " + folderLabel + " is not reachable right now."
            : "Choose any folder; BrimeMex notices known exports but waits for your click.";

        var capturedBody = capturedPdfCount > 0
            ? $"{capturedPdfCount:N0} statement{(capturedPdfCount == 1 ? "" : "s")} waiting for review."
            : "Dropped or captured statements stay local until you review them.";

        // With no expected manual balances the card reads "Ready" and links to /Accounts.
        // Otherwise it shows fresh over expected, e.g. 2 of 5 shows "2/5", and links to the
        // account details anchor.
        var manualState = manualBalances.Expected == 0
            ? "Ready"
            : $"{manualBalances.Fresh:N0}/{manualBalances.Expected:N0}";
        var manualTarget = manualBalances.Expected == 0 ? "/Accounts" : "/Accounts#account-details";

        return new[]
        {
            new ImportCenterCard(
                "Drop a file",
                "Files",
                "Bring BrimeMex a file; it previews what it can understand before anything saves.",
                "#dropzone-section",
                "Choose file",
                "primary"),
            new ImportCenterCard(
                "Saved sites",
                financialSiteCount.ToString("N0", CultureInfo.InvariantCulture),
                financialSiteCount > 0
                    ? "Your bank, card, brokerage, and benefits download launchpad."
                    : "Save login pages and export notes so downloads are repeatable.",
                "/FinancialSites",
                financialSiteCount > 0 ? "Open list" : "Add site",
                financialSiteCount > 0 ? "good" : "neutral"),
            new ImportCenterCard(
                "Manual balances",
                manualState,
                manualBalances.Detail,
                manualTarget,
                manualBalances.Expected == 0 ? "Open accounts" : "Update balances",
                manualBalances.Tone),
            new ImportCenterCard(
                "Watched folder",
                watchState,
                watchBody,
                "#downloads",
                watcherEnabled ? "Manage folder" : "Turn on",
                watcherEnabled && watcherArmed ? "good" : "neutral"),
            new ImportCenterCard(
                "Captured PDFs",
                capturedPdfCount.ToString("N0", CultureInfo.InvariantCulture),
                capturedBody,
                "#pdf-queue",
                capturedPdfCount > 0 ? "Review queue" : "Drop PDF",
                capturedPdfCount > 0 ? "attention" : "neutral"),
            new ImportCenterCard(
                "Import ledger",
                ledger.TotalImports.ToString("N0", CultureInfo.InvariantCulture),
                ledger.TotalImports > 0 ? "Last import: " + ledger.LastImportedAtLabel + "." : "No confirmed imports yet.",
                "#import-ledger",
                "View ledger",
                ledger.TotalImports > 0 ? "good" : "neutral"),
        };
    }

    /// <summary>
    /// Turns an import summary into ordered readout items. The order is: saved, duplicates,
    /// history-skipped trips, then either the transaction-only items or the generic evidence item,
    /// then unreadable rows, then warnings. Counts are clamped at zero, so an all-zero or negative
    /// summary yields an empty list. Example: Added 12, Dup 3, Target "transactions", Uncategorized
    /// 0 yields "12 transactions became...", "3 duplicate rows already on file." and "Category
    /// coverage".
    /// </summary>
    public static IReadOnlyList<ImportReadoutItem> BuildImportReadout(ImportSummary summary)
    {
        var items = new List<ImportReadoutItem>();
        var added = Math.Max(0, summary.Added);
        // Picks the singular or plural noun for the target, e.g. 1 "balances" row gives "balance
        // row".
        var targetRows = TargetRows(summary.Target, added);
        var duplicateRows = Math.Max(0, summary.Dup);
        var unreadable = Math.Max(0, summary.Unreadable);
        var warnings = Math.Max(0, summary.OptionalWarningCount);
        var uncategorized = Math.Max(0, summary.Uncategorized);
        var recurring = summary.Recurring?.Length ?? 0;

        if (added > 0)
        {
            items.Add(new ImportReadoutItem(
                "Known",
                "Saved to " + summary.Account,
                added.ToString("N0", CultureInfo.InvariantCulture) + " " + targetRows + " became local BrimeMex evidence.",
                "good"));
        }

        if (duplicateRows > 0)
        {
            // Holdings duplicates are phrased as positions refreshed or matched; every other
            // target calls them duplicate rows.
            items.Add(new ImportReadoutItem(
                "Known",
                "Already understood",
                (summary.Target == "holdings"
                    ? duplicateRows.ToString("N0", CultureInfo.InvariantCulture) +
                      " existing position" + (duplicateRows == 1 ? "" : "s") + " refreshed or matched."
                    : duplicateRows.ToString("N0", CultureInfo.InvariantCulture) +
                      " duplicate row" + (duplicateRows == 1 ? "" : "s") + " already on file."),
                "quiet"));
        }

        // Rows kept out by history are always worded as Business trips, whatever the target.
        var plans = Math.Max(0, summary.HistorySkipped);
        if (plans > 0)
        {
            var one = plans == 1;
            items.Add(new ImportReadoutItem(
                "Needs your call",
                "Corrected or deleted trips",
                $"{plans.ToString("N0", CultureInfo.InvariantCulture)} trip{(one ? "" : "s")} stayed out because " +
                $"{(one ? "it matches a trip" : "they match trips")} you corrected or deleted in Business. " +
                $"Add {(one ? "it" : "them")} by hand if you need {(one ? "it" : "them")} back.",
                "call"));
        }

        // Category and recurring items apply only to the "transactions" target. Any other target
        // with rows added gets the single "Money State evidence" item instead.
        if (summary.Target == "transactions")
        {
            // Uncategorized rows take priority. The "landed with categories" item appears only
            // when none remain and rows were added.
            if (uncategorized > 0)
            {
                items.Add(new ImportReadoutItem(
                    "Needs your call",
                    "Category labels",
                    uncategorized.ToString("N0", CultureInfo.InvariantCulture) +
                    " transaction" + (uncategorized == 1 ? "" : "s") + " still need a category before downstream reads are clearer.",
                    "call"));
            }
            else if (added > 0)
            {
                items.Add(new ImportReadoutItem(
                    "Known",
                    "Category coverage",
                    "The imported transactions landed with categories.",
                    "good"));
            }

            // A null Recurring array counts as zero and adds nothing.
            if (recurring > 0)
            {
                items.Add(new ImportReadoutItem(
                    "Likely",
                    "Recurring pattern",
                    $"BrimeMex can already see {recurring.ToString("N0", CultureInfo.InvariantCulture)} recurring charge{(recurring == 1 ? "" : "s")} across this import's destination accounts.",
                    "attention"));
            }
        }
        else if (added > 0)
        {
            items.Add(new ImportReadoutItem(
                "Known",
                "Money State evidence",
                "This file can now support the dated local picture BrimeMex shows elsewhere.",
                "good"));
        }

        if (unreadable > 0)
        {
            items.Add(new ImportReadoutItem(
                "Missing",
                "Rows not read",
                unreadable.ToString("N0", CultureInfo.InvariantCulture) + " row" + (unreadable == 1 ? "" : "s") + " stayed out because BrimeMex could not read them cleanly.",
                "missing"));
        }

        if (warnings > 0)
        {
            items.Add(new ImportReadoutItem(
                "Needs your call",
                "Review warnings",
                warnings.ToString("N0", CultureInfo.InvariantCulture) + " thing" + (warnings == 1 ? "" : "s") + " about this file may need a source check.",
                "call"));
        }

        return items;
    }

    /// <summary>
    /// Any unlisted or null target falls through to "transaction(s)". Example: ("holdings", 1)
    /// gives "holding row", and ("mileage", 3) gives "mileage rows".
    /// </summary>
    internal static string TargetRows(string target, int count) => target switch
    {
        "balances" => count == 1 ? "balance row" : "balance rows",
        "equity" => count == 1 ? "equity row" : "equity rows",
        "holdings" => count == 1 ? "holding row" : "holding rows",
        "mileage" => count == 1 ? "mileage row" : "mileage rows",
        _ => count == 1 ? "transaction" : "transactions",
    };

    /// <summary>
    /// Builds the four confidence cards. When nothing is expected, nothing is fresh and no sources
    /// exist, it returns a fixed placeholder set instead of zeros.
    /// </summary>
    public static IReadOnlyList<ImportConfidenceCard> BuildImportConfidenceCards(ImportCoveragePlan coverage)
    {
        var hasTrackableCoverage = coverage.TotalExpected > 0 ||
                                   coverage.TotalFresh > 0 ||
                                   coverage.Sources.Count > 0;
        if (!hasTrackableCoverage)
        {
            return new[]
            {
                new ImportConfidenceCard("Expected this cycle", "Not set", "Add accounts to build the checklist", ""),
                new ImportConfidenceCard("Fresh right now", "Waiting", "imports will show here after your first file", ""),
                new ImportConfidenceCard("Still due", "None", "nothing is due until accounts exist", "pos"),
                new ImportConfidenceCard("Login stops", "Add sites", "save bank and brokerage sites as shortcuts", ""),
            };
        }

        var expected = coverage.TotalExpected;
        var fresh = coverage.TotalFresh;
        // Clamped so extra fresh items never show a negative count. Example: expected 4 and fresh
        // 6 give 0, "nothing obvious missing" and tone "pos". Expected 5 and fresh 2 give 3 with
        // the warning class.
        var stillDue = Math.Max(0, expected - fresh);
        // Only exactly 1 is singular, so 0 reads "0 dated balances included".
        var manualBalanceCopy = coverage.ManualBalanceFresh == 1
            ? "1 dated balance included"
            : coverage.ManualBalanceFresh.ToString("N0", CultureInfo.InvariantCulture) +
              " dated balances included";
        return new[]
        {
            new ImportConfidenceCard(
                "Expected this cycle",
                expected.ToString("N0", CultureInfo.InvariantCulture),
                "from tracked accounts and Household Basics",
                ""),
            new ImportConfidenceCard(
                "Fresh right now",
                fresh.ToString("N0", CultureInfo.InvariantCulture),
                manualBalanceCopy,
                ""),
            new ImportConfidenceCard(
                "Still due",
                stillDue.ToString("N0", CultureInfo.InvariantCulture),
                stillDue > 0 ? "use the source cards below" : "nothing obvious missing",
                stillDue > 0 ? "import-center__confidence-warn" : "pos"),
            new ImportConfidenceCard(
                "Login stops",
                coverage.Sources.Count.ToString("N0", CultureInfo.InvariantCulture),
                "grouped by where you probably download",
                ""),
        };
    }

    /// <summary>
    /// Shortens a folder path to its last segment for card text. Trailing separators are trimmed
    /// first so a folder path still yields a name: "D:\Exports\" gives "Exports". When no segment
    /// remains, as with "/", the trimmed original is returned, and a blank path becomes generic
    /// wording.
    /// </summary>
    private static string CompactPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "your import folder";
        var trimmed = path.Trim();
        var fileName = Path.GetFileName(trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(fileName) ? trimmed : fileName;
    }
}
