using ZenviVia.Models;
using ZenviVia.Services;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Per-account balance deltas (now − N days ago). Computed from AccountBalance history
    /// for every open account the partner can see.
    /// </summary>
    public List<AccountDelta> GetAccountBalanceDeltas(int minDaysBack = 7, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var today = DateTime.Today;
        // Example: with minDaysBack = 7 and today = Mar 15, the cutoff is Mar 8, and any snapshot
        // dated Mar 8 or earlier can serve as the prior.
        var priorCutoff = today.AddDays(-minDaysBack);

        var accounts = LoadAccounts().Where(a => !a.Closed).ToList();
        // A null set means no visibility filter, and every open account is kept.
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        if (visibleIds is not null)
            accounts = accounts.Where(a => visibleIds.Contains(a.AccountId)).ToList();
        // Each account's snapshots are sorted newest first, so index 0 is the current balance.
        var balances = LoadAccountBalances().GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.AsOfDate).ToList());

        var result = new List<AccountDelta>();
        foreach (var a in accounts)
        {
            // An open account with no balance history is left out entirely rather than reported
            // with a zero balance.
            if (!balances.TryGetValue(a.AccountId, out var hist) || hist.Count == 0) continue;
            var latest = hist[0];
            AccountBalance? prior = null;
            foreach (var b in hist.Skip(1))
            {
                // Take the newest snapshot at least minDaysBack old. History is sorted newest
                // first, so the first hit is the one closest to the cutoff. If no snapshot is that
                // old, prior stays null and no delta is shown.
                if (b.AsOfDate <= priorCutoff) { prior = b; break; }
            }
            result.Add(new AccountDelta {
                AccountId      = a.AccountId,
                AccountName    = a.AccountName,
                Institution    = a.Institution,
                AccountType    = a.AccountType,
                AccountSubtype = a.AccountSubtype,
                CurrentBalance = latest.Balance,
                CurrentAsOf    = latest.AsOfDate,
                PriorBalance   = prior?.Balance,
                PriorAsOf      = prior?.AsOfDate,
            });
        }
        // Sort: largest absolute current balance first — they're the most likely to drift.
        return result.OrderByDescending(d => Math.Abs(d.CurrentBalance)).ToList();
    }

    /// <summary>
    /// Phrases the time window behind an enriching Inbox item from the anchors of the
    /// transactions that contribute to it. "in the past week" for ≤ 9 days back,
    /// "in the past two weeks" for ≤ 17 days, and a literal date for anything older. This
    /// keeps the copy honest as the newest transaction drifts further into the past (a ~monthly
    /// data cadence), instead of hard-coding "last month" / "past week" and letting them go
    /// stale. Falls back to "lately" when there's nothing to anchor on.
    /// </summary>
    public static string DescribeChangeWindow(IReadOnlyList<DateTime> contributingAnchors, DateTime today)
    {
        if (contributingAnchors.Count == 0) return "lately";
        var oldest = contributingAnchors.Min();
        // Only the oldest anchor sets the window. Whole days are truncated, so a span of 9.9 days
        // counts as 9 and still reads "in the past week".
        int days = (int)(today - oldest).TotalDays;
        if (days <= 9)  return "in the past week";
        if (days <= 17) return "in the past two weeks";
        // Between 18 and 45 days gives a day-level date such as "since Feb 3". Anything older
        // gives only the month and year.
        if (days <= 45) return $"since {oldest:MMM d}";
        return $"since {oldest:MMM yyyy}";
    }
}
