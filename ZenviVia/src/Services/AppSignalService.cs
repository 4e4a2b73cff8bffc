/*
 * Turns the local facts gathered in an AppSignalContext into AppSignal cards, then into the
 * summaries that pages read from those cards. BuildSignals runs a fixed series of per-room
 * builders that all append to one shared list. Every signal leaves through NormalizeSignal, which
 * fills in room, confidence, placement, rank, keys, evidence text and affected rooms. The public
 * readers (room readiness, the digest, the narrated digest and the queue bridge) normalize their
 * input again. They order it by severity rank, then rank, then a fixed room order, then title.
 * Cards built from open Action Queue items go through FromQueue, whose id is the source type and
 * source id joined by a colon; that id drives deduplication, dismissal and queue linking.
 */
using System.Globalization;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Converts existing local facts into compact signals. This is deliberately not
/// a storage layer: the source services remain authoritative. Severe signals may
/// reach the overview, while lower-urgency signals belong inside a room.
/// </summary>
public static class AppSignalService
{
    /// <summary>
    /// These fixed ids also serve as the dismissal keys of the capture, data-warning and
    /// business-sanity cards, so renaming one changes the dismissal key that card carries.
    /// </summary>
    public const string CaptureReviewSignalId = "capture:review";
    public const string DataWarningSignalId = "trust:data:warning";
    public const string DataSanitySignalId = "business:data:sanity";
    /// <summary>
    /// Room names are grouped case-insensitively but matched exactly by RoomRank and
    /// DefaultRoomHref, so signals should carry these constants verbatim.
    /// </summary>
    public const string RoomToday = "Today";
    public const string RoomMoney = "Money";
    public const string RoomAccounts = "Accounts";
    public const string RoomPlan = "Plan";
    public const string RoomHousehold = "Household";
    public const string RoomBusiness = "Business";
    public const string RoomTrustData = "Trust & Data";
    /// <summary>
    /// NormalizePlacement maps anything that is not overview (ignoring case) to room, so a null or
    /// misspelled placement keeps a card out of the digests.
    /// </summary>
    public const string SignalPlacementOverview = "overview";
    public const string SignalPlacementRoomOnly = "room";
    /// <summary>
    /// Within one severity, lower ranks sort first. FromQueue uses this value when no rank is
    /// passed, and NormalizeSignal swaps it in for any negative rank; zero is kept.
    /// </summary>
    public const int DefaultSignalRank = 100;
    /// <summary>
    /// EvidenceQualityText turns Low and Medium into a caveat on the digest card; High gets no
    /// caveat.
    /// </summary>
    private const string ConfidenceHigh = "High";
    private const string ConfidenceMedium = "Medium";
    private const string ConfidenceLow = "Low";
    /// <summary>
    /// NormalizeDismissalScope treats anything other than these two values as condition, and
    /// QueueDismissalScope gives episode to a fixed set of queue source types.
    /// </summary>
    public const string DismissalScopeCondition = "condition";
    public const string DismissalScopeEpisode = "episode";
    /// <summary>
    /// Prefixes that tie a card to an Action Queue item. FromQueue ids start with the item's source
    /// type and a colon, so an id beginning Goal: matches the entry Goal.
    /// </summary>
    private static readonly string[] QueueLinkedSourceTypes =
    [
        "BalanceTransfer", "MonthlyClose", "Subscription", "Invoice", "BusinessTax",
        "ImportFreshness", "Backup", "Goal", "Loan", "CardPerk"
    ];

    /// <summary>
    /// Per-key text for a household relevance card, returned by HouseholdRelevanceTarget: the room
    /// it lands in, its action link and label, and its title, summary and reason.
    /// </summary>
    private sealed record HouseholdRelevanceSignal(
        string Room,
        string Href,
        string ActionLabel,
        string Title,
        string Summary,
        string WhyItMatters);

    /// <summary>
    /// Builds every card for one read. At most one of three Today cards is added: an urgent queue
    /// item wins; otherwise the open-queue summary when the Action Queue is in use; otherwise the
    /// scoped digest count. Ordering happens later, in the readers, but list order still breaks
    /// exact ties because those sorts are stable.
    /// </summary>
    public static IReadOnlyList<AppSignal> BuildSignals(AppSignalContext context)
    {
        // One list shared by every builder below; each builder only appends.
        var signals = new List<AppSignal>();
        var partnerScoped = context.PartnerScoped;
        // Materialized once so the many FirstOrDefault, Where and Take calls below all scan the
        // same snapshot.
        var openQueue = context.OpenQueueItems.ToList();

        // Captured-data review is never raised in a partner-scoped session.
        if (!partnerScoped && context.Capture.NeedsReview)
        {
            signals.Add(new AppSignal
            {
                Id = CaptureReviewSignalId,
                Room = RoomToday,
                Severity = "review",
                Title = "Captured data is waiting",
                Summary = $"{CountText(context.Capture.ReviewItemCount, "captured item")} needs review before it joins the read.",
                WhyItMatters = "Captured files are useful only after the user confirms where they belong.",
                Evidence = $"{CountText(context.Capture.InboxCount, "inbox item")}; {CountText(context.Capture.Pdfs.Count, "PDF")}",
                EvidenceItems = EvidenceItems(
                [
                    Evidence(ProvenanceKind.Imported, "Inbox", CountText(context.Capture.InboxCount, "item"), "Captured inbox", href: "/Captured"),
                    Evidence(ProvenanceKind.Imported, "PDFs", CountText(context.Capture.Pdfs.Count, "PDF"), "Captured PDF queue", href: "/Captured")
                ]),
                NextActionHref = "/Captured",
                NextActionLabel = "Review captured data",
                Confidence = ConfidenceHigh,
                AutoResolveRule = "Clears when captured inbox items and PDFs are reviewed.",
                DismissalKey = CaptureReviewSignalId,
                Placement = SignalPlacementOverview,
                Rank = 15
            });
        }

        // The first urgent item in queue order becomes the Today card at rank 0. If that item is
        // also the first Loan, Goal or Backup item, a room builder below makes a second card with
        // the same source-type:source-id id. RankedSignals keeps only the better-ranked copy,
        // which is this rank-0 one because both copies share a severity. BuildRoomReadiness still
        // counts both.
        var urgentQueueItem = openQueue.FirstOrDefault(i => i.Severity == "urgent");
        if (urgentQueueItem is not null)
        {
            // The title falls back to generic text when the source label is blank. The action
            // label switches to the generic Open queue when the item has no primary link of its
            // own.
            signals.Add(FromQueue(urgentQueueItem, RoomToday,
                string.IsNullOrWhiteSpace(urgentQueueItem.SourceLabel) ? "Review a time-sensitive item" : urgentQueueItem.SourceLabel,
                urgentQueueItem.SourceLabel + " needs attention.",
                "/Actions#queue",
                string.IsNullOrWhiteSpace(urgentQueueItem.PrimaryActionHref) ? "Open queue" : "Review " + urgentQueueItem.SourceLabel,
                partnerScoped, context.AsOf, placement: SignalPlacementOverview, rank: 0));
        }
        else if (context.UsesActionQueue && context.Queue.OpenCount > 0)
        {
            // Summary card for a non-urgent open queue. The title and reason come from the first
            // open item when they are non-empty, and the evidence lists only the first two labels.
            // Example: a first item with a blank label and an OpenCount of 3 gives the title 3
            // queue items open.
            signals.Add(new AppSignal
            {
                Id = "queue:open",
                Room = RoomToday,
                Severity = "review",
                Title = openQueue.FirstOrDefault()?.SourceLabel is { Length: > 0 } firstQueueLabel
                    ? firstQueueLabel
                    : CountText(context.Queue.OpenCount, "queue item") + " open",
                Summary = "Fresh data or a quick decision would make the picture cleaner.",
                WhyItMatters = openQueue.FirstOrDefault()?.Reason is { Length: > 0 } firstQueueReason
                    ? firstQueueReason
                    : "Review the open items and choose what needs attention.",
                Evidence = string.Join("; ", openQueue.Take(2).Select(i => i.SourceLabel)),
                EvidenceItems = EvidenceItems(openQueue.Take(2).Select(i =>
                    Evidence(ProvenanceKind.Local, "Queue item", i.SourceLabel, "Action Queue", href: "/Actions#queue"))),
                NextActionHref = "/Actions#queue",
                NextActionLabel = "Open queue",
                Confidence = ConfidenceHigh,
                AutoResolveRule = "Each queue item states the data change that clears it.",
                DismissalKey = "queue:open",
                Placement = SignalPlacementOverview,
                Rank = 80
            });
        }
        else if (!context.UsesActionQueue && context.TransientActionCount > 0)
        {
            // The weekly digest is a real surface a partner may see. Everything else on
            // /Actions is household-wide, which is the premise of a partner's grant
            // simply not naming those surfaces - so the signal layer leads partners once,
            // to the one page scoping already guarantees, rather than to surfaces the
            // scoping invariant says they cannot reach.
            signals.Add(new AppSignal
            {
                Id = "digest:actions",
                Room = RoomToday,
                Severity = context.TransientUrgentCount > 0 ? "urgent" : "review",
                Title = CountText(context.TransientActionCount, "item") + " in the scoped read",
                Summary = "The shared view has something worth checking in the weekly digest.",
                WhyItMatters = "A partner's session shows only the attention items that belong to it.",
                Evidence = context.TransientUrgentCount > 0 ? CountText(context.TransientUrgentCount, "urgent item") : "",
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Local, "Scoped items", CountText(context.TransientActionCount, "item"), "Weekly digest", href: "/WeeklyDigest")),
                NextActionHref = "/WeeklyDigest",
                NextActionLabel = "Open digest",
                Confidence = ConfidenceHigh,
                AutoResolveRule = "Clears when the scoped data no longer supports the item.",
                DismissalKey = "digest:actions",
                Placement = context.TransientUrgentCount > 0
                    ? SignalPlacementOverview
                    : SignalPlacementRoomOnly,
                Rank = context.TransientUrgentCount > 0 ? 5 : 80
            });
        }

        // The room builders run after the Today card. Each reads the same context, and most also
        // read the materialized open queue.
        AddMoneySignals(signals, context);
        AddAccountSignals(signals, context, openQueue);
        AddPlanSignals(signals, context, openQueue);
        AddBusinessSignals(signals, context, openQueue);
        AddTrustSignals(signals, context, openQueue);
        AddHouseholdBasicsSignals(signals, context);
        AddHouseholdRelevanceSignals(signals, context);
        // Every card passes through NormalizeSignal before returning, so callers see filled keys,
        // placement and affected rooms even where a builder left them blank.
        return signals.Select(NormalizeSignal).ToList();
    }

    /// <summary>
    /// Maps each room name, ignoring case, to a readiness built from that room's top card and the
    /// number of cards that touch it. A card counts in every room AffectedRoomsFor returns, so the
    /// import-freshness card counts in both Trust &amp; Data and Plan. Unlike RankedSignals,
    /// nothing here removes duplicate ids.
    /// </summary>
    public static IReadOnlyDictionary<string, RoomReadiness> BuildRoomReadiness(IEnumerable<AppSignal> signals)
    {
        var map = new Dictionary<string, RoomReadiness>(StringComparer.OrdinalIgnoreCase);
        // ToList forces normalization of every card before grouping. Each card is then paired with
        // each of its affected rooms and grouped by room.
        foreach (var group in signals
                     .Select(NormalizeSignal)
                     .ToList()
                     .SelectMany(signal => AffectedRoomsFor(signal).Select(room => (Room: room, Signal: signal)))
                     .GroupBy(s => s.Room, StringComparer.OrdinalIgnoreCase))
        {
            // The same four-key order the digests use: severity rank, rank, fixed room order, then
            // title.
            var ranked = group.Select(s => s.Signal)
                .OrderBy(s => s.SeverityRank)
                .ThenBy(s => s.Rank)
                .ThenBy(s => RoomRank(s.Room))
                .ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // GroupBy never yields an empty group, so ranked[0] exists. A room with no cards gets
            // no entry at all.
            map[group.Key] = RoomReadiness.FromSignal(ranked[0], ranked.Count);
        }

        return map;
    }

    /// <summary>
    /// Picks at most maxItems overview cards, one per room. A maxItems of zero or less, or no
    /// overview card at all, gives an empty model.
    /// </summary>
    public static SignalDigestModel BuildSignalDigest(IEnumerable<AppSignal> signals, int maxItems = 3)
    {
        if (maxItems <= 0)
        {
            return new SignalDigestModel();
        }

        // Ranked and deduplicated by identity. The house is built from this whole list, room-only
        // cards included, while the digest cards come only from overview cards.
        var ranked = RankedSignals(signals);

        // Take runs after the per-room selection, so maxItems counts rooms, not cards.
        var items = OrderedOverviewSignals(ranked)
            .Take(maxItems)
            .Select(ToDigestItem)
            .ToList();

        if (items.Count == 0)
        {
            return new SignalDigestModel();
        }

        return new SignalDigestModel
        {
            HeadingId = "signal-digest-title",
            Eyebrow = "Start here",
            Title = DigestTitle(items),
            Lead = "Built from local facts already in the app. Each card shows why it appeared, what it can affect, and what data clears it.",
            Items = items,
            House = OpeningHouse.Build(ranked)
        };
    }

    /// <summary>
    /// Picks the single "what is there to be concerned about" for the briefing
    /// backdrop. It reuses the exact ranking the collapsed digest uses and
    /// returns exactly one item, so the backdrop's idea of "the current
    /// concern" cannot diverge from the page's own language.
    /// </summary>
    public static SignalDigestModel BuildNarratedSignalDigest(IEnumerable<AppSignal> signals)
    {
        // Same ranking and per-room selection as BuildSignalDigest, so the one card kept here is
        // always the first card that digest would show.
        var ranked = RankedSignals(signals);
        var top = OrderedOverviewSignals(ranked).FirstOrDefault();
        if (top is null)
        {
            return new SignalDigestModel();
        }

        var item = ToDigestItem(top);
        // The headline follows the single card's tone: urgent gets the attention wording, any
        // other tone gets the gentler one. The lead stays empty in the narrated form.
        return new SignalDigestModel
        {
            HeadingId = "signal-digest-title",
            Eyebrow = "Start here",
            Title = item.Tone == "urgent" ? "One thing needs attention." : "One thing is worth a look.",
            Lead = "",
            Items = new[] { item },
            IsNarrated = true,
            House = OpeningHouse.Build(ranked)
        };
    }

    /// <summary>
    /// Inferred or confirmed Household Basics facts can drive small, quiet
    /// signals that explain why a room applies to this household.
    /// </summary>
    public static IReadOnlyList<AppSignal> BuildHouseholdRelevanceSignals(
        HouseholdBasicsSnapshot householdBasics,
        bool partnerScoped = false)
    {
        var signals = new List<AppSignal>();
        // A minimal context carrying only the partner flag and the basics, so only the relevance
        // builder runs. A null snapshot becomes an empty one and gives an empty list; a
        // partner-scoped call also gives an empty list because that builder returns early.
        AddHouseholdRelevanceSignals(signals, new AppSignalContext
        {
            PartnerScoped = partnerScoped,
            HouseholdBasics = householdBasics ?? new HouseholdBasicsSnapshot()
        });
        return signals.Select(NormalizeSignal).ToList();
    }

    /// <summary>
    /// Keeps overview cards and takes the first card of each room from the already-ranked input,
    /// which is that room's best card. It then orders those winners with the same four keys.
    /// Example: two Money overview cards at ranks 25 and 55 leave only the rank-25 card to compete
    /// with other rooms.
    /// </summary>
    private static IEnumerable<AppSignal> OrderedOverviewSignals(IReadOnlyList<AppSignal> ranked) =>
        ranked
            .Where(IsOverviewSignal)
            .GroupBy(s => s.Room, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(s => s.SeverityRank)
            .ThenBy(s => s.Rank)
            .ThenBy(s => RoomRank(s.Room))
            .ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Chooses among four headlines on two axes: one card or several, and whether any card's tone
    /// is urgent. A lone warn card still gets the worth-a-look wording.
    /// </summary>
    private static string DigestTitle(IReadOnlyList<SignalDigestItem> items)
    {
        var anyUrgent = items.Any(i => i.Tone == "urgent");
        if (items.Count == 1)
        {
            return anyUrgent ? "One room needs attention." : "One room is worth a look.";
        }

        return anyUrgent ? "A few rooms need attention." : "A few rooms are worth a look.";
    }

    /// <summary>
    /// Same shape as BuildSignalDigest but filtered to queue-linked cards, which drops Today cards
    /// and the open-queue summary. Placement is not checked, so room-only cards can appear. No
    /// house is attached.
    /// </summary>
    public static SignalDigestModel BuildActionQueueSignalBridge(IEnumerable<AppSignal> signals, int maxItems = 3)
    {
        if (maxItems <= 0)
        {
            return new SignalDigestModel();
        }

        var ranked = RankedSignals(signals);

        var items = ranked
            .Where(IsQueueLinkedSignal)
            .GroupBy(s => s.Room, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(s => s.SeverityRank)
            .ThenBy(s => s.Rank)
            .ThenBy(s => RoomRank(s.Room))
            .ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
            .Take(maxItems)
            .Select(ToDigestItem)
            .ToList();

        if (items.Count == 0)
        {
            return new SignalDigestModel();
        }

        return new SignalDigestModel
        {
            HeadingId = "action-signal-bridge-title",
            Eyebrow = "Room signals",
            Title = items.Count == 1 ? "One room is tied to today's list." : "Rooms tied to today's list.",
            Lead = "The queue stays the to-do list. These cards explain which rooms the open local signals touch and what data clears them.",
            Items = items
        };
    }

    /// <summary>
    /// Returns every queue-linked card in ranked order, not just one per room.
    /// </summary>
    public static IReadOnlyList<AppSignal> BuildActionQueueSignalBridgeSignals(IEnumerable<AppSignal> signals) =>
        RankedSignals(signals).Where(IsQueueLinkedSignal).ToList();

    /// <summary>
    /// Normalizes, drops cards with a blank title, sorts with the shared four keys, then keeps the
    /// first card of each identity. Sorting before grouping matters: GroupBy keeps source order, so
    /// the surviving copy of a duplicated id is the best-ranked one, and the groups come out in
    /// sorted order.
    /// </summary>
    private static List<AppSignal> RankedSignals(IEnumerable<AppSignal> signals)
    {
        var normalized = signals.Select(NormalizeSignal).Where(s => !string.IsNullOrWhiteSpace(s.Title));

        return normalized
            .OrderBy(s => s.SeverityRank)
            .ThenBy(s => s.Rank)
            .ThenBy(s => RoomRank(s.Room))
            .ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
            .GroupBy(SignalIdentity, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// Copies a card into a digest item. Only the cross-room impact and evidence quality are
    /// derived; every other field passes through unchanged.
    /// </summary>
    private static SignalDigestItem ToDigestItem(AppSignal signal) =>
        new()
        {
            Room = signal.Room,
            Tone = signal.Severity,
            Title = signal.Title,
            Body = signal.Summary,
            WhyItMatters = signal.WhyItMatters,
            Evidence = signal.Evidence,
            EvidenceItems = signal.EvidenceItems,
            CrossRoomImpact = CrossRoomImpactText(signal),
            EvidenceQuality = EvidenceQualityText(signal.Confidence),
            NextActionHref = signal.NextActionHref,
            NextActionLabel = signal.NextActionLabel,
            AutoResolveRule = signal.AutoResolveRule,
            DismissalKey = signal.DismissalKey,
            DismissalScope = signal.DismissalScope,
            RecurrenceKey = signal.RecurrenceKey
        };

    /// <summary>
    /// Identity used for deduplication: the id, or room and title joined by a colon when the id is
    /// blank. Two id-less cards with the same room and title therefore collapse into one.
    /// </summary>
    private static string SignalIdentity(AppSignal signal) =>
        string.IsNullOrWhiteSpace(signal.Id)
            ? signal.Room + ":" + signal.Title
            : signal.Id;

    /// <summary>
    /// A signal is queue-linked when its id starts with the source type of an
    /// Action Queue item. Today signals and the open-queue summary stay out.
    /// </summary>
    private static bool IsQueueLinkedSignal(AppSignal signal)
    {
        // Today cards never count as queue-linked, so the urgent-queue card is excluded even
        // though its id starts with a source type.
        if (string.Equals(signal.Room, RoomToday, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The open-queue summary is also excluded by its id.
        if (string.Equals(signal.Id, "queue:open", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The match ignores case but needs the colon, so an id beginning Goalpost: does not match
        // Goal.
        return QueueLinkedSourceTypes.Any(source => signal.Id.StartsWith(source + ":", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lists affected rooms other than the card's own room. An import-freshness card in Trust &amp;
    /// Data that also affects Plan gives Also affects Plan; a card touching only its own room gives
    /// an empty string.
    /// </summary>
    private static string CrossRoomImpactText(AppSignal signal)
    {
        var related = AffectedRoomsFor(signal)
            .Where(room => !string.Equals(room, signal.Room, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return related.Count switch
        {
            0 => "",
            1 => "Also affects " + related[0],
            _ => "Also affects " + string.Join(", ", related)
        };
    }

    /// <summary>
    /// Null, unknown and High confidence all give an empty quality note.
    /// </summary>
    private static string EvidenceQualityText(string? confidence) =>
        confidence switch
        {
            ConfidenceLow => "Stale evidence",
            ConfidenceMedium => "Partial evidence",
            _ => ""
        };

    /// <summary>Cash transactions, spending shape, and budget pace signals.</summary>
    private static void AddMoneySignals(List<AppSignal> signals, AppSignalContext context)
    {
        var review = context.TransactionReview;
        // A context built without a transaction review (the Action Queue's own read) carries no
        // money signals.
        if (review is null) return;
        // Transaction links prefer the import page and fall back to the weekly digest when
        // NavScoping does not show the import path for this session.
        var transactionsHref = VisibleHref("/Import", context.PartnerScoped, "/WeeklyDigest");
        // With no transactions at all, only this low-confidence card is added before returning, so
        // the uncategorized and budget checks below never run on an empty ledger.
        if (review.TotalTransactions == 0)
        {
            signals.Add(new AppSignal
            {
                Id = "money:transactions:none",
                Room = RoomMoney,
                Severity = "review",
                Title = "Needs transaction history",
                Summary = "Spending, cash flow, and budgets need at least one recent transaction export.",
                WhyItMatters = "Without transactions, BrimeMex can show balances but cannot explain where money is going.",
                Evidence = "0 transactions",
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Imported, "Transactions", "0", "Visible transaction ledger", href: transactionsHref)),
                NextActionHref = transactionsHref,
                NextActionLabel = context.PartnerScoped ? "Open digest" : "Import transactions",
                Confidence = ConfidenceLow,
                AutoResolveRule = "Clears when transactions exist in the visible ledger.",
                DismissalKey = "money:transactions:none",
                Placement = SignalPlacementOverview,
                Rank = 10
            });
            return;
        }
        else if (review.NewestTransaction is { } newest)
        {
            // Age in whole days between the two dates, clamped at zero so a newest transaction
            // dated after AsOf counts as fresh. Example: 89 days gives a review-severity,
            // room-only card with Medium confidence; 91 days gives warn with Low confidence.
            var daysSinceNewest = Math.Max(0, (context.AsOf.Date - newest.Date).Days);
            if (daysSinceNewest > 45)
            {
                // The id and dismissal key include the newest transaction's date, so an import
                // that moves that date produces a different key.
                signals.Add(new AppSignal
                {
                    Id = "money:transactions:stale:" + newest.ToString("yyyy-MM-dd"),
                    Room = RoomMoney,
                    Severity = daysSinceNewest > 90 ? "warn" : "review",
                    Title = $"Transactions are {daysSinceNewest:N0} days old",
                    Summary = "Cash flow, budget pace, and actual-vs-plan reads are using the last import.",
                    WhyItMatters = "Older transaction data makes current-month reads less useful.",
                    Evidence = $"Newest visible transaction: {newest:MMM d, yyyy}",
                    EvidenceItems = EvidenceItems(
                        Evidence(ProvenanceKind.Imported, "Newest transaction", newest.ToString("MMM d, yyyy", CultureInfo.CurrentCulture), "Visible transaction ledger", asOf: newest, href: transactionsHref)),
                    NextActionHref = transactionsHref,
                    NextActionLabel = context.PartnerScoped ? "Open digest" : "Import newer data",
                    Freshness = $"{daysSinceNewest:N0} days",
                    Confidence = ConfidenceFromAge(daysSinceNewest),
                    AutoResolveRule = "Clears when a newer transaction import is recorded.",
                    DismissalKey = "money:transactions:stale:" + newest.ToString("yyyy-MM-dd"),
                    Placement = SignalPlacementRoomOnly,
                    Rank = 12
                });
            }
        }

        // Twenty-five or more uncategorized rows raise the card to warn and move it to the
        // overview; 24 rows stay review and room-only.
        if (review.UncategorizedTransactions > 0)
        {
            signals.Add(new AppSignal
            {
                Id = "money:transactions:uncategorized",
                Room = RoomMoney,
                Severity = review.UncategorizedTransactions >= 25 ? "warn" : "review",
                Title = CountText(review.UncategorizedTransactions, "transaction") + " need categories",
                Summary = "Categories drive spending, budget, and cash-flow reads.",
                WhyItMatters = "Uncategorized rows make the month harder to explain.",
                Evidence = review.UncategorizedDollars.ToString("C0", CultureInfo.CurrentCulture) + " uncategorized",
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Local, "Rows", CountText(review.UncategorizedTransactions, "transaction"), "Visible transaction ledger", href: review.NextStepHref),
                    Evidence(ProvenanceKind.Local, "Amount", review.UncategorizedDollars.ToString("C0", CultureInfo.CurrentCulture), "Visible transaction ledger", href: review.NextStepHref)),
                NextActionHref = VisibleHref(review.NextStepHref, context.PartnerScoped, "/Transactions"),
                NextActionLabel = "Review categories",
                Confidence = TransactionReviewConfidence(review, context.AsOf),
                AutoResolveRule = "Clears when those visible transactions have categories or exclusions.",
                DismissalKey = "money:transactions:uncategorized",
                Placement = review.UncategorizedTransactions >= 25 ? SignalPlacementOverview : SignalPlacementRoomOnly,
                Rank = 55
            });
        }

        // Only the first budget alert is described, but severity and rank consider every alert:
        // any over-budget alert gives warn at rank 25, otherwise review at rank 45.
        if (context.BudgetAlerts.Count > 0)
        {
            var first = context.BudgetAlerts[0];
            var isOver = first.IsOverBudget;
            // Over budget reports month-to-date spend minus target; pacing reports projected pace
            // minus target. Example: a 400 target with a 520 pace gives pacing over target by
            // $120. under a US-dollar culture.
            var detail = isOver
                ? first.Category + " is over target by " + (first.MtdSpend - first.MonthlyTarget).ToString("C0", CultureInfo.CurrentCulture) + "."
                : first.Category + " is pacing over target by " + (first.MtdPace - first.MonthlyTarget).ToString("C0", CultureInfo.CurrentCulture) + ".";
            // review cannot be null here because of the early return above. The second evidence
            // row reuses the detail text without its final period.
            signals.Add(new AppSignal
            {
                Id = "money:budget:drift",
                Room = RoomMoney,
                Severity = context.BudgetAlerts.Any(b => b.IsOverBudget) ? "warn" : "review",
                Title = "Budget drift is showing",
                Summary = detail,
                WhyItMatters = "Budget drift is most useful while there is still month left to adjust.",
                Evidence = CountText(context.BudgetAlerts.Count, "category") + " over or pacing over target",
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Computed, "Categories", CountText(context.BudgetAlerts.Count, "category"), "Budget pace check", href: "/Budgets"),
                    Evidence(ProvenanceKind.Computed, first.Category, detail.TrimEnd('.'), "Budget pace check", href: "/Budgets")),
                NextActionHref = "/Budgets",
                NextActionLabel = "Open budgets",
                Confidence = TransactionReviewConfidence(review, context.AsOf),
                AutoResolveRule = "Clears when budget pace or actuals move back under target.",
                DismissalKey = "money:budget:drift",
                Placement = SignalPlacementOverview,
                Rank = context.BudgetAlerts.Any(b => b.IsOverBudget) ? 25 : 45
            });
        }
    }

    /// <summary>Balances and account-state signals.</summary>
    private static void AddAccountSignals(List<AppSignal> signals, AppSignalContext context, IReadOnlyList<ActionQueueItem> openQueue)
    {
        // The balance card is chosen by matching phrases in the sanity flag's title, so a flag
        // with different title wording never becomes this card. A matching warn flag can also
        // become the data-warning card in AddTrustSignals; the two ids differ, so both survive
        // ranking.
        var balanceStale = context.Sanity.Flags.FirstOrDefault(f =>
            f.Title.Contains("last updated", StringComparison.OrdinalIgnoreCase)
            || f.Title.Contains("No balance snapshot", StringComparison.OrdinalIgnoreCase));
        if (balanceStale is not null)
        {
            // Only a warn flag reaches the overview; any other flag severity becomes a review,
            // room-only card.
            signals.Add(new AppSignal
            {
                Id = "accounts:balances:freshness",
                Room = RoomAccounts,
                Severity = balanceStale.Severity == "warn" ? "warn" : "review",
                Title = "Account balance needs a look",
                Summary = balanceStale.Title,
                WhyItMatters = "Net worth and trend charts are only as current as the balance snapshots behind them.",
                Evidence = balanceStale.Detail,
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Local, "Data health", balanceStale.Detail, "Data sanity checks", href: balanceStale.FixHref)),
                NextActionHref = VisibleHref(balanceStale.FixHref, context.PartnerScoped, "/NetWorth"),
                NextActionLabel = string.IsNullOrWhiteSpace(balanceStale.FixLabel) ? "Review balance" : balanceStale.FixLabel,
                Confidence = ConfidenceHigh,
                AutoResolveRule = "Clears when a current balance snapshot exists.",
                DismissalKey = "accounts:balances:freshness",
                Placement = balanceStale.Severity == "warn" ? SignalPlacementOverview : SignalPlacementRoomOnly,
                Rank = 40
            });
        }

        // Only the first Loan item in queue order gets a card, and QueuePlacement sets its
        // placement from the item's severity.
        var loanNext = openQueue.FirstOrDefault(i => i.SourceType == "Loan");
        if (loanNext is not null)
        {
            signals.Add(FromQueue(loanNext, RoomAccounts, "Loan milestone is on the radar", "A loan maturity item is waiting in the queue.",
                "/Loans", "Open loans", context.PartnerScoped, context.AsOf, placement: QueuePlacement(loanNext), rank: 45));
        }

        // The card-perk title and summary depend on whether the source id contains :post:, the
        // same test QueueEvidenceItems uses for its date label.
        var cardNext = openQueue.FirstOrDefault(i => i.SourceType == "CardPerk");
        if (cardNext is not null)
        {
            signals.Add(FromQueue(cardNext, RoomAccounts, CardPerkSignalTitle(cardNext), CardPerkSignalSummary(cardNext),
                "/Cards", "Open cards", context.PartnerScoped, context.AsOf, placement: QueuePlacement(cardNext), rank: 40));
        }
    }

    /// <summary>Retirement, estimate, and plan-readiness signals.</summary>
    private static void AddPlanSignals(List<AppSignal> signals, AppSignalContext context, IReadOnlyList<ActionQueueItem> openQueue)
    {
        // The two retirement cards are exclusive, and an unavailable reason wins. The setup card
        // needs retirement to be unconfigured with positive retirement assets, so zero assets
        // raise nothing.
        if (!string.IsNullOrWhiteSpace(context.RetirementUnavailableReason))
        {
            signals.Add(new AppSignal
            {
                Id = "plan:retirement:unavailable",
                Room = RoomPlan,
                Severity = "review",
                Title = "Retirement estimates are unavailable",
                Summary = context.RetirementUnavailableReason,
                WhyItMatters = "Missing or invalid Social Security inputs prevent a dependable retirement estimate.",
                Evidence = context.RetirementUnavailableReason,
                NextActionHref = "/Retirement#inputs",
                NextActionLabel = "Review retirement inputs",
                Confidence = ConfidenceHigh,
                AutoResolveRule = "Clears when the saved Social Security inputs can be estimated.",
                DismissalKey = "plan:retirement:unavailable",
                Placement = SignalPlacementOverview,
                Rank = 20
            });
        }
        else if (!context.RetirementConfigured && context.RetirementAssets > 0m)
        {
            signals.Add(new AppSignal
            {
                Id = "plan:retirement:setup",
                Room = RoomPlan,
                Severity = "review",
                Title = "Retirement plan needs assumptions",
                Summary = "Retirement assets exist, but the long-term view needs plan inputs before it can explain the path.",
                WhyItMatters = "BrimeMex does not imply confidence from balances alone.",
                Evidence = "Retirement assets: " + context.RetirementAssets.ToString("C0", CultureInfo.CurrentCulture),
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Local, "Retirement assets", context.RetirementAssets.ToString("C0", CultureInfo.CurrentCulture), "Account balances", href: "/Retirement")),
                NextActionHref = "/Retirement",
                NextActionLabel = "Open retirement",
                Confidence = ConfidenceHigh,
                AutoResolveRule = "Clears when retirement inputs are configured.",
                DismissalKey = "plan:retirement:setup",
                Placement = SignalPlacementOverview,
                Rank = 20
            });
        }

        // First Goal item only, at rank 35, with placement from its severity.
        var goalNext = openQueue.FirstOrDefault(i => i.SourceType == "Goal");
        if (goalNext is not null)
        {
            signals.Add(FromQueue(goalNext, RoomPlan, "Goal pace is worth reviewing", "A goal pace item is waiting in the queue.",
                "/Goals", "Open goals", context.PartnerScoped, context.AsOf, placement: QueuePlacement(goalNext), rank: 35));
        }
    }

    /// <summary>Business, invoice, and tax-adjacent signals.</summary>
    private static void AddBusinessSignals(List<AppSignal> signals, AppSignalContext context, IReadOnlyList<ActionQueueItem> openQueue)
    {
        // Take(1) limits this loop to the first Invoice or BusinessTax item in queue order,
        // whichever type comes first.
        foreach (var invoiceNext in openQueue.Where(i => i.SourceType is "Invoice" or "BusinessTax").Take(1))
        {
            // A tax item is overdue only when its due date falls on a calendar day before AsOf; a
            // due date equal to AsOf still counts as upcoming. Invoice items never get the overdue
            // wording.
            var taxOverdue = invoiceNext.SourceType == "BusinessTax"
                && invoiceNext.DueDate.HasValue
                && invoiceNext.DueDate.Value.Date < context.AsOf.Date;

            // Rank is 30 for invoices and 35 for tax items. The fallback link is the item's own
            // primary link when present, and FromQueue then checks it against the session's
            // navigation.
            signals.Add(FromQueue(invoiceNext, RoomBusiness,
                invoiceNext.SourceType == "Invoice" ? "Invoice needs follow-up" :
                taxOverdue ? "An estimated-tax payment is unrecorded" : "Estimated-tax date is on the radar",
                invoiceNext.SourceType == "Invoice" ? "An invoice item is waiting in the queue." :
                taxOverdue ? "A quarterly deadline passed with no estimated-tax payment recorded." : "A quarterly estimate item is waiting in the queue.",
                string.IsNullOrWhiteSpace(invoiceNext.PrimaryActionHref) ? "/Business" : invoiceNext.PrimaryActionHref,
                "Open business", context.PartnerScoped, context.AsOf, placement: QueuePlacement(invoiceNext), rank: invoiceNext.SourceType == "Invoice" ? 30 : 35));
        }

        // The first sanity flag whose fix link starts with the Business path becomes this card.
        // The fix link is only used for matching; the card always links to the Business page.
        var businessSanity = context.Sanity.Flags.FirstOrDefault(f =>
            f.FixHref.StartsWith("/Business", StringComparison.OrdinalIgnoreCase));
        if (businessSanity is not null)
        {
            signals.Add(new AppSignal
            {
                Id = DataSanitySignalId,
                Room = RoomBusiness,
                Severity = businessSanity.Severity == "warn" ? "warn" : "review",
                Title = "Business record needs a look",
                Summary = businessSanity.Title,
                WhyItMatters = "Small business records affect tax-time summaries.",
                Evidence = businessSanity.Detail,
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Local, "Data health", businessSanity.Detail, "Business data sanity checks", href: "/Business")),
                NextActionHref = "/Business",
                NextActionLabel = "Open business",
                Confidence = ConfidenceHigh,
                AutoResolveRule = "Clears when the flagged business data no longer matches.",
                DismissalKey = DataSanitySignalId,
                Placement = businessSanity.Severity == "warn" ? SignalPlacementOverview : SignalPlacementRoomOnly,
                Rank = 50
            });
        }
    }

    /// <summary>Trust, backup, import, and inconsistency signals.</summary>
    private static void AddTrustSignals(List<AppSignal> signals, AppSignalContext context, IReadOnlyList<ActionQueueItem> openQueue)
    {
        // Backup card at rank 30, with placement taken from the item's severity.
        var backupNext = openQueue.FirstOrDefault(i => i.SourceType == "Backup");
        if (backupNext is not null)
        {
            signals.Add(FromQueue(backupNext, RoomTrustData, "Backup is worth refreshing", "Backup protection updates from the Backup page.",
                "/Backup", "Open backups", context.PartnerScoped, context.AsOf, placement: QueuePlacement(backupNext), rank: 30));
        }

        // The import-freshness card lists two affected rooms and is placed in the overview
        // whatever the item's severity. Its confidence comes from the date in its source id,
        // through QueueConfidence.
        var importNext = openQueue.FirstOrDefault(i => i.SourceType == "ImportFreshness");
        if (importNext is not null)
        {
            signals.Add(FromQueue(importNext, RoomTrustData, "Import freshness is stale", "Plan reads and current money reads get better after a newer transaction import.",
                "/Import#import-coverage", "Review imports", context.PartnerScoped, context.AsOf, new[] { RoomTrustData, RoomPlan }, SignalPlacementOverview, rank: 12));
        }

        // The first warn flag of any kind becomes this card. Rank 5 is the lowest rank any warn
        // card built here receives.
        var dataHealthFlag = context.Sanity.Flags.FirstOrDefault(f => f.Severity == "warn");
        if (dataHealthFlag is not null)
        {
            signals.Add(new AppSignal
            {
                Id = DataWarningSignalId,
                Room = RoomTrustData,
                Severity = "warn",
                Title = "Data warning is open",
                Summary = dataHealthFlag.Title,
                WhyItMatters = "A warning can distort downstream charts and plans.",
                Evidence = dataHealthFlag.Detail,
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Local, "Data warning", dataHealthFlag.Detail, "Data sanity checks", href: dataHealthFlag.FixHref)),
                NextActionHref = VisibleHref(dataHealthFlag.FixHref, context.PartnerScoped, "/DataHealth"),
                NextActionLabel = string.IsNullOrWhiteSpace(dataHealthFlag.FixLabel) ? "Review warning" : dataHealthFlag.FixLabel,
                Confidence = ConfidenceHigh,
                AutoResolveRule = "Clears when the data sanity check no longer finds the warning.",
                DismissalKey = DataWarningSignalId,
                Placement = SignalPlacementOverview,
                Rank = 5
            });
        }
    }

    /// <summary>
    /// Missing Household Basics facts become small, room-only pointers to the
    /// Trust Center control that resolves them, so they never crowd Today.
    /// </summary>
    private static void AddHouseholdBasicsSignals(List<AppSignal> signals, AppSignalContext context)
    {
        // No basics cards for partner sessions or an empty fact list.
        if (context.PartnerScoped || context.HouseholdBasics.Facts.Count == 0)
        {
            return;
        }

        // Keeps at most four missing facts, lowest HouseholdBasicsRank first with the label
        // breaking ties. Example: if main checking, retirement-account scope, income rhythm,
        // income mix, debt scope and import cadence are all missing, only the first four, ranked
        // 58 to 63, get cards.
        foreach (var fact in context.HouseholdBasics.Facts
                     .Where(f => string.Equals(f.Confidence, "missing", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(f => HouseholdBasicsRank(f.Key))
                     .ThenBy(f => f.Label, StringComparer.OrdinalIgnoreCase)
                     .Take(4))
        {
            var room = HouseholdBasicsRoom(fact);
            // The preferred and fallback links are the same, and partnerScoped is false here after
            // the early return, so a rejected path leaves the card linking to the root page.
            var href = VisibleHref("/TrustCenter#household-basics", context.PartnerScoped, "/TrustCenter#household-basics");
            // The id and rank both come from the fact key, which puts every missing-fact card
            // between ranks 58 and 85.
            signals.Add(new AppSignal
            {
                Id = "household:basics:" + fact.Key,
                Room = room,
                Severity = "review",
                Title = fact.Label + " is not set",
                Summary = fact.Detail,
                WhyItMatters = HouseholdBasicsWhyItMatters(fact.Key),
                Evidence = (string.IsNullOrWhiteSpace(fact.Source) ? "Household Basics" : fact.Source) + ": missing",
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Local, fact.Label, "Missing", string.IsNullOrWhiteSpace(fact.Source) ? "Household Basics" : fact.Source, asOf: fact.AsOf, href: "/TrustCenter#household-basics")),
                NextActionHref = href,
                NextActionLabel = "Review basics",
                Confidence = ConfidenceLow,
                AutoResolveRule = "Clears when Household Basics can infer this fact, you confirm it, or you hide it.",
                DismissalKey = "household:basics:" + fact.Key,
                Placement = SignalPlacementRoomOnly,
                Rank = HouseholdBasicsRank(fact.Key)
            });
        }
    }

    /// <summary>
    /// Inferred and confirmed household facts explain why a room applies to
    /// this household. The signals stay inside their room.
    /// </summary>
    private static void AddHouseholdRelevanceSignals(List<AppSignal> signals, AppSignalContext context)
    {
        // Same guard as the basics builder: no cards for partner sessions or an empty fact list.
        if (context.PartnerScoped || context.HouseholdBasics.Facts.Count == 0)
        {
            return;
        }

        // Only active, inferred or confirmed facts that map to a relevance target pass. They are
        // ordered by relevance rank (86 to 98), which places them after every basics card of the
        // same severity.
        foreach (var fact in context.HouseholdBasics.Facts
                     .Where(IsKnownHouseholdShapeFact)
                     .OrderBy(f => HouseholdRelevanceRank(f.Key))
                     .ThenBy(f => f.Label, StringComparer.OrdinalIgnoreCase))
        {
            // The target is looked up again to read its text; the filter above has already
            // required a match.
            var target = HouseholdRelevanceTarget(fact);
            if (target is null)
            {
                continue;
            }

            var source = string.IsNullOrWhiteSpace(fact.Source) ? "Household Basics" : fact.Source;
            // A blank fact value is shown as Applies.
            var factValue = string.IsNullOrWhiteSpace(fact.Value) ? "Applies" : fact.Value;
            // Confirmed facts give High confidence and inferred facts give Medium, so cards from
            // inferred facts carry the Partial evidence note in the digest.
            signals.Add(new AppSignal
            {
                Id = "household:relevance:" + fact.Key,
                Room = target.Room,
                Severity = "review",
                Title = target.Title,
                Summary = target.Summary,
                WhyItMatters = target.WhyItMatters,
                Evidence = fact.Label + ": " + factValue,
                EvidenceItems = EvidenceItems(
                    Evidence(ProvenanceKind.Local, fact.Label, factValue, source, asOf: fact.AsOf, href: "/TrustCenter#household-basics")),
                NextActionHref = VisibleHref(target.Href, context.PartnerScoped, DefaultRoomHref(target.Room)),
                NextActionLabel = target.ActionLabel,
                Confidence = string.Equals(fact.Confidence, "confirmed", StringComparison.OrdinalIgnoreCase)
                    ? ConfidenceHigh
                    : ConfidenceMedium,
                AutoResolveRule = "Clears when the Household Basics fact is hidden, missing, or no longer applies.",
                DismissalKey = "household:relevance:" + fact.Key,
                Placement = SignalPlacementRoomOnly,
                Rank = HouseholdRelevanceRank(fact.Key)
            });
        }
    }

    /// <summary>
    /// Requires status active and confidence inferred or confirmed, both compared ignoring case. A
    /// missing fact never passes, so the basics builder and the relevance builder never see the
    /// same fact.
    /// </summary>
    private static bool IsKnownHouseholdShapeFact(HouseholdBasicFact fact)
    {
        if (!string.Equals(fact.Status, "active", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(fact.Confidence, "inferred", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fact.Confidence, "confirmed", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return HouseholdRelevanceTarget(fact) is not null;
    }

    /// <summary>
    /// Maps a fact key to its card text. Three keys also depend on the value: employment_income_mix
    /// needs self-employed or business, spouse_context needs joint, and import_cadence applies only
    /// when the value is not Current. Any other key, or a conditional key whose value fails, gives
    /// null.
    /// </summary>
    private static HouseholdRelevanceSignal? HouseholdRelevanceTarget(HouseholdBasicFact fact) =>
        fact.Key switch
        {
            "business_owner_scope" => new HouseholdRelevanceSignal(
                RoomBusiness,
                "/Business",
                "Open Business",
                "Business tools apply",
                "Household Basics sees business evidence, so the Business room should stay on the map.",
                "This keeps Schedule C, invoice, and 1099 tools visible only when local facts say they may apply."),
            "taxable_brokerage_scope" => new HouseholdRelevanceSignal(
                RoomPlan,
                "/TaxLossHarvest",
                "Review taxable lots",
                "Taxable-lot tools apply",
                "Household Basics sees taxable brokerage evidence, so taxable-lot checks belong in the plan.",
                "This keeps tax-aware planning tools tied to accounts the household actually tracks."),
            "hsa_scope" => new HouseholdRelevanceSignal(
                RoomPlan,
                "/Hsa",
                "Review HSA",
                "HSA planning applies",
                "Household Basics sees HSA evidence, so HSA checks belong in the plan.",
                "This keeps HSA prompts visible only for households where that account appears to exist."),
            "debt_footprint_scope" => new HouseholdRelevanceSignal(
                RoomAccounts,
                "/Loans",
                "Review debts",
                "Debt tools apply",
                "Household Basics sees tracked debt, so loan and mortgage checks belong in the account read.",
                "This keeps debt prompts tied to debts the household actually tracks."),
            "employment_income_mix" when ContainsAny(fact.Value, "self-employed", "business")
                => new HouseholdRelevanceSignal(
                    RoomBusiness,
                    "/Business",
                    "Open Business",
                    "Business tax context applies",
                    "Household Basics sees self-employed or business-income evidence, so Business tax prompts can stay inspectable.",
                    "This keeps Schedule C and self-employment tax prompts tied to local income evidence."),
            "spouse_context" when ContainsAny(fact.Value, "joint")
                => new HouseholdRelevanceSignal(
                    RoomPlan,
                    "/Retirement",
                    "Review joint plan",
                    "Joint planning applies",
                    "Household Basics sees spouse/partner planning fields, so spousal, survivor, tax, and ACA assumptions can stay visible.",
                    "This keeps joint-household planning prompts tied to fields the user can inspect."),
            "dependent_context" => new HouseholdRelevanceSignal(
                RoomHousehold,
                "/Vault",
                "Review household handoff",
                "Dependent context applies",
                "Household Basics sees dependent-related evidence, so household readiness prompts can account for it.",
                "This keeps household prompts tied to visible childcare, education, or dependent-labeled records."),
            "pre_medicare_healthcare_bridge" => new HouseholdRelevanceSignal(
                RoomPlan,
                "/Retirement#health-bridge-title",
                "Review health bridge",
                "Pre-Medicare health bridge applies",
                "Household Basics sees an under-65 retirement age, so ACA bridge checks can stay visible in the plan.",
                "This keeps health-insurance bridge prompts tied to retirement ages the user can inspect."),
            "import_cadence" when !IsCurrentImportCadence(fact) => new HouseholdRelevanceSignal(
                RoomTrustData,
                "/Import#import-coverage",
                "Review imports",
                "Import cadence is known",
                "Household Basics sees transaction import recency, so Import Center can explain which files may need refreshing.",
                "This keeps import prompts tied to visible local transaction dates."),
            _ => null
        };

    /// <summary>
    /// Trims and ignores case, so a value of current with surrounding spaces counts as current. A
    /// null value does not, so an import_cadence fact with no value still gets a card.
    /// </summary>
    private static bool IsCurrentImportCadence(HouseholdBasicFact fact) =>
        string.Equals(fact.Value?.Trim(), "Current", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Relevance ranks start at 86, one above the highest basics rank; unknown keys get 98.
    /// </summary>
    private static int HouseholdRelevanceRank(string key) =>
        key switch
        {
            "import_cadence" => 86,
            "pre_medicare_healthcare_bridge" => 87,
            "debt_footprint_scope" => 88,
            "dependent_context" => 89,
            "business_owner_scope" => 90,
            "employment_income_mix" => 91,
            "taxable_brokerage_scope" => 92,
            "spouse_context" => 93,
            "hsa_scope" => 94,
            _ => 98
        };

    /// <summary>
    /// Known keys have fixed rooms. Other keys use the fact's own room unless it is blank or Today,
    /// which go to Trust &amp; Data, so basics cards never land in Today.
    /// </summary>
    private static string HouseholdBasicsRoom(HouseholdBasicFact fact) =>
        fact.Key switch
        {
            "main_checking_account" or "employment_income_mix" or "income_rhythm" => RoomMoney,
            "recurring_obligations" or "dependent_context" => RoomHousehold,
            "retirement_assumptions" or "pre_medicare_healthcare_bridge" or "retirement_account_scope" or "taxable_brokerage_scope" or "hsa_scope" or "spouse_context" => RoomPlan,
            "debt_footprint_scope" => RoomAccounts,
            "business_owner_scope" => RoomBusiness,
            "import_cadence" or "financial_sites_launchpad" or "monthly_import_expectation" or "quarterly_import_expectation" => RoomTrustData,
            _ => string.IsNullOrWhiteSpace(fact.Room) || string.Equals(fact.Room, RoomToday, StringComparison.OrdinalIgnoreCase)
                ? RoomTrustData
                : fact.Room
        };

    /// <summary>
    /// Keys without their own wording get a general line.
    /// </summary>
    private static string HouseholdBasicsWhyItMatters(string key) =>
        key switch
        {
            "main_checking_account" => "Several cash-flow and import checks work better when BrimeMex knows the account you mostly spend from.",
            "income_rhythm" => "Budget timing and runway reads get cleaner when pay timing is visible.",
            "employment_income_mix" => "Business and tax prompts need to know whether income is W-2 wages, self-employed profit, or both.",
            "recurring_obligations" => "Recurring obligations help the app separate real monthly commitments from flexible spending.",
            "dependent_context" => "Dependent context helps household readiness prompts stay relevant without guessing family details.",
            "financial_sites_launchpad" => "Saved sites let Import Center group downloads by the place you log in.",
            "import_cadence" => "Import cadence tells BrimeMex whether local reads are based on fresh enough transaction evidence.",
            "monthly_import_expectation" => "Monthly import expectations help BrimeMex know which bank and card files are probably due.",
            "quarterly_import_expectation" => "Quarterly import expectations keep brokerage, retirement, and equity evidence from going stale quietly.",
            "retirement_assumptions" => "Retirement reads need assumptions before they should claim confidence.",
            "spouse_context" => "Spouse or partner context changes tax brackets, survivor reads, Social Security timing, and ACA assumptions.",
            "retirement_account_scope" => "Retirement-account scope tells BrimeMex whether retirement evidence should exist before it lights up planning prompts.",
            "taxable_brokerage_scope" => "Taxable brokerage scope decides whether taxable-lot and loss-harvesting tools should get attention.",
            "hsa_scope" => "HSA scope decides whether HSA planning checks belong in this household's plan.",
            "debt_footprint_scope" => "Loan and mortgage scope keeps debt prompts tied to debts the household actually tracks.",
            "business_owner_scope" => "Business scope keeps Schedule C, invoice, and 1099 prompts quiet unless they apply.",
            "pre_medicare_healthcare_bridge" => "A retirement age before 65 can make health-insurance bridge assumptions material.",
            _ => "Household Basics keeps smart prompts tied to local facts the user can inspect."
        };

    /// <summary>
    /// Lower ranks sort first within a severity; unknown keys get 85, after every listed key.
    /// </summary>
    private static int HouseholdBasicsRank(string key) =>
        key switch
        {
            "main_checking_account" => 58,
            "retirement_account_scope" => 60,
            "income_rhythm" => 62,
            "employment_income_mix" => 63,
            "debt_footprint_scope" => 64,
            "import_cadence" => 65,
            "monthly_import_expectation" => 66,
            "quarterly_import_expectation" => 68,
            "spouse_context" => 70,
            "dependent_context" => 71,
            "financial_sites_launchpad" => 72,
            "retirement_assumptions" => 74,
            "pre_medicare_healthcare_bridge" => 76,
            "recurring_obligations" => 78,
            "business_owner_scope" => 80,
            "taxable_brokerage_scope" => 82,
            "hsa_scope" => 84,
            _ => 85
        };

    /// <summary>
    /// Shared builder for queue-backed cards. The id and dismissal key are the source type and
    /// source id joined by a colon, which is what IsQueueLinkedSignal and RankedSignals key on. The
    /// item's reason fills both WhyItMatters and Evidence. Placement falls back to QueuePlacement
    /// when the caller passes none, and rank falls back to the default.
    /// </summary>
    private static AppSignal FromQueue(
        ActionQueueItem item, string room, string title, string summary, string fallbackHref, string fallbackLabel, bool partnerScoped, DateTime asOf,
        IReadOnlyList<string>? affectedRooms = null, string? placement = null, int rank = DefaultSignalRank)
    {
        // The item's own primary link beats the caller's fallback. VisibleHref then checks it for
        // the session and can still fall back to the caller's link.
        var preferredHref = string.IsNullOrWhiteSpace(item.PrimaryActionHref) ? fallbackHref : item.PrimaryActionHref;
        return new AppSignal
        {
            Id = item.SourceType + ":" + item.SourceId,
            Room = room,
            Severity = NormalizeSeverity(item.Severity),
            Title = title,
            Summary = summary,
            WhyItMatters = item.Reason,
            Evidence = item.Reason,
            EvidenceItems = QueueEvidenceItems(item, preferredHref),
            NextActionHref = VisibleHref(preferredHref, partnerScoped, fallbackHref),
            NextActionLabel = fallbackLabel,
            Confidence = QueueConfidence(item, asOf),
            AutoResolveRule = item.ClearsWhen,
            DismissalKey = item.SourceType + ":" + item.SourceId,
            AffectedRooms = affectedRooms ?? [],
            Placement = placement ?? QueuePlacement(item),
            Rank = rank,
            DismissalScope = QueueDismissalScope(item),
            RecurrenceKey = QueueRecurrenceKey(item)
        };
    }

    /// <summary>
    /// Fills every default the readers rely on and returns the signal. Readers run it again on
    /// cards that BuildSignals already normalized; each step leaves an already-filled value as it
    /// is, so repeated runs give the same fields.
    /// </summary>
    private static AppSignal NormalizeSignal(AppSignal signal)
    {
        // The origin room is copied from the room first, then a blank room is restored from the
        // origin. If both are blank, the room stays blank.
        if (string.IsNullOrWhiteSpace(signal.OriginRoom))
        {
            signal.OriginRoom = signal.Room;
        }

        if (string.IsNullOrWhiteSpace(signal.Room))
        {
            signal.Room = signal.OriginRoom;
        }

        if (string.IsNullOrWhiteSpace(signal.Confidence))
        {
            signal.Confidence = ConfidenceHigh;
        }

        signal.Placement = NormalizePlacement(signal.Placement);
        // Only negative ranks are replaced; 0 is a valid rank and is kept.
        if (signal.Rank < 0)
        {
            signal.Rank = DefaultSignalRank;
        }

        // The dismissal key falls back to the id, then to room:title. The recurrence key then
        // falls back to the dismissal key, so this step must run first.
        if (string.IsNullOrWhiteSpace(signal.DismissalKey))
        {
            signal.DismissalKey = string.IsNullOrWhiteSpace(signal.Id) ? signal.Room + ":" + signal.Title : signal.Id;
        }

        if (string.IsNullOrWhiteSpace(signal.RecurrenceKey))
        {
            signal.RecurrenceKey = signal.DismissalKey;
        }

        signal.DismissalScope = NormalizeDismissalScope(signal.DismissalScope);
        // Evidence items are normalized before the text check, so items that HasContent rejects
        // cannot fill Evidence. The scoped digest card with no urgent items has an empty Evidence
        // string and gets its text here from its one item.
        signal.EvidenceItems = NormalizeEvidenceItems(signal.EvidenceItems);
        if (string.IsNullOrWhiteSpace(signal.Evidence) && signal.EvidenceItems.Count > 0)
        {
            signal.Evidence = EvidenceText(signal.EvidenceItems);
        }

        // Affected rooms are computed last so the origin room set above is available as the
        // fallback.
        signal.AffectedRooms = AffectedRoomsFor(signal);

        return signal;
    }

    private static bool IsOverviewSignal(AppSignal signal) =>
        string.Equals(signal.Placement, SignalPlacementOverview, StringComparison.OrdinalIgnoreCase);

    private static string NormalizePlacement(string? placement) =>
        string.Equals(placement, SignalPlacementOverview, StringComparison.OrdinalIgnoreCase)
            ? SignalPlacementOverview
            : SignalPlacementRoomOnly;

    /// <summary>
    /// Drops items without content and rebuilds the rest with trimmed text fields; a null sequence
    /// gives an empty list.
    /// </summary>
    private static IReadOnlyList<SignalEvidenceItem> NormalizeEvidenceItems(IEnumerable<SignalEvidenceItem>? items) =>
        (items ?? [])
        .Where(i => i.HasContent)
        .Select(i => new SignalEvidenceItem
        {
            Kind = i.Kind,
            Label = i.Label.Trim(),
            Value = i.Value.Trim(),
            Source = i.Source.Trim(),
            AsOf = i.AsOf,
            Href = i.Href.Trim()
        })
        .ToList();

    /// <summary>
    /// Both overloads go through NormalizeEvidenceItems, so builders can pass rows inline or as a
    /// sequence and get the same filtering and trimming.
    /// </summary>
    private static IReadOnlyList<SignalEvidenceItem> EvidenceItems(params SignalEvidenceItem[] items) => NormalizeEvidenceItems(items);

    private static IReadOnlyList<SignalEvidenceItem> EvidenceItems(IEnumerable<SignalEvidenceItem> items) => NormalizeEvidenceItems(items);

    /// <summary>
    /// A non-card item gets one evidence row built from its label and reason.
    /// </summary>
    private static IReadOnlyList<SignalEvidenceItem> QueueEvidenceItems(ActionQueueItem item, string href)
    {
        if (!string.Equals(item.SourceType, "CardPerk", StringComparison.OrdinalIgnoreCase))
        {
            return EvidenceItems(
                Evidence(ProvenanceKind.Local, item.SourceLabel, item.Reason, "Action Queue", item.DueDate, href));
        }

        // A card perk's first row shows the amount in whole currency units when present, and the
        // reason otherwise.
        var items = new List<SignalEvidenceItem>
        {
            Evidence(ProvenanceKind.Local, item.SourceLabel,
                item.Amount.HasValue ? item.Amount.Value.ToString("C0", CultureInfo.CurrentCulture) : item.Reason,
                "card-perks.csv", item.DueDate, href)
        };

        // The dated second row appears only when there is a due date. It is labelled Expected post
        // or Deadline by the same :post: test the card title uses.
        if (item.DueDate.HasValue)
        {
            items.Add(Evidence(ProvenanceKind.Local,
                item.SourceId.Contains(":post:", StringComparison.OrdinalIgnoreCase) ? "Expected post" : "Deadline",
                item.DueDate.Value.ToString("MMM d, yyyy", CultureInfo.CurrentCulture), "card-perks.csv", item.DueDate, href));
        }

        return EvidenceItems(items);
    }

    private static SignalEvidenceItem Evidence(
        ProvenanceKind kind,
        string label,
        string value,
        string source,
        DateTime? asOf = null,
        string href = "") =>
        new()
        {
            Kind = kind,
            Label = label,
            Value = value,
            Source = source,
            AsOf = asOf,
            Href = href
        };

    /// <summary>
    /// Joins the items' summary texts with semicolons, skipping blank ones.
    /// </summary>
    private static string EvidenceText(IReadOnlyList<SignalEvidenceItem> items) =>
        string.Join("; ", items.Select(i => i.SummaryText).Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Explicit affected rooms are trimmed, blanks are dropped and duplicates are removed ignoring
    /// case, so [" Plan", "plan", ""] becomes [Plan]. If none remain, the origin room (or the room,
    /// when the origin is blank) becomes the only entry; a card with neither gets an empty list.
    /// </summary>
    private static IReadOnlyList<string> AffectedRoomsFor(AppSignal signal)
    {
        var affectedRooms = (signal.AffectedRooms ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (affectedRooms.Count == 0)
        {
            var origin = !string.IsNullOrWhiteSpace(signal.OriginRoom) ? signal.OriginRoom : signal.Room;
            if (!string.IsNullOrWhiteSpace(origin))
            {
                affectedRooms.Add(origin.Trim());
            }
        }

        return affectedRooms;
    }

    /// <summary>
    /// Only import-freshness items whose source id is import: followed by a yyyy-MM-dd date get
    /// age-based confidence; any other item, or an unparseable date, gets High. Example: a date 60
    /// days before AsOf gives Medium.
    /// </summary>
    private static string QueueConfidence(ActionQueueItem item, DateTime asOf)
    {
        if (item.SourceType == "ImportFreshness"
            && item.SourceId.StartsWith("import:", StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParseExact(item.SourceId["import:".Length..], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var newest))
        {
            return ConfidenceFromAge(Math.Max(0, (asOf.Date - newest.Date).Days));
        }

        return ConfidenceHigh;
    }

    /// <summary>
    /// Checks run from weakest evidence up: no transactions gives Low, no newest date gives Medium,
    /// then age decides, then 25 or more uncategorized rows drop an otherwise fresh read to Medium.
    /// Example: a newest transaction 10 days old with 30 uncategorized rows gives Medium.
    /// </summary>
    private static string TransactionReviewConfidence(TransactionReviewReport review, DateTime asOf)
    {
        if (review.TotalTransactions == 0)
        {
            return ConfidenceLow;
        }

        if (!review.NewestTransaction.HasValue)
        {
            return ConfidenceMedium;
        }

        var ageConfidence = ConfidenceFromAge(Math.Max(0, (asOf.Date - review.NewestTransaction.Value.Date).Days));
        if (ageConfidence != ConfidenceHigh)
        {
            return ageConfidence;
        }

        return review.UncategorizedTransactions < 25 ? ConfidenceHigh : ConfidenceMedium;
    }

    /// <summary>
    /// 45 days or fewer is High, 46 to 90 days is Medium, and anything older is Low.
    /// </summary>
    private static string ConfidenceFromAge(int days) =>
        days <= 45 ? ConfidenceHigh :
        days <= 90 ? ConfidenceMedium :
        ConfidenceLow;

    /// <summary>
    /// The match is exact and case-sensitive, so anything else, such as Urgent with a capital
    /// letter, becomes review.
    /// </summary>
    private static string NormalizeSeverity(string severity) =>
        severity is "urgent" or "warn" or "review" or "info" ? severity : "review";

    /// <summary>
    /// Urgent and warn items go to the overview; review, info and unknown severities stay in their
    /// room.
    /// </summary>
    private static string QueuePlacement(ActionQueueItem item) =>
        NormalizeSeverity(item.Severity) is "urgent" or "warn"
            ? SignalPlacementOverview
            : SignalPlacementRoomOnly;

    /// <summary>
    /// A null or unknown scope becomes condition.
    /// </summary>
    private static string NormalizeDismissalScope(string? scope) =>
        scope is DismissalScopeCondition or DismissalScopeEpisode ? scope : DismissalScopeCondition;

    /// <summary>
    /// These source types get episode scope; all others, including Invoice, Loan and Subscription,
    /// get condition.
    /// </summary>
    private static string QueueDismissalScope(ActionQueueItem item) =>
        item.SourceType is "BalanceTransfer" or "ImportFreshness" or "MonthlyClose" or "BusinessTax" or "Backup" or "Goal" or "CardPerk"
            ? DismissalScopeEpisode
            : DismissalScopeCondition;

    /// <summary>
    /// Builds the recurrence key from the item's type and id. The id is split on colons with empty
    /// parts dropped; some types collapse to the type name alone, others keep the second part.
    /// Example: a Goal id of goal:42:pace gives Goal:42, a CardPerk id of perk:7:post gives
    /// CardPerk:perk:7, and a one-part BalanceTransfer id abc gives BalanceTransfer:abc.
    /// </summary>
    private static string QueueRecurrenceKey(ActionQueueItem item)
    {
        var parts = item.SourceId.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return item.SourceType switch
        {
            "BalanceTransfer" when parts.Length >= 2 => "BalanceTransfer:" + parts[1],
            "MonthlyClose" => "MonthlyClose",
            "BusinessTax" => "BusinessTax",
            "ImportFreshness" => "ImportFreshness",
            "Backup" => "Backup",
            "Goal" when parts.Length >= 2 => "Goal:" + parts[1],
            "CardPerk" when parts.Length >= 2 => "CardPerk:perk:" + parts[1],
            _ => item.SourceType + ":" + item.SourceId
        };
    }

    /// <summary>
    /// Switches on :post: in the source id, matched ignoring case.
    /// </summary>
    private static string CardPerkSignalTitle(ActionQueueItem item) =>
        item.SourceId.Contains(":post:", StringComparison.OrdinalIgnoreCase)
            ? "Card perk post date passed"
            : "Card perk date is near";

    private static string CardPerkSignalSummary(ActionQueueItem item) =>
        item.SourceId.Contains(":post:", StringComparison.OrdinalIgnoreCase)
            ? "An expected-post item is waiting in the queue."
            : "A card perk item is waiting in the queue.";

    /// <summary>
    /// Fixed room order used as the third sort key. The switch matches exact spellings, so any
    /// other text, including a room name with different casing, ranks 99.
    /// </summary>
    private static int RoomRank(string? room) => room switch
    {
        RoomToday => 0,
        RoomMoney => 1,
        RoomAccounts => 2,
        RoomPlan => 3,
        RoomHousehold => 4,
        RoomBusiness => 5,
        RoomTrustData => 6,
        _ => 99
    };

    /// <summary>
    /// Landing link for each room, used when a relevance card's own link is not shown; unknown
    /// rooms fall back to the root.
    /// </summary>
    private static string DefaultRoomHref(string? room) => room switch
    {
        RoomToday => "/Actions",
        RoomMoney => "/CashFlow",
        RoomAccounts => "/NetWorth",
        RoomPlan => "/Retirement",
        RoomHousehold => "/Calendar",
        RoomBusiness => "/Business",
        RoomTrustData => "/TrustCenter",
        _ => "/"
    };

    /// <summary>
    /// Strips any fragment or query before asking NavScoping.ShowNavLink about the path, so
    /// /Import#import-coverage is checked as /Import but returned whole. It tries the preferred
    /// link, then the fallback, then a fixed last resort chosen by partner scope.
    /// </summary>
    private static string VisibleHref(string? preferred, bool partnerScoped, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(preferred) && NavScoping.ShowNavLink(preferred.Split('#', '?')[0], partnerScoped))
        {
            return preferred;
        }

        if (!string.IsNullOrWhiteSpace(fallback) && NavScoping.ShowNavLink(fallback.Split('#', '?')[0], partnerScoped))
        {
            return fallback;
        }

        return partnerScoped ? "/WeeklyDigest" : "/";
    }

    /// <summary>
    /// Formats with group separators and adds s unless the count is exactly 1, so 0 gives 0 PDFs
    /// and 1200 gives 1,200 PDFs under an English culture.
    /// </summary>
    private static string CountText(int count, string singular) =>
        $"{count:N0} {singular}{(count == 1 ? "" : "s")}";

    /// <summary>
    /// A case-insensitive substring test; a null or blank value never matches.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] needles) =>
        !string.IsNullOrWhiteSpace(value) && needles.Any(n => value.Contains(n, StringComparison.OrdinalIgnoreCase));
}
