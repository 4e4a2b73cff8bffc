/*
 * Page model that, on each GET, asks the data service for a capture summary and exposes it as
 * Summary for rendering.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class CapturedModel : PageModel
{
    private readonly DataService _data;
    public CaptureSummary Summary { get; private set; } = new();

    public CapturedModel(DataService data) => _data = data;

    public void OnGet() => Summary = _data.GetCaptureSummary();
}
