/*
 * Builds a short momentum read of recent finances. It gathers favorable or unfavorable signals
 * from weekly debt and savings balance changes, goal pace, spending pace and active balance
 * transfers, then counts them into a register and composes a headline whose wording is picked by a
 * deterministic seed. ReadMomentum runs these steps in that order, and the headline depends on
 * both the register and the same signal list. The class also appends month-close records and their
 * detail lines to two CSV data files, writing each header first when a file is absent, and reads
 * them back newest first. A partner greeting and a dollar formatter round it out.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using Dapper;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    // ── Momentum (Progress that feels earned) ──────────────────────────────────
    // A forward-looking read of the picture: what's been moving the *right* way lately — what to keep
    // doing. Each signal is only emitted when there's something to say.
    public System.Collections.Generic.List<Models.MomentumSignal> ComputeMomentumSignals(DateTime? asOf = null, string? partnerShortName = null)
    {
        // The partner is resolved once, up front, so every read below uses the same scope.
        partnerShortName = EffectivePartner(partnerShortName);
        // A null asOf means today; Date drops the time so goal and budget reads work on whole
        // days.
        var today = (asOf ?? DateTime.Today).Date;
        var signals = new System.Collections.Generic.List<Models.MomentumSignal>();

        // 1. Debt movement — net change across liabilities over the last week.
        var deltas = GetAccountBalanceDeltas(days: 7, partnerShortName: partnerShortName)
            .Where(d => d.DeltaAmount.HasValue && d.FavorableDirection != 0).ToList();
        // The deltas were already filtered to rows with an amount and a nonzero favorable
        // direction, so DeltaAmount!.Value below always reads a present amount.
        var debts = deltas.Where(d => d.IsLiability).ToList();
        if (debts.Count > 0)
        {
            // Example: liabilities moving -300 and +100 give net -200, so Direction is 1 and
            // Amount is 200. A net of exactly zero gives Direction 0.
            var net = debts.Sum(d => d.DeltaAmount!.Value); // negative when debt fell (the good direction)
            var mag = Math.Abs(net);
            // Amount holds only the magnitude, and the sign lives in Direction, which PhraseFact
            // later turns into wording.
            signals.Add(new Models.MomentumSignal
            {
                Key = "debt", Available = true,
                Direction = net < 0 ? 1 : (net > 0 ? -1 : 0),
                Amount = mag,
                Fact = net < 0 ? $"debt's down {mag:C0}" : $"debt ticked up {mag:C0}"
            });
        }

        // 2. Reserves growing — the savings buffer trending up.
        var savings = deltas.Where(d => !d.IsLiability && d.AccountSubtype != null && d.AccountSubtype.Contains("Savings", StringComparison.OrdinalIgnoreCase)).ToList();
        // Savings are non-liability accounts whose subtype contains "Savings" in any case. Here a
        // positive net is the good direction, the reverse of debt.
        if (savings.Count > 0)
        {
            var net = savings.Sum(d => d.DeltaAmount!.Value);
            var mag = Math.Abs(net);
            signals.Add(new Models.MomentumSignal
            {
                Key = "reserves", Available = true,
                Direction = net > 0 ? 1 : (net < 0 ? -1 : 0),
                Amount = mag,
                Fact = net > 0 ? $"the savings is up {mag:C0}" : $"the savings dipped {mag:C0}"
            });
        }

        // 3. On-track goals — dated, unfinished targets on pace versus behind, plus any that are complete.
        var progs = ComputeGoalProgresses(includeHidden: false, asOf: today, partnerShortName: partnerShortName);
        // Only goals with a target date that aren't finished are rated for pace. The completed
        // count comes from every visible goal, dated or not.
        var rated = progs.Where(g => g.Goal.TargetDate.HasValue && !g.IsComplete).ToList();
        var onTrack = rated.Count(g => g.IsOnTrack);
        var behind = rated.Count(g => !g.IsOnTrack);
        var completed = progs.Count(g => g.IsComplete);
        if (rated.Count > 0 || completed > 0)
        {
            // Unfavorable only when more goals are behind than on pace; otherwise more on pace,
            // or any finished goal, reads favorable.
            int goalDir = behind > onTrack ? -1 : (onTrack > behind || completed > 0 ? 1 : 0);
            // When goalDir is negative, one behind goal gets the singular fact and two or more get
            // "a couple".
            signals.Add(new Models.MomentumSignal
            {
                Key = "goals", Available = true, Direction = goalDir,
                Fact = goalDir < 0 ? (behind == 1 ? "a goal's behind its pace" : "a couple of goals are behind pace")
                                   : (completed > 0 ? "a goal just finished funding" : (onTrack == 1 ? "the goal's on pace" : "goals are on pace"))
            });
        }

        // 4. Spending on pace — month-to-date spending's running near or under the recent normal.
        try
        {
            // Both reads sit inside the try, so a failure in either drops only the spending
            // signal.
            var budgetStatuses = ComputeBudgetStatuses(asOf: today, partnerShortName: partnerShortName);
            var pulse = GetTransactionPulse(asOf: today, partnerShortName: partnerShortName);
            var anyOver = budgetStatuses.Any(b => b.IsOverBudget || b.IsOnPaceToOverspend);
            var onBudget = budgetStatuses.Count > 0 && !anyOver;
            // Example with an average of 1000: an MtdPace of 1200 exceeds 1150 and runs heavy,
            // while 1040 is at most 1050 and counts as under. Between 1050 and 1150 neither flag
            // is set, and the budgets decide. With no average, both flags are false.
            var chasingExpected = pulse.AvgMonthlySpending > 0 && pulse.MtdPace > pulse.AvgMonthlySpending * 1.15m;
            var underBudget = pulse.AvgMonthlySpending > 0 && pulse.MtdPace <= pulse.AvgMonthlySpending * 1.05m;
            if (budgetStatuses.Count > 0 || pulse.AvgMonthlySpending > 0)
            {
                // The unfavorable checks are tested first, so any over-budget line or heavy pace
                // wins over a favorable budget read.
                int spendDir = anyOver || chasingExpected ? -1 : (onBudget || underBudget ? 1 : 0);
                signals.Add(new Models.MomentumSignal
                {
                    Key = "spending", Available = true, Direction = spendDir,
                    Fact = spendDir < 0 ? "spending's running heavy this month" : "spending's within its usual range"
                });
            }
        }
        catch { /* pulse/forecast unavailable — skip that signal rather than break the whole read */ }

        // 5. Balance-transfer pace — if one is being tracked: on pace to beat the promo, or behind it.
        string btFile = "balance-transfers.csv";
        // The transfers are loaded from a fixed file with creation turned off and a null date
        // argument.
        bool createIfMissing = false;
        DateTime? today2 = null;
        var btList = LoadBalanceTransfers(btFile, createIfMissing, today2).Where(b => b.IsActive).ToList();
        if (btList.Count > 0)
        {
            // Behind when any active transfer trails its on-track mark by more than 5%.
            var behindPace = btList.Any(b => b.OnTrackPercent < -5m);
            signals.Add(new Models.MomentumSignal
            {
                Key = "bt", Available = true, Direction = behindPace ? -1 : 1,
                Fact = behindPace ? "the balance transfer's behind its promo pace" : "the balance transfer's on pace"
            });
        }

        // The list may be empty. Signals are added in the order debt, reserves, goals, spending,
        // balance transfer, and the headline phrases fav[0] and unfav[0], so this order decides
        // which fact leads.
        return signals;
    }

    // Count-based read of favorable versus unfavorable signals.
    public static Models.MomentumRegister ClassifyRegister(System.Collections.Generic.IReadOnlyList<Models.MomentumSignal> signals)
    {
        // A signal that is neither favorable nor unfavorable adds to neither count, so it can't
        // move the register.
        var fav = signals.Count(s => s.IsFavorable);
        var unfav = signals.Count(s => s.IsUnfavorable);
        var counted = fav + unfav;
        // Examples: 1 favorable alone gives GettingStarted, 3 favorable and none unfavorable give
        // Thriving, and 2 favorable give Steady. 0 favorable with 2 unfavorable gives Strained.
        // With both present, 3 against 1 (net 2) is Steady, 2 against 1 is Mixed, and 1 against 3
        // is Strained.
        if (counted < 2) return Models.MomentumRegister.GettingStarted;
        if (unfav == 0) return fav >= 3 ? Models.MomentumRegister.Thriving : Models.MomentumRegister.Steady;
        if (fav == 0) return Models.MomentumRegister.Strained;
        var net = fav - unfav;
        return net >= 2 ? Models.MomentumRegister.Steady : (net <= -2 ? Models.MomentumRegister.Strained : Models.MomentumRegister.Mixed);
    }

    // Phrasing variety: a seed built from the contributing signals, the register and the day of year
    // picks among templates, connectors and fact phrasings, so the headline holds steady within a day
    // and changes when the mix of signals changes.
    public static string ComposeMomentumHeadline(Models.MomentumRegister register, System.Collections.Generic.IReadOnlyList<Models.MomentumSignal> signals,
        DateTime? asOf = null, bool isDemo = false)
    {
        // Demo data gets fixed text for every register except GettingStarted, which still falls
        // through to the setup prompts.
        if (isDemo && register != Models.MomentumRegister.GettingStarted)
            return "This is the momentum read on the sample data — wins, milestones, and the next move, the way it'll read once your own goals and trackers are set up.";
        var today = asOf ?? DateTime.Today;
        var fav = signals.Where(s => s.IsFavorable).ToList();
        var unfav = signals.Where(s => s.IsUnfavorable).ToList();
        // The seed is computed once. Offsets such as seed + 10 and seed + 20 give each slot its
        // own pick, so the slots don't all land on the same index.
        var seed = HeadlineSeed(signals, register, today);

        // Mod keeps the index nonnegative even when the seed has wrapped to a negative value.
        static string Pick(int n, string[] options) => options[Mod(n, options.Length)];

        switch (register)
        {
            case Models.MomentumRegister.Thriving:
            {
                // At most two favorable facts are woven into a Thriving headline.
                var facts = WeaveFacts(fav, seed, 2);
                var pool = new[]
                {
                    $"{Pick(seed + 10, ["Good month", "Strong stretch", "Real momentum", "Nice run"])} — {facts}. {Pick(seed + 20, ["You've been moving the right way.", "That's real ground gained.", "Keep doing what you're doing.", "This is what progress looks like."])}",
                    $"{Cap(facts)} — {Pick(seed + 21, ["real momentum, and it's yours.", "that's a genuinely good run.", "you're moving the right way."])}",
                    $"{Pick(seed + 11, ["You're on a roll", "Solid month", "Good run going"])}: {facts}. {Pick(seed + 22, ["Nothing's working against you right now.", "The trajectory's pointing the right way."])}",
                };
                // Example: with three templates, a seed of 7 picks index 1.
                return Pick(seed, pool);
            }
            case Models.MomentumRegister.Steady:
            {
                // The fallback below covers a caller that passes Steady with no favorable signal.
                // A Steady register from ClassifyRegister always has at least one favorable
                // signal.
                if (fav.Count > 0)
                {
                    var pool = new[]
                    {
                        Pick(seed + 10, ["Holding steady", "On course", "Quietly on track"]) + " — " + PhraseFact(fav[0], seed + 1) + ", and nothing's pulling against the plan.",
                        Cap(PhraseFact(fav[0], seed + 1)) + ", and the plan's intact — " + Pick(seed + 20, ["steady as she goes.", "no drama, just forward.", "exactly where you want to be."]),
                        Pick(seed + 11, ["Steady month", "No surprises"]) + ": " + PhraseFact(fav[0], seed + 1) + ". " + Pick(seed + 21, ["Nothing on fire.", "The plan's holding."]),
                    };
                    return Pick(seed, pool);
                }
                return Pick(seed, ["Holding steady — nothing on fire, and the plan's intact.", "A quiet month, and that's fine — the plan's holding.", "Steady as she goes; nothing's pulling against the plan."]);
            }
            case Models.MomentumRegister.Mixed:
            {
                // A Mixed register from ClassifyRegister always has both kinds. The single-kind
                // branches below serve callers that pass Mixed with other signal lists.
                if (fav.Count > 0 && unfav.Count > 0)
                {
                    var pool = new[]
                    {
                        $"{Pick(seed + 10, ["Real progress where it counts", "Some genuine wins"])} — {PhraseFact(fav[0], seed + 1)}. The one soft spot: {PhraseFact(unfav[0], seed + 2)}.",
                        $"{Cap(PhraseFact(fav[0], seed + 1))}, though {PhraseFact(unfav[0], seed + 2)}. {Pick(seed + 20, ["Mixed, but moving.", "The tracker shows what closes the gap."])}",
                        $"A mixed month: {PhraseFact(fav[0], seed + 1)}, while {PhraseFact(unfav[0], seed + 2)}. {Pick(seed + 21, ["Net, you're still moving forward.", "Here's where the next bit of room is."])}",
                    };
                    return Pick(seed, pool);
                }
                if (unfav.Count > 0) return "A mixed month — " + PhraseFact(unfav[0], seed + 1) + ". The tracker shows the move with the most leverage.";
                if (fav.Count > 0) return Cap(PhraseFact(fav[0], seed + 1)) + ". Some real progress.";
                return "A mixed month, with a bit of both.";
            }
            case Models.MomentumRegister.Strained:
            {
                // The leading unfavorable fact is phrased with seed + 1. With none present, a
                // generic phrase stands in.
                var name = unfav.Count > 0 ? PhraseFact(unfav[0], seed + 1) : "a tighter stretch";
                if (fav.Count > 0)
                {
                    var pool = new[]
                    {
                        $"{Pick(seed + 10, ["Tighter month", "Rough stretch", "A harder month"])} — {name}. Even so, {PhraseFact(fav[0], seed + 2)}, and that's the part that compounds. {Pick(seed + 20, ["The tracker shows the move with the most leverage now.", "Here's where the next bit of room is."])}",
                        $"{Pick(seed + 11, ["Tougher month", "A heavier stretch"])}: {name}. Still, {PhraseFact(fav[0], seed + 2)} — {Pick(seed + 21, ["that matters more than one hard month.", "and that's the part that lasts."])}",
                    };
                    return Pick(seed, pool);
                }
                return Pick(seed, [
                    $"{Pick(seed + 12, ["Tighter month", "A harder month"])} — {name}. It happens, and it's recoverable. {Pick(seed + 22, ["The tracker shows the move with the most leverage right now.", "Here's where the most leverage is."])}",
                    $"Rough stretch — {name}. {Pick(seed + 23, ["That's exactly what the plan is for; here's the next move that helps most.", "No drama — here's where the most leverage is."])}",
                ]);
            }
            // Default covers GettingStarted and any other register value with prompts to set a
            // first goal.
            default:
                return Pick(seed, [
                    "Set one goal and BrimeMex starts tracking your wins here — pick the thing you most want to move.",
                    "Pick one target — a savings goal or a debt to clear — and your momentum starts showing up here.",
                    "Once you set a goal, this is where your real progress shows. Start with the thing you most want to move.",
                ]);
        }
    }

    // Turns a signal into a short clause for the headline, with a few seed-picked phrasings per key
    // and direction; the amount is worked in when the signal carries one.
    private static string PhraseFact(Models.MomentumSignal s, int seed)
    {
        static string Pick(int n, string[] options) => options[Mod(n, options.Length)];

        // C0 formats in the current culture's currency with no decimals.
        var amt = s.Amount.HasValue ? $"{s.Amount.Value:C0}" : null;
        // A Direction of zero or less takes each key's second phrasing set. An unknown key falls
        // back to the signal's stored Fact.
        return s.Key switch
        {
            "debt" => s.Direction > 0
                ? (amt != null ? Pick(seed, ["debt's down " + amt, "you knocked " + amt + " off the debt", "the debt shrank by " + amt]) : Pick(seed, ["debt's heading down", "the debt's shrinking"]))
                : (amt != null ? Pick(seed, ["debt edged up " + amt, "the debt grew " + amt, "debt's up " + amt + " this stretch"]) : Pick(seed, ["debt edged up", "the debt grew a little"])),
            "reserves" => s.Direction > 0
                ? (amt != null ? Pick(seed, ["the savings is up " + amt, "savings grew " + amt, "you put " + amt + " into savings"]) : Pick(seed, ["the savings is growing", "reserves are building"]))
                : (amt != null ? Pick(seed, ["the savings dipped " + amt, "savings drew down " + amt, amt + " came out of savings"]) : Pick(seed, ["the savings dipped", "reserves drew down a bit"])),
            "goals" => s.Direction > 0
                ? Pick(seed, ["the goals are on pace", "your goals are tracking", "the goals are tracking nicely"])
                : Pick(seed, ["a goal's behind its pace", "one goal slipped behind pace", "a goal's running behind"]),
            "spending" => s.Direction > 0
                ? Pick(seed, ["spending's within its usual range", "spending stayed in its normal lane", "spending held to the usual"])
                : Pick(seed, ["spending ran heavy this month", "it's been a heavier spend month", "spending's running hot"]),
            "bt" => s.Direction > 0
                ? Pick(seed, ["the balance transfer's on pace", "the BT's tracking to beat the promo", "the transfer's ahead of the clock"])
                : Pick(seed, ["the balance transfer's behind its promo pace", "the BT's lagging the promo clock", "the transfer's behind the clock"]),
            _ => s.Fact
        };
    }

    // Joins up to max phrased facts; with two, a seed-picked connector (", plus" or ", and") links them.
    private static string WeaveFacts(System.Collections.Generic.IReadOnlyList<Models.MomentumSignal> favorable, int seed, int max)
    {
        // Each fact's picker is offset by 7 per position. Example: with a seed of 5, the first
        // fact uses 5 and the second uses 12.
        var phrased = favorable.Take(max).Select((s, i) => PhraseFact(s, seed + i * 7)).ToList();
        // An empty favorable list still yields a usable clause.
        if (phrased.Count == 0) return "things are moving the right way";
        if (phrased.Count == 1) return phrased[0];
        // An odd seed joins the facts with ", plus", and an even one with ", and". Mod treats
        // negative seeds the same way.
        return Mod(seed, 2) != 0 ? $"{phrased[0]}, plus {phrased[1]}" : $"{phrased[0]}, and {phrased[1]}";
    }

    // Deterministic, process-stable seed (string hashing in .NET Core randomizes per run).
    // Counted signals are sorted by key first so their position in the list can't shift the seed.
    private static int HeadlineSeed(System.Collections.Generic.IReadOnlyList<Models.MomentumSignal> signals, Models.MomentumRegister register, DateTime date)
    {
        // Example: favorable debt and unfavorable goals give "debt+;goals-;". Any direction that
        // isn't positive is written as "-".
        var contributing = string.Concat(signals.Where(s => s.Counts).OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => s.Key + (s.Direction > 0 ? "+" : "-") + ";"));
        unchecked
        {
            // Unchecked lets the multiplication wrap, so the seed may be negative. DayOfYear
            // changes the seed each day, while the same mix and register keep it fixed within the
            // day.
            return StableHash(contributing) * 31 + (int)register * 101 + date.DayOfYear;
        }
    }

    private static int StableHash(string s)
    {
        // Each character folds in as h * 31 + ch, so order matters: "ab" and "ba" hash
        // differently.
        var h = 23;
        foreach (var ch in s)
            h = h * 31 + ch;
        return h;
    }

    private static int Mod(int x, int n)
    {
        // C# % keeps the dividend's sign. Example: Mod(-7, 3) takes -7 % 3 = -1 and returns 2.
        var r = x % n;
        return r < 0 ? r + n : r;
    }

    /// <summary>
    /// Upper-cases only the first character, using invariant rules. Null or empty input is returned
    /// as is.
    /// </summary>
    private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public Models.MomentumRead ReadMomentum(DateTime? asOf = null, string? partnerShortName = null)
    {
        // The signals are computed once and shared by the register and the headline, so both
        // describe the same read. IsDemoData picks the demo wording.
        var signals = ComputeMomentumSignals(asOf, partnerShortName);
        var reg = ClassifyRegister(signals);
        return new Models.MomentumRead
        {
            Register = reg,
            Headline = ComposeMomentumHeadline(reg, signals, asOf, IsDemoData()),
            Signals = signals
        };
    }

    public System.Collections.Generic.IReadOnlyList<Models.MoneyStateCloseRecord> ReadMoneyStateCloses()
    {
        // Rows that parse to null are dropped. The rest are sorted by close date and then by
        // archive time, both descending, so the latest close comes first.
        return ReadCsv(MoneyStateClosesFile)
            .Select(ParseMoneyStateClose)
            .Where(r => r != null)
            .Cast<Models.MoneyStateCloseRecord>()
            .OrderByDescending(r => r.CloseDate)
            .ThenByDescending(r => r.ArchivedAtLocal)
            .ToList();
    }

    /// <summary>
    /// Returns null when no close rows exist.
    /// </summary>
    public Models.MoneyStateCloseRecord? GetLatestMoneyStateClose() => ReadMoneyStateCloses().FirstOrDefault();

    public System.Collections.Generic.IReadOnlyList<Models.MoneyStateCloseLine> ReadMoneyStateCloseLines(Models.MoneyStateCloseRecord record)
    {
        // A line belongs to a record when both the close date and the exact archive timestamp
        // match. This keeps two closes on the same date apart.
        return ReadCsv(MoneyStateCloseLinesFile)
            .Select(ParseMoneyStateCloseLine)
            .Where(line => line != null && line.CloseDate == record.CloseDate.Date && line.ArchivedAtLocal == record.ArchivedAtLocal)
            .Cast<Models.MoneyStateCloseLine>()
            .OrderBy(line => line.SortOrder)
            .ToList();
    }

    public Models.MoneyStateCloseRecord ArchiveMoneyStateClose(Models.MoneyStateCloseDraft draft)
    {
        // A default close date becomes today and a default archive time becomes now.
        var closeDate = (draft.CloseDate == default ? DateTime.Today : draft.CloseDate).Date;
        var archivedAt = draft.ArchivedAtLocal == default ? DateTime.Now : draft.ArchivedAtLocal;
        var decisionNote = Limit(draft.DecisionNote, 240);
        var snapshotCount = Math.Max(0, draft.SnapshotCount);
        // A decision counts as recorded only when the mode is "record" in any case and the
        // trimmed-to-240 note is not blank. Otherwise the status is Skipped and the note is
        // emptied.
        var hasRecordedNote = string.Equals(draft.DecisionMode, "record", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(decisionNote);
        // Blank fields get fallbacks. The period label becomes the close month and year. The file
        // text becomes a count, such as "1 snapshot row", or a plural like "12 snapshot rows".
        var record = new Models.MoneyStateCloseRecord
        {
            CloseDate = closeDate,
            ArchivedAtLocal = archivedAt,
            PeriodLabel = string.IsNullOrWhiteSpace(draft.PeriodLabel) ? closeDate.ToString("MMMM yyyy", CultureInfo.CurrentCulture) : Limit(draft.PeriodLabel, 60),
            SnapshotCount = snapshotCount,
            DecisionStatus = hasRecordedNote ? "Recorded" : "Skipped",
            DecisionNote = hasRecordedNote ? decisionNote : "",
            CloseNote = Limit(draft.CloseNote, 240),
            CloseMark = Limit(draft.CloseMark, 32),
            LocalFileText = string.IsNullOrWhiteSpace(draft.LocalFileText) ? $"{snapshotCount:N0} snapshot row{(snapshotCount == 1 ? "" : "s")}" : Limit(draft.LocalFileText, 120),
            LastImportText = string.IsNullOrWhiteSpace(draft.LastImportText) ? $"closed {closeDate:MMM d, yyyy}" : Limit(draft.LastImportText, 120)
        };

        // The header has to exist before the append, so the first row lands under the column
        // names.
        EnsureMoneyStateClosesFile();
        // The close date is written as yyyy-MM-dd and the archive time in round-trip "o" form,
        // both in invariant culture. These are the two values that later link lines back to this
        // close.
        AppendCsvRow(MoneyStateClosesFile, new Dictionary<string, string>
        {
            ["CloseDate"] = record.CloseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["ArchivedAtLocal"] = record.ArchivedAtLocal.ToString("o", CultureInfo.InvariantCulture),
            ["PeriodLabel"] = record.PeriodLabel,
            ["SnapshotCount"] = record.SnapshotCount.ToString(CultureInfo.InvariantCulture),
            ["DecisionStatus"] = record.DecisionStatus,
            ["DecisionNote"] = record.DecisionNote,
            ["CloseNote"] = record.CloseNote,
            ["CloseMark"] = record.CloseMark,
            ["LocalFileText"] = record.LocalFileText,
            ["LastImportText"] = record.LastImportText
        });
        // The returned record carries the trimmed and defaulted values. Passing it to
        // SaveMoneyStateCloseLines gives its lines the same date and timestamp key.
        return record;
    }

    public void SaveMoneyStateCloseLines(Models.MoneyStateCloseRecord record, System.Collections.Generic.IEnumerable<Models.MoneyStateCloseLine> lines)
    {
        EnsureMoneyStateCloseLinesFile();
        // Lines are written in SortOrder order. Negative sort orders are clamped to 0, and every
        // text field is length-limited.
        foreach (var line in lines.OrderBy(l => l.SortOrder))
        {
            AppendCsvRow(MoneyStateCloseLinesFile, new Dictionary<string, string>
            {
                ["CloseDate"] = record.CloseDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["ArchivedAtLocal"] = record.ArchivedAtLocal.ToString("o", CultureInfo.InvariantCulture),
                ["Section"] = Limit(line.Section, 60),
                ["SortOrder"] = Math.Max(0, line.SortOrder).ToString(CultureInfo.InvariantCulture),
                ["Label"] = Limit(line.Label, 60),
                ["Text"] = Limit(line.Text, 240),
                ["Href"] = Limit(line.Href, 240)
            });
        }
    }

    private void EnsureMoneyStateClosesFile()
    {
        // The header is written only when the file is absent; an existing file is left untouched.
        if (!DataFileExists(MoneyStateClosesFile))
            WriteDataText(MoneyStateClosesFile, MoneyStateClosesHeader + Environment.NewLine);
    }

    private void EnsureMoneyStateCloseLinesFile()
    {
        if (!DataFileExists(MoneyStateCloseLinesFile))
            WriteDataText(MoneyStateCloseLinesFile, MoneyStateCloseLinesHeader + Environment.NewLine);
    }

    private string BuildMobileGreeting()
    {
        // A request scoped to a partner gets no greeting.
        if (IsRequestScopedToPartner)
            return "";

        try
        {
            var partners = LoadPartners("partners.csv");
            // Prefers the partner whose role is "primary" in any case, then the first partner.
            // With no partners this is null.
            var primary = partners.FirstOrDefault(p => string.Equals(p.Role, "primary", StringComparison.OrdinalIgnoreCase)) ?? partners.FirstOrDefault();
            // Uses ShortName when it isn't blank, otherwise the first space-separated word of
            // Name. Any exception while loading or reading partners returns an empty greeting.
            var firstName = FirstNonEmpty(
                primary?.ShortName,
                primary?.Name.Split(' ', StringSplitOptions.None).FirstOrDefault());
            return string.IsNullOrWhiteSpace(firstName) ? "" : $"Hi {firstName}.";
        }
        catch
        {
            return "";
        }
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that isn't null or whitespace, trimmed, or "" when none
        // qualifies.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
    }

    private static string Money0Mobile(decimal value)
    {
        // Uses invariant N0 grouping with a dollar sign prefixed. Example: 1234.4 gives "$1,234",
        // and -50 gives "$-50".
        return "$" + value.ToString("N0", CultureInfo.InvariantCulture);
    }
}
