/*
 * Serves a static page; GET does no work.
 */
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class FindAdvisorModel : PageModel
{
    public void OnGet() { }
}
