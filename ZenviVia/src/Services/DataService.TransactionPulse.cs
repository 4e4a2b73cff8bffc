using System.Text;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    public void UpdateSubscriptionStatus(int id, string status)
    {
        if (string.IsNullOrWhiteSpace(status)) return;
        if (status != "Active" && status != "Watched" && status != "Cancelled") return;
        WithDataWriteLock(() =>
        {
            UpdateCsvRows(
                "subscriptions.csv",
                r => int.TryParse(
                    r.GetValueOrDefault("SubscriptionId"),
                    out int id2) && id2 == id,
                r =>
                {
                    r["Status"] = status;
                    r["LastReviewedDate"] = DateTime.Today.ToString("yyyy-MM-dd");
                });
        });
    }

    // Stamps "this holds up" without changing state — if it's Watched, it
    // stays Watched and just drops back out of needs-follow-up.
    public void MarkSubscriptionReviewed(int id)
    {
        WithDataWriteLock(() =>
        {
            UpdateCsvRows(
                "subscriptions.csv",
                r => int.TryParse(
                    r.GetValueOrDefault("SubscriptionId"),
                    out int id2) && id2 == id,
                r =>
                {
                    r["LastReviewedDate"] = DateTime.Today.ToString("yyyy-MM-dd");
                });
        });
    }

    // Finds repeating debits on registered accounts to surface charges nobody
    // has told BrimeMex about. Heuristic, so it errs toward silence — under
    // 3 charges, or no recognizable cadence, is skipped. Excludes payees
    // already covered by a tracked subscription, transfer and income usage,
    // housing and debt categories, and median amounts under $1. More than one
    // register row offering the same ledger transaction counts once, so a
    // multi-entry split cannot read as a repeated charge.

    private List<DetectedSubscription> DetectUntrackedSubscriptions(List<Subscription> tracked)
    {
        DateTime windowStart = DateTime.Today.AddMonths(-13);
        HashSet<string> coveredPayees = tracked.Select(s => NormalizeMerchant(s.Merchant))
            .Where(n => n.Length > 0)
            .ToHashSet();

        var transactions = LoadTransactions()
            .Where(t => t.Date >= windowStart)
            .Where(TransactionRegisterFilter.CountsAsMoneyOut)
            .Where(t => t.Usage != "Transfer" && t.Usage != "Income")
            .Where(t => !IsHousingOrDebtPayment(t.Category))
            .Select((t, index) => (t, key: t.LedgerTransactionId > 0 ? t.LedgerTransactionId : -1 - index))
            .GroupBy(x => x.key, x => x.t);

        var merchants = new Dictionary<string, List<(DateTime Date, decimal Amount, string RawPayee)>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var g in transactions)
        {
            // The first row of a group supplies the payee and date for the whole charge.
            var t = g.First();
            string raw = (t.Payee ?? "").Trim();
            if (raw.Length == 0) continue;
            string merchant = NormalizeMerchant(raw);
            if (merchant.Length == 0 || coveredPayees.Contains(merchant)) continue;

            var date = t.Date.Date;
            // Money-out rows carry negative amounts, so the negated sum is a positive charge. For
            // example, legs of -6.00 and -4.00 give one charge of 10.00.
            var amount = -g.Sum(x => x.Amount);
            if (!merchants.TryGetValue(merchant, out var bucket))
            {
                bucket = [];
                merchants[merchant] = bucket;
            }
            bucket.Add((date, amount, raw));
        }

        var detected = new List<DetectedSubscription>();
        foreach (var (_, bucket) in merchants)
        {
            // Fewer than three charges cannot show a cadence, so the payee is skipped.
            if (bucket.Count < 3) continue;

            // All charges on one day are a burst, not a recurrence.
            if (bucket.Select(x => x.Date).Distinct().Count() < 2) continue;

            // For an even count this takes the upper middle value. For example, amounts 5, 9, 10,
            // 12 give index 2, so the median is 10.
            decimal medianAmount = bucket.Select(x => x.Amount).OrderBy(a => a).ElementAt(bucket.Count / 2);
            // Under $1 the ratio test below gets noisy, and the test also divides by this median,
            // which must stay positive.
            if (medianAmount < 1m) continue;
            // At least 70% of charges must lie within 33% of the median. With 10 charges, 7 must
            // fall in range; with a median of 12, that range is 8.04 to 15.96.
            if (bucket.Count(x => Math.Abs(x.Amount - medianAmount) / medianAmount <= 0.33m) < bucket.Count * 0.7) continue;

            var dates = bucket.Select(x => x.Date);
            string? cadence = RecurrenceFrequency.FromChargeDates(dates);
            var bucketForLabel = bucket;
            var bucketForStats = bucket;
            var dominant = bucket.Where(x => Math.Abs(x.Amount - medianAmount) / medianAmount <= 0.33m).ToList();

            // When the whole bucket shows no cadence, the close-to-median charges alone may. Stray
            // one-off purchases at the same merchant are then left out of the label, the count and
            // the median.
            if (cadence is null && dominant.Count < bucket.Count)
            {
                int dominantDistinct = dominant.Select(x => x.Date).Distinct().Count();
                string? dominantCadence = dominant.Count >= 3 && dominantDistinct >= 2
                    ? RecurrenceFrequency.FromChargeDates(dominant.Select(x => x.Date))
                    : null;
                if (dominantCadence is not null)
                {
                    cadence = dominantCadence;
                    bucketForLabel = dominant;
                    bucketForStats = dominant;
                    medianAmount = bucketForStats.Select(x => x.Amount).OrderBy(a => a).ElementAt(bucketForStats.Count / 2);
                }
            }

            // Without a recognizable cadence, nothing is reported for this merchant.
            if (cadence is null) continue;

            detected.Add(new DetectedSubscription
            {
                Payee = bucketForLabel.OrderByDescending(x => x.Date).First().RawPayee,
                TypicalAmount = Math.Round(medianAmount, 2),
                Cadence = cadence,
                TxCount = bucketForStats.Count,
                FirstSeen = bucketForStats.Min(x => x.Date),
                LastSeen = bucketForStats.Max(x => x.Date),
            });
        }

        // The largest typical amounts come first, and the list is capped.
        return detected.OrderByDescending(d => d.TypicalAmount).Take(50).ToList();
    }

    private static bool IsHousingOrDebtPayment(string? category)
    {
        string lower = (category ?? "").ToLowerInvariant();
        // Word boundaries keep the match to whole words. "rental" and "parent" do not match
        // "rent", but "home loan" matches "loan".
        return System.Text.RegularExpressions.Regex.IsMatch(lower,
            @"\b(mortgage|escrow|rent|hoa|loan|loans|debt|property tax)\b");
    }

    // Letters only, downcased — digits, punctuation and spaces are dropped so
    // variants of one bank description ("#1234" suffixes) share a bucket.
    public static string NormalizeMerchant(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
            if (char.IsLetter(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    // Compares register money-out in the last 7 days against the household's
    // recent months, so the dashboard can flag a week running well above
    // normal or a payee first seen inside the recent window. Rows are limited
    // to accounts the partner can see, and to personal rows when
    // householdOnly is set.
    public TransactionPulse GetTransactionPulse(
        DateTime? asOf = null,
        string? partnerShortName = null,
        bool householdOnly = true)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var today = (asOf ?? DateTime.Today).Date;

        var pulse = new TransactionPulse { AsOf = today };
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        // Today minus six days, inclusive of both ends, gives a 7-day window.
        DateTime recentStart = today.AddDays(-6);
        DateTime monthStart = new(today.Year, today.Month, 1);
        DateTime nextMonthStart = monthStart.AddMonths(1);
        // For example, with today 15 Aug, the window runs 1 Feb up to but not including 1 Aug.
        DateTime memoryStart = monthStart.AddMonths(-6); // six full months before MTD

        var lines = LoadTransactions()
            // Drop rows the partner does not own before any aggregation runs.
            .Where(t => visibleIds == null || visibleIds.Contains(t.AccountId))
            .ToList();
        // This counts every visible row this month, before the personal and money-out filters.
        pulse.MtdLedgerRowCount = lines.Count(t => t.Date.Date >= monthStart && t.Date.Date <= today);

        // Rows dated after the reference date are left out of every tally below.
        var filtered = lines
            .Where(t => t.Date.Date <= today)
            .Where(t => !householdOnly || TransactionRegisterFilter.IsPersonal(t))
            .Where(TransactionRegisterFilter.CountsAsMoneyOut)
            .ToList();

        var monthCategoryGroup = BudgetGroupLookup(monthStart);

        // Month totals: MTD spending and the average month, both $-positive.
        var monthTotals = new Dictionary<DateTime, decimal>();
        var countedLedgerLineIds = new HashSet<int>();
        foreach (var t in filtered)
        {
            var date = t.Date.Date;
            decimal outAmt = -t.Amount;
            // Month-to-date runs from the first of the month through today.
            if (date >= monthStart && date < nextMonthStart)
            {
                pulse.MtdSpending += outAmt;
                if (MonthEndPace.IsLumpSumGroup(monthCategoryGroup(t.Category))) pulse.MtdLumpSumSpending += outAmt;
                if (pulse.LatestMtdSpendingDate is null || date > pulse.LatestMtdSpendingDate.Value)
                    pulse.LatestMtdSpendingDate = date;
            }
            if (date >= recentStart && date <= today)
            {
                // Each ledger transaction counts once toward the count, even when split across
                // rows, but the debits below add every row.
                if (t.LedgerTransactionId <= 0 || countedLedgerLineIds.Add(t.LedgerTransactionId))
                    pulse.RecentTxCount += 1;
                pulse.RecentTxDebits += outAmt;
            }
            if (date >= memoryStart && date < monthStart)
            {
                var key = new DateTime(date.Year, date.Month, 1);
                monthTotals[key] = monthTotals.GetValueOrDefault(key) + outAmt;
            }
        }
        if (monthTotals.Count > 0)
        {
            // The average uses the "Personal" scope only when every filtered row is personal.
            // Otherwise it uses "All".
            string averageScope = filtered.All(t =>
                    string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase))
                ? "Personal"
                : "All";
            var averageBasis = GetAverageMonthBasis(today, partnerShortName);
            // ToList takes a snapshot of the keys, so removing entries does not change the
            // dictionary while it is being enumerated. Months the basis does not treat as whole
            // are dropped, so a partial month cannot pull the average down.
            foreach (DateTime month in monthTotals.Keys.Where(
                    month => !averageBasis.IsWhole(month, averageScope)).ToList())
            {
                monthTotals.Remove(month);
            }
        }
        pulse.TypicalMonths = monthTotals.Count;
        // With no whole months, the average is 0 and TypicalMonths is 0.
        pulse.AvgMonthlySpending = monthTotals.Count > 0
            ? Math.Round(monthTotals.Values.Sum() / monthTotals.Count, 2)
            : 0m;

        // New-payee scan: a payee is "new" when every appearance falls inside
        // the recent window.
        var byPayee = new Dictionary<string, List<(DateTime Date, decimal Amount)>>(StringComparer.OrdinalIgnoreCase);
        var latestRaw = new Dictionary<string, (DateTime Date, string Raw)>(StringComparer.OrdinalIgnoreCase);
        // Ledger lines offered by more than one register row (split legs) are
        // the same charge, not a repeated one, so rows with a real ledger id
        // key by that id alone. Legacy rows (ordinal 0) key each occurrence
        // apart by row index, so genuine distinct charges of a recurring exact
        // amount do not collapse into one.
        var scanned = filtered
            .Select((t, index) => new { t, key = t.LedgerTransactionId > 0 ? t.LedgerTransactionId : (-1 - index) })
            .GroupBy(x => x.key, x => x.t);
        foreach (var g in scanned)
        {
            var t = g.First();
            string raw = (t.Payee ?? "").Trim();
            string merchant = NormalizeMerchant(raw);
            if (merchant.Length == 0) continue;

            var date = t.Date.Date;
            // The lambda parameter shadows the outer t. It sums every leg of the group, so the
            // result is positive for money out.
            decimal outAmt = g.Sum(t => -t.Amount);

            if (!byPayee.TryGetValue(merchant, out var bucket))
            {
                bucket = [];
                byPayee[merchant] = bucket;
            }
            bucket.Add((date, outAmt));

            // The raw spelling from the most recent charge is the one shown for the payee.
            if (!latestRaw.TryGetValue(merchant, out var latest) || date > latest.Date)
                latestRaw[merchant] = (date, raw);
        }
        foreach (var (payee, hist) in byPayee)
        {
            // A payee with any appearance before the 7-day window is not new.
            if (!hist.All(t => t.Date >= recentStart)) continue;
            pulse.RecentNewPayees.Add(latestRaw.TryGetValue(payee, out var w) ? w.Raw : payee);
        }
        // The list is sorted alphabetically and capped at 10 names.
        pulse.RecentNewPayees = pulse.RecentNewPayees
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();

        // Typical debit per payee is the median of its payments older than 14
        // days — median, not mean, so one outlier doesn't drag the baseline up
        // toward itself. A payment in the last 14 days at least double that
        // and $25 above it is an anomaly.
        DateTime fourteenAgo = today.AddDays(-14);
        foreach (var (payee, rawHist) in byPayee)
        {
            var hist = rawHist.ToList();
            // At least four payments are needed, so a baseline of three older ones can exist
            // alongside a recent one.
            if (hist.Count < 4) continue;
            // Only payments older than 14 days form the baseline, so the charge being judged
            // cannot inflate its own baseline.
            var typicalPool = hist.Where(t => t.Date < fourteenAgo).Select(t => t.Amount).OrderBy(a => a).ToList();
            if (typicalPool.Count < 3) continue;

            // This is the upper middle for an even count. For example, 18, 20, 22, 40 give 22.
            decimal typical = typicalPool[typicalPool.Count / 2];
            // Payees with a typical payment under $5 are skipped, so small-dollar swings are not
            // flagged.
            if (typical < 5m) continue;

            foreach (var vendorTx in hist.Where(t => t.Date >= fourteenAgo))
            {
                decimal amt = vendorTx.Amount;
                // Both tests must pass. With a typical of 20, a payment of 40 is double but only
                // 20 above, so it is not flagged; 45 is flagged. With a typical of 100, 200 is
                // flagged.
                if (amt < typical * 2m) continue;
                if (amt - typical < 25m) continue;
                pulse.Anomalies.Add(new TransactionAnomaly
                {
                    Date = vendorTx.Date,
                    Payee = latestRaw.TryGetValue(payee, out var w) ? w.Raw : payee,
                    Amount = amt,
                    Typical = typical,
                });
            }
        }
        // Only the five largest ratios to typical are kept.
        pulse.Anomalies = pulse.Anomalies.OrderByDescending(a => a.RatioVsTypical).Take(5).ToList();

        return pulse;
    }

    // A file in a gateway-owned subtree is clutter unless its name is one the
    // subtree's own-name rule accepts, or it is an atomic-replace temp whose
    // final name (everything before the temp suffix) the rule accepts.
    public static bool IsGatewaySubtreeClutter(string relativePath)
    {
        // Backslashes are normalized so Windows-style paths match the forward-slash subtree names.
        var path = relativePath.Replace('\\', '/');
        string? subtree = Array.Find(GatewayOwnedSubtrees,
            tree => path.StartsWith(tree + "/", StringComparison.OrdinalIgnoreCase));
        if (subtree is null) return false;
        // The remainder is the path below the subtree, without the separating slash.
        string rest = path[(subtree.Length + 1)..];

        if (IsSubtreeOwnName(subtree, rest)) return false;

        var tempMatch = GatewayTempSuffix.Match(rest);
        // A temp file is clutter unless the name left after stripping its suffix is one the
        // subtree owns. A file with no temp suffix is clutter at this point, since it already
        // failed the own-name test.
        return !tempMatch.Success || !IsSubtreeOwnName(subtree, rest[..tempMatch.Index]);
    }

    // The own-name rule of each managed subtree.
    private static bool IsSubtreeOwnName(string subtree, string rest)
        => subtree switch
        {
            BusinessCorrectionHistoryFolder => OwnBusinessCorrectionReceipt.IsMatch(rest),
            "invoice-attachments" => OwnInvoiceAttachment.IsMatch(rest),
            "_staging" => OwnStagingFile.IsMatch(rest),
            ImportReviewPackagesDirectory => OwnPackageRecord.IsMatch(rest),
            ImportReviewCommitReceiptsDirectory => OwnPackageRecord.IsMatch(rest)
                || OwnSetAsidePackageRecord.IsMatch(rest),
            ImportReviewRollbackIntentsDirectory => OwnPackageRecord.IsMatch(rest)
                || OwnSetAsidePackageRecord.IsMatch(rest),
            AccountSourceMutationIntentsDirectory => OwnMutationIntent.IsMatch(rest),
            ReceiptAttachmentFolder => OwnReceiptAttachment.IsMatch(rest),
            LegacyCaptureSubtree => OwnCapture.IsMatch(rest),
            CapturedPdfFolder => !rest.Contains('/') && CapturedPdfLeafBound(rest) > 0L,
            _ => throw new InvalidOperationException(
                $"No own-name rule for the managed subtree {subtree}."),
        };

    // Decrypts every sealed clutter file in the gateway-owned subtrees, keyed
    // by its data-root-relative path.
    private Dictionary<string, byte[]> OpenSealedClutterLocked(byte[] dek)
    {
        var opened = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var candidates = GatewayOwnedSubtrees
            .SelectMany(EnumerateDataFilesRecursive)
            .Where(IsGatewaySubtreeClutter)
            .Where(IsLinkFreeDataPath)
            .ToList();
        foreach (string relative in candidates)
        {
            string path = DataPath(relative);
            try
            {
                long length = new FileInfo(path).Length;
                // Empty files and files that do not start with the envelope version are not sealed
                // leftovers and are skipped before any size limit applies.
                if (length == 0 || !BeginsWithEnvelopeVersion(path)) continue;

                // The opening ceiling is checked BEFORE the whole-file read, so
                // an oversized gateway-shaped file is never read whole.
                if (length > SealedClutterMaxBytes)
                    throw new SealedClutterOpeningLimitException(relative, length, SealedClutterMaxBytes);

                // The key is the relative path as enumerated, with ordinal comparison.
                opened[relative] = AesGcmEnvelope.Decrypt(dek, DurableFile.ReadAllBytesShared(path));
            }
            // Not a sealed file, or not openable under this key - left out;
            // one bad leftover file must not stop the pass.
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
            // The path moved or vanished between the scan and the open.
            catch (Exception e) when (
                e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                // A file that disappeared between the scan and the open is simply left out.
                continue;
            }
        }
        return opened;
    }

    // Only the first byte is checked: a file that does not begin with the
    // envelope version is not a sealed leftover. The decrypt authenticates
    // the rest.
    private static bool BeginsWithEnvelopeVersion(string path)
    {
        using var f = File.Open(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // ReadByte returns -1 on an empty file, so an empty file never passes this check.
        return f.ReadByte() == 1;
    }

    // The record line for one leftover: the record prefix followed by
    // SealAsIsEntry's form of its path and content.
    private static string SealedClutterEntry(string relativePath, byte[] plaintext)
        => SealedClutterRecordPrefix + SealAsIsEntry(relativePath, plaintext);

    // Re-seals the leftovers recorded in this session's clutter entries. An
    // old-format record set without the current record version goes to the
    // old-format pass instead.
    private void ResealRecordedClutterLocked(
        byte[] dek, HashSet<string> recorded, bool oldDisable)
    {
        // A record set without the current version marker, when the old-disable flag is set, is
        // handled entirely by the old-format pass.
        if (oldDisable && !recorded.Contains(SealedClutterRecordVersion))
        {
            ResealOldFormatClutterLocked(dek, recorded,
                RecordWasRead(recorded));
            return;
        }
        foreach (string line in recorded.Where(
            l => l.StartsWith(SealedClutterRecordPrefix, StringComparison.Ordinal)))
        {
            // Exactly two fields - anything else is skipped.
            var parts = line[SealedClutterRecordPrefix.Length..].Split(' ');
            // The second field is the base64 UTF-8 path. A malformed entry is skipped rather than
            // failing the pass.
            if (parts.Length != 2) continue;
            string relative;
            try { relative = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])); }
            catch (FormatException) { continue; }

            // The decoded path is re-checked, so a record can only point at a managed leftover
            // through a link-free path.
            if (!IsGatewaySubtreeClutter(relative)
                || !IsLinkFreeDataPath(relative)) continue;

            string path = DataPath(relative);
            byte[] plaintext;
            try
            {
                // An oversized file is skipped here rather than raising the opening-limit error,
                // and it is never read whole.
                if (new FileInfo(path).Length > SealedClutterMaxBytes)
                    continue;
                plaintext = DurableFile.ReadAllBytesShared(path);
            }
            catch (Exception e) when (
                e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                continue;
            }

            // Only a leftover whose bytes are exactly the recorded content is
            // sealed again.
            if (recorded.Contains(SealedClutterEntry(relative, plaintext)))
                WriteRawAtomic(relative, AesGcmEnvelope.Encrypt(dek, plaintext), false);
        }
    }
}
