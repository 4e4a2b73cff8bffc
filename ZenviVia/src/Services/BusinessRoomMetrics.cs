namespace ZenviVia.Services;

/// <summary>
/// The pure <c>/business</c> room headline read, the single source of truth
/// behind the ledger-under-light check (<see cref="LedgerUnderLight.Check"/>).
/// Pure data: the exact titles and hrefs the rendered room carries are
/// centralized in <see cref="BusinessController.BuildViewModel"/>; this record
/// carries only the real measurements that choose between them.
///
/// The untended card ("Needs your attention") counts <see cref="AttentionCount"/>
/// ALONE: <see cref="RecurringDraftsDue"/> lives inside the same
/// readiness-alert boundary as ReadyRecurring/OverdueReceivable, so folding it
/// into the untended card too would double-count those alerts (the folded
/// number appears nowhere the user can act on it).
/// </summary>
public sealed record BusinessRoomMetrics(
    bool HasAnyActivity,
    decimal OutstandingReceivables,
    int OpenReceivableCount,
    int OverdueInvoiceCount,
    int ReadinessCount,
    int AttentionCount,
    int RecurringDraftsDue,
    int PaidInvoicesNeedingDepositMatch,
    /// <summary>
    /// True once the room's readiness pass (<c>ComputeReadinessAsync</c>) has
    /// produced a real <see cref="ReadinessCount"/>/<see cref="AttentionCount"/>.
    /// <see cref="BusinessController.BuildViewModel"/>
    /// honors the cache-or-empty contract and defaults <see cref="ReadinessCount"/>
    /// to -1 and <see cref="AttentionCount"/> to 0 "unless a caller has a cached
    /// readiness value to show" — so every real production render carries
    /// <c>false</c>. Each card's honest-state truth riders check THIS flag, not
    /// the sentinel defaults: Card 1 warns "could not be confirmed" when
    /// <c>HasAnyActivity</c> and the pass preceded the render; Card 2's drafts
    /// rider and Card 4's W-9 escalation branch read the known readiness values
    /// only behind it. A fabricated clean "Nothing urgent in business." therefore
    /// can never render over a page whose readiness never ran — the exact
    /// elsewhere-async false-reassurance shape the render-time synchronous
    /// default forces. Defaults to <c>false</c> so the gate is the honest shape
    /// for any producer that has not run the pass.
    /// </summary>
    bool ReadinessKnown = false);

/// <summary>
/// The business room's under-light boundary: the exact copy the roomy surface
/// shows unprompted when a revealed box is structurally empty, and the single
/// classifier that picks between them. Extracted so the pin
/// (<c>LedgerUnderLightBusinessTest</c>) drives the real decision path instead
/// of duplicating it; <see cref="BusinessController.BuildViewModel"/> is the
/// only caller, and the card builders pick their (title, href) accord off
/// <see cref="BusinessRoomMetrics"/> so the just-created receivable 30-day
/// case keeps its unambiguous next action.
/// </summary>
public static class LedgerUnderLightPresentation
{
    /// <summary>
    /// Phrases the room copy must not use to narrate its own page layout or
    /// navigation.
    /// </summary>
    public static readonly string[] SelfNarrationBannedPhrases =
    {
        "this page",
        "the nav",
        "nav above",
        "up top",
        "click below",
        "off the nav",
        "data-shape pages",
        "full table is for power work",
        "drill anywhere",
        "see your full read",
        "full picture",
    };

    /// <summary>
    /// Each entry is a fragment of rendered copy rather than a whole sentence; "Full read" here
    /// does not contain the banned "see your full read". The array is readonly only as a reference,
    /// so any caller can overwrite an element; keep the entries as written.
    /// </summary>
    public static readonly string[] D2NewUiStrings =
    {
        "Full read",
        "Net worth, spending, what needs you, goals, and the long view.",
        "Accounts route imported rows and power the balances, reports, cash-flow reads, and retirement projections.",
        "Transaction health ranks the cleanup lanes so Spending, Cash Flow, Business, and Reports know how much weight the current ledger can carry.",
        "Select visible rows",
    };

    /// <summary>
    /// Short entries such as "Not now" are kept as exact wording, just like the longer sentences in
    /// these lists.
    /// </summary>
    public static readonly string[] D3NewUiStrings =
    {
        "The month so far",
        "Current signal",
        "Hidden signals come back if the data still supports them, or you can show one again.",
        "Not now",
    };

    /// <summary>
    /// None of the New lists in this class contains one of these phrases. For example, "ledger
    /// confidence reads" does not include "ledger score", and "rows waiting for category review"
    /// does not include "review lane". Keep it that way when adding to either side.
    /// </summary>
    public static readonly string[] D4RetiredSystemVocabulary =
    {
        "visible signals",
        "rooms lit",
        "local receipt",
        "review lane",
        "ledger score",
    };

    /// <summary>
    /// "Transaction health" also appears in the R2 list and opens a D2 sentence, so one phrase can
    /// belong to several lists. Any code that joins them has to cope with duplicates. "what is
    /// worth clearing first" contains "Worth clearing first", differing only in case.
    /// </summary>
    public static readonly string[] D4NewUiStrings =
    {
        "Transaction health",
        "Planning-grade - strong enough to plan on",
        "Worth clearing first",
        "what is worth clearing first",
    };

    /// <summary>
    /// New UI strings, swept for reader language. Pin:
    /// <c>Onboarding_BaselineImport_VisiblePages_AreNotFrowned_Tests.cs</c>
    /// (the home of the reader-language sweep).
    /// </summary>
    public static readonly string[] S2bNewUiStrings =
    {
        "Your brimemex takes shape here as you add accounts and a retirement plan.",
        "Waiting on account history and retirement inputs.",
        "net worth history",
        "retirement projection",
    };

    /// <summary>
    /// New UI strings, swept for reader language. Pin:
    /// <c>Onboarding_BaselineImport_VisiblePages_AreNotFrowned_Tests.cs</c>
    /// (the home of the reader-language sweep).
    /// </summary>
    public static readonly string[] S2cNewUiStrings =
    {
        "Sheet",
        "The ledger begins",
        "The latest rows in the file.",
        "Keep reading",
        "No transactions are recorded yet.",
        "Your files stay on this computer by default.",
        "See the receipt",
    };

    /// <summary>
    /// New UI strings, swept for reader language (Retirement
    /// room completion). Verb keeps the distinctive business-model lead.
    /// </summary>
    public static readonly string[] R1NewUiStrings =
    {
        "Retirement",
        "The model shows",
        "futures with money at age",
        "the median ending balance is",
        "Set a spending target and at least one retirement balance or contribution; the modeled path appears here when the plan has enough to calculate.",
        "estimates, not advice",
    };

    /// <summary>
    /// New UI strings, swept for reader language (money rooms
    /// satisfy the signal-language charter).
    /// </summary>
    public static readonly string[] R2NewUiStrings =
    {
        "Money rooms",
        "Transaction health reads",
        "rows waiting for category review",
        "recurring series detected",
        "Spending shows",
        "the monthly average is",
        "Transaction health",
        "Recently captured",
    };

    /// <summary>
    /// New UI strings, swept for reader language (Accounts
    /// rooms, same-formula net-worth summary, holdings playbook placard).
    /// </summary>
    public static readonly string[] R3NewUiStrings =
    {
        "Accounts rooms",
        "Accounts show",
        "liquid and",
        "retirement across",
        "loans subtract",
        "net worth read",
        "Holdings show",
        "market value across",
        "unrealized is",
    };

    /// <summary>
    /// New UI strings, swept for reader language (Business
    /// overview under-light box, money rail Business/Tax entry).
    /// </summary>
    public static readonly string[] R4NewUiStrings =
    {
        "Business shows",
        "open receivables",
        "readiness queue",
        "priority checks",
        "paid invoices",
        "deposit match",
        "recurring drafts",
        "What BrimeMex knows",
    };

    /// <summary>
    /// New UI strings, swept for reader language (Foundation
    /// rooms: signal names, slantwise Backup+Restore landing).
    /// </summary>
    public static readonly string[] R5NewUiStrings =
    {
        "Foundation shows",
        "trusted now",
        "needing review",
        "ledger confidence reads",
        "backup protection reads",
        "Trust Center",
        "Data Security",
    };
}
