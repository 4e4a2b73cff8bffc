/*
 * Builds the continuity note, the credit health report and the credit score list, and appends
 * credit score and credit card rows to the data CSVs. GetContinuityNote works out current net
 * worth from the account and card summaries. It passes that figure and the monthly change report
 * to the static BuildContinuityNote, which only reads its inputs. GetCreditHealth merges the
 * owner-filtered card summary, net_worth_history.csv, loans.csv and the credit scores into one
 * report. Every write runs inside WithDataWriteLock. AddCreditCardUnlessAlreadyTracked runs its
 * duplicate check and its append inside a single lock, which is why AppendCreditCardRowLocked
 * expects the caller to already hold that lock.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService
{
    private void SaveContinuityInbox(ContinuityInboxState state)
    {
        // The cap of 8388608 bytes (8 MiB) is checked on the UTF-8 byte count, not the character
        // count, so multi-byte characters count at their full size. Throwing before WriteDataText
        // leaves the existing file unchanged.
        var json = JsonSerializer.Serialize(state, ContinuityInboxJsonContext.Default.ContinuityInboxState);
        if (Encoding.UTF8.GetByteCount(json) > 8388608)
            throw new InvalidDataException("Continuity inbox exceeds limit.");
        WriteDataText(ContinuityInboxFile, json);
    }

    /// <summary>
    /// Two bindings count as the same packet only when household hash, device and packet id all
    /// match ordinally, which is case-sensitive.
    /// </summary>
    private static bool SameContinuityPacket(Core.ContinuityBinding a, Core.ContinuityBinding b) =>
        string.Equals(a.TargetHouseholdHash, b.TargetHouseholdHash, StringComparison.Ordinal)
            && string.Equals(a.DeviceId, b.DeviceId, StringComparison.Ordinal)
            && string.Equals(a.PacketId, b.PacketId, StringComparison.Ordinal);

    private static void RequireContinuitySigner(Core.ContinuityTrust trust, System.Security.Cryptography.ECDsa signer)
    {
        // Compares the signer's exported public key with the trusted receipt key byte by byte, so
        // any other key is rejected even if its signatures are valid.
        if (!Core.ContinuityFileV1.PublicKey(signer).SequenceEqual(trust.ReceiptPublicKey))
            throw new System.Security.Cryptography.CryptographicException("Wrong continuity receipt signer.");
    }

    public Core.ContinuityNote GetContinuityNote(DateTime? asOf = null)
    {
        var ac = GetAccountsSummary();
        var cs = GetCreditCardSummary();
        // Net worth is assets minus debts. For example, liquid 20000 + retirement 50000 + real
        // estate 300000 - loans 250000 - cards 5000 gives 115000.
        var current = (decimal?)(ac.LiquidTotal + ac.RetirementTotal + ac.RealEstateTotal - ac.LoanTotal - cs.TotalBalance);
        return BuildContinuityNote(GetMonthlyChangeReport(asOf), IsDemoData(), current);
    }

    public static Core.ContinuityNote BuildContinuityNote(MonthlyChangeReport change, bool isDemo = false, decimal? currentNetWorth = null)
    {
        var n = new Core.ContinuityNote();
        // A missing PriorBalanceAsOf becomes default(DateTime), and the check below treats that as
        // having no prior balance.
        var prior = change.PriorBalanceAsOf.GetValueOrDefault();
        if (change.HasComparableBalanceHistory && prior != default)
        {
            n.HasSinceLastClose = true;
            n.LastCloseDate = prior;
            // The year is left out when the prior date falls in the same year as AsOf, giving "Mar
            // 4" rather than "Mar 4, 2024".
            var dateLabel = prior.Year == change.AsOf.Year
                ? prior.ToString("MMM d", CultureInfo.CurrentCulture)
                : prior.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
            var move = change.NetWorthMove;
            // Moves within ±100 count as flat, and the bounds are exclusive: 100 is "flat" while
            // 100.01 is "up".
            n.Direction = move > 100m ? "up" : move < -100m ? "down" : "flat";
            if (isDemo)
            {
                n.SinceLastCloseLine = n.Direction switch
                {
                    "up" => $"In this example data, net worth is up {Money(move)} from the prior snapshot ({dateLabel}).",
                    "down" => $"In this example data, net worth is down {Money(Math.Abs(move))} from the prior snapshot ({dateLabel}).",
                    _ => $"In this example data, net worth is about where it was at the prior snapshot ({dateLabel}).",
                };
            }
            else
            {
                var amid = $"Since your last recorded balance on {dateLabel}, ";
                n.SinceLastCloseLine = n.Direction switch
                {
                    "up" => amid + $"net worth is up {Money(move)}.",
                    "down" => amid + $"net worth is down {Money(Math.Abs(move))}.",
                    _ => amid + "net worth is about where it was.",
                };
            }
        }

        // A win note needs real data, a prior balance and flow history. Only spending and income
        // can make the note appear, so a rise in net worth alone never produces one.
        if (!isDemo && n.HasSinceLastClose && change.HasFlowHistory)
        {
            // An income drop of 50 or more stops a spending drop from counting as favorable.
            var incomeWorse = change.IncomeDelta <= -50m;
            var favorable = 0;
            var flowFavorable = 0;
            var total = 0;
            // anyUnfavorable is set by any spending rise and by any drop in income or net worth,
            // even one too small to count in total. For example, spend +10 does not count (under
            // 50) but still changes "All" into "Some".
            var anyUnfavorable = false;
            if (change.SpendDelta > 0m) anyUnfavorable = true;
            if (Math.Abs(change.SpendDelta) >= 50m) { total++; if (change.SpendDelta < 0m && !incomeWorse) { favorable++; flowFavorable++; } }
            if (change.IncomeDelta < 0m) anyUnfavorable = true;
            if (Math.Abs(change.IncomeDelta) >= 50m) { total++; if (change.IncomeDelta > 0m) { favorable++; flowFavorable++; } }
            if (change.NetWorthMove < 0m) anyUnfavorable = true;
            // Worked example: spend -80, income +60, net worth +500 give total 3 and favorable 3,
            // with nothing unfavorable, so the note reads "All of this moved in your favor."
            if (Math.Abs(change.NetWorthMove) > 100m) { total++; if (change.NetWorthMove > 0m) favorable++; }
            if (flowFavorable > 0)
                n.WinNote = (favorable == total && total >= 2 && !anyUnfavorable)
                    ? "All of this moved in your favor."
                    : "Some of this moved in your favor.";
        }

        // A crossing line is written only for a rise above 100 on real data with a known current
        // net worth.
        if (!isDemo && n.HasSinceLastClose && currentNetWorth.HasValue && change.NetWorthMove > 100m)
        {
            var now = currentNetWorth.Value;
            // The earlier net worth is rebuilt from the current value, e.g. now 60000 with a move
            // of 15000 gives prev 45000.
            var prev = now - change.NetWorthMove;
            // Coming up through zero takes priority over any milestone.
            if (prev < 0m && now >= 0m)
            {
                n.CrossingLine = "And it came up through zero — you're in the black since that balance.";
            }
            else
            {
                decimal crossed = 0m;
                // Keeps the last milestone, in list order, with prev < m ≤ now. With prev 45000
                // and now 60000, milestone 50000 qualifies.
                foreach (var m in NetWorthMilestones)
                    if (prev < m && now >= m) crossed = m;
                // Milestones at or below zero never produce a line.
                if (crossed > 0m) n.CrossingLine = $"And it crossed {Money(crossed)} along the way.";
            }
        }

        return n;
    }

    /// <summary>
    /// Formats as currency with no decimals in the current culture, e.g. 1234.56 becomes "$1,235"
    /// under en-US.
    /// </summary>
    private static string Money(decimal v) => v.ToString("C0", CultureInfo.CurrentCulture);

    public CreditHealthReport GetCreditHealth() => GetCreditHealth(null);

    /// <summary>
    /// A non-null visible set means results are limited to one owner. That set is used to filter
    /// loans and to skip the utilization history.
    /// </summary>
    public CreditHealthReport GetCreditHealth(string? partnerShortName)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var visible = VisibleAccountIdsForOwner(partnerShortName);
        var result = new CreditHealthReport();
        var cards = GetCreditCardSummary(partnerShortName);

        result.TotalBalance = cards.TotalBalance;
        result.TotalCreditLimit = cards.TotalCreditLimit;
        result.OverallUtilizationPct = cards.UtilizationPct;
        result.UtilizationAvailable = cards.UtilizationAvailable;
        result.UtilizationNote = cards.UtilizationNote;

        foreach (var row in cards.Cards)
        {
            decimal bal = ParseMoney(row.GetValueOrDefault("Current Balance"));
            decimal lim = ParseMoney(row.GetValueOrDefault("Credit Limit"));
            // A negative balance counts as zero and a zero limit gives 0%. For example, balance
            // 1500 on limit 5000 gives 30.0.
            result.CardUtils.Add(new CreditCardUtil
            {
                Name = row.GetValueOrDefault("Card Name", ""),
                Owner = row.GetValueOrDefault("Owner", ""),
                Balance = bal,
                Limit = lim,
                Closure = cards.ClosureFor(row),
                Pct = lim > 0 ? Math.Round(Math.Max(0, bal) / lim * 100, 1) : 0,
            });
        }
        // Highest-utilization cards come first.
        result.CardUtils = result.CardUtils.OrderByDescending(c => c.Pct).ToList();

        if (result.UtilizationAvailable)
        {
            // Pay-down amounts bring total utilization to the target. Balance 4000 on limit 10000
            // needs 1000 to reach 30% and 3000 to reach 10%. Both are clamped at zero when already
            // below the target.
            result.PayDownToUnder30 = Math.Max(0, result.TotalBalance - (decimal)0.30 * result.TotalCreditLimit);
            result.PayDownToUnder10 = Math.Max(0, result.TotalBalance - (decimal)0.10 * result.TotalCreditLimit);
        }

        // The history trend is read only when no owner filter applies.
        if (result.UtilizationAvailable && visible is null)
        {
            foreach (var nw in ReadCsv("net_worth_history.csv"))
            {
                // Rows whose Month is not exactly yyyy-MM are skipped.
                if (!DateTime.TryParseExact(nw.GetValueOrDefault("Month", ""), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    continue;
                decimal revolving = ParseMoney(nw.GetValueOrDefault("Card", ""));
                // Each month's card balance is divided by today's total limit, not the limit in
                // force that month.
                result.UtilizationTrend.Add((dt, Math.Round(revolving / result.TotalCreditLimit * 100, 1)));
            }
            result.UtilizationTrend = result.UtilizationTrend.OrderBy(t => t.Month).ToList();
            // Needs at least two months of trend. PrevUtilizationPct then takes the percentage of
            // the latest month in the sorted trend.
            if (result.UtilizationTrend.Count >= 2)
                result.PrevUtilizationPct = result.UtilizationTrend[^1].Pct;
        }

        var today = DateTime.Today;
        // Each card falls into exactly one autopay bucket, so the three counters always add up to
        // TotalCards.
        foreach (var row in cards.Cards)
        {
            result.TotalCards++;
            var autopayState = ParseAutopay(row.GetValueOrDefault("Autopay", ""));
            if (autopayState == AutopayState.On) result.CardsOnAutopay++;
            else if (autopayState == AutopayState.Manual) result.CardsManual++;
            else result.CardsAutopayNotRecorded++;

            // A card with an unparseable due date still counts toward the autopay totals but gets
            // no due-date entry.
            if (DateTime.TryParse(row.GetValueOrDefault("Payment Due Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var due))
            {
                // Due and DaysAway use the date computed by NextDueOccurrence from the stored date
                // and today, while StoredDue keeps the date as written in the CSV.
                var next = NextDueOccurrence(due, today);
                result.DueDates.Add(new CreditDueDate
                {
                    Card = row.GetValueOrDefault("Card Name", ""),
                    Due = next,
                    StoredDue = due.Date,
                    Autopay = autopayState,
                    DaysAway = (next - today).Days,
                });
            }
        }
        result.DueDates = result.DueDates.OrderBy(d => d.Due).ToList();

        // Opening dates from both cards and loans feed the account-age figures.
        var opens = new List<(string Name, DateTime Opened)>();
        foreach (var row in cards.Cards)
        {
            if (DateTime.TryParse(row.GetValueOrDefault("Opened"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var opened))
                opens.Add((row.GetValueOrDefault("Card Name", ""), opened));
        }
        foreach (var r in ReadCsv("loans.csv"))
        {
            // When filtering by owner, a loan is included only if its AccountId parses and is in
            // the visible set.
            if (visible is not null &&
                (!int.TryParse(r.GetValueOrDefault("AccountId", ""), out int loanAccountId) || !visible.Contains(loanAccountId)))
                continue;
            if (!DateTime.TryParse(r.GetValueOrDefault("OriginationDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var opened))
                continue;
            // The loan's label gets a capitalised first letter. An empty or missing LoanType
            // becomes "Loan".
            var loanType = r.GetValueOrDefault("LoanType", "loan").Trim();
            opens.Add((loanType.Length == 0
                ? "Loan"
                : char.ToUpperInvariant(loanType[0]) + loanType[1..], opened));
        }

        result.HasOpenDates = opens.Count > 0;
        if (result.HasOpenDates)
        {
            // Ages use 365.25-day years, so 730 days gives about 2.0.
            var ages = opens.Select(o => (today - o.Opened).Days / 365.25m).ToList();
            result.AvgAccountAgeYears = Math.Round(ages.Average(), 1);
            // OrderBy is stable, so on tied dates the first-listed entry wins, and cards are
            // listed before loans.
            var oldest = opens.OrderBy(o => o.Opened).First();
            result.OldestAccountName = oldest.Name;
            result.OldestAccountAgeYears = Math.Round((today - oldest.Opened).Days / 365.25m, 1);
            // Counts accounts opened within the last 365 days, including today.
            result.AccountsOpenedLast12Mo = opens.Count(o => (today - o.Opened).Days <= 365);
            result.NewestAccountName = opens.OrderByDescending(o => o.Opened).First().Name;
        }

        // The credit types list is de-duplicated case-insensitively.
        var types = new List<string>();
        if (cards.Cards.Count > 0)
            types.Add("Credit cards (revolving)");
        foreach (var r in ReadCsv("loans.csv"))
        {
            if (visible is not null &&
                (!int.TryParse(r.GetValueOrDefault("AccountId", ""), out int loanAccountId) || !visible.Contains(loanAccountId)))
                continue;
            // Unlike the age list, loans with no LoanType are skipped here rather than shown as
            // "Loan".
            var loanType = r.GetValueOrDefault("LoanType", "").Trim();
            if (string.IsNullOrEmpty(loanType))
                continue;
            // " loan" is appended unless the type already contains "loan", so "auto" becomes "Auto
            // loan" while "Student Loan" stays as it is.
            var typeName = char.ToUpperInvariant(loanType[0]) + loanType[1..] +
                           (loanType.Contains("loan", StringComparison.OrdinalIgnoreCase) ? "" : " loan");
            if (!types.Contains(typeName, StringComparer.OrdinalIgnoreCase))
                types.Add(typeName);
        }
        result.CreditTypes = types;
        result.Scores = LoadCreditScores();
        // The scores come sorted by date, so [0] is the earliest and [^1] the latest. With a
        // single score the change is 0.
        if (result.Scores.Count >= 1)
        {
            result.LatestScore = result.Scores[^1];
            result.FirstScore = result.Scores[0];
            result.ScoreDeltaPts = result.LatestScore.Score - result.FirstScore.Score;
        }
        return result;
    }

    public List<CreditScoreEntry> LoadCreditScores()
    {
        var entries = new List<CreditScoreEntry>();
        foreach (var row in ReadCsv("credit-scores.csv"))
        {
            // Rows with an unparseable date or score are dropped without error.
            if (!DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                continue;
            if (!int.TryParse(row.GetValueOrDefault("Score"), out var score))
                continue;
            entries.Add(new CreditScoreEntry
            {
                Date = dt,
                Score = score,
                Model = row.GetValueOrDefault("Model", ""),
                Source = row.GetValueOrDefault("Source", ""),
                Notes = row.GetValueOrDefault("Notes", ""),
            });
        }
        // Sorted oldest first. OrderBy is stable, so scores on the same date keep their file
        // order.
        return entries.OrderBy(e => e.Date).ToList();
    }

    public void SaveCreditScore(CreditScoreEntry e)
    {
        // EnsureCsv and the append share one lock, so the header exists before any row is written.
        WithDataWriteLock(() =>
        {
            EnsureCsv("credit-scores.csv", "Date,Score,Model,Source,Notes");
            AppendCsvRow("credit-scores.csv", new Dictionary<string, string>
            {
                ["Date"] = e.Date.ToString("yyyy-MM-dd"),
                ["Score"] = e.Score.ToString(CultureInfo.InvariantCulture),
                ["Model"] = e.Model ?? "",
                ["Source"] = e.Source ?? "",
                ["Notes"] = e.Notes ?? "",
            });
        });
    }

    public void AddCreditCard(
        string cardName, string owner, string issuer, string last4,
        decimal currentBalance, decimal creditLimit, string purchaseApr,
        DateTime? promoEnds, decimal minPayment, DateTime? dueDate,
        string autopay, string notes)
    {
        // Takes the write lock itself, which AppendCreditCardRowLocked requires.
        WithDataWriteLock(() => AppendCreditCardRowLocked(
            cardName, owner, issuer, last4, currentBalance, creditLimit, purchaseApr,
            promoEnds, minPayment, dueDate, autopay, notes));
    }

    /// <summary>
    /// Setup promotion: writes the card row only if no existing row covers this
    /// card. Both the same-request check and the write run under one lock, so
    /// neither a second tab nor an index rebuild between GET and POST can create
    /// a duplicate.
    /// </summary>
    public bool AddCreditCardUnlessAlreadyTracked(
        string cardName, string owner, string issuer, string last4,
        decimal currentBalance, decimal creditLimit, string purchaseApr,
        DateTime? promoEnds, decimal minPayment, DateTime? dueDate,
        string autopay, string notes, int? fromAccountId = null)
    {
        return WithDataWriteLock(() =>
        {
            // When adding from an existing account, the account's card-map row must exist, must
            // offer a card add, must plausibly name the same card and must have the same last-four
            // digits. Otherwise nothing is written and the method returns false.
            if (fromAccountId is { } addId)
            {
                var row = AccountsBalancePresentation.Build(
                        GetAccountsSummary(), GetCreditCardSummary(), ParseMoney).CardMapRows
                    .FirstOrDefault(r => r.AccountId == addId);
                if (row is null || !row.CardAddOffered
                    || !Account.CouldBeTheSameCard(row.Name, cardName)
                    || Account.DigitsOnly(row.Last4) != Account.DigitsOnly(last4))
                {
                    return false;
                }
            }
            // A tracker row matching on card name and last four, as judged by Account.SameCard,
            // also blocks the add.
            if (ReadCsv("credit-card-tracker.csv").Any(row =>
                Account.SameCard(
                    cardName, last4,
                    row.GetValueOrDefault("Card Name", ""), row.GetValueOrDefault("Last 4", ""))))
            {
                return false;
            }
            AppendCreditCardRowLocked(cardName, owner, issuer, last4, currentBalance,
                creditLimit, purchaseApr, promoEnds, minPayment, dueDate, autopay, notes);
            return true;
        });
    }

    /// <summary>
    /// Must be called while holding the data write lock. Both public add methods call it inside
    /// WithDataWriteLock.
    /// </summary>
    private void AppendCreditCardRowLocked(
        string cardName, string owner, string issuer, string last4,
        decimal currentBalance, decimal creditLimit, string purchaseApr,
        DateTime? promoEnds, decimal minPayment, DateTime? dueDate,
        string autopay, string notes)
    {
        EnsureCsv("credit-card-tracker.csv",
            "Card Name,Owner,Issuer,Last 4,Statement Date,Current Balance,Credit Limit,Available Credit,Purchase APR,BT APR Current,BT Promo Ends,Post-Promo BT APR,Cash Advance APR,Min Payment,Payment Due Date,Autopay,YTD 2026 Interest,Annual Fee,Priority Tier,Notes / Action,Opened");
        // Available credit is clamped at zero: limit 5000 with balance 5200 gives 0, not -200.
        decimal available = Math.Max(0, creditLimit - currentBalance);
        string apr = NormalizeApr(purchaseApr);
        // BT APR Current is 0.00% when a promo end date is given and the purchase APR otherwise.
        // Min Payment is blank unless positive. Opened is left blank, so GetCreditHealth finds no
        // opening date for the card until one is entered.
        AppendCsvRow("credit-card-tracker.csv", new Dictionary<string, string>
        {
            ["Card Name"] = cardName.Trim(),
            ["Owner"] = (owner ?? "").Trim(),
            ["Issuer"] = (issuer ?? "").Trim(),
            ["Last 4"] = (last4 ?? "").Trim(),
            ["Statement Date"] = DateTime.Today.ToString("yyyy-MM-dd"),
            ["Current Balance"] = currentBalance.ToString("0.00", CultureInfo.InvariantCulture),
            ["Credit Limit"] = creditLimit.ToString("0", CultureInfo.InvariantCulture),
            ["Available Credit"] = available.ToString("0", CultureInfo.InvariantCulture),
            ["Purchase APR"] = apr,
            ["BT APR Current"] = promoEnds is not null ? "0.00%" : apr,
            ["BT Promo Ends"] = promoEnds?.ToString("yyyy-MM-dd") ?? "",
            ["Post-Promo BT APR"] = apr,
            ["Cash Advance APR"] = "",
            ["Min Payment"] = minPayment > 0 ? minPayment.ToString("0.00", CultureInfo.InvariantCulture) : "",
            ["Payment Due Date"] = dueDate?.ToString("yyyy-MM-dd") ?? "",
            ["Autopay"] = (autopay ?? "").Trim(),
            ["YTD 2026 Interest"] = "0.00",
            ["Annual Fee"] = "$0",
            ["Priority Tier"] = "",
            ["Notes / Action"] = (notes ?? "").Trim(),
            ["Opened"] = "",
        });
    }

    private string _dataFolder
    {
        get
        {
            // Returns the explore folder while explore mode is active and the home folder
            // otherwise, so every read and write follows the current mode.
            var exploreRoot = _exploreFolderActive;
            if (!exploreRoot)
                return _homeDataFolder;
            return _exploreDataFolder;
        }
    }

    /// <summary>
    /// Chains to the fuller constructor with the platform data-key protector instance.
    /// </summary>
    public DataService(IConfiguration config, ILogger<DataService>? log = null)
        : this(config, log, Core.PlatformDataKeyProtector.Instance) { }
}
