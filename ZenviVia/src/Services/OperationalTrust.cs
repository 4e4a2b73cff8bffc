/*
 * Builds a trust snapshot from one input by running seven independent card builders, each
 * returning a card whose tone is "good", "watch" or "needs-review". For partner-scoped input,
 * three builders return neutral holder-managed cards, and a post-filter blanks any remaining link
 * that NavScoping flags as holder-only. The worst tone becomes the overall read, and the first
 * card with that tone supplies the headline action, link and detail. Every builder is a pure
 * function of the input and nothing is shared between them, so the list order only controls
 * display and which issue reaches the headline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>Plain-English read on whether key trust systems are functioning.</summary>
public static class OperationalTrust
{
    /// <summary>
    /// Runs every card builder, applies the scoped link filter, then derives the overall tone,
    /// status text and primary call to action from the finished cards, so those rollups always
    /// reflect the filtered links.
    /// </summary>
    public static OperationalTrustSnapshot Build(OperationalTrustInput input)
    {
        // Order matters here: it is the display order and the tie-break for firstIssue, so moving
        // a card earlier lets its issue win the headline over a later card of equal tone.
        var cards = new List<OperationalTrustCard>
        {
            BuildLedger(input),
            BuildFreshness(input),
            BuildBackup(input),
            BuildWarnings(input),
            BuildInvoiceProof(input),
            BuildIntakeGuards(input),
            BuildNetworkBoundary(input),
        };
        // Holder-only machine paths stay out of scoped pages. This post-filter is
        // the last-resort backstop for future trust cards that forget to choose a
        // scoped repair link on their own.
        if (input.IsPartnerScoped)
            cards = cards.Select(c => NavScoping.IsHolderOnly(c.Href)
                ? c with { Href = "", ActionLabel = "" }
                : c).ToList();
        // Worst tone wins: any needs-review card makes the whole read needs-review, otherwise any
        // watch card makes it watch. Tones are compared as exact strings, so a builder returning
        // any other string counts as good here.
        var overall = cards.Any(c => c.Tone == "needs-review") ? "needs-review"
            : cards.Any(c => c.Tone == "watch") ? "watch"
            : "good";
        // Takes the first needs-review card in list order, else the first watch card. For example,
        // with freshness at watch and backup at needs-review, backup wins even though it comes
        // later. This is null when every card is good.
        var firstIssue = cards
            .Where(c => c.Tone == "needs-review")
            .Concat(cards.Where(c => c.Tone == "watch"))
            .FirstOrDefault();

        var overallStatus = overall == "needs-review"
            ? "Trust checks have work before today's read is dependable."
            : overall == "watch"
                ? "The local read is usable, with a few checks worth tightening."
                : "The local read has current proof behind it.";
        var overallDetail = overall == "needs-review"
            ? "Start with the first review item below. BrimeMex is showing the exact local fact that makes the read weaker."
            : overall == "watch"
                ? "Nothing here blocks the app, but these are the maintenance checks that keep reports, charts, and exports believable."
                : "Ledger confidence, freshness, backups, proof files, intake limits, and network boundaries all look steady from this machine.";

        // The ?? fallbacks apply only when no card has an issue. A scoped card whose link was
        // blanked to an empty string still passes its empty label and link through here, because
        // ?? replaces only null.
        return new OperationalTrustSnapshot(
            overallStatus,
            overallDetail,
            overall,
            firstIssue?.ActionLabel ?? "See what changed",
            firstIssue?.Href ?? "/Reports",
            firstIssue?.Detail ?? "Use the clean read to inspect what moved.",
            input.IsPartnerScoped,
            cards);
    }

    /// <summary>
    /// An empty ledger short-circuits to needs-review. Otherwise the tone comes from the
    /// uncategorized count, the quality score, category variations and transfer candidates.
    /// </summary>
    private static OperationalTrustCard BuildLedger(OperationalTrustInput input)
    {
        var review = input.TransactionReview;
        if (review.TotalTransactions <= 0)
        {
            return Card(
                "ledger",
                "Ledger confidence",
                "Needs transaction history",
                "Import one recent transaction export before BrimeMex can explain spending, cash flow, or review work with confidence.",
                "0 transactions on file",
                "/Import",
                "Import transactions",
                "needs-review");
        }

        // 25 or more uncategorized rows, or a score under 75, means needs-review. Any
        // uncategorized row, a score under 90, or any variation or transfer candidate means watch.
        // For example, score 88 with 3 uncategorized rows gives watch, and score 92 with 30
        // uncategorized rows gives needs-review.
        var tone = review.UncategorizedTransactions >= 25 || review.QualityScore < 75
            ? "needs-review"
            : review.UncategorizedTransactions > 0 || review.QualityScore < 90 ||
              review.CategoryVariations.Count > 0 || review.TransferCandidates.Count > 0
                ? "watch"
                : "good";
        var status = tone == "needs-review"
            ? "Needs review before charts can be trusted"
            : tone == "watch"
                ? "Useful with light review"
                : "Planning-grade ledger";
        // The uncategorized count takes priority over the review's own next-step text. The plural
        // "s" is dropped only when the count is exactly 1.
        var detail = review.UncategorizedTransactions > 0
            ? $"{review.UncategorizedTransactions:N0} uncategorized row{(review.UncategorizedTransactions == 1 ? "" : "s")} still need a category."
            : review.NextStepBody;
        // NewestTransaction is optional, so a ledger with rows but no recorded date still renders,
        // using the text fallback.
        var newest = review.NewestTransaction?.ToString("MMM d, yyyy") ?? "not recorded";
        // The review's own next-step link and title are used unless they are null, empty or
        // whitespace, in which case the Transaction Health defaults apply.
        return Card(
            "ledger",
            "Ledger confidence",
            status,
            detail,
            $"{review.QualityScore:N0}/100 · {review.TotalTransactions:N0} transactions · newest {newest}",
            string.IsNullOrWhiteSpace(review.NextStepHref) ? "/TransactionReview" : review.NextStepHref,
            string.IsNullOrWhiteSpace(review.NextStepTitle) ? "Open Transaction Health" : review.NextStepTitle,
            tone);
    }

    /// <summary>
    /// Grades how old the newest transaction is, in whole days, relative to input.AsOf.
    /// </summary>
    private static OperationalTrustCard BuildFreshness(OperationalTrustInput input)
    {
        var review = input.TransactionReview;
        // The property pattern binds the value only when present. A missing newest date gives
        // needs-review even if the transaction count is positive.
        if (review.NewestTransaction is not { } newest)
        {
            return Card(
                "freshness",
                "Import freshness",
                "No transaction import yet",
                "Current money reads stay thin until at least one recent transaction file is imported.",
                "Newest transaction: none",
                "/Import#import-coverage",
                "Review import coverage",
                "needs-review");
        }

        // Subtracting dates only, not times, ignores the time of day. Clamping at zero shows a
        // future-dated transaction as 0 days old instead of negative. For example, AsOf Mar 20
        // with newest Feb 28 in a non-leap year gives 20 days.
        var days = Math.Max(0, (input.AsOf.Date - newest.Date).Days);
        // 0–14 days is good, 15–45 is watch, and 46 or more is needs-review; the 20-day example
        // gives watch.
        var tone = days > 45
            ? "needs-review"
            : days > 14
                ? "watch"
                : "good";
        var status = tone == "needs-review"
            ? "Import is stale"
            : tone == "watch"
                ? "Import is aging"
                : "Current enough for today's read";
        var detail = tone == "needs-review"
            ? "Cash Flow, Today, and Reports are working from an old transaction window. A fresh import should come before decision-heavy review."
            : tone == "watch"
                ? "The read is still useful, but a newer import would sharpen month-to-date movement."
                : "Recurring, cash-flow, and spending reads have recent transaction evidence.";

        // Only the good tone links to reports; watch and needs-review both send the user to import
        // coverage.
        return Card(
            "freshness",
            "Import freshness",
            status,
            detail,
            $"Newest transaction: {newest:MMM d, yyyy} ({days:N0} day{(days == 1 ? "" : "s")} old)",
            tone == "good" ? "/Reports" : "/Import#import-coverage",
            tone == "good" ? "See what changed" : "Refresh imports",
            tone);
    }

    /// <summary>
    /// Scoped sessions get a fixed neutral card. Otherwise the tone starts from the backup's age
    /// and may be raised by link or skipped-file gaps in the newest backup.
    /// </summary>
    private static OperationalTrustCard BuildBackup(OperationalTrustInput input)
    {
        // Empty link and label mean no action is offered, and the good tone keeps this card out of
        // the overall rollup and firstIssue.
        if (input.IsPartnerScoped)
            return Card("backup", "Backup protection", "Managed by the license holder", "This scoped view can see the trust summary, but backup controls and machine paths stay with the local holder session.", "Holder-controlled", "", "", "good");

        // Having no timestamp and having a zero count are each treated as having no backup at all.
        if (input.LastBackupAt is not { } last || input.BackupCount <= 0)
        {
            return Card(
                "backup",
                "Backup protection",
                "No local backup yet",
                "Create one backup zip before experiments, restores, or moving this data folder to another computer.",
                "0 backups · auto-backup " + (input.AutoBackupOnStartup ? "on" : "off"),
                "/Backup",
                "Create backup",
                "needs-review");
        }

        // Uses the same clamped day count as freshness, with looser thresholds: 0–35 days is good,
        // 36–90 is watch, and over 90 is needs-review. For example, 40 days gives watch.
        var days = Math.Max(0, (input.AsOf.Date - last.Date).Days);
        var tone = days > 90
            ? "needs-review"
            : days > 35
                ? "watch"
                : "good";
        var status = tone == "needs-review"
            ? "Backup is stale"
            : tone == "watch"
                ? "Backup is worth refreshing"
                : "Recent backup available";
        // A positive left-out count takes precedence over the unreadable flag, so at most one link
        // sentence is appended, with a leading space to separate it from the preceding text.
        var linkClause = input.NewestBackupLinksLeftOut > 0
            ? " " + BackupService.NewestBackupLinksLeftOutSentence(input.NewestBackupLinksLeftOut)
            : input.NewestBackupLinksLeftOutUnreadable
                ? " BrimeMex cannot read the newest backup's record of what it leaves out, so it may not hold what a junction or symbolic link in your data folder points to; Backups marks it."
                : "";
        // A backup that left something out is not a current good read even with a
        // fresh date: downgrade good to watch so the trust pill agrees with the gap.
        if (linkClause.Length > 0 && tone == "good")
        {
            // Only a good tone changes here; watch and needs-review keep both their tone and their
            // status text.
            tone = "watch";
            status = input.NewestBackupLinksLeftOut > 0
                ? "Newest backup leaves a linked folder out"
                : "Newest backup's record of linked folders can't be read";
        }
        // A backup that left files out is never a dependable fallback, so it does
        // not read as a current good either: promote it to at least watch (never
        // bury the red needs-review case). The pill, the headline, and the sentence
        // all agree.
        var skippedClause = input.NewestBackupSkippedFiles is { } skippedFiles
            ? " " + BackupService.NewestBackupIncompleteSentence(skippedFiles,
                input.NewestBackupSkippedFilesFullyNamed)
            : "";
        // This runs after the link downgrade, so when both gaps apply, "incomplete" replaces the
        // link headline. A watch card's status is overwritten too.
        if (skippedClause.Length > 0 && tone != "needs-review")
        {
            // Promote good to watch: an incomplete backup is worth a look, but never
            // buries a red needs-review headline under a yellow watch.
            tone = "watch";
            status = "Newest backup is incomplete";
        }
        // The skipped-files sentence comes before the link sentence in the detail. An empty result
        // means the newest backup has no recorded gap.
        var backupCoverageClause = skippedClause + linkClause;

        // The label is "Open backups" when the tone is good, or when a gap exists and the backup
        // is at most 35 days old; otherwise it is "Refresh backup". The evidence shows the time
        // via ToLocalTime, while the day count uses last.Date unconverted.
        return Card(
            "backup",
            "Backup protection",
            status,
            $"{input.BackupCount:N0} backup{(input.BackupCount == 1 ? "" : "s")} on this machine. Auto-backup on startup is {(input.AutoBackupOnStartup ? "on" : "off")}." + backupCoverageClause,
            $"Newest backup: {last.ToLocalTime():MMM d, yyyy h:mm tt} ({days:N0} day{(days == 1 ? "" : "s")} ago)",
            "/Backup",
            tone == "good" || (backupCoverageClause.Length > 0 && days <= 35) ? "Open backups" : "Refresh backup",
            tone);
    }

    /// <summary>
    /// Scoped sessions get a neutral card. Otherwise any warning gives needs-review, soft checks
    /// alone give watch, and no findings give good.
    /// </summary>
    private static OperationalTrustCard BuildWarnings(OperationalTrustInput input)
    {
        if (input.IsPartnerScoped)
            return Card("data-warnings", "Data warnings", "Managed by the license holder", "Whole-household data-health warnings are holder-only so scoped sessions do not expose unrelated household facts.", "Holder-controlled", "", "", "good");

        var report = input.Sanity;
        if (report.WarningCount > 0)
        {
            // Requires that a positive WarningCount come with at least one flag of severity "warn"
            // (case-insensitive); First throws InvalidOperationException otherwise. Only the first
            // matching flag is shown.
            var flag = report.Flags.First(f => string.Equals(f.Severity, "warn", StringComparison.OrdinalIgnoreCase));
            return Card(
                "data-warnings",
                "Data warnings",
                "A data warning is open",
                flag.Title + ". " + flag.Detail,
                $"{report.WarningCount:N0} warning{(report.WarningCount == 1 ? "" : "s")} · {report.InfoCount:N0} soft check{(report.InfoCount == 1 ? "" : "s")}",
                string.IsNullOrWhiteSpace(flag.FixHref) ? "/DataHealth" : flag.FixHref,
                string.IsNullOrWhiteSpace(flag.FixLabel) ? "Review warning" : flag.FixLabel,
                "needs-review");
        }

        // Reached only with zero warnings, so soft checks alone can raise the card no higher than
        // watch.
        if (report.InfoCount > 0)
        {
            return Card(
                "data-warnings",
                "Data warnings",
                "Only soft checks are open",
                "BrimeMex sees no blocking data warning, but a few small data-quality notes are available.",
                $"{report.InfoCount:N0} soft check{(report.InfoCount == 1 ? "" : "s")}",
                "/DataHealth",
                "Review data health",
                "watch");
        }

        return Card(
            "data-warnings",
            "Data warnings",
            "No blocking data issue",
            "The sanity checks do not see a warning that should stop today's read.",
            "0 warnings · 0 soft checks",
            "/DataHealth",
            "Open data health",
            "good");
    }

    /// <summary>
    /// Scoped sessions get a neutral card. Otherwise the card reports attachment coverage for
    /// invoices.
    /// </summary>
    private static OperationalTrustCard BuildInvoiceProof(OperationalTrustInput input)
    {
        if (input.IsPartnerScoped)
            return Card("invoice-proof", "Invoice proof", "Managed by the license holder", "Invoice proof-file counts stay with the holder session.", "Holder-controlled", "", "", "good");

        var proof = input.InvoiceProof;
        // A broken invoices read is not zero proof: owning up to it beats reporting
        // a mature firm's bank of proof files as having dropped to nothing.
        if (proof.StoreUnreadable)
        {
            // Checked before the counts so an unreadable store is not reported as zero invoices,
            // and the user is pointed to backups rather than to invoices.
            return Card("invoice-proof", "Invoice proof", "Couldn't read your invoices",
                "Your invoices file is there but couldn't be read, so its invoices can't be counted. "
                + "BrimeMex won't save invoice changes over it. Restore a backup from before the problem.",
                "Invoices file couldn't be read", "/Backup", "Open backups", "needs-review");
        }

        // With no invoices there is nothing to prove, so the card is good.
        if (proof.InvoiceCount <= 0)
        {
            return Card(
                "invoice-proof",
                "Invoice proof",
                "No invoice proof needed yet",
                "When invoices exist, supporting files can stay next to the invoice instead of living in a separate folder trail.",
                "0 invoices",
                "/Invoices",
                "Open invoices",
                "good");
        }

        // The tone is watch only when there are no attachments and at least one billed invoice.
        // Invoices that are not billed and have no attachments stay good, even though the status
        // line says none are attached.
        var tone = proof.AttachmentCount <= 0 && proof.BilledInvoiceCount > 0
            ? "watch"
            : "good";
        var status = proof.AttachmentCount <= 0
            ? "Invoices have no proof files attached"
            : "Proof files are attached";
        // The detail counts invoices with attachments, not attachments themselves, so two files on
        // one invoice read as "1 invoice".
        var detail = proof.AttachmentCount > 0
            ? $"{proof.InvoicesWithAttachments:N0} invoice{(proof.InvoicesWithAttachments == 1 ? "" : "s")} have supporting files attached."
            : "Invoices still work without attachments, but adding receipts, approvals, or client emails keeps the proof with the number.";

        // ProofCoveragePercent is displayed as given, rounded by N0; this method does not compute
        // it.
        return Card(
            "invoice-proof",
            "Invoice proof",
            status,
            detail,
            $"{proof.AttachmentCount:N0} attachment{(proof.AttachmentCount == 1 ? "" : "s")} · {proof.ProofCoveragePercent:N0}% billed-invoice coverage",
            "/Invoices",
            proof.AttachmentCount <= 0 ? "Add proof files" : "Review invoice proof",
            tone);
    }

    /// <summary>
    /// Always good. Only the page, time and size limits shown in the evidence come from the input.
    /// </summary>
    private static OperationalTrustCard BuildIntakeGuards(OperationalTrustInput input)
        => Card(
            "intake-guards",
            "File intake guardrails",
            "Large inputs fail closed",
            "PDF statement reading has page and time limits, and invoice attachments have a size cap and type allowlist.",
            $"PDF auto-read: {input.PdfMaxPages:N0} pages or {input.PdfTimeoutSeconds:N0}s · scanned PDFs: up to 16 pages · invoice attachment cap {FormatBytes(input.InvoiceAttachmentMaxBytes)}",
            "/PdfReview",
            "Review PDFs",
            "good");

    /// <summary>
    /// Always good, with counts taken from the input. The link is an in-page anchor rather than a
    /// route, so the scoped filter judges it like any other link.
    /// </summary>
    private static OperationalTrustCard BuildNetworkBoundary(OperationalTrustInput input)
        => Card(
            "network-boundary",
            "AI and network boundary",
            "Network touchpoints are cataloged",
            "Local signal reads use local data. Optional cloud features are listed in the Trust Center with what they send and where you control them.",
            $"{input.CloudTouchpointCount:N0} cataloged touchpoint{(input.CloudTouchpointCount == 1 ? "" : "s")} · {input.AiTouchpointCount:N0} AI touchpoint{(input.AiTouchpointCount == 1 ? "" : "s")}",
            "#network-touchpoints",
            "Review touchpoints",
            "good");

    /// <summary>
    /// Positional wrapper whose argument order must match the record: key, label, status, detail,
    /// evidence, href, actionLabel, tone.
    /// </summary>
    private static OperationalTrustCard Card(
        string key,
        string label,
        string status,
        string detail,
        string evidence,
        string href,
        string actionLabel,
        string tone)
        => new(key, label, status, detail, evidence, href, actionLabel, tone);

    /// <summary>
    /// Uses binary units (1024) with at most one decimal, and the d suffix forces floating-point
    /// division. For example, 5,242,880 gives "5 MB", 1,536 gives "1.5 KB" and 500 gives "500 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024) return $"{bytes / 1024d / 1024d:0.#} MB";
        if (bytes >= 1024) return $"{bytes / 1024d:0.#} KB";
        return $"{bytes} B";
    }
}
