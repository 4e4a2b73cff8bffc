/*
 * Answers some chat questions on the device from app data, and returns null for other questions so
 * the caller can take another path. TryBuildLocalAnswer takes the latest user message and sorts it
 * with three phrase lists: signal, household basics and import coverage. It builds the current
 * signals from DataService, removes dismissed ones, and sends the question to one of three
 * markdown builders. A signal answer lists the top three digest items. If the digest is empty, it
 * lists room readiness ranked by tone and then by room, and failing that it gives a fixed reply.
 * Every check trims and lowercases the text, rejects text over 260 characters, and lets explain
 * markers veto questions that ask how something works.
 */
using System.Text;
using System.Text.RegularExpressions;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The result of a local answer; every instance built in this class sets AnsweredLocally to true.
/// </summary>
public class SignalLocalAnswer
{
    public bool AnsweredLocally { get; set; }
    public string Markdown { get; set; } = "";
}

/// <summary>
/// Deterministic, plain-English answer grounded in the same signal cards the
/// Overview shows.
/// </summary>
public class SignalAnswerService
{
    /// <summary>
    /// Each phrase is matched as a substring of the lowercased question, so "anything worth a look
    /// today?" matches "worth a look".
    /// </summary>
    private static readonly string[] AttentionPhrases =
    [
        "what needs attention", "needs attention", "what needs review", "needs review",
        "worth a look", "where should i start", "where do i start", "start here",
        "what should i look at", "what should i tackle", "what's next", "whats next",
        "what is next", "any signals", "room readiness", "action queue"
    ];

    private static readonly string[] HouseholdBasicsPhrases =
    [
        "household basics", "what do you know about my household", "what does glide know about my household",
        "what does brimemex know about my household", "what do you know about me", "what do you already know",
        "what have you inferred", "what has glide inferred", "what has brimemex inferred",
        "what basics are missing", "what are you missing"
    ];

    private static readonly string[] ImportCoveragePhrases =
    [
        "what should i import", "what imports are due", "what files should i download",
        "what downloads do i need", "what do i need to download", "download checklist",
        "import checklist", "monthly import", "quarterly import", "bank files are due",
        "which bank files", "which investment files", "which retirement files"
    ];

    /// <summary>
    /// These markers veto a match: "how does room readiness work" contains "room readiness" but
    /// also "how does", so IsSignalQuestion rejects it.
    /// </summary>
    private static readonly string[] ExplainMarkers =
    [
        "how do", "how does", "how is", "how are", "how can", "what is the",
        "what are the", "what does", "explain", "definition", "mean?"
    ];

    /// <summary>
    /// Returns null when the latest user message is not a local question. Otherwise it answers from
    /// fresh signals and household facts. Any exception while reading data becomes a fixed markdown
    /// reply rather than propagating.
    /// </summary>
    public SignalLocalAnswer? TryBuildLocalAnswer(
        IEnumerable<GlideChatMessage> messages,
        DataService data,
        HouseholdBasicsService householdBasics,
        DateTime? asOf = null)
    {
        var q = LatestUserMessage(messages);
        if (!IsLocalQuestion(q))
            return null;

        // The optional asOf lets callers pin the date; its time part is dropped.
        var today = (asOf ?? DateTime.Today).Date;

        try
        {
            // Requests scoped to a partner get an empty snapshot, so household facts are not read
            // for them.
            var basics = data.IsRequestScopedToPartner
                ? new HouseholdBasicsSnapshot { AsOf = today }
                : householdBasics.GetSnapshot(today);
            var signals = BuildCurrentSignals(data, basics, today);
            // Dismissals are applied after the full signal set is built, so the answer shows only
            // signals that are still active on that day.
            var activeSignals = data.ApplySignalDismissals(signals, today, true);
            return BuildAnswerFromLocalFacts(activeSignals, basics, q);
        }
        catch
        {
            return new SignalLocalAnswer
            {
                Markdown = "I tried to build the local read, but the current app data could not be read cleanly. Nothing was sent out. Open **Trust & Data** first, then try the question again.",
                AnsweredLocally = true
            };
        }
    }

    /// <summary>
    /// Without a basics snapshot, the signals are built with an empty snapshot for the same day.
    /// </summary>
    public IReadOnlyList<AppSignal> BuildCurrentSignals(
        DataService data,
        DateTime? asOf = null)
        => BuildCurrentSignals(data, householdBasics: null, asOf);

    public IReadOnlyList<AppSignal> BuildCurrentSignals(
        DataService data,
        HouseholdBasicsSnapshot? householdBasics,
        DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        // Partner-scoped requests skip the action queue sync and use an empty slice in its place.
        var usesActionQueue = !data.IsRequestScopedToPartner;
        var queue = usesActionQueue
            ? DataService.SliceActionQueue(data.SyncActionQueue(today), today)
            : new ActionQueueSlice();

        var transactionReview = data.GetTransactionReviewReport(asOf: today);
        // Only budgets that are over or on pace to overspend are kept, at most the first five in
        // the order ComputeBudgetStatuses returns them.
        var budgetAlerts = data.ComputeBudgetStatuses()
            .Where(b => b.IsOverBudget || b.IsOnPaceToOverspend)
            .Take(5)
            .ToList();
        var accounts = data.GetAccountsSummary();
        var retirement = data.LoadRetirementInputs();
        var ssAssessment = ZenviVia.FinanceCore.SocialSecurityInputValidation.Assess(retirement);
        var context = new AppSignalContext
        {
            AsOf = today,
            PartnerScoped = data.IsRequestScopedToPartner,
            UsesActionQueue = usesActionQueue,
            Queue = queue,
            Capture = data.GetCaptureSummary(),
            Sanity = data.GetDataSanityCheck(),
            TransactionReview = transactionReview,
            BudgetAlerts = budgetAlerts,
            RetirementConfigured = Pages.RetirementSnapshot.ProjectionAvailable(retirement),
            RetirementUnavailableReason = Pages.RetirementSnapshot.HasPlanTarget(retirement) && !ssAssessment.CanEstimate ? ssAssessment.Summary : null,
            RetirementAssets = accounts.RetirementTotal,
            HouseholdBasics = householdBasics ?? new HouseholdBasicsSnapshot { AsOf = today }
        };
        return AppSignalService.BuildSignals(context);
    }

    public SignalLocalAnswer BuildAnswerFromLocalFacts(
        IEnumerable<AppSignal> signals,
        HouseholdBasicsSnapshot? householdBasics,
        string question)
    {
        // Order matters: "what are you missing in the import checklist" matches both the import
        // list and the basics list, and the import answer wins.
        if (IsImportCoverageQuestion(question))
            return BuildImportCoverageAnswer(householdBasics);

        if (IsHouseholdBasicsQuestion(question))
            return BuildHouseholdBasicsAnswer(householdBasics);

        return BuildAnswerFromSignals(signals, question);
    }

    /// <summary>
    /// Returns null for any text that is not a signal question, even one that is a basics or import
    /// question.
    /// </summary>
    public SignalLocalAnswer? BuildAnswerFromSignals(
        IEnumerable<AppSignal> signals,
        string question)
    {
        if (!IsSignalQuestion(question))
            return null;

        var signalList = signals.ToList();
        // The digest is capped at three items, which keeps the answer short.
        var digest = AppSignalService.BuildSignalDigest(signalList, 3);

        if (digest.HasItems)
        {
            return new SignalLocalAnswer
            {
                Markdown = BuildDigestMarkdown(digest),
                AnsweredLocally = true
            };
        }

        // The fallback ranks tone before room: a Money room at "warn" comes before a Today room at
        // "review", even though Today ranks first among rooms.
        var readiness = AppSignalService.BuildRoomReadiness(signalList)
            .Where(kvp => kvp.Value.HasSignal)
            .OrderBy(kvp => ToneRank(kvp.Value.Tone))
            .ThenBy(kvp => RoomRank(kvp.Key))
            .Take(3)
            .ToList();

        if (readiness.Count > 0)
        {
            return new SignalLocalAnswer
            {
                Markdown = BuildReadinessMarkdown(readiness),
                AnsweredLocally = true
            };
        }

        return new SignalLocalAnswer
        {
            Markdown = "I checked the local signal cards. Nothing is lit up right now. A good next stop is **Overview** for the money story or **Trust & Data** if you want to refresh imports and backups.\n\nThis answer stayed on this device; no local facts were sent to Glide.",
            AnsweredLocally = true
        };
    }

    public bool IsSignalQuestion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().ToLowerInvariant();
        // Long text is treated as a free-form question rather than a quick local lookup.
        if (t.Length > 260) return false;
        if (ExplainMarkers.Any(m => t.Contains(m, StringComparison.Ordinal)))
            return false;
        return AttentionPhrases.Any(p => t.Contains(p, StringComparison.Ordinal));
    }

    public bool IsLocalQuestion(string? text)
        => IsSignalQuestion(text) || IsHouseholdBasicsQuestion(text) || IsImportCoverageQuestion(text);

    public bool IsHouseholdBasicsQuestion(string? text)
    {
        if (!LooksLikeShortQuestion(text, out var t)) return false;
        // "household basics" is refused only when the question asks for an explanation: "what are
        // household basics" is rejected, but "show my household basics" is accepted.
        if (t.Contains("household basics", StringComparison.Ordinal) &&
            (t.Contains("what are household basics", StringComparison.Ordinal) ||
             ExplainMarkers.Any(m => t.Contains(m, StringComparison.Ordinal))))
            return false;
        return HouseholdBasicsPhrases.Any(p => t.Contains(p, StringComparison.Ordinal));
    }

    public bool IsImportCoverageQuestion(string? text)
    {
        if (!LooksLikeShortQuestion(text, out var t)) return false;
        // Unlike the basics check, any explain marker vetoes here, so "what does the import
        // checklist cover" is rejected.
        if (ExplainMarkers.Any(m => t.Contains(m, StringComparison.Ordinal)))
            return false;
        return ImportCoveragePhrases.Any(p => t.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns false with an empty string for null or blank text, but for text over 260 characters
    /// the lowercased text is still written to normalized.
    /// </summary>
    private static bool LooksLikeShortQuestion(string? text, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(text)) return false;
        normalized = text.Trim().ToLowerInvariant();
        return normalized.Length <= 260;
    }

    /// <summary>
    /// Takes the last message whose role is "user", ignoring case; it returns an empty string when
    /// messages is null or has no user message.
    /// </summary>
    private static string LatestUserMessage(IEnumerable<GlideChatMessage> messages)
        => messages?.LastOrDefault(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))
               ?.Content?.Trim() ?? "";

    private static SignalLocalAnswer BuildHouseholdBasicsAnswer(HouseholdBasicsSnapshot? householdBasics)
    {
        // Missing facts come first and confirmed facts last, then facts are sorted by label, and
        // at most eight are shown.
        var facts = ActiveFacts(householdBasics)
            .OrderBy(FactConfidenceRank)
            .ThenBy(f => f.Label, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        var sb = new StringBuilder();
        sb.AppendLine("I can answer this locally from **Household Basics**. These are lightweight facts BrimeMex has inferred or you have confirmed so signals and import reminders can be smarter.");
        sb.AppendLine();
        // The counts printed in the other branch come from the snapshot, not from the eight facts
        // listed.
        if (householdBasics is null || facts.Count == 0)
        {
            sb.AppendLine("- I do not have any Household Basics facts yet.");
            sb.AppendLine("- Open **Trust & Data -> Trust Center** to review what can be inferred or confirmed.");
        }
        else
        {
            sb.AppendLine($"- Confirmed: {householdBasics.ConfirmedCount:N0}");
            sb.AppendLine($"- Suggested or missing: {householdBasics.SuggestedCount:N0}");
            sb.AppendLine();
            foreach (var fact in facts)
            {
                sb.Append("- **");
                sb.Append(fact.Label);
                sb.Append(": ");
                sb.Append(FormatFactValue(fact));
                sb.Append("**");
                if (!string.IsNullOrWhiteSpace(fact.Detail))
                {
                    sb.Append(" — ");
                    sb.Append(fact.Detail);
                }
                sb.Append(" (");
                sb.Append(ConfidenceLabel(fact.Confidence));
                sb.AppendLine(")");
            }
        }
        sb.AppendLine();
        sb.AppendLine("Open: Trust Center (/TrustCenter#household-basics)");
        sb.Append("This answer stayed on this device; no local facts were sent to Glide.");

        return new SignalLocalAnswer
        {
            Markdown = sb.ToString(),
            AnsweredLocally = true
        };
    }

    private static SignalLocalAnswer BuildImportCoverageAnswer(HouseholdBasicsSnapshot? householdBasics)
    {
        // The three facts are looked up by fixed keys; a key with no active fact prints a
        // placeholder line.
        var facts = ActiveFacts(householdBasics).ToList();
        var monthly = FindFact(facts, "monthly_import_expectation");
        var quarterly = FindFact(facts, "quarterly_import_expectation");
        var launchpad = FindFact(facts, "financial_sites_launchpad");

        var sb = new StringBuilder();
        sb.AppendLine("I can answer this locally from **Household Basics** and the Import Center checklist.");
        sb.AppendLine();
        AppendImportFact(sb, "Monthly bank/card refresh", monthly);
        AppendImportFact(sb, "Quarterly investment/retirement refresh", quarterly);
        AppendImportFact(sb, "Saved login launchpad", launchpad);
        sb.AppendLine();
        sb.AppendLine("Open: Import checklist (/Import#import-coverage)");
        sb.Append("This answer stayed on this device; no local facts were sent to Glide.");

        return new SignalLocalAnswer
        {
            Markdown = sb.ToString(),
            AnsweredLocally = true
        };
    }

    private static void AppendImportFact(StringBuilder sb, string label, HouseholdBasicFact? fact)
    {
        sb.Append("- **");
        sb.Append(label);
        sb.Append("** — ");
        if (fact is null)
        {
            sb.AppendLine("Not enough local facts yet.");
            return;
        }

        sb.Append(FormatFactValue(fact));
        if (!string.IsNullOrWhiteSpace(fact.Detail))
        {
            sb.Append(". ");
            // Trailing periods are trimmed because ". " already comes before the detail and the
            // confidence follows in brackets.
            sb.Append(fact.Detail.TrimEnd('.'));
        }
        sb.Append(" (");
        sb.Append(ConfidenceLabel(fact.Confidence));
        sb.AppendLine(")");
    }

    private static IReadOnlyList<HouseholdBasicFact> ActiveFacts(HouseholdBasicsSnapshot? householdBasics)
    {
        if (householdBasics is null)
            return Array.Empty<HouseholdBasicFact>();
        // Only facts whose status is "active", ignoring case, are counted.
        return householdBasics.Facts
            .Where(f => string.Equals(f.Status, "active", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static HouseholdBasicFact? FindFact(IEnumerable<HouseholdBasicFact> facts, string key)
        => facts.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

    private static string FormatFactValue(HouseholdBasicFact fact)
        => string.IsNullOrWhiteSpace(fact.Value) ? "Not set" : fact.Value!;

    /// <summary>
    /// The match is case-sensitive, so a null, unknown or differently cased confidence is shown as
    /// "inferred".
    /// </summary>
    private static string ConfidenceLabel(string? confidence)
        => confidence switch
        {
            "confirmed" => "confirmed",
            "missing" => "missing",
            "stale" => "stale",
            _ => "inferred"
        };

    /// <summary>
    /// Unknown confidences rank 4, after confirmed facts.
    /// </summary>
    private static int FactConfidenceRank(HouseholdBasicFact fact)
        => fact.Confidence switch
        {
            "missing" => 0,
            "stale" => 1,
            "inferred" => 2,
            "confirmed" => 3,
            _ => 4
        };

    private static string BuildDigestMarkdown(SignalDigestModel digest)
    {
        var sb = new StringBuilder();
        sb.AppendLine("I can answer this locally from the same signal cards on Overview. Start here:");
        sb.AppendLine();

        foreach (var item in digest.Items)
        {
            sb.Append("- **");
            sb.Append(item.Room);
            sb.Append(": ");
            sb.Append(item.Title);
            sb.Append("** — ");
            sb.Append(item.Body);
            if (!string.IsNullOrWhiteSpace(item.CrossRoomImpact))
            {
                sb.Append(" ");
                sb.Append(item.CrossRoomImpact);
                sb.Append('.');
            }
            sb.AppendLine();
            var receipt = ReceiptLine(item);
            if (!string.IsNullOrWhiteSpace(receipt))
            {
                sb.Append("  Receipt: ");
                sb.AppendLine(receipt);
            }
            if (!string.IsNullOrWhiteSpace(item.AutoResolveRule))
            {
                sb.Append("  Clears when: ");
                sb.AppendLine(ClearsWhenBody(item.AutoResolveRule));
            }
            sb.Append("  Open: ");
            sb.Append(item.NextActionLabel);
            sb.Append(" (");
            sb.Append(item.NextActionHref);
            sb.AppendLine(")");
        }

        sb.AppendLine();
        sb.Append("This answer stayed on this device; no local facts were sent to Glide.");
        return sb.ToString();
    }

    private static string BuildReadinessMarkdown(
        IReadOnlyList<KeyValuePair<string, RoomReadiness>> readiness)
    {
        var sb = new StringBuilder();
        sb.AppendLine("No front-door signal is urgent, but these rooms are worth checking locally:");
        sb.AppendLine();

        foreach (var kvp in readiness)
        {
            var r = kvp.Value;
            sb.Append("- **");
            sb.Append(kvp.Key);
            sb.Append("** — ");
            sb.Append(r.StatusDetail);
            sb.Append(" Open: ");
            sb.Append(r.NextActionLabel);
            sb.Append(" (");
            sb.Append(r.NextActionHref);
            sb.AppendLine(")");
        }

        sb.AppendLine();
        sb.Append("This answer stayed on this device; no local facts were sent to Glide.");
        return sb.ToString();
    }

    private static string ReceiptLine(SignalDigestItem item)
    {
        // Only the first evidence item is used: a summary of "3 charges" with source "Card CSV"
        // gives "3 charges from Card CSV". When there is no first item, or it has no content,
        // item.Evidence is used instead.
        var evidence = item.EvidenceItems.FirstOrDefault();
        if (evidence is not null && evidence.HasContent)
        {
            var m = evidence.SummaryText;
            if (!string.IsNullOrWhiteSpace(m) && !string.IsNullOrWhiteSpace(evidence.Source))
                return $"{m} from {evidence.Source}";
            if (!string.IsNullOrWhiteSpace(m))
                return m;
            return evidence.Source;
        }

        return item.Evidence;
    }

    /// <summary>
    /// Strips a leading "Clears when " because the markdown already prints "Clears when: ", and
    /// lowercases the next letter: "Clears when Budget resets" becomes "budget resets".
    /// </summary>
    private static string ClearsWhenBody(string rule)
    {
        var t = rule.Trim();
        const string prefix = "Clears when ";
        if (!t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return t;
        var rest = t[prefix.Length..];
        return rest.Length == 0 ? t : char.ToLowerInvariant(rest[0]) + rest[1..];
    }

    /// <summary>
    /// Tones other than urgent, warn and review share the last rank.
    /// </summary>
    private static int ToneRank(string? tone)
        => tone switch
        {
            "urgent" => 0,
            "warn" => 1,
            "review" => 2,
            _ => 3
        };

    /// <summary>
    /// Rooms not in this list rank 99 and sort after all the named rooms.
    /// </summary>
    private static int RoomRank(string? room)
        => room switch
        {
            "Today" => 0,
            "Money" => 1,
            "Accounts" => 2,
            "Plan" => 3,
            "Household" => 4,
            "Business" => 5,
            "Trust & Data" => 6,
            _ => 99
        };
}
