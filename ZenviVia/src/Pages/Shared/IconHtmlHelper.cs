using System.Net;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace ZenviVia.Services;

/// <summary>
/// The small decorative icons views put beside headings and buttons: an empty, aria-hidden span
/// named after the icon, sized in pixels, so the page reads the same without them.
/// </summary>
public static class IconHtmlHelper
{
    public static IHtmlContent Icon(IHtmlHelper html, string name, int size = 16, string? cssClass = null)
        => Span("icon icon--" + name + (string.IsNullOrEmpty(cssClass) ? "" : " " + cssClass), size);

    /// <summary>The app's glide mark (its logo), drawn the same way as the other icons.</summary>
    public static IHtmlContent GlideTouchdown(IHtmlHelper html, int size, string? cssClass = null)
        => Span("icon icon--glide" + (string.IsNullOrEmpty(cssClass) ? "" : " " + cssClass), size);

    private static HtmlString Span(string cssClass, int size)
        => new($"<span class=\"{WebUtility.HtmlEncode(cssClass)}\" aria-hidden=\"true\"></span>");
}
