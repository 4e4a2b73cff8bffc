/*
 * Turns stored rows and Simplifi export data into the app's own records and reports. It parses
 * archived money-state close rows held as string dictionaries, reads the optional import log, and
 * builds a report comparing this month to date with the same days of last month. It also migrates
 * the Simplifi net-worth export into an aggregate net_worth_history.csv and into the per-account
 * balance ledger, then rebuilds monthly per-account histories from that ledger. Both migrations
 * run inside WithDataWriteLock and skip work when their output already exists. Loan and card
 * balances are stored as positive amounts and only subtracted when net worth is computed.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using SQLitePCL;

#pragma warning disable CA1416

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Returns null only when CloseDate is missing or does not parse with the invariant
        /// culture. Every other field falls back to a default, so a row holding just a valid
        /// CloseDate still yields a record.
        /// </summary>
        private static MoneyStateCloseRecord ParseMoneyStateClose(Dictionary<string, string> row)
        {
            if (!DateTime.TryParse(row.GetValueOrDefault("CloseDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var closeDate))
                return null;
            // A missing or bad ArchivedAtLocal leaves the default DateTime, which the initializer
            // replaces with the parsed closeDate, keeping any time of day it had.
            DateTime.TryParse(row.GetValueOrDefault("ArchivedAtLocal"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var archived);
            // A failed parse leaves 0, and the initializer clamps negatives to 0, so a value of
            // "-3" is stored as 0.
            int.TryParse(row.GetValueOrDefault("SnapshotCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var snapshotCount);
            var decision = row.GetValueOrDefault("DecisionStatus", "");
            // Anything other than "Recorded" in any casing, including an empty value, becomes
            // "Skipped". A value such as "recorded" keeps its own casing.
            if (!string.Equals(decision, "Recorded", StringComparison.OrdinalIgnoreCase)) decision = "Skipped";

            return new MoneyStateCloseRecord
            {
                CloseDate = closeDate.Date,
                ArchivedAtLocal = archived == default ? closeDate : archived,
                PeriodLabel = row.GetValueOrDefault("PeriodLabel", ""),
                SnapshotCount = Math.Max(0, snapshotCount),
                DecisionStatus = decision,
                DecisionNote = row.GetValueOrDefault("DecisionNote", ""),
                CloseNote = row.GetValueOrDefault("CloseNote", ""),
                CloseMark = row.GetValueOrDefault("CloseMark", ""),
                LocalFileText = row.GetValueOrDefault("LocalFileText", ""),
                LastImportText = row.GetValueOrDefault("LastImportText", "")
            };
        }

        /// <summary>
        /// Stricter than ParseMoneyStateClose: a line is dropped when either CloseDate or
        /// ArchivedAtLocal fails to parse.
        /// </summary>
        private static MoneyStateCloseLine ParseMoneyStateCloseLine(Dictionary<string, string> row)
        {
            if (!DateTime.TryParse(row.GetValueOrDefault("CloseDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var closeDate))
                return null;
            if (!DateTime.TryParse(row.GetValueOrDefault("ArchivedAtLocal"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var archived))
                return null;
            // A missing or bad SortOrder becomes 0, and negative values are clamped to 0 below.
            int.TryParse(row.GetValueOrDefault("SortOrder"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sortOrder);
            return new MoneyStateCloseLine
            {
                CloseDate = closeDate.Date,
                ArchivedAtLocal = archived,
                Section = row.GetValueOrDefault("Section", ""),
                SortOrder = Math.Max(0, sortOrder),
                Label = row.GetValueOrDefault("Label", ""),
                Text = row.GetValueOrDefault("Text", ""),
                Href = row.GetValueOrDefault("Href", "")
            };
        }

        /// <summary>
        /// Trims, cuts to maxLength, then trims again so a cut that ends on a space leaves no
        /// trailing blank. For example, "  abc def  " with 4 becomes "abc", and null becomes "".
        /// </summary>
        private static string Limit(string value, int maxLength)
        {
            var text = (value ?? "").Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength).Trim();
        }
        public IReadOnlyList<MoneyStateImportEvent> ReadMoneyStateImportEvents()
        {
            // A missing log is treated as having no events, not as an error.
            if (!DataFileExists(ImportLogFile)) return Array.Empty<MoneyStateImportEvent>();
            try
            {
                var raw = ReadDataText(ImportLogFile);
                // Property names match case-insensitively, and a JSON null gives an empty list.
                // Entries with an unset ImportedAt are dropped, and the rest are returned newest
                // first.
                return (JsonSerializer.Deserialize<List<MoneyStateImportEvent>>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new())
                    .Where(item => item.ImportedAt > DateTime.MinValue)
                    .OrderByDescending(item => item.ImportedAt)
                    .ToList();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // If the optional log is damaged, Import & Backup still works from the live files.
                return Array.Empty<MoneyStateImportEvent>();
            }
        }



        /// <summary>
        /// Monthly Change Report — compares the current month to date with the same span of days
        /// in the previous month, plus the account balance moves over the match window.
        /// </summary>
        public MonthlyChangeReport GetMonthlyChangeReport(DateTime? asOf = null)
        {
            // Any time of day in asOf is dropped, so every span compares whole dates.
            var today = (asOf ?? DateTime.Today).Date;
            var report = new MonthlyChangeReport { AsOf = today };

            var thisStart = new DateTime(today.Year, today.Month, 1);
            var priorStart = thisStart.AddMonths(-1);
            // Clamps the prior span to the prior month's length. On 31 March the prior span ends
            // on the last day of February, 28 or 29.
            var priorDay = Math.Min(today.Day, DateTime.DaysInMonth(priorStart.Year, priorStart.Month));
            var priorEnd = new DateTime(priorStart.Year, priorStart.Month, priorDay);
            report.ThisSpanLabel = $"{thisStart:MMM} 1–{today.Day}";
            report.PriorSpanLabel = $"{priorStart:MMM} 1–{priorDay}";

            var visibleIds = CurrentVisibleAccountIds();
            // One load covers both spans, from the first of the prior month through today. Rows
            // whose Exclusion is "yes" in any casing are left out. A null visibleIds means no
            // account filter.
            var windowTransactions = LoadTransactions()
                .Where(t => t.Date >= priorStart && t.Date <= today
                    && !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase)
                    && (visibleIds == null || visibleIds.Contains(t.AccountId)))
                .ToList();
            var thisSpan = windowTransactions.Where(t => t.Date >= thisStart).ToList();
            // The prior span is the prior month up to the same day number as today, after the
            // clamp above.
            var priorSpan = windowTransactions.Where(t => t.Date < thisStart && t.Date <= priorEnd).ToList();

            // Income sums the positive amounts and spend sums the negative amounts, turned
            // positive by Math.Abs. Zero amounts count toward neither.
            report.IncomeThis = thisSpan.Where(t => t.Amount > 0m).Sum(t => t.Amount);
            report.IncomePrior = priorSpan.Where(t => t.Amount > 0m).Sum(t => t.Amount);
            report.SpendThis = Math.Abs(thisSpan.Where(t => t.Amount < 0m).Sum(t => t.Amount));
            report.SpendPrior = Math.Abs(priorSpan.Where(t => t.Amount < 0m).Sum(t => t.Amount));

            // Blank or whitespace categories are pooled under "Uncategorized".
            static string Cat(Transaction t) => string.IsNullOrWhiteSpace(t.Category) ? "Uncategorized" : t.Category;

            // Flow history counts as present only when both spans hold at least one transaction.
            report.HasFlowHistory = thisSpan.Count > 0 && priorSpan.Count > 0;

            // Categories are keyed case-insensitively, so "Food" and "food" share one entry under
            // whichever casing came first.
            var byCategory = new Dictionary<string, (decimal This, decimal Prior)>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in thisSpan.Where(t => t.Amount < 0m))
            {
                // A category not yet seen starts at (0, 0).
                var current = byCategory.GetValueOrDefault(Cat(t));
                byCategory[Cat(t)] = (current.This + Math.Abs(t.Amount), current.Prior);
            }
            foreach (var t in priorSpan.Where(t => t.Amount < 0m))
            {
                var current = byCategory.GetValueOrDefault(Cat(t));
                byCategory[Cat(t)] = (current.This, current.Prior + Math.Abs(t.Amount));
            }
            // Keeps only categories whose Delta is at least 25 either way, then takes the five
            // largest by size.
            report.Movers = byCategory
                .Select(kv => new CategoryMover { Category = kv.Key, This = kv.Value.This, Prior = kv.Value.Prior })
                .Where(m => Math.Abs(m.Delta) >= 25m)
                .OrderByDescending(m => Math.Abs(m.Delta))
                .Take(5)
                .ToList();

            // PriorBalanceAsOf is the latest prior date among the accounts that have one.
            var deltas = GetAccountBalanceDeltas(MatchWindowPaidDays, null);
            var comparable = deltas.Where(d => d.PriorAsOf.HasValue).ToList();
            report.HasComparableBalanceHistory = comparable.Count > 0;
            report.PriorBalanceAsOf = comparable.Count > 0 ? comparable.Max(d => d.PriorAsOf.Value) : null;
            // Only accounts with a known, non-zero delta count as moves, listed largest first by
            // absolute value.
            report.AccountMoves = deltas
                .Where(d => d.DeltaAmount.HasValue && d.DeltaAmount.Value != 0m)
                .OrderByDescending(d => Math.Abs(d.DeltaAmount.GetValueOrDefault()))
                .ToList();
            report.HasBalanceHistory = report.AccountMoves.Count > 0;
            // Liability deltas are subtracted. An asset up 100 and a liability up 40 give a
            // NetWorthMove of 60.
            foreach (var move in report.AccountMoves)
            {
                if (move.DeltaAmount.HasValue)
                    report.NetWorthMove += move.IsLiability ? -move.DeltaAmount.Value : move.DeltaAmount.Value;
            }
            return report;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Unknown types map to null, and the migration below
        /// skips those rows.
        /// </summary>
        private static string MapSimplifiTypeToCategory(string simplifiType) => simplifiType switch
        {
            "Cash & Checking" or "Savings" or "Brokerage" => "Liquid",
            "Retirement" or "Other Investments" => "Retirement",
            "Real Estate" => "RealEstate",
            "Home Loan" or "Other Liabilities" => "Loan",
            "Credit Cards" => "Card",
            _ => null
        };

        /// <summary>
        /// Seeds the aggregate net_worth_history.csv from the Simplifi net-worth export when the file
        /// does not exist yet.
        /// </summary>
        public bool MigrateNetWorthHistoryFromSimplifi()
        {
            // The existence check and the write happen under one write lock.
            return WithDataWriteLock(() =>
        {
            // An existing history file is never overwritten, and the export is not even read then.
            if (DataFileExists("net_worth_history.csv")) return false;

            var aggregate = LoadSimplifiNetWorth("imports/Simplifi - net-worth.csv");
            // An empty export writes nothing and reports false.
            if (aggregate.AllRows.Count == 0) return false;

            // Derive monthly per-category totals from the aggregate rows (already correctly
            // parsed from Simplifi's "Date,Type of account,Balance" format)
            var byMonth = new Dictionary<DateTime, Dictionary<string, decimal>>();
            foreach (var row in aggregate.AllRows)
            {
                var category = MapSimplifiTypeToCategory(row.AccountType);
                if (category is null) continue;
                // Rows are bucketed by their Month value, and each month's category map is created
                // the first time it is needed.
                if (!byMonth.TryGetValue(row.Month, out var monthly))
                {
                    monthly = new Dictionary<string, decimal>();
                    byMonth[row.Month] = monthly;
                }
                // Loan and Card are stored as positive amounts whatever sign the export uses,
                // because the net-worth line subtracts them. For example, 5000 liquid, 20000
                // retirement, 300000 real estate, a -250000 loan and a -1200 card give 73800.
                var signed = (category == "Loan" || category == "Card") ? Math.Abs(row.Amount) : row.Amount;
                monthly.TryGetValue(category, out var existing);
                monthly[category] = existing + signed;
            }

            // Write aggregate net_worth_history.csv
            var sb = new StringWriter();
            sb.WriteLine("Month,Liquid,Retirement,RealEstate,Loan,Card,NetWorth,Source");
            // Months are written oldest first. A category absent in a month is written as 0.00.
            foreach (var month in byMonth.Keys.OrderBy(d => d))
            {
                var m = byMonth[month];
                var liquid = m.GetValueOrDefault("Liquid");
                var retire = m.GetValueOrDefault("Retirement");
                var realE  = m.GetValueOrDefault("RealEstate");
                var loan   = m.GetValueOrDefault("Loan");
                var card   = m.GetValueOrDefault("Card");
                var netWorth = liquid + retire + realE - loan - card;
                // Amounts use the invariant culture with two decimals, so the file reads the same
                // under any locale.
                WriteCsvRow(sb, new[] {
                    month.ToString("yyyy-MM"),
                    liquid.ToString("0.00", CultureInfo.InvariantCulture),
                    retire.ToString("0.00", CultureInfo.InvariantCulture),
                    realE.ToString("0.00", CultureInfo.InvariantCulture),
                    loan.ToString("0.00", CultureInfo.InvariantCulture),
                    card.ToString("0.00", CultureInfo.InvariantCulture),
                    netWorth.ToString("0.00", CultureInfo.InvariantCulture),
                    "Simplifi import"
                });
            }
            // The file is written once, after every month has been built.
            WriteDataText("net_worth_history.csv", sb.ToString());
            return true;
            });
        }

        // Fills the per-account balance ledger with the monthly Simplifi history, once.
        public int MigrateSimplifiPerAccountHistory()
        {
            // The duplicate check and the append share one lock.
            return WithDataWriteLock(() =>
            {
                // Idempotency: if the balances file already contains Simplifi backfill rows, skip.
                if (LoadAccountBalances().Any(b => string.Equals(b.Source, "Simplifi history backfill", StringComparison.Ordinal))) return 0;

                var aggregate = LoadSimplifiNetWorth("imports/Simplifi - net-worth.csv");
                // An export with no per-account series adds nothing.
                if (aggregate.AccountSeries.Count == 0) return 0;

                // Match Simplifi accounts to registry IDs by name. Lookups happen per series below.
                var accounts = LoadAccounts();
                // When account names repeat, case-insensitively, the first account in registry
                // order wins. The Last4 lookup below works the same way, ignoring blank Last4
                // values.
                var byNameExact = accounts
                    .GroupBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().AccountId, StringComparer.OrdinalIgnoreCase);
                var byLast4 = accounts
                    .Where(a => !string.IsNullOrWhiteSpace(a.Last4))
                    .GroupBy(a => a.Last4, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().AccountId, StringComparer.OrdinalIgnoreCase);
                var nameCandidates = accounts.Select(a => (a.AccountId, a.AccountName)).ToList();
                var synthesizedBalances = new List<AccountBalance>();

                // Tries an exact name match, then the name's last four digits against Last4, then
                // the first registry name contained in the export name. When none match, the
                // default AccountId is returned.
                int ResolveAccountId(string accountName, string accountType)
                {
                    var name = accountName ?? "";
                    if (byNameExact.TryGetValue(name, out var exactId))
                        return exactId;
                    // Four digits with no digit after them anywhere later, so the match is the
                    // final four digits: "Card 12345" gives "2345".
                    var digits = Regex.Match(name, @"\d{4}(?!.*\d)");
                    if (digits.Success && byLast4.TryGetValue(digits.Value, out var byLast4Account))
                        return byLast4Account;
                    // A substring match in registry order. "Joint Savings 9876" resolves to an
                    // account named "Savings" when the earlier steps fail.
                    var candidate = nameCandidates.FirstOrDefault(c =>
                        !string.IsNullOrWhiteSpace(c.AccountName) && name.Contains(c.AccountName, StringComparison.OrdinalIgnoreCase));
                    return candidate.AccountId;
                }

                foreach (var series in aggregate.AccountSeries.Values)
                {
                    var accountId = ResolveAccountId(series.Account, series.AccountType);
                    var category = ClassifySimplifiType(series.AccountType);
                    // Credit-card and loan series are compared case-insensitively and stored as
                    // positive balances, like the aggregate migration.
                    var signConvention = category.Equals("Credit Card", StringComparison.OrdinalIgnoreCase)
                        || category.Equals("Loan", StringComparison.OrdinalIgnoreCase);

                    foreach (var kv in series.Balances)
                    {
                        // Each monthly balance is dated on the first of its month.
                        var monthStart = new DateTime(kv.Key.Year, kv.Key.Month, 1);
                        var signed = signConvention ? Math.Abs(kv.Value) : kv.Value;
                        synthesizedBalances.Add(new AccountBalance
                        {
                            AccountId = accountId,
                            AsOfDate = monthStart,
                            Balance = signed,
                            Source = "Simplifi history backfill",
                            Notes = ""
                        });
                    }
                }

                // Nothing is appended when no balances were produced.
                if (synthesizedBalances.Count == 0) return 0;
                // Returns how many rows were appended, which is 0 whenever the backfill was
                // skipped.
                AppendAccountBalances(synthesizedBalances);
                return synthesizedBalances.Count;
            });
        }

        public Dictionary<string, AccountHistory> BuildPerAccountHistory()
        {
            // Passes null, which EffectivePartner resolves below.
            return BuildPerAccountHistory(null);
        }

        public Dictionary<string, AccountHistory> BuildPerAccountHistory(string partnerShortName)
        {
            partnerShortName = EffectivePartner(partnerShortName);
            // A null result means every account is visible.
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            var accounts = LoadAccounts().ToDictionary(a => a.AccountId);
            var balances = LoadAccountBalances();
            var dict = new Dictionary<string, AccountHistory>();
            foreach (var group in balances.GroupBy(b => b.AccountId))
            {
                // Balances for accounts missing from the registry are skipped.
                if (!accounts.TryGetValue(group.Key, out var account)) continue;
                if (visibleIds != null && !visibleIds.Contains(group.Key)) continue;
                // Each month keeps its latest-dated balance. A 1 Jan backfill of 1000 and a 20 Jan
                // entry of 1100 give January 1100.
                var byMonth = group.GroupBy(b => new DateTime(b.AsOfDate.Year, b.AsOfDate.Month, 1))
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.AsOfDate).First().Balance);
                if (byMonth.Count == 0) continue;
                var ordered = byMonth.OrderBy(kv => kv.Key).ToList();
                var h = new AccountHistory
                {
                    AccountType = account.AccountType,
                    LegacyType = ReconstructLegacyType(account),
                    Account = account.AccountName,
                    Balances = byMonth
                };
                // Earliest and Latest come from the oldest and newest months. Previous is set only
                // when at least two months exist.
                h.Earliest = ordered.First().Value;
                h.Latest = ordered.Last().Value;
                h.LatestMonth = ordered.Last().Key;
                if (ordered.Count > 1) h.Previous = ordered[ordered.Count - 2].Value;
                // Keys combine type and name, so two accounts sharing both collapse into one
                // entry, and the later group replaces the earlier.
                dict[account.AccountType + "::" + account.AccountName] = h;
            }
            return dict;
        }
    }
}
