/*
 * Builds a plan for clearing balance transfers before their promotional periods end, and keeps the
 * CSV data files behind it up to date. GetBtClearPlan loads the active transfers, looks up each
 * target card's minimum payment in the card tracker, runs an avalanche payoff simulation, and
 * turns the result into one row per transfer plus totals. The write methods run inside
 * WithDataWriteLock and return without writing when the target file does not exist or the input is
 * blank. The file also adds and removes bank account mappings, merges stub accounts into uniquely
 * matched real accounts, deletes transactions by source, and builds occurrence-tagged transaction
 * hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    // ═══════════════════════════════════════════════════════════════════════
    // BT Clear Plan service
    // ═══════════════════════════════════════════════════════════════════════

    public BtClearPlan GetBtClearPlan(decimal monthlyBudget, DateTime? asOf = null)
    {
        // All date arithmetic below counts from this midnight-truncated day, so passing asOf gives
        // a repeatable plan for any chosen day.
        var today = (asOf ?? DateTime.Today).Date;

        // 1. Load balance transfers (file may be missing)
        var allBts = LoadBalanceTransfers("balance-transfers.csv");
        // Only transfers that are not done, still owe money and have a promo end date other than
        // DateTime.MinValue take part in the plan.
        var activeBts = allBts.Where(b => !b.IsDone && b.CurrentBalance > 0 && b.PromoEndDate != DateTime.MinValue).ToList();

        // With nothing to plan, the result has zero minimums and interest, is not infeasible, has
        // no debt-free date, no resolved transfers and no rows.
        if (activeBts.Count == 0)
            return new BtClearPlan(monthlyBudget, 0, false, 0, null, 0, 0, []);

        // 2. Load minimums from credit-card-tracker.csv, keyed by Last-4 (case-insensitive, trimmed)
        var trackerRows = ReadCsv("credit-card-tracker.csv");
        // Blank Last 4 rows are dropped and keys are trimmed and matched case-insensitively; when
        // several tracker rows share a Last 4, the first row's Min Payment wins.
        var mins = trackerRows
            .Where(c => !string.IsNullOrWhiteSpace(c.GetValueOrDefault("Last 4", "")))
            .GroupBy(c => c.GetValueOrDefault("Last 4", "")!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => ParseMoney(g.First().GetValueOrDefault("Min Payment")), StringComparer.OrdinalIgnoreCase);

        // 3. Resolve each BT to a tracker card (flag unresolved)
        var simCards = new List<SimCard>();
        // This list stays index-aligned with activeBts and simCards, and the row loop below reads
        // all three by the same index.
        var resolved = new List<bool>();
        // Only the first transfer into a given card counts as resolved; a later transfer to the
        // same Last 4 gets ok false and a zero minimum.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var bt in activeBts)
        {
            var l4 = (bt.ToCardLast4 ?? "").Trim();
            // Because of short-circuiting, seen only records cards that already have a non-empty
            // Last 4 and a positive tracker minimum, so an unmatched or zero-minimum card never
            // blocks a later transfer.
            bool ok = l4.Length > 0 && mins.TryGetValue(l4, out decimal mp) && mp > 0 && seen.Add(l4); // dedupe defensive
            resolved.Add(ok);

            // The post-promo APR is turned from a percentage into a fraction here (24.99 becomes
            // 0.2499), while the current APR is fixed at zero for the simulation.
            simCards.Add(new SimCard
            {
                Name = bt.ToCardName,
                Last4 = l4,
                StartBalance = bt.CurrentBalance,
                Balance = bt.CurrentBalance,
                CurrentApr = 0m,                    // promo APR = 0 for optimization / cliff display
                PostPromoApr = bt.PostPromoAPR / 100m,
                PromoEnd = bt.PromoEndDate.Date,
                MinPayment = ok ? mins[l4] : 0m,
            });
        }

        // 4. Simulate payoff across the cards
        var sim = DebtPayoffEngine.Simulate(simCards, monthlyBudget, PayoffStrategy.Avalanche, today);

        // 5. Build rows
        var rows = new List<BtClearPlanRow>();
        // sim.Cards[i] is read by the same index as activeBts, so this loop relies on the
        // simulation returning cards in input order.
        for (int i = 0; i < activeBts.Count; i++)
        {
            var bt = activeBts[i];
            var sc = sim.Cards[i];
            // The flag is true when the promo end date is today or earlier, meaning the promo has
            // already run out and the full balance faces the post-promo rate now.
            bool promoActive = bt.PromoEndDate.Date <= today; // i.e. already past promo → cliff today

            DateTime? clearDate = null;
            // Payoff month 1 maps to today itself, so a payoff month of 3 gives a clear date two
            // months from today.
            if (sc.PayoffMonth.HasValue)
                clearDate = today.AddMonths(sc.PayoffMonth.Value - 1);

            // Past-promo transfers expose their whole current balance; otherwise the simulated
            // balance left at promo end is used, or 0 when the simulation gives none.
            decimal projectedCliff = promoActive ? bt.CurrentBalance : (sc.PromoEndBalance ?? 0);
            // A transfer clears in time only if its promo is still running and nothing is
            // projected to remain when it ends.
            bool clearsInTime = !promoActive && projectedCliff <= 0;
            // Unlike the SimCard setup, the APR is passed here as stored, without dividing by 100.
            decimal cliffRate = bt.PostPromoAPR;
            decimal cliffInterest = BtCliffMath.FirstMonthCliffInterest(projectedCliff, cliffRate);

            rows.Add(new BtClearPlanRow(
                bt.ToCardName, bt.ToCardLast4,
                bt.CurrentBalance,
                bt.PromoEndDate.Date,
                promoActive,
                clearDate,
                clearsInTime,
                projectedCliff,
                cliffInterest,
                simCards[i].MinPayment,  // per-card minimum (0 if unresolved)
                resolved[i]
            ));
        }

        // The debt-free date uses the same month-1 offset as the per-card clear dates and is null
        // when the simulation reports zero months; the resolved count includes only transfers
        // matched to a tracker minimum.
        return new BtClearPlan(
            monthlyBudget,
            sim.TotalMins,
            sim.Infeasible,
            sim.MonthsToDebtFree,
            sim.MonthsToDebtFree > 0 ? today.AddMonths(sim.MonthsToDebtFree - 1) : null,
            sim.TotalInterest,
            resolved.Count(r => r),  // resolved BTs only, not all active
            rows
        );
    }

    /// <summary>
    /// Adds a new transfer or updates an existing one under the write lock; a missing file is not
    /// created and the call does nothing.
    /// </summary>
    public void SaveBalanceTransfer(BalanceTransfer bt, string fileName = "balance-transfers.csv")
    {
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return;
            var existing = LoadBalanceTransfers(fileName, true);
            // A non-positive id, or a positive id that is not in the file, is treated as new, and
            // the caller's object gets its BTId overwritten with the assigned id.
            if (bt.BTId <= 0 || !existing.Any(e => e.BTId == bt.BTId))
            {
                // New row — assign the next id
                var nextId2 = existing.Where(e => e.BTId > 0).Select(e => e.BTId).ToList();
                // The next id is one past the highest positive id, so existing ids 3 and 7 give 8,
                // and an empty file gives 1.
                int id = nextId2.Count > 0 ? nextId2.Max() + 1 : 1;
                bt.BTId = id;
                // Money values are written with invariant culture and two decimals, so the file
                // reads the same under any regional settings.
                var row = new Dictionary<string, string>
                {
                    ["BTId"]           = bt.BTId.ToString(),
                    ["FromCardLast4"]  = bt.FromCardLast4,
                    ["ToCardLast4"]    = bt.ToCardLast4,
                    ["FromCardName"]   = bt.FromCardName,
                    ["ToCardName"]     = bt.ToCardName,
                    ["Amount"]         = bt.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    ["Fee"]            = bt.Fee.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    ["FeePercent"]     = bt.FeePercent.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    ["TransferDate"]   = bt.TransferDate.ToString("yyyy-MM-dd"),
                    ["PromoEndDate"]   = bt.PromoEndDate.ToString("yyyy-MM-dd"),
                    ["PostPromoAPR"]   = bt.PostPromoAPR.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    ["CurrentBalance"] = bt.CurrentBalance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    ["Status"]         = bt.Status,
                    ["Notes"]          = bt.Notes,
                };
                AppendCsvRow(fileName, row);
            }
            else
            {
                // Rows are matched by comparing the raw BTId text to the id's string form, and
                // each matching row has every field except BTId overwritten.
                UpdateCsvRows(fileName,
                    row => row.GetValueOrDefault("BTId", "") == bt.BTId.ToString(),
                    row =>
                    {
                        row["FromCardLast4"]  = bt.FromCardLast4;
                        row["ToCardLast4"]    = bt.ToCardLast4;
                        row["FromCardName"]   = bt.FromCardName;
                        row["ToCardName"]     = bt.ToCardName;
                        row["Amount"]         = bt.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        row["Fee"]            = bt.Fee.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        row["FeePercent"]     = bt.FeePercent.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        row["TransferDate"]   = bt.TransferDate.ToString("yyyy-MM-dd");
                        row["PromoEndDate"]   = bt.PromoEndDate.ToString("yyyy-MM-dd");
                        row["PostPromoAPR"]   = bt.PostPromoAPR.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        row["CurrentBalance"] = bt.CurrentBalance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        row["Status"]         = bt.Status;
                        row["Notes"]          = bt.Notes;
                    });
            }
        });
    }

    /// <summary>
    /// Works on raw lines rather than parsed rows, so comment lines starting with '#', blank lines
    /// and the header all survive the rewrite unchanged.
    /// </summary>
    public void DeleteBalanceTransfer(int btId, string fileName = "balance-transfers.csv")
    {
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return;
            var allLines = ReadDataLines(fileName).ToList();
            var keptLines = new List<string>();
            bool headerSeen = false;
            foreach (var line in allLines)
            {
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) { keptLines.Add(line); continue; }
                // The first line that is neither a comment nor blank is taken as the header and
                // always kept.
                if (!headerSeen) { keptLines.Add(line); headerSeen = true; continue; }
                // Splitting at the first comma only is enough, because just the leading BTId
                // column is compared, after trimming spaces and surrounding quotes.
                var cols = line.Split(',', 2);
                if (cols[0].Trim().Trim('"') == btId.ToString()) continue;
                keptLines.Add(line);
            }
            WriteDataLines(fileName, keptLines);
        });
    }

    // ── Bank account mappings ───────────────────────────────────────────────

    public List<BankAccountMapping> LoadBankAccountMappings() =>
        ReadCsv("bank_account_mappings.csv").Select(r => new BankAccountMapping
        {
            Bank = r.GetValueOrDefault("Bank", ""),
            BankAccountId = r.GetValueOrDefault("BankAccountId", ""),
            BrimeMexAccountId = int.TryParse(r.GetValueOrDefault("BrimeMexAccountId", ""), out var gid) ? gid : 0,
            Notes = r.GetValueOrDefault("Notes", ""),
            CreatedAt = ParseDate(r.GetValueOrDefault("CreatedAt", "")) is { } ca ? ca : DateTime.MinValue,
        }).ToList();

    /// <summary>
    /// Upserts a mapping keyed by bank and bank account id, compared case-insensitively; blank keys
    /// or a non-positive account id return without touching the file.
    /// </summary>
    public void SaveBankAccountMapping(string bank, string bankAccountId, int brimeMexAccountId, string notes = "")
    {
        WithDataWriteLock(() =>
        {
            if (string.IsNullOrWhiteSpace(bank) || string.IsNullOrWhiteSpace(bankAccountId) || brimeMexAccountId <= 0) return;
            var existing = LoadBankAccountMappings();
            existing.RemoveAll(m =>
                string.Equals(m.Bank, bank, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(m.BankAccountId, bankAccountId, StringComparison.OrdinalIgnoreCase));
            // The replacement mapping is appended last and gets a fresh UTC CreatedAt, so saving
            // an existing key moves it to the end of the file and resets its timestamp.
            existing.Add(new BankAccountMapping
            {
                Bank = bank, BankAccountId = bankAccountId,
                BrimeMexAccountId = brimeMexAccountId,
                Notes = notes, CreatedAt = DateTime.UtcNow,
            });

            // The whole file is rewritten with a fixed header, and every existing row's CreatedAt
            // is reformatted in the same pattern as the new one.
            var sw = new StringWriter();
            sw.WriteLine("Bank,BankAccountId,BrimeMexAccountId,Notes,CreatedAt");
            foreach (var m in existing)
                WriteCsvRow(sw, m.Bank, m.BankAccountId,
                    m.BrimeMexAccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    m.Notes, m.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            WriteDataText("bank_account_mappings.csv", sw.ToString());
        });
    }

    /// <summary>
    /// Blank keys give null; otherwise the file is re-read on every call, without taking the write
    /// lock, and the first case-insensitive match is returned.
    /// </summary>
    public BankAccountMapping? FindBankAccountMapping(string bank, string bankAccountId)
    {
        if (string.IsNullOrWhiteSpace(bank) || string.IsNullOrWhiteSpace(bankAccountId)) return null;
        return LoadBankAccountMappings().FirstOrDefault(m =>
            string.Equals(m.Bank, bank, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(m.BankAccountId, bankAccountId, StringComparison.OrdinalIgnoreCase));
    }

    // ── Re-run auto-resolve on existing stubs ──────────────────────────────

    public AutoResolveResult RerunAutoResolveStubs()
    {
        var accounts = LoadAccounts();
        // An account is a stub when its subtype contains the marker text; all remaining accounts
        // are candidates to merge into.
        var stubs = accounts.Where(a => a.AccountSubtype.Contains("stub from Simplifi", StringComparison.OrdinalIgnoreCase)).ToList();
        var realAccounts = accounts.Where(a => !a.AccountSubtype.Contains("stub from Simplifi", StringComparison.OrdinalIgnoreCase))
            .Select(a => (a.AccountId, a.AccountName)).ToList();

        int merged = 0, totalRows = 0;
        var details = new List<string>();

        foreach (var stub in stubs)
        {
            // Only a unique name match is merged, so a stub with no match or an ambiguous one is
            // left in place.
            var realId = AccountNameMatcher.TryFindUniqueMatch(stub.AccountName, realAccounts);
            if (realId.HasValue)
            {
                var rows = MergeAccounts(stub.AccountId, realId.Value);
                // A merge that moved no rows is neither counted nor listed in the details.
                if (rows > 0)
                {
                    merged++;
                    totalRows += rows;
                    // When the id is missing from the list, the default tuple's null name falls
                    // back to a generic account label.
                    var realName = realAccounts.FirstOrDefault(r => r.Item1 == realId.Value).Item2 ?? $"account {realId.Value}";
                    details.Add($"{stub.AccountName} → {realName}");
                }
            }
        }

        return new AutoResolveResult(merged, totalRows, details);
    }

    // ── Delete all transactions by source (for full re-import) ─────────────

    public int DeleteTransactionsBySource(string source)
    {
        // Removes every transaction whose Source equals the given text exactly (ordinal,
        // case-sensitive) and returns how many rows were dropped.
        return WithDataWriteLock(() =>
        {
            if (!DataFileExists("transactions.csv") || string.IsNullOrWhiteSpace(source))
                return 0;

            var allLines = ReadCsv("transactions.csv");
            var kept = allLines.Where(r => !string.Equals(r.GetValueOrDefault("Source", ""), source, StringComparison.Ordinal)).ToList();
            int removed = allLines.Count - kept.Count;
            // When nothing matches, the file is left untouched.
            if (removed == 0) return 0;

            var sw = new StringWriter();
            // The file is rebuilt with this fixed header, and only these fourteen columns are
            // written back for each kept row.
            sw.WriteLine("TransactionId,Date,AccountId,AccountName,Amount,Description,Payee,CategoryId,Subcategory,Tags,TransferGroupId,Source,Notes,ExcludedFromBudget");
            foreach (var row in kept)
                WriteCsvRow(sw,
                    row.GetValueOrDefault("TransactionId", ""),
                    row.GetValueOrDefault("Date", ""),
                    row.GetValueOrDefault("AccountId", ""),
                    row.GetValueOrDefault("AccountName", ""),
                    row.GetValueOrDefault("Amount", ""),
                    row.GetValueOrDefault("Description", ""),
                    row.GetValueOrDefault("Payee", ""),
                    row.GetValueOrDefault("CategoryId", ""),
                    row.GetValueOrDefault("Subcategory", ""),
                    row.GetValueOrDefault("Tags", ""),
                    row.GetValueOrDefault("TransferGroupId", ""),
                    row.GetValueOrDefault("Source", ""),
                    row.GetValueOrDefault("Notes", ""),
                    row.GetValueOrDefault("ExcludedFromBudget", ""));
            WriteDataText("transactions.csv", sw.ToString());
            return removed;
        });
    }

    // Hash base: date|accountId|amount|normalized description.
    private static string TransactionHashBase(LedgerTransaction t)
        => string.Join("|", t.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            t.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            t.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            NormalizeDescription(t.Description));

    // Tags each transaction with its occurrence count (1, 2, 3…) so identical rows at
    // the same date/account/amount/description stay distinct.
    private static IEnumerable<string> TransactionHashesWithOccurrences(IEnumerable<LedgerTransaction> transactions)
    {
        // Counts are kept per base hash during a single enumeration, so the tags depend on input
        // order and start again from 1 each time the sequence is enumerated.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var t in transactions)
        {
            var baseHash = TransactionHashBase(t);
            // An unseen hash leaves n at 0, so its first occurrence becomes 1; two identical
            // transactions produce the same base hash ending in |occ:1 and |occ:2.
            counts.TryGetValue(baseHash, out int n);
            n++;
            counts[baseHash] = n;
            yield return baseHash + "|occ:" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

}
