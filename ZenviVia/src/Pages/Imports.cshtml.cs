using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenviVia.Core;
using UglyToad.PdfPig;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Every string and array property starts as empty rather than null. A staged copy read back with
/// System.Text.Json keeps those empty defaults for any property missing from the JSON.
/// </summary>
public class StagedFile
{
    public string SourceUrl { get; set; } = "";
    /// <summary>
    /// This is DateTime.MinValue until assigned. Its DateTimeKind depends on whoever sets it.
    /// </summary>
    public DateTime UploadedAt { get; set; }
    public bool HeaderRowSynthesized { get; set; }
    public int ZeroAmountRowsLeftOut { get; set; }
    /// <summary>The reviewed mapping exactly as submitted, including its
    /// warned-but-allowed target override. The commit consumes this object.
    /// Rehydrating the same staged/profile FieldMapping into OverrideTargetType
    /// would silently reinterpret a previously applied exception.</summary>
    public ReviewedCsvImportOptions? ReviewedCsvOptions { get; set; }
    /// <summary>
    /// This is 0 until set, because it is an int with no initializer.
    /// </summary>
    public int PrivateRefreshFinancialSiteId { get; set; }
    public bool BindSourceIdentityToDestinationAccount { get; set; }

    /// <summary>A stable id for this preview.</summary>
    public string StagingId { get; set; } = "";
    public string FileName { get; set; } = "";

    public string[] Headers { get; set; } = Array.Empty<string>();
    public List<string[]> Rows { get; set; } = new();
    public string DetectedFormat { get; set; } = "";

    // A staged private refresh targets only the site that was routed, the one
    // account it pulled, and the exact approved review item that authorized the
    // browser capture. The commit revalidates these before letting the mapping
    // profile create a destination account; no arbitrary existing account can
    // join a balance later inferred from statement amounts.
    public string PrivateRefreshIntentId { get; set; } = "";

    public string PrivateRefreshSiteName { get; set; } = "";
    public string PrivateRefreshInstitutionId { get; set; } = "";
    public string PrivateRefreshCaptureEvidence { get; set; } = "";

    /// <summary>
    /// These three Locked fields go together. An empty mapping array means nothing is locked,
    /// whatever the other two fields hold.
    /// </summary>
    public string[] LockedFieldMapping { get; set; } = Array.Empty<string>();
    public string LockedDateFormat { get; set; } = "";
    public string LockedTargetType { get; set; } = "";
    /// <summary>
    /// Only a non-empty LockedFieldMapping counts as a locked contract. LockedDateFormat and
    /// LockedTargetType alone do not set this flag.
    /// </summary>
    public bool HasLockedImportContract => LockedFieldMapping.Length > 0;

    /// <summary>Canonical identities for the source rows, stored beside each
    /// duplicate decision and checked again at commit. This is an exact source
    /// boundary, not permission for fuzzy matching.</summary>
    public string[] SourceRowIdentities { get; set; } = Array.Empty<string>();

    /// <summary>Strict one-row source evidence which must also validate against
    /// the exact visible resolver/header at commit. The first blank cell (not
    /// a nested separator) is eligible; a duplicate field does not borrow the
    /// first value. All cells must contain the same approved fact.</summary>
    public string SourceAccountKind { get; set; } = "";
    public string SourceAccountLast4 { get; set; } = "";
    public string SourceCurrency { get; set; } = "";

    /// <summary>A reviewed routing fact only when the source identity is
    /// independent of the user-typed title. Static common-name source identity
    /// validates a maximum-existing-sign commit but never becomes a routing
    /// preflight/lock or a saved mapping. Neither fact grants commit permission
    /// by itself or weakens Account Identity's verified money-row gate.</summary>
    public string SourceAccountBindingKey { get; set; } = "";

    /// <summary>Optional institution fact only when lifted from independently
    /// verified source evidence for reconciliation. It is never permission to
    /// guess an institution and never grants account authority by itself.</summary>
    public string SourceInstitutionBindingKey { get; set; } = "";

    public string SourceBindingId { get; set; } = "";

    /// <summary>
    /// This starts as an empty list, so it is never null for callers that add to it straight after
    /// construction.
    /// </summary>
    public List<string> CommittedReservations { get; set; } = new();

    /// <summary>Logical source columns which may affect routing or money
    /// normalization. A duplicate value under one of these is ambiguous; a
    /// duplicate not consumed by this importer can remain ordinary header
    /// decoration.</summary>
    public int[] RequiredAccountRoutingColumns { get; set; } = Array.Empty<int>();

    /// <summary>The reviewed coercer contract under which a bounded formula
    /// number survived UI sanitization. String spreadsheet data remains text.</summary>
    public string MoneyNormalizationContractVersion { get; set; } = "";

    /// <summary>Import target used when the statement contains activity rows.
    /// Balance-only standalone imports ignore this.</summary>
    public bool RowsAreAccountActivity { get; set; }

    // A different upload can reuse the same checking/savings headers while the
    // dollar convention differs. Keeping the answer in the sanitized staging
    // copy lets Account Identity distinguish "resolved contract" from "needs
    // a choice" without asking the user to repeat themselves at commit.
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SignConventionAnswer { get; set; }
}

/// <summary>
/// MappingProfile is nullable. Reviewed options can exist without a profile attached.
/// </summary>
public sealed class ReviewedCsvImportOptions
{
    public ImportProfile? MappingProfile { get; set; }
}

/// <summary>A saved per-source column mapping — the answer to "which column is
/// debits and which is credits" for one specific bank. Import only suggests a
/// recipe when this exact visible header row repeats, because column meanings
/// are columns: real exports inject blank paddings and reorder by reference.</summary>
public class ImportProfile
{
    public string Name { get; set; } = String.Empty;
    public string HeaderFingerprint { get; set; } = "";
    /// <summary>
    /// An empty array here means the profile carries no column mapping.
    /// </summary>
    public string[] FieldMapping { get; set; } = Array.Empty<string>();
    /// <summary>
    /// New profiles start with "auto", "transactions" and "grants" unless a caller sets these
    /// three.
    /// </summary>
    public string DateFormat { get; set; } = "auto";
    public string TargetType { get; set; } = "transactions";
    public string EquityShape { get; set; } = "grants";
    // PERSISTED sign-convention answer bound to its FULL visible header
    // signature. A source that needs debit/credit inference must repeat this
    // exact header row; a money-column-only reorder invalidates the answer
    // before Account Identity can assign signs. No heading-only compatibility.
    // Equality is stable ordinal column position followed by exact raw cell.
    // Live records also persist the exact body signature as a defense-in-depth
    // consumption gate. Legacy header-only v0.6.1 profiles remain fail-closed.
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SignConventionAnswer { get; set; }
    // Exact account branch bound to that convention. No portable date-only
    // recipe is allowed to prove a different account's meaning. Once spawned,
    // the immutable exact headers preserve all three current-account columns
    // and checking/savings remain isolated; ordinal last4 remains only the
    // pre-existing header fingerprint.
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int[]? SignConventionAnswerAccountIds { get; set; }
    /// <summary>
    /// This stays DateTime.MinValue until a profile is actually used.
    /// </summary>
    public DateTime LastUsed { get; set; }
}

public record ImportCenterCard(
    string Title,
    string Value,
    string Detail,
    string Href,
    string ActionLabel,
    string Tone);

/// <summary>
/// ValueClass defaults to an empty string, so callers can omit it.
/// </summary>
public sealed record ImportConfidenceCard(
    string Label,
    string Value,
    string Detail,
    string ValueClass = "");

public sealed record ManualBalanceCoverage(
    int Expected,
    int Fresh,
    string Detail,
    string Tone)
{
    /// <summary>
    /// This is a shared, immutable placeholder with zero expected and zero fresh. Its detail text
    /// steers the user toward dated balances instead of leaving the card blank.
    /// </summary>
    public static readonly ManualBalanceCoverage Empty = new(
        0,
        0,
        "Use a dated balance when a site will not export a file. Transaction detail still comes from activity files.",
        "neutral");
}

/// <summary>
/// ManualBalanceFresh is the last positional parameter and defaults to 0. Construction calls that
/// leave it out still compile, so it should stay last.
/// </summary>
public sealed record ImportCoveragePlan(
    int TotalExpected,
    int TotalFresh,
    string Headline,
    string Detail,
    IReadOnlyList<ImportCoverageBucket> Buckets,
    IReadOnlyList<ImportCoverageSource> Sources,
    string BasisDetail,
    IReadOnlyList<ImportCoverageFact> BasisFacts,
    int ManualBalanceFresh = 0)
{
    /// <summary>
    /// This is a single shared instance. That works because positional record properties are
    /// init-only. The lists are empty arrays rather than null, so callers can enumerate them
    /// without checking for null.
    /// </summary>
    public static readonly ImportCoveragePlan Empty = new(
        0,
        0,
        "Add accounts to build an import rhythm",
        "Once accounts exist, BrimeMex can turn them into a monthly and quarterly download checklist.",
        Array.Empty<ImportCoverageBucket>(),
        Array.Empty<ImportCoverageSource>(),
        "Built from tracked accounts and import history.",
        Array.Empty<ImportCoverageFact>());
}
