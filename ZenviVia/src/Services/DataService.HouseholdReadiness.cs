/*
 * Builds two reports about how ready and how complete the household's data is. The first is a
 * readiness report that scores areas one after another and picks one next step. The second is a
 * fragility audit that lists experience risks by checking setup, accounts, transactions, the
 * recurring plan, the action queue, the imports folder, backup zips and the encryption setting.
 * Both take an optional as-of date cut to a whole day. Both return a report holding only that date
 * when the request is scoped to a partner. All loading happens in the two public methods, and the
 * static area builders below work only from the values handed to them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Loads each data source, narrows it, and passes it to one area builder at a time. It then
        /// copies the finished areas into the question list and chooses the next step from them.
        /// </summary>
        public HouseholdReadinessReport GetHouseholdReadiness(DateTime? asOf = null)
        {
            // Dropping the time of day keeps every comparison on whole days, including the balance
            // cutoff and the 45-day freshness checks in NetWorthArea.
            var today = (asOf ?? DateTime.Today).Date;
            var report = new HouseholdReadinessReport
            {
                AsOf = today
            };
            // A partner-scoped request gets no areas, questions or next step, only the AsOf stamp
            // set above.
            if (IsRequestScopedToPartner)
            {
                return report;
            }

            var partners = SafeList(() => LoadPartners());
            // Closed accounts are removed here, so every later count and message about "open
            // accounts" depends on this filter.
            var accounts = SafeList(() => LoadAccounts())
                .Where(a => !a.Closed)
                .ToList();
            var openAccountIds = accounts.Select(a => a.AccountId).ToHashSet();
            // Keeps only balances for open accounts that have a real date on or before the as-of
            // day. A balance dated after that day cannot make an account look current.
            var balances = SafeList(() => LoadAccountBalances())
                .Where(b => openAccountIds.Contains(b.AccountId)
                    && b.AsOfDate > DateTime.MinValue
                    && b.AsOfDate.Date <= today)
                .ToList();
            // The three type flags are worked out once and passed into NetWorthArea, which uses
            // them for its status, evidence lines and improvement lines.
            var hasLiquid = accounts.Any(a => IsAccountType(a, "Liquid", "Bank"));
            var hasRetirement = accounts.Any(a => IsAccountType(a, "Retirement"));
            var hasCreditOrLoan = accounts.Any(a => IsAccountType(a, "Credit Card", "Loan"));

            // The default handed to Safe carries RequiredTotal 4, so summary text such as "0 of 4"
            // still has a denominator.
            var setup = Safe(() => GetSetupCompletion(), new SetupCompletionStatus { RequiredTotal = 4 });
            // Areas are added in this call order, and the Questions list built below keeps that
            // same order.
            AddArea(report, HouseholdBasics(setup, partners.Count));

            var holdings = Safe(() => GetHoldingsValueByAccount(), new Dictionary<int, AccountHoldingsSnapshot>());
            AddArea(report, NetWorthArea(accounts, balances, holdings, today, hasLiquid, hasRetirement, hasCreditOrLoan));

            // Drops rows with no real date and rows whose Exclusion is "yes" in any casing. The
            // audit method uses the same filter, so the two reports count the same transactions.
            var transactions = SafeList(() => LoadTransactions())
                .Where(t => t.Date > DateTime.MinValue && !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase))
                .ToList();
            AddArea(report, TransactionsArea(transactions, today));

            var cashFlow = Safe(() => GetCashFlowSummary(), new CashFlowSummary());
            var subscriptions = Safe(() => GetSubscriptionSummary(), new SubscriptionSummary());
            AddArea(report, CashFlowArea(cashFlow, subscriptions));

            var transfers = SafeList(() => LoadBalanceTransfers());
            // Debt rows come from the CSV as column-name dictionaries. Missing columns are read
            // through GetValueOrDefault.
            var debtRows = Safe(() => ReadCsv("credit-card-tracker.csv"), new List<Dictionary<string, string>>());
            // A row counts only when its Current Balance parses above zero and BT Promo Ends
            // parses as a date. For example, a card with balance 0 and a promo date is not
            // counted, and neither is one with 500 owed but a blank promo date.
            var activeBalanceTransferDebts = debtRows.Count(c => ParseMoney(c.GetValueOrDefault("Current Balance")) > 0m && ParseDate(c.GetValueOrDefault("BT Promo Ends")).HasValue);
            AddArea(report, BalanceTransferArea(transfers, activeBalanceTransferDebts));

            var retirement = Safe(() => LoadRetirementInputs(), new RetirementInputs());
            AddArea(report, RetirementArea(retirement, hasRetirement));

            // Archived goals are left out of the list, and goal progress is computed for the same
            // as-of day as the rest of the report.
            var goals = SafeList(() => LoadGoals()).Where(g => !g.Archived).ToList();
            var goalProgress = SafeList(() => ComputeGoalProgresses(asOf: today));
            AddArea(report, GoalsArea(goals, goalProgress));

            var business = Safe(() => GetBusinessSummary(), new BusinessSummary());
            AddArea(report, BusinessArea(business));

            var snapshots = SafeList(() => ReadSnapshots());
            // The account and transaction counts passed here are the filtered counts: open
            // accounts, and dated, non-excluded transactions.
            AddArea(report, ReportsArea(snapshots, accounts.Count, transactions.Count));

            // This has to run after every AddArea call. Moving it earlier would leave later areas
            // out of the question list.
            report.Questions = report.Areas.Select(a => new ReadinessQuestion
            {
                Question = a.Question,
                Status = a.Status,
                Answer = a.Answer,
                Href = a.Href
            }).ToList();
            // Strong areas are skipped, NeedsData comes before Partial, and lower Priority wins a
            // tie. For example, Household at Partial with priority 10 and Net worth at NeedsData
            // with priority 20 gives Net worth. The result is null when every area is Strong.
            report.NextStep = report.Areas.Where(a => a.Status is ReadinessStatus.Partial or ReadinessStatus.NeedsData)
                .OrderBy(a => a.Status == ReadinessStatus.NeedsData ? 0 : 1)
                .ThenBy(a => a.Priority)
                .FirstOrDefault();
            return report;
        }

        /// <summary>
        /// Gathers signals from setup, data and the file system. It turns each failing check into
        /// one risk, or null when the check is healthy, and then sorts the risks by severity.
        /// </summary>
        public ExperienceFragilityReport GetExperienceFragilityAudit(DateTime? asOf = null)
        {
            var today = (asOf ?? DateTime.Today).Date;
            var report = new ExperienceFragilityReport { AsOf = today };
            if (IsRequestScopedToPartner)
            {
                return report;
            }

            // This uses the same fallback setup status and the same account and transaction
            // filters as the readiness report.
            var setup = Safe(() => GetSetupCompletion(), new SetupCompletionStatus { RequiredTotal = 4 });
            var accounts = SafeList(() => LoadAccounts()).Where(a => !a.Closed).ToList();
            var transactions = SafeList(() => LoadTransactions()).Where(t => t.Date > DateTime.MinValue && !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase)).ToList();
            var recurring = Safe(() => ReadCsv(PersonalRecurringFile), new List<Dictionary<string, string>>());
            var actionItems = SafeList(() => LoadActionItems());
            // Status and severity are compared as exact, case-sensitive strings, so "Open" or
            // "Urgent" would not be counted.
            var openActions = actionItems.Count(i => i.Status == "open");
            var urgentActions = actionItems.Count(i => i.Status == "open" && i.Severity == "urgent");
            var importsFolder = Path.Combine(DataFolder, "imports");
            // Counts files of any extension in imports and all its subfolders. It counts zero when
            // the folder does not exist.
            var stagedFiles = Directory.Exists(importsFolder) ? Directory.GetFiles(importsFolder, "*.*", SearchOption.AllDirectories).Length : 0;
            var latestImportedTransaction = transactions.Count > 0 ? transactions.Max(t => t.Date.Date) : (DateTime?)null;
            // Stale means the newest transaction is strictly older than 45 days before today. With
            // today June 30 the cutoff is May 16, so May 15 is stale and May 16 is not. With no
            // transactions this stays false, and the empty case is handled separately below.
            var transactionStale = latestImportedTransaction.HasValue && latestImportedTransaction.Value < today.AddDays(-45);
            var backupFolder = Path.Combine(DataFolder, SetAsideParentFolderName);
            // Only .zip files directly in the backup folder are looked at, not subfolders. The
            // newest is picked by file last-write time.
            var backupFiles = Directory.Exists(backupFolder) ? Directory.GetFiles(backupFolder, "*.zip") : Array.Empty<string>();
            var newestBackup = backupFiles.Length > 0 ? backupFiles.Max(File.GetLastWriteTime) : (DateTime?)null;
            // Uses a 30-day window on the date part of the newest zip's write time. With no zips
            // this is false, and the missing-backup case is handled by the length check below.
            var backupStale = newestBackup.HasValue && newestBackup.Value.Date < today.AddDays(-30);

            // Each AddRisk call passes null for the healthy case. Onboarding is High only when no
            // required step is done at all, and Medium when setup is partly done.
            AddRisk(report, setup.IsComplete
                ? null
                : new ExperienceFragilityRisk
                {
                    Flow = "Onboarding and first setup",
                    Severity = setup.RequiredDone == 0 ? FragilitySeverity.High : FragilitySeverity.Medium,
                    Risk = "Pages can open before the essential household, account, and retirement context exists.",
                    WhyItMatters = "Until the basics are in, dashboards read as zeros instead of answers.",
                    TestQuestion = "Open Setup to review which steps remain and what each needs.",
                    SuggestedFix = setup.NextStepLabel ?? "Finish the required setup checklist.",
                    Href = setup.NextStepLink ?? "/Setup",
                    ActionLabel = "Continue setup"
                });

            // An empty open-account list is always High, because totals would show zeros without
            // any balance behind them.
            AddRisk(report, accounts.Count > 0
                ? null
                : new ExperienceFragilityRisk
                {
                    Flow = "Overview",
                    Severity = FragilitySeverity.High,
                    Risk = "The overview has no account foundation, so net worth, reserves, and debt context can read as empty or misleading.",
                    WhyItMatters = "'No data yet' and '$0' are different stories — one recorded balance separates them.",
                    TestQuestion = "Open Overview: it names what is still missing next to the totals it shows.",
                    SuggestedFix = "Add at least one account and current balance.",
                    Href = "/Accounts",
                    ActionLabel = "Add accounts"
                });

            // This has three outcomes. With no transactions, the risk is about importing, and it
            // is High when files are already staged. With transactions that are stale, it is a
            // Medium freshness risk. Otherwise it is null. Staged files are only looked at when
            // there are no transactions.
            AddRisk(report, transactions.Count == 0
                ? new ExperienceFragilityRisk
                {
                    Flow = "Import, spending, and cash flow",
                    Severity = stagedFiles > 0 ? FragilitySeverity.High : FragilitySeverity.Medium,
                    Risk = stagedFiles > 0 ? "Files exist in imports/, but no transaction history has landed yet." : "Spending, cash-flow actuals, alerts, and reports cannot explain behavior until transaction history exists.",
                    WhyItMatters = "Files that never became transactions leave the spending story blank — the mapping step finishes the job.",
                    TestQuestion = stagedFiles > 0 ? "Open Import: each waiting file shows what it needs next." : "Open Import: a bank CSV, a PDF statement, or another app's export each start from there.",
                    SuggestedFix = stagedFiles > 0 ? "Review the staged/imported files and complete the mapping." : "Import at least one recent month of transactions.",
                    Href = "/Import",
                    ActionLabel = "Open Import"
                }
                : transactionStale
                    ? new ExperienceFragilityRisk
                    {
                        Flow = "Keeping it current",
                        Severity = FragilitySeverity.Medium,
                        Risk = $"The newest transaction is from {latestImportedTransaction:MMM d, yyyy}, so spending and alert reads may feel stale.",
                        WhyItMatters = "Reads built on old data look current without being current — the freshness stamp keeps them honest.",
                        TestQuestion = "Open Overview: it shows the date of your newest transaction.",
                        SuggestedFix = "Import a fresh bank or budgeting-app export.",
                        Href = "/Import",
                        ActionLabel = "Refresh imports"
                    }
                    : null);

            // Any row in the personal recurring CSV is enough to clear this risk. The rows'
            // content is not checked.
            AddRisk(report, recurring.Count > 0
                ? null
                : new ExperienceFragilityRisk
                {
                    Flow = "Budgeting and cash-flow plan",
                    Severity = FragilitySeverity.Medium,
                    Risk = "The Plan tab has no recurring income, bill, subscription, or debt-service rows.",
                    WhyItMatters = "Plan vs Actual only earns confidence when the planned side is explicit enough to compare against reality.",
                    TestQuestion = "Open Cash Flow → Manage personal plan to add, edit, pause, or remove personal estimates, including with data encryption on. Business lines are managed on Business → Recurring P&L. Check the updated plan, then compare Plan vs Actual.",
                    SuggestedFix = "Add recurring income and committed monthly outflows.",
                    Href = "/CashFlow",
                    ActionLabel = "Review cash flow"
                });

            // The same open and urgent counts set the severity and the message. Even one urgent
            // item makes the risk High.
            AddRisk(report, openActions == 0
                ? null
                : new ExperienceFragilityRisk
                {
                    Flow = "Alerts and notifications",
                    Severity = urgentActions > 0 ? FragilitySeverity.High : FragilitySeverity.Medium,
                    Risk = urgentActions > 0 ? $"{urgentActions} urgent queue item(s) are open." : $"{openActions} queue item(s) are open.",
                    WhyItMatters = "Every open item should say why it fired and what clears it — otherwise the queue turns into noise.",
                    TestQuestion = "Open Overview: each open item says why it appeared, where it came from, and what clears it.",
                    SuggestedFix = "Review, snooze, or resolve the open Action Queue items.",
                    Href = "/Actions",
                    ActionLabel = "Open Action Queue"
                });

            // This clears only when a zip exists and is within 30 days. No zip at all is High, and
            // an old zip is Medium with its date in the text.
            AddRisk(report, backupFiles.Length > 0 && !backupStale
                ? null
                : new ExperienceFragilityRisk
                {
                    Flow = "Settings, profile, and recovery",
                    Severity = backupFiles.Length == 0 ? FragilitySeverity.High : FragilitySeverity.Medium,
                    Risk = backupFiles.Length == 0 ? "No local backup zip exists yet." : $"The last backup is from {newestBackup:MMM d, yyyy}.",
                    WhyItMatters = "Local-first means the safety net is yours too — a current zip makes any risky edit reversible.",
                    TestQuestion = "Open Backups: the newest backup's date shows whether it predates your next import, restore, or big edit.",
                    SuggestedFix = backupFiles.Length == 0 ? "Create the first backup." : "Create a fresh backup.",
                    Href = "/Backup",
                    ActionLabel = "Open Backups"
                });

            // Raised whenever in-app encryption is off. The severity is fixed at Medium.
            AddRisk(report, EncryptionEnabled
                ? null
                : new ExperienceFragilityRisk
                {
                    Flow = "Security",
                    Severity = FragilitySeverity.Medium,
                    Risk = "In-app data encryption is off.",
                    WhyItMatters = "There are two layers here: whole-disk encryption (when your computer has it turned on) protects everything on the machine; the optional in-app toggle encrypts BrimeMex's files on top of it.",
                    TestQuestion = "Open Data Security: it lists what the in-app encryption covers and what full-disk encryption adds.",
                    SuggestedFix = "Review Data Security and decide whether to enable in-app encryption.",
                    Href = "/DataSecurity",
                    ActionLabel = "Review security"
                });

            // Sorts by ascending SeverityRank, then by Flow name ignoring case, so risks of equal
            // severity come out in alphabetical order.
            report.Risks = report.Risks
                .OrderBy(r => r.SeverityRank)
                .ThenBy(r => r.Flow, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return report;
        }

        /// <summary>
        /// Scores the household area from the setup checklist alone. The partner count only changes
        /// the first evidence line.
        /// </summary>
        private static ReadinessArea HouseholdBasics(SetupCompletionStatus setup, int partnerCount)
        {
            // Complete gives Strong, at least one required step done gives Partial, and none done
            // gives NeedsData. For example, 2 of 4 steps done is Partial.
            var status = setup.IsComplete ? ReadinessStatus.Strong : setup.RequiredDone > 0 ? ReadinessStatus.Partial : ReadinessStatus.NeedsData;
            return new ReadinessArea
            {
                Key = "household",
                Name = "Household basics",
                Question = "Do we know whose money this is?",
                Status = status,
                Answer = setup.IsComplete ? "Yes. The required household setup pieces are in place." : "Partly. Setup still has a few missing pieces.",
                Summary = setup.IsComplete ? "Required setup is complete." : $"{setup.RequiredDone} of {setup.RequiredTotal} required setup steps are complete.",
                Href = setup.NextStepLink ?? "/Setup",
                ActionLabel = setup.NextStepLabel ?? "Review setup",
                Priority = 10,
                Evidence = Items(
                    partnerCount > 0 ? $"{partnerCount} household partner record(s)" : "No household partner records yet",
                    $"{setup.RequiredDone}/{setup.RequiredTotal} required setup steps complete"),
                Improvements = setup.IsComplete
                    ? Items("Keep Setup current when household members, accounts, or retirement assumptions change.")
                    : Items(setup.NextStepLabel ?? "Finish the required setup checklist.")
            };
        }

        /// <summary>
        /// Decides how current each open account's value is, using either its latest real balance
        /// or its fully priced holdings. It then grades the area on coverage, freshness and whether
        /// a liquid account exists.
        /// </summary>
        private static ReadinessArea NetWorthArea(
            List<Account> accounts,
            List<AccountBalance> balances,
            Dictionary<int, AccountHoldingsSnapshot> holdings,
            DateTime today,
            bool hasLiquid,
            bool hasRetirement,
            bool hasCreditOrLoan)
        {
            // Automatic carry-forward rows are left out, so only real observations count.
            // OrderAccountBalancesLatestFirst picks one latest balance per account.
            var latestBalances = balances
                .Where(b => !IsAutoCarryForwardBalance(b))
                .GroupBy(b => b.AccountId)
                .Select(g => OrderAccountBalancesLatestFirst(g).First())
                .ToList();
            var latestBalanceDate = latestBalances.Count > 0 ? latestBalances.Max(b => b.AsOfDate.Date) : (DateTime?)null;
            // Maps each account to the date of its evidence. The holdings loop below may add to
            // this map or replace entries in it.
            var evidenceByAccount = latestBalances.ToDictionary(b => b.AccountId, b => b.AsOfDate.Date);
            var holdingsPricedAccounts = 0;
            foreach (var account in accounts)
            {
                // Holdings count only when every position is priced. A partly priced account keeps
                // its recorded-balance evidence, or has none.
                if (!holdings.TryGetValue(account.AccountId, out var snapshot) || !snapshot.AllPriced)
                {
                    continue;
                }
                var oldestPrice = snapshot.OldestPriceUpdate;
                var newestPrice = snapshot.MostRecentPriceUpdate;
                // Skips snapshots with a missing or MinValue oldest price, or a newest price after
                // today. This keeps holdings from counting before they are fully dated, and keeps
                // future-dated prices from looking current.
                if (!oldestPrice.HasValue || !newestPrice.HasValue || oldestPrice.Value == DateTime.MinValue || newestPrice.Value.Date > today)
                {
                    continue;
                }
                // Holdings replace a recorded balance only when the balance is no newer than the
                // oldest price. The oldest price is used because one old price makes the whole
                // snapshot that old. For example, a balance on March 1 and prices from March 5 to
                // 9 give March 5. The counter goes up only when holdings take over.
                if (!evidenceByAccount.TryGetValue(account.AccountId, out var existing) || existing <= oldestPrice.Value.Date)
                {
                    evidenceByAccount[account.AccountId] = oldestPrice.Value.Date;
                    holdingsPricedAccounts++;
                }
            }

            // Max is the newest evidence date across accounts, and Min is the oldest. The Min
            // value is what the "Oldest current balance evidence" line shows.
            var latestEvidenceDate = evidenceByAccount.Values.Count > 0 ? evidenceByAccount.Values.Max(d => d) : (DateTime?)null;
            var newestCurrentEvidenceDate = evidenceByAccount.Values.Count > 0 ? evidenceByAccount.Values.Min(d => d) : (DateTime?)null;
            // The cast to DateTime? makes Max return null on an empty sequence instead of
            // throwing. That null gives the "No automatic carry-forward rows" text.
            var latestCarryForwardDate = balances
                .Where(IsAutoCarryForwardBalance)
                .Select(b => (DateTime?)b.AsOfDate.Date)
                .Max();
            // Every map key comes from an open account, through the filtered balances or the loop
            // over accounts. So this difference is the number of open accounts with no evidence at
            // all.
            var missingBalanceAccounts = accounts.Count - evidenceByAccount.Count;
            var staleAccounts = evidenceByAccount.Values.Count(d => d < today.AddDays(-45));
            var hasEvidence = evidenceByAccount.Count > 0;
            // Strong needs evidence, a liquid account, no uncovered accounts and nothing older
            // than 45 days. For example, 3 open accounts with 2 covered gives missing 1, which is
            // Partial. With no evidence the status is NeedsData.
            var status = hasEvidence && hasLiquid && missingBalanceAccounts == 0 && staleAccounts == 0
                ? ReadinessStatus.Strong
                : hasEvidence
                    ? ReadinessStatus.Partial
                    : ReadinessStatus.NeedsData;

            return new ReadinessArea
            {
                Key = "net-worth",
                Name = "Net worth",
                Question = "Can BrimeMex show my current financial picture?",
                Status = status,
                Answer = status == ReadinessStatus.Strong
                    ? "Yes. Every open account has recent balance evidence: a recorded balance or fully priced holdings."
                    : hasEvidence ? "Partly. Accounts exist, but coverage or freshness is incomplete." : "Not yet. Add accounts and balances first.",
                Summary = latestEvidenceDate.HasValue ? $"{accounts.Count} open account(s); latest balance evidence {latestEvidenceDate.Value:MMM d, yyyy}." : $"{accounts.Count} open account(s); no dated balance evidence as of {today:MMM d, yyyy}.",
                Href = "/Accounts",
                ActionLabel = hasEvidence ? "Review accounts" : "Add accounts",
                Priority = 20,
                Evidence = Items(
                    $"{accounts.Count} open account(s)",
                    $"{latestBalances.Count}/{accounts.Count} open accounts have recorded balances",
                    latestBalanceDate.HasValue ? $"Latest recorded balance: {latestBalanceDate.Value:MMM d, yyyy}" : "No recorded balance dates",
                    $"{holdingsPricedAccounts} account(s) use fully priced holdings; freshness uses the oldest price date",
                    newestCurrentEvidenceDate.HasValue ? $"Oldest current balance evidence: {newestCurrentEvidenceDate.Value:MMM d, yyyy}" : "No dated balance evidence",
                    latestCarryForwardDate.HasValue ? $"Latest automatic carry-forward: {latestCarryForwardDate.Value:MMM d, yyyy} (not a new observation)" : "No automatic carry-forward rows",
                    hasLiquid ? "Liquid account present" : "No liquid account yet",
                    hasRetirement ? "Retirement account present" : "No retirement account yet",
                    hasCreditOrLoan ? "Debt accounts present" : "No credit or loan accounts tracked"),
                Improvements = ImprovementItems(
                    missingBalanceAccounts > 0, $"Add recorded balances or complete dated holdings prices for {missingBalanceAccounts} open account(s); automatic carry-forwards do not count as new observations.",
                    staleAccounts > 0, $"Refresh balances or holdings prices for {staleAccounts} open account(s) whose evidence is more than 45 days old. Recorded balances can be updated in Monthly Close.",
                    !hasLiquid, "Add at least one checking, savings, or cash account.",
                    !hasRetirement, "Add retirement accounts if you want retirement-readiness context.")
            };
        }
    }
}
