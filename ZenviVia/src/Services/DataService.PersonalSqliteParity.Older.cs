/*
 * Builds a household readiness report and canonicalizes personal SQLite snapshots so that two
 * snapshots can be compared field by field. NormalizeForPersonalSqliteParity copies every row into
 * a fresh object. It replaces null strings with empty ones, rounds money, canonicalizes decimals
 * and dates, and sorts each collection by stable keys so row order and formatting noise drop out.
 * GetHouseholdReadiness loads accounts, balances, transactions, transfers, retirement inputs,
 * goals, business data and snapshots one source at a time. It turns each into a readiness area,
 * then derives the question list and a single suggested next step from those areas.
 */
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using ClosedXML.Excel;
using Markdig;
using UglyToad.PdfPig;
using PdfPigLetter = UglyToad.PdfPig.Content.Letter;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Money fields go through RoundMoney, while quantities, prices, APR and share counts go
    /// through CanonicalDecimal, so equal values with different scale compare equal. Child
    /// collections (Holding.Lots, EquityGrant.Vests) are reset to empty lists because lots and
    /// vests are compared through their own flat lists. Otherwise each row would be checked twice.
    /// Rows whose key is blank (override PayeeContains, price Symbol, retirement input Key) are
    /// dropped, and those three lists are sorted case-insensitively. Symbols and tickers are
    /// upper-cased, so "aapl" and "AAPL" line up.
    /// </summary>
    private static PersonalSqliteSnapshot NormalizeForPersonalSqliteParity(PersonalSqliteSnapshot snapshot) => new(
        snapshot.Accounts
            .Select(a => new Account
            {
                AccountId = a.AccountId,
                AccountName = CleanParityString(a.AccountName),
                Institution = a.Institution ?? "",
                AccountType = a.AccountType ?? "",
                AccountSubtype = a.AccountSubtype ?? "",
                Owner = a.Owner ?? "",
                Last4 = a.Last4 ?? "",
                Apy = a.Apy ?? "",
                OpenedDate = NormalizeDateOnly(a.OpenedDate),
                Notes = a.Notes ?? "",
                Closed = a.Closed,
                LinkedPartnerId = a.LinkedPartnerId
            })
            .OrderBy(a => a.AccountId)
            .ToList(),
        snapshot.AccountBalances
            .Select(b => new AccountBalance
            {
                BalanceId = b.BalanceId,
                AccountId = b.AccountId,
                AsOfDate = NormalizeDateOnly(b.AsOfDate),
                Balance = RoundMoney(b.Balance),
                VestedBalance = b.VestedBalance is null ? null : RoundMoney(b.VestedBalance.Value),
                LoanOutstanding = b.LoanOutstanding is null ? null : RoundMoney(b.LoanOutstanding.Value),
                Source = b.Source ?? "",
                Notes = b.Notes ?? ""
            })
            .OrderBy(b => b.BalanceId)
            .ThenBy(b => b.AccountId)
            .ThenBy(b => b.AsOfDate)
            .ToList(),
        snapshot.Categories
            .Select(c => new Category
            {
                CategoryId = c.CategoryId,
                Name = CleanParityString(c.Name),
                ParentCategoryId = c.ParentCategoryId,
                IsIncome = c.IsIncome,
                Color = c.Color ?? "",
                Icon = c.Icon ?? "",
                Notes = c.Notes ?? ""
            })
            .OrderBy(c => c.CategoryId)
            .ToList(),
        snapshot.Transactions
            .Select(t => new LedgerTransaction
            {
                TransactionId = t.TransactionId,
                Date = NormalizeDateOnly(t.Date),
                AccountId = t.AccountId,
                AccountName = t.AccountName ?? "",
                Amount = RoundMoney(t.Amount),
                Description = t.Description ?? "",
                Payee = t.Payee ?? "",
                CategoryId = t.CategoryId,
                Subcategory = t.Subcategory ?? "",
                Tags = t.Tags ?? "",
                TransferGroupId = t.TransferGroupId ?? "",
                Source = t.Source ?? "",
                Notes = t.Notes ?? "",
                ExcludedFromBudget = t.ExcludedFromBudget,
                CategorySource = t.CategorySource ?? ""
            })
            .OrderBy(t => t.TransactionId)
            .ToList(),
        snapshot.TransactionSplits
            .Select(s => new TransactionSplit
            {
                SplitId = s.SplitId,
                TransactionId = s.TransactionId,
                CategoryId = s.CategoryId,
                Amount = RoundMoney(s.Amount),
                Notes = s.Notes ?? "",
                CreatedAt = NormalizeDateOnly(s.CreatedAt)
            })
            .OrderBy(s => s.TransactionId)
            .ThenBy(s => s.SplitId)
            .ToList(),
        snapshot.TransactionOverrides
            .Where(o => !string.IsNullOrWhiteSpace(o.PayeeContains))
            .Select(o => new TransactionOverride
            {
                PayeeContains = CleanParityString(o.PayeeContains),
                OverrideUsage = o.OverrideUsage ?? "",
                Notes = o.Notes ?? ""
            })
            .OrderBy(o => o.PayeeContains, StringComparer.OrdinalIgnoreCase)
            .ToList(),
        snapshot.Loans
            .Select(l => new Loan
            {
                AccountId = l.AccountId,
                LoanType = l.LoanType ?? "",
                OriginalPrincipal = RoundMoney(l.OriginalPrincipal),
                Apr = CanonicalDecimal(l.Apr),
                OriginationDate = NormalizeDateOnly(l.OriginationDate),
                MaturityDate = NormalizeDateOnly(l.MaturityDate),
                MonthlyPayment = RoundMoney(l.MonthlyPayment),
                EscrowMonthly = l.EscrowMonthly is null ? null : RoundMoney(l.EscrowMonthly.Value),
                NextPaymentDate = NormalizeDateOnly(l.NextPaymentDate),
                Collateral = l.Collateral ?? "",
                Notes = l.Notes ?? ""
            })
            .OrderBy(l => l.AccountId)
            .ToList(),
        snapshot.Holdings
            .Select(h => new Holding
            {
                HoldingId = h.HoldingId,
                AccountId = h.AccountId,
                Symbol = CleanParityString(h.Symbol).ToUpperInvariant(),
                Name = h.Name ?? "",
                Quantity = CanonicalDecimal(h.Quantity),
                CostBasisTotal = RoundMoney(h.CostBasisTotal),
                AsOfDate = NormalizeDateOnly(h.AsOfDate),
                Notes = h.Notes ?? "",
                AssetClass = h.AssetClass ?? "",
                Lots = new List<HoldingLot>()
            })
            .OrderBy(h => h.HoldingId)
            .ToList(),
        snapshot.HoldingLots
            .Select(l => new HoldingLot
            {
                LotId = l.LotId,
                HoldingId = l.HoldingId,
                Quantity = CanonicalDecimal(l.Quantity),
                CostBasisTotal = RoundMoney(l.CostBasisTotal),
                PurchaseDate = NormalizeDateOnly(l.PurchaseDate),
                Notes = l.Notes ?? ""
            })
            .OrderBy(l => l.HoldingId)
            .ThenBy(l => l.LotId)
            .ToList(),
        snapshot.Prices
            .Where(p => !string.IsNullOrWhiteSpace(p.Symbol))
            .Select(p => new SecurityPrice
            {
                Symbol = CleanParityString(p.Symbol).ToUpperInvariant(),
                Price = CanonicalDecimal(p.Price),
                LastUpdated = NormalizeInstant(p.LastUpdated),
                Source = p.Source ?? ""
            })
            .OrderBy(p => p.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList(),
        snapshot.RetirementInputs
            .Where(r => !string.IsNullOrWhiteSpace(r.Key))
            .Select(r => new PersonalKeyValueRow(CleanParityString(r.Key), r.Value ?? "", r.Notes ?? ""))
            .OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
            .ToList(),
        snapshot.EquityGrants
            .Select(g => new EquityGrant
            {
                GrantId = g.GrantId,
                AccountId = g.AccountId,
                Ticker = CleanParityString(g.Ticker).ToUpperInvariant(),
                GrantType = g.GrantType,
                GrantDate = NormalizeDateOnly(g.GrantDate),
                TotalShares = CanonicalDecimal(g.TotalShares),
                StrikePrice = g.StrikePrice is null ? null : CanonicalDecimal(g.StrikePrice.Value),
                FmvAtGrant = g.FmvAtGrant is null ? null : CanonicalDecimal(g.FmvAtGrant.Value),
                Employer = g.Employer ?? "",
                AwardCode = g.AwardCode ?? "",
                Notes = g.Notes ?? "",
                Vests = new List<EquityVest>()
            })
            .OrderBy(g => g.GrantId)
            .ToList(),
        snapshot.EquityVests
            .Select(v => new EquityVest
            {
                VestId = v.VestId,
                GrantId = v.GrantId,
                VestDate = NormalizeDateOnly(v.VestDate),
                Shares = CanonicalDecimal(v.Shares),
                FmvAtVest = v.FmvAtVest is null ? null : CanonicalDecimal(v.FmvAtVest.Value),
                SharesWithheld = CanonicalDecimal(v.SharesWithheld),
                Notes = v.Notes ?? ""
            })
            .OrderBy(v => v.GrantId)
            .ThenBy(v => v.VestDate)
            .ThenBy(v => v.VestId)
            .ToList(),
        snapshot.EquitySales
            .Select(s => new EquitySale
            {
                SaleId = s.SaleId,
                GrantId = s.GrantId,
                Ticker = CleanParityString(s.Ticker).ToUpperInvariant(),
                SaleDate = NormalizeDateOnly(s.SaleDate),
                Shares = CanonicalDecimal(s.Shares),
                PricePerShare = CanonicalDecimal(s.PricePerShare),
                Notes = s.Notes ?? ""
            })
            .OrderBy(s => s.SaleId)
            .ToList());

    public HouseholdReadinessReport GetHouseholdReadiness(DateTime? asOf = null)
    {
        // Only the date part is kept, so every "recent" window below counts whole days from
        // midnight of the reference day.
        var today = (asOf ?? DateTime.Today).Date;
        var report = new HouseholdReadinessReport { AsOf = today };
        // Returns early with only AsOf set: no areas, an empty question list and no next step.
        if (IsRequestScopedToPartner) return report;

        // Each source is loaded through SafeList or Safe, and Safe is given an explicit fallback
        // value. This lets one source yield an empty or default value while the later areas are
        // still built.
        var partners = SafeList(() => LoadPartners("partners.csv"));
        // Closed accounts are left out of every account-type check and of the account count passed
        // to ReportsArea.
        var accounts = SafeList(LoadAccounts).Where(a => !a.Closed).ToList();
        // Balances with a default (MinValue) date are removed so that they cannot become the
        // latest balance date.
        var balances = SafeList(LoadAccountBalances).Where(b => b.AsOfDate > DateTime.MinValue).ToList();
        // Null when no dated balance exists, which forces recentBalances to false.
        var latestBalanceDate = balances.Count > 0 ? balances.Max(b => b.AsOfDate.Date) : (DateTime?)null;
        // The 45-day window is inclusive. If today is day D, a latest balance on D-45 counts as
        // recent, but one on D-46 does not.
        var recentBalances = latestBalanceDate.HasValue && latestBalanceDate.Value >= today.AddDays(-45);
        // These three flags are computed once and shared: hasRetirement feeds both NetWorthArea
        // and RetirementArea.
        var hasLiquid = accounts.Any(a => IsAccountType(a, "Liquid", "Bank"));
        var hasRetirement = accounts.Any(a => IsAccountType(a, "Retirement"));
        var hasLiabilities = accounts.Any(a => IsAccountType(a, "Credit Card", "Loan"));

        // The fallback reports four required setup steps, so HouseholdBasics still has a total to
        // measure against.
        var setup = Safe(() => GetSetupCompletion(), new SetupCompletionStatus { RequiredTotal = 4 });
        AddArea(report, HouseholdBasics(setup, partners.Count));
        // Areas are appended in call order, and that order is kept in report.Questions.
        AddArea(report, NetWorthArea(accounts, balances, latestBalanceDate, recentBalances, hasLiquid, hasRetirement, hasLiabilities));

        // Undated transactions and those whose Exclusion is "yes" (any letter case) are removed.
        // The filtered count is also what ReportsArea receives later.
        var transactions = SafeList(LoadTransactions)
            .Where(t => t.Date > DateTime.MinValue && !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase))
            .ToList();
        AddArea(report, TransactionsArea(transactions, today));

        // Cash flow and subscriptions are both given empty summary objects as fallbacks and are
        // combined into a single area.
        var cashFlow = Safe(() => GetCashFlowSummary(), new CashFlowSummary());
        var subscriptions = Safe(() => GetSubscriptionSummary(), new SubscriptionSummary());
        AddArea(report, CashFlowArea(cashFlow, subscriptions));

        var transfers = SafeList(() => LoadBalanceTransfers("balance-transfers.csv", true, null));
        // Counts credit-card tracker rows that still carry a positive current balance and a
        // parseable "BT Promo Ends" date. A row missing either column is not counted, because
        // GetValueOrDefault yields null for an absent key.
        var ccPool = Safe(() => ReadCsv("credit-card-tracker.csv"), new List<Dictionary<string, string>>())
            .Count(c => ParseMoney(c.GetValueOrDefault("Current Balance")) > 0m && ParseDate(c.GetValueOrDefault("BT Promo Ends")).HasValue);
        // Both the loaded transfer list and the tracker count go into the same area.
        AddArea(report, BalanceTransferArea(transfers, ccPool));

        // The fallback is a default RetirementInputs instance, and RetirementArea also receives
        // hasRetirement, so the area sees whether a retirement account exists even when the inputs
        // are default.
        var retirement = Safe(() => LoadRetirementInputs(), new ZenviVia.FinanceCore.RetirementInputs());
        AddArea(report, RetirementArea(retirement, hasRetirement));

        // Archived goals are excluded here, while goal progress is computed separately for the
        // same reference day.
        var goals = SafeList(LoadGoals).Where(g => !g.Archived).ToList();
        var goalProgress = SafeList(() => ComputeGoalProgresses(false, today, null));
        AddArea(report, GoalsArea(goals, goalProgress));

        var business = Safe(() => GetBusinessSummary(), new BusinessSummary());
        // A default BusinessSummary stands in when the business data cannot be read.
        AddArea(report, BusinessArea(business));

        var snapshots = SafeList(ReadSnapshots);
        // Receives the open-account count and the filtered transaction count rather than the raw
        // totals.
        AddArea(report, ReportsArea(snapshots, accounts.Count, transactions.Count));

        // Questions mirror Areas one for one, copying the question, status, answer and link of
        // each area.
        report.Questions = report.Areas.Select(a => new ReadinessQuestion { Question = a.Question, Status = a.Status, Answer = a.Answer, Href = a.Href }).ToList();
        // Only areas that need data or need attention are candidates. NeedsData ranks before
        // NeedsAttention, and within each status the lower Priority wins. For example, area A with
        // NeedsAttention and priority 1 and area B with NeedsData and priority 5 give B as the
        // next step. If no area has either status, NextStep is null.
        report.NextStep = report.Areas
            .Where(a => a.Status is ReadinessStatus.NeedsData or ReadinessStatus.NeedsAttention)
            .OrderBy(a => a.Status == ReadinessStatus.NeedsData ? 0 : 1)
            .ThenBy(a => a.Priority)
            .FirstOrDefault();
        return report;
    }
}
