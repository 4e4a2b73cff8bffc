/*
 * Builds cash-basis business reports for a date period and renders each one as CSV text. Build
 * reads business ledger rows from the data service and turns every paid, non-draft invoice into
 * per-payment events, each split into subtotal and tax. The ledger rows feed profit and loss and
 * the expense report. The payment events feed sales tax, revenue by client and payments collected.
 * BuildCsv rebuilds the whole pack, maps a loose report name to a key through NormalizeReportKey,
 * and picks one CSV writer; each writer opens with the same three-line preamble. The only state
 * kept between calls is the two injected services.
 */
using System.Globalization;
using System.Text;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Business Reports: profit &amp; loss, sales tax, revenue by client, expenses and payments collected.
///
/// Accounting basis: CASH basis only. Business-account ledger rows use their transaction dates;
/// invoice reports recognize payments on the date each payment was received.
/// </summary>
public sealed class BusinessReportService
{
    /// <summary>
    /// Shared basis text. It is stored on every pack and written into the Basis row of every CSV
    /// preamble.
    /// </summary>
    private const string BasisStatement = "Cash basis: business-account ledger rows use transaction dates; invoice reports recognize payments on the date received. Official records stay unchanged.";
    private readonly DataService _data;
    private readonly InvoiceService _invoices;

    public BusinessReportService(DataService data, InvoiceService invoices)
    {
        _data = data;
        _invoices = invoices;
    }

    public BusinessReportPack BuildAnnual(int year)
        => Build(BusinessReportPeriod.ForYear(year));

    /// <summary>
    /// Payment events are computed once and shared by the sales tax, revenue and payments-collected
    /// reports, so all three use the same subtotal/tax split for each payment. Ledger rows feed
    /// both profit and loss and the expense report.
    /// </summary>
    public BusinessReportPack Build(BusinessReportPeriod period)
    {
        var ledgerRows = _data.GetBusinessLedgerRows(period);
        var operatingRows = ledgerRows;
        var invoicePayments = GetInvoicePaymentEvents(period);
        var paymentsCollected = BuildPaymentsCollected(invoicePayments);

        // BusinessAccountCount counts distinct account IDs among rows not drawn from personal
        // accounts. LatestActivityDate is the latest ledger or payment date; with no rows and no
        // payments the nullable Max yields null.
        return new BusinessReportPack
        {
            Period = period,
            BasisStatement = BasisStatement,
            BusinessAccountCount = ledgerRows
                .Where(r => !r.FromPersonalAccount)
                .Select(r => r.AccountId).Distinct().Count(),
            LedgerRows = ledgerRows,
            PersonalShareRows = ledgerRows.Where(r => r.FromPersonalAccount).ToList(),
            ProfitLoss = BuildProfitLoss(operatingRows),
            SalesTax = BuildSalesTaxSummary(invoicePayments),
            RevenueByClient = BuildRevenueByClient(invoicePayments),
            ExpenseReport = BuildExpenseReport(operatingRows),
            PaymentsCollected = paymentsCollected,
            LatestActivityDate = ledgerRows.Select(r => (DateTime?)r.Date)
                .Concat(invoicePayments.Select(p => (DateTime?)p.PaymentDate))
                .Where(d => d is not null)
                .Max()
        };
    }

    public string BuildBusinessLedgerCsv(BusinessReportPeriod period)
        => _data.BuildBusinessLedgerCsv(period);

    /// <summary>
    /// Returns null when the normalized key matches none of the six reports. The file-name suffix
    /// is the period start and end, each as yyyyMMdd, joined by a hyphen.
    /// </summary>
    public BusinessReportCsv? BuildCsv(string report, BusinessReportPeriod period)
    {
        // The full pack is built even though only one report is written, so every CSV call pays
        // for all the reports.
        var pack = Build(period);
        var key = NormalizeReportKey(report);
        var suffix = $"{period.Start:yyyyMMdd}-{period.End:yyyyMMdd}";
        return key switch
        {
            "profit-loss" => new BusinessReportCsv("BrimeMex-Business-ProfitLoss-" + suffix + ".csv", BuildProfitLossCsv(pack)),
            "sales-tax" => new BusinessReportCsv("BrimeMex-Business-SalesTax-" + suffix + ".csv", BuildSalesTaxCsv(pack)),
            "revenue-client" => new BusinessReportCsv("BrimeMex-Business-RevenueByClient-" + suffix + ".csv", BuildRevenueByClientCsv(pack)),
            "expenses" => new BusinessReportCsv("BrimeMex-Business-Expenses-" + suffix + ".csv", BuildExpenseReportCsv(pack)),
            "payments" => new BusinessReportCsv("BrimeMex-Business-PaymentsCollected-" + suffix + ".csv", BuildPaymentsCollectedCsv(pack)),
            "personal-shares" => new BusinessReportCsv("BrimeMex-Business-PersonalAccountShares-" + suffix + ".csv",
                DataService.BuildPersonalAccountBusinessSharesCsv(pack.PersonalShareRows)),
            _ => null
        };
    }

    /// <summary>
    /// Null becomes an empty string, and case and surrounding spaces are ignored, so " PnL " maps
    /// to "profit-loss". An unknown name comes back trimmed and lowercased; BuildCsv then answers
    /// null for it.
    /// </summary>
    public static string NormalizeReportKey(string? report)
    {
        var key = (report ?? "").Trim().ToLowerInvariant();
        return key switch
        {
            "pnl" or "profitloss" or "profit-loss" => "profit-loss",
            "tax" or "sales" or "sales-tax" => "sales-tax",
            "revenue" or "clients" or "revenue-client" => "revenue-client",
            "expense" or "expenses" => "expenses",
            "payment" or "payments" or "payments-collected" => "payments",
            "personal-share" or "personal-shares" => "personal-shares",
            _ => key
        };
    }

    /// <summary>
    /// Produces one event per invoice payment dated inside the period, with the payment split into
    /// subtotal and tax. The split is computed over every payment of the invoice so that the
    /// rounding works out.
    /// </summary>
    private List<InvoicePaymentEvent> GetInvoicePaymentEvents(BusinessReportPeriod period)
    {
        var events = new List<InvoicePaymentEvent>();
        // Clients are keyed by Id, ignoring case; clients with a blank Id are left out, so their
        // invoices fall back to the stored client name.
        var clientsById = _invoices.GetClients()
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase);

        // Only records flagged as invoices count. Any status other than Draft passes, and invoices
        // with no payments produce nothing.
        var invoices = _invoices.GetInvoices()
            .Where(i => i.IsInvoice
                && !string.Equals(i.Status, "Draft", StringComparison.OrdinalIgnoreCase)
                && i.Payments.Count > 0);

        foreach (var invoice in invoices)
        {
            // Skipping a zero or negative total also keeps the tax-ratio division further down
            // from dividing by zero.
            if (invoice.Total <= 0m)
                continue;

            // These running totals cover every payment on the invoice, including payments outside
            // the period. A later in-period payment therefore still gets the remainder that
            // earlier payments left.
            decimal cumulativeTax = 0m;
            decimal cumulativeSubtotal = 0m;
            decimal cumulativeAmount = 0m;

            // Payments are taken by date, with ties broken by Id ignoring case. This fixed order
            // decides which payment is the one that reaches the total and absorbs the rounding.
            foreach (var payment in invoice.Payments.OrderBy(p => p.Date).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase))
            {
                cumulativeAmount += payment.Amount;

                decimal taxPortion;
                decimal subtotalPortion;
                // The payment that brings the running total to the invoice total takes whatever
                // tax and subtotal remain, so the split portions add up exactly to the invoice's
                // TaxAmount and Subtotal. Example with total 110, tax 10, subtotal 100, and
                // payments of 50 then 60: the first gets tax 4.55 and subtotal 45.45; the second
                // reaches 110 and gets tax 5.45 and subtotal 54.55. Any later payment after the
                // total is reached gets zero tax and zero subtotal, while its Total stays its
                // amount.
                if (cumulativeAmount >= invoice.Total)
                {
                    taxPortion = invoice.TaxAmount - cumulativeTax;
                    subtotalPortion = invoice.Subtotal - cumulativeSubtotal;
                }
                else
                {
                    // A partial payment carries tax in the invoice's tax-to-total ratio, rounded
                    // to cents with halves away from zero. The subtotal is the remainder, so
                    // subtotal plus tax equals the payment amount.
                    taxPortion = Math.Round(payment.Amount * (invoice.TaxAmount / invoice.Total), 2, MidpointRounding.AwayFromZero);
                    subtotalPortion = payment.Amount - taxPortion;
                }

                cumulativeTax += taxPortion;
                cumulativeSubtotal += subtotalPortion;

                // The period check comes after the running totals are updated, so payments outside
                // the period still consume their share of tax and subtotal.
                var paymentDate = payment.Date.Date;
                if (paymentDate < period.Start || paymentDate > period.End)
                    continue;

                // The name on the current client record wins when ClientId resolves; otherwise the
                // name stored on the invoice is used.
                var clientName = !string.IsNullOrWhiteSpace(invoice.ClientId)
                                 && clientsById.TryGetValue(invoice.ClientId!, out var client)
                    ? client.Name
                    : invoice.ClientName;

                events.Add(new InvoicePaymentEvent
                {
                    InvoiceId = invoice.Id,
                    PaymentId = payment.Id,
                    PaymentDate = paymentDate,
                    InvoiceNumber = invoice.Number,
                    ClientName = clientName,
                    TaxLabel = invoice.TaxLabel,
                    TaxRatePercent = invoice.TaxRatePercent,
                    Subtotal = subtotalPortion,
                    Tax = taxPortion,
                    Total = payment.Amount,
                    // Falls back to the invoice's whole-payment match.
                    LinkedTransactionId = payment.LinkedTransactionId ?? invoice.LinkedTransactionId,
                    LinkedDepositCounts = invoice.DepositLinkIsLive(payment.LinkedTransactionId ?? invoice.LinkedTransactionId)
                });
            }
        }

        // Events are ordered by payment date, then invoice number, then payment Id ignoring case.
        return events
            .OrderBy(r => r.PaymentDate)
            .ThenBy(r => r.InvoiceNumber)
            .ThenBy(r => r.PaymentId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Positive transaction IDs are deduplicated, so several split rows of one transaction count
    /// once. Example: rows with IDs 7, 7, 0 and 0 give 1 + 2 = 3.
    /// </summary>
    private static int DistinctTransactions(IEnumerable<BusinessLedgerRow> rows)
    {
        // Rows without an ID each count as a distinct transaction.
        var count = 0;
        var ids = new HashSet<int>();
        foreach (var row in rows)
        {
            if (row.TransactionId > 0)
                ids.Add(row.TransactionId);
            else
                count++;
        }
        return ids.Count + count;
    }

    /// <summary>
    /// Amounts are signed: income rows are positive and expense rows negative, which is why Net is
    /// income plus expenses. Only rows with no owner-equity flow and no held-out reason make up the
    /// operating figures.
    /// </summary>
    private static ProfitLossReport BuildProfitLoss(IReadOnlyList<BusinessLedgerRow> rows)
    {
        var operating = rows
            .Where(r => r.OwnerEquity == OwnerEquityFlow.None && r.HeldOutReason == null)
            .ToList();

        // Held-out rows are excluded from the operating figures and listed separately.
        var heldOutRows = rows
            .Where(r => r.OwnerEquity == OwnerEquityFlow.None && r.HeldOutReason != null)
            .GroupBy(r => (Category: r.Category, Reason: r.HeldOutReason!.Value))
            .Select(g => new ProfitLossHeldOutRow
            {
                Category = g.Key.Category,
                Reason = g.Key.Reason,
                ReasonLabel = new ScheduleCHeldOut { Reason = g.Key.Reason }.ReasonLabel,
                MoneyIn = g.Where(r => r.Amount > 0m).Sum(r => r.Amount),
                MoneyOut = -g.Where(r => r.Amount < 0m).Sum(r => r.Amount),
                Amount = g.Sum(r => Math.Abs(r.Amount)),
                TransactionCount = DistinctTransactions(g)
            })
            .OrderByDescending(r => r.Amount)
            .ThenBy(r => r.Category, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Business-account draws and contributions sit outside the operating statement.
        var ownerDraws = rows
            .Where(r => r.OwnerEquity == OwnerEquityFlow.Draw && !r.FromPersonalAccount)
            .Sum(r => r.Amount);
        // Draws sum to a negative amount and are reported as a magnitude. Contributions sum to a
        // positive amount. Both totals are clamped at zero, so a net that runs the other way shows
        // as 0.
        var ownerContributions = rows
            .Where(r => r.OwnerEquity == OwnerEquityFlow.Contribution && !r.FromPersonalAccount)
            .Sum(r => r.Amount);

        // Income sums the rows flagged CountsAsIncome and expenses sums the rows flagged
        // CountsAsExpense, keeping the sign. A row flagged neither still counts as a transaction
        // but adds no amount.
        static ProfitLossGroup MakeGroup(IEnumerable<BusinessLedgerRow> group, string label, string scheduleCLine)
        {
            var rowsList = group.ToList();
            var income = rowsList.Where(r => r.CountsAsIncome).Sum(r => r.Amount);
            var expenses = rowsList.Where(r => r.CountsAsExpense).Sum(r => r.Amount);
            return new ProfitLossGroup
            {
                Label = label,
                ScheduleCLine = scheduleCLine,
                Income = income,
                ExpensesSigned = expenses,
                Net = income + expenses,
                TransactionCount = DistinctTransactions(rowsList)
            };
        }

        // Categories are grouped ignoring case. Groups with no income and no expense are dropped,
        // and the rest are sorted by the size of their net, largest first.
        var categoryRows = operating
            .GroupBy(r => r.Category, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // A category's Schedule C line is the first non-blank line among its rows, or an
                // empty string if none of them has one.
                var line = g.Select(r => r.ScheduleCLine).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
                return MakeGroup(g, g.Key, line);
            })
            .Where(g => g.Income != 0 || g.ExpensesSigned != 0)
            .OrderByDescending(g => Math.Abs(g.Net))
            .ThenBy(g => g.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Rows with a blank Schedule C line share one fixed label. The 1/0 ordering key puts that
        // group last, ahead of sorting by the size of the net.
        var scheduleLineRows = operating
            .GroupBy(r => string.IsNullOrWhiteSpace(r.ScheduleCLine) ? "Unmapped / no Schedule C line" : r.ScheduleCLine, StringComparer.OrdinalIgnoreCase)
            .Select(g => MakeGroup(g, g.Key, g.Key))
            .Where(g => g.Income != 0 || g.ExpensesSigned != 0)
            .OrderBy(g => g.Label == "Unmapped / no Schedule C line" ? 1 : 0)
            .ThenByDescending(g => Math.Abs(g.Net))
            .ThenBy(g => g.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Totals cover every operating row, including rows with no Schedule C line. The unmapped
        // group is therefore part of these figures, not in addition to them.
        var totalIncome = operating.Where(r => r.CountsAsIncome).Sum(r => r.Amount);
        var totalExpenses = operating.Where(r => r.CountsAsExpense).Sum(r => r.Amount);

        // TotalExpenses flips the sign for display. Example: income 1000 and signed expenses -400
        // give TotalExpenses 400 and NetIncome 600.
        return new ProfitLossReport
        {
            TotalIncome = totalIncome,
            TotalExpenses = -totalExpenses, // display magnitude
            TotalExpensesSigned = totalExpenses,
            NetIncome = totalIncome + totalExpenses,
            TransactionCount = DistinctTransactions(operating),
            CategoryRows = categoryRows,
            ScheduleCLineRows = scheduleLineRows,
            NotOnScheduleCLine = scheduleLineRows.FirstOrDefault(g => g.Label == "Unmapped / no Schedule C line"),
            OwnerDrawsTotal = Math.Max(0m, -ownerDraws),
            OwnerContributionsTotal = Math.Max(0m, ownerContributions),
            HeldOutRows = heldOutRows
        };
    }

    /// <summary>
    /// Only payments that carry tax are included. Rows are grouped by trimmed label (a blank label
    /// becomes "Tax") and by rate, so one label at two rates produces two rows. InvoiceCount counts
    /// distinct invoice IDs ignoring case.
    /// </summary>
    private static SalesTaxReport BuildSalesTaxSummary(IReadOnlyList<InvoicePaymentEvent> invoicePayments)
    {
        var rows = invoicePayments
            .Where(p => p.Tax > 0m)
            .GroupBy(p => (label: CleanLabel(p.TaxLabel, "Tax"), rate: p.TaxRatePercent))
            .Select(g => new SalesTaxSummaryRow
            {
                TaxLabel = g.Key.label,
                TaxRatePercent = g.Key.rate,
                TaxableSubtotal = g.Sum(p => p.Subtotal),
                TaxCollected = g.Sum(p => p.Tax),
                InvoiceCount = g.Select(p => p.InvoiceId).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            })
            .OrderBy(r => r.TaxLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.TaxRatePercent)
            .ToList();

        return new SalesTaxReport
        {
            BasisStatement = "Cash basis: recognized on the date each payment was received; tax paid on expenses is not tracked.",
            Rows = rows
        };
    }

    /// <summary>
    /// Each client's SharePercent is its subtotal over the subtotal of all payments, times 100,
    /// rounded to one decimal with the default round-half-to-even. Example: 250 of 1000 gives 25.0.
    /// When the overall subtotal is zero or negative, every share is 0.
    /// </summary>
    private static RevenueByClientReport BuildRevenueByClient(IReadOnlyList<InvoicePaymentEvent> invoicePayments)
    {
        var totalSubtotal = invoicePayments.Sum(p => p.Subtotal);
        var rows = invoicePayments
            .GroupBy(p => NormalizeClientKey(p.ClientName), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // The display name comes from the group's first event, so spelling variants that
                // differ only in case or spacing show as whichever variant sorts first by payment
                // date.
                var list = g.ToList();
                var subtotal = list.Sum(p => p.Subtotal);
                return new RevenueByClientRow
                {
                    ClientName = DisplayClientName(list[0].ClientName),
                    Subtotal = subtotal,
                    Tax = list.Sum(p => p.Tax),
                    Total = list.Sum(p => p.Total),
                    InvoiceCount = list.Select(p => p.InvoiceId).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    SharePercent = totalSubtotal > 0m ? Math.Round(subtotal / totalSubtotal * 100m, 1) : 0m
                };
            })
            .OrderByDescending(r => r.Subtotal)
            .ThenBy(r => r.ClientName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new RevenueByClientReport
        {
            BasisStatement = "Cash basis: recognized on the date each payment was received; client grouping is case-insensitive and trim-normalized by name in v1.",
            Rows = rows
        };
    }

    /// <summary>
    /// Only expense rows with no owner-equity flow and no held-out reason are included. Payees fall
    /// back to the description, then to "Unknown payee", and are grouped ignoring case.
    /// </summary>
    private static ExpenseReport BuildExpenseReport(IReadOnlyList<BusinessLedgerRow> rows)
    {
        var categories = rows
            .Where(r => r.CountsAsExpense && r.OwnerEquity == OwnerEquityFlow.None && r.HeldOutReason == null)
            .GroupBy(r => r.Category, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Each payee amount negates the signed sum, so expenses show as positive
                // magnitudes; a positive row in the group lowers that payee's amount. The category
                // amount is the sum of its payee amounts.
                var payees = g
                    .GroupBy(r => CleanLabel(string.IsNullOrWhiteSpace(r.Payee) ? r.Description : r.Payee, "Unknown payee"), StringComparer.OrdinalIgnoreCase)
                    .Select(pg => new ExpensePayeeRow
                    {
                        Payee = pg.Key,
                        Amount = -pg.Sum(r => r.Amount), // display magnitude
                        TransactionCount = DistinctTransactions(pg)
                    })
                    .OrderByDescending(p => p.Amount)
                    .ThenBy(p => p.Payee, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return new ExpenseCategoryRow
                {
                    Category = g.Key,
                    Amount = payees.Sum(p => p.Amount),
                    TransactionCount = DistinctTransactions(g),
                    Payees = payees
                };
            })
            .OrderByDescending(c => c.Amount)
            .ThenBy(c => c.Category, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new ExpenseReport
        {
            BasisStatement = "Cash basis: negative business-account ledger rows (transfers, owner's draws and rows excluded from reports are left out; categories with no Schedule C line yet are included, though Schedule C leaves them out), plus the business share of personal-account charges that Schedule C claims (a refund of such a share reduces its category), in the selected period, grouped by category and payee.",
            Categories = categories
        };
    }

    /// <summary>
    /// Builds one row per payment event and attaches the linked deposit when there is one. Invoice
    /// numbers are formatted with the invoice profile.
    /// </summary>
    private List<PaymentCollectedRow> BuildPaymentsCollected(IReadOnlyList<InvoicePaymentEvent> invoicePayments)
    {
        var profile = _invoices.GetProfile();
        var ledgerById = _data.LoadLedgerTransactions().ToDictionary(t => t.TransactionId);
        // Only accounts that DataService.CountsInBusinessHistory accepts are kept, so a linked
        // deposit that sits in any other account is not shown.
        var businessAccounts = _data.LoadAccounts().Where(DataService.CountsInBusinessHistory)
            .ToDictionary(a => a.AccountId);

        return invoicePayments
            .Select(payment =>
            {
                // Only a live link to a deposit in a business account is shown.
                PaymentDepositMatch? linkedDeposit = null;
                // A deposit is attached only when there is a link Id, the link is flagged as
                // counting, the transaction is found, and its account is a business account.
                // Otherwise LinkedDeposit stays null.
                if (payment.LinkedTransactionId is int txId
                    && payment.LinkedDepositCounts
                    && ledgerById.TryGetValue(txId, out var deposit)
                    && businessAccounts.TryGetValue(deposit.AccountId, out var depositAccount))
                {
                    // The account record's name is preferred, with the name stored on the
                    // transaction as the fallback.
                    var accountName = !string.IsNullOrWhiteSpace(depositAccount.AccountName)
                        ? depositAccount.AccountName
                        : deposit.AccountName;
                    linkedDeposit = new PaymentDepositMatch
                    {
                        TransactionId = deposit.TransactionId,
                        Date = deposit.Date.Date,
                        AccountName = accountName,
                        Amount = deposit.Amount
                    };
                }

                return new PaymentCollectedRow
                {
                    PaymentDate = payment.PaymentDate,
                    InvoiceNumber = InvoiceNumberFormatter.Format(profile, payment.InvoiceNumber),
                    ClientName = DisplayClientName(payment.ClientName),
                    Subtotal = payment.Subtotal,
                    Tax = payment.Tax,
                    Total = payment.Total,
                    LinkedDeposit = linkedDeposit
                };
            })
            .OrderBy(r => r.PaymentDate)
            .ThenBy(r => r.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes a summary row, an optional total row for unmapped lines, then every operating row
    /// twice: once by category and once by Schedule C line. Adding up a whole column therefore
    /// counts each amount twice.
    /// </summary>
    private static string BuildProfitLossCsv(BusinessReportPack pack)
    {
        var sb = CsvPreamble("Profit and loss", pack);
        sb.AppendLine("Section,Label,ScheduleCLine,IncomePositive,ExpensesNegative,Net,TransactionCount");
        sb.AppendLine(string.Join(",",
            "Summary",
            "Business-account operating rows (includes rows with no Schedule C line yet)",
            "",
            pack.ProfitLoss.TotalIncome.ToString("0.00", CultureInfo.InvariantCulture),
            pack.ProfitLoss.TotalExpensesSigned.ToString("0.00", CultureInfo.InvariantCulture),
            pack.ProfitLoss.NetIncome.ToString("0.00", CultureInfo.InvariantCulture),
            pack.ProfitLoss.TransactionCount.ToString(CultureInfo.InvariantCulture)));
        // This row is a subset of the summary above it, not an addition to it.
        if (pack.ProfitLoss.NotOnScheduleCLine is { } unmapped)
        {
            sb.AppendLine(string.Join(",",
                "No Schedule C line yet",
                "Total (included in the totals above; Schedule C leaves these out)",
                "",
                unmapped.Income.ToString("0.00", CultureInfo.InvariantCulture),
                unmapped.ExpensesSigned.ToString("0.00", CultureInfo.InvariantCulture),
                unmapped.Net.ToString("0.00", CultureInfo.InvariantCulture),
                unmapped.TransactionCount.ToString(CultureInfo.InvariantCulture)));
        }

        foreach (var row in pack.ProfitLoss.CategoryRows)
            AppendProfitLossRow(sb, "By category", row);
        foreach (var row in pack.ProfitLoss.ScheduleCLineRows)
            AppendProfitLossRow(sb, "By Schedule C line", row);

        // Held-out groups hold absolute amounts, written in the Net column. The total's
        // transaction count adds up the per-group counts, so a transaction that spans groups is
        // counted once per group.
        if (pack.ProfitLoss.HeldOutRows.Count > 0)
        {
            sb.AppendLine(string.Join(",",
                "Held out of Schedule C",
                "Total (not in the totals above)",
                "",
                "",
                "",
                pack.ProfitLoss.HeldOutTotal.ToString("0.00", CultureInfo.InvariantCulture),
                pack.ProfitLoss.HeldOutRows.Sum(r => r.TransactionCount).ToString(CultureInfo.InvariantCulture)));
            foreach (var row in pack.ProfitLoss.HeldOutRows)
            {
                sb.AppendLine(string.Join(",",
                    "Held out of Schedule C",
                    CsvEsc(row.Category),
                    CsvEsc(row.ReasonLabel),
                    "",
                    "",
                    row.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                    row.TransactionCount.ToString(CultureInfo.InvariantCulture)));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Rates are written with up to four decimals and trailing zeros dropped; for example, 8.2500
    /// is written as 8.25.
    /// </summary>
    private static string BuildSalesTaxCsv(BusinessReportPack pack)
    {
        var sb = CsvPreamble("Sales tax summary", pack);
        sb.AppendLine(pack.SalesTax.BasisStatement);
        sb.AppendLine("TaxLabel,TaxRatePercent,TaxableSubtotal,TaxCollected,InvoiceCount");
        foreach (var row in pack.SalesTax.Rows)
        {
            sb.AppendLine(string.Join(",",
                CsvEsc(row.TaxLabel),
                row.TaxRatePercent.ToString("0.####", CultureInfo.InvariantCulture),
                row.TaxableSubtotal.ToString("0.00", CultureInfo.InvariantCulture),
                row.TaxCollected.ToString("0.00", CultureInfo.InvariantCulture),
                row.InvoiceCount.ToString(CultureInfo.InvariantCulture)));
        }
        return sb.ToString();
    }

    private static string BuildRevenueByClientCsv(BusinessReportPack pack)
    {
        var sb = CsvPreamble("Revenue by client", pack);
        sb.AppendLine(pack.RevenueByClient.BasisStatement);
        sb.AppendLine("Client,SubtotalExTax,Tax,Total,InvoiceCount,SharePercent");
        foreach (var row in pack.RevenueByClient.Rows)
        {
            sb.AppendLine(string.Join(",",
                CsvEsc(row.ClientName),
                row.Subtotal.ToString("0.00", CultureInfo.InvariantCulture),
                row.Tax.ToString("0.00", CultureInfo.InvariantCulture),
                row.Total.ToString("0.00", CultureInfo.InvariantCulture),
                row.InvoiceCount.ToString(CultureInfo.InvariantCulture),
                row.SharePercent.ToString("0.0", CultureInfo.InvariantCulture)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each category writes a subtotal row with an empty payee cell, followed by one row per payee.
    /// </summary>
    private static string BuildExpenseReportCsv(BusinessReportPack pack)
    {
        var sb = CsvPreamble("Expense report", pack);
        sb.AppendLine(pack.ExpenseReport.BasisStatement);
        sb.AppendLine("Category,Payee,Amount,TransactionCount");
        foreach (var category in pack.ExpenseReport.Categories)
        {
            sb.AppendLine(string.Join(",", CsvEsc(category.Category), "", category.Amount.ToString("0.00", CultureInfo.InvariantCulture), category.TransactionCount.ToString(CultureInfo.InvariantCulture)));
            foreach (var payee in category.Payees)
            {
                sb.AppendLine(string.Join(",",
                    CsvEsc(category.Category),
                    CsvEsc(payee.Payee),
                    payee.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                    payee.TransactionCount.ToString(CultureInfo.InvariantCulture)));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// When no deposit is linked, the four deposit cells are left empty.
    /// </summary>
    private static string BuildPaymentsCollectedCsv(BusinessReportPack pack)
    {
        var sb = CsvPreamble("Payments collected", pack);
        sb.AppendLine("Cash basis: recognized on the date each payment was received; linked deposit is shown from the payment match or the invoice's whole-payment match.");
        sb.AppendLine("PaymentDate,InvoiceNumber,Client,SubtotalExTax,Tax,Total,LinkedDepositDate,LinkedDepositAccount,LinkedTransactionId,LinkedDepositAmount,MatchStatus");
        foreach (var row in pack.PaymentsCollected)
        {
            sb.AppendLine(string.Join(",",
                row.PaymentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CsvEsc(row.InvoiceNumber),
                CsvEsc(row.ClientName),
                row.Subtotal.ToString("0.00", CultureInfo.InvariantCulture),
                row.Tax.ToString("0.00", CultureInfo.InvariantCulture),
                row.Total.ToString("0.00", CultureInfo.InvariantCulture),
                row.LinkedDeposit?.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                CsvEsc(row.LinkedDeposit?.AccountName ?? ""),
                row.LinkedDeposit?.TransactionId.ToString(CultureInfo.InvariantCulture) ?? "",
                row.LinkedDeposit?.Amount.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                CsvEsc(row.MatchStatus)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every report opens with three rows: Report title, Period label, and the shared basis
    /// statement.
    /// </summary>
    private static StringBuilder CsvPreamble(string title, BusinessReportPack pack)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Report,{CsvEsc(title)}");
        sb.AppendLine($"Period,{pack.Period.Label}");
        sb.AppendLine($"Basis,{CsvEsc(pack.BasisStatement)}");
        return sb;
    }

    private static void AppendProfitLossRow(StringBuilder sb, string section, ProfitLossGroup row)
    {
        sb.AppendLine(string.Join(",",
            CsvEsc(section),
            CsvEsc(row.Label),
            CsvEsc(row.ScheduleCLine),
            row.Income.ToString("0.00", CultureInfo.InvariantCulture),
            row.ExpensesSigned.ToString("0.00", CultureInfo.InvariantCulture),
            row.Net.ToString("0.00", CultureInfo.InvariantCulture),
            row.TransactionCount.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Grouping key for revenue by client: names are trimmed and uppercased, so " alpha " and
    /// "ALPHA" fall into one group. Null or blank names share the "Unnamed client" key.
    /// </summary>
    private static string NormalizeClientKey(string? value)
    {
        var trimmed = (value ?? "").Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? "Unnamed client" : trimmed.ToUpperInvariant();
    }

    private static string DisplayClientName(string? value)
        => CleanLabel(value, "Unnamed client");

    /// <summary>
    /// Trims the value, and returns the fallback when the trimmed value is null or blank.
    /// </summary>
    private static string CleanLabel(string? value, string fallback)
    {
        var trimmed = (value ?? "").Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? fallback : trimmed;
    }

    /// <summary>
    /// Every free-text CSV cell goes through this wrapper.
    /// </summary>
    private static string CsvEsc(string? value)
        => CsvFieldGuard.Escape(value);
}
