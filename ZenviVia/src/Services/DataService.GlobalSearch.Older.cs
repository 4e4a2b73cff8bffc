/*
 * Searches across the app's own pages, open accounts, card rows, active subscriptions, recurring
 * items and recent transaction payees, and returns one ranked list of results. Each source runs
 * the lowercased query through ScoreMatch and adds its own fixed bonus, so a page outranks an
 * account, which outranks a card, and so on down to transactions. When a partner short name is in
 * effect, holder-only pages are hidden and accounts, cards and transactions are limited to what
 * that partner may see. The second half keeps per-signal snooze records behind
 * _signalDismissalGate: SnoozeSignal and ClearSignalDismissal edit them, and ApplySignalDismissals
 * and BuildSignalDismissalSummary read them to hide signals, dropping records as they expire.
 */
using System.Data;
using Dapper;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Returns at most limit results, highest score first. A zero or negative limit returns an
    /// empty list, because Take yields nothing.
    /// </summary>
    public List<SearchResult> Search(string query, int limit = 25, string? partnerShortName = null)
    {
        // A blank query returns an empty list before any data is read.
        if (string.IsNullOrWhiteSpace(query)) return new List<SearchResult>();
        partnerShortName = EffectivePartner(partnerShortName);
        // A null set means no account filter applies; a non-null set limits accounts and
        // transactions to those ids.
        HashSet<int>? visibleIds = VisibleAccountIdsForOwner(partnerShortName);

        // The query is trimmed and lowercased once here; ScoreMatch lowercases each candidate, so
        // matching ignores case on both sides.
        string q = query.Trim().ToLowerInvariant();
        // One-character queries return nothing, because they would match almost every page term.
        if (q.Length < 2) return new List<SearchResult>();

        var hits = new List<SearchResult>();

        // Static catalogue of navigable pages. Title, Subtitle, Href and every Term are searched,
        // so adding a Term is enough to make a page findable by a new phrase.
        var pages = new[]
        {
            new { Title = "Settings", Subtitle = "App preferences, local paths, display controls, and import-folder watching", Href = "/Settings", Icon = "settings",
                Terms = new[] { "settings", "preferences", "about", "version", "data folder", "downloads folder", "import folder", "watch folder", "app voice", "display", "theme", "text size", "browser extension" } },
            new { Title = "Financial sites", Subtitle = "Local launcher for bank, card, brokerage, and retirement login/export notes", Href = "/FinancialSites", Icon = "bookmark",
                Terms = new[] { "financial sites", "bank sites", "bank login", "retirement login", "export notes", "csv export", "password manager", "launcher" } },
            new { Title = "Financial Calendar", Subtitle = "Dated bills, income, tax dates, renewal prompts, and household-ready radar", Href = "/Calendar", Icon = "calendar",
                Terms = new[] { "calendar", "financial calendar", "due dates", "renewals", "tax dates", "household ready", "what is next", "import rhythm", "radar" } },
            new { Title = "What BrimeMex knows", Subtitle = "Readiness map for household data coverage", Href = "/Readiness", Icon = "compass",
                Terms = new[] { "readiness", "readiness map", "coverage", "setup gaps", "model coverage" } },
            new { Title = "Household handoff", Subtitle = "Local checklist for helpers: data folder, backups, contacts, and where records live", Href = "/Vault", Icon = "folder",
                Terms = new[] { "household handoff", "handoff", "emergency binder", "trusted helper", "where records live", "backup location", "password manager location", "household ready" } },
            new { Title = "Insurance inventory", Subtitle = "Policies, renewals, contacts, premiums, and document locations", Href = "/Insurance", Icon = "shield",
                Terms = new[] { "insurance", "insurance inventory", "policy", "policies", "renewal", "premium", "deductible", "agent", "coverage", "declarations" } },
            new { Title = "Tax documents", Subtitle = "Expected tax documents, received status, source, and location", Href = "/TaxDocuments", Icon = "receipt",
                Terms = new[] { "tax documents", "tax organizer", "tax checklist", "w-2", "1099", "tax packet", "cpa packet", "tax prep", "received documents" } },
            new { Title = "Retirement starter", Subtitle = "Beginner guide to 401(k), IRA, Roth IRA, Social Security, and first plan inputs", Href = "/RetirementStarter", Icon = "compass",
                Terms = new[] { "retirement starter", "retirement basics", "retirement from zero", "beginner retirement", "new to retirement", "401k", "401(k)", "403b", "IRA", "traditional IRA", "Roth IRA", "Social Security", "SSA", "employer match", "vesting", "compound interest", "workplace retirement", "where do I start", "ripples", "ripple effects", "financial ripple", "small money choices" } },
            new { Title = "Transaction health", Subtitle = "Ledger health, uncategorized cleanup, category drift, recurring money, and spending confidence", Href = "/TransactionReview", Icon = "receipt",
                Terms = new[] { "transaction health", "transaction review", "review transactions", "category confidence", "categorization", "uncategorized", "category drift", "merchant drift", "spending accuracy", "rules", "payee rules", "ledger quality", "where does my money go" } },
            new { Title = "Retirement plan", Subtitle = "Monte Carlo success odds, nest egg, Social Security, Roth windows, and the tax valley", Href = "/Retirement", Icon = "target",
                Terms = new[] { "retirement", "retire", "monte carlo", "success probability", "will my money last", "nest egg", "social security", "roth conversion", "roth window", "tax valley", "retirement age", "claim age", "irmaa", "sequence of returns", "retirement income" } },
            new { Title = "Net worth", Subtitle = "Everything you own minus everything you owe, tracked over time", Href = "/NetWorth", Icon = "chart-bar",
                Terms = new[] { "net worth", "networth", "assets", "liabilities", "what am i worth", "what i'm worth", "wealth", "net worth trend", "peer benchmark" } },
            new { Title = "Balance transfers", Subtitle = "0% promo deadline, monthly-to-clear pace, and the post-promo interest cliff", Href = "/BalanceTransfers", Icon = "credit-card",
                Terms = new[] { "balance transfer", "balance transfers", "0% apr", "0 apr", "0 percent", "promo", "promo deadline", "interest cliff", "payoff pace", "bt", "post-promo apr", "when does my promo end" } },
            new { Title = "Payoff simulator", Subtitle = "What-if debt payoff: avalanche vs snowball and your debt-free date", Href = "/Simulator", Icon = "calculator",
                Terms = new[] { "payoff simulator", "debt payoff", "pay off debt", "avalanche", "snowball", "debt free", "debt-free date", "extra payment", "how fast can i pay off", "what if payoff" } },
            new { Title = "Equity & RSUs", Subtitle = "Vesting schedule, withholding, and stock-comp planning", Href = "/Equity", Icon = "trending-up",
                Terms = new[] { "equity", "rsu", "rsus", "stock grant", "stock grants", "vesting", "vest", "stock comp", "espp", "iso", "nso", "restricted stock", "stock options" } },
            new { Title = "Holdings", Subtitle = "Investment positions and prices that feed net worth", Href = "/Holdings", Icon = "chart-line",
                Terms = new[] { "holdings", "investments", "portfolio", "stocks", "brokerage", "positions", "prices", "tickers", "shares" } },
            new { Title = "Business", Subtitle = "Schedule C income/expenses, depreciation, home office, mileage, and 1099s", Href = "/Business", Icon = "receipt",
                Terms = new[] { "business", "schedule c", "self-employed", "self employed", "1099", "depreciation", "home office", "mileage", "sole proprietor", "business expenses", "quarterly taxes" } },
            new { Title = "Invoices", Subtitle = "Create, send, and record invoices as Schedule C income", Href = "/Invoices", Icon = "mail",
                Terms = new[] { "invoice", "invoices", "billing", "bill a client", "get paid", "invoice pdf", "accounts receivable" } },
            new { Title = "Goals", Subtitle = "Savings goals, targets, and funding pace", Href = "/Goals", Icon = "leaf",
                Terms = new[] { "goal", "goals", "savings goal", "target", "emergency fund", "save for", "funding pace" } },
            new { Title = "Credit health", Subtitle = "Your credit-factor picture and utilization targets, computed locally", Href = "/CreditHealth", Icon = "heart",
                Terms = new[] { "credit health", "credit score", "fico", "credit utilization", "utilization", "credit factors", "pay down to 30", "credit improvement" } },
            new { Title = "Credit cards", Subtitle = "Card balances, utilization, and promo tracking", Href = "/Cards", Icon = "credit-card",
                Terms = new[] { "credit cards", "cards", "card balances", "card utilization", "card debt" } },
            new { Title = "Reports", Subtitle = "P&L, cash-flow, debt-paydown timeline, and other derived reports", Href = "/Reports", Icon = "file-text",
                Terms = new[] { "reports", "report", "p&l", "profit and loss", "cash flow report", "debt paydown timeline", "ar aging", "derived reports" } },
            new { Title = "Spending", Subtitle = "Where your money goes, by category", Href = "/Spending", Icon = "shopping-cart",
                Terms = new[] { "spending", "where does my money go", "categories", "spending report", "by category", "expenses" } },
            new { Title = "Trends", Subtitle = "How your numbers move month over month", Href = "/Trends", Icon = "chart-line",
                Terms = new[] { "trends", "history", "over time", "month over month", "mom", "trend" } },
            new { Title = "Cash flow", Subtitle = "Recurring income vs expenses and the monthly gap", Href = "/CashFlow", Icon = "cash",
                Terms = new[] { "cash flow", "cashflow", "recurring", "income vs expenses", "monthly gap", "whats left over" } },
            new { Title = "Loans", Subtitle = "Mortgage and loan balances, amortization, and payoff", Href = "/Loans", Icon = "home",
                Terms = new[] { "loan", "loans", "mortgage", "amortization", "auto loan", "student loan", "loan payoff" } },
            new { Title = "Backup & restore", Subtitle = "Safety snapshots and one-click restore — your undo button", Href = "/Backup", Icon = "device-floppy",
                Terms = new[] { "backup", "restore", "safety snapshot", "undo", "recover", "data backup" } },
            new { Title = "Data security", Subtitle = "At-rest encryption and app lock", Href = "/DataSecurity", Icon = "lock",
                Terms = new[] { "encryption", "data security", "app lock", "password", "encrypt my data", "lock the app", "at rest" } },
            new { Title = "Monthly close", Subtitle = "A short monthly review with a clear stopping point", Href = "/MonthlyClose", Icon = "circle-check",
                Terms = new[] { "monthly close", "month end", "close the month", "monthly review", "done for the month" } },
        };

        foreach (var p in pages)
        {
            // When a partner is selected, pages flagged by NavScoping.IsHolderOnly are skipped
            // entirely.
            if (!string.IsNullOrWhiteSpace(partnerShortName) && NavScoping.IsHolderOnly(p.Href)) continue;
            var hay = new[] { p.Title, p.Subtitle, p.Href }.Concat(p.Terms).ToArray();
            // The best single match across the title, subtitle, route and terms decides the page's
            // score. For example, "net" gives 60 from the title "Net worth" and 30 from
            // "/NetWorth", so it scores 60, plus 12 = 72.
            int score = ScoreMatch(q, hay);
            // Only candidates scoring above zero are added. The +12 bonus puts pages ahead of data
            // rows with an equal raw match.
            if (score > 0)
                hits.Add(new SearchResult { Source = "Page", Title = p.Title, Subtitle = p.Subtitle, Href = p.Href, Icon = p.Icon, Score = score + 12 });
        }

        // Each source sits in its own try with an empty catch. An exception ends that source's
        // loop, keeps the hits it already added, and lets the later sources still run.
        try
        {
            // Closed accounts are never returned. When visibleIds is null every open account is
            // searched.
            foreach (var a in LoadAccounts().Where(a => !a.Closed && (visibleIds == null || visibleIds.Contains(a.AccountId))))
            {
                // Name, institution and last four digits are matched. The subtitle shows " ··"
                // plus the digits only when Last4 is present.
                int score = ScoreMatch(q, a.AccountName, a.Institution, a.Last4);
                if (score > 0)
                    hits.Add(new SearchResult
                    {
                        Source = "Account", Title = a.AccountName,
                        Subtitle = a.Institution + " · " + a.AccountSubtype + (string.IsNullOrEmpty(a.Last4) ? "" : " ··" + a.Last4),
                        Href = "/Accounts", Icon = "building-bank", Score = score + 10
                    });
            }
        }
        catch { }

        try
        {
            // Card rows come straight from the CSV by column name. A missing column reads as an
            // empty string, and that yields no match.
            foreach (var row in ReadCsv("credit-card-tracker.csv"))
            {
                // With a partner selected, a card is kept only when its Owner equals that partner
                // or "Joint", ignoring case. Without a partner, every row is searched.
                if (!string.IsNullOrWhiteSpace(partnerShortName))
                {
                    string ow = row.GetValueOrDefault("Owner", "");
                    if (!string.Equals(ow, partnerShortName, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(ow, "Joint", StringComparison.OrdinalIgnoreCase)) continue;
                }
                string name = row.GetValueOrDefault("Card Name", "");
                string last4 = row.GetValueOrDefault("Last 4", "");
                // Cards match on name and last four only. The balance is parsed only for matched
                // rows, to fill the subtitle.
                int score = ScoreMatch(q, name, last4);
                if (score > 0)
                {
                    decimal bal = ParseMoney(row.GetValueOrDefault("Current Balance"));
                    hits.Add(new SearchResult
                    {
                        Source = "Card", Title = name + " ··" + last4,
                        Subtitle = $"{bal:C0} balance", Href = "/Cards", Icon = "credit-card", Score = score + 8
                    });
                }
            }
        }
        catch { }

        try
        {
            // Only subscriptions whose Status is "Active", in any case, are searched. Notes are
            // matched too, so text inside a note can surface the merchant.
            foreach (var s in LoadSubscriptions().Where(s => string.Equals(s.Status, "Active", StringComparison.OrdinalIgnoreCase)))
            {
                int score = ScoreMatch(q, s.Merchant, s.Category, s.Notes);
                if (score > 0)
                    hits.Add(new SearchResult
                    {
                        Source = "Subscription", Title = s.Merchant,
                        Subtitle = $"{s.PostPromoPrice:C2}/{s.BillingCycle.ToLowerInvariant()}" + (string.IsNullOrEmpty(s.Category) ? "" : " · " + s.Category),
                        Href = "/Subscriptions", Icon = "refresh", Score = score + 5
                    });
            }
        }
        catch { }

        try
        {
            // Recurring rows with Status "Excluded" are skipped. All other statuses, including
            // blank, are searched.
            foreach (var row in ReadCsv("recurring.csv"))
            {
                if (string.Equals(row.GetValueOrDefault("Status", ""), "Excluded", StringComparison.OrdinalIgnoreCase)) continue;
                string item = row.GetValueOrDefault("Item", "");
                string cat = row.GetValueOrDefault("Category", "");
                string vendor = row.GetValueOrDefault("Customer / Vendor", "");
                int score = ScoreMatch(q, item, cat, vendor);
                if (score > 0)
                {
                    decimal amt = ParseMoney(row.GetValueOrDefault("Monthly Equivalent"));
                    // The icon becomes "cash" only when Type is exactly "Income". This test is
                    // case-sensitive, unlike the status checks.
                    string type = row.GetValueOrDefault("Type", "");
                    hits.Add(new SearchResult
                    {
                        Source = "Recurring", Title = item,
                        Subtitle = $"{amt:C0}/mo · {type}" + (string.IsNullOrEmpty(cat) ? "" : " · " + cat),
                        Href = "/CashFlow", Icon = type == "Income" ? "cash" : "clipboard", Score = score + 3
                    });
                }
            }
        }
        catch { }

        try
        {
            // Only transactions dated within the last 180 days of DateTime.Today are considered.
            // Rows whose Date fails invariant-culture parsing are skipped as well.
            var cutoff = DateTime.Today.AddDays(-180);
            var seenMerchants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in ReadCsv("transactions.csv"))
            {
                if (!DateTime.TryParse(row.GetValueOrDefault("Date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) || d < cutoff) continue;
                if (visibleIds != null)
                {
                    // An AccountId that fails to parse leaves ac at 0. The row is then kept only
                    // if 0 is a visible id.
                    int.TryParse(row.GetValueOrDefault("AccountId"), out int ac);
                    if (!visibleIds.Contains(ac)) continue;
                }
                string payee = (row.GetValueOrDefault("Payee") ?? "").Trim();
                if (string.IsNullOrEmpty(payee)) continue;
                int score = ScoreMatch(q, payee);
                if (score > 0)
                {
                    string norm = NormalizeMerchant(payee);
                    // Each normalized merchant is reported once. The first matching row in file
                    // order supplies the shown date and amount, and later rows for the same
                    // merchant are skipped even if they are more recent.
                    if (!seenMerchants.Add(norm)) continue;
                    decimal amt = ParseMoney(row.GetValueOrDefault("Amount"));
                    // Transactions get no bonus, so they rank below every other source at the same
                    // match strength. The payee is URI-escaped into the query string of the link.
                    hits.Add(new SearchResult
                    {
                        Source = "Transaction", Title = payee,
                        Subtitle = $"{d:MMM d, yyyy} · {amt:C2}",
                        Href = "/Transactions?Q=" + Uri.EscapeDataString(payee), Icon = "cash", Score = score
                    });
                }
            }
        }
        catch { }

        // OrderByDescending is a stable sort, so tied scores keep source order: pages, then
        // accounts, cards, subscriptions, recurring items and transactions.
        return hits.OrderByDescending(h => h.Score).Take(limit).ToList();
    }

    /// <summary>
    /// Returns the highest tier any candidate reaches: 100 for an exact match, 60 for a prefix and
    /// 30 for a substring. If nothing matches, or every candidate is null or empty, it returns 0.
    /// </summary>
    private static int ScoreMatch(string queryLower, params string[] candidates)
    {
        int best = 0;
        foreach (var c in candidates)
        {
            if (string.IsNullOrEmpty(c)) continue;
            string lc = c.ToLowerInvariant();
            // The tiers are checked from strongest to weakest, so each candidate counts only its
            // best tier. Math.Max keeps the best result across all candidates.
            if (lc == queryLower) best = Math.Max(best, 100);
            else if (lc.StartsWith(queryLower)) best = Math.Max(best, 60);
            else if (lc.Contains(queryLower)) best = Math.Max(best, 30);
        }
        return best;
    }

    /// <summary>
    /// Reads under the gate and returns each record passed through Clone, as a new list.
    /// </summary>
    public IReadOnlyList<SignalDismissalRecord> LoadSignalDismissals()
    {
        lock (_signalDismissalGate)
        {
            return LoadSignalDismissalsCore()
                .Select(r => r.Clone())
                .ToList();
        }
    }

    public bool SnoozeSignal(string dismissalKey, string recurrenceKey, string dismissalScope, DateTime? asOf = null, int days = 7)
    {
        // A key that cleans to blank is rejected with false, and nothing is written.
        string key = CleanSignalToken(dismissalKey, 220);
        if (string.IsNullOrWhiteSpace(key)) return false;

        DateTime today = (asOf ?? DateTime.Today).Date;
        // Days are clamped to the range 1 to 30. For example, 45 becomes 30, so SnoozeUntil is
        // today + 30; 0 becomes 1.
        days = Math.Clamp(days, 1, 30);

        var record = new SignalDismissalRecord
        {
            DismissalKey = key,
            RecurrenceKey = CleanSignalToken(recurrenceKey, 220),
            DismissalScope = NormalizeSignalDismissalScope(dismissalScope),
            Status = "snoozed",
            DismissedAt = today,
            SnoozeUntil = today.AddDays(days),
        };
        // When no recurrence key is given, it falls back to the dismissal key itself.
        if (string.IsNullOrWhiteSpace(record.RecurrenceKey)) record.RecurrenceKey = key;

        lock (_signalDismissalGate)
        {
            var records = LoadSignalDismissalsCore();
            // Any earlier record with the same key, ignoring case, is removed before the new one
            // is added. This keeps one record per key, and a repeat snooze restarts the period
            // from today.
            records.RemoveAll(r => string.Equals(r.DismissalKey, key, StringComparison.OrdinalIgnoreCase));
            records.Add(record);
            WriteSignalDismissalsCore(records);
        }

        return true;
    }

    public bool ClearSignalDismissal(string dismissalKey)
    {
        // Uses the same cleaning as SnoozeSignal, so a raw key clears the record that SnoozeSignal
        // stored for it.
        string key = CleanSignalToken(dismissalKey, 220);
        if (string.IsNullOrWhiteSpace(key)) return false;

        lock (_signalDismissalGate)
        {
            var records = LoadSignalDismissalsCore();
            int before = records.Count;
            records.RemoveAll(r => string.Equals(r.DismissalKey, key, StringComparison.OrdinalIgnoreCase));
            // Returns false and skips the write when no record had that key.
            if (records.Count == before) return false;
            WriteSignalDismissalsCore(records);
            return true;
        }
    }

    public IReadOnlyList<AppSignal> ApplySignalDismissals(IEnumerable<AppSignal> signals, DateTime? asOf = null, bool prune = true)
    {
        DateTime today = (asOf ?? DateTime.Today).Date;
        // The input is materialized once, because it is enumerated both to collect present keys
        // and to build the result.
        var signalList = signals.ToList();
        HashSet<string> hiddenKeys;

        lock (_signalDismissalGate)
        {
            var records = LoadSignalDismissalsCore();
            // Records that IsActiveSignalDismissal rejects for today are dropped from the stored
            // set by the rewrite below.
            var active = records.Where(r => IsActiveSignalDismissal(r, today)).ToList();
            if (prune)
            {
                // With prune on, a snooze whose signal is absent from this call is also dropped.
                // If that signal later reappears, it shows again.
                var presentKeys = signalList.Select(SignalDismissalKey).Where(k => !string.IsNullOrWhiteSpace(k)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                active = active.Where(r => presentKeys.Contains(r.DismissalKey)).ToList();
            }

            // The file is rewritten only when filtering changed the record set. A call that
            // removes nothing performs no write.
            if (active.Count != records.Count || !active.Select(r => r.DismissalKey).SequenceEqual(records.Select(r => r.DismissalKey), StringComparer.OrdinalIgnoreCase))
            {
                WriteSignalDismissalsCore(active);
            }
            hiddenKeys = active.Select(r => r.DismissalKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // A signal is hidden when its key matches a surviving record. All other signals pass
        // through in input order.
        return signalList.Where(s => !hiddenKeys.Contains(SignalDismissalKey(s))).ToList();
    }

    public SignalDismissalSummary BuildSignalDismissalSummary(IEnumerable<AppSignal> signals, DateTime? asOf = null, int maxItems = 3, bool prune = true)
    {
        DateTime today = (asOf ?? DateTime.Today).Date;
        // Signals with blank keys are ignored. When several signals share a key, ignoring case,
        // the first one supplies the Room and Title.
        var signalsByKey = signals
            .Select(s => new { Key = SignalDismissalKey(s), Signal = s })
            .Where(s => !string.IsNullOrWhiteSpace(s.Key))
            .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Signal, StringComparer.OrdinalIgnoreCase);

        // With no keyed signals, a pruning call runs PruneSignalDismissals with an empty key list,
        // and an empty summary is returned.
        if (signalsByKey.Count == 0)
        {
            if (prune) PruneSignalDismissals(Array.Empty<string>(), today);
            return new SignalDismissalSummary();
        }

        List<SignalDismissalRecord> active;
        lock (_signalDismissalGate)
        {
            var records = LoadSignalDismissalsCore();
            var currentActive = records.Where(r => IsActiveSignalDismissal(r, today)).ToList();
            // Expired records are always dropped. Records for absent signals are dropped only when
            // prune is true, and the store is rewritten only if something changed.
            var retained = prune ? currentActive.Where(r => signalsByKey.ContainsKey(r.DismissalKey)).ToList() : currentActive;
            if (retained.Count != records.Count || !retained.Select(r => r.DismissalKey).SequenceEqual(records.Select(r => r.DismissalKey), StringComparer.OrdinalIgnoreCase))
            {
                WriteSignalDismissalsCore(retained);
            }
            // Filtering by present keys again matters when prune is false: retained may then hold
            // records whose signals are absent, and those must not be counted.
            active = retained.Where(r => signalsByKey.ContainsKey(r.DismissalKey)).Select(r => r.Clone()).ToList();
        }

        // Notices are ordered by earliest SnoozeUntil first, with a null date sorted last as
        // DateTime.MaxValue, then by Room and then by Title. At least one item is taken even when
        // maxItems is 0 or negative.
        var items = active
            .OrderBy(r => r.SnoozeUntil ?? DateTime.MaxValue)
            .ThenBy(r => signalsByKey[r.DismissalKey].Room, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => signalsByKey[r.DismissalKey].Title, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, maxItems))
            .Select(r =>
            {
                var signal = signalsByKey[r.DismissalKey];
                return new SignalDismissalNotice
                {
                    DismissalKey = r.DismissalKey,
                    RecurrenceKey = r.RecurrenceKey,
                    DismissalScope = r.DismissalScope,
                    Room = signal.Room,
                    Title = signal.Title,
                    SnoozeUntil = r.SnoozeUntil,
                    Status = r.Status,
                };
            })
            .ToList();

        // HiddenCount counts every active record for a present signal, while Items holds only the
        // first few. For example, 5 active records with maxItems 3 give HiddenCount 5 and 3
        // notices.
        return new SignalDismissalSummary { HiddenCount = active.Count, Items = items };
    }
}
