using Microsoft.AspNetCore.Razor.Hosting;

// The compiled view classes kept in this folder (no .cshtml of their own) carry no assembly-level
// RazorCompiledItem; these lines register each one at its page path under the pages root.
[assembly: RazorCompiledItem(typeof(ZenviVia.Pages.Pages_FindAdvisor), "mvc.1.0.razor-page", "/src/Pages/FindAdvisor.cshtml")]
[assembly: RazorCompiledItem(typeof(ZenviVia.Pages.Pages_Explore), "mvc.1.0.razor-page", "/src/Pages/Explore.cshtml")]
