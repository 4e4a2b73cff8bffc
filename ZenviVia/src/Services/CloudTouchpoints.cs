/*
 * Declares a static catalog of the app's outbound internet touchpoints, and nothing in it calls
 * the network. All holds one Touchpoint record per touchpoint. Each record gives its key, a
 * display name, what it sends and why, where to turn it off and the page link for that, its
 * default state, and the source files that send it. NonSenderFiles maps files that mention a
 * registered host but send nothing outbound to the reason for each. Both properties are get-only
 * statics built once when the class is first used. Nothing here checks that the listed file paths
 * exist.
 */
namespace ZenviVia.Services;

/// <summary>
/// The one place every internet touchpoint is declared: what goes out, what it's for,
/// how to turn it off, whether it's on by default — and which source files send it.
/// </summary>
public static class CloudTouchpoints
{
    /// <summary>
    /// Holds thirteen entries in a fixed display order, each with a distinct key. Arguments between
    /// Sends and DefaultState are named, but they sit in the record's declaration order, which is
    /// what lets the sender-files array follow them positionally; moving a named argument out of
    /// place stops this from compiling. An empty ControlHref marks entries with no page link:
    /// version-check, glide, bridge, mobile-sync, feedback and error-report. Only import-layout
    /// lists two sender files; every other entry lists one.
    /// </summary>
    public static IReadOnlyList<Touchpoint> All { get; } = new Touchpoint[]
    {
        new("activation",
            "License activation & weekly re-check",
            Sends: "Your license key, a device ID, the device name, and the operating system. No financial data.",
            Why: "Verifies your purchase and keeps your device list current. Re-checks about once a week.",
            Control: "Activate / License pages",
            ControlHref: "/License",
            DefaultState: "Required for a licensed install",
            new[] { "ZenviVia/Services/ActivationService.cs" }),

        new("version-check",
            "Update check",
            Sends: "Nothing — it fetches the latest version number so the update banner can compare.",
            Why: "Shows the “update available” banner when a newer build ships.",
            Control: "Dismiss the banner per version",
            ControlHref: "",
            DefaultState: "On (read-only)",
            new[] { "ZenviVia/Pages/Shared/_Layout.cshtml" }),

        new("billing",
            "Maintenance renewal and Business upgrade",
            Sends: "Your license key and purchase email, used to verify your license before checkout.",
            Why: "Opens Stripe-hosted Checkout for a single maintenance-year renewal or a Business upgrade you choose; nothing renews automatically.",
            Control: "License page",
            ControlHref: "/License",
            DefaultState: "Only when you click",
            new[] { "ZenviVia/Services/BillingService.cs" }),

        new("digest",
            "Weekly digest and bill reminder emails",
            Sends: "A send-this trigger with a first name, the date range, and an activity summary — redacted (no amounts, balances, or account names) unless you explicitly switch on detailed emails. For bill reminders: the dates bills are due in the next 7 days and the kind of any heads-up (a tax deadline, a cancel-by date, a promo ending). Only if you switch on detailed emails, each item's Calendar title and detail too — payee, card and subscription names, card last 4 digits, balances, minimum payments, and amounts due.",
            Why: "Optional weekly emails: a check-in, and a count of the bills due this week. The full picture still renders from the data on your computer when you open the app.",
            Control: "License page → Notifications",
            ControlHref: "/License",
            DefaultState: "Off until you enable it",
            new[] { "ZenviVia/Services/WeeklyDigestNotifier.cs" }),

        new("glide",
            "Ask Glide",
            Sends: "For non-local questions: your typed question and the recent messages in this chat, the name of the page you're on, and your license key. If you saved your own Anthropic key, it goes too, passed through BrimeMex's server to Anthropic. Your financial files aren't attached. Any financial details in your messages or the recent chat history are included.",
            Why: "Local signal and Household Basics check-ins answer on this device. Broader questions get plain-English answers about concepts and how to use the app.",
            Control: "“Ask Glide” in the topbar",
            ControlHref: "",
            DefaultState: "Only when you ask; local check-ins use no cloud call",
            new[] { "ZenviVia/Services/GlideService.cs" }),

        new("categorize",
            "AI categorization",
            Sends: "For up to 25 uncategorized rows that neither your rules nor BrimeMex's built-in patterns match: the payee text as your bank wrote it (runs of four or more digits masked; names and other words in it still go), amount, date, account type (like “Credit Card”), and a row number — plus your category names and your license key. If you saved your own Anthropic key, it goes too, passed through BrimeMex's server to Anthropic. BrimeMex doesn't attach separate account-name, balance, or owner fields. Sensitive details included in payee text or category names can still be sent.",
            Why: "Suggests categories for uncategorized transactions; you review every suggestion.",
            Control: "Categorize with AI page",
            ControlHref: "/CategorizeAi",
            DefaultState: "Only when you click",
            new[] { "ZenviVia/Services/CategorizationService.cs" }),

        new("prices",
            "Price refresh",
            Sends: "The ticker symbols you track (like VTI) — never quantities, cost basis, or account info.",
            Why: "Fetches current market prices for your holdings.",
            Control: "Refresh on Holdings / Trends / Equity",
            ControlHref: "/Holdings",
            DefaultState: "Only when prices are refreshed",
            new[] { "ZenviVia/Services/PriceFetchService.cs" }),

        new("bridge",
            "Bridge remote view (legacy)",
            Sends: "The app itself sends nothing for this — the secure tunnel, when present, proxied your dashboard pages to a signed-in browser.",
            Why: "Powered the retired phone bridge. No in-app control sets it up in this version; the code is being removed.",
            Control: "Being retired — no in-app control",
            ControlHref: "",
            DefaultState: "Off — no trigger remains",
            new[] { "ZenviVia/Services/CfAccessTokenStore.cs" }),

        new("legal",
            "Legal acceptance receipt",
            Sends: "Your license key and which document versions you accepted (just the names and dates — an audit receipt).",
            Why: "Records that you accepted the legal documents, so neither side has to argue about it later.",
            Control: "Accept page (shown when documents change)",
            ControlHref: "/Accept",
            DefaultState: "Fires once when you accept",
            new[] { "ZenviVia/Services/LegalAcceptanceService.cs" }),

        new("mobile-sync",
            "Mobile sync",
            Sends: "Your license key for desktop writes, device IDs and tokens, pairing reveal/opening values, and mobile sync blobs.",
            Why: "Lets a linked phone read the mobile companion view.",
            Control: "Mobile sync page (available once mobile sync is enabled)",
            ControlHref: "",
            DefaultState: "Off until enabled and you pair a phone",
            new[] { "ZenviVia/Services/MobileSync/RelayClient.cs" }),

        new("import-layout",
            "Sharing a file's layout",
            Sends: "For a file BrimeMex didn't recognize, after it imports: the file type, the column count, what you mapped each column as, the date format, your answer about purchase signs if you were asked, whether it has a header row, a rough row count, and the app version. No text from the file: not your rows, its column names or its name, and not your license.",
            Why: "Helps a later version recognize files like it, so you don't map them yourself.",
            Control: "Import receipt → See exactly what would be sent",
            ControlHref: "/Import",
            DefaultState: "Only when you press Send",
            new[] { "ZenviVia/Services/ImportLayoutShare.cs", "ZenviVia/Pages/ShareImportLayout.cshtml" }),

        new("feedback",
            "Feedback button",
            Sends: "Whatever you type (plus your name/email if you add them), the app version, and your browser and operating system versions (the User-Agent your browser sends), which are stored with your note.",
            Why: "Sends your note straight to a human. If you add your email, we send a confirmation when we can and write back about your report through our email provider or from our support mailbox.",
            Control: "Feedback in the topbar",
            ControlHref: "",
            DefaultState: "Only when you send",
            new[] { "ZenviVia/Pages/Shared/_Layout.cshtml" }),

        new("error-report",
            "Error reports",
            Sends: "The technical error details — the type, the message, and where in the code it happened — plus the page path and app version. The exact payload is shown to you before anything is sent. No financial data.",
            Why: "Helps us fix crashes. You see the report first and choose whether to send it.",
            Control: "The error page's “Send report” button",
            ControlHref: "",
            DefaultState: "Only when you send",
            new[] { "ZenviVia/Pages/Error.cshtml" })
    };

    /// <summary>
    /// Files that mention a registered host but aren't outbound senders, each with its reason.
    /// </summary>
    public static IReadOnlyDictionary<string, string> NonSenderFiles { get; } =
        new Dictionary<string, string>
        {
            ["ZenviVia/Services/HostFilteringPolicy.cs"] =
                "inbound host allowlist — documents *.vendor.example, sends nothing",
            ["ZenviVia/Services/LocalApiGuard.cs"] =
                "inbound CSRF/origin gate — inspects requests, sends nothing",
            ["ZenviVia/Services/ActivationReverifyService.cs"] =
                "background timer that calls ActivationService — the sender is mapped under 'activation'",
            ["ZenviVia/Program.cs"] =
                "local proxy endpoint wiring (/api/glide-ask, /api/categorize/*) — the upstream senders are GlideService/CategorizationService, mapped under 'glide'/'categorize'",
            ["ZenviVia/Services/CloudTouchpoints.cs"] =
                "this catalog — its comments name the hosts it documents",
            ["ZenviVia/Services/MobileSync/MobileSyncOptions.cs"] =
                "mobile sync configuration/fallback host selection — the sender is RelayClient, mapped under 'mobile-sync'"
        };

    /// <summary>
    /// A positional record, so equality compares every member, but SenderFiles is an array and is
    /// compared by reference: two touchpoints with identical file lists in separate arrays are not
    /// equal. Key is also quoted by text inside several NonSenderFiles reasons ('activation',
    /// 'glide', 'categorize', 'mobile-sync'), so renaming a key leaves those reason strings
    /// pointing at a name that no longer exists.
    /// </summary>
    public record Touchpoint(
        string Key,
        string Name,
        string Sends,
        string Why,
        string Control,      // where, in the app, to turn it off
        string ControlHref,  // the page to go change it ("" if none)
        string DefaultState,
        string[] SenderFiles);
}
