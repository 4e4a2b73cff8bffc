/*
 * Runs a ranked, case-insensitive global search across app pages, open accounts, credit cards,
 * active subscriptions, cash-flow recurring rows and recent transactions, and manages the store of
 * snoozed signal dismissals. Each search source scores its fields with ScoreMatch, adds a fixed
 * per-source bonus, and appends to one list that is sorted by score and cut to the limit at the
 * end. When a viewer name is in effect, pages, cards, accounts and transactions are narrowed to
 * what that viewer may see. The dismissal methods all take _signalDismissalGate and load the store
 * through LoadSignalDismissalsCore, which also reports whether the store was unreadable; snooze
 * and clear then write nothing, while apply and summary still filter and only skip the write.
 * Apply and summary drop expired dismissals and, when pruning, dismissals whose signal is gone,
 * and rewrite the store only when the kept keys differ from the stored ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ZenviVia.FinanceCore;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Global search over pages, accounts, credit cards, recurring items, and
        /// recent transactions: a case-insensitive match against the fields people
        /// remember (merchant, account name, card name). Returns a ranked list.
        /// When partnerShortName is set, holder-only pages are skipped, accounts and
        /// transactions narrow to the accounts that viewer may see, and cards narrow
        /// to that viewer's own and joint cards.</summary>
        public List<SearchResult> Search(string query, int limit = 25, string? partnerShortName = null)
        {
            // A blank or whitespace query returns an empty list before the viewer is resolved or
            // any data is read.
            if (string.IsNullOrWhiteSpace(query))
                return new List<SearchResult>();
            // The resolved value, not the argument, decides page, card and account scoping for
            // every section below.
            partnerShortName = EffectivePartner(partnerShortName);
            // A null set means no account filter; the account and transaction sections both test
            // for null before checking membership.
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            // The query is lowercased once here, so ScoreMatch only has to lowercase the
            // candidates.
            var q = query.Trim().ToLowerInvariant();
            // The length check runs after trimming, so " a " becomes "a" with length 1 and returns
            // no results.
            if (q.Length < 2) return new List<SearchResult>();

            // Hits from all sources collect here in section order and are ranked together only at
            // the end.
            var hits = new List<SearchResult>();

            // ── Pages (matched on title, subtitle, href, or search terms) ──
            var pages = new[]
            {
                ("Settings",             "App preferences, local paths, display controls, and import-folder watching", "/Settings",         "settings", new[] { "settings", "preferences", "about", "version", "data folder", "downloads folder", "import folder", "watch folder", "app voice", "display", "theme", "text size", "browser extension" }),
                ("Financial sites",      "Local launcher for bank, card, brokerage, and retirement login/export notes", "/FinancialSites",   "bookmark", new[] { "financial sites", "bank sites", "bank login", "retirement login", "export notes", "csv export", "password manager", "launcher" }),
                ("Financial Calendar",   "Dated bills, income, tax dates, renewal prompts, and household-ready radar",     "/Calendar",        "calendar", new[] { "calendar", "financial calendar", "due dates", "renewals", "tax dates", "household ready", "what is next", "import rhythm", "radar" }),
                ("What BrimeMex knows", "Readiness map for household data coverage",                  "/Readiness",       "compass",  new[] { "readiness", "readiness map", "coverage", "setup gaps", "model coverage" }),
                ("Household handoff",    "Local checklist for helpers: data folder, backups, contacts, and where records live", "/Vault", "folder", new[] { "household handoff", "handoff", "emergency binder", "trusted helper", "where records live", "backup location", "password manager location", "household ready" }),
                ("Insurance inventory",  "Policies, renewals, contacts, premiums, and document locations",     "/Insurance",       "shield",   new[] { "insurance", "insurance inventory", "policy", "policies", "renewal", "premium", "deductible", "agent", "coverage", "declarations" }),
                ("Tax documents",        "Expected tax documents, received status, source, and location",      "/TaxDocuments",   "receipt",  new[] { "tax documents", "tax organizer", "tax checklist", "w-2", "1099", "tax packet", "cpa packet", "tax prep", "received documents" }),
                ("Retirement starter",   "Beginner guide to 401(k), IRA, Roth IRA, Social Security, and first plan inputs", "/RetirementStarter", "compass", new[] { "retirement starter", "retirement basics", "retirement from zero", "beginner retirement", "new to retirement", "401k", "401(k)", "403b", "IRA", "traditional IRA", "Roth IRA", "Social Security", "SSA", "employer match", "vesting", "compound interest", "workplace retirement", "where do I start", "ripples", "ripple effects", "financial ripple", "small money choices" }),
                ("Transaction health",   "Transaction health, uncategorized cleanup, category variations, recurring money, and spending confidence", "/TransactionReview", "receipt", new[] { "transaction health", "transaction review", "review transactions", "category confidence", "categorization", "uncategorized", "category drift", "merchant drift", "spending accuracy", "rules", "payee rules", "ledger quality", "where does my money go" }),
                ("Retirement plan",      "Monte Carlo success odds, nest egg, Social Security, Roth windows, and the tax valley",     "/Retirement",   "target", new[] { "retirement", "retire", "monte carlo", "success probability", "will my money last", "nest egg", "social security", "roth conversion", "roth window", "tax valley", "retirement age", "claim age", "irmaa", "sequence of returns", "retirement income" }),
                ("Net worth",            "Everything you own minus everything you owe, tracked over time",     "/NetWorth",       "chart-bar", new[] { "net worth", "networth", "assets", "liabilities", "what am i worth", "what i'm worth", "wealth", "net worth trend", "peer benchmark" }),
                ("Balance transfers",    "0% promo deadline, monthly-to-clear pace, and the post-promo interest cliff", "/BalanceTransfers", "credit-card", new[] { "balance transfer", "balance transfers", "0% apr", "0 apr", "0 percent", "promo", "promo deadline", "interest cliff", "payoff pace", "bt", "post-promo apr", "when does my promo end" }),
                ("Payoff simulator",     "What-if debt payoff: avalanche vs snowball and your debt-free date", "/Simulator", "calculator", new[] { "payoff simulator", "debt payoff", "pay off debt", "avalanche", "snowball", "debt free", "debt-free date", "extra payment", "how fast can i pay off", "what if payoff" }),
                ("Equity & RSUs",        "Vesting schedule, withholding, and stock-comp planning",             "/Equity",          "trending-up", new[] { "equity", "rsu", "rsus", "stock grant", "stock grants", "vesting", "vest", "stock comp", "espp", "iso", "nso", "restricted stock", "stock options" }),
                ("Holdings",             "Investment positions and prices that feed net worth",                "/Holdings",        "chart-line", new[] { "holdings", "investments", "portfolio", "stocks", "brokerage", "positions", "prices", "tickers", "shares" }),
                ("Business",             "Schedule C income/expenses, depreciation, home office, mileage, and 1099s", "/Business",       "receipt",    new[] { "business", "schedule c", "self-employed", "self employed", "1099", "depreciation", "home office", "mileage", "sole proprietor", "business expenses", "quarterly taxes" }),
                ("Invoices",             "Create, send, and record invoices as Schedule C income",             "/Invoices",        "mail",       new[] { "invoice", "invoices", "billing", "bill a client", "get paid", "invoice pdf", "accounts receivable" }),
                ("Goals",                "Savings goals, targets, and funding pace",                           "/Goals",           "leaf",       new[] { "goal", "goals", "savings goal", "target", "emergency fund", "save for", "funding pace" }),
                ("Credit health",        "Your credit-factor picture and utilization targets, computed locally", "/CreditHealth",   "heart",      new[] { "credit health", "credit score", "fico", "credit utilization", "utilization", "credit factors", "pay down to 30", "credit improvement" }),
                ("Credit cards",         "Card balances, utilization, and promo tracking",                     "/Cards",           "credit-card", new[] { "credit cards", "cards", "card balances", "card utilization", "card debt" }),
                ("Reports",              "P&L, cash-flow, debt-paydown timeline, and other derived reports",   "/Reports",         "file-text",  new[] { "reports", "report", "p&l", "profit and loss", "cash flow report", "debt paydown timeline", "ar aging", "derived reports" }),
                ("Spending",             "Where your money goes, by category",                                 "/Spending",        "shopping-cart", new[] { "spending", "where does my money go", "categories", "spending report", "by category", "expenses" }),
                ("Trends",               "How your numbers move month over month",                             "/Trends",          "chart-line", new[] { "trends", "history", "over time", "month over month", "mom", "trend" }),
                ("Cash flow",            "Recurring income vs expenses and the monthly gap",                   "/CashFlow",        "cash",       new[] { "cash flow", "cashflow", "recurring", "income vs expenses", "monthly gap", "whats left over" }),
                ("Loans",                "Mortgage and loan balances, amortization, and payoff",               "/Loans",           "home",       new[] { "loan", "loans", "mortgage", "amortization", "auto loan", "student loan", "loan payoff" }),
                ("Backup & restore",     "Safety snapshots and one-click restore — your undo button",         "/Backup",          "device-floppy", new[] { "backup", "restore", "safety snapshot", "undo", "recover", "data backup" }),
                ("Data security",        "At-rest encryption and app lock",                                    "/DataSecurity",    "lock",       new[] { "encryption", "data security", "app lock", "password", "encrypt my data", "lock the app", "at rest" }),
                ("Monthly close",        "A short monthly review with a clear stopping point",                 "/MonthlyClose",    "circle-check", new[] { "monthly close", "month end", "close the month", "monthly review", "done for the month" })
            };
            // Viewers skip pages that NavScoping marks as holder-only.
            foreach (var (title, sub, href, icon, terms) in pages)
            {
                // A page is hidden only when a viewer name is in effect and NavScoping marks its
                // href as holder-only.
                if (!string.IsNullOrWhiteSpace(partnerShortName) && NavScoping.IsHolderOnly(href))
                    continue;
                // Title, subtitle, href and every search term compete, and ScoreMatch keeps the
                // best. For query "cash" the Cash flow page gets 60 from its title prefix, so it
                // scores 72 with the page bonus.
                var fields = new[] { title, sub, href }.Concat(terms).ToArray();
                // Section bonuses are 12 for pages, 10 accounts, 8 cards, 5 subscriptions, 3
                // recurring and 0 transactions, so equal match strength ranks pages highest; an
                // exact account match (110) still beats a page prefix match (72).
                int score = ScoreMatch(q, fields);
                if (score > 0)
                    hits.Add(new SearchResult { Source = "Page", Title = title,
                        Subtitle = sub, Href = href, Icon = icon, Score = score + 12 });
            }

            // ── Accounts ──
            try
            {
                // Closed accounts never appear; with a viewer filter only accounts whose id is in
                // the visible set are scored.
                foreach (var a in LoadAccounts().Where(a => !a.Closed &&
                    (visibleIds == null || visibleIds.Contains(a.AccountId))))
                {
                    // Last4 is searchable, so typing two or more of its digits finds the account
                    // by contains or prefix match.
                    int score = ScoreMatch(q, a.AccountName, a.Institution, a.Last4);
                    // The subtitle only gets the last-four suffix when Last4 has a value.
                    if (score > 0)
                        hits.Add(new SearchResult { Source = "Account", Title = a.AccountName,
                            Subtitle = $"{a.Institution} · {a.AccountSubtype}" + (string.IsNullOrEmpty(a.Last4) ? "" : $" ··{a.Last4}"),
                            Href = "/Accounts", Icon = "building-bank", Score = score + 10 });
                }
            }
            catch { }

            // ── Credit cards ──
            try
            {
                // Each row is a column-name lookup; any exception from here down ends only this
                // section, and hits already added stay in the list.
                foreach (var r in ReadCsv("credit-card-tracker.csv"))
                {
                    // A missing Owner column reads as empty, which fails both comparisons below
                    // and hides the card from any viewer.
                    var owner = r.GetValueOrDefault("Owner", "");
                    // With a viewer in effect, a card is kept only when its Owner equals the
                    // viewer name or "Joint", ignoring case.
                    if (!string.IsNullOrWhiteSpace(partnerShortName) &&
                        !string.Equals(owner, partnerShortName, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(owner, "Joint", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var name = r.GetValueOrDefault("Card Name", "");
                    var last4 = r.GetValueOrDefault("Last 4", "");
                    // The card is matched on its name and last four digits only.
                    int score = ScoreMatch(q, name, last4);
                    if (score > 0)
                    {
                        // The balance is parsed only for matching rows and shown with no decimals
                        // in the current culture's currency format.
                        var bal = ParseMoney(r.GetValueOrDefault("Current Balance"));
                        hits.Add(new SearchResult { Source = "Card", Title = $"{name} ··{last4}",
                            Subtitle = $"{bal:C0} balance", Href = "/Cards", Icon = "credit-card", Score = score + 8 });
                    }
                }
            }
            catch { }

            // ── Recurring ──
            try
            {
                // Only subscriptions whose Status is "Active" in any casing are searched; this
                // section applies no viewer filter.
                foreach (var s in LoadSubscriptions().Where(s => string.Equals(s.Status, "Active", StringComparison.OrdinalIgnoreCase)))
                {
                    // Notes are scored too, so a word that appears only in a subscription's notes
                    // still finds it.
                    int score = ScoreMatch(q, s.Merchant, s.Category, s.Notes);
                    if (score > 0)
                        hits.Add(new SearchResult { Source = "Subscription", Title = s.Merchant,
                            Subtitle = $"{s.PostPromoPrice:C2}/{s.BillingCycle.ToLowerInvariant()}" +
                                       (string.IsNullOrEmpty(s.Category) ? "" : $" · {s.Category}"),
                            Href = "/Subscriptions", Icon = "refresh", Score = score + 5 });
                }
            }
            catch { }

            // ── Cash-flow recurring (income + expenses) ──
            try
            {
                // Rows with Status "Excluded" in any casing are skipped; every other status,
                // including empty, is searched.
                foreach (var r in ReadCsv(PersonalRecurringFile))
                {
                    if (string.Equals(r.GetValueOrDefault("Status", ""), "Excluded", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var item = r.GetValueOrDefault("Item", "");
                    var cat = r.GetValueOrDefault("Category", "");
                    var vendor = r.GetValueOrDefault("Customer / Vendor", "");
                    int score = ScoreMatch(q, item, cat, vendor);
                    if (score > 0)
                    {
                        // The amount shown is the row's monthly equivalent, rounded to whole
                        // currency units in the subtitle.
                        var amt = ParseMoney(r.GetValueOrDefault("Monthly Equivalent"));
                        // The icon check compares Type to "Income" exactly, so any other value or
                        // casing gets the clipboard icon.
                        var type = r.GetValueOrDefault("Type", ""); // Income | Expense
                        hits.Add(new SearchResult { Source = "Recurring", Title = item,
                            Subtitle = $"{amt:C0}/mo · {type}" + (string.IsNullOrEmpty(cat) ? "" : $" · {cat}"),
                            Href = "/CashFlow", Icon = type == "Income" ? "cash" : "clipboard", Score = score + 3 });
                    }
                }
            }
            catch { }

            // ── Recent transactions (last 180d, dedup by payee — most useful
            //    answer is "where do I last see Amazon charges" not every row) ──
            try
            {
                // The cutoff is midnight 180 days back; since the test below is strict less-than,
                // a row dated exactly on the cutoff is kept.
                var since = DateTime.Today.AddDays(-180);
                // Holds normalized merchant keys already returned, compared without regard to
                // case.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in ReadCsv("transactions.csv"))
                {
                    // Dates are parsed with the invariant culture; rows whose date does not parse
                    // are skipped rather than failing the section.
                    if (!DateTime.TryParse(t.GetValueOrDefault("Date"),
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) continue;
                    if (dt < since) continue;
                    if (visibleIds != null)
                    {
                        // If AccountId does not parse, txAcct is 0, so the row is kept only if the
                        // visible set contains 0.
                        int.TryParse(t.GetValueOrDefault("AccountId"), out var txAcct);
                        if (!visibleIds.Contains(txAcct)) continue;
                    }
                    var payee = (t.GetValueOrDefault("Payee") ?? "").Trim();
                    if (string.IsNullOrEmpty(payee)) continue;
                    int score = ScoreMatch(q, payee);
                    if (score <= 0) continue;
                    // Deduplication happens after scoring, so the first matching row in file order
                    // per normalized merchant is shown, whichever date and amount it carries.
                    var key = NormalizeMerchant(payee);
                    if (seen.Contains(key)) continue;
                    seen.Add(key);
                    var amt = ParseMoney(t.GetValueOrDefault("Amount"));
                    // The payee is URI-escaped so spaces and symbols survive as the transactions
                    // page query value.
                    hits.Add(new SearchResult { Source = "Transaction", Title = payee,
                        Subtitle = $"{dt:MMM d, yyyy} · {amt:C2}",
                        Href = "/Transactions?Q=" + Uri.EscapeDataString(payee), Icon = "cash", Score = score });
                }
            }
            catch { }

            // OrderByDescending is stable, so equal scores keep section order: pages, accounts,
            // cards, subscriptions, recurring, then transactions. A limit of zero or less returns
            // an empty list.
            return hits.OrderByDescending(h => h.Score).Take(limit).ToList();
        }

        /// <summary>
        /// Returns 100 for an exact match, 60 for a prefix and 30 for a substring, taking the best
        /// over all candidates, or 0 when none match; null or empty candidates are skipped. Query
        /// "net" against "Net worth" gives 60.
        /// </summary>
        private static int ScoreMatch(string queryLower, params string?[] candidates)
        {
            // Exact > prefix > contains, returning the highest score that fires.
            int best = 0;
            foreach (var c in candidates)
            {
                if (string.IsNullOrEmpty(c)) continue;
                var cl = c.ToLowerInvariant();
                // Because each branch feeds Math.Max, candidate order does not change the result;
                // one exact hit anywhere yields 100.
                if (cl == queryLower) best = Math.Max(best, 100);
                else if (cl.StartsWith(queryLower, StringComparison.Ordinal)) best = Math.Max(best, 60);
                else if (cl.Contains(queryLower)) best = Math.Max(best, 30);
            }
            return best;
        }

        /// <summary>
        /// Records are cloned inside the lock; the readability flag is discarded, so an unreadable
        /// store and an empty one look the same here.
        /// </summary>
        public IReadOnlyList<SignalDismissalRecord> LoadSignalDismissals()
        {
            lock (_signalDismissalGate)
            {
                return LoadSignalDismissalsCore(out _).Select(r => r.Clone()).ToList();
            }
        }

        /// <summary>
        /// Reads the whole store only to report the flag, under the same lock as the writers.
        /// </summary>
        public bool IsSignalDismissalsStoreUnreadable()
        {
            lock (_signalDismissalGate)
            {
                LoadSignalDismissalsCore(out var unreadable);
                return unreadable;
            }
        }

        /// <summary>
        /// Hides one exact signal instance until a fixed date (1 to 30 days after
        /// the as-of date). The recurrence key is stored with the record and falls
        /// back to the dismissal key when empty. Nothing is written when the store
        /// cannot be read.
        /// </summary>
        public bool SnoozeSignal(
            string? dismissalKey,
            string? recurrenceKey,
            string? dismissalScope,
            DateTime? asOf = null,
            int days = 7)
        {
            // The key goes through CleanSignalToken with a 220 limit; a key blank after cleaning
            // returns false and writes nothing.
            string key = CleanSignalToken(dismissalKey, 220);
            if (string.IsNullOrWhiteSpace(key)) return false;

            // The time of day is dropped so the snooze end is a whole date.
            DateTime today = (asOf ?? DateTime.Today).Date;
            // Out-of-range lengths are clamped, so 0 becomes 1 day and 45 becomes 30; the default
            // gives today plus 7.
            days = Math.Clamp(days, 1, 30);

            var record = new SignalDismissalRecord
            {
                DismissalKey = key,
                RecurrenceKey = CleanSignalToken(recurrenceKey, 220),
                DismissalScope = NormalizeSignalDismissalScope(dismissalScope),
                Status = "snoozed",
                DismissedAt = today,
                SnoozeUntil = today.AddDays(days)
            };
            // A missing recurrence key falls back to the cleaned dismissal key, so every stored
            // record carries one.
            if (string.IsNullOrWhiteSpace(record.RecurrenceKey)) record.RecurrenceKey = key;

            lock (_signalDismissalGate)
            {
                // Load, change and write all happen inside one lock so two snoozes in this process
                // cannot overwrite each other's rows.
                var rows = LoadSignalDismissalsCore(out bool unreadable);
                if (unreadable) return false;
                // Any earlier record with the same key, ignoring case, is replaced, keeping one
                // record per key.
                rows.RemoveAll(r => string.Equals(r.DismissalKey, key, StringComparison.OrdinalIgnoreCase));
                rows.Add(record);
                // The whole list is written back, not just the new record.
                WriteSignalDismissalsCore(rows);
            }
            return true;
        }

        /// <summary>
        /// Returns false for a blank key, an unreadable store, or when no record has the key; only
        /// a real removal writes the store.
        /// </summary>
        public bool ClearSignalDismissal(string? dismissalKey)
        {
            string key = CleanSignalToken(dismissalKey, 220);
            if (string.IsNullOrWhiteSpace(key)) return false;

            lock (_signalDismissalGate)
            {
                var rows = LoadSignalDismissalsCore(out bool unreadable);
                if (unreadable) return false;
                int removed = rows.RemoveAll(r => string.Equals(r.DismissalKey, key, StringComparison.OrdinalIgnoreCase));
                if (removed == 0) return false;
                WriteSignalDismissalsCore(rows);
            }
            return true;
        }

        /// <summary>
        /// Removes signals whose dismissal key has an active dismissal. With prune,
        /// dismissals for signals that are no longer present are dropped from the
        /// store as well.
        /// </summary>
        public IReadOnlyList<AppSignal> ApplySignalDismissals(
            IEnumerable<AppSignal> signals,
            DateTime? asOf = null,
            bool prune = true)
        {
            // Activity is judged against the date only, so a snooze ending today is decided by
            // IsActiveSignalDismissal on that date.
            DateTime today = (asOf ?? DateTime.Today).Date;
            // The signals are materialized once because they are enumerated for prune keys and
            // again for the final filter.
            List<AppSignal> source = signals.ToList();
            HashSet<string> hiddenKeys;

            lock (_signalDismissalGate)
            {
                var rows = LoadSignalDismissalsCore(out bool unreadable);
                var before = rows.Count;
                // Only active dismissals survive; inactive ones disappear from the store the next
                // time it is rewritten.
                var active = rows.Where(r => IsActiveSignalDismissal(r, today)).ToList();

                if (prune)
                {
                    // Blank signal keys are left out, so no dismissal can be kept alive by a
                    // signal with no key.
                    var presentKeys = source.Select(SignalDismissalKey)
                        .Where(k => !string.IsNullOrWhiteSpace(k))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // With prune on, a still-active snooze whose signal is not present in this
                    // call is dropped as well.
                    active = active.Where(r => presentKeys.Contains(r.DismissalKey)).ToList();
                }

                // An unreadable store fails open and is preserved for inspection/retry.
                if (!unreadable &&
                    (active.Count != before ||
                     !active.Select(r => r.DismissalKey).SequenceEqual(rows.Select(r => r.DismissalKey), StringComparer.OrdinalIgnoreCase)))
                {
                    // The write happens only when the kept keys differ in count or order from the
                    // stored ones. Three stored rows with one expired leave two active, so the
                    // store is rewritten with two.
                    WriteSignalDismissalsCore(active);
                }

                // The hidden set comes from the kept list even when the store was unreadable,
                // using whatever rows the loader returned.
                hiddenKeys = active.Select(r => r.DismissalKey)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            // Signal order is preserved; only signals whose key matches a kept dismissal, ignoring
            // case, are removed.
            return source.Where(s => !hiddenKeys.Contains(SignalDismissalKey(s))).ToList();
        }

        public SignalDismissalSummary BuildSignalDismissalSummary(
            IEnumerable<AppSignal> signals,
            DateTime? asOf = null,
            int maxItems = 3,
            bool prune = true)
        {
            DateTime today = (asOf ?? DateTime.Today).Date;
            // Signals with blank keys are dropped, and when keys repeat in any casing the first
            // signal wins.
            var signalsByKey = signals
                .Select(s => new { Key = SignalDismissalKey(s), Signal = s })
                .Where(s => !string.IsNullOrWhiteSpace(s.Key))
                .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Signal, StringComparer.OrdinalIgnoreCase);

            // With no keyed signals, pruning clears dismissals through PruneSignalDismissals with
            // an empty key list, and an empty summary is returned.
            if (signalsByKey.Count == 0)
            {
                if (prune) PruneSignalDismissals(Array.Empty<string>(), today);
                return new SignalDismissalSummary();
            }

            List<SignalDismissalRecord> active;
            lock (_signalDismissalGate)
            {
                var rows = LoadSignalDismissalsCore(out bool unreadable);
                var before = rows.Count;
                active = rows.Where(r => IsActiveSignalDismissal(r, today)).ToList();
                // Pruning here matches ApplySignalDismissals: only dismissals of signals present
                // in this call are kept before the write check.
                if (prune) active = active.Where(r => signalsByKey.ContainsKey(r.DismissalKey)).ToList();
                if (!unreadable &&
                    (active.Count != before ||
                     !active.Select(r => r.DismissalKey).SequenceEqual(rows.Select(r => r.DismissalKey), StringComparer.OrdinalIgnoreCase)))
                {
                    WriteSignalDismissalsCore(active);
                }
                // After any write, the list is filtered to present signals again regardless of
                // prune, so the summary never counts dismissals it cannot name; records are cloned
                // before leaving the lock.
                active = active.Where(r => signalsByKey.ContainsKey(r.DismissalKey)).Select(r => r.Clone()).ToList();
            }

            // Notices sort by earliest snooze end with no end date last, then by room, then title;
            // Math.Max makes a maxItems of 0 or less still return one notice.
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
                        Status = r.Status
                    };
                })
                .ToList();

            // HiddenCount covers every kept dismissal, not just the listed ones: five active with
            // maxItems 3 gives HiddenCount 5 and three items.
            return new SignalDismissalSummary { HiddenCount = active.Count, Items = items };
        }
    }
}
