using System.Text.Json;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// The print-preview page behind sharing an import layout.
///
/// <para>Everything a user could send is rendered straight from the payload
/// built by <see cref="ImportLayoutShare.Payload"/>, so the preview shows
/// exactly what the submit carries.</para>
/// </summary>
public class ShareImportLayoutModel : PageModel
{
    private readonly DataService _data;

    public ShareImportLayoutModel(DataService data)
    {
        _data = data;
    }

    /// <summary>
    /// Everything the preview shows and the submit carries.
    /// </summary>
    public ImportLayoutOffer Offer { get; private set; } = new();

    /// <summary>
    /// The exact payload, kept on the model so the page can render from the
    /// same object the submit carries.
    /// </summary>
    public Dictionary<string, object> Payload { get; private set; } = new();

    /// <summary>The offer number, for the posted form's hidden field.</summary>
    public string OfferId { get; private set; } = "";

    /// <summary>The payload as JSON.</summary>
    public string PayloadJson => JsonSerializer.Serialize(Payload);

    /// <summary>
    /// Viewing the page. Looking changes nothing; when sharing is turned off
    /// or no offer is pending, it goes back to the import page.
    /// </summary>
    public IActionResult OnGet(string offer)
    {
        // Checked before loading, so nothing pending is loaded while sharing is turned off.
        if (ImportLayoutShare.TurnedOff(_data))
        {
            return RedirectToPage("/Import");
        }

        // A null result means no offer matches this number, and the page goes back to import
        // instead of rendering an empty preview.
        var loaded = ImportLayoutShare.LoadFor(_data, offer);
        if (loaded is null)
        {
            return RedirectToPage("/Import");
        }

        Offer = loaded;
        OfferId = loaded.ImportId;
        // Built once from the loaded offer and kept on the model, so the preview and the JSON in
        // the form come from one object.
        Payload = ImportLayoutShare.Payload(loaded);
        return Page();
    }

    /// <summary>The submit arrived.</summary>
    public IActionResult OnPostSent(string offer)
    {
        // The send itself leaves from the browser, so this handler only clears the pending offer
        // and confirms it; a stale offer number clears nothing.
        ImportLayoutShare.ForgetIfCurrent(_data, offer);
        TempData["SuccessMessage"] = "Thanks. The layout was sent; your rows stayed on this computer.";
        return RedirectToPage("/Import");
    }

    /// <summary>
    /// "Not now" — forget the pending layout, send nothing. A NO-OP when the
    /// offer number doesn't match the one currently pending, so a stale
    /// second tab can't wipe a fresher analysis.
    /// </summary>
    public IActionResult OnPostNotNow(string offer)
    {
        ImportLayoutShare.ForgetIfCurrent(_data, offer);
        return RedirectToPage("/Import");
    }

    /// <summary>
    /// "Don't ask again" — turns the switch off.
    /// </summary>
    public IActionResult OnPostNever()
    {
        // Takes no offer number; it applies whatever is pending and redirects back.
        ImportLayoutShare.TurnOff(_data);
        return RedirectToPage("/Import");
    }

    // ---- rendering helpers -------------------------------------------------

    /// <summary>Plain-English label for the file kind the user confirmed.</summary>
    public static string FileKindLabel(string kind) =>
        kind == "tsv" ? "a tab-separated file" : "a CSV file";

    /// <summary>Plain-English label for the target the user chose.</summary>
    public static string TargetLabel(string target) =>
        target == "mileage" ? "mileage trips" : "transactions";

    /// <summary>Plain-English label for a column's mapped role.</summary>
    public static string RoleLabel(string role) =>
        role == "(ignore)" ? "not imported" : role;

    /// <summary>Plain-English label for the date format that was applied.</summary>
    public static string DateFormatLabel(string format) =>
        format == "auto" ? "detected automatically" : format.ToUpperInvariant();

    /// <summary>
    /// The bucket words for a row count bucket.
    /// </summary>
    public static string RowBucketLabel(string bucket) => bucket switch
    {
        "under_50" => "under 50",
        "50_to_500" => "50 to 500",
        _ => "over 500",
    };

    /// <summary>
    /// The plain-English sentence for a sign reading, or null when there was
    /// no amount column to ask about.
    /// </summary>
    public static string? SignLabel(string? reading) => reading switch
    {
        "purchases_positive" => "you told BrimeMex purchases are shown as positive numbers",
        "purchases_negative" => "you told BrimeMex purchases are shown as negative numbers",
        _ => null,
    };
}
