using System.Globalization;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    public AverageMonthBasis GetAverageMonthBasis(DateTime? today = null, string? partnerShortName = null)
    {
        DateTime effectiveToday = today ?? DateTime.Today;
        DateTime asOf = effectiveToday.Date;
        partnerShortName = EffectivePartner(partnerShortName);
        List<Transaction> transactions = LoadTransactions();
        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            // A null visible set means no restriction for this partner, so every transaction
            // stays. An empty set filters everything out.
            if (visibleIds is not null)
                transactions = transactions.Where(t => visibleIds.Contains(t.AccountId)).ToList();
        }
        // Transactions dated after the as-of day are left out, so the first-seen day per
        // account-month and the primary key above reflect only what had happened by then.
        var dated = transactions.Where(t => t.Date.Date <= asOf).ToList();
        var first = dated
            .GroupBy(AccountMonthKey)
            .ToDictionary(group => group.Key, group => group.Min(t => t.Date.Date), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, List<(DateTime, DateTime)>>? periods = null;
        // Statement periods are loaded only when some account-month's first dated transaction
        // needs statement evidence to count. Otherwise periods stays null and the registry is
        // never read.
        if (first.Values.Any(AverageMonthBasis.FirstMonthNeedsStatementEvidence))
        {
            // Each account maps to the account-month key holding the most of its dated
            // transactions, so all of that account's statement periods file under one key. On a
            // tie in count, First keeps the group that GroupBy met first.
            var primaryByAccount = dated.GroupBy(t => t.AccountId).ToDictionary(
                group => group.Key,
                group => group.GroupBy(AccountMonthKey)
                    .OrderByDescending(s => s.Count())
                    .First().Key);
            periods = new(StringComparer.OrdinalIgnoreCase);
            foreach (var period in TryLoadStatementPeriods())
            {
                // A period for an account with no dated transactions has no key to file under and
                // is dropped.
                if (!primaryByAccount.TryGetValue(period.AccountId, out var statementKey)) continue;
                if (!periods.TryGetValue(statementKey, out var list))
                    periods[statementKey] = list = new();
                list.Add((period.PeriodStart.Date, period.PeriodEnd.Date));
            }
        }
        return new AverageMonthBasis(asOf, first, periods);
    }

    /// <summary>The average's scope a transaction files under: "Personal" when its usage says so in any
    /// letter case, otherwise "Business" (the scopes the pages ask the basis about).</summary>
    private static string AccountMonthKey(Transaction t) =>
        string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase) ? "Personal" : "Business";

    private IReadOnlyList<AccountStatementPeriodRecord> TryLoadStatementPeriods()
    {
        // A missing, unreadable or denied registry yields no periods instead of failing the whole
        // basis. Any other exception still propagates.
        try { return LoadAccountStatementRegistry().Periods; }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or UnauthorizedAccessException)
        { return Array.Empty<AccountStatementPeriodRecord>(); }
    }

    private static string CardPerkCardLabel(CardPerk perk)
    {
        if (!string.IsNullOrWhiteSpace(perk.CardName)) return perk.CardName.Trim();
        if (!string.IsNullOrWhiteSpace(perk.Last4)) return "Card " + perk.Last4.Trim();
        return "Card perk";
    }

    private string ComputeAutoResolveReason(ActionQueueItem item, DateTime today)
    {
        switch (item.SourceType)
        {
            case "BalanceTransfer":
            {
                var baseId = item.SourceId;
                string window = "";
                // Episode keys carry a trailing ":window" after the last colon. For example
                // "bt7:pace" splits into base "bt7" and window "pace". Keys without the suffix
                // keep an empty window.
                if (BtKeyHasEpisodeSuffix(baseId))
                {
                    int p = baseId.LastIndexOf(':');
                    window = baseId[(p + 1)..];
                    baseId = baseId[..p];
                }
                var bt = LoadBalanceTransfers().FirstOrDefault(b => string.Equals(b.BTId.ToString(CultureInfo.InvariantCulture), baseId, StringComparison.Ordinal));
                if (bt == null) return "No longer tracked";
                if (window == "closed") return bt.IsDone ? "Promo window closed" : "Balance is back above zero";
                if (window == "end") return "Statement-check window passed";
                // An unrecognised non-empty window counts as a checkpoint. The empty window means
                // the base warning row.
                return bt.IsDone ? "Balance cleared" : window == "pace" ? "Back on pace" : window.Length > 0 ? "Reached the next checkpoint" : "Out of the warning window";
            }
            case "MonthlyClose":
            {
                // Recorded = there is a balance snapshot inside that exact month.
                var id = item.SourceId;
                // A SourceId no longer than "close:" leaves ym empty, the parse fails, and the
                // reason is "Month ended".
                var ym = id.Length > "close:".Length ? id["close:".Length..] : "";
                if (DateTime.TryParseExact(ym + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var monthStart))
                {
                    var monthEnd = monthStart.AddMonths(1);
                    bool recorded = LoadAccountBalances()
                        .Any(b => b.AsOfDate.Date >= monthStart && b.AsOfDate.Date < monthEnd);
                    if (recorded) return $"{monthStart:MMMM} close completed";
                }
                return "Month ended";
            }
            case "Subscription":
            {
                var sid = item.SourceId.StartsWith("sub:", StringComparison.Ordinal) ? item.SourceId["sub:".Length..] : "";
                var cut = sid.IndexOf(':');
                // Anything after the numeric id, such as ":renewal:...", is cut before parsing.
                // NumberStyles.None rejects signs and spaces.
                if (cut >= 0) sid = sid[..cut];
                var sub = int.TryParse(sid, NumberStyles.None, CultureInfo.InvariantCulture, out var subId)
                    ? LoadSubscriptions().FirstOrDefault(s => s.SubscriptionId == subId) : null;
                if (sub == null) return "No longer tracked";
                if (string.Equals(sub.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)) return "Cancelled";
                // Time-placed expectations carry ":renewal:yyyy-MM-dd"; lifecycle rows don't.
                int rp = item.SourceId.IndexOf(":renewal:", StringComparison.Ordinal);
                if (rp >= 0 && DateTime.TryParseExact(item.SourceId[(rp + ":renewal:".Length)..],
                        "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var renewal))
                {
                    // A renewal earlier than today wins even if the subscription was reviewed.
                    if (renewal < today) return "Renewal date passed";
                    // A review counts only if it falls within 30 days before the renewal or later.
                    // For a renewal on 2024-06-30, a review on 2024-05-31 or later counts.
                    return sub.LastReviewedDate is { } reviewedT && reviewedT.Date >= renewal.AddDays(-30)
                        ? "Marked reviewed" : "Window passed";
                }
                return sub.LastReviewedDate is not null ? "Marked reviewed" : "Window passed";
            }
            case "Invoice":
            {
                // "inv:{id}:{kind}": drop the prefix and the kind suffix before matching the invoice id.
                var inv = item.SourceId.StartsWith("inv:", StringComparison.Ordinal) ? item.SourceId["inv:".Length..] : "";
                // The id is the text up to the first colon, or the whole remainder when there is
                // none. It is matched against the invoice id's default string form.
                var invoice = LoadInvoicesForQueue().FirstOrDefault(i => $"{i.Id}" == inv[..(inv.IndexOf(':') is var c and >= 0 ? c : inv.Length)]);
                if (invoice is null || !invoice.IsInvoice) return "No longer tracked";
                if (string.Equals(invoice.Status, "Paid", StringComparison.OrdinalIgnoreCase)) return "Invoice paid";
                if (string.Equals(invoice.Status, "Draft", StringComparison.OrdinalIgnoreCase)) return "Moved back to draft";
                return "Due date updated";
            }
            case "BusinessTax":
            {
                // Deadline (today-evaluated): paid for its year → payment row; passed → passed; else not due.
                var deadlineText = item.SourceId.StartsWith("esttax:", StringComparison.Ordinal) ? item.SourceId["esttax:".Length..] : "";
                if (DateTime.TryParseExact(deadlineText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var deadline))
                {
                    // A recorded payment is checked before the date, so a paid deadline that has
                    // passed still reports "Payment recorded".
                    if (IsEstimatedTaxDeadlineMet(deadline, EstimatedTaxYearOfDeadline(deadline), today))
                        return "Payment recorded";
                    if (deadline < today) return "Deadline passed";
                }
                // An unparsable SourceId also lands here, as does a deadline that is today or
                // later and not yet met.
                return "Not on quarterly estimates";
            }
            case "ImportFreshness":
                return "Fresh import recorded";
            case "Backup":
                return "Backup created";
            case "Goal":
            {
                // SourceId = goal:{id}:{reason} or goal:{id}.
                var number = item.SourceId.StartsWith("goal:", StringComparison.Ordinal) ? item.SourceId["goal:".Length..] : "";
                // An unparsable id becomes 0 and matches only a goal whose Id is 0.
                var goalId = int.TryParse(number.Split(':')[0], out var idAq) ? idAq : 0;
                var goal = LoadGoals().FirstOrDefault(g => g.GoalId == goalId);
                if (goal is null) return "No longer tracked";
                if (goal.Archived) return "Goal archived";
                var progress = SafeList(() => ComputeGoalProgresses(asOf: today)).FirstOrDefault(p => p.Goal.GoalId == goalId);
                if (progress?.IsComplete == true) return "Goal reached";
                if (progress?.IsOnTrack == true) return "Back on pace";
                return "Target updated";
            }
            case "Loan":
            {
                // SourceId = loan:{id}:... — an old due-date row retires once the loan is gone, closed or paid off.
                var number = item.SourceId.StartsWith("loan:", StringComparison.Ordinal) ? item.SourceId["loan:".Length..] : "";
                // Unlike goal ids, anything after "loan:" must be a bare integer. With a ":..."
                // suffix the parse fails and the row reads "No longer tracked".
                var loan = int.TryParse(number, out var loanId) ? LoadLoans().FirstOrDefault(l => l.AccountId == loanId) : null;
                if (loan is null) return "No longer tracked";
                // The loan id is also used as the account id, so the loan and its account must
                // share an id.
                var account = LoadAccounts().FirstOrDefault(a => a.AccountId == loanId);
                if (account is null) return "No longer tracked";
                if (account.Closed) return "Account closed";
                var balances = LoadAccountBalances().Where(b => b.AccountId == loanId).ToList();
                if (balances.Count == 0) return "No balance saved";
                // Only real outstanding debt is "still owed" — an overpaid (negative) row isn't.
                return LoanBalanceOwed(OrderAccountBalancesLatestFirst(balances).First().Balance) <= 0
                    ? "Balance paid to zero" : "Maturity date updated";
            }
            case "CardPerk":
            {
                // SourceId = cardperk:{id}:... The perk moving to Used, or a posted benefit, resolves the row.
                var parts = item.SourceId.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // parts[0] is the prefix and parts[1] the perk id. Empty pieces are dropped before
                // indexing, so doubled colons shift the positions.
                var perkId = parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) ? pid : 0;
                // Only positive ids are looked up, so a zero or unparsable id skips straight to
                // the deadline check.
                var perk = perkId > 0 ? LoadCardPerks(today).FirstOrDefault(p => p.PerkId == perkId) : null;
                if (perk is not null)
                {
                    if (string.Equals(perk.Status, "Used", StringComparison.OrdinalIgnoreCase)) return "Marked used";
                    if (perk.IsPosted) return "Bonus posted";
                }
                // Deadline rows carry ":deadline:yyyy-MM-dd:tier"; once the cutoff passes the row retires.
                if (parts.Length >= 4 && string.Equals(parts[2], "deadline", StringComparison.OrdinalIgnoreCase)
                    && DateTime.TryParseExact(parts[3], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var cardPerkDeadline) && cardPerkDeadline.Date < today)
                    return "Deadline passed";
                return "Resolved";
            }
            case "FollowThrough":
            {
                // SourceId = followthrough:{ruleId}:check:{yyyy-MM-dd}.
                int ruleText = FollowThroughRuleIdFromSourceId(item.SourceId);
                var rule = LoadFollowThroughRules().FirstOrDefault(r => r.RuleId == ruleText);
                if (rule is null) return "Rule removed";
                if (!rule.IsActive) return "Rule closed";
                return "Newer import changed the check window";
            }
            default: return "Resolved";
        }
    }

    /// <summary>Does the backup marker carry the same wrapped data key (and, for a passphrase marker, the
    /// same salt) as this computer's current marker? Disabled or failed encryption, and any unreadable
    /// marker, answer false.</summary>
    public bool BackupEncryptionKeyMatchesCurrent(byte[] markerBytes)
    {
        // Initialisation runs before the lock and never creates a marker or prompts for a
        // passphrase.
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            if (_encMode is EncMode.Off or EncMode.Error) return false; // no data key to compare with
            try
            {
                // The archive marker is parsed strictly, while the current one comes from this
                // computer. Either one missing or disabled, or a differing mode, means no match.
                var archive = ParseEncMarkerStrict(markerBytes);
                var current = ReadEncMarker();
                if (archive is null || !archive.Enabled
                    || current is null || !current.Enabled
                    || !string.Equals(archive.Mode, current.Mode, StringComparison.OrdinalIgnoreCase))
                    return false;

                var currentWrapped = Convert.FromBase64String(current.WrappedDek);
                var archiveWrapped = Convert.FromBase64String(archive.WrappedDek);
                // The wrapped bytes are compared, not the unwrapped keys, so the same key wrapped
                // twice differently would not match.
                if (!archiveWrapped.AsSpan().SequenceEqual(currentWrapped)) return false;
                // Passphrase salt must match too — same wrapped key under different salts is not the same key.
                return !string.Equals(archive.Mode, "passphrase", StringComparison.OrdinalIgnoreCase)
                    || Convert.FromBase64String(archive.SaltB64).AsSpan().SequenceEqual(Convert.FromBase64String(current.SaltB64));
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException or
                IOException or UnauthorizedAccessException)
            { return false; }
        }
    }

    public DataKeyProof ProveBackupEntriesSealedUnderCurrentKey(IReadOnlyList<DataKeyProofEntry> managedEntries)
    {
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            // Without an unwrapped data key in memory nothing can be proven, and the answer is
            // Unproven with zero counts.
            if (_encMode is EncMode.Off or EncMode.Error || _dek is null)
                return new DataKeyProof(DataKeyProofOutcome.Unproven, 0, 0,
                    "this household is not unlocked");
            return DataKeyProver.ProveEverySealed(_dek, managedEntries);
        }
    }

    /// <summary>Unwraps the data key a backup marker carries, with the passphrase for a passphrase marker or
    /// the OS protector for an "os" marker. Any failure is returned as a refusal, never thrown.</summary>
    public BackupDataKeyRefusal UnwrapBackupDataKey(byte[] markerBytes, string? passphrase,
        out BackupDataKey? key)
    {
        // Null marker bytes are a caller error and throw. Every other failure below becomes a
        // refusal.
        ArgumentNullException.ThrowIfNull(markerBytes);
        key = null;
        EncMarker? marker;
        try { marker = ParseEncMarkerStrict(markerBytes); }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException)
        { return BackupDataKeyRefusal.Unreadable; } // malformed marker text is selected input, not a crash
        if (marker is null) return BackupDataKeyRefusal.Unreadable;
        if (!marker.Enabled) return BackupDataKeyRefusal.NoKey; // no data key in the marker at all
        byte[]? dek = null;
        try
        {
            if (string.Equals(marker.Mode, "passphrase", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(passphrase)) return BackupDataKeyRefusal.PassphraseRequired;
                // The salt comes from the backup's own marker, so the phrase is tested against the
                // backup and not this computer.
                var kek = DeriveKek(passphrase, Convert.FromBase64String(marker.SaltB64));
                try
                {
                    // A wrong phrase and damaged wrapped-key bytes fail the same way.
                    try { dek = AesGcmEnvelope.Decrypt(kek, Convert.FromBase64String(marker.WrappedDek)); }
                    catch (System.Security.Cryptography.CryptographicException)
                    { return BackupDataKeyRefusal.PassphraseWrong; }
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(kek); }
            }
            else if (string.Equals(marker.Mode, "os", StringComparison.OrdinalIgnoreCase))
            {
                if (!_dataKeyProtector.IsAvailable) return BackupDataKeyRefusal.Unreadable;
                dek = _dataKeyProtector.Unprotect(Convert.FromBase64String(marker.WrappedDek));
            }
            else
            {
                // An unknown mode cannot be unwrapped: unreadable, never a crash.
                return BackupDataKeyRefusal.Unreadable;
            }
            // An unwrapped key of any other length is treated as unreadable.
            if (dek.Length != 32) return BackupDataKeyRefusal.Unreadable;
            key = new BackupDataKey(dek, EncMarker.IsMigrating(marker.MigrationState));
            // Ownership of the buffer moves to key, so nulling it here stops the finally block
            // from zeroing the bytes it now holds.
            dek = null;
            return BackupDataKeyRefusal.None;
        }
        // Unwrap failures and OS-keychain denial are reported as unreadable rather than escalating.
        catch (Exception exception) when (
            exception is System.Security.Cryptography.CryptographicException
                or InvalidOperationException or FormatException
                or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return BackupDataKeyRefusal.Unreadable;
        }
        finally { if (dek is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(dek); }
    }

    /// <summary>Proves a staged restore is sealed under <paramref name="key"/>, admitting only adoptable
    /// legacy plaintext entries. The caller owns zeroing <paramref name="key"/>.</summary>
    public static DataKeyProof ProveStagedCleanRestore(BackupDataKey key, string stagingRoot)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(stagingRoot);
        // The root is normalised once, so each relative entry below resolves against the same full
        // path with no trailing separator.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingRoot));
        return DataKeyProver.ProveStagedRestore(key.Dek, stagingRoot, null,
            relative => IsAdoptableLegacyPlaintextOnDisk(
                relative, Path.GetFullPath(Path.Combine(root, relative)), root),
            !key.PlaintextAllowed);
    }

    /// <summary>The on-disk definition of "adoptable legacy plaintext entry": the canonical relation, the
    /// per-entry stored-size bound, and no captured PDF that must be opened.</summary>
    public static bool IsAdoptableLegacyPlaintextOnDisk(string relative, string fullPath, string root)
    {
        var bound = LegacyPlaintextAdoptableBound(relative, fullPath, root);
        // A bound of 0 means ineligible and short-circuits before the file is touched. The size
        // check runs before the PDF check, so an oversized file is never opened.
        return bound > 0L && new FileInfo(fullPath).Length <= bound
            && !LegacyCapturedPdfEntryMustOpen(
                relative, () => System.IO.File.OpenRead(fullPath));
    }

    /// <summary>Is this archive encrypted under a passphrase — an enabled marker whose mode is "passphrase"?</summary>
    public static bool IsPassphraseBackupMarker(byte[] markerBytes)
    {
        try
        {
            var marker = ParseEncMarkerStrict(markerBytes);
            return marker is not null && marker.Enabled &&
                string.Equals(marker.Mode, "passphrase", StringComparison.OrdinalIgnoreCase);
        }
        // A malformed marker is "not a passphrase marker", not a crash.
        catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException)
        { return false; }
    }

    /// <summary>Is this archive entry one the encryption seam intends to encrypt — a top-level file in
    /// <see cref="GatewayOwnedNamedFiles"/> or matching <see cref="EncryptableGlobs"/>, or a file under one of
    /// <see cref="GatewayOwnedSubtrees"/> that is not residual clutter?</summary>
    public static bool IsEncryptionManagedBackupPath(string relativePath)
    {
        var path = relativePath.Replace('\\', '/');
        // A top-level name is managed only by exact name or glob. A subtree is never implied
        // without a slash.
        if (!path.Contains('/'))
            return GatewayOwnedNamedFiles.Contains(path, StringComparer.OrdinalIgnoreCase)
                || EncryptableGlobs.Any(glob => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
                    glob.AsSpan(), path.AsSpan(), ignoreCase: true));
        // A residual-clutter path is plaintext; evaluate it before subtree ownership.
        return !IsGatewaySubtreeClutter(path)
            && GatewayOwnedSubtrees.Any(tree => path.StartsWith(tree + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Is the path one of the holder's own added files — an invoice logo at the top level, or a
    /// file under one of <see cref="HolderAddedSubtrees"/>?</summary>
    public static bool IsHolderAddedFilePath(string relativePath)
    {
        var path = relativePath.Replace('\\', '/');
        // Only top-level files starting "invoice-logo." count. Nested files must sit under a
        // holder subtree.
        if (!path.Contains('/')) return path.StartsWith("invoice-logo.", StringComparison.OrdinalIgnoreCase);
        return HolderAddedSubtrees.Any(tree => path.StartsWith(tree + "/", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsLegacyPlaintextAdoptableBackupEntry(string rawEntryName, string resolvedTarget,
        string dataFolderRoot) => LegacyPlaintextAdoptableBound(rawEntryName, resolvedTarget, dataFolderRoot) > 0L;

    // The eligibility bound — the exact canonical relation plus its declared size budget (0 = ineligible).
    public static long LegacyPlaintextAdoptableBound(string rawEntryName, string resolvedTarget,
        string dataFolderRoot)
    {
        var root = Path.TrimEndingDirectorySeparator(dataFolderRoot);
        // Comparison is ordinal and exact, so resolvedTarget must be built from the same root form
        // for the parent to match.
        var parent = Path.GetDirectoryName(resolvedTarget);
        // A canonical capture entry is eligible only directly inside the legacy capture subtree.
        if (IsCanonicalLegacyCaptureEntry(rawEntryName))
            return string.Equals(parent, Path.Combine(root, LegacyCaptureSubtree), StringComparison.Ordinal)
                ? ExtensionCaptureMaxStoredBytes : 0L;
        var adoptable = CanonicalLegacyCapturedPdfEntryBound(rawEntryName);
        // A captured PDF is eligible only directly inside imports/pdfs under the root, and only
        // with its own positive bound.
        return adoptable > 0L && string.Equals(parent,
            Path.Combine(root, "imports", "pdfs"), StringComparison.Ordinal) ? adoptable : 0L;
    }

    public RecoveryKeyStatus BackupRecoveryKeyInfo(byte[] archiveMarkerBytes)
    {
        ArgumentNullException.ThrowIfNull(archiveMarkerBytes);
        EncMarker? marker;
        try { marker = ParseEncMarkerStrict(archiveMarkerBytes); }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException)
        { marker = null; } // malformed marker text is selected input → no recovery info, never a crash
        // Recovery info exists only for enabled "os" markers. Passphrase and disabled markers
        // report None.
        if (marker is null || !marker.Enabled || !string.Equals(marker.Mode, "os", StringComparison.OrdinalIgnoreCase))
            return new RecoveryKeyStatus(EncryptionMarkerRecovery.State.None, null, null);
        var state = EncryptionMarkerRecovery.Read(marker.Extra, out var wrap);
        return state == EncryptionMarkerRecovery.State.Supported
            ? new RecoveryKeyStatus(state, wrap!.KeyId, wrap.CreatedUtc)
            : new RecoveryKeyStatus(state, null, null);
    }

    /// <summary>True when the backup is in the mode this computer decrypts with no prompt (the OS mode).
    /// An unreadable marker answers false.</summary>
    public bool BackupEncryptionOpensOnThisComputer(byte[] archiveMarkerBytes)
    {
        // Passphrase and disabled markers also answer false. Only the OS mode opens without a
        // prompt.
        try { return ValidateBackupEncryptionMarker(archiveMarkerBytes) == EncMode.Os; }
        // An unrepresentable marker is unreadable evidence: fail closed.
        catch (InvalidDataException) { return false; }
    }
}
