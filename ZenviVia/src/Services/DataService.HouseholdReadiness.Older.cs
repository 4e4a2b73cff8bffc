/*
 * Builds two kinds of household report from the app's locally stored data. One is an audit of
 * fragile user flows. The others are per-topic readiness areas, each graded by status.
 * GetExperienceFragilityAudit loads setup status, accounts, transactions, recurring rows, action
 * items and the imports and backups folders under DataFolder, then turns each unhealthy condition
 * into at most one risk. Each ReadinessArea builder is a static function of data it is handed,
 * with no loading of its own. It picks a status from a small decision chain and fills matching
 * answer, summary, evidence and improvement text. AddRisk, AddArea and Items are shared helpers
 * that collect results and drop blank entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Produces the fragility audit as of asOf, or today when null. Only the date part is kept,
        /// so every age comparison below is in whole days.
        /// </summary>
        public ExperienceFragilityReport GetExperienceFragilityAudit(DateTime? asOf = null)
        {
            var today = (asOf ?? DateTime.Today).Date;
            var report = new ExperienceFragilityReport { AsOf = today };
            // A partner-scoped request gets back an empty report that carries only AsOf. No data
            // is read in that case.
            if (IsRequestScopedToPartner) return report;

            // The setup status is read through Safe, which is handed a fallback status with
            // RequiredTotal 4. The lists below go through SafeList or are handed an empty
            // fallback.
            var setup = Safe(() => GetSetupCompletion(), new SetupCompletionStatus { RequiredTotal = 4 });
            var accounts = SafeList(() => LoadAccounts()).Where(a => !a.Closed).ToList();
            // Rows with an unset date (DateTime.MinValue) are dropped. So are rows whose Exclusion
            // is "yes" in any letter case. Both filters keep placeholder or deliberately excluded
            // rows out of the freshness check.
            var transactions = SafeList(() => LoadTransactions()).Where(t => t.Date > DateTime.MinValue && !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase)).ToList();
            var recurring = Safe(() => ReadCsv("recurring.csv"), new List<Dictionary<string, string>>());
            var actions = SafeList(() => LoadActionItems());
            // Status and Severity are compared case-sensitively. Urgent items are a subset of open
            // items, so urgentActionCount never exceeds openActionCount.
            var openActionCount = actions.Count(i => i.Status == "open");
            var urgentActionCount = actions.Count(i => i.Status == "open" && i.Severity == "urgent");
            var importsFolder = Path.Combine(DataFolder, "imports");
            // Counts every file at any depth under imports. A missing folder counts as zero rather
            // than throwing. The count only decides how the no-transactions risk is worded and
            // graded.
            var stagedCount = Directory.Exists(importsFolder) ? Directory.GetFiles(importsFolder, "*.*", SearchOption.AllDirectories).Length : 0;
            // This is null when there are no transactions. That keeps staleTransactions false, so
            // the freshness risk and the missing-history risk can never both fire.
            var latestTxDate = transactions.Count == 0 ? null as DateTime? : transactions.Max(t => t.Date.Date);
            // Only nags once the newest data is more than ~six weeks old.
            var staleTransactions = latestTxDate.HasValue && latestTxDate.Value < today.AddDays(-45);
            var backupFolder = Path.Combine(DataFolder, "backups");
            // Only .zip files directly in the backups folder count. Subfolders are not searched.
            var backups = Directory.Exists(backupFolder) ? Directory.GetFiles(backupFolder, "*.zip") : Array.Empty<string>();
            // Age is taken from each file's last write time, not from its name.
            var latestBackup = backups.Length == 0 ? null as DateTime? : backups.Max(File.GetLastWriteTime);
            // Strictly older than 30 days is stale. A backup written exactly 30 days before today
            // is still current, and one written 31 days before is stale.
            var staleBackup = latestBackup.HasValue && latestBackup.Value.Date < today.AddDays(-30);

            // Each AddRisk call passes null when its flow is healthy, so only real problems enter
            // the list. Setup with zero required steps done is Critical; partial progress is High.
            AddRisk(report, setup.IsComplete ? null : new ExperienceFragilityRisk
            {
                Flow = "Onboarding and first setup",
                Severity = setup.RequiredDone == 0 ? FragilitySeverity.Critical : FragilitySeverity.High,
                Risk = "Pages can open before the essential household, account, and retirement context exists.",
                WhyItMatters = "Until the basics are in, dashboards read as zeros instead of answers.",
                TestQuestion = "Is the next setup step obvious the moment Setup opens?",
                SuggestedFix = setup.NextStepLabel ?? "Finish the required setup checklist.",
                Href = setup.NextStepLink ?? "/Setup",
                ActionLabel = "Continue setup"
            });
            // Closed accounts were filtered out above, so a household with only closed accounts
            // still raises this risk.
            AddRisk(report, accounts.Count > 0 ? null : new ExperienceFragilityRisk
            {
                Flow = "Main dashboard",
                Severity = FragilitySeverity.High,
                Risk = "The overview has no account foundation, so net worth, reserves, and debt context can read as empty or misleading.",
                WhyItMatters = "'No data yet' and '$0' are different stories — one recorded balance separates them.",
                TestQuestion = "Does the Overview say what is missing before it shows confidence-heavy numbers?",
                SuggestedFix = "Add at least one account and current balance.",
                Href = "/Accounts",
                ActionLabel = "Add accounts"
            });
            // This is a nested conditional. With transactions present, it yields the freshness
            // risk when they are stale and null when they are fresh. With no transactions, it
            // yields the import risk. That risk is Critical when files are already staged in
            // imports (imported but not yet mapped) and High otherwise.
            AddRisk(report, transactions.Count > 0 ? staleTransactions ? new ExperienceFragilityRisk
            {
                Flow = "Returning-user freshness",
                Severity = FragilitySeverity.Medium,
                Risk = $"The newest transaction is from {latestTxDate:MMM d, yyyy}, so spending and alert reads may feel stale.",
                WhyItMatters = "Reads built on old data look current without being current — the freshness stamp keeps them honest.",
                TestQuestion = "Do the dashboards name how old the newest transaction is?",
                SuggestedFix = "Import a fresh bank or budgeting-app export.",
                Href = "/Import",
                ActionLabel = "Refresh imports"
            } : null : new ExperienceFragilityRisk
            {
                Flow = "Import, spending, and cash flow",
                Severity = stagedCount > 0 ? FragilitySeverity.Critical : FragilitySeverity.High,
                Risk = stagedCount > 0 ? "Files exist in imports/, but no transaction history has landed yet." : "Spending, cash-flow actuals, alerts, and reports cannot explain behavior until transaction history exists.",
                WhyItMatters = "Files that never became transactions leave the spending story blank — the mapping step finishes the job.",
                TestQuestion = stagedCount > 0 ? "Does /Import show which staged file is waiting and what its next step is?" : "Is the easiest import route — a bank CSV, a PDF, or a prior app's export — one click from here?",
                SuggestedFix = stagedCount > 0 ? "Review the staged/imported files and complete the mapping." : "Import at least one recent month of transactions.",
                Href = "/Import",
                ActionLabel = "Open Import"
            });
            // Any row in recurring.csv counts as a plan. The file's contents are not checked
            // beyond the row count.
            AddRisk(report, recurring.Count > 0 ? null : new ExperienceFragilityRisk
            {
                Flow = "Budgeting and cash-flow plan",
                Severity = FragilitySeverity.Medium,
                Risk = "The Plan tab has no recurring income, bill, subscription, or debt-service rows.",
                WhyItMatters = "Plan vs Actual only earns confidence when the planned side is explicit enough to compare against reality.",
                TestQuestion = "Can the first cash-flow plan be built right on the page, without hand-editing files?",
                SuggestedFix = "Add recurring income and committed monthly outflows.",
                Href = "/CashFlow",
                ActionLabel = "Review cash flow"
            });
            // When urgent items exist, the risk is Critical and its text shows only the urgent
            // count. For example, 3 open items of which 1 is urgent produce "1 urgent queue
            // item(s) are open." Otherwise it is High and shows the open count.
            AddRisk(report, openActionCount <= 0 ? null : new ExperienceFragilityRisk
            {
                Flow = "Alerts and notifications",
                Severity = urgentActionCount > 0 ? FragilitySeverity.Critical : FragilitySeverity.High,
                Risk = urgentActionCount > 0 ? $"{urgentActionCount} urgent queue item(s) are open." : $"{openActionCount} queue item(s) are open.",
                WhyItMatters = "Every open item should say why it fired and what clears it — otherwise the queue turns into noise.",
                TestQuestion = "Does each open item say why it fired, where it came from, and what will clear it?",
                SuggestedFix = "Review, snooze, or resolve the open Action Queue items.",
                Href = "/Actions",
                ActionLabel = "Open Action Queue"
            });
            // Fires when there is no backup or the newest is stale. A missing backup is Critical;
            // a stale one is High and names the newest backup's date.
            AddRisk(report, backups.Length > 0 && !staleBackup ? null : new ExperienceFragilityRisk
            {
                Flow = "Settings, profile, and recovery",
                Severity = backups.Length == 0 ? FragilitySeverity.Critical : FragilitySeverity.High,
                Risk = backups.Length == 0 ? "No local backup zip exists yet." : $"The last backup is from {latestBackup:MMM d, yyyy}.",
                WhyItMatters = "Local-first means the safety net is yours too — a current zip makes any risky edit reversible.",
                TestQuestion = "Is there a current backup before the next import, demo load, restore, or big edit?",
                SuggestedFix = backups.Length == 0 ? "Create the first backup." : "Create a fresh backup.",
                Href = "/Backup",
                ActionLabel = "Open Backups"
            });
            // Raised whenever the in-app encryption flag is off, regardless of any disk-level
            // encryption.
            AddRisk(report, EncryptionEnabled ? null : new ExperienceFragilityRisk
            {
                Flow = "Security and perceived safety",
                Severity = FragilitySeverity.Medium,
                Risk = "In-app data encryption is off.",
                WhyItMatters = "There are two layers here: whole-disk encryption (when your computer has it turned on) protects everything on the machine; the optional in-app toggle encrypts BrimeMex's files on top of it.",
                TestQuestion = "Is it clear what disk encryption covers when it's on, versus what the in-app toggle adds?",
                SuggestedFix = "Review Data Security and decide whether to enable in-app encryption.",
                Href = "/DataSecurity",
                ActionLabel = "Review security"
            });

            // Sorts by SeverityRank in ascending order, then by Flow alphabetically, ignoring
            // case. The output order therefore does not depend on the order of the AddRisk calls
            // above.
            report.Risks = report.Risks.OrderBy(r => r.SeverityRank).ThenBy(r => r.Flow, StringComparer.OrdinalIgnoreCase).ToList();
            return report;
        }

        /// <summary>
        /// Grades setup: complete is Strong, at least one required step done is Partial, none is
        /// Blocked. For example, 2 of 4 required steps gives Partial with the summary "2 of 4
        /// required setup steps are complete."
        /// </summary>
        private static ReadinessArea HouseholdBasics(SetupCompletionStatus setup, int partnerCount)
        {
            var status = setup.IsComplete ? ReadinessStatus.Strong : setup.RequiredDone > 0 ? ReadinessStatus.Partial : ReadinessStatus.Blocked;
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
                Improvements = setup.IsComplete ? Items("Keep Setup current when household members, accounts, or retirement assumptions change.") : Items(setup.NextStepLabel ?? "Finish the required setup checklist.")
            };
        }

        /// <summary>
        /// The baseline needs at least one account and at least one balance row. Strong also needs
        /// a liquid account and a recent balance. A baseline missing either of those is Partial,
        /// and no baseline is Blocked.
        /// </summary>
        private static ReadinessArea NetWorthArea(List<Account> accounts, List<AccountBalance> balances, DateTime? latestBalanceDate, bool recentBalance, bool hasLiquid, bool hasRetirement, bool hasCreditOrLoan)
        {
            var hasBaseline = accounts.Count > 0 && balances.Count > 0;
            var status = hasBaseline && hasLiquid && recentBalance ? ReadinessStatus.Strong : hasBaseline ? ReadinessStatus.Partial : ReadinessStatus.Blocked;
            return new ReadinessArea
            {
                Key = "net-worth",
                Name = "Net worth",
                Question = "Can BrimeMex show my current financial picture?",
                Status = status,
                Answer = status == ReadinessStatus.Strong ? "Yes. Current accounts and recent balances are present." : hasBaseline ? "Partly. Accounts exist, but coverage or freshness is incomplete." : "Not yet. Add accounts and balances first.",
                Summary = latestBalanceDate is DateTime latest ? $"{accounts.Count} open account(s); latest balance {latest:MMM d, yyyy}." : $"{accounts.Count} open account(s); no balance snapshots yet.",
                Href = "/Accounts",
                ActionLabel = hasBaseline ? "Review accounts" : "Add accounts",
                Priority = 20,
                Evidence = Items(
                    $"{accounts.Count} open account(s)",
                    balances.Count > 0 ? $"{balances.Count} balance row(s)" : "No balance rows",
                    hasLiquid ? "Liquid account present" : "No liquid account yet",
                    hasRetirement ? "Retirement account present" : "No retirement account yet",
                    hasCreditOrLoan ? "Debt accounts present" : "No credit or loan accounts tracked"),
                Improvements = ImprovementItems(
                    !hasBaseline, "Add balances for your active accounts.",
                    !recentBalance && latestBalanceDate is not null, "Run Monthly Close or refresh balances so the picture is current.",
                    !hasLiquid, "Add at least one checking, savings, or cash account.",
                    !hasRetirement, "Add retirement accounts if you want retirement-readiness context.")
            };
        }

        /// <summary>
        /// Strong needs at least 25 rows spread over at least 2 calendar months, with the newest
        /// within 45 days. Thirty rows that all fall in one month are only Partial.
        /// </summary>
        private static ReadinessArea TransactionsArea(List<Transaction> transactions, DateTime today)
        {
            // Each date is bucketed to the first of its month, so two dates in the same month
            // count once.
            var months = transactions.Select(t => new DateTime(t.Date.Year, t.Date.Month, 1)).Distinct().Count();
            var latest = transactions.Count == 0 ? null as DateTime? : transactions.Max(t => t.Date.Date);
            // This uses >=, so data exactly 45 days old still counts as recent. That mirrors the
            // audit's strict < test, where only data older than 45 days is stale.
            var recent = latest.HasValue && latest.Value >= today.AddDays(-45);
            var status = transactions.Count >= 25 && months >= 2 && recent ? ReadinessStatus.Strong : transactions.Count > 0 ? ReadinessStatus.Partial : ReadinessStatus.Blocked;
            return new ReadinessArea
            {
                Key = "transactions",
                Name = "Transactions and spending",
                Question = "Can BrimeMex explain where money is going?",
                Status = status,
                Answer = status == ReadinessStatus.Strong ? "Yes. There is enough recent transaction history for spending and recurring patterns." : transactions.Count > 0 ? "Partly. Some history is present, but trend confidence is still limited." : "Not yet. Import transaction history to unlock spending, cash-flow, and pattern reads.",
                Summary = transactions.Count > 0 ? $"{transactions.Count} transaction row(s) across {months} month(s); latest {latest:MMM d, yyyy}." : "No transactions imported yet.",
                Href = "/Import",
                ActionLabel = transactions.Count > 0 ? "Import more history" : "Import transactions",
                Priority = 30,
                Evidence = Items($"{transactions.Count} transaction row(s)", $"{months} month(s) represented", latest is not null ? $"Latest transaction {latest:MMM d, yyyy}" : "No latest transaction date"),
                Improvements = ImprovementItems(
                    transactions.Count == 0, "Import at least one month of transactions.",
                    transactions.Count > 0 && months < 2, "Import a second month so recurring and trend reads have shape.",
                    transactions.Count > 0 && !recent, "Import a recent export so the read reflects current behavior.")
            };
        }

        /// <summary>
        /// Cash flow counts as present with any rows or with positive monthly income or expenses.
        /// Subscriptions count with any active or detected entries. Both present is Strong, one is
        /// Partial, neither is Blocked.
        /// </summary>
        private static ReadinessArea CashFlowArea(CashFlowSummary cashFlow, SubscriptionSummary subscriptions)
        {
            var hasCashFlow = cashFlow.Rows.Count > 0 || cashFlow.MonthlyIncome > 0 || cashFlow.MonthlyTotalExpenses > 0;
            var hasSubscriptions = subscriptions.Active.Count > 0 || subscriptions.Detected.Count > 0;
            var status = hasCashFlow && hasSubscriptions ? ReadinessStatus.Strong : hasCashFlow || hasSubscriptions ? ReadinessStatus.Partial : ReadinessStatus.Blocked;
            return new ReadinessArea
            {
                Key = "cash-flow",
                Name = "Cash flow and subscriptions",
                Question = "Can BrimeMex show what is already committed each month?",
                Status = status,
                Answer = status switch { ReadinessStatus.Strong => "Yes. Cash-flow rows and subscription signals are present.", ReadinessStatus.Partial => "Partly. One side of the monthly picture is started.", _ => "Not yet. Add recurring cash flow or import transactions to detect it." },
                Summary = hasCashFlow ? $"Monthly net currently reads {cashFlow.MonthlyNet:C0}; {subscriptions.Active.Count} active subscription(s)." : $"{subscriptions.Active.Count} active subscription(s); no cash-flow rollup yet.",
                Href = hasCashFlow ? "/CashFlow" : "/Subscriptions",
                ActionLabel = hasCashFlow ? "Review cash flow" : "Track recurring items",
                Priority = 40,
                Evidence = Items(hasCashFlow ? "Cash-flow rows present" : "No cash-flow rows yet", $"{subscriptions.Active.Count} active subscription(s)", $"{subscriptions.Detected.Count} detected recurring pattern(s)"),
                Improvements = ImprovementItems(
                    !hasCashFlow, "Add recurring income and bills, or import transactions so patterns can be detected.",
                    !hasSubscriptions, "Track subscriptions and promos that can roll over.")
            };
        }

        /// <summary>
        /// An active transfer is "good" when it has a set promo end date, a positive amount and a
        /// positive current balance. No active transfers and no promo cards is Optional. All active
        /// transfers good is Strong. For example, 3 active transfers with 2 good is Partial.
        /// </summary>
        private static ReadinessArea BalanceTransferArea(List<BalanceTransfer> bts, int promoCards)
        {
            var active = bts.Where(b => b.IsActive).ToList();
            var good = active.Count(b => b.PromoEndDate > DateTime.MinValue && b.Amount > 0 && b.CurrentBalance > 0);
            var status = active.Count == 0 && promoCards == 0 ? ReadinessStatus.Optional : active.Count > 0 && good == active.Count ? ReadinessStatus.Strong : active.Count > 0 || promoCards > 0 ? ReadinessStatus.Partial : ReadinessStatus.Blocked;
            return new ReadinessArea
            {
                Key = "balance-transfers",
                Name = "Balance transfers",
                Question = "Can BrimeMex warn me before a 0% promo turns expensive?",
                Status = status,
                Answer = status == ReadinessStatus.Optional ? "No active BTs are tracked, which is fine if you do not use them." : status == ReadinessStatus.Strong ? "Yes. Active BTs have enough payoff and deadline data." : "Partly. A BT or promo signal exists, but some payoff details are missing.",
                Summary = active.Count > 0 ? $"{active.Count} active BT(s); earliest promo end {active.Min(b => b.PromoEndDate):MMM d, yyyy}." : promoCards > 0 ? $"{promoCards} card promo signal(s) found; promote them to BT rows for full tracking." : "No active balance transfers.",
                Href = "/BalanceTransfers",
                ActionLabel = active.Count > 0 || promoCards > 0 ? "Review BTs" : "Add a BT if needed",
                Priority = 50,
                Evidence = Items($"{active.Count} active BT row(s)", $"{promoCards} card promo signal(s)", active.Count > 0 ? $"{good}/{active.Count} active BTs have amount, balance, and promo end" : "No active BT payoff schedule needed"),
                Improvements = ImprovementItems(
                    active.Count == 0 && promoCards > 0, "Open Balance Transfers and promote promo-card signals into explicit BT records.",
                    active.Count > 0 && good < active.Count, "Fill in amount, current balance, transfer date, fee, and promo end for each active BT.")
            };
        }

        /// <summary>
        /// Birth dates are complete with the primary date alone for a single household, and
        /// otherwise also need the spouse's date. Strong needs all four inputs. Spending plus a
        /// retirement base is Partial. Anything else is Blocked, even when birth dates and Social
        /// Security are filled in.
        /// </summary>
        private static ReadinessArea RetirementArea(RetirementInputs inputs, bool hasRetirementAccount)
        {
            var hasSpending = inputs.AnnualSpendingToday > 0;
            var hasBirthDates = inputs.PrimaryBirthDate is not null && (inputs.IsSingle || inputs.SpouseBirthDate is not null);
            var hasSocialSecurity = inputs.PrimarySsMonthly > 0 || inputs.SpouseSsMonthly > 0;
            // An account of retirement type or a positive starting balance counts as a base, so
            // either source satisfies this.
            var hasRetirementBase = hasRetirementAccount || inputs.StartingBalance > 0;
            var status = hasSpending && hasBirthDates && hasSocialSecurity && hasRetirementBase ? ReadinessStatus.Strong : hasSpending && hasRetirementBase ? ReadinessStatus.Partial : ReadinessStatus.Blocked;
            return new ReadinessArea
            {
                Key = "retirement",
                Name = "Retirement planning",
                Question = "Can BrimeMex reason about retirement with useful context?",
                Status = status,
                Answer = status switch { ReadinessStatus.Strong => "Yes. The main retirement inputs are present.", ReadinessStatus.Partial => "Partly. The core is there, but confidence improves with dates and Social Security.", _ => "Not yet. Retirement needs spending and retirement-account context first." },
                Summary = hasSpending ? $"Annual spending target is {inputs.AnnualSpendingToday:C0}; retirement base is {(hasRetirementBase ? "present" : "missing")}." : "No annual retirement spending target yet.",
                Href = "/Retirement",
                ActionLabel = "Review retirement inputs",
                Priority = FireDrillStaleBalanceDays,
                Evidence = Items(hasSpending ? "Annual spending target set" : "No annual spending target", hasRetirementBase ? "Retirement balance source present" : "No retirement balance source", hasBirthDates ? "Birth date(s) set" : "Birth date(s) missing", hasSocialSecurity ? "Social Security estimate present" : "Social Security estimate missing"),
                Improvements = ImprovementItems(
                    !hasSpending, "Set annual retirement spending.",
                    !hasRetirementBase, "Add retirement balances or accounts.",
                    !hasBirthDates, "Add birth date(s) so RMD, Social Security, and timing logic use the right ages.",
                    !hasSocialSecurity, "Add Social Security estimates to sharpen retirement and Tax Valley reads.")
            };
        }

        /// <summary>
        /// A goal counts as complete with at least one linked account and a positive target. Strong
        /// also needs at least one computed progress row. For example, 3 complete goals with no
        /// progress rows are still Partial. No goals is Optional.
        /// </summary>
        private static ReadinessArea GoalsArea(List<Goal> goals, List<GoalProgress> progress)
        {
            var total = goals.Count;
            var complete = goals.Count(g => g.LinkedAccountIds.Count > 0 && g.TargetAmount > 0);
            var status = total == 0 ? ReadinessStatus.Optional : complete == total && progress.Count > 0 ? ReadinessStatus.Strong : ReadinessStatus.Partial;
            return new ReadinessArea
            {
                Key = "goals",
                Name = "Goals",
                Question = "Can BrimeMex tell whether goals are moving?",
                Status = status,
                Answer = status == ReadinessStatus.Optional ? "No active goals yet. That is optional until you want progress tracking." : status == ReadinessStatus.Strong ? "Yes. Goals have targets and linked accounts." : "Partly. Some goals need a target amount or linked account.",
                Summary = total == 0 ? "No active goals." : $"{total} active goal(s); {complete} linked to accounts and targets.",
                Href = "/Goals",
                ActionLabel = total == 0 ? "Add a goal" : "Review goals",
                Priority = 70,
                Evidence = Items($"{total} active goal(s)", $"{complete} goal(s) with linked accounts and target amounts", $"{progress.Count} progress row(s) computed"),
                Improvements = total == 0 ? Items("Add a goal when there is something specific you want to track.") : ImprovementItems(
                    complete < total, "Link each active goal to an account and target amount.")
            };
        }

        /// <summary>
        /// No accounts, monthly data or recurring rows means Optional. Accounts plus either monthly
        /// or recurring data is Strong. Any other mix is Partial, such as recurring rows without
        /// business accounts.
        /// </summary>
        private static ReadinessArea BusinessArea(BusinessSummary business)
        {
            var hasAccounts = business.Accounts.Count > 0;
            var hasMonthly = business.YtdMonths > 0;
            var hasRecurring = business.Recurring.Count > 0;
            var status = !hasAccounts && !hasMonthly && !hasRecurring ? ReadinessStatus.Optional : hasAccounts && (hasMonthly || hasRecurring) ? ReadinessStatus.Strong : ReadinessStatus.Partial;
            return new ReadinessArea
            {
                Key = "business",
                Name = "Business",
                Question = "Can BrimeMex help with a small-business monthly review?",
                Status = status,
                Answer = status == ReadinessStatus.Optional ? "No business data is tracked. That is fine for a personal-only household." : status == ReadinessStatus.Strong ? "Yes. Business accounts plus monthly or recurring data are present." : "Partly. Business tracking has started, but the monthly picture is thin.",
                Summary = hasAccounts ? $"{business.Accounts.Count} business account(s); {business.YtdMonths} YTD month(s); recurring net {business.RecurringNet:C0}/mo." : "No business account records.",
                Href = "/Business",
                ActionLabel = hasAccounts ? "Review business" : "Add business data if needed",
                Priority = 80,
                Evidence = Items($"{business.Accounts.Count} business account(s)", $"{business.YtdMonths} YTD business month(s)", $"{business.Recurring.Count} recurring business row(s)"),
                Improvements = status == ReadinessStatus.Optional ? Items("Skip this if the household does not use the business features.") : ImprovementItems(
                    !hasAccounts, "Add business accounts.",
                    !hasMonthly, "Import or enter business monthly activity.",
                    !hasRecurring, "Add recurring business revenue and expenses.")
            };
        }

        /// <summary>
        /// History months are the distinct calendar months among snapshots with a set date. Two or
        /// more months plus at least one transaction is Strong, even with no open accounts.
        /// Otherwise, any accounts or transactions give Partial.
        /// </summary>
        private static ReadinessArea ReportsArea(List<SnapshotRow> snapshots, int accountCount, int transactionCount)
        {
            var months = snapshots.Where(s => s.SnapshotDate > DateTime.MinValue).Select(s => new DateTime(s.SnapshotDate.Year, s.SnapshotDate.Month, 1)).Distinct().Count();
            var status = months >= 2 && transactionCount > 0 ? ReadinessStatus.Strong : accountCount > 0 || transactionCount > 0 ? ReadinessStatus.Partial : ReadinessStatus.Blocked;
            return new ReadinessArea
            {
                Key = "reports",
                Name = "Reports and history",
                Question = "Can BrimeMex produce useful reports instead of empty charts?",
                Status = status,
                Answer = status switch { ReadinessStatus.Strong => "Yes. Reports have balance history and transaction context.", ReadinessStatus.Partial => "Partly. Some reports work, but history is still thin.", _ => "Not yet. Reports need accounts, balances, and imported transactions." },
                Summary = $"{months} balance-history month(s); {transactionCount} transaction row(s).",
                Href = "/Reports",
                ActionLabel = status == ReadinessStatus.Strong ? "Open reports" : "Build report history",
                Priority = 90,
                Evidence = Items($"{months} balance-history month(s)", $"{transactionCount} transaction row(s)", $"{accountCount} open account(s)"),
                Improvements = ImprovementItems(
                    months < 2, "Run Monthly Close for at least two months so trend reports have a line.",
                    transactionCount == 0, "Import transactions to unlock spending and annual-summary reports.")
            };
        }

        /// <summary>
        /// Matches when either the type or the subtype equals any listed name, ignoring case. With
        /// no names given it returns false.
        /// </summary>
        private static bool IsAccountType(Account a, params string[] types)
        {
            return types.Any(t => a.AccountType.Equals(t, StringComparison.OrdinalIgnoreCase) || a.AccountSubtype.Equals(t, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Areas are appended in call order. Any ordering is up to the caller.
        /// </summary>
        private static void AddArea(HouseholdReadinessReport report, ReadinessArea area)
        {
            report.Areas.Add(area);
        }

        /// <summary>
        /// A null risk means the condition was healthy and is skipped. This is what lets each audit
        /// step pass null instead of branching.
        /// </summary>
        private static void AddRisk(ExperienceFragilityReport report, ExperienceFragilityRisk? risk)
        {
            if (risk is not null) report.Risks.Add(risk);
        }

        /// <summary>
        /// Drops null, empty and whitespace-only strings while keeping the original order. An
        /// evidence or improvement line that resolves to blank therefore never shows up as an empty
        /// bullet.
        /// </summary>
        private static List<string> Items(params string[] values) => values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
    }
}
