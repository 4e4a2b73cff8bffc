using Microsoft.AspNetCore.Http;

namespace ZenviVia.Services;

/// <summary>
/// The filing-status gap line a tax estimate shows (the _FilingStatusNotice partial): when no
/// filing status is saved the estimate fell back to "single", and the line says so plainly and
/// offers to save the status on this device (a POST to /FilingStatus that returns to ReturnUrl).
/// A partner-scoped viewer cannot save owner facts, so for them the line asks the owner instead.
/// </summary>
public sealed class FilingStatusNotice
{
    public FilingStatusNotice(bool showSaveByMail, bool showSaveOnDevice, bool showDefaultStamp, string returnUrl)
    {
        ShowSaveByMail = showSaveByMail;
        ShowSaveOnDevice = showSaveOnDevice;
        ShowDefaultStamp = showDefaultStamp;
        ReturnUrl = returnUrl;
    }

    /// <summary>No status saved and this viewer can't save it: the owner has to set it.</summary>
    public bool ShowSaveByMail { get; }
    /// <summary>No status saved and this viewer may save it here.</summary>
    public bool ShowSaveOnDevice { get; }
    /// <summary>The estimate used the "single" fallback.</summary>
    public bool ShowDefaultStamp { get; }
    /// <summary>Where the save form comes back to: this page at the estimate's anchor.</summary>
    public string ReturnUrl { get; }

    public bool Visible => ShowDefaultStamp || ShowSaveByMail;

    public static FilingStatusNotice For(AccountantTaxContext context, bool showSaveOnDevice, HttpRequest? request, string anchor)
        => For(context.FilingStatusChosen, context.IsSingle, showSaveOnDevice, request, anchor);

    public static FilingStatusNotice For(bool filingStatusChosen, bool single, bool showSaveOnDevice, HttpRequest? request, string anchor)
    {
        string returnUrl = request is null ? "/" : request.PathBase + request.Path + request.QueryString + "#" + anchor;
        return new FilingStatusNotice(
            showSaveByMail: !filingStatusChosen && !showSaveOnDevice,
            showSaveOnDevice: !filingStatusChosen && showSaveOnDevice,
            showDefaultStamp: !filingStatusChosen && single,
            returnUrl: returnUrl);
    }
}
