/*
 * Turns a Schedule C report and its readiness report into a flat record for a phone screen. Build
 * maps the readiness status and each checklist item kind to a lowercase code, adds a fixed label
 * and fixed scope text, and copies the counts. An unknown status or item kind, or a checklist
 * longer than 512 items, throws InvalidDataException, so a caller gets either a complete
 * presentation or an exception.
 */
using System.IO;
using ZenviVia.FinanceCore;
using ZenviVia.Services;

namespace ZenviVia.Core;

public sealed record PhoneScheduleCReadinessItem(string Id, string Kind, string Title, string Detail);

public sealed record PhoneScheduleCReadinessPresentation(
    int TaxYear,
    string Status,
    string StatusLabel,
    string ScopeLine,
    int SourceAccountCount,
    int MappedTransactionCount,
    int MissingCount,
    int PreparerReviewCount,
    PhoneScheduleCReadinessItem[] Items)
{
    public static PhoneScheduleCReadinessPresentation Build(
        ScheduleCReport scheduleC,
        ScheduleCTaxReadinessReport readiness)
    {
        TaxYearTables.ForFilingYear(scheduleC.Year);
        // Each status gets both a stable code for logic and a label for display; a status value
        // outside the four listed cases stops the build rather than showing a blank state.
        var (status, statusLabel) = readiness.Status switch
        {
            ScheduleCTaxReadinessStatus.NotStarted => ("not-started", "Business setup needed"),
            ScheduleCTaxReadinessStatus.NeedsWork => ("needs-work", "Owner input required"),
            ScheduleCTaxReadinessStatus.PreparerReview => ("preparer-review", "Preparer review required"),
            ScheduleCTaxReadinessStatus.Ready => ("ready", "Ready within supported scope"),
            _ => throw new InvalidDataException("Unknown Schedule C readiness status.")
        };
        // The limit is inclusive: 512 items pass and 513 throw, before any item is mapped.
        if (readiness.Items.Count > 512)
        {
            throw new InvalidDataException(
                "Schedule C checklist exceeds the phone view limit.");
        }
        // MissingCount and PreparerReviewCount are copied from the readiness report, not recounted
        // from Items, so they match Items only if that report keeps them in step.
        return new PhoneScheduleCReadinessPresentation(
            TaxYear: scheduleC.Year,
            Status: status,
            StatusLabel: statusLabel,
            ScopeLine:
            "Preparation checks for the selected tax year, using currently saved business records and organizer answers. " +
            "This does not verify that every transaction was imported, calculate tax due, or file a return. " +
            "Unanswered questions and preparer exceptions remain below.",
            SourceAccountCount: scheduleC.SourceAccounts.Count,
            MappedTransactionCount: scheduleC.MappedTxCount,
            MissingCount: readiness.MissingCount,
            PreparerReviewCount: readiness.PreparerReviewCount,
            Items: readiness.Items.Select(item => new PhoneScheduleCReadinessItem(
            item.Id,
            item.Kind switch
            {
                ScheduleCTaxReadinessItemKind.Missing => "missing",
                ScheduleCTaxReadinessItemKind.PreparerReview => "preparer-review",
                _ => throw new InvalidDataException("Unknown Schedule C checklist item.")
            },
            item.Title,
            item.Detail)).ToArray());
    }
}
