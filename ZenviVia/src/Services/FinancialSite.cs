/*
 * Bookmark-style record for one financial website, holding where to log in, username, export and
 * MFA hints, and free-text notes.
 */
namespace ZenviVia.Services;

using System;

public class FinancialSite
{
    public int SiteId { get; set; }
    public string Name { get; set; } = "";
    public string LoginUrl { get; set; } = "";
    public string UsernameHint { get; set; } = "";
    public string ExportNotes { get; set; } = "";
    public string MfaNotes { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Null means the site has not been visited or imported yet; the created and updated stamps are
    /// always set.
    /// </summary>
    public DateTime? LastVisitedUtc { get; set; }
    public DateTime? LastImportedUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
