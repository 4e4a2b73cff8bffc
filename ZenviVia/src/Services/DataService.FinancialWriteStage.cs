/*
 * Stores financial site records in a CSV file, applies multi-file financial saves through a
 * hash-checked intent file, and builds two cash-flow stress scenarios. The site methods load the
 * whole CSV, change the list in memory and rewrite it inside WithDataWriteLock. RunFinancialWrite
 * gathers text staged through StageFinancialText and checks that no staged file changed on disk.
 * It then writes names, before and after hashes and final text to FinancialIntentFile and calls
 * RecoverFinancialWrite to apply them. The same recovery routine finishes an intent left behind by
 * an interrupted save. BuildFireDrills combines the cash-after-expenses plan with the liquid
 * cushion and adds scenarios only when the set reports it can model them.
 */
using ZenviVia.Core;
using System.Globalization;
using System.Text;

namespace ZenviVia.Services;

public partial class DataService
{
    public void WriteDataBytes(string fileName, byte[] content) =>
        WithDataWriteLock(() =>
        {
            RefuseUnkeyedGatewayWrite();
            RefusePendingBusinessCorrectionBeforeMutation();
            // The stage holds text only and its before snapshots come from ReadDataText, so raw
            // bytes cannot take part in a staged save and are refused outright.
            if (_financialStage != null)
                throw new InvalidOperationException("Binary writes are not supported inside a financial save.");
            // The transactions file is decoded as UTF-8 from the caller's bytes before
            // MaybeEncrypt runs, so PreserveTransactionIdsBeforeWrite always sees the plain
            // content.
            if (fileName == "transactions.csv")
                PreserveTransactionIdsBeforeWrite(Encoding.UTF8.GetString(content));
            // gatewayWrite is true here, so the unsafe-plaintext refusal also runs inside the
            // atomic write callback.
            WriteRawAtomic(fileName, MaybeEncrypt(content), gatewayWrite: true);
        });

    /// <summary>
    /// Writes bytes atomically and aborts the write if the encryption marker fingerprint no longer
    /// matches the one captured when the method started.
    /// </summary>
    private void WriteRawAtomic(string fileName, byte[] bytes, bool gatewayWrite = false)
    {
        var path = DataPath(fileName);
        // The fingerprint is captured before the checkpoint hook and the write, so a marker change
        // made by the hook or during the write is caught by the callback's comparison.
        var markerFingerprint = _encMarkerFingerprint;
        DataFileMutationCheckpoint?.Invoke("write", fileName);
        DurableFile.WriteAllBytesAtomic(path, bytes, () =>
        {
            // An ordinal comparison of the captured and current fingerprints; any difference
            // throws, and the message tells the user to reload.
            if (!string.Equals(markerFingerprint, EncMarkerFingerprint(), StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The encryption information changed during this save. The existing file was not replaced. Reload before trying again.");
            if (gatewayWrite) RefuseUnsafePlaintextWrite();
        });
    }

    /// <summary>
    /// Unparsable SiteId values become 0, and blank or unparsable dates become null, or
    /// DateTime.MinValue for the created and updated times. Rows with no positive id, no name and
    /// no login URL are dropped as blank. The result is sorted by name (case-insensitive) and then
    /// by id, matching the order WriteFinancialSites uses.
    /// </summary>
    public List<FinancialSite> LoadFinancialSites() =>
        ReadCsv(FinancialSitesFile)
            .Select(r => new FinancialSite
            {
                SiteId = int.TryParse(r.GetValueOrDefault("SiteId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0,
                Name = r.GetValueOrDefault("Name", ""),
                LoginUrl = r.GetValueOrDefault("LoginUrl", ""),
                UsernameHint = r.GetValueOrDefault("UsernameHint", ""),
                ExportNotes = r.GetValueOrDefault("ExportNotes", ""),
                MfaNotes = r.GetValueOrDefault("MfaNotes", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                LastVisitedUtc = ParseUtc(r.GetValueOrDefault("LastVisitedUtc", "")),
                LastImportedUtc = ParseUtc(r.GetValueOrDefault("LastImportedUtc", "")),
                CreatedAtUtc = ParseUtc(r.GetValueOrDefault("CreatedAtUtc", "")) ?? DateTime.MinValue,
                UpdatedAtUtc = ParseUtc(r.GetValueOrDefault("UpdatedAtUtc", "")) ?? DateTime.MinValue
            })
            .Where(s => s.SiteId > 0 || !string.IsNullOrWhiteSpace(s.Name) || !string.IsNullOrWhiteSpace(s.LoginUrl))
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.SiteId)
            .ToList();

    /// <summary>
    /// Rereads and parses the whole CSV on every call and returns the default value when no site
    /// has the id.
    /// </summary>
    public FinancialSite FindFinancialSite(int siteId) =>
        LoadFinancialSites().FirstOrDefault(s => s.SiteId == siteId);

    /// <summary>
    /// Assigns ids and timestamps, trims the text fields, and replaces any stored row with the same
    /// id before rewriting the file. The passed-in object is changed in place and returned.
    /// </summary>
    public FinancialSite SaveFinancialSite(FinancialSite site, DateTime? nowUtc = null) =>
        WithDataWriteLock(() =>
        {
            var now = nowUtc ?? DateTime.UtcNow;
            var sites = LoadFinancialSites();
            var existing = sites.FirstOrDefault(s => s.SiteId == site.SiteId);
            if (site.SiteId <= 0)
            {
                // The next id is one past the highest loaded id, so ids 1, 3 and 7 give 8, and an
                // empty file gives 1. Gaps left by deletions are not reused.
                site.SiteId = sites.Select(s => s.SiteId).DefaultIfEmpty(0).Max() + 1;
                site.CreatedAtUtc = now;
            }
            else if (existing != null)
            {
                // An update keeps the stored creation time, and only falls back to now when the
                // stored value was blank (MinValue).
                site.CreatedAtUtc = existing.CreatedAtUtc == DateTime.MinValue ? now : existing.CreatedAtUtc;
            }
            else if (site.CreatedAtUtc == DateTime.MinValue)
            {
                // A positive id not yet in the file keeps a creation time supplied by the caller,
                // and only gets now when none was set.
                site.CreatedAtUtc = now;
            }
            site.Name = Clean(site.Name);
            site.LoginUrl = Clean(site.LoginUrl);
            site.UsernameHint = Clean(site.UsernameHint);
            site.ExportNotes = Clean(site.ExportNotes);
            site.MfaNotes = Clean(site.MfaNotes);
            site.Notes = Clean(site.Notes);
            site.UpdatedAtUtc = now;
            // Removing by id before adding leaves a single row per id, whether this is an insert
            // or an update.
            sites.RemoveAll(s => s.SiteId == site.SiteId);
            sites.Add(site);
            WriteFinancialSites(sites);
            return site;
        });

    public bool DeleteFinancialSite(int siteId) =>
        WithDataWriteLock(() =>
        {
            var sites = LoadFinancialSites();
            // Returns false without rewriting the file when nothing matched.
            if (sites.RemoveAll(s => s.SiteId == siteId) == 0) return false;
            WriteFinancialSites(sites);
            return true;
        });

    /// <summary>
    /// Both markers pass exactly one non-null timestamp to TouchFinancialSite, which also uses it
    /// as the update time.
    /// </summary>
    public bool MarkFinancialSiteVisited(int siteId, DateTime? nowUtc = null) =>
        TouchFinancialSite(siteId, nowUtc ?? DateTime.UtcNow, null);

    public bool MarkFinancialSiteImported(int siteId, DateTime? nowUtc = null) =>
        TouchFinancialSite(siteId, null, nowUtc ?? DateTime.UtcNow);

    /// <summary>
    /// Sets only the timestamps supplied and rewrites the file. It returns false, with no write,
    /// when the id is not found.
    /// </summary>
    private bool TouchFinancialSite(int siteId, DateTime? visited, DateTime? imported) =>
        WithDataWriteLock(() =>
        {
            var sites = LoadFinancialSites();
            var site = sites.FirstOrDefault(s => s.SiteId == siteId);
            if (site == null) return false;
            if (visited.HasValue) site.LastVisitedUtc = visited.Value;
            if (imported.HasValue) site.LastImportedUtc = imported.Value;
            // The DateTime.UtcNow fallback is reached only if both values are null, which neither
            // public marker does.
            site.UpdatedAtUtc = visited ?? imported ?? DateTime.UtcNow;
            WriteFinancialSites(sites);
            return true;
        });

    /// <summary>
    /// Serializes the full site list with a fixed header and replaces the file's whole text through
    /// WriteDataText.
    /// </summary>
    private void WriteFinancialSites(IEnumerable<FinancialSite> sites)
    {
        var writer = new StringWriter();
        writer.WriteLine("SiteId,Name,LoginUrl,UsernameHint,ExportNotes,MfaNotes,Notes,LastVisitedUtc,LastImportedUtc,CreatedAtUtc,UpdatedAtUtc");
        foreach (var site in sites.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.SiteId))
        {
            // MinValue creation and update times are written as empty cells, which
            // LoadFinancialSites reads back as MinValue, so unset times survive a round trip
            // unchanged.
            WriteCsvRow(writer, new[]
            {
                site.SiteId.ToString(CultureInfo.InvariantCulture),
                site.Name,
                site.LoginUrl,
                site.UsernameHint,
                site.ExportNotes,
                site.MfaNotes,
                site.Notes,
                FormatUtc(site.LastVisitedUtc),
                FormatUtc(site.LastImportedUtc),
                FormatUtc(site.CreatedAtUtc == DateTime.MinValue ? null : site.CreatedAtUtc),
                FormatUtc(site.UpdatedAtUtc == DateTime.MinValue ? null : site.UpdatedAtUtc)
            });
        }
        WriteDataText(FinancialSitesFile, writer.ToString());
    }

    /// <summary>
    /// Writes UTC to whole seconds with a Z suffix, so sub-second precision is dropped. Null
    /// becomes an empty string.
    /// </summary>
    private static string FormatUtc(DateTime? value) =>
        value.HasValue
            ? value.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// Strings without a zone are taken as UTC, and those with an offset are converted to UTC.
    /// Blank or unparsable input yields null rather than throwing.
    /// </summary>
    private static DateTime? ParseUtc(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Null becomes an empty string, so saved text fields are never null.
    /// </summary>
    private static string Clean(string value) => (value ?? "").Trim();

    /// <summary>
    /// A pending write is signalled only by the intent file existing in the current data folder.
    /// </summary>
    public bool HasPendingFinancialWrite =>
        File.Exists(DataPath(FinancialIntentFile));

    /// <summary>
    /// Reports the completion time only when the recorded folder matches the current one, so a
    /// result from another data folder is hidden.
    /// </summary>
    public DateTime? InterruptedFinancialSaveFinishedAtUtc =>
        _interruptedFinancialSaveFinished is { } completed &&
            string.Equals(completed.Folder, _dataFolder, StringComparison.Ordinal) ?
            completed.AtUtc : null;
    public void RecoverPendingFinancialWrites() => RecoverFinancialWrite();
    /// <summary>
    /// Called with "intent" after the intent file is written, then with each member name as it is
    /// applied, then with "complete" before the intent file is deleted.
    /// </summary>
    public Action<string> FinancialWriteCheckpoint { get; set; }

    /// <summary>
    /// Runs the action with writes staged in memory, then commits every changed file together
    /// through an intent file. If the action throws, the stage is dropped and nothing is written.
    /// </summary>
    public T RunFinancialWrite<T>(Func<T> action) =>
        WithDataWriteLock(() =>
        {
        // A nested call joins the outer stage, so its writes are committed or discarded together
        // with the outer save.
        if (_financialStage != null)
        {
            return action();
        }
        var stage = new Dictionary<string, string>(StringComparer.Ordinal);
        var before = new Dictionary<string, string>(StringComparer.Ordinal);
        // Caches are invalidated when the stage opens and again when it closes, so cached reads
        // from before, during and after the staged session are not mixed.
        _financialStage = stage; _financialBefore = before; InvalidateFinancialReadCaches();
        T result;
        try { result = action(); } finally { _financialStage = null; _financialBefore = null; InvalidateFinancialReadCaches(); }
        // With nothing staged, no intent file is written.
        if (stage.Count == 0) return result;
        using var contents = new MemoryStream();
        using (var json = new System.Text.Json.Utf8JsonWriter(contents))
        {
            json.WriteStartObject(); json.WriteNumber("version", 1);
            json.WriteStartArray("files");
            foreach (var (name, after) in stage)
            {
                var observed = before[name];
                // Every staged file must still match the disk text read when it was first staged.
                // Otherwise the save throws before any intent exists, leaving all files untouched.
                if (ReadDataText(name) != observed)
                    throw new InvalidDataException("The financial save found an outside edit to " + name + ". Nothing from this save was written. Reload and review the changed data.");
                // Files whose staged text equals their original text are left out of the intent.
                if (observed == after) continue;
                json.WriteStartObject(); json.WriteString("name", name);
                json.WriteString("beforeHash", FinancialTextHash(observed));
                json.WriteString("afterHash", FinancialTextHash(after));
                json.WriteString("after", after); json.WriteEndObject();
            }
            json.WriteEndArray(); json.WriteEndObject();
        }
        // The intent is written after the stage is cleared, so it goes straight to disk rather
        // than into the stage.
        WriteDataText(FinancialIntentFile, Encoding.UTF8.GetString(contents.ToArray()));
        FinancialWriteCheckpoint?.Invoke("intent");
        // Marks this recovery as part of a live save so it does not record an interrupted-save
        // completion.
        _financialInlineCompletion = true;
        try { RecoverFinancialWrite(); }
        finally { _financialInlineCompletion = false; }
        return result;
        });
    // The exception Data key AccountSourceRecoveryGate reads to tell a file changed outside the app.
    private const string FileChangedOutsideDataKey = "BrimeMex.FileChangedOutside";

    /// <summary>
    /// Tags the exception with FileChangedOutsideDataKey so callers can tell an outside edit apart
    /// from other InvalidDataException cases.
    /// </summary>
    private static InvalidDataException FinancialFileChanged(string message)
    {
        return new InvalidDataException(message)
            { Data = { [FileChangedOutsideDataKey] = true } };
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text as uppercase hex. Hashes are compared as exact strings, so the
    /// same text always yields an equal value.
    /// </summary>
    private static string FinancialTextHash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Accepts only a bare file name ending in lowercase ".csv", with no directory part, separators
    /// or colon, that IsLinkFreeDataPath approves. This check guards names read from the intent
    /// file as well as staged names.
    /// </summary>
    private void ValidateFinancialMember(string file)
    {
        if (string.IsNullOrWhiteSpace(file) || file != Path.GetFileName(file) ||
            file.Contains('/') || file.Contains('\\') || file.Contains(':') ||
            !file.EndsWith(".csv", StringComparison.Ordinal) ||
            !IsLinkFreeDataPath(file))
            throw new InvalidDataException(
                "Invalid financial recovery member. Preserve the data folder for recovery.");
    }

    /// <summary>
    /// Returns false when no stage is active so the caller can write directly. Otherwise it records
    /// the text in the stage.
    /// </summary>
    private bool StageFinancialText(string file, string text)
    {
        if (_financialStage == null) return false;
        ValidateFinancialMember(file);
        // Only the first staging of a file captures its disk text, so the outside-edit check
        // compares against the state before the whole save, not against an earlier staged value.
        if (!_financialBefore.ContainsKey(file)) _financialBefore[file] = ReadDataText(file);
        _financialStage[file] = text; InvalidateFinancialReadCaches(); return true;
    }

    private void InvalidateFinancialReadCaches()
    {
        _txCache.Invalidate(); _splitsCache.Invalidate(); _goalsCache.Invalidate();
        _actionItemsCache.Invalidate(); InvalidatePersonalSqliteReadSnapshotCache();
        // Bumping the generation lets readers notice any change to staged or committed financial
        // text.
        Interlocked.Increment(ref _financialReadGeneration);
    }

    /// <summary>
    /// Applies the intent file in three passes: validate every member, write each one not yet at
    /// its after hash, then verify all of them. The intent is deleted only after all three passes
    /// succeed.
    /// </summary>
    private void RecoverFinancialWrite()
    {
        using var dataWriteLease = AcquireDataWriteLease();
        // Returns without action while a stage is open, during a replay already in progress,
        // during a restore witness write, or when there is no intent, which prevents reentrant
        // replay.
        if (_financialStage != null || _financialReplay || _financialRestoreWitnessWrite ||
            !HasPendingFinancialWrite) return;
        // Shadow updates are deferred while replaying and flushed once after the finally block
        // restores the depth.
        _financialReplay = true; _personalSqliteShadowDeferDepth++;
        bool changedBusinessSource = false;
        try
        {
        EnsureEncryptionInit();
        RefuseUndeterminedEncryptionWrite();
        using var json = System.Text.Json.JsonDocument.Parse(ReadDataText(FinancialIntentFile));
        if (json.RootElement.GetProperty("version").GetInt32() != 1)
            throw new InvalidDataException("Unknown financial recovery version. Preserve the data folder for recovery.");
        // A missing property or a non-string value makes the JSON accessors throw, so a malformed
        // intent stops recovery before any write.
        var rows = json.RootElement.GetProperty("files").EnumerateArray().Select(row =>
            (Name: row.GetProperty("name").GetString(), BeforeHash: row.GetProperty("beforeHash").GetString(),
                AfterHash: row.GetProperty("afterHash").GetString(), After: row.GetProperty("after").GetString())).ToArray();
        changedBusinessSource = rows.Any(row =>
            BusinessSqliteFlatSourceFiles.Contains(row.Name));
        // Names are compared case-insensitively, so "a.csv" and "A.csv" are treated as duplicates
        // and rejected.
        if (rows.Select(row => row.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
            throw new InvalidDataException("Duplicate financial recovery member.");
        // The first pass writes nothing, so a bad member anywhere leaves every file untouched.
        foreach (var row in rows)
        {
            ValidateFinancialMember(row.Name);
            var observed = FinancialTextHash(ReadDataText(row.Name));
            // A stored text that no longer matches its own after hash means the intent itself is
            // damaged. This is raised without the outside-change tag.
            if (FinancialTextHash(row.After) != row.AfterHash)
                throw new InvalidDataException(
                    "Financial recovery found changed " + row.Name + ". Nothing further was overwritten. " +
                    "Preserve financial-write-intent.json and restore the affected file from backup before continuing.");
            // A disk file matching neither hash was edited outside this save, so recovery stops
            // and the error carries the outside-change tag.
            if (observed != row.BeforeHash && observed != row.AfterHash)
                throw FinancialFileChanged("Financial recovery found changed " + row.Name + ". Nothing further was overwritten. " +
                    "Preserve financial-write-intent.json and restore the affected file from backup before continuing.");
        }
        // Each file is checked again right before it is written, in case it changed after the
        // first pass.
        foreach (var row in rows)
        {
            var observed = FinancialTextHash(ReadDataText(row.Name));
            if (observed != row.BeforeHash && observed != row.AfterHash)
                throw FinancialFileChanged("Financial recovery found changed " + row.Name +
                ". The pending recovery record was preserved; nothing further was overwritten.");
            // Files already at their after hash are skipped, which makes replay repeatable. For
            // example, if a crash hit after A of A and B was written, replay skips A and writes
            // only B.
            if (observed != row.AfterHash) WriteDataText(row.Name, row.After);
            MarkPersonalSqliteShadowDirty(row.Name);
            FinancialWriteCheckpoint?.Invoke(row.Name);
        }
        // A final reread of every member must match its after hash before the intent is removed.
        foreach (var row in rows) if (FinancialTextHash(ReadDataText(row.Name)) != row.AfterHash) throw new IOException("Financial recovery could not verify every saved file.");
        FinancialWriteCheckpoint?.Invoke("complete"); DeleteDataFile(FinancialIntentFile);
        // Only a replay outside RunFinancialWrite, such as one started through
        // RecoverPendingFinancialWrites, records a completion time for the current data folder.
        if (!_financialInlineCompletion)
            _interruptedFinancialSaveFinished =
                new InterruptedFinancialSaveFinished(DateTime.UtcNow, _dataFolder);
        }
        finally { _financialReplay = false; _personalSqliteShadowDeferDepth--; InvalidateFinancialReadCaches(); }
        // These follow-up shadow updates run only when recovery finished without throwing, and run
        // after the defer depth has been restored.
        FlushDeferredPersonalSqliteShadow("financial-recovery");
        if (changedBusinessSource)
            ShadowBusinessSqliteAfterBusinessWrite("financial-recovery");
    }

    // ── Fire Drill Plan ────────────────────────────────────────────────────
    // Lets users test "what if income stops for 60 days" and "what if a
    // $2,000 bill lands" against the cash-flow plan, its protected floor and
    // the liquid cushion.
    // Receipt source of the cash-flow plan when tracked debt minimums are added on top of it.
    private const string FireDrillPlanWithDebtsSource = PersonalRecurringFile + " + tracked debt minimums";

    /// <summary>
    /// Gathers plan and liquid balance inputs, lists what is missing, and adds the two scenarios
    /// only when CanModel allows.
    /// </summary>
    public FireDrillSet BuildFireDrills(DateTime? asOf = null)
    {
        var date = (asOf ?? DateTime.Today).Date;
        var plan = GetCashAfterExpensesPlan(asOf: date);
        var liquid = BuildLiquidCushion(date);
        var hasPlanInputs = plan.MonthlyIncome > 0m && plan.MonthlyExpenses > 0m;
        // A balance is stale when the oldest liquid balance date is more than 60 days before the
        // as-of date.
        var hasStaleLiquidBalance = liquid.OldestDate.HasValue && liquid.OldestDate.Value.Date < date.AddDays(-60);
        var debtMinimums = plan.MonthlyAllocation.UncoveredDebtMinimums;

        // A non-empty liquid list that nets to zero or below is reported separately from having no
        // liquid balance rows at all.
        var missing = new List<string>();
        if (plan.MonthlyIncome <= 0m) missing.Add("recurring income");
        if (plan.MonthlyExpenses <= 0m) missing.Add("planned monthly outflows");
        if (liquid.Rows.Count == 0) missing.Add("liquid balance rows");
        else if (liquid.Total <= 0m) missing.Add("a positive liquid cushion (liquid balances net at or below zero)");

        // The receipts always show where each input came from, even when the drills cannot be
        // modeled yet.
        var fireDrills = new FireDrillSet
        {
            AsOf = date,
            MonthlyIncome = plan.MonthlyIncome,
            MonthlyExpenses = plan.MonthlyExpenses,
            UncoveredDebtMinimums = debtMinimums,
            ProtectedFloor = plan.FloorAmount,
            LiquidCushion = liquid.Total,
            LiquidAccountCount = liquid.Rows.Count,
            OldestLiquidBalanceDate = liquid.OldestDate,
            LatestLiquidBalanceDate = liquid.LatestDate,
            HasStaleLiquidBalance = hasStaleLiquidBalance,
            MissingInputs = missing,
            Receipts =
            {
                new FireDrillReceipt(
                    "Cash-flow plan",
                    debtMinimums > 0m ? FireDrillPlanWithDebtsSource : PersonalRecurringFile,
                    plan.MonthlyIncome > 0m || plan.MonthlyExpenses > 0m
                        ? $"{MoneyLabel(plan.MonthlyIncome)} in / {MoneyLabel(plan.MonthlyExpenses + debtMinimums)} planned out each month" +
                          (debtMinimums > 0m ? $" ({MoneyLabel(plan.MonthlyExpenses)} recurring + {MoneyLabel(debtMinimums)} tracked debt minimums not in the plan)" : "")
                        : "Waiting for recurring income and outflow rows"),
                new FireDrillReceipt(
                    "Protected floor",
                    "cash-flow-settings.csv/default + recurring.csv",
                    MoneyLabel(plan.FloorAmount) + " held back before extra moves"),
                new FireDrillReceipt(
                    "Liquid cushion",
                    "accounts.csv + account_balances.csv",
                    liquid.Rows.Count > 0
                        ? $"{MoneyLabel(liquid.Total)} net across {liquid.Rows.Count} liquid account(s)"
                        : "Waiting for checking/savings balance rows")
            }
        };

        fireDrills.HasCashFlowPlan = hasPlanInputs;
        fireDrills.HasLiquidCushion = liquid.Total > 0m;
        // The set is still returned without scenarios, carrying the missing inputs and receipts.
        if (!fireDrills.CanModel)
        {
            return fireDrills;
        }

        var incomePause = BuildIncomePauseDrill(plan, fireDrills.MonthlyPlannedOut, liquid.Total, hasStaleLiquidBalance);
        var surpriseBill = BuildSurpriseBillDrill(plan, fireDrills.MonthlyPlannedOut, liquid.Total, 2000m, hasStaleLiquidBalance);
        fireDrills.Scenarios.Add(incomePause);
        fireDrills.Scenarios.Add(surpriseBill);
        return fireDrills;
    }

    /// <summary>
    /// Models two months with no income against current liquid funds and the protected floor.
    /// </summary>
    private static FireDrillScenario BuildIncomePauseDrill(
        CashAfterExpensesPlan plan,
        decimal monthlyCommitments,
        decimal liquidCushion,
        bool hasStaleLiquidBalance)
    {
        const decimal twoMonths = 2m;
        // The need is two months of commitments plus the floor. For example, commitments of 3,000,
        // a floor of 1,000 and a cushion of 8,000 give a need of 7,000 and 1,000 left after the
        // drill.
        var modeledNeed = monthlyCommitments * twoMonths + plan.FloorAmount;
        var after = liquidCushion - modeledNeed;
        // Runway is the cushion divided by monthly commitments, so 8,000 / 3,000 is about 2.67
        // months. It is 0 when there are no commitments, which avoids dividing by zero.
        var runwayMonths = monthlyCommitments > 0m ? liquidCushion / monthlyCommitments : 0m;
        var tone = ToneFor(after, monthlyCommitments, hasStaleLiquidBalance);
        return new FireDrillScenario
        {
            Key = "income-pause-60",
            Kicker = "Income pause",
            Title = "All planned income pauses for 60 days",
            Detail = after >= 0m
                ? "The current liquid cushion covers the modeled two-month outflow need and the protected floor."
                : "The model shows a gap against the two-month outflow need and protected floor.",
            Tone = tone,
            HorizonLabel = "60 days",
            ShockAmount = plan.MonthlyIncome * twoMonths,
            ModeledNeed = modeledNeed,
            AfterDrill = after,
            RunwayMonths = runwayMonths,
            FollowThroughText = "rerun the 60-day income pause drill after the next import",
            Facts =
            {
                new FireDrillFact("Paused income (2 months)", plan.MonthlyIncome * twoMonths),
                new FireDrillFact("Liquid cushion", liquidCushion),
                new FireDrillFact("Modeled need", modeledNeed),
                new FireDrillFact("After drill", after, signed: true),
                new FireDrillFact("Runway at planned pace", runwayMonths, kind: FireDrillFactKind.Months)
            }
        };
    }

    /// <summary>
    /// Models a one-off bill paid from the liquid cushion while keeping the protected floor.
    /// </summary>
    private static FireDrillScenario BuildSurpriseBillDrill(
        CashAfterExpensesPlan plan,
        decimal monthlyCommitments,
        decimal liquidCushion,
        decimal billAmount,
        bool hasStaleLiquidBalance)
    {
        // The need is the bill plus the floor. A cushion of 8,000, a 2,000 bill and a 1,000 floor
        // leave 5,000 after the drill.
        var modeledNeed = billAmount + plan.FloorAmount;
        var after = liquidCushion - modeledNeed;
        // Runway counts only what is left after the bill, floored at zero. In the example, (8,000
        // - 2,000) / 3,000 gives 2 months, while a 1,500 cushion gives 0.
        var runwayMonths = monthlyCommitments > 0m ? Math.Max(0m, liquidCushion - billAmount) / monthlyCommitments : 0m;
        var tone = ToneFor(after, monthlyCommitments, hasStaleLiquidBalance);
        return new FireDrillScenario
        {
            Key = "surprise-bill-2000",
            Kicker = "Surprise bill",
            Title = "$2,000 bill lands this month",
            Detail = after >= 0m
                ? "The current liquid cushion covers the modeled bill and keeps the protected floor visible."
                : "The model shows a gap after the bill and protected floor are both counted.",
            Tone = tone,
            HorizonLabel = "this month",
            ShockAmount = billAmount,
            ModeledNeed = modeledNeed,
            AfterDrill = after,
            RunwayMonths = runwayMonths,
            FollowThroughText = "rerun the $2,000 bill drill after the next import",
            Facts =
            {
                new FireDrillFact("Modeled bill", billAmount),
                new FireDrillFact("Protected floor", plan.FloorAmount),
                new FireDrillFact("After bill and floor", after, signed: true),
                new FireDrillFact("Runway after bill", runwayMonths, kind: FireDrillFactKind.Months)
            }
        };
    }

}
