/*
 * Builds the import page's download checklist. Open accounts are sorted by keyword rules into
 * monthly bank and card accounts or quarterly investment, retirement, education and loan accounts;
 * an account that fits both is treated as quarterly. Each account counts as fresh when a matching
 * import is recent enough (45 or 120 days), or, for quarterly accounts, when it has a recent dated
 * manual balance. The per-account results are rolled up into two buckets, a headline and status,
 * and per-institution groups matched to saved financial sites. The same partial class also blocks
 * the page for partner-scoped requests and handles the import-folder watcher toggle.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>
    /// Pure function of its inputs: today is passed in rather than read from the clock, and the
    /// optional sites, household facts and balances default to empty. Every count in the result
    /// comes from the two account lists built first, so a change to the classifiers changes all
    /// totals together.
    /// </summary>
    public static ImportCoveragePlan BuildImportCoveragePlan(IEnumerable<Account> accounts, IEnumerable<RecentImport> imports, DateTime today, IEnumerable<FinancialSite>? financialSites = null, HouseholdBasicsSnapshot? householdBasics = null, IEnumerable<AccountBalance>? balances = null)
    {
        // Closed accounts are dropped before classification, so they never count as expected or
        // fresh.
        var openAccounts = accounts.Where(a => !a.Closed).ToList();
        var monthlyAccounts = openAccounts.Where(IsMonthlyImportAccount).ToList();
        var quarterlyAccounts = openAccounts.Where(IsQuarterlyImportAccount).ToList();
        // Only finished imports that wrote or skipped at least one row can make an account fresh.
        var importRows = imports.Where(HasReadableRows).ToList();
        var latestBalancesByAccount = LatestBalancesByAccount(balances);

        // A monthly account is fresh only through a transactions import for that account name
        // within 45 days; manual balances play no part here.
        var monthlyNeeds = monthlyAccounts.Select(account => BuildCoverageNeed(
            account,
            "Monthly",
            MonthlyDownloadLabel(account),
            ImportNeedIsFresh(account, importRows, today, 45, row => string.Equals(row.TargetType, "transactions", StringComparison.OrdinalIgnoreCase)))).ToList();
        var quarterlyNeeds = quarterlyAccounts.Select(account =>
        {
            // Quarterly accounts accept a file or a manual balance within 120 days; the
            // manual-balance flag is set only when no file qualifies, so a file always takes the
            // credit when both exist.
            var fileFresh = ImportNeedIsFresh(account, importRows, today, 120, row => IsQuarterlyRefreshTarget(row.TargetType));
            var manualFresh = ManualBalanceIsFresh(account, latestBalancesByAccount, today, 120);
            return BuildCoverageNeed(account, "Quarterly", QuarterlyDownloadLabel(account), fileFresh || manualFresh, manualFresh && !fileFresh);
        }).ToList();

        var monthlyFresh = monthlyNeeds.Count(n => n.Fresh);
        var quarterlyFresh = quarterlyNeeds.Count(n => n.Fresh);
        var quarterlyFreshFromManualBalance = quarterlyNeeds.Count(n => n.FreshFromManualBalance);
        var buckets = new[]
        {
            BuildCoverageBucket("Monthly transaction files", "Bank and card accounts", monthlyAccounts.Count, monthlyFresh, 45, "Cash-flow reads are strongest when checking, savings, and card activity is current."),
            BuildCoverageBucket("Quarterly investment and balance refresh", "Investment, retirement, education, and loan accounts", quarterlyAccounts.Count, quarterlyFresh, 120, "Net-worth and planning views get cleaner when holdings, plan statements, or liability balances are refreshed each quarter.")
        };
        var expectedTotal = monthlyAccounts.Count + quarterlyAccounts.Count;
        var freshTotal = monthlyFresh + quarterlyFresh;
        // Example: 5 expected and 3 fresh give 2 due and the headline "2 expected downloads look
        // due". The Math.Max keeps the value at zero or above.
        var dueTotal = Math.Max(0, expectedTotal - freshTotal);
        var headline = expectedTotal == 0
            ? "Add accounts to build an import rhythm"
            : dueTotal == 0 ? "All expected downloads look current"
            : $"{dueTotal:N0} expected download{(dueTotal == 1 ? "" : "s")} look due";
        // The manual-balance wording is chosen only when at least one quarterly account is fresh
        // solely through a dated balance.
        var status = expectedTotal == 0
            ? "Once accounts exist, BrimeMex can turn them into a monthly and quarterly download checklist."
            : quarterlyFreshFromManualBalance > 0
                ? $"{freshTotal:N0} of {expectedTotal:N0} tracked account refresh{(expectedTotal == 1 ? "" : "es")} look current, including {quarterlyFreshFromManualBalance:N0} from dated manual balance{(quarterlyFreshFromManualBalance == 1 ? "" : "s")}. Files still add activity detail."
            : $"{freshTotal:N0} of {expectedTotal:N0} tracked account refresh{(expectedTotal == 1 ? "" : "es")} look current. BrimeMex groups them by institution so one login can cover several files.";
        // Monthly needs come before quarterly ones in the sequence, but the grouping below
        // re-sorts everything, so that order does not reach the page.
        var sources = BuildCoverageSources(monthlyNeeds.Concat(quarterlyNeeds), financialSites ?? Array.Empty<FinancialSite>());
        var basisFacts = BuildImportCoverageBasisFacts(householdBasics);
        // The note changes only when at least one of the three recognised household facts is
        // present.
        var totalRowsNote = basisFacts.Count == 0
            ? "Built from tracked accounts and import history."
            : "Built from tracked accounts plus Household Basics facts you can confirm or ignore in Trust Center.";
        return new ImportCoveragePlan(expectedTotal, freshTotal, headline, status, buckets, sources, totalRowsNote, basisFacts, quarterlyFreshFromManualBalance);
    }

    /// <summary>
    /// Uses the same quarterly classifier and 120-day window as the coverage plan, so its counts
    /// match the quarterly manual-balance part of that plan.
    /// </summary>
    public static ManualBalanceCoverage BuildManualBalanceCoverage(IEnumerable<Account> accounts, IEnumerable<AccountBalance> balances, DateTime today)
    {
        var quarterlyAccounts = accounts.Where(a => !a.Closed).Where(IsQuarterlyImportAccount).ToList();
        // With no quarterly accounts the result carries zero counts and a neutral tone, and no
        // balances are examined.
        if (quarterlyAccounts.Count == 0)
        {
            return new ManualBalanceCoverage(0, 0, "Use a dated balance when a site will not export a file. Transaction detail still comes from activity files.", "neutral");
        }

        var latestBalances = LatestBalancesByAccount(balances);
        var fresh = quarterlyAccounts.Count(a => ManualBalanceIsFresh(a, latestBalances, today, 120));
        var status = fresh switch
        {
            > 0 => $"{fresh:N0} investment, retirement, education, or loan account{(fresh == 1 ? "" : "s")} have a recent dated balance. Files still add holdings and activity detail.",
            _ => "No recent manual balances for investment, retirement, education, or loan accounts. Use this when an export is not available."
        };
        // Tone is good only when every quarterly account has a recent balance, attention when only
        // some do, and neutral when none do.
        var tone = fresh == quarterlyAccounts.Count ? "good" : fresh > 0 ? "attention" : "neutral";
        return new ManualBalanceCoverage(quarterlyAccounts.Count, fresh, status, tone);
    }

    private static IReadOnlyList<ImportCoverageFact> BuildImportCoverageBasisFacts(HouseholdBasicsSnapshot? householdBasics)
    {
        // A null snapshot and an empty fact list both yield an empty list, which the plan reads as
        // having no basis facts.
        if (householdBasics is null || householdBasics.Facts.Count == 0) return [];
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "monthly_import_expectation",
            "quarterly_import_expectation",
            "financial_sites_launchpad"
        };
        // Keys are matched case-insensitively, then ordered monthly, quarterly, then launchpad.
        // Facts with a blank Href link to the household-basics section of Trust Center.
        return householdBasics.Facts
            .Where(f => keys.Contains(f.Key))
            .OrderBy(f => f.Key == "monthly_import_expectation" ? 0 : f.Key == "quarterly_import_expectation" ? 1 : 2)
            .Select(f => new ImportCoverageFact(f.Label, f.Value, f.Confidence, string.IsNullOrWhiteSpace(f.Href) ? "/TrustCenter#household-basics" : f.Href))
            .ToList();
    }

    private static ImportCoverageBucket BuildCoverageBucket(string title, string accountLabel, int expected, int fresh, int freshDays, string guidance)
    {
        // Example: 4 expected and 1 fresh give "3 due · 1 fresh in the last 45 days." with tone
        // attention. With 0 fresh the tone stays neutral, so nothing is flagged until some
        // coverage exists.
        var due = Math.Max(0, expected - fresh);
        var tone = expected == 0 ? "neutral" : due == 0 ? "good" : fresh > 0 ? "attention" : "neutral";
        var detail = expected == 0
            ? "No matching accounts yet."
            : due == 0 ? $"Fresh: {fresh:N0} of {expected:N0} covered."
            : $"{due:N0} due · {fresh:N0} fresh in the last {freshDays:N0} days.";
        return new ImportCoverageBucket(title, accountLabel, expected, fresh, detail, guidance, tone);
    }

    private static AccountImportNeed BuildCoverageNeed(Account account, string cadence, string downloadLabel, bool fresh, bool freshFromManualBalance = false)
    {
        return new AccountImportNeed(account.AccountName, CoverageSourceLabel(account), cadence, downloadLabel, fresh, freshFromManualBalance);
    }

    /// <summary>
    /// Matches rows to the account by name (case-insensitive), not by id. The import time is
    /// converted to local time and truncated to a date before the day difference is taken. Example:
    /// today Mar 31 and an import on Feb 14 is 45 days, which is fresh at 45; Feb 13 is 46 and is
    /// not. A future-dated import gives a negative difference and counts as fresh.
    /// </summary>
    private static bool ImportNeedIsFresh(Account account, IReadOnlyList<RecentImport> imports, DateTime today, int freshDays, Func<RecentImport, bool> targetMatches)
    {
        return imports.Any(row => targetMatches(row)
            && string.Equals(row.AccountName, account.AccountName, StringComparison.OrdinalIgnoreCase)
            && (today.Date - row.ImportedAt.ToLocalTime().Date).TotalDays <= freshDays);
    }

    /// <summary>
    /// Entries with AccountId at or below zero or an unset AsOfDate are dropped. Each remaining
    /// account keeps the first balance in the order returned by
    /// DataService.OrderAccountBalancesLatestFirst.
    /// </summary>
    private static IReadOnlyDictionary<int, AccountBalance> LatestBalancesByAccount(IEnumerable<AccountBalance>? balances)
    {
        return (balances ?? Array.Empty<AccountBalance>())
            .Where(b => b.AccountId > 0 && b.AsOfDate > DateTime.MinValue)
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => DataService.OrderAccountBalancesLatestFirst(g).First());
    }

    private static bool ManualBalanceIsFresh(Account account, IReadOnlyDictionary<int, AccountBalance> latestBalancesByAccount, DateTime today, int freshDays)
    {
        // The id check comes first, so accounts without a positive id are never fresh by balance,
        // whatever balances exist.
        return account.AccountId > 0
            && latestBalancesByAccount.TryGetValue(account.AccountId, out var balance)
            && (today.Date - balance.AsOfDate.Date).TotalDays <= freshDays;
    }

    /// <summary>
    /// Groups needs by source label, ignoring case, so differently-cased institution names merge
    /// into one entry. Each group is then matched to a saved site.
    /// </summary>
    private static IReadOnlyList<ImportCoverageSource> BuildCoverageSources(IEnumerable<AccountImportNeed> needs, IEnumerable<FinancialSite> sites)
    {
        var siteList = sites.ToList();
        return needs
            .GroupBy(n => n.SourceLabel, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var items = group.ToList();
                var site = FindFinancialSiteForSource(group.Key, siteList);
                var expected = items.Count;
                var fresh = items.Count(n => n.Fresh);
                var freshFromManualBalance = items.Count(n => n.FreshFromManualBalance);
                // Stale download labels list monthly items before quarterly ones and are
                // alphabetical within each cadence, and their count is the group's due figure.
                var stale = items
                    .Where(n => !n.Fresh)
                    .OrderBy(n => n.Cadence == "Monthly" ? 0 : 1)
                    .ThenBy(n => n.DownloadLabel, StringComparer.OrdinalIgnoreCase)
                    .Select(n => n.DownloadLabel)
                    .ToList();
                var due = stale.Count;
                var sourceLabel = site?.Name ?? group.Key;
                // Unmatched groups link to the site form so a login can be added; matched groups
                // link to the site list.
                var href = site is null ? "/FinancialSites#financial-sites-form" : "/FinancialSites";
                var status = due == 0
                    ? freshFromManualBalance > 0
                        ? $"{fresh:N0} of {expected:N0} expected refresh{(expected == 1 ? "" : "es")} look current, including {freshFromManualBalance:N0} dated balance{(freshFromManualBalance == 1 ? "" : "s")}."
                        : $"{fresh:N0} of {expected:N0} expected refresh{(expected == 1 ? "" : "es")} look current."
                    : site is null ? $"{due:N0} due, {fresh:N0} current. Add a Financial Site so next time has login and export notes."
                    : $"{due:N0} due, {fresh:N0} current. Use the saved export notes for this login.";
                var tone = due == 0 ? "good" : "attention";
                return new ImportCoverageSource(sourceLabel, status, expected, fresh, tone, href, stale);
            })
            .OrderByDescending(s => s.Due)
            .ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A site matches when its name tokens or login host tokens share any token with the source
    /// label. The first matching site in list order wins. Example: the source "First Bank of
    /// Springfield" gives the tokens first and springfield, so a site named "Springfield Credit
    /// Union" matches on springfield.
    /// </summary>
    private static FinancialSite? FindFinancialSiteForSource(string sourceLabel, IReadOnlyList<FinancialSite> sites)
    {
        var sourceTokens = SearchTokens(sourceLabel).ToList();
        // A label with no usable tokens, such as one made only of short words or stop words, never
        // matches a site.
        if (sourceTokens.Count == 0) return null;
        return sites.FirstOrDefault(site =>
        {
            var siteTokens = SearchTokens(site.Name + " " + HostFromUrl(site.LoginUrl)).ToList();
            if (siteTokens.Count == 0) return false;
            return sourceTokens.Any(siteTokens.Contains) || siteTokens.Any(sourceTokens.Contains);
        });
    }

    private static IEnumerable<string> SearchTokens(string value)
    {
        var token = new StringBuilder();
        foreach (var ch in value.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) token.Append(ch);
            else if (token.Length > 0)
            {
                var text = token.ToString();
                token.Clear();
                if (IsSearchToken(text)) yield return text;
            }
        }
        // Flushes the last piece, which the loop only yields when a separator follows it.
        if (token.Length > 0)
        {
            var text = token.ToString();
            if (IsSearchToken(text)) yield return text;
        }
    }

    private static bool IsSearchToken(string token)
    {
        // Drops tokens under three letters and a few generic words, so shared filler such as
        // "bank" or "com" cannot by itself link a source to a site.
        return token.Length >= 3
            && token is not ("the" or "and" or "for" or "com" or "www" or "bank");
    }

    private static string HostFromUrl(string? loginUrl)
    {
        // A null, relative or unparsable URL gives an empty host, so only the site name
        // contributes tokens.
        return Uri.TryCreate(loginUrl ?? "", UriKind.Absolute, out var uri) ? uri.Host : "";
    }

    private static string MonthlyDownloadLabel(Account account) => AccountDisplayName(account) + " transactions";

    private static string QuarterlyDownloadLabel(Account account)
    {
        // Checks run in order and the first hit wins, so an account whose text mentions both a
        // loan and a plan gets the loan wording. The probe includes the name and institution as
        // well as the type fields.
        var probe = AccountProbe(account);
        var name = AccountDisplayName(account);
        if (ContainsAny(probe, "loan", "mortgage", "heloc")) return name + " balance or statement";
        if (ContainsAny(probe, "rsu", "restricted stock", "equity", "stock plan", "award")) return name + " equity or RSU statement";
        if (ContainsAny(probe, "401", "403", "457", "529", "pension", "retirement", "ira", "hsa")) return name + " plan activity or holdings";
        return name + " holdings snapshot";
    }

    private static string AccountDisplayName(Account account)
    {
        if (!string.IsNullOrWhiteSpace(account.AccountName)) return account.AccountName.Trim();
        if (!string.IsNullOrWhiteSpace(account.Institution)) return account.Institution.Trim();
        // Used when both the name and the institution are blank.
        return AccountField;
    }

    private static string CoverageSourceLabel(Account account)
    {
        // A non-blank institution always decides the label. Otherwise a fixed list of keywords in
        // the probe maps to fixed institution labels, tried in order, and the display name is the
        // last resort.
        if (!string.IsNullOrWhiteSpace(account.Institution)) return account.Institution.Trim();
        var probe = AccountProbe(account);
        if (ContainsAny(probe, "merrill", "benefits online")) return "Merrill / Benefits Online";
        if (ContainsAny(probe, "netbenefits", "fidelity")) return "Fidelity NetBenefits";
        if (ContainsAny(probe, "bank of america", "bofa")) return "Bank of America";
        if (ContainsAny(probe, "american express", "amex")) return "American Express";
        if (ContainsAny(probe, "capital one")) return "Capital One";
        if (ContainsAny(probe, "wells fargo")) return "Wells Fargo";
        if (ContainsAny(probe, "discover")) return "Discover";
        if (ContainsAny(probe, "chase")) return "Chase";
        return AccountDisplayName(account);
    }

    /// <summary>
    /// In-flight imports are excluded even if they have already written rows.
    /// </summary>
    private static bool HasReadableRows(RecentImport import) => !import.IsInFlight && (import.RowsWritten > 0 || import.RowsSkipped > 0);

    private static bool IsQuarterlyRefreshTarget(string? targetType)
    {
        var target = (targetType ?? "").Trim().ToLowerInvariant();
        // Trims and lowercases the target type, so a null or padded type is handled. Transactions
        // count here too, so an activity file also refreshes a quarterly account.
        return target is "holdings" or "balances" or "equity" or "transactions";
    }

    private static bool IsMonthlyImportAccount(Account account)
    {
        var probe = AccountProbe(account);
        // Loan types (matched by token on the type fields) and mortgage, real-estate or reference
        // text anywhere in the probe rule out monthly import before the quarterly check runs.
        if (ContainsAnyKind(AccountTypedProbe(account), "loan") || ContainsAny(probe, "mortgage", "real estate", "reference")) return false;
        if (IsQuarterlyImportAccount(account)) return false;
        // Substring checks over the whole probe, so an institution name containing "bank" is
        // enough to make an otherwise unclassified account monthly.
        return ContainsAny(probe, "bank", "checking", "savings", "cash", "credit card", "card", "business");
    }

    private static bool IsQuarterlyImportAccount(Account account)
    {
        var probe = AccountProbe(account);
        // Type and subtype are matched as whole tokens, with plural and digit-plus-letter forms
        // allowed, while the remaining keywords are plain substrings of the full probe.
        if (ContainsAnyKind(AccountTypedProbe(account), "investment", "retirement", "401", "403", "457", "529", "ira", "hsa", "loan")) return true;
        return ContainsAny(probe, "brokerage", "equity", "stock", "mortgage", "heloc");
    }

    private static string AccountTypedProbe(Account account) => string.Join(" ", new[] { account.AccountType, account.AccountSubtype });

    private static bool ContainsAnyKind(string value, params string[] needles)
    {
        return KindTokens(value).Any(token => needles.Any(needle => KindTokenMatches(token, needle)));
    }

    /// <summary>
    /// The token must start with the needle, and only a short suffix is allowed. Examples: "loans"
    /// matches loan through the plural s; "401k" and "401ks" match 401 because the needle ends in a
    /// digit; "loaner" does not match loan; "4010" does not match 401.
    /// </summary>
    private static bool KindTokenMatches(string token, string needle)
    {
        if (token.Length < needle.Length) return false;
        if (!token.StartsWith(needle, StringComparison.OrdinalIgnoreCase)) return false;
        var suffix = token[needle.Length..];
        if (suffix.Length == 0) return true;
        if (suffix.Length == 1 && IsPlural(suffix[0])) return true;
        if (!char.IsAsciiDigit(needle[^1])) return false;
        return suffix.Length == 1
            ? char.IsAsciiLetter(suffix[0])
            : suffix.Length == 2 && char.IsAsciiLetter(suffix[0]) && IsPlural(suffix[1]);
    }

    private static bool IsPlural(char c) => c == 'S' || c == 's';

    /// <summary>
    /// Splits on non-alphanumeric characters without lowercasing, because KindTokenMatches compares
    /// case-insensitively.
    /// </summary>
    private static IEnumerable<string> KindTokens(string value)
    {
        int start = -1;
        for (int i = 0; i < value.Length; i++)
        {
            if (char.IsLetterOrDigit(value[i]))
            {
                if (start < 0) start = i;
                continue;
            }

            if (start >= 0)
            {
                yield return value[start..i];
                start = -1;
            }
        }

        if (start >= 0) yield return value[start..];
    }

    /// <summary>
    /// Joins type, subtype, name and institution with spaces, so keyword checks can hit in any of
    /// these fields.
    /// </summary>
    private static string AccountProbe(Account account)
        => string.Join(" ", new[] { account.AccountType, account.AccountSubtype, account.AccountName, account.Institution });

    private static bool ContainsAny(string value, params string[] needles) => needles.Any(n => value.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Setting context.Result here short-circuits the page handler, so partner-scoped requests are
    /// sent to /Index before any handler runs.
    /// </summary>
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    /// <summary>
    /// An unsaved setting returns with an error and no fragment. Otherwise the redirect goes to the
    /// downloads fragment with a message that depends on whether watching was turned off, armed, or
    /// saved but not armed.
    /// </summary>
    public IActionResult OnPostWatcherToggle(bool enable)
    {
        var result = _watcher.SetEnabled(enable);
        if (!result.Saved)
        {
            ErrorMessage = "The import-folder setting could not be saved. The previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage();
        }
        else if (!enable) SuccessMessage = "Stopped watching your import folder.";
        else if (result.Armed) SuccessMessage = "Watching your import folder - bank exports you download will show up here to import.";
        else ErrorMessage = "Saved your choice, but we couldn't start watching the selected folder just now — it may be missing or locked. We'll keep retrying, and you can still import files above.";
        return RedirectToPage(null, null, null, "downloads");
    }
}
