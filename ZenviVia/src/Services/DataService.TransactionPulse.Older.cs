/*
 * Two reports are built from the rows of transactions.csv, with payees matched by a lowercased
 * letters-only key. The first finds recurring outflows from merchants missing from a tracked list
 * and keeps those with steady amounts. The second is a spending snapshot: month-to-date versus the
 * prior six-month average, last-7-day activity, new payees, and charges that are unusually large
 * for their merchant. It also limits rows to visible accounts and skips transfer-like and
 * budget-excluded rows. Both depend on ReadCsv, ParseMoney and NormalizeMerchant.
 */
using System.Globalization;
using System.Text;

namespace ZenviVia.Services;

/// <summary>
/// Scans transaction history for recurring charges the household hasn't
/// registered yet (Untracked tab). Heuristic: group outflows by normalized
/// merchant, find recurring charges with consistent amounts over the
/// last 13 months, exclude merchants already on the tracked subscription
/// list.
/// </summary>
public partial class DataService
{
    /// <summary>
    /// Returns at most 50 candidates, sorted by typical amount, so a caller can show them next to
    /// the tracked list without duplicates.
    /// </summary>
    List<DetectedSubscription> DetectUntrackedSubscriptions(List<Subscription> tracked)
    {
        // Block list: anything the household already tracks (same normalized merchant name).
        HashSet<string> trackedNorm = tracked.Select(s => NormalizeMerchant(s.Merchant)).Where(n => !string.IsNullOrEmpty(n)).ToHashSet();

        // Each normalized merchant collects the date, the positive amount and the raw payee of
        // every qualifying outflow.
        Dictionary<string, List<(DateTime Date, decimal Amount, string Payee)>> byMerchant = new(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, string> row in ReadCsv("transactions.csv"))
        {
            // Rows with a missing or unparseable Date are dropped. Parsing uses the invariant
            // culture, so the file's date format does not depend on machine settings.
            if (!DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
            {
                continue;
            }

            // The window is measured from the system clock's today, not from a caller-supplied
            // date.
            if (d < DateTime.Today.AddMonths(-13))
            {
                continue;
            }

            decimal amount = ParseMoney(row.GetValueOrDefault("Amount"));
            if (amount >= 0m)
            {
                continue; // outflows only
            }

            string raw = (row.GetValueOrDefault("Payee") ?? "").Trim();
            if (string.IsNullOrEmpty(raw))
            {
                continue;
            }

            // Payees that differ only in case, digits, spaces or punctuation share one group. For
            // example, "ACME Gym #12" and "acme gym" both become "acmegym".
            string key = NormalizeMerchant(raw);
            if (string.IsNullOrEmpty(key) || trackedNorm.Contains(key))
            {
                continue;
            }

            if (!byMerchant.TryGetValue(key, out List<(DateTime, decimal, string)>? list))
            {
                list = [];
                byMerchant[key] = list;
            }

            // Amounts are stored as positive values. The raw payee is kept so the result can show
            // a real spelling.
            list.Add((d, Math.Abs(amount), raw));
        }

        List<DetectedSubscription> detected = [];
        foreach ((string merchant, List<(DateTime Date, decimal Amount, string Payee)> txs) in byMerchant)
        {
            if (txs.Count < 3)
            {
                continue;
            }

            // Need at least 2 distinct months to call it recurring.
            int distinctMonths = txs.Select(t => new DateTime(t.Date.Year, t.Date.Month, 1)).Distinct().Count();
            if (distinctMonths < 2)
            {
                continue;
            }

            // Amount consistency: median, then most txs within ±20% of median.
            decimal median = txs.Select(t => t.Amount).OrderBy(a => a).ElementAt(txs.Count / 2);
            if (median < 1m)
            {
                continue;
            }

            // At least 70% of charges must lie within ±20% of the median. With a median of 10 the
            // band is 8–12, and four charges need three inside it, because 2.8 rounds up in
            // effect.
            if (txs.Count(t => Math.Abs(t.Amount - median) <= median * 0.20m) < txs.Count * 0.70)
            {
                continue;
            }

            // This is the average gap between charges, in 30-day months, floored at 1. Four
            // charges spanning 270 days give 270/3/30 = 3, which is classed as Quarterly.
            double spanMonths = txs.Count > 1
                ? Math.Max(1.0, (txs.Max(t => t.Date) - txs.Min(t => t.Date)).TotalDays / (txs.Count - 1) / 30.0)
                : 1.0;
            string cadence = spanMonths < 1.5 ? "Monthly" : spanMonths < 5 ? "Quarterly" : "Annual";

            // The payee shown is the spelling from the most recent charge.
            detected.Add(new DetectedSubscription
            {
                Payee = txs.OrderByDescending(t => t.Date).First().Payee,
                TypicalAmount = Math.Round(median, 2),
                Cadence = cadence,
                TxCount = txs.Count,
                FirstSeen = txs.Min(t => t.Date),
                LastSeen = txs.Max(t => t.Date)
            });
        }

        // Largest typical amount first.
        return detected.OrderByDescending(d => d.TypicalAmount).Take(50).ToList();
    }

    /// <summary>Lowercased letters only, used to match payees across spellings.</summary>
    public static string NormalizeMerchant(string? s)
    {
        // Null or empty input yields an empty key. Callers treat an empty key as unmatchable.
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        StringBuilder sb = new(s.Length);
        foreach (char c in s)
        {
            // Digits are dropped as well, so "Store 123" and "Store 456" collapse into one key.
            if (char.IsLetter(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }

    /// <summary>MTD spending vs 6-month monthly average, new payees in the last 7 days,
    /// plus payee/amount anomalies in the last 14 days. Computed live from the register
    /// (spending = all outflows except transfers and budget-excluded rows).</summary>
    public TransactionPulse GetTransactionPulse(DateTime? asOf = null, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        DateTime today = asOf ?? DateTime.Today;
        TransactionPulse result = new() { AsOf = today };

        // A null result means no account filter is applied. Otherwise only rows whose AccountId is
        // in the set count.
        HashSet<int>? visible = VisibleAccountIdsForOwner(partnerShortName);

        DateTime sevenAgo = today.AddDays(-7);
        DateTime monthStart = new(today.Year, today.Month, 1);
        // For a reference date of March 10, monthStart is March 1 and sixMonthsAgo is September 1.
        // The average window is therefore September 1 through the end of February.
        DateTime sixMonthsAgo = monthStart.AddMonths(-6);

        List<Dictionary<string, string>> rows = ReadCsv("transactions.csv");

        // Per-merchant histories for the anomaly pass (all observed amounts).
        Dictionary<string, List<(DateTime Date, decimal Amount)>> perMerchant = new(StringComparer.OrdinalIgnoreCase);
        decimal sixMonthTotal = 0m;

        foreach (Dictionary<string, string> t in rows)
        {
            if (!DateTime.TryParse(t.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
            {
                continue;
            }

            // Ignoring later rows lets an earlier asOf reproduce the pulse as it looked on that
            // day.
            if (d.Date > today.Date)
            {
                continue; // dated after the reference date
            }

            if (visible is not null)
            {
                // An unparseable AccountId becomes 0, so such a row survives only if 0 is a
                // visible id.
                int.TryParse(t.GetValueOrDefault("AccountId"), out int acct);
                if (!visible.Contains(acct))
                {
                    continue;
                }
            }

            decimal amt = ParseMoney(t.GetValueOrDefault("Amount"));
            if (amt >= 0m)
            {
                continue; // outflows only
            }

            string cat = t.GetValueOrDefault("Category", "");
            string xfer = t.GetValueOrDefault("TransferGroupId", "");
            if (TransactionRegisterFilter.IsTransferLike(cat, xfer)
                || string.Equals(t.GetValueOrDefault("ExcludedFromBudget", ""), "true", StringComparison.OrdinalIgnoreCase))
            {
                continue; // transfers and budget-excluded rows
            }

            decimal deb = Math.Abs(amt);
            string normPayee = NormalizeMerchant((t.GetValueOrDefault("Payee") ?? "").Trim());

            if (d >= monthStart)
            {
                // Month-to-date spending also records the latest spending date seen. Callers can
                // use it to tell how current the total is.
                result.MtdSpending += deb;
                var latest = d.Date;
                if (!result.LatestMtdSpendingDate.HasValue || latest > result.LatestMtdSpendingDate.Value)
                {
                    result.LatestMtdSpendingDate = latest;
                }
            }

            if (d >= sevenAgo)
            {
                result.RecentTxCount++;
                result.RecentTxDebits += deb;
            }

            if (d >= sixMonthsAgo && d < monthStart)
            {
                // Only whole months before the current one are summed here.
                sixMonthTotal += deb;
            }

            if (!string.IsNullOrEmpty(normPayee))
            {
                if (!perMerchant.TryGetValue(normPayee, out List<(DateTime, decimal)>? listPer))
                {
                    listPer = [];
                    perMerchant[normPayee] = listPer;
                }

                listPer.Add((d, deb));
            }
        }

        // The sum is always divided by six. A register with fewer months of history therefore
        // shows a lower average.
        result.AvgMonthlySpending = Math.Round(sixMonthTotal / 6m, 2);

        // Display payee per normalized merchant key (first raw spelling seen is kept).
        Dictionary<string, string> displayPayee = new(StringComparer.OrdinalIgnoreCase);
        // Display names come from every row in file order, including inflows, future-dated rows
        // and hidden accounts. Each key keeps the first raw spelling found.
        foreach (Dictionary<string, string> t in rows)
        {
            string raw = (t.GetValueOrDefault("Payee") ?? "").Trim();
            string norm = NormalizeMerchant(raw);
            if (!string.IsNullOrEmpty(norm) && !displayPayee.ContainsKey(norm))
            {
                displayPayee[norm] = raw;
            }
        }

        // New payees: merchants whose earliest charge falls in the last 7 days.
        foreach (var (norm, list) in perMerchant)
        {
            // A merchant is new when none of its counted outflows up to the reference date is
            // older than seven days. Its earlier inflows do not stop it from counting as new.
            if (list.All(t => t.Date >= sevenAgo))
            {
                result.RecentNewPayees.Add(displayPayee.GetValueOrDefault(norm, norm));
            }
        }

        // Names are sorted and only the first ten are kept.
        result.RecentNewPayees = result.RecentNewPayees.OrderBy(p => p).Take(10).ToList();

        // Anomalies: amounts well above a merchant's own history.
        DateTime fourteenAgo = today.AddDays(-14);
        foreach (var (norm, list) in perMerchant)
        {
            // A merchant needs four counted charges in total. At least three of them must be older
            // than fourteen days to form the baseline.
            if (list.Count < 4)
            {
                continue;
            }

            List<decimal> hist = list.Where(t => t.Date < fourteenAgo).Select(t => t.Amount).OrderBy(a => a).ToList();
            if (hist.Count < 3)
            {
                continue; // not enough history to call anything anomalous
            }

            // This is the upper-middle value of the sorted baseline. The charges under test are
            // excluded, so a spike cannot raise its own baseline.
            decimal median = hist[hist.Count / 2];
            if (median < 5m)
            {
                continue; // micro-amount merchants are too noisy
            }

            foreach ((DateTime txDate, decimal Amount) tx in list.Where(t => t.Date >= fourteenAgo))
            {
                // Both conditions must hold. With a median of 20, a charge needs at least 45:
                // doubling gives 40, and the extra-25 rule gives 45.
                if (tx.Amount >= median * 2m && (tx.Amount - median) >= 25m)
                {
                    result.Anomalies.Add(new TransactionAnomaly
                    {
                        Date = tx.txDate,
                        Payee = displayPayee.GetValueOrDefault(norm, norm),
                        Amount = tx.Amount,
                        Typical = median
                    });
                }
            }
        }

        // Only the five anomalies with the highest RatioVsTypical are returned.
        result.Anomalies = result.Anomalies.OrderByDescending(a => a.RatioVsTypical).Take(5).ToList();

        return result;
    }
}
