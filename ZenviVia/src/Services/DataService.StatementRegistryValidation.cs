/*
 * Decides which statement reconciliation periods an account merge or split touches, and builds
 * updated registry text in which those periods lose their verdicts. A merge also moves every
 * period of the source account to the target. Loading goes through a validation chain from
 * registry to period to verdict, and the verdict check recomputes the verdict hash to confirm the
 * stored one. Action queue items are read from a CSV file and cached against its last write time.
 */
using System.Globalization;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Picks every period of the source account, plus target periods that overlap any source
    /// period, contain a moved transaction date, or end exactly on a moved balance date. For
    /// example, a source period of the 1st to the 31st overlaps a target period of the 15th to the
    /// 14th of the next month, so that target period is picked.
    /// </summary>
    IReadOnlyList<string> AccountStatementPeriodIdsAffectedByMerge(
        int fromAccountId,
        int targetAccountId,
        IEnumerable<DateTime> movedTransactionDates,
        IEnumerable<DateTime> movedBalanceDates)
    {
        // With no registry file there are no periods to affect, so the registry is never loaded.
        if (!DataFileExists(AccountStatementRegistryFile)) return Array.Empty<string>();
        AccountStatementRegistry registry = LoadAccountStatementRegistry();
        var sourcePeriods = registry.Periods
            .Where(period => period.AccountId == fromAccountId).ToArray();
        // Stored period bounds are midnight dates, so dropping the time of day makes a transaction
        // late on the last day still compare as inside the period.
        var transactionDates = movedTransactionDates.Select(date => date.Date).ToHashSet();
        var balanceDates = movedBalanceDates.Select(date => date.Date).ToHashSet();
        // Balance dates only match a period's end date, while transaction dates may fall anywhere
        // in the period. The ordinal sort gives the same order whatever order the registry holds.
        return registry.Periods.Where(period =>
                period.AccountId == fromAccountId ||
                (period.AccountId == targetAccountId &&
                 (sourcePeriods.Any(source =>
                      source.PeriodStart <= period.PeriodEnd &&
                      source.PeriodEnd >= period.PeriodStart) ||
                  transactionDates.Any(date => date >= period.PeriodStart && date <= period.PeriodEnd) ||
                  balanceDates.Contains(period.PeriodEnd))))
            .Select(period => period.PeriodId)
            .OrderBy(periodId => periodId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Picks periods of either account that contain at least one affected date, inclusive at both
    /// ends. Overlap with the other account's periods plays no part here.
    /// </summary>
    IReadOnlyList<string> AccountStatementPeriodIdsAffectedBySplit(
        int fromAccountId,
        int targetAccountId,
        IEnumerable<DateTime> affectedDates)
    {
        if (!DataFileExists(AccountStatementRegistryFile)) return Array.Empty<string>();
        DateTime[] dates = affectedDates
            .Select(date => date.Date).Distinct().ToArray();
        // No dates means nothing can fall inside a period, so the registry is not loaded.
        if (dates.Length == 0) return Array.Empty<string>();
        AccountStatementRegistry registry = LoadAccountStatementRegistry();
        return registry.Periods
            .Where(period => (period.AccountId == fromAccountId ||
                              period.AccountId == targetAccountId) &&
                             dates.Any(date =>
                                 date >= period.PeriodStart &&
                                 date <= period.PeriodEnd))
            .Select(period => period.PeriodId)
            .OrderBy(periodId => periodId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Returns serialized registry text, or "" when no registry file exists. Every period of the
    /// source account is moved to the target, and the verdicts of the listed periods are cleared.
    /// Ids that match no period are ignored.
    /// </summary>
    string AccountStatementRegistryAfterMerge(
        int fromAccountId,
        int targetAccountId,
        IReadOnlyCollection<string> affectedPeriodIds)
    {
        if (!DataFileExists(AccountStatementRegistryFile)) return "";
        AccountStatementRegistry registry = LoadAccountStatementRegistry();
        HashSet<string> affected = affectedPeriodIds.ToHashSet(StringComparer.Ordinal);
        foreach (AccountStatementPeriodRecord period in registry.Periods)
        {
            // A period with a null verdict still passes validation, because the verdict is checked
            // only when present.
            if (period.AccountId == fromAccountId)
                period.AccountId = targetAccountId;
            if (affected.Contains(period.PeriodId))
                period.Verdict = null;
        }
        return AccountStatementRegistryText(registry);
    }

    /// <summary>
    /// A split keeps every period on its account and only clears the verdicts of the listed
    /// periods.
    /// </summary>
    string AccountStatementRegistryAfterSplit(
        IReadOnlyCollection<string> affectedPeriodIds)
    {
        if (!DataFileExists(AccountStatementRegistryFile)) return "";
        AccountStatementRegistry registry = LoadAccountStatementRegistry();
        HashSet<string> affected = affectedPeriodIds.ToHashSet(StringComparer.Ordinal);
        foreach (AccountStatementPeriodRecord period in registry.Periods
                     .Where(period => affected.Contains(period.PeriodId)))
        {
            period.Verdict = null;
        }
        return AccountStatementRegistryText(registry);
    }

    /// <summary>
    /// Rejects the whole registry unless the schema version is 1, the list exists with at most
    /// 10000 entries, no entry is null and period ids are unique under ordinal comparison. Each
    /// period is checked after that.
    /// </summary>
    static void ValidateAccountStatementRegistry(AccountStatementRegistry registry)
    {
        // The null-entry test comes before the id projection in the || chain, so a null period
        // throws InvalidDataException rather than a NullReferenceException.
        if (registry.SchemaVersion != 1 ||
            registry.Periods == null ||
            registry.Periods.Count > 10000 ||
            registry.Periods.Any(period => period == null) ||
            registry.Periods.Select(period => period.PeriodId)
                .Distinct(StringComparer.Ordinal).Count() !=
            registry.Periods.Count)
        {
            throw new InvalidDataException(
                "The statement reconciliation registry identity is invalid.");
        }
        foreach (AccountStatementPeriodRecord period in registry.Periods)
            ValidateAccountStatementPeriod(period);
    }

    /// <summary>
    /// Throws InvalidDataException on the first rule a period breaks, covering its ids, dates,
    /// evidence lists, repairs and any stored verdict.
    /// </summary>
    static void ValidateAccountStatementPeriod(AccountStatementPeriodRecord period)
    {
        ValidateStatementPeriodId(period.PeriodId);
        if (period.AccountId <= 0) throw new InvalidDataException(
            "A statement period must name a positive account id.");
        // Both bounds must be non-default, Unspecified-kind midnight values. A start equal to the
        // end is a valid one-day period.
        ValidateStatementDate(period.PeriodStart, nameof(period.PeriodStart));
        ValidateStatementDate(period.PeriodEnd, nameof(period.PeriodEnd));
        if (period.PeriodEnd < period.PeriodStart)
            throw new InvalidDataException(
                "A statement period cannot end before it starts.");
        // The currency must be exactly three uppercase ASCII letters, so "usd" fails, and the
        // source kind must be exactly "user". Each collection is null-checked before its Count is
        // read, and there can be no more repairs than rows.
        if (string.IsNullOrEmpty(period.CurrencyCode) ||
            period.CurrencyCode.Length != 3 ||
            period.CurrencyCode.Any(character => character is < 'A' or > 'Z') ||
            string.IsNullOrEmpty(period.StatementHash) ||
            !IsHex(period.StatementHash, Sha256HexLength) ||
            string.IsNullOrEmpty(period.StoredStatementFile) ||
            !IsSafeStoredStatementFile(period.StoredStatementFile) ||
            string.IsNullOrEmpty(period.SourceKind) ||
            period.SourceKind != "user" ||
            period.Transactions == null ||
            period.Transactions.Count > 50000 ||
            period.Transactions.Any(row => row == null) ||
            period.Coverage == null ||
            period.Coverage.Count > 1000 ||
            period.Coverage.Any(range => range == null) ||
            period.Repairs == null ||
            period.Repairs.Count > period.Transactions.Count ||
            period.Repairs.Any(repair => repair == null))
        {
            throw new InvalidDataException(
                "The statement period evidence is invalid.");
        }
        // String fields are null-checked before their lengths are read in the next test.
        foreach (AccountStatementStoredActivity row in period.Transactions)
        {
            if (string.IsNullOrEmpty(row.RowId) ||
                string.IsNullOrEmpty(row.Description) ||
                row.RepairClass == null)
            {
                throw new InvalidDataException(
                    "A statement activity row is incomplete.");
            }
            ValidateStatementRowId(row.RowId);
            ValidateStatementDate(row.Date, nameof(row.Date));
            // && binds tighter than ||, so the last test fails only a row that is repair-eligible
            // yet not classed "bank-adjustment". Row dates must lie inside the period, inclusive.
            if (row.Date < period.PeriodStart || row.Date > period.PeriodEnd ||
                row.Description.Length is < 1 or > 512 ||
                row.RepairClass.Length > 64 ||
                row.RepairEligible && row.RepairClass != "bank-adjustment")
            {
                throw new InvalidDataException(
                    "A statement activity row is invalid.");
            }
        }
        // Repairs find their row by id, so duplicate row ids would make that lookup ambiguous.
        if (period.Transactions.Select(row => row.RowId)
                .Distinct(StringComparer.Ordinal).Count() !=
            period.Transactions.Count)
            throw new InvalidDataException(
                "Statement row ids must be unique within a period.");
        // A coverage range only has to be ordered and normalized. It is not required to lie within
        // the period.
        foreach (AccountStatementCoverageRange range in period.Coverage)
        {
            ValidateStatementDate(range.Start, nameof(range.Start));
            ValidateStatementDate(range.End, nameof(range.End));
            if (range.End < range.Start)
                throw new InvalidDataException(
                    "A statement coverage range is invalid.");
        }
        // A repair needs a positive transaction id, a non-default UTC confirmation time and a row
        // with the same id in this period.
        foreach (AccountStatementRepairRecord repair in period.Repairs)
        {
            if (string.IsNullOrEmpty(repair.StatementRowId))
                throw new InvalidDataException(
                    "A statement repair record is incomplete.");
            ValidateStatementRowId(repair.StatementRowId);
            if (repair.TransactionId <= 0 ||
                repair.ConfirmedAtUtc == default ||
                repair.ConfirmedAtUtc.Kind != DateTimeKind.Utc ||
                !period.Transactions.Any(row =>
                    string.Equals(
                        row.RowId,
                        repair.StatementRowId,
                        StringComparison.Ordinal)))
            {
                throw new InvalidDataException(
                    "A statement repair record is invalid.");
            }
        }
        // Each row may carry at most one repair, so the repair count can never exceed the number
        // of repairable rows.
        if (period.Repairs.Select(repair => repair.StatementRowId)
                .Distinct(StringComparer.Ordinal).Count() !=
            period.Repairs.Count)
        {
            throw new InvalidDataException(
                "A statement row cannot be repaired twice.");
        }
        // A period without a verdict is valid, and that is the state a merge or split leaves
        // behind.
        if (period.Verdict != null)
            ValidateAccountStatementVerdict(period, period.Verdict);
    }

    /// <summary>
    /// Checks a verdict in three stages: the shape of its fields, each difference, and whether
    /// status, flags, text and hash agree.
    /// </summary>
    static void ValidateAccountStatementVerdict(
        AccountStatementPeriodRecord period,
        AccountStatementStoredVerdict verdict)
    {
        // Despite its name, the flag is true when any field is missing, malformed or out of range.
        // The status "unverified" is refused even if the status list contains it, and RepairCount
        // must equal the period's current repair count.
        bool canonicalState = string.IsNullOrEmpty(verdict.Status) ||
                              string.IsNullOrEmpty(verdict.VerificationValue) ||
                              verdict.Reason == null ||
                              string.IsNullOrEmpty(verdict.InputHash) ||
                              string.IsNullOrEmpty(verdict.OverlapFingerprint) ||
                              string.IsNullOrEmpty(verdict.VerdictHash) ||
                              !AccountStatementVerificationStatuses.All.Contains(verdict.Status) ||
                              verdict.Status == "unverified" ||
                              verdict.VerificationValue.Length is < 1 or > 256 ||
                              verdict.Reason.Length > 64 ||
                              !IsHex(verdict.InputHash, Sha256HexLength) ||
                              !IsHex(verdict.OverlapFingerprint, Sha256HexLength) ||
                              !IsHex(verdict.VerdictHash, Sha256HexLength) ||
                              verdict.ReconciledAtUtc == default ||
                              verdict.ReconciledAtUtc.Kind != DateTimeKind.Utc ||
                              verdict.RepairCount < 0 ||
                              verdict.RepairCount != period.Repairs.Count ||
                              verdict.Differences == null ||
                              verdict.Differences.Count > 100000 ||
                              verdict.Differences.Any(difference => difference == null);
        if (canonicalState)
            throw new InvalidDataException("A stored statement verification verdict is invalid.");
        // An empty StatementRowId is allowed for a difference tied to no row. A non-empty one must
        // be lowercase hex of the same width as row ids.
        foreach (AccountStatementDifference difference in verdict.Differences)
        {
            if (string.IsNullOrEmpty(difference.Code) ||
                difference.StatementRowId == null ||
                string.IsNullOrEmpty(difference.Message) ||
                !AccountStatementDifferenceCodes.All.Contains(difference.Code) ||
                difference.StatementRowId.Length > 0 &&
                !IsLowerHex(difference.StatementRowId, CalendarUidSecretBytes) ||
                difference.Message.Length is < 1 or > 512 ||
                difference.LedgerTransactionId < 0)
            {
                throw new InvalidDataException(
                    "A stored statement verification difference is invalid.");
            }
            ValidateStatementDate(difference.Date, nameof(difference.Date));
        }
        // IsChecked must be true for "checked-user-statement" and false for every other status.
        bool checkedUserEvidence = verdict.Status == "checked-user-statement";
        // With no repairs the expected text has no suffix, one repair adds " · 1 statement-sourced
        // repair", and two add " · 2 statement-sourced repairs".
        string expectedCheckedValue = CheckedStatementValue(period, "user statement");
        // Each status fixes the reason, the checked flag, whether differences exist and the exact
        // display value. Three differences under "exceptions-accepted" must read "Exceptions
        // accepted (3)". Provider statements and unknown statuses never pass.
        bool canonicalValue = verdict.Status switch
        {
            "checked-user-statement" =>
                verdict.IsChecked && verdict.Differences.Count == 0 &&
                verdict.Reason == "checked" &&
                verdict.VerificationValue == expectedCheckedValue,
            "checked-provider-statement" => false,
            "exceptions-accepted" =>
                !verdict.IsChecked &&
                verdict.Differences.Count > 0 &&
                verdict.Reason == "accepted" &&
                verdict.VerificationValue ==
                $"Exceptions accepted ({verdict.Differences.Count})",
            "not-eligible" =>
                !verdict.IsChecked &&
                AccountStatementIneligibleReasons.All.Contains(verdict.Reason) &&
                verdict.VerificationValue == "Not eligible",
            "failing" =>
                !verdict.IsChecked &&
                verdict.Differences.Count > 0 &&
                verdict.Reason == "differences" &&
                verdict.VerificationValue == "Unverified",
            _ => false
        };
        // The hash is recomputed from the stored fields, so editing any hashed field without
        // recomputing makes the verdict incoherent.
        if (!canonicalValue ||
            verdict.IsChecked != checkedUserEvidence ||
            !HashesEqual(
                verdict.VerdictHash,
                ComputeAccountStatementVerdictHash(verdict)))
        {
            throw new InvalidDataException(
                "A stored statement verification verdict is incoherent.");
        }
    }

    /// <summary>
    /// Hashes a version tag and the verdict's fields in a fixed order, then appends one canonical
    /// hash per difference in list order. Reordering the differences therefore changes the result.
    /// VerdictHash itself is left out, since it is compared against this value. The time is
    /// normalized to UTC and written in round-trip "O" format with the invariant culture, so the
    /// hash does not depend on locale.
    /// </summary>
    internal static string ComputeAccountStatementVerdictHash(
        AccountStatementStoredVerdict verdict)
    {
        var fields = new List<string>
        {
            "account-statement-verdict-v1",
            verdict.Status,
            verdict.VerificationValue,
            verdict.Reason,
            verdict.InputHash,
            verdict.OverlapFingerprint,
            verdict.IsChecked ? "1" : "0",
            verdict.RepairCount.ToString(CultureInfo.InvariantCulture),
            verdict.ReconciledAtUtc.ToUniversalTime().ToString(
                "O", CultureInfo.InvariantCulture)
        };
        fields.AddRange(verdict.Differences.Select(difference => HashCanonical(
            "account-statement-verdict-difference-v1",
            difference.Code,
            difference.StatementRowId,
            difference.LedgerTransactionId.ToString(CultureInfo.InvariantCulture),
            StatementDateText(difference.Date),
            difference.Message)));
        return HashCanonical(fields.ToArray());
    }

    /// <summary>
    /// Builds the display text a checked verdict must match exactly: source label, period end date
    /// and an optional count of repairs with the plural handled.
    /// </summary>
    static string CheckedStatementValue(
        AccountStatementPeriodRecord period,
        string sourceLabel)
    {
        string repairText = period.Repairs.Count == 0
            ? ""
            : $" · {period.Repairs.Count} statement-sourced repair{(period.Repairs.Count == 1 ? "" : "s")}";
        return $"Checked—{sourceLabel} through {StatementDateText(period.PeriodEnd)}{repairText}";
    }

    /// <summary>
    /// Accepts only "imports/pdfs/" followed by one file name segment of at most 255 characters.
    /// "imports/pdfs/a.pdf" passes, while "imports/pdfs/", "imports/pdfs/sub/a.pdf" and any name
    /// with ".." or ":" fail. The final GetFileName comparison rejects anything the platform would
    /// still split into a directory part.
    /// </summary>
    static bool IsSafeStoredStatementFile(string fileName)
    {
        const string prefix = "imports/pdfs/";
        if (!fileName.StartsWith(prefix, StringComparison.Ordinal) ||
            fileName.Length <= prefix.Length)
        {
            return false;
        }
        string name = fileName[prefix.Length..];
        return name.Length <= 255 &&
               !name.Contains('/', StringComparison.Ordinal) &&
               !name.Contains('\\', StringComparison.Ordinal) &&
               !name.Contains(':', StringComparison.Ordinal) &&
               !name.Contains("..", StringComparison.Ordinal) &&
               Path.GetFileName(name) == name;
    }

    static void ValidateStatementPeriodId(string periodId)
    {
        if (!IsLowerHex(periodId, CalendarUidSecretBytes))
            throw new InvalidDataException(
                "A statement period id must be 128-bit lowercase hex.");
    }

    static void ValidateStatementRowId(string rowId)
    {
        if (!IsLowerHex(rowId, CalendarUidSecretBytes))
            throw new InvalidDataException(
                "A statement row id must be 128-bit lowercase hex.");
    }

    /// <summary>
    /// Statement dates are calendar days, so any time of day, Local or Utc kind, or the default
    /// value is refused.
    /// </summary>
    static void ValidateStatementDate(DateTime value, string name)
    {
        if (value == default ||
            value.Kind != DateTimeKind.Unspecified ||
            value.TimeOfDay != TimeSpan.Zero)
        {
            throw new InvalidDataException(
                $"{name} must be a normalized local statement date.");
        }
    }

    /// <summary>
    /// The fixed invariant format keeps dates identical in display text and hash input on every
    /// culture.
    /// </summary>
    static string StatementDateText(DateTime value) =>
        value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Single throws when the id is missing or appears twice. A matching period without a verdict
    /// raises InvalidOperationException.
    /// </summary>
    static AccountStatementVerification VerificationForPeriod(
        string periodId,
        IReadOnlyList<AccountStatementPeriodRecord> periods)
    {
        AccountStatementPeriodRecord period = periods.Single(candidate =>
            string.Equals(
                candidate.PeriodId,
                periodId,
                StringComparison.Ordinal));
        return period.Verdict?.ToVerification(period) ??
               throw new InvalidOperationException(
                   "The statement period did not produce a verdict.");
    }

    /// <summary>
    /// Returns the cached list while the file's last write time is unchanged. Otherwise it parses
    /// every row and publishes the new list under the token from BeginLoad and the version read
    /// before parsing.
    /// </summary>
    public List<ActionQueueItem> LoadActionItems()
    {
        DateTime version = DataFileLastWrite(ActionItemsFile);
        if (_actionItemsCache.TryGet(version, out var cached))
            return cached;

        long loadToken = _actionItemsCache.BeginLoad();
        var rows = ReadCsv(ActionItemsFile);
        var items = new List<ActionQueueItem>();
        foreach (var r in rows)
        {
            // The "0" default makes a missing Id fail the positive check, so such rows are skipped
            // rather than loaded with id 0.
            if (!int.TryParse(r.GetValueOrDefault("Id", "0"), out int id) || id <= 0) continue;
            // Status is trimmed but compared case-sensitively, so "Open" or an unknown value
            // becomes "open".
            string status = r.GetValueOrDefault("Status", "open").Trim();
            if (status != "open" && status != "snoozed" && status != "done" &&
                status != "dismissed" && status != "auto-resolved")
                status = "open";
            // An unknown severity falls back to "review", the same value used when the column is
            // missing.
            string severity = r.GetValueOrDefault("Severity", "review").Trim();
            if (severity != "info" && severity != "review" && severity != "warn" && severity != "urgent")
                severity = "review";
            decimal? amount = null;
            string amountRaw = r.GetValueOrDefault("Amount", "");
            // A blank amount stays null rather than becoming zero, so "no amount" stays distinct
            // from an amount of 0.
            if (!string.IsNullOrWhiteSpace(amountRaw)) amount = ParseMoney(amountRaw);
            items.Add(new ActionQueueItem
            {
                Id = id,
                SourceType = r.GetValueOrDefault("SourceType", ""),
                SourceId = r.GetValueOrDefault("SourceId", ""),
                Reason = r.GetValueOrDefault("Reason", ""),
                Severity = severity,
                Status = status,
                DueDate = ParseDate(r.GetValueOrDefault("DueDate", "")),
                Amount = amount,
                PrimaryActionHref = r.GetValueOrDefault("PrimaryActionHref", ""),
                CreatedAt = ParseDate(r.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue,
                UpdatedAt = ParseDate(r.GetValueOrDefault("UpdatedAt", "")) ?? DateTime.MinValue,
                SnoozeUntil = ParseDate(r.GetValueOrDefault("SnoozeUntil", "")),
                ResolvedAt = ParseDate(r.GetValueOrDefault("ResolvedAt", "")),
                ResolutionReason = r.GetValueOrDefault("ResolutionReason", ""),
            });
        }
        // The version captured before reading is published with the list, so the cache matches it
        // against the file's last write time on later calls.
        _actionItemsCache.Publish(loadToken, items, version);
        return items;
    }
}
