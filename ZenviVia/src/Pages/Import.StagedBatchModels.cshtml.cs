/*
 * Holds the whitelist that limits which return path the import page may send users back to, plus
 * the plain data shapes for a staged import batch: the batch itself, its per-file items and its
 * destination account choices. The batch and its lists serialize with System.Text.Json, except for
 * three properties marked to be skipped.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Services;
using UglyToad.PdfPig;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    // Form actions that enter Business, carried from the dashboard's "Add a business" guidance. The
    // quickStart flag opens the Quick-start card on arrival; the fragment scrolls to its Business start
    // section. Create Business adds a real Business account and stays on the guided start.
    public const string BusinessQuickStartReturn = "/Business?quickStart=true#business-snapshot";

    /// <summary>
    /// Accepts only exact string matches: "/" and BusinessQuickStartReturn come back unchanged,
    /// while anything else returns null, including null itself, "/Business" or the constant with a
    /// different fragment, so callers must handle a null result.
    /// </summary>
    public static string? NormalizeQuickStartReturn(string? returnTo)
    {
        return returnTo switch
        {
            "/" => "/",
            BusinessQuickStartReturn => BusinessQuickStartReturn,
            _ => null,
        };
    }
}

public sealed class StagedImportBatch
{
    public string BatchId { get; set; } = "";
    public DateTime UploadedAt { get; set; }
    public List<StagedImportBatchItem> Items { get; set; } = new();
    public List<StagedImportBatchDestinationChoice> DestinationChoices { get; set; } = new();
    /// <summary>
    /// The three JsonIgnore properties are not written when the batch is serialized, so a
    /// deserialized batch has a null plan and empty error strings until they are set again.
    /// </summary>
    [JsonIgnore]
    public PrivateRefreshBatchPlan? PrivateRefreshPlan { get; set; }
    [JsonIgnore]
    public string PrivateRefreshPlanError { get; set; } = "";
    [JsonIgnore]
    public string DestinationChoicesError { get; set; } = "";
}

public sealed class StagedImportBatchDestinationChoice
{
    public string SourceAccountRef { get; set; } = "";
    public int DestinationAccountId { get; set; }
    public string AccountName { get; set; } = "";
    public string AccountSubtype { get; set; } = "";
    public string AccountType { get; set; } = "";
    public string Institution { get; set; } = "";
    public string Last4 { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Owner { get; set; } = "";
    public bool Closed { get; set; }
}

public sealed class StagedImportBatchItem
{
    /// <summary>
    /// Status holds one of these strings, but it is an unchecked plain string whose default of ""
    /// matches none of them.
    /// </summary>
    public const string Pending = "pending";
    public const string Ready = "ready";
    public const string CapturedPdf = "captured-pdf";
    public const string Failed = "failed";
    public const string Completed = "completed";

    public string FileName { get; set; } = "";
    public string Status { get; set; } = "";
    public int RowCount { get; set; }
    public string StagingId { get; set; } = "";
    public string CapturedPdfFileName { get; set; } = "";
    public string DetectedFormat { get; set; } = "";
    public string Error { get; set; } = "";
    public string WorkflowKind { get; set; } = "";
    public string ImportReviewPackageId { get; set; } = "";
    public string ImportReviewPackageHash { get; set; } = "";
    public bool RequiresAccountReview { get; set; }
}

#pragma warning restore CS1591
