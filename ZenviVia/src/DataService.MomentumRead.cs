using System;using System.Collections.Generic;using System.Linq;using ZenviVia.Core;namespace ZenviVia.Services{
// The "now" read asks the live question: "are we making ground right now?" It is the engine behind the Now headline.
//
// It does not total anything. It reads the tracked signals (debt, savings, goals, spending, balance transfers) and asks of each
// whether the last stretch left it better off or worse off. Then it composes ONE line across those answers.
//
// THE BOUNDARY: the headline is generated from a small message library, the way a time-of-day greeting is. There are lots of
// variants so it doesn't repeat day to day, but there is NO LLM and NO data leaving the machine.
//
// FOUR REGISTERS, NEVER A SCORE. Thriving → "real momentum, and it's yours." Steady → "quietly on track." Mixed → "real progress
// where it counts; here's where the next bit of room is." Strained → "tighter month, and it's recoverable."
// The difference between this and a grade is the difference between a coach and an accountant.
public partial class DataService{
    public System.Collections.Generic.List<MomentumSignal> ComputeMomentumSignals(DateTime? asOf = null, string partnerShortName = null) {
        partnerShortName = EffectivePartner(partnerShortName);
        // The time is dropped so that every call on the same day reads the same window and seeds
        // the same headline.
        var today = (asOf ?? DateTime.Today).Date;
        var signals = new List<MomentumSignal>();
        // Debt and savings, split by what the account is for. When the family moves money between their own accounts, one goes
        // down and the other goes up. So checking is left out: it is just money cycling through a pay period, and it says
        // nothing either way.
        var deltas = GetAccountBalanceDeltas(7, partnerShortName).Where(d => d.DeltaAmount.HasValue && d.FavorableDirection != 0).ToList();
        var liab = deltas.Where(d => d.IsLiability).ToList();
        // A falling liability total is favorable, so the direction is the inverse of the sign of
        // the net delta. Amount always holds the magnitude.
        if (liab.Count > 0) { var nd = liab.Sum(d => d.DeltaAmount!.Value); var a = Math.Abs(nd); var dir = nd < 0 ? 1 : nd > 0 ? -1 : 0; signals.Add(new MomentumSignal{Key="debt",Available=true,Direction=dir,Amount=a,Fact=nd<0?$"debt's down {a:C0}":$"debt ticked up {a:C0}"}); }
        // Savings only, and directional: savings rose or it did not.
        var res = deltas.Where(d => !d.IsLiability && d.AccountSubtype != null && d.AccountSubtype.Contains("Savings", StringComparison.OrdinalIgnoreCase)).ToList();
        // Only liabilities and accounts whose subtype contains "Savings" (in any case) feed a
        // signal. Other asset deltas are read but ignored.
        if (res.Count > 0) { var nr = res.Sum(d => d.DeltaAmount!.Value); var a = Math.Abs(nr); signals.Add(new MomentumSignal{Key="reserves",Available=true,Direction=nr>0?1:nr<0?-1:0,Amount=a,Fact=nr>0?$"the savings is up {a:C0}":$"the savings dipped {a:C0}"}); }
        // ── GOALS ── measured against each goal's own recorded pace
        var goals = ComputeGoalProgresses(false, today, partnerShortName);
        var paced = goals.Where(g => g.CanBePaced).ToList();
        int onTrack = paced.Count(g => g.IsOnTrack), behind = paced.Count(g => !g.IsOnTrack), completed = goals.Count(g => g.IsComplete);
        // A tie between on-track and behind goals leans favorable only when some goal is complete,
        // and otherwise stays neutral. Completed goals are counted across all goals, including
        // those that cannot be paced.
        if (paced.Count>0 || completed>0) { int dir = behind>onTrack?-1:(onTrack>behind || completed>0?1:0); signals.Add(new MomentumSignal{Key="goals",Available=true,Direction=dir,Fact=dir<0?(behind==1?"a goal's behind its pace":"a couple of goals are behind pace"):completed>0?"a goal just finished funding":(onTrack==1?"the goal's on pace":"goals are on pace")}); }
        // ── SPENDING ── budgets, and this month's pace against the usual month
        try { var budgets = ComputeBudgetStatuses(today, partnerShortName); var pulse = GetTransactionPulse(today, partnerShortName, true); bool over = budgets.Any(b => b.IsOverBudget || b.IsOnPaceToOverspend); bool under = budgets.Count > 0 && !over; bool heavyEnv = pulse.AvgMonthlySpending > 0m && pulse.CanProjectMonthEnd; bool heavy = heavyEnv && pulse.MtdPace > pulse.AvgMonthlySpending*1.15m; bool light = heavyEnv && pulse.MtdPace <= pulse.AvgMonthlySpending*1.05m;
            if (budgets.Count>0 || pulse.AvgMonthlySpending>0m){ int dir = over||heavy?-1:(under||light?1:0); signals.Add(new MomentumSignal{Key="spending",Available=true,Direction=dir,Fact=dir<0?"spending's running heavy this month":"spending's within its usual range"}); }
        } catch { }
        // ── BALANCE TRANSFER ── measured against each active transfer's promo pace, once that pace is established
        var btx = LoadBalanceTransfers().Where(b => b.IsActive).ToList();
        // While no transfer is behind and some still lack an established pace, the signal is added
        // with Available false and direction 0. It is shown but says nothing either way. A
        // transfer counts as behind only once its pace is established and more than 5 points off.
        if (btx.Count > 0) { bool behind2 = btx.Any(b => b.PaceIsEstablished && b.OnTrackPercent < -5m); bool all = btx.All(b => b.PaceIsEstablished); signals.Add(new MomentumSignal{Key="bt",Available=behind2||all,Direction=behind2?-1:(all?1:0),Fact=behind2?"the balance transfer's behind its promo pace":(all?"the balance transfer's on pace":"balance-transfer pace is not established yet")}); }
        return signals;
    }
    public static MomentumRegister ClassifyRegister(IReadOnlyList<MomentumSignal> signals) {
        int favorable=signals.Count(s=>s.IsFavorable), unfavorable=signals.Count(s=>s.IsUnfavorable);
        // Fewer than two directional signals is too little to read, so the register is
        // GettingStarted, even if the one signal is strongly good or bad.
        if (favorable+unfavorable<2) return MomentumRegister.GettingStarted;
        // Any unfavorable signal rules out Thriving and Steady here. Thriving needs at least three
        // favorable signals.
        if (unfavorable==0) return favorable>=3?MomentumRegister.Thriving:MomentumRegister.Steady;
        if (favorable==0) return MomentumRegister.Strained;
        // With both kinds present, a margin of two or more decides the register. Otherwise it is
        // Mixed. For example, 3 favorable and 1 unfavorable gives net 2, which is Steady. 2 and 1
        // gives Mixed. 1 and 3 gives Strained.
        int net=favorable-unfavorable; if (net>=2) return MomentumRegister.Steady; if (net<=-2) return MomentumRegister.Strained; return MomentumRegister.Mixed;
    }
    // Composes the one line FROM the signals. It is name-agnostic by construction, because there is no way to ask for a partner's
    // name here. The daily seed makes the wording move day to day.
    public static string ComposeMomentumHeadline(MomentumRegister register,System.Collections.Generic.IReadOnlyList<MomentumSignal> signals,DateTime? asOf=null,bool isDemo=false) {
        // ── THE DEMO GATE ── on the example household, any register other than Thriving gets one fixed line about the example data.
        if (isDemo && register != MomentumRegister.Thriving) return "This is the momentum read on the example data — wins, milestones, and what's still open, the way it'll read once your own goals and trackers are set up.";
        var date = (asOf ?? DateTime.Today);
        var fav = signals.Where(s=>s.IsFavorable).ToList(); var unfav = signals.Where(s=>s.IsUnfavorable).ToList();
        int seed = HeadlineSeed(signals,register,date);
        switch (register) {
            case MomentumRegister.Thriving: {
                string w=WeaveFacts(fav,seed,2);
                // Each Pick slot passes its own first argument (0, 10, 20 and so on). This lets
                // the opening, body and closing vary on their own rather than moving in lockstep
                // under one seed.
                return Pick(0,new[]{$"{Pick(10,new[]{"Good month","Strong stretch","Real momentum","Nice run"},seed)} — {w}. {Pick(20,new[]{"You've been moving the right way.","That's real ground gained.","The numbers moved your way.","This is what progress looks like."},seed)}", $"{Cap(w)} — {Pick(21,new[]{"real momentum, and it's yours.","that's a genuinely good run.","you're moving the right way."},seed)}", $"{Pick(11,new[]{"You're on a roll","Solid month","Good run going"},seed)}: {w}. {Pick(22,new[]{"Nothing's working against you right now.","The trajectory's pointing the right way."},seed)}"},seed); }
            case MomentumRegister.Steady:
                if (fav.Count>0) {
                    return Pick(0,new[]{$"{Pick(10,new[]{"Holding steady","On course","Quietly on track"},seed)} — {Phrase(fav[0],1,seed)}, and nothing's pulling against the plan.", $"{Cap(Phrase(fav[0],1,seed))}, and the plan's intact — {Pick(20,new[]{"steady as she goes.","no drama, just forward.","exactly where you want to be."},seed)}", $"{Pick(11,new[]{"Steady month","No surprises"},seed)}: {Phrase(fav[0],1,seed)}. {Pick(21,new[]{"Nothing on fire.","The plan's holding."},seed)}"},seed); }
                return Pick(0,new[]{"Holding steady — nothing on fire, and the plan's intact.","A quiet month, and that's fine — the plan's holding.","Steady as she goes; nothing's pulling against the plan."},seed);
            case MomentumRegister.Mixed:
                if (fav.Count>0 && unfav.Count>0) {
                    return Pick(0,new[]{$"{Pick(10,new[]{"Real progress where it counts","Some genuine wins"},seed)} — {Phrase(fav[0],1,seed)}. The one soft spot: {Phrase(unfav[0],2,seed)}.", $"{Cap(Phrase(fav[0],1,seed))}, though {Phrase(unfav[0],2,seed)}. {Pick(20,new[]{"Mixed, but moving.","The tracker shows what's still open."},seed)}", $"A mixed month: {Phrase(fav[0],1,seed)}, while {Phrase(unfav[0],2,seed)}. {Pick(21,new[]{"Net, you're still moving forward.","Here's where the next bit of room is."},seed)}"},seed); }
                if (unfav.Count>0) return $"A mixed month — {Phrase(unfav[0],1,seed)}. The tracker shows what's still open.";
                if (fav.Count>0) return $"{Cap(Phrase(fav[0],1,seed))}. Some real progress.";
                return "A mixed month, with a bit of both.";
            case MomentumRegister.Strained: {
                // Strained can be reached with no unfavorable signal only through the net rule.
                // That is not possible once favorable is 0, but the fallback clause keeps the line
                // well-formed anyway.
                string w = unfav.Count>0?Phrase(unfav[0],1,seed):"a tighter stretch";
                if (fav.Count>0) { return Pick(0,new[]{$"{Pick(10,new[]{"Tighter month","Rough stretch","A harder month"},seed)} — {w}. Even so, {Phrase(fav[0],2,seed)}, and that's the part that compounds. {Pick(20,new[]{"The tracker shows what's still open.","Here's where the next bit of room is."},seed)}", $"{Pick(11,new[]{"Tougher month","A heavier stretch"},seed)}: {w}. Still, {Phrase(fav[0],2,seed)} — {Pick(21,new[]{"that matters more than one hard month.","and that's the part that lasts."},seed)}"},seed); }
                return Pick(0,new[]{$"{Pick(12,new[]{"Tighter month","A harder month"},seed)} — {w}. It happens, and it's recoverable. {Pick(22,new[]{"The tracker shows what's still open right now.","The tracker lists what's still open."},seed)}", $"Rough stretch — {w}. {Pick(23,new[]{"That's exactly what the plan is for; the tracker lists what's still open.","No drama — the tracker lists what's still open."},seed)}"},seed); }
            default:
                return Pick(0,new[]{"Set one goal and BrimeMex starts tracking your wins here — pick the thing you most want to move.","Pick one target — a savings goal or a debt to clear — and your momentum starts showing up here.","Once you set a goal, this is where your real progress shows. Start with the thing you most want to move."},seed);
        }
    }
    // One signal as a short clause. Each clause is worded a few ways so that repeats stay rare.
    static string PhraseFact(MomentumSignal s,int seed) {
        var amt = s.Amount.HasValue?$"{s.Amount.Value:C0}":null;
        switch (s.Key) {
            case "debt":
                if (s.Direction>0) return amt==null?PickPhrase(new[]{"debt's heading down","the debt's shrinking"},seed):PickPhrase(new[]{$"debt's down {amt}",$"you knocked {amt} off the debt",$"the debt shrank by {amt}"},seed);
                return amt==null?PickPhrase(new[]{"debt edged up","the debt grew a little"},seed):PickPhrase(new[]{$"debt edged up {amt}",$"the debt grew {amt}",$"debt's up {amt} this stretch"},seed);
            case "reserves":
                if (s.Direction>0) return amt==null?PickPhrase(new[]{"the savings is growing","reserves are building"},seed):PickPhrase(new[]{$"the savings is up {amt}",$"savings grew {amt}",$"you put {amt} into savings"},seed);
                return amt!=null?PickPhrase(new[]{$"the savings dipped {amt}",$"savings drew down {amt}",$"{amt} came out of savings"},seed):PickPhrase(new[]{"the savings dipped","reserves drew down a bit"},seed);
            case "goals":
                return s.Direction>0?PickPhrase(new[]{"the goals are on pace","your goals are tracking","the goals are tracking nicely"},seed):PickPhrase(new[]{"a goal's behind its pace","one goal slipped behind pace","a goal's running behind"},seed);
            case "spending":
                return s.Direction>0?PickPhrase(new[]{"spending's within its usual range","spending stayed in its normal lane","spending held to the usual"},seed):PickPhrase(new[]{"spending ran heavy this month","it's been a heavier spend month","spending's running hot"},seed);
            case "bt":
                return s.Direction>0?PickPhrase(new[]{"the balance transfer's on pace","the BT's tracking to beat the promo","the transfer's ahead of the clock"},seed):PickPhrase(new[]{"the balance transfer's behind its promo pace","the BT's lagging the promo clock","the transfer's behind the clock"},seed);
            default:
                return s.Fact;
        }
    }
    // Each fact gets its own seed, so two facts in one line don't land on the same variant.
    static string WeaveFacts(IReadOnlyList<MomentumSignal> favorable,int seed,int max) {
        // Offsetting each fact's seed by 7 keeps two facts in one line from drawing the same
        // variant index.
        var facts=favorable.Take(max).Select((s,i)=>PhraseFact(s,seed+i*7)).ToList();
        if (facts.Count==0) return "things are moving the right way";
        if (facts.Count==1) return facts[0];
        // The seed's parity chooses the joining word, so it also changes from day to day.
        return Mod(seed,2)!=0?facts[0]+", plus "+facts[1]:facts[0]+", and "+facts[1];
    }
    /// <summary>
    /// A null or empty string is returned unchanged. Only the first character is upper-cased, using
    /// invariant culture.
    /// </summary>
    static string Cap(string s) { if (string.IsNullOrEmpty(s)) return s; return char.ToUpperInvariant(s[0])+s[1..]; }
    /// <summary>
    /// The seed depends only on the counted signals' keys and directions, sorted by key with
    /// ordinal comparison, plus the register and the day of the year. The same household state on
    /// the same day always yields the same seed, no matter what order the signals were added in.
    /// Amounts are left out, so a small change in a figure keeps the wording. unchecked lets the
    /// multiply-by-31 wrap instead of throwing. For example, with no counted signals, raw is empty
    /// and the result is 23*31 + register*101 + DayOfYear, which is 713 + register*101 + day.
    /// </summary>
    static int HeadlineSeed(IReadOnlyList<MomentumSignal> signals, MomentumRegister register, DateTime date) { unchecked { int h=23; string raw=System.Linq.Enumerable.Aggregate(signals.Where(s=>s.Counts).OrderBy(s=>s.Key,StringComparer.Ordinal).Select(s=>s.Key+(s.Direction>0?"+":"-")+";"), "", (a,x)=>a+x); foreach (char c in raw) h=h*31+c; return h*31+(int)register*101+date.DayOfYear; } }
    // A STABLE HASH, not string.GetHashCode: the latter is randomized per process, which would make the daily headline differ
    // between launches and destroy the reproducibility this whole mechanism exists to provide.
    static int StableHash(string s) { unchecked { int h=23; foreach (char c in s) h=h*31+c; return h; } }
    /// <summary>
    /// C# % keeps the sign of the dividend, and the wrapped seed can be negative. This folds it
    /// back into the range 0..n-1. For example, Mod(-7,3) gives ((-1)+3)%3 = 2, where -7%3 alone
    /// would give -1.
    /// </summary>
    static int Mod(int x,int n)=>((x%n)+n)%n;
    // The template pickers: slot offsets the seed so separate slots in one line land on different
    // variants; Phrase words one signal for its slot.
    static string Pick(int slot,string[] options,int seed)=>options[Mod(seed+slot,options.Length)];
    static string PickPhrase(string[] options,int seed)=>options[Mod(seed,options.Length)];
    static string Phrase(MomentumSignal s,int slot,int seed)=>PhraseFact(s,seed+slot);
    public MomentumRead ReadMomentum(DateTime? asOf=null,string partnerShortName=null){ var s=ComputeMomentumSignals(asOf,partnerShortName); var r=ClassifyRegister(s); return new MomentumRead{Register=r,Headline=ComposeMomentumHeadline(r,s,asOf,IsDemoData()),Signals=s}; }
    /// <summary>
    /// Rows that fail to parse become null and are dropped by OfType. The newest close date comes
    /// first. Several closes on the same date are ordered by archive time, newest first.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MoneyStateCloseRecord> ReadMoneyStateCloses() =>ReadCsv(MoneyStateClosesFile).Select(ParseMoneyStateClose).OfType<MoneyStateCloseRecord>().OrderByDescending(r=>r.CloseDate).ThenByDescending(r=>r.ArchivedAtLocal).ToList();
    /// <summary>
    /// Returns null when no close has been archived or none of the rows parse.
    /// </summary>
    public MoneyStateCloseRecord? GetLatestMoneyStateClose() =>ReadMoneyStateCloses().FirstOrDefault();
    /// <summary>
    /// A line belongs to a close only when both the close date and the archive timestamp match.
    /// This keeps apart several closes archived for the same date. Both the record and the lines
    /// write the timestamp in round-trip "o" form, so the comparison survives the CSV.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MoneyStateCloseLine> ReadMoneyStateCloseLines(MoneyStateCloseRecord record) =>ReadCsv(MoneyStateCloseLinesFile).Select(ParseMoneyStateCloseLine).OfType<MoneyStateCloseLine>().Where(line=>line.CloseDate==record.CloseDate.Date&&line.ArchivedAtLocal==record.ArchivedAtLocal).OrderBy(line=>line.SortOrder).ToList();
    /// <summary>
    /// Missing dates default to today and to now. A decision is Recorded only when the mode is
    /// "record" (in any case) and the note, after trimming to 240, is not blank. Otherwise the note
    /// is cleared. Blank labels and texts are filled from the close date and snapshot count, for
    /// example "1 snapshot row" or "3 snapshot rows". The header is ensured before the first
    /// append, so a new file starts with its columns.
    /// </summary>
    public MoneyStateCloseRecord ArchiveMoneyStateClose(MoneyStateCloseDraft draft){var closeDate=draft.CloseDate==default?DateTime.Today:draft.CloseDate.Date;var archivedAt=draft.ArchivedAtLocal==default?DateTime.Now:draft.ArchivedAtLocal;var decisionNote=Limit(draft.DecisionNote,240);var snapshotCount=Math.Max(0,draft.SnapshotCount);var recorded=string.Equals(draft.DecisionMode,"record",StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(decisionNote);var record=new MoneyStateCloseRecord{CloseDate=closeDate,ArchivedAtLocal=archivedAt,PeriodLabel=string.IsNullOrWhiteSpace(draft.PeriodLabel)?closeDate.ToString("MMMM yyyy",System.Globalization.CultureInfo.CurrentCulture):Limit(draft.PeriodLabel,60),SnapshotCount=snapshotCount,DecisionStatus=recorded?"Recorded":"Skipped",DecisionNote=recorded?decisionNote:"",CloseNote=Limit(draft.CloseNote,240),CloseMark=Limit(draft.CloseMark,32),LocalFileText=string.IsNullOrWhiteSpace(draft.LocalFileText)?$"{snapshotCount:N0} snapshot row{(snapshotCount==1?"":"s")}":Limit(draft.LocalFileText,120),LastImportText=string.IsNullOrWhiteSpace(draft.LastImportText)?$"closed {closeDate:MMM d, yyyy}":Limit(draft.LastImportText,120)};EnsureMoneyStateClosesFile();AppendCsvRow(MoneyStateClosesFile,new(){["CloseDate"]=record.CloseDate.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),["ArchivedAtLocal"]=record.ArchivedAtLocal.ToString("o",System.Globalization.CultureInfo.InvariantCulture),["PeriodLabel"]=record.PeriodLabel,["SnapshotCount"]=record.SnapshotCount.ToString(System.Globalization.CultureInfo.InvariantCulture),["DecisionStatus"]=record.DecisionStatus,["DecisionNote"]=record.DecisionNote,["CloseNote"]=record.CloseNote,["CloseMark"]=record.CloseMark,["LocalFileText"]=record.LocalFileText,["LastImportText"]=record.LastImportText});return record;}
    /// <summary>
    /// Lines are written in SortOrder, and a negative SortOrder is stored as 0. Each line is keyed
    /// to its close by the same date and timestamp that the reader matches on. Passing no lines
    /// still creates the file with its header.
    /// </summary>
    public void SaveMoneyStateCloseLines(MoneyStateCloseRecord record,System.Collections.Generic.IEnumerable<MoneyStateCloseLine> lines){EnsureMoneyStateCloseLinesFile();foreach(var line in lines.OrderBy(line=>line.SortOrder))AppendCsvRow(MoneyStateCloseLinesFile,new(){["CloseDate"]=record.CloseDate.Date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),["ArchivedAtLocal"]=record.ArchivedAtLocal.ToString("o",System.Globalization.CultureInfo.InvariantCulture),["Section"]=Limit(line.Section,60),["SortOrder"]=Math.Max(0,line.SortOrder).ToString(System.Globalization.CultureInfo.InvariantCulture),["Label"]=Limit(line.Label,60),["Text"]=Limit(line.Text,240),["Href"]=Limit(line.Href,240)});}
    /// <summary>
    /// The header is written only when the file is absent, so an existing archive is never
    /// overwritten.
    /// </summary>
    private void EnsureMoneyStateClosesFile(){if(!DataFileExists(MoneyStateClosesFile))WriteDataText(MoneyStateClosesFile,MoneyStateClosesHeader+System.Environment.NewLine);}
    private void EnsureMoneyStateCloseLinesFile(){if(!DataFileExists(MoneyStateCloseLinesFile))WriteDataText(MoneyStateCloseLinesFile,MoneyStateCloseLinesHeader+System.Environment.NewLine);}
}
}
