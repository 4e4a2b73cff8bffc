/*
 * Turns a user's email tone and privacy choice into notification content. EmailNotificationTone
 * maps free-form tone text to one of three known values, falling back to friendly.
 * EmailNotificationPlanner uses that value to build a settings preview and the serialisable digest
 * and bills payloads. Momentum items go through BuildActivityAlerts, which keeps only a few
 * linkable items. For each kept item it either copies the text or swaps in generic wording when
 * financial details are off. Every payload builder normalises the tone itself, so callers may pass
 * raw preference text, and the payload classes use JsonPropertyName attributes for snake_case JSON
 * names.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Controls the human voice used in outbound notifications. Tone changes prose,
/// not the underlying facts or privacy settings.
/// </summary>
public static class EmailNotificationTone
{
    /// <summary>
    /// These lowercase strings are the stored and serialised tone values.
    /// ComposeWeeklyDigestPreview matches "direct" and "coach" as literals, so changing a
    /// constant's value here would send that tone to the friendly branch there.
    /// </summary>
    public const string Direct = "direct";
    public const string Friendly = "friendly";
    public const string Coach = "coach";

    /// <summary>
    /// This is the membership list for Normalize, and a tone missing from it is never kept. A new
    /// tone must be added here as well as to the switches below.
    /// </summary>
    public static readonly IReadOnlyList<string> Values =
    [
        Direct,
        Friendly,
        Coach
    ];

    /// <summary>
    /// Any input outside the list, including null, empty or whitespace-only text, becomes Friendly.
    /// Example: " Coach " is trimmed and lowercased to "coach" and kept, while "loud" falls back to
    /// "friendly".
    /// </summary>
    public static string Normalize(string? tone)
    {
        // Lowercasing with the invariant culture keeps the match independent of the current
        // culture's casing rules.
        var normalized = (tone ?? "").Trim().ToLowerInvariant();
        return Values.Contains(normalized) ? normalized : Friendly;
    }

    /// <summary>
    /// Label and Description both run the input through Normalize first, so an unknown tone shows
    /// as Friendly rather than as raw text.
    /// </summary>
    public static string Label(string? tone) => Normalize(tone) switch
    {
        Direct => "Direct",
        Coach => "Coach",
        _ => "Friendly"
    };

    public static string Description(string? tone) => Normalize(tone) switch
    {
        Direct => "Plain and concise. Useful first, personality second.",
        Coach => "More encouraging and progress-oriented, while still calm.",
        _ => "Warm, conversational, lightly human, and never shaming."
    };
}

/// <summary>
/// Sample content that shows how the weekly digest reads under a given tone and privacy mode. Every
/// property defaults to empty rather than null.
/// </summary>
public sealed class EmailNotificationPreview
{
    public string Subject { get; init; } = "";
    public string OpeningLine { get; init; } = "";
    public string PrivacyLine { get; init; } = "";
    public IReadOnlyList<string> SampleLines { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One momentum item as it appears in an outgoing email. In private mode Title and Detail hold
/// generic wording, while Href is still the item's own link.
/// </summary>
public sealed class EmailActivityAlert
{
    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("severity")]
    public string Severity { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("detail")]
    public string Detail { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("href")]
    public string Href { get; init; } = "";

    /// <summary>
    /// True only when details mode is on and the title or detail matched the money-like text check
    /// in ContainsFinancialDetails. It is always false in private mode.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("includes_financial_details")]
    public bool IncludesFinancialDetails { get; init; }
}

/// <summary>
/// JSON body for a weekly digest send. BuildDigestNotifyPayload fills it from preferences and
/// leaves VoiceVersion at its default.
/// </summary>
public sealed class DigestNotifyPayload
{
    [System.Text.Json.Serialization.JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("from_date")]
    public string FromDate { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("to_date")]
    public string ToDate { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("email_tone")]
    public string EmailTone { get; init; } = EmailNotificationTone.Friendly;

    /// <summary>
    /// Defaults to the planner's voice constant. No builder in this file sets it, so payloads built
    /// here carry that constant.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("voice_version")]
    public string VoiceVersion { get; init; } = EmailNotificationPlanner.VoiceVersion;

    [System.Text.Json.Serialization.JsonPropertyName("include_financial_details")]
    public bool IncludeFinancialDetails { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("activity_alerts")]
    public IReadOnlyList<EmailActivityAlert> ActivityAlerts { get; init; } = Array.Empty<EmailActivityAlert>();

    /// <summary>
    /// Optional bill week attached to the digest. Null leaves it out of the payload.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("bill_week")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BillWeekPayload? BillWeek { get; init; }
}

/// <summary>
/// JSON body for a bills-only send. Unlike the digest, it has no ignore condition on the bill week,
/// so that field is written even when null.
/// </summary>
public sealed class BillsNotifyPayload
{
    [System.Text.Json.Serialization.JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("email_tone")]
    public string EmailTone { get; init; } = EmailNotificationTone.Friendly;

    [System.Text.Json.Serialization.JsonPropertyName("voice_version")]
    public string VoiceVersion { get; init; } = EmailNotificationPlanner.VoiceVersion;

    [System.Text.Json.Serialization.JsonPropertyName("include_financial_details")]
    public bool IncludeFinancialDetails { get; init; }

    /// <summary>
    /// Starts as an empty bill week, so a payload created without one still serialises a bill_week
    /// object.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("bill_week")]
    public BillWeekPayload BillWeek { get; init; } = new BillWeekPayload();
}

public static class EmailNotificationPlanner
{
    public const string VoiceVersion = "friend-v1";

    /// <summary>
    /// The privacy line depends only on the flag and is shared by all three tones. The tone picks
    /// the subject, opening line and two sample lines, which gives six fixed combinations.
    /// </summary>
    public static EmailNotificationPreview ComposeWeeklyDigestPreview(string? tone, bool includeFinancialDetails)
    {
        tone = EmailNotificationTone.Normalize(tone);
        var privacyLine = includeFinancialDetails
            ? "Detailed mode can include amounts, payees, and category names in future alert emails."
            : "Private mode keeps numbers and transaction details out of email; the message links back to your app.";

        // The cases are literals rather than the constants, so they work only while the constant
        // values stay "direct" and "coach". After normalisation, the default arm receives only
        // "friendly".
        return tone switch
        {
            "direct" => new EmailNotificationPreview
            {
                Subject = "Your BrimeMex Money weekly digest is ready",
                OpeningLine = "Your weekly check-in is ready.",
                PrivacyLine = privacyLine,
                SampleLines = includeFinancialDetails
                    ? new[] { "1 balance transfer needs review.", "A savings goal moved forward this week." }
                    : new[] { "A few money items are ready for review.", "Open BrimeMex Money for the details." }
            },
            "coach" => new EmailNotificationPreview
            {
                Subject = "Your weekly money check-in is ready",
                OpeningLine = "Your BrimeMex Money check-in is ready. Small moves count, and the app found the ones worth seeing.",
                PrivacyLine = privacyLine,
                SampleLines = includeFinancialDetails
                    ? new[] { "One balance transfer needs a look this week.", "One goal moved the right way. Quiet progress still counts." }
                    : new[] { "A few money items are asking for a look.", "Nothing gets shouted at you. The useful stuff is waiting in the app." }
            },
            _ => new EmailNotificationPreview
            {
                Subject = "Your weekly BrimeMex Money check-in is ready",
                OpeningLine = "Your weekly check-in is ready. BrimeMex Money found the items worth a quick look.",
                PrivacyLine = privacyLine,
                SampleLines = includeFinancialDetails
                    ? new[] { "One balance transfer needs a little attention.", "A goal moved forward this week." }
                    : new[] { "A few money items are ready for review.", "Open BrimeMex Money when you have a minute." }
            }
        };
    }

    /// <summary>
    /// Items are taken in the order the sequence yields them, and those without a non-blank Href
    /// are skipped before counting. With a limit of 3, items [no link, A, B, C, D] give alerts for
    /// A, B and C.
    /// </summary>
    public static List<EmailActivityAlert> BuildActivityAlerts(
        IEnumerable<MomentumItem> momentumItems,
        bool includeFinancialDetails,
        int limit = 3)
    {
        // A zero or negative limit is raised to 1, so at least one linkable item is kept when any
        // exists. An empty input still gives an empty list.
        if (limit < 1) limit = 1;
        return momentumItems
            .Where(i => !string.IsNullOrWhiteSpace(i.Href))
            .Take(limit)
            .Select(i => BuildActivityAlert(i, includeFinancialDetails))
            .ToList();
    }

    /// <summary>
    /// Alerts use the default limit of 3. Alert redaction and IncludeFinancialDetails both come
    /// from the same preference, so the flag and the alert content agree.
    /// </summary>
    public static DigestNotifyPayload BuildDigestNotifyPayload(
        AppPreferences prefs,
        string? displayName,
        string fromDate,
        string toDate,
        IEnumerable<MomentumItem> momentumItems,
        BillWeekPayload? billWeek = null)
    {
        var tone = EmailNotificationTone.Normalize(prefs.NotificationEmailTone);
        // A whitespace-only display name is sent as null, so the payload carries no name rather
        // than a blank one.
        return new DigestNotifyPayload
        {
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName,
            FromDate = fromDate,
            ToDate = toDate,
            EmailTone = tone,
            IncludeFinancialDetails = prefs.IncludeFinancialDetailsInEmails,
            ActivityAlerts = BuildActivityAlerts(momentumItems, prefs.IncludeFinancialDetailsInEmails),
            BillWeek = billWeek,
        };
    }

    /// <summary>
    /// Uses the same tone normalisation and display-name rule as the digest builder. The bill week
    /// is passed through as given.
    /// </summary>
    public static BillsNotifyPayload BuildBillsNotifyPayload(
        AppPreferences prefs,
        string? displayName,
        BillWeekPayload billWeek)
    {
        return new BillsNotifyPayload
        {
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName,
            EmailTone = EmailNotificationTone.Normalize(prefs.NotificationEmailTone),
            IncludeFinancialDetails = prefs.IncludeFinancialDetailsInEmails,
            BillWeek = billWeek,
        };
    }

    /// <summary>
    /// Severity is worked out the same way in both modes; only the text fields and the financial
    /// flag differ.
    /// </summary>
    private static EmailActivityAlert BuildActivityAlert(MomentumItem item, bool includeFinancialDetails)
    {
        var severity = SeverityFor(item);
        if (includeFinancialDetails)
        {
            return new EmailActivityAlert
            {
                Kind = item.Kind,
                Severity = severity,
                Title = item.Title,
                Detail = item.Detail,
                Href = item.Href,
                IncludesFinancialDetails = ContainsFinancialDetails(item.Title) || ContainsFinancialDetails(item.Detail),
            };
        }

        // Private mode replaces the title and detail with wording chosen from the item's source
        // key, kind and topic. Of the item's own values, only Kind and Href reach the email.
        return new EmailActivityAlert
        {
            Kind = item.Kind,
            Severity = severity,
            Title = RedactedTitle(item),
            Detail = RedactedDetail(item),
            Href = item.Href,
            IncludesFinancialDetails = false,
        };
    }

    /// <summary>
    /// The kind is matched case-insensitively. "next" gives "attention", "win" or "milestone" gives
    /// "progress", and any other kind, including empty, gives "info".
    /// </summary>
    private static string SeverityFor(MomentumItem item)
    {
        if (string.Equals(item.Kind, "next", StringComparison.OrdinalIgnoreCase))
            return "attention";
        if (string.Equals(item.Kind, "win", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Kind, "milestone", StringComparison.OrdinalIgnoreCase))
            return "progress";
        return "info";
    }

    /// <summary>
    /// Source-key prefixes are checked in a fixed order (bt:, goal:, account:, budgets:), and the
    /// first match decides the title. Keys with none of these prefixes fall back on the kind alone.
    /// </summary>
    private static string RedactedTitle(MomentumItem item)
    {
        // Balance transfer keys with any kind other than "next" get the neutral update title.
        if (item.SourceKey.StartsWith("bt:", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(item.Kind, "next", StringComparison.OrdinalIgnoreCase))
                return "A balance transfer update is ready";
            return "One balance transfer needs attention";
        }

        if (item.SourceKey.StartsWith("goal:", StringComparison.OrdinalIgnoreCase))
        {
            // The no-target topic takes priority over kind, so a goal item with that topic gets
            // the target-amount title even when its kind is "next".
            if (string.Equals(item.Topic, "goal-no-target", StringComparison.Ordinal))
                return "One goal needs a target amount";
            // This switch compares kinds exactly, unlike the case-insensitive checks elsewhere, so
            // "Win" here gives the generic goal title. Example: SourceKey "goal:7" with kind
            // "milestone" gives "One goal crossed a milestone".
            return item.Kind switch
            {
                "win" => "One goal reached its finish line",
                "milestone" => "One goal crossed a milestone",
                "next" => "One goal needs a pace check",
                _ => "A goal update is ready"
            };
        }

        if (item.SourceKey.StartsWith("account:", StringComparison.OrdinalIgnoreCase))
            return "One account moved in the right direction";

        if (item.SourceKey.StartsWith("budgets:", StringComparison.OrdinalIgnoreCase))
            return "Your tracked budgets are holding";

        if (string.Equals(item.Kind, "next", StringComparison.OrdinalIgnoreCase))
            return "One money item needs a look";

        return "A money update is ready";
    }

    /// <summary>
    /// Picks one of three fixed sentences by kind, grouped the same way as SeverityFor: "next"
    /// first, then "win" or "milestone", then everything else.
    /// </summary>
    private static string RedactedDetail(MomentumItem item) =>
        string.Equals(item.Kind, "next", StringComparison.OrdinalIgnoreCase)
            ? "Open BrimeMex Money for the exact card, date, and next useful detail."
            : string.Equals(item.Kind, "win", StringComparison.OrdinalIgnoreCase)
              || string.Equals(item.Kind, "milestone", StringComparison.OrdinalIgnoreCase)
                ? "Open BrimeMex Money to see the progress item and where it came from."
                : "Open BrimeMex Money for the details.";

    /// <summary>
    /// A text check used only in details mode to flag alerts whose text looks like it carries money
    /// figures. Null or blank text counts as not flagged.
    /// </summary>
    private static bool ContainsFinancialDetails(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // One hit is enough: a dollar sign, a number directly followed by a percent sign such as
        // "12.5%", or a standalone run of four digits such as "4321". The word boundaries require
        // exactly four digits, so "12345" does not match the last pattern.
        return text.Contains('$')
            || System.Text.RegularExpressions.Regex.IsMatch(text, @"\b\d+(?:\.\d+)?%")
            || System.Text.RegularExpressions.Regex.IsMatch(text, @"\b\d{4}\b");
    }
}
