/*
 * Reads and writes the app's data files, keeps a CSV directory of bank and investment login sites,
 * and builds two cash "fire drill" stress scenarios. Every write encrypts through MaybeEncrypt and
 * replaces the file through WriteRawAtomic while holding WithDataWriteLock; text writes also mark
 * the SQLite shadow dirty, but byte writes do not. Each site mutator loads the whole list inside
 * the lock, changes it in memory and rewrites the entire file. BuildFireDrills joins the cash-flow
 * plan with a snapshot of liquid balances, records which inputs are missing, and adds scenarios
 * only when the set reports CanModel.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Konscious.Security.Cryptography;
using ZenviVia.FinanceCore;
using ZenviVia.Models;
using ZenviVia.Services.People;
using ZenviVia.Services.Dashboard;
using ZenviVia.Services.Investments;
using System.Globalization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Returns an empty array for a missing or empty file; otherwise every line ending style is
    /// treated alike, so "a\r\nb\n" reads back as ["a","b"].
    /// </summary>
    public string[] ReadDataLines(string fileName)
    {
        if (!DataFileExists(fileName)) return Array.Empty<string>();
        string text = ReadDataText(fileName);
        if (text.Length == 0) return Array.Empty<string>();
        // The two-character "\r\n" must be replaced before the lone '\r', or each Windows line
        // ending would turn into two breaks and add blank lines.
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        string[] all = normalized.Split('\n');
        // Drop the trailing empty entry a terminal newline produces, but keep
        // any blank lines that sit in the middle of the file.
        return all.Length > 0 && all[^1].Length == 0 ? all[..^1] : all;
    }

    /// <summary>
    /// Replaces the whole file with content; encryption setup runs before the lock is taken, and
    /// the shadow is marked dirty inside the same locked step as the write.
    /// </summary>
    public void WriteDataText(string fileName, string content)
    {
        EnsureEncryptionInit();
        WithDataWriteLock(() =>
        {
            WriteRawAtomic(fileName, MaybeEncrypt(Encoding.UTF8.GetBytes(content)));
            MarkPersonalSqliteShadowDirty(fileName);
        });
    }

    /// <summary>
    /// An empty sequence writes an empty file; otherwise every row, the last included, ends with
    /// Environment.NewLine, so ReadDataLines returns the same rows, and a single blank row [""]
    /// round-trips as [""].
    /// </summary>
    public void WriteDataLines(string fileName, IEnumerable<string> lines)
    {
        var rows = lines.ToList();
        var content = rows.Count == 0 ? string.Empty : string.Join(Environment.NewLine, rows) + Environment.NewLine;
        WriteDataText(fileName, content);
    }

    /// <summary>
    /// Reads the full decrypted text, appends content and rewrites the whole file, so the cost
    /// grows with file size; doing the read inside the lock keeps another writer using the same
    /// lock from landing between the read and the write.
    /// </summary>
    public void AppendDataText(string fileName, string content)
    {
        EnsureEncryptionInit();
        WithDataWriteLock(() =>
        {
            WriteRawAtomic(fileName, MaybeEncrypt(Encoding.UTF8.GetBytes(ReadDataText(fileName) + content)));
            MarkPersonalSqliteShadowDirty(fileName);
        });
    }

    /// <summary>
    /// Not taken under the write lock; a missing file gives an empty array rather than an
    /// exception, and the bytes are read with shared access before MaybeDecrypt.
    /// </summary>
    public byte[] ReadDataBytes(string fileName)
    {
        EnsureEncryptionInit();
        string path = DataPath(fileName);
        if (!File.Exists(path)) return Array.Empty<byte>();
        return MaybeDecrypt(DurableFile.ReadAllBytesShared(path));
    }

    /// <summary>
    /// Unlike WriteDataText, this path does not call MarkPersonalSqliteShadowDirty.
    /// </summary>
    public void WriteDataBytes(string fileName, byte[] content)
    {
        EnsureEncryptionInit();
        WithDataWriteLock(() =>
        {
            WriteRawAtomic(fileName, MaybeEncrypt(content));
        });
    }

    /// <summary>
    /// Every write in this file ends here, so the atomic replace from DurableFile applies to text,
    /// appended text and bytes alike.
    /// </summary>
    private void WriteRawAtomic(string fileName, byte[] bytes)
    {
        DurableFile.WriteAllBytesAtomic(DataPath(fileName), bytes);
    }

    /// <summary>
    /// A SiteId that is missing or not an integer becomes 0, and missing creation or update times
    /// become DateTime.MinValue; a row is kept if it has a positive id, a name or a login URL, and
    /// the result is sorted by name ignoring case, then by id.
    /// </summary>
    public List<FinancialSite> LoadFinancialSites()
    {
        return ReadCsv(FinancialSitesFile)
            .Select(r => new FinancialSite
            {
                SiteId = int.TryParse(r.GetValueOrDefault("SiteId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : 0,
                Name = r.GetValueOrDefault("Name", ""),
                LoginUrl = r.GetValueOrDefault("LoginUrl", ""),
                UsernameHint = r.GetValueOrDefault("UsernameHint", ""),
                ExportNotes = r.GetValueOrDefault("ExportNotes", ""),
                MfaNotes = r.GetValueOrDefault("MfaNotes", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                LastVisitedUtc = ParseUtc(r.GetValueOrDefault("LastVisitedUtc", "")),
                LastImportedUtc = ParseUtc(r.GetValueOrDefault("LastImportedUtc", "")),
                CreatedAtUtc = ParseUtc(r.GetValueOrDefault("CreatedAtUtc", "")) ?? DateTime.MinValue,
                UpdatedAtUtc = ParseUtc(r.GetValueOrDefault("UpdatedAtUtc", "")) ?? DateTime.MinValue
            })
            .Where(s => s.SiteId > 0 || !string.IsNullOrWhiteSpace(s.Name) || !string.IsNullOrWhiteSpace(s.LoginUrl))
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.SiteId)
            .ToList();
    }

    /// <summary>
    /// Loads and parses the whole file on every call, and returns the first match by the load order
    /// when ids repeat.
    /// </summary>
    public FinancialSite? FindFinancialSite(int siteId)
    {
        return LoadFinancialSites().FirstOrDefault(s => s.SiteId == siteId);
    }

    /// <summary>
    /// Creates or updates one bank/invest login directory entry.
    /// </summary>
    public FinancialSite SaveFinancialSite(FinancialSite site, DateTime? nowUtc = null)
    {
        // Load, change and write all run inside the write lock, so two saves going through the
        // lock cannot both read the same list and overwrite each other.
        return WithDataWriteLock(() =>
        {
            var now = nowUtc ?? DateTime.UtcNow;
            var sites = LoadFinancialSites();
            var existing = sites.FirstOrDefault(s => s.SiteId == site.SiteId);
            // A non-positive id means a new site and gets one more than the current largest id:
            // ids 3 and 7 give 8, and an empty file gives 1.
            if (site.SiteId <= 0)
            {
                site.SiteId = sites.Select(s => s.SiteId).DefaultIfEmpty(0).Max() + 1;
                site.CreatedAtUtc = now;
            }
            else if (existing != null)
            {
                // An existing site keeps its stored creation time whatever the caller passed; only
                // a blank stored time is replaced by now.
                site.CreatedAtUtc = existing.CreatedAtUtc == DateTime.MinValue ? now : existing.CreatedAtUtc;
            }
            else if (site.CreatedAtUtc == DateTime.MinValue)
            {
                site.CreatedAtUtc = now;
            }

            // Clean turns null into "" and trims, so the stored text never has leading or trailing
            // spaces.
            site.Name = Clean(site.Name);
            site.LoginUrl = Clean(site.LoginUrl);
            site.UsernameHint = Clean(site.UsernameHint);
            site.ExportNotes = Clean(site.ExportNotes);
            site.MfaNotes = Clean(site.MfaNotes);
            site.Notes = Clean(site.Notes);
            site.UpdatedAtUtc = now;

            // RemoveAll drops every row with this id, so duplicate rows for one id collapse into
            // the single saved entry.
            sites.RemoveAll(s => s.SiteId == site.SiteId);
            sites.Add(site);
            WriteFinancialSites(sites);
            return site;
        });
    }

    /// <summary>
    /// Removes every row with the id; returns false without rewriting the file when none matched.
    /// </summary>
    public bool DeleteFinancialSite(int siteId)
    {
        return WithDataWriteLock(() =>
        {
            var sites = LoadFinancialSites();
            var removed = sites.RemoveAll(s => s.SiteId == siteId);
            if (removed == 0) return false;
            WriteFinancialSites(sites);
            return true;
        });
    }

    public bool MarkFinancialSiteVisited(int siteId, DateTime? nowUtc = null)
        => TouchFinancialSite(siteId, visited: nowUtc ?? DateTime.UtcNow, imported: null);

    public bool MarkFinancialSiteImported(int siteId, DateTime? nowUtc = null)
        => TouchFinancialSite(siteId, visited: null, imported: nowUtc ?? DateTime.UtcNow);

    /// <summary>
    /// UpdatedAtUtc takes the visited time, else the imported time, else the clock; through the two
    /// public callers one of them is always set.
    /// </summary>
    private bool TouchFinancialSite(int siteId, DateTime? visited, DateTime? imported)
    {
        return WithDataWriteLock(() =>
        {
            var sites = LoadFinancialSites();
            var site = sites.FirstOrDefault(s => s.SiteId == siteId);
            if (site == null) return false;
            if (visited.HasValue) site.LastVisitedUtc = visited.Value;
            if (imported.HasValue) site.LastImportedUtc = imported.Value;
            site.UpdatedAtUtc = visited ?? imported ?? DateTime.UtcNow;
            WriteFinancialSites(sites);
            return true;
        });
    }

    /// <summary>
    /// The header order matches the keys LoadFinancialSites reads, and rows are sorted the same
    /// way, so a load followed by a write keeps the file's order.
    /// </summary>
    private void WriteFinancialSites(IEnumerable<FinancialSite> sites)
    {
        var sb = new StringWriter();
        sb.WriteLine("SiteId,Name,LoginUrl,UsernameHint,ExportNotes,MfaNotes,Notes,LastVisitedUtc,LastImportedUtc,CreatedAtUtc,UpdatedAtUtc");
        // DateTime.MinValue creation and update times are written as empty cells, which ParseUtc
        // reads back as null and the loader turns into MinValue again.
        foreach (var site in sites.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.SiteId))
        {
            WriteCsvRow(sb,
                site.SiteId.ToString(CultureInfo.InvariantCulture),
                site.Name,
                site.LoginUrl,
                site.UsernameHint,
                site.ExportNotes,
                site.MfaNotes,
                site.Notes,
                FormatUtc(site.LastVisitedUtc),
                FormatUtc(site.LastImportedUtc),
                FormatUtc(site.CreatedAtUtc == DateTime.MinValue ? null : site.CreatedAtUtc),
                FormatUtc(site.UpdatedAtUtc == DateTime.MinValue ? null : site.UpdatedAtUtc));
        }
        WriteDataText(FinancialSitesFile, sb.ToString());
    }

    /// <summary>
    /// Null gives an empty cell; a value of Unspecified kind is treated as local time by
    /// ToUniversalTime, and fractional seconds are dropped by the format.
    /// </summary>
    private static string FormatUtc(DateTime? value)
    {
        return value?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Text without a zone is taken as UTC and the result is converted to UTC; blank or unparseable
    /// text gives null instead of throwing.
    /// </summary>
    private static DateTime? ParseUtc(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static string Clean(string? value) => (value ?? "").Trim();

    /// <summary>
    /// The as-of moment is cut to a whole day, and the same day drives the plan, the balance cutoff
    /// and the staleness test.
    /// </summary>
    public FireDrillSet BuildFireDrills(DateTime? asOf = null)
    {
        var date = (asOf ?? DateTime.Today).Date;
        var plan = GetCashAfterExpensesPlan(asOf: date);
        var liquidCushion = BuildLiquidCushion(date);
        // A cash-flow plan counts only when both income and outflows are positive, though the
        // receipt below shows figures when either one is.
        var hasCashFlowPlan = plan.MonthlyIncome > 0m && plan.MonthlyExpenses > 0m;
        // Staleness uses the oldest of the per-account latest balances: as of day D, a balance
        // dated D-61 is stale while one dated D-60 is not.
        var hasStaleLiquidBalance = liquidCushion.OldestDate.HasValue &&
                                    liquidCushion.OldestDate.Value.Date < date.AddDays(-60);
        // At most one liquid message is added: no balance rows at all, or rows whose net total is
        // zero or below.
        var missing = new List<string>();
        if (plan.MonthlyIncome <= 0m) missing.Add("recurring income");
        if (plan.MonthlyExpenses <= 0m) missing.Add("planned monthly outflows");
        if (liquidCushion.Rows.Count == 0) missing.Add("liquid balance rows");
        else if (liquidCushion.Total <= 0m) missing.Add("a positive liquid cushion (liquid balances net at or below zero)");

        var set = new FireDrillSet
        {
            AsOf = date,
            MonthlyIncome = plan.MonthlyIncome,
            MonthlyExpenses = plan.MonthlyExpenses,
            ProtectedFloor = plan.FloorAmount,
            LiquidCushion = liquidCushion.Total,
            LiquidAccountCount = liquidCushion.Rows.Count,
            OldestLiquidBalanceDate = liquidCushion.OldestDate,
            LatestLiquidBalanceDate = liquidCushion.LatestDate,
            HasStaleLiquidBalance = hasStaleLiquidBalance,
            HasCashFlowPlan = hasCashFlowPlan,
            HasLiquidCushion = liquidCushion.Total > 0m,
            MissingInputs = missing,
            Receipts =
            {
                new FireDrillReceipt(
                    "Cash-flow plan",
                    "recurring.csv",
                    plan.MonthlyIncome > 0m || plan.MonthlyExpenses > 0m
                        ? $"{MoneyLabel(plan.MonthlyIncome)} in / {MoneyLabel(plan.MonthlyExpenses)} planned out each month"
                        : "Waiting for recurring income and outflow rows"),
                new FireDrillReceipt(
                    "Protected floor",
                    "cash-flow-settings.csv/default + recurring.csv",
                    $"{MoneyLabel(plan.FloorAmount)} held back before extra moves"),
                new FireDrillReceipt(
                    "Liquid cushion",
                    "accounts.csv + account_balances.csv",
                    liquidCushion.Rows.Count > 0
                        ? $"{MoneyLabel(liquidCushion.Total)} net across {liquidCushion.Rows.Count} liquid account(s)"
                        : "Waiting for checking/savings balance rows")
            }
        };

        // When modeling is not possible the set still goes back with its receipts and missing
        // inputs, but with no scenarios.
        if (!set.CanModel) return set;

        set.Scenarios.Add(BuildIncomePauseDrill(plan, liquidCushion.Total, hasStaleLiquidBalance));
        set.Scenarios.Add(BuildSurpriseBillDrill(plan, liquidCushion.Total, 2000m, hasStaleLiquidBalance));
        return set;
    }

    /// <summary>
    /// Example: income 5000, outflows 4000, floor 1000, cushion 12000 give shock 10000, need
    /// 4000×2+1000=9000, after 3000 and runway 3 months, so the tone is "good" unless a balance is
    /// stale.
    /// </summary>
    private static FireDrillScenario BuildIncomePauseDrill(CashAfterExpensesPlan plan, decimal liquidCushion, bool hasStaleLiquidBalance)
    {
        const decimal monthsPaused = 2m;
        var shock = plan.MonthlyIncome * monthsPaused;
        var need = plan.MonthlyExpenses * monthsPaused + plan.FloorAmount;
        var after = liquidCushion - need;
        // Runway ignores the floor and is 0 rather than a division by zero when no outflows are
        // planned.
        var runway = plan.MonthlyExpenses > 0m ? liquidCushion / plan.MonthlyExpenses : 0m;
        var tone = ToneFor(after, plan.MonthlyExpenses, hasStaleLiquidBalance);
        return new FireDrillScenario
        {
            Key = "income-pause-60",
            Kicker = "Income pause",
            Title = "All planned income pauses for 60 days",
            Detail = after >= 0m
                ? "The current liquid cushion covers the modeled two-month outflow need and the protected floor."
                : "The model shows a gap against the two-month outflow need and protected floor.",
            Tone = tone,
            HorizonLabel = "60 days",
            ShockAmount = shock,
            ModeledNeed = need,
            AfterDrill = after,
            RunwayMonths = runway,
            FollowThroughText = "rerun the 60-day income pause drill after the next import",
            Facts =
            {
                new FireDrillFact("Paused income (2 months)", shock),
                new FireDrillFact("Liquid cushion", liquidCushion),
                new FireDrillFact("Modeled need", need),
                new FireDrillFact("After drill", after, emphasized: true),
                new FireDrillFact("Runway at planned pace", runway, false, FireDrillFactKind.Months)
            }
        };
    }

    /// <summary>
    /// Example: cushion 2500, bill 2000, floor 1000, outflows 4000 give need 3000 and after -500;
    /// runway is max(0, 500)/4000 = 0.125 months, and the 500 gap is within one month of outflows,
    /// so the tone is "review".
    /// </summary>
    private static FireDrillScenario BuildSurpriseBillDrill(CashAfterExpensesPlan plan, decimal liquidCushion, decimal billAmount, bool hasStaleLiquidBalance)
    {
        var need = billAmount + plan.FloorAmount;
        var after = liquidCushion - need;
        // Runway subtracts only the bill, not the floor, and is clamped at zero when the bill
        // exceeds the cushion.
        var runway = plan.MonthlyExpenses > 0m ? Math.Max(0m, liquidCushion - billAmount) / plan.MonthlyExpenses : 0m;
        var tone = ToneFor(after, plan.MonthlyExpenses, hasStaleLiquidBalance);
        return new FireDrillScenario
        {
            Key = "surprise-bill-2000",
            Kicker = "Surprise bill",
            Title = "$2,000 bill lands this month",
            Detail = after >= 0m
                ? "The current liquid cushion covers the modeled bill and keeps the protected floor visible."
                : "The model shows a gap after the bill and protected floor are both counted.",
            Tone = tone,
            HorizonLabel = "this month",
            ShockAmount = billAmount,
            ModeledNeed = need,
            AfterDrill = after,
            RunwayMonths = runway,
            FollowThroughText = "rerun the $2,000 bill drill after the next import",
            Facts =
            {
                new FireDrillFact("Modeled bill", billAmount),
                new FireDrillFact("Protected floor", plan.FloorAmount),
                new FireDrillFact("After bill and floor", after, emphasized: true),
                new FireDrillFact("Runway after bill", runway, false, FireDrillFactKind.Months)
            }
        };
    }

    /// <summary>
    /// Keeps open, positive-id, non-business liquid accounts; when several accounts share an id the
    /// first one wins, and no such accounts gives an empty snapshot.
    /// </summary>
    private FireDrillLiquidSnapshot BuildLiquidCushion(DateTime asOf)
    {
        var accountById = LoadAccounts()
            .Where(a => !a.Closed)
            .Where(a => a.AccountId > 0)
            .Where(a => !IsBusinessAccount(a))
            .Where(IsLiquidAccount)
            .GroupBy(a => a.AccountId)
            .ToDictionary(g => g.Key, g => g.First());

        if (accountById.Count == 0)
        {
            return new FireDrillLiquidSnapshot();
        }

        // For each kept account, takes its latest balance dated on or before the as-of day,
        // skipping rows whose Source equals AutoCarryForwardBalanceSource in any case; accounts
        // with no such balance get no row.
        var rows = LoadAccountBalances()
            .Where(b => accountById.ContainsKey(b.AccountId))
            .Where(b => b.AsOfDate.Date <= asOf.Date)
            .Where(b => !string.Equals(b.Source, AutoCarryForwardBalanceSource, StringComparison.OrdinalIgnoreCase))
            .GroupBy(b => b.AccountId)
            .Select(g => g.OrderByDescending(b => b.AsOfDate).First())
            .Select(b =>
            {
                var account = accountById[b.AccountId];
                return new FireDrillLiquidRow(account.AccountName, account.AccountSubtype, b.Balance, b.AsOfDate);
            })
            .OrderByDescending(r => r.Balance)
            .ThenBy(r => r.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Total is a net sum, so an overdrawn account lowers it and can make it negative; the
        // oldest and latest dates are null when there are no rows.
        return new FireDrillLiquidSnapshot
        {
            Rows = rows,
            Total = rows.Sum(r => r.Balance),
            OldestDate = rows.Count == 0 ? null : rows.Min(r => r.AsOfDate),
            LatestDate = rows.Count == 0 ? null : rows.Max(r => r.AsOfDate)
        };
    }

    /// <summary>
    /// Matches "Business" anywhere in Owner or AccountType, ignoring case.
    /// </summary>
    private static bool IsBusinessAccount(Account account)
    {
        return account.Owner.Contains("Business", StringComparison.OrdinalIgnoreCase) ||
               account.AccountType.Contains("Business", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The exclusions are checked first, so type "Cash Investment" is not liquid even though it
    /// contains "Cash"; a type "Other" account named "Joint Checking" is liquid through its name
    /// alone.
    /// </summary>
    private static bool IsLiquidAccount(Account account)
    {
        var type = account.AccountType ?? "";
        var subtype = account.AccountSubtype ?? "";
        var name = account.AccountName ?? "";

        if (type.Contains("Credit", StringComparison.OrdinalIgnoreCase) ||
            type.Contains("Loan", StringComparison.OrdinalIgnoreCase) ||
            type.Contains("Retirement", StringComparison.OrdinalIgnoreCase) ||
            type.Contains("Investment", StringComparison.OrdinalIgnoreCase) ||
            type.Contains("Brokerage", StringComparison.OrdinalIgnoreCase) ||
            subtype.Contains("Brokerage", StringComparison.OrdinalIgnoreCase) ||
            type.Contains("Business", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return type.Contains("Liquid", StringComparison.OrdinalIgnoreCase) ||
               type.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
               type.Contains("Bank", StringComparison.OrdinalIgnoreCase) ||
               subtype.Contains("Checking", StringComparison.OrdinalIgnoreCase) ||
               subtype.Contains("Savings", StringComparison.OrdinalIgnoreCase) ||
               subtype.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Checking", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Savings", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Non-negative after-drill is "good"; a gap up to one month of outflows, or any gap with no
    /// planned outflows, is "review"; a larger gap is "watch", so -5000 against 4000 a month is
    /// "watch".
    /// </summary>
    private static string ToneFor(decimal afterDrill, decimal monthlyExpenses, bool hasStaleLiquidBalance)
    {
        var tone = afterDrill >= 0m ? "good" : monthlyExpenses <= 0m || Math.Abs(afterDrill) <= monthlyExpenses ? "review" : "watch";
        // A stale balance only turns "good" into "review"; it never changes "review" or "watch".
        return hasStaleLiquidBalance && tone == "good" ? "review" : tone;
    }

    private static string MoneyLabel(decimal value)
    {
        // "C0" rounds to whole currency units, and the symbol and grouping follow the current
        // culture, not the invariant one.
        return value.ToString("C0", CultureInfo.CurrentCulture);
    }
}
