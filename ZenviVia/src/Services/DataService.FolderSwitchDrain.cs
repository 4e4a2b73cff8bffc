/*
 * Stores follow-through rules in a CSV and computes a fire-drill liquid cushion from open,
 * non-business liquid account balances. It coordinates data-folder switches with in-flight
 * operations through per-thread pins: PinActiveFolder registers a pin and ReleaseFolderPin removes
 * it under _pinGate, and DrainPinsThen sets _folderSwitchPending, waits for the pin count to reach
 * zero, then runs the flip. EnsurePinnedFolderStillCurrent compares the pin's recorded generation
 * with the current one before a body writes. Goals load through a cache keyed on the file's
 * last-write time, and every goal write invalidates that cache so the next load rereads the file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

public partial class DataService
{
            /// <summary>
            /// True only when the thread-static marker holds this very instance, so one thread can
            /// build explore data for one DataService without another instance seeing the flag.
            /// </summary>
            bool BuildingExploreOnThisThread
            {
                get => ReferenceEquals(t_buildingExplore, this);
                // Setting false clears the marker only if this instance owns it, leaving another
                // instance's marker on the same thread untouched.
                set => t_buildingExplore = value ? this : ReferenceEquals(t_buildingExplore, this) ? null : t_buildingExplore;
            }

    // Test seam: fired between the underlying file read and the cache
    // publish, so a test can land a write in the window between the two.
    // Always null in production.
    internal Action<string>? CacheLoadCheckpoint { get; set; }

    /// <summary>
    /// Drops rows with a missing or non-positive id, an unrecognised trigger or an empty action;
    /// the remaining fields tolerate bad values by falling back to null, MinValue or Active.
    /// </summary>
    public List<FollowThroughRule> LoadFollowThroughRules()
    {
        var rows = new List<FollowThroughRule>();
        foreach (var row in ReadCsv(FollowThroughRulesFileName))
        {
            // Both "abc" and "0" fail here, so an id of 0 never reaches the result.
            if (!int.TryParse(row.GetValueOrDefault("RuleId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ruleId) || ruleId <= 0)
            {
                continue;
            }

            // An unrecognised trigger normalises to "", which the next check treats as blank and
            // skips.
            var trigger = NormalizeFollowThroughTrigger(row.GetValueOrDefault("Trigger"));
            var action = CleanFollowThroughAction(row.GetValueOrDefault("Action"));
            if (string.IsNullOrWhiteSpace(trigger) || string.IsNullOrWhiteSpace(action))
            {
                continue;
            }

            rows.Add(new FollowThroughRule
            {
                RuleId = ruleId,
                Trigger = trigger,
                AnchorDate = ParseDate(row.GetValueOrDefault("AnchorDate")),
                Action = action,
                Status = NormalizeFollowThroughStatus(row.GetValueOrDefault("Status")),
                CreatedAt = ParseDate(row.GetValueOrDefault("CreatedAt")) ?? DateTime.MinValue,
                UpdatedAt = ParseDate(row.GetValueOrDefault("UpdatedAt")) ?? DateTime.MinValue
            });
        }

        // RuleId is the last key, so rules with equal status and UpdatedAt keep a fixed order
        // between loads.
        return rows.OrderBy(r => r.StatusSort)
            .ThenByDescending(r => r.UpdatedAt)
            .ThenBy(r => r.RuleId)
            .ToList();
    }

    public int SaveFollowThroughRuleAfterNextImport(string action, DateTime? asOf = null)
        => SaveFollowThroughRuleAfterNextImport(action, FollowThroughTriggerAfterNextImport, asOf);

    public int SaveFireDrillFollowThroughRuleAfterNextImport(string action, DateTime? asOf = null)
        => SaveFollowThroughRuleAfterNextImport(action, FollowThroughTriggerAfterNextImportFireDrills, asOf);

    /// <summary>
    /// Returns the new rule id, or 0 with nothing written when the action is blank after cleaning;
    /// 0 is never a loadable id.
    /// </summary>
    private int SaveFollowThroughRuleAfterNextImport(string action, string trigger, DateTime? asOf)
    {
        var cleanAction = CleanFollowThroughAction(action);
        if (string.IsNullOrWhiteSpace(cleanAction))
        {
            return 0;
        }

        var today = (asOf ?? DateTime.Today).Date;
        // The anchor is the newest transaction date at save time, written blank when no dated
        // transaction exists. It is read before the write lock is taken.
        var latestTransactionDate = NewestTransactionDate();
        var assigned = 0;
        // Creating the file, picking the id, raising the high-water mark and appending all happen
        // under one lock, so two concurrent saves can't take the same id.
        WithDataWriteLock(() =>
        {
            EnsureCsv(FollowThroughRulesFileName, FollowThroughRulesHeader);
            assigned = NextFollowThroughRuleId();
            // Records the assigned id in FollowThroughRuleIdStore, which NextFollowThroughRuleId
            // reads back through RecordIdFloor.
            RaiseRecordIdHighWater(FollowThroughRuleIdStore, [assigned]);
            AppendCsvRow(FollowThroughRulesFileName, new()
            {
                ["RuleId"] = assigned.ToString(CultureInfo.InvariantCulture),
                ["Trigger"] = trigger,
                ["AnchorDate"] = latestTransactionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                ["Action"] = cleanAction,
                ["Status"] = "Active",
                ["CreatedAt"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["UpdatedAt"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            });
        });
        return assigned;
    }

    void CloseFollowThroughRuleFromSourceId(string sourceId, string status, DateTime today)
    {
        var ruleId = FollowThroughRuleIdFromSourceId(sourceId);
        if (ruleId <= 0)
        {
            return;
        }

        // Only the exact lowercase "dismissed" maps to Dismissed; every other status, including
        // "Dismissed", closes the rule as Completed.
        var normalized = status == "dismissed" ? "Dismissed" : "Completed";
        // Matching is an ordinal string compare against the invariant form of the id, so a row
        // whose RuleId reads "07" does not match rule 7.
        UpdateCsvRows(
            FollowThroughRulesFileName,
            row => string.Equals(row.GetValueOrDefault("RuleId"), ruleId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal),
            row =>
            {
                row["Status"] = normalized;
                row["UpdatedAt"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            });
    }

    int NextFollowThroughRuleId()
    {
        // The floor comes from the id store together with the ids now in the file; if it yields
        // 12, the new rule gets 13.
        return RecordIdFloor(FollowThroughRuleIdStore, RecordIdsIn(FollowThroughRulesFileName, "RuleId")) + 1;
    }

    DateTime? NewestTransactionDate()
    {
        // MinValue dates are excluded and times are stripped, so only real calendar dates compete
        // for the maximum.
        var dates = LoadTransactions()
            .Where(t => t.Date > DateTime.MinValue)
            .Select(t => t.Date.Date)
            .ToList();
        return dates.Count == 0 ? null : dates.Max();
    }

    /// <summary>
    /// Takes the second colon-separated segment as the id: "rule: 12" gives 12, "a::5" gives 5
    /// because empty entries are dropped, and "12" alone gives 0.
    /// </summary>
    static int FollowThroughRuleIdFromSourceId(string sourceId)
    {
        var parts = sourceId.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ruleId)
            ? ruleId
            : 0;
    }

    static string CleanFollowThroughAction(string? action)
    {
        // Collapses every whitespace run, including newlines, to one space; null becomes "".
        var normalized = Regex.Replace(action ?? "", @"\s+", " ").Trim();
        // Caps the action at 160 characters and trims again so a cut landing after a space leaves
        // no trailing blank.
        return normalized.Length <= 160 ? normalized : normalized[..160].Trim();
    }

    /// <summary>
    /// Matches case-insensitively but returns the canonical constant, because
    /// IsAfterNextImportFollowThroughTrigger and FollowThroughPrimaryActionHref compare ordinally.
    /// </summary>
    static string NormalizeFollowThroughTrigger(string? value)
    {
        var normalized = (value ?? "").Trim();
        if (string.Equals(normalized, FollowThroughTriggerAfterNextImport, StringComparison.OrdinalIgnoreCase))
        {
            return FollowThroughTriggerAfterNextImport;
        }

        return string.Equals(normalized, FollowThroughTriggerAfterNextImportFireDrills, StringComparison.OrdinalIgnoreCase)
            ? FollowThroughTriggerAfterNextImportFireDrills
            : "";
    }

    static bool IsAfterNextImportFollowThroughTrigger(string trigger)
        => string.Equals(trigger, FollowThroughTriggerAfterNextImport, StringComparison.Ordinal)
           || string.Equals(trigger, FollowThroughTriggerAfterNextImportFireDrills, StringComparison.Ordinal);

    /// <summary>
    /// Only the fire-drill trigger links to the fire-drills anchor; every other trigger, including
    /// "", links to Transactions.
    /// </summary>
    static string FollowThroughPrimaryActionHref(string trigger)
        => string.Equals(trigger, FollowThroughTriggerAfterNextImportFireDrills, StringComparison.Ordinal)
            ? "/FireDrills#fire-drills"
            : "/Transactions";

    static string NormalizeFollowThroughStatus(string? value)
    {
        var trimmed = (value ?? "").Trim();
        // Returns the canonical casing from FollowThroughStatuses; a blank or unknown status
        // becomes Active.
        return FollowThroughStatuses.FirstOrDefault(v => string.Equals(v, trimmed, StringComparison.OrdinalIgnoreCase)) ?? "Active";
    }

    FireDrillLiquidSnapshot BuildLiquidCushion(DateTime asOf)
    {
        // Keeps open, positive-id, non-business liquid accounts; duplicate ids keep the first
        // account so the dictionary build cannot throw.
        var accounts = LoadAccounts()
            .Where(a => !a.Closed && a.AccountId > 0 && !IsBusinessAccount(a))
            .Where(IsLiquidAccount)
            .GroupBy(a => a.AccountId)
            .ToDictionary(g => g.Key, g => g.First());

        if (accounts.Count == 0)
        {
            return new FireDrillLiquidSnapshot();
        }

        // Per account, takes the latest balance on or before asOf, skipping auto carry-forward
        // rows, then orders by balance, largest first, with the name breaking ties.
        var rows = LoadAccountBalances()
            .Where(b => accounts.ContainsKey(b.AccountId))
            .Where(b => b.AsOfDate.Date <= asOf.Date)
            .Where(b => !string.Equals(b.Source, AutoCarryForwardBalanceSource, StringComparison.OrdinalIgnoreCase))
            .GroupBy(b => b.AccountId)
            .Select(g => OrderAccountBalancesLatestFirst(g).First())
            .Select(b => new FireDrillLiquidRow(accounts[b.AccountId].AccountName, accounts[b.AccountId].AccountSubtype, b.Balance, b.AsOfDate))
            .OrderByDescending(r => r.Balance)
            .ThenBy(r => r.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When accounts exist but none has a qualifying balance, Rows is empty, Total is 0 and
        // both dates are null.
        return new FireDrillLiquidSnapshot
        {
            Rows = rows,
            Total = rows.Sum(r => r.Balance),
            OldestDate = rows.Count == 0 ? null : rows.Min(r => r.AsOfDate),
            LatestDate = rows.Count == 0 ? null : rows.Max(r => r.AsOfDate)
        };
    }

    static bool IsBusinessAccount(Account account) =>
        account.Owner.Contains("Business", StringComparison.OrdinalIgnoreCase)
        || account.AccountType.Contains("Business", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exclusions win over inclusions: type "Business Checking" or subtype "Savings" under type
    /// "Retirement" is not liquid, while type "Other" named "Joint Checking" is.
    /// </summary>
    static bool IsLiquidAccount(Account account)
    {
        var type = account.AccountType ?? "";
        var subtype = account.AccountSubtype ?? "";
        var name = account.AccountName ?? "";
        if (type.Contains("Credit", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Loan", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Retirement", StringComparison.OrdinalIgnoreCase)
            || Account.IsInvestedOrRestricted(type, subtype)
            || type.Contains("Business", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return type.Contains("Liquid", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Cash", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Bank", StringComparison.OrdinalIgnoreCase)
            || subtype.Contains("Checking", StringComparison.OrdinalIgnoreCase)
            || subtype.Contains("Savings", StringComparison.OrdinalIgnoreCase)
            || subtype.Contains("Cash", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Checking", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Savings", StringComparison.OrdinalIgnoreCase);
    }

    static string ToneFor(decimal afterDrill, decimal monthlyCommitments, bool hasStaleLiquidBalance)
    {
        // A shortfall no larger than one month of commitments, or any shortfall with no
        // commitments, is review; a larger one is watch. With commitments 2000, -500 gives review
        // and -3000 gives watch.
        var tone = afterDrill < 0
            ? monthlyCommitments <= 0 || Math.Abs(afterDrill) <= monthlyCommitments
                ? "review"
                : "watch"
            : "good";
        // A stale liquid balance downgrades good to review, but never raises watch.
        return hasStaleLiquidBalance && tone == "good" ? "review" : tone;
    }

    /// <summary>
    /// Current-culture currency with no decimals; in en-US, 1234.56 prints as "$1,235".
    /// </summary>
    static string MoneyLabel(decimal value) => value.ToString("C0", CultureInfo.CurrentCulture);

    /// <summary>
    /// The pin state for this instance, open on this thread, if any.
    /// </summary>
    ThreadPinState? PinOnThisThread()
    {
        // t_pins is per thread, and a thread may hold one pin state per DataService instance, so
        // the search matches by owner.
        var pins = t_pins;
        if (pins is null)
        {
            return null;
        }
        foreach (var pin in pins)
        {
            if (ReferenceEquals(pin.Owner, this))
            {
                return pin;
            }
        }
        return null;
    }

    /// <summary>
    /// Snapshots the active folder and enters a pin, both under one <see cref="_pinGate"/>
    /// hold, so the folder can't switch between the read and the pin registering. The pin
    /// records <see cref="ActiveFolderGeneration"/> read in the same hold.
    ///
    /// A thread with a pin already open re-enters it instead of registering a second
    /// one. A new pin waits while a folder switch is draining.
    /// </summary>
    (string folder, IDisposable pin) PinActiveFolder()
    {
        lock (_pinGate)
        {
            var pin = PinOnThisThread();
            if (pin is null)
            {
                // A switch is waiting out this gate's drain: admit no new pins until
                // it has finished, so the operation starting now pins the new folder.
                while (_folderSwitchPending)
                {
                    // Wait releases _pinGate, letting the draining switch and its finally block
                    // run; the loop rechecks the flag after each wake.
                    Monitor.Wait(_pinGate);
                }
                // The generation captured here is what EnsurePinnedFolderStillCurrent later
                // compares against.
                pin = new ThreadPinState(this, ActiveFolderGeneration);
                (t_pins ??= new List<ThreadPinState>(1)).Add(pin);
            }
            // _pinnedOperations counts every entry, re-entries included, so it pairs one-to-one
            // with ReleaseFolderPin; Depth counts nesting on this thread only. An outer and a
            // nested pin give count 2 and depth 2, and two releases bring both to zero.
            _pinnedOperations++;
            pin.Depth++;
            // The folder is read inside the same hold as the generation, so the two always
            // describe the same folder.
            return (_dataFolder, new FolderPin(this));
        }
    }

    /// <summary>
    /// Tears down one pinned operation, unregistering the thread's pin state at the
    /// innermost release and waking a switch waiting out the drain when the last one
    /// goes. Every <see cref="FolderPin"/> must call this exactly once.
    /// </summary>
    void ReleaseFolderPin()
    {
        lock (_pinGate)
        {
            _pinnedOperations--;
            var pin = PinOnThisThread();
            // A release on a thread other than the one that pinned finds no pin state here and
            // only lowers the count.
            if (pin is not null && --pin.Depth <= 0)
            {
                t_pins!.Remove(pin);
            }
            if (_pinnedOperations == 0)
            {
                // Wakes the switch waiting in DrainPinsThen, and any pin waiters, which recheck
                // their own conditions.
                Monitor.PulseAll(_pinGate);
            }
        }
    }

    /// <summary>
    /// Waits until no operation holds a <see cref="PinActiveFolder"/> pin, then runs
    /// <paramref name="flip"/>. Once the drain begins (<see cref="_folderSwitchPending"/>),
    /// new <see cref="PinActiveFolder"/> calls block on the gate until the switch ends.
    /// A thread holding a pin can't host a switch: its attempt throws. If the pins don't
    /// drain within <see cref="FolderSwitchDrainTimeout"/>, the switch is abandoned with a
    /// <see cref="TimeoutException"/>.
    /// </summary>
    void DrainPinsThen(Action flip)
    {
        // _folderSwitchGate admits one switch at a time and is always taken before _pinGate, so
        // the two locks are never acquired in the opposite order.
        lock (_folderSwitchGate)
        {
            lock (_pinGate)
            {
                // A switch on a thread holding its own pin would wait on a count it keeps above
                // zero, so it fails at once.
                if (PinOnThisThread() is not null)
                {
                    throw new InvalidOperationException(
                        "The active data folder can't switch while this operation holds a data-folder lease.");
                }
                _folderSwitchPending = true;
                // The deadline is fixed once, so pulses from unrelated releases do not extend the
                // total wait.
                var deadline = DateTime.UtcNow + FolderSwitchDrainTimeout;
                while (_pinnedOperations > 0)
                {
                    var remaining = deadline - DateTime.UtcNow;
                    // Monitor.Wait releases _pinGate, so Pulse delivery from
                    // ReleaseFolderPin still lands.
                    if (remaining <= TimeSpan.Zero || !Monitor.Wait(_pinGate, remaining))
                    {
                        // Last look: a pin released between the deadline and this
                        // check must not fail a switch that can now proceed.
                        if (_pinnedOperations == 0)
                        {
                            break;
                        }
                        // Abort without flipping: hand the pending flag back and wake
                        // admission-closed parkers, or new pins would block forever
                        // behind a switch that already gave up.
                        _folderSwitchPending = false;
                        Monitor.PulseAll(_pinGate);
                        throw new TimeoutException(
                            "Another change to the data folder is still running, so the data folder didn't switch. Try again in a moment.");
                    }
                }
            }
            try
            {
                // The flip runs outside _pinGate, so releases can still proceed, while the pending
                // flag keeps new pins parked until the finally block.
                flip();
            }
            finally
            {
                // Lift admission on every exit: a rethrown error that left the
                // flag set would park every later pin forever.
                lock (_pinGate)
                {
                    _folderSwitchPending = false;
                    Monitor.PulseAll(_pinGate);
                }
            }
        }
    }

    /// <summary>
    /// Admission recheck for a body about to write: throws when the active folder switched
    /// since this thread's pin was taken, or when the explore folder is active but its ready
    /// marker is gone while no explore build runs on this thread.
    /// </summary>
    void EnsurePinnedFolderStillCurrent()
    {
        var pin = PinOnThisThread();
        // Without a pin on this thread the generation check is skipped; only the explore-marker
        // check applies.
        if (pin is not null && pin.Generation != ActiveFolderGeneration)
        {
            throw new InvalidOperationException(
                "The data folder switched while this change was waiting, so nothing was saved. Try again.");
        }

        // An explore build running on this thread is exempt, since the ready marker may not exist
        // yet during the build.
        if (_exploreFolderActive && !BuildingExploreOnThisThread
            && !File.Exists(Path.Combine(_exploreDataFolder, ExploreReadyFileName)))
        {
            throw new InvalidOperationException(
                "The example household was closed, so nothing was saved. Reload the page.");
        }
    }

    public List<Goal> LoadGoals()
    {
        // The cache entry is valid only for the file's current last-write time; any write that
        // changes it forces a reread.
        var lastWrite = DataFileLastWrite("goals.csv");
        if (_goalsCache.TryGet(lastWrite, out var cached))
        {
            return cached;
        }

        // The generation taken before the read is handed to Publish, pairing this load with the
        // cache state it started from.
        var loadGeneration = _goalsCache.BeginLoad();
        var rows = ReadCsv("goals.csv");
        CacheLoadCheckpoint?.Invoke("goals-after-read");
        var goals = new List<Goal>();
        foreach (var row in rows)
        {
            if (!int.TryParse(row.GetValueOrDefault("GoalId", "0"), out var goalId) || goalId <= 0)
            {
                continue;
            }

            var name = row.GetValueOrDefault("Name", "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Only the exact-case values survive: "savings" or "Debt" becomes Savings, while
            // "DebtPayoff" is kept.
            var type = row.GetValueOrDefault("Type", "Savings").Trim();
            if (type != "Savings" && type != "DebtPayoff")
            {
                type = "Savings";
            }

            var linkedAccountIds = new List<int>();
            // "3; 5;x;-2" yields [3, 5]: entries are trimmed, and non-numeric or non-positive ones
            // are dropped.
            foreach (var part in (row.GetValueOrDefault("LinkedAccountIds", "") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part.Trim(), out var accountId) && accountId > 0)
                {
                    linkedAccountIds.Add(accountId);
                }
            }

            // bool.TryParse ignores case, so "True" archives; anything unparsable reads as not
            // archived.
            goals.Add(new Goal
            {
                GoalId = goalId,
                Name = name,
                Type = type,
                LinkedAccountIds = linkedAccountIds,
                TargetAmount = ParseMoney(row.GetValueOrDefault("TargetAmount", "0")),
                TargetDate = ParseDate(row.GetValueOrDefault("TargetDate", "")),
                StartingBalance = ParseMoney(row.GetValueOrDefault("StartingBalance", "0")),
                StartingOffset = ParseMoney(row.GetValueOrDefault("StartingOffset", "0")),
                Notes = row.GetValueOrDefault("Notes", ""),
                CreatedAt = ParseDate(row.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue,
                Archived = bool.TryParse(row.GetValueOrDefault("Archived", "false"), out var archived) && archived
            });
        }

        // The list published here is also returned to the caller, so SaveGoal and DeleteGoal
        // change a copy of it. ArchiveGoal changes a goal in it and calls Invalidate even when its write fails.
        _goalsCache.Publish(loadGeneration, goals, lastWrite);
        return goals;
    }

    public Goal SaveGoal(Goal goal)
    {
        return this.WithDataWriteLock(() =>
        {
            // ToList copies the cached list so the add and remove below don't change what other
            // callers hold.
            var goals = LoadGoals().ToList();
            if (goal.GoalId <= 0)
            {
                // A new goal takes the highest existing id plus one: ids 1 and 4 give 5, and no
                // goals give 1.
                goal.GoalId = (goals.Count == 0 ? 0 : goals.Max(g => g.GoalId)) + 1;
                if (goal.CreatedAt == DateTime.MinValue)
                {
                    goal.CreatedAt = DateTime.UtcNow.Date;
                }
            }

            // Removing by id before adding turns a save with an existing id into a replacement; an
            // unknown positive id is simply added.
            goals.RemoveAll(g => g.GoalId == goal.GoalId);
            goals.Add(goal);
            WriteGoals(goals);
            _goalsCache.Invalidate();
            return goal;
        });
    }

    public bool DeleteGoal(int goalId)
    {
        return this.WithDataWriteLock(() =>
        {
            var goals = LoadGoals();
            var before = goals.Count;
            // Where with ToList builds a new list, leaving the cached one intact; a missing id
            // returns false without writing.
            goals = goals.Where(g => g.GoalId != goalId).ToList();
            if (goals.Count == before)
            {
                return false;
            }

            WriteGoals(goals);
            _goalsCache.Invalidate();
            return true;
        });
    }

    public bool ArchiveGoal(int goalId, bool archived)
    {
        return this.WithDataWriteLock(() =>
        {
            var goals = LoadGoals();
            var goal = goals.FirstOrDefault(x => x.GoalId == goalId);
            if (goal is null)
            {
                return false;
            }

            // This changes the goal object held in the cached list, so the finally below
            // invalidates the cache even if the write throws, and the next load rereads the file.
            goal.Archived = archived;
            try
            {
                WriteGoals(goals);
            }
            finally
            {
                _goalsCache.Invalidate();
            }
            return true;
        });
    }

    void WriteGoals(IEnumerable<Goal> goals)
    {
        var writer = new StringWriter();
        writer.WriteLine("GoalId,Name,Type,LinkedAccountIds,TargetAmount,TargetDate,StartingBalance,StartingOffset,Notes,CreatedAt,Archived");
        // Active goals are written first, then archived ones, each group by id.
        foreach (var goal in goals.OrderBy(x => x.Archived).ThenBy(x => x.GoalId))
        {
            // Amounts use invariant "0.00" and a MinValue CreatedAt is written blank, which
            // LoadGoals reads back as MinValue, so a save and reload keep the same values.
            WriteCsvRow(writer, new[]
            {
                goal.GoalId.ToString(CultureInfo.InvariantCulture),
                goal.Name,
                goal.Type,
                string.Join(";", goal.LinkedAccountIds),
                goal.TargetAmount.ToString("0.00", CultureInfo.InvariantCulture),
                goal.TargetDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                goal.StartingBalance.ToString("0.00", CultureInfo.InvariantCulture),
                goal.StartingOffset.ToString("0.00", CultureInfo.InvariantCulture),
                goal.Notes,
                goal.CreatedAt == DateTime.MinValue ? "" : goal.CreatedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                goal.Archived ? "true" : "false"
            });
        }

        WriteDataText("goals.csv", writer.ToString());
    }
}
