/*
 * Builds account-level views: balance rows with category totals, a name-mapping lookup read from a
 * CSV, and balance changes between each account's latest entry and one at least a window old. Each
 * public entry point loads accounts, drops closed ones where it filters them, and keeps only the
 * owner's visible ids when that set is non-null. Balance history is used in latest-first order, so
 * the first entry per account counts as current. The row builder picks either a holdings market
 * value or a manual balance entry per account, then sums rows into totals by the prefix of the
 * rebuilt type string. The delta and tracked-card methods share one routine that pairs
 * credit-card-shaped accounts with tracker rows by name and last-4.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Holds the parsed mapping together with the file stamp it was built from; the mapping loader
    /// below reuses it while the stamp is unchanged.
    /// </summary>
    private readonly Core.FileBackedCache<Dictionary<string, SimplifiMapping>> _mappingCache = new();

    public AccountsSummary GetAccountsSummary(string partnerShortName, bool wholeHousehold = false) {
        // With wholeHousehold set, the partner name is replaced by null before the visible-id
        // lookup; when that lookup returns null, every account is kept.
        partnerShortName = wholeHousehold ? null : partnerShortName;
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        var accounts = LoadAccounts();
        if (visibleIds != null)
            accounts = accounts.Where(a => visibleIds.Contains(a.AccountId)).ToList();
        var balances = LoadAccountBalances();
        var holdingsByAccount = GetHoldingsValueByAccount();
        // Keeps one entry per account that has any balance, taking the first entry after the
        // latest-first ordering.
        var latestBalanceByAccount = balances
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => OrderAccountBalancesLatestFirst(g.ToList()).First());

        var rows = new List<Dictionary<string, string>>();
        // Closed accounts get no row; an open account with neither a balance nor holdings still
        // gets a row with a blank balance and date.
        foreach (var a in accounts.Where(a => !a.Closed)) {
            latestBalanceByAccount.TryGetValue(a.AccountId, out var lb);
            holdingsByAccount.TryGetValue(a.AccountId, out var snap);

            // The manual balance beats holdings only when all positions are priced, a balance
            // exists, it is not an automatic carry-forward, and its date is strictly after the
            // oldest price date; for example, a balance dated two days after the oldest price
            // wins. A null oldest price becomes MinValue, so any balance date is later.
            var holdingsFresher = snap != null
                && snap.AllPriced
                && lb != null
                && !IsAutoCarryForwardBalance(lb)
                && lb.AsOfDate.Date > (snap.OldestPriceUpdate ?? DateTime.MinValue).Date;

            string balanceStr;
            string statementStr;
            string balanceSource;
            string holdingsHint = "";
            // The branch order decides the source: a fresher balance first, then the fully priced
            // holdings value, then the last balance when prices are missing, and the plain balance
            // when there are no holdings.
            if (snap != null && snap.AllPriced && holdingsFresher) {
                balanceStr = lb.Balance.ToString("0.00", CultureInfo.InvariantCulture);
                statementStr = lb.AsOfDate.ToString("yyyy-MM-dd");
                balanceSource = "snapshot";
                holdingsHint = $"{snap.HoldingCount} position{(snap.HoldingCount == 1 ? "" : "s")} tracked, but this balance from {lb.AsOfDate:MMM d, yyyy} is newer than the oldest price ({(snap.OldestPriceUpdate ?? DateTime.MinValue):MMM d, yyyy}) — using the balance";
            }
            else if (snap != null && snap.AllPriced) {
                balanceStr = snap.MarketValue.ToString("0.00", CultureInfo.InvariantCulture);
                // When no price update date exists, the statement date falls back to the current
                // UTC date.
                statementStr = (snap.MostRecentPriceUpdate ?? DateTime.UtcNow).ToString("yyyy-MM-dd");
                balanceSource = "holdings";
                if (lb != null) {
                    // Drift is market value minus the last balance; with a market value of
                    // 10250.00 and a balance of 10000.00 the format's positive section prints
                    // +250.00, and an exact match prints 0.00.
                    var delta = snap.MarketValue - lb.Balance;
                    holdingsHint = $"{snap.HoldingCount} position{(snap.HoldingCount == 1 ? "" : "s")} · drift vs last snapshot {delta:+0.00;-0.00;0.00}";
                } else
                    holdingsHint = $"{snap.HoldingCount} position{(snap.HoldingCount == 1 ? "" : "s")} · no manual snapshot";
            }
            else if (snap != null && !snap.AllPriced) {
                // With no balance entry, both the balance and the date stay blank even though
                // positions exist.
                balanceStr = lb?.Balance.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
                statementStr = lb?.AsOfDate.ToString("yyyy-MM-dd") ?? "";
                balanceSource = "snapshot";
                holdingsHint = $"{snap.HoldingCount} position{(snap.HoldingCount == 1 ? "" : "s")} tracked but some prices are missing — using last manual snapshot";
            }
            else {
                balanceStr = lb?.Balance.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
                statementStr = lb?.AsOfDate.ToString("yyyy-MM-dd") ?? "";
                balanceSource = "snapshot";
            }

            // Keys are case-insensitive, so lookups such as "type" still find "Type"; both loan
            // payment columns are always left blank here.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["AccountId"] = a.AccountId.ToString(CultureInfo.InvariantCulture),
                ["Account Name"] = a.AccountName,
                ["Type"] = ReconstructLegacyType(a),
                ["Institution"] = a.Institution,
                ["Owner"] = a.Owner,
                ["Last 4 / ID"] = a.Last4,
                ["Balance"] = balanceStr,
                ["Statement Date"] = statementStr,
                ["APY / Return"] = a.Apy,
                ["Notes"] = a.Notes,
                ["Vested Amount"] = lb?.VestedBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                ["Loan Outstanding"] = lb?.LoanOutstanding?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                ["Loan Monthly Payment"] = "",
                ["Loan Interest Rate"] = "",
                ["BalanceSource"] = balanceSource,
                ["HoldingsHint"] = holdingsHint,
                ["BalanceEntrySource"] = lb?.Source ?? ""
            };
            rows.Add(row);
        }

        var summary = new AccountsSummary { Rows = rows };
        // Totals are summed from the formatted Balance strings, so they use the same value the row
        // shows.
        foreach (var row in rows) {
            var type = row.GetValueOrDefault("Type", "");
            var balance = ParseMoney(row.GetValueOrDefault("Balance"));
            // Restricted liquid balances are added to LiquidTotal and also to
            // RestrictedLiquidTotal, so the restricted total is a part of the liquid one rather
            // than an extra amount.
            if (type.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase)) {
                summary.LiquidTotal += balance;
                if (IsRestrictedLiquid(type))
                    summary.RestrictedLiquidTotal += balance;
            }
            else if (type.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase) && !type.Contains("loan-out", StringComparison.OrdinalIgnoreCase))
                summary.RetirementTotal += balance;
            else if (type.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase))
                summary.RealEstateTotal += balance;
            else if (type.StartsWith("Loan", StringComparison.OrdinalIgnoreCase))
                summary.LoanTotal += Math.Abs(balance);
        }
        return summary;
    }

    /// <summary>
    /// Returns true iff the account type counts toward net worth:
    /// Liquid, Retirement (except loan-out), Real Estate, and Loan.
    /// </summary>
    public static bool CountsTowardNetWorth(string legacyType) {
        // The type is rebuilt with a null subtype, so the prefix checks match the summary's totals
        // loop and give the same answer for the same category.
        var t = ReconstructLegacyType(legacyType, null);
        return t.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase)
            || (t.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase) && !t.Contains("loan-out", StringComparison.OrdinalIgnoreCase))
            || t.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Loan", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRestrictedLiquid(string legacyType) {
        // Only Liquid types qualify, and the restricted-use check receives the rebuilt string with
        // no subtype.
        var t = ReconstructLegacyType(legacyType, null);
        return t.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase) && Account.IsRestrictedUse(t, null);
    }

    private static string ReconstructLegacyType(Account a)
        => ReconstructLegacyType(a.AccountType, a.AccountSubtype);

    public static string ReconstructLegacyType(string? accountType, string? accountSubtype)
    {
        (accountType, accountSubtype) = Account.CanonicalizeAccountKind(accountType, accountSubtype);
        var main = accountType ?? "";
        // A blank subtype returns the main type alone, and a null type gives an empty string.
        if (string.IsNullOrWhiteSpace(accountSubtype)) return main;
        // For example, Retirement with subtype 401k becomes "Retirement (401k)" and Liquid with
        // Savings becomes "Liquid - Savings"; an unlisted main type drops its subtype.
        return main switch {
            "Liquid" => "Liquid - " + accountSubtype,
            "Retirement" => "Retirement (" + accountSubtype + ")",
            "Real Estate" => "Real Estate - " + accountSubtype,
            "Loan" => "Loan - " + accountSubtype,
            "Business" => "Business - " + accountSubtype,
            _ => main
        };
    }

    public Dictionary<string, SimplifiMapping> LoadSimplifiMapping() {
        // The stamp is read before parsing and then stored with the result, so a cache hit needs a
        // matching stamp.
        var stamp = DataFileLastWrite("simplifi-mapping.csv");
        if (_mappingCache.TryGet(stamp, out var cached))
            return cached;
        // The token from BeginLoad is handed back to Publish together with the new map and its
        // stamp.
        var loadStart = _mappingCache.BeginLoad();

        var rows = ReadCsv("simplifi-mapping.csv");
        // Names are trimmed and blank ones skipped; a later row with the same name, in any letter
        // case, replaces the earlier one.
        var map = new Dictionary<string, SimplifiMapping>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows) {
            var name = row.GetValueOrDefault("Simplifi Name", "").Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            map[name] = new SimplifiMapping {
                SimplifiName = name,
                DisplayName = row.GetValueOrDefault("Display Name") is { } dn && !string.IsNullOrWhiteSpace(dn) ? dn : name,
                Owner = row.GetValueOrDefault("Owner", ""),
                Group = row.GetValueOrDefault("Group", ""),
                Notes = row.GetValueOrDefault("Notes", "")
            };
        }
        _mappingCache.Publish(loadStart, map, stamp);
        return map;
    }

    public SimplifiMapping ResolveMapping(string simplifiName) {
        var map = LoadSimplifiMapping();
        // An unknown name gets a mapping whose display name is the raw name, and that fallback is
        // not added to the map.
        return map.TryGetValue(simplifiName, out var m)
            ? m
            : new SimplifiMapping { SimplifiName = simplifiName, DisplayName = simplifiName };
    }

    public List<AccountDelta> GetAccountBalanceDeltas(int minDaysBack = 7, string? partnerShortName = null) {
        partnerShortName = EffectivePartner(partnerShortName);
        var today = DateTime.Today;
        // With the default of 7, the window is the date seven days before today; the prior balance
        // is the newest non-latest entry dated on or before it.
        var window = today.AddDays(-minDaysBack);
        var accounts = LoadAccounts().Where(a => !a.Closed).ToList();
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        if (visibleIds != null)
            accounts = accounts.Where(a => visibleIds.Contains(a.AccountId)).ToList();
        var balances = LoadAccountBalances();
        // Each account's effective per-date balances are ordered latest first, so index 0 is the
        // current entry.
        var byAccount = EffectiveAccountBalancesByDate(balances).GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => OrderAccountBalancesLatestFirst(g.ToList()).ToList());

        var trackerRows = GetCreditCardSummary(partnerShortName).Cards;
        // These are the accounts for which the loop below will find a prior balance, and only they
        // can be marked as tracked cards.
        var deltaEmittingIds = accounts
            .Where(a => byAccount.TryGetValue(a.AccountId, out var snaps)
                && snaps.Count > 0 && snaps.Skip(1).Any(s => s.AsOfDate <= window))
            .Select(a => a.AccountId)
            .ToHashSet();
        var trackedIds = ResolveTrackedCardAccountIds(accounts, deltaEmittingIds, trackerRows);

        var items = new List<AccountDelta>();
        foreach (var a in accounts) {
            // Accounts with no balance history are left out of the result entirely.
            if (!byAccount.TryGetValue(a.AccountId, out var snaps) || snaps.Count == 0) continue;
            var latest = snaps[0];
            AccountBalance? prior = null;
            foreach (var s in snaps.Skip(1)) {
                if (s.AsOfDate <= window) { prior = s; break; }
            }
            // Liabilities outside Business types are shown by magnitude, so a card at -1200.00
            // appears as 1200.00 for both current and prior.
            var invertLiability = a.IsLiability && !a.AccountType.StartsWith("Business", StringComparison.OrdinalIgnoreCase);
            items.Add(new AccountDelta {
                AccountId = a.AccountId,
                AccountName = a.AccountName,
                Institution = a.Institution,
                AccountType = a.AccountType,
                AccountSubtype = a.AccountSubtype,
                CurrentBalance = invertLiability ? Math.Abs(latest.Balance) : latest.Balance,
                PriorBalance = prior is null ? null : (invertLiability ? Math.Abs(prior.Balance) : prior.Balance),
                CurrentAsOf = latest.AsOfDate,
                PriorAsOf = prior?.AsOfDate,
                CurrentIsCarryForward = IsAutoCarryForwardBalance(latest),
                IsTrackedCard = trackedIds.Contains(a.AccountId)
            });
        }
        // The largest balances by magnitude come first, whatever their sign.
        return items.OrderByDescending(d => Math.Abs(d.CurrentBalance)).ToList();
    }

    public IReadOnlySet<int> TrackedCardAccountIdsWithHistory(string? partnerShortName = null) {
        partnerShortName = EffectivePartner(partnerShortName);
        var accounts = LoadAccounts().Where(a => !a.Closed).ToList();
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        if (visibleIds != null)
            accounts = accounts.Where(a => visibleIds.Contains(a.AccountId)).ToList();
        // Here any account with at least one balance entry is eligible, so a card with a single
        // entry can count as tracked, which the delta list would not allow.
        var balanceIds = LoadAccountBalances().Select(b => b.AccountId).ToHashSet();
        var trackerRows = GetCreditCardSummary(partnerShortName).Cards;
        return ResolveTrackedCardAccountIds(accounts, balanceIds, trackerRows);
    }

    /// <summary>
    /// Picks the card-shaped accounts that belong on the credit card tracker.
    /// Accounts and tracker rows are grouped by card name. Within a name, a
    /// last-4 shared by exactly one account and exactly one row pairs them up.
    /// The remaining accounts with balance history are then taken only when
    /// they don't outnumber the remaining rows: a single account for a single
    /// row is taken outright, otherwise each account whose last-4 is blank or
    /// fits a remaining row (or a row without last-4) is taken.
    ///
    /// Returns only ids contained in the delta-emitting set.
    /// </summary>
    private static HashSet<int> ResolveTrackedCardAccountIds(
        IReadOnlyList<Account> accounts,
        IReadOnlySet<int> deltaEmittingAccountIds,
        IReadOnlyList<Dictionary<string, string>> trackerRows) {
        var result = new HashSet<int>();
        // Card-shaped accounts with a name are grouped by trimmed name, ignoring case.
        var ccAccountsByName = accounts
            .Where(a => Account.IsCreditCardShape(a.AccountType) && !string.IsNullOrWhiteSpace(a.AccountName))
            .GroupBy(a => a.AccountName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Tracker rows are reduced to a trimmed name and a digits-only last-4; rows without a name
        // are dropped.
        var rowsByKnownName = trackerRows
            .Select(row => (Name: row.GetValueOrDefault("Card Name", "").Trim(), Last4: Account.DigitsOnly(row.GetValueOrDefault("Last 4", ""))))
            .Where(row => row.Name.Length > 0)
            .GroupBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (var (knownName, candidateAccounts) in ccAccountsByName) {
            // A name with no tracker row contributes nothing.
            if (!rowsByKnownName.TryGetValue(knownName, out var candidateRows))
                continue;
            var unmatchedAccounts = candidateAccounts.ToList();
            var unmatchedRows = candidateRows.ToList();
            // The shared last-4 values are copied into a list first, so removing matches from the
            // unmatched lists cannot disturb this loop.
            foreach (var sharedLast4 in unmatchedAccounts.Select(a => Account.DigitsOnly(a.Last4))
                .Where(l => l.Length > 0)
                .Intersect(unmatchedRows.Select(t => t.Last4).Where(l => l.Length > 0), StringComparer.Ordinal).ToList()) {
                var matchingAccounts = unmatchedAccounts.Where(a => string.Equals(Account.DigitsOnly(a.Last4), sharedLast4, StringComparison.Ordinal)).ToList();
                var matchingRows = unmatchedRows.Where(t => string.Equals(t.Last4, sharedLast4, StringComparison.Ordinal)).ToList();
                // A last-4 shared by two accounts or two rows is ambiguous and left for the
                // fallback below; a unique pair is removed from both lists even when the account
                // has no history, so the fallback cannot claim it.
                if (matchingAccounts.Count == 1 && matchingRows.Count == 1) {
                    if (deltaEmittingAccountIds.Contains(matchingAccounts[0].AccountId))
                        result.Add(matchingAccounts[0].AccountId);
                    unmatchedAccounts.Remove(matchingAccounts[0]);
                    unmatchedRows.Remove(matchingRows[0]);
                }
            }
            var deltaCandidates = unmatchedAccounts.Where(a => deltaEmittingAccountIds.Contains(a.AccountId)).ToList();
            // If more accounts with history remain than rows, none is taken for that name; for
            // example, three remaining accounts against two rows are all skipped.
            if (deltaCandidates.Count == 0 || deltaCandidates.Count > unmatchedRows.Count)
                continue;
            // One account against one row is taken even when their last-4 values differ.
            if (deltaCandidates.Count == 1 && unmatchedRows.Count == 1) {
                result.Add(deltaCandidates[0].AccountId);
                continue;
            }
            foreach (var acct in deltaCandidates) {
                var last4 = Account.DigitsOnly(acct.Last4);
                // An account with a last-4 is skipped unless some remaining row has a blank last-4
                // or the same digits; an account without a last-4 is always taken.
                if (last4.Length > 0 && !unmatchedRows.Any(t => t.Last4.Length == 0 || string.Equals(t.Last4, last4, StringComparison.Ordinal)))
                    continue;
                result.Add(acct.AccountId);
            }
        }
        return result;
    }

    /// <summary>
    /// Phrase describing the range a "what changed" result actually covers,
    /// measured from the earliest of the anchor dates the delta list used,
    /// so the phrase matches the displayed rows.
    /// </summary>
    public static string DescribeChangeWindow(IReadOnlyList<DateTime> contributingAnchors, DateTime today) {
        // With no anchors, the phrase is "lately".
        if (contributingAnchors.Count == 0)
            return "lately";
        var earliest = contributingAnchors.Min();
        // Days are truncated to whole days: 9 or fewer gives the past week, 12 gives the past two
        // weeks, 30 prints month and day, and over 45 prints month and year.
        var days = (int)(today - earliest).TotalDays;
        if (days <= 9)
            return "in the past week";
        if (days <= 17)
            return "in the past two weeks";
        return days <= 45 ? $"since {earliest:MMM d}" : $"since {earliest:MMM yyyy}";
    }
}
