using System.Linq;
using Microsoft.Extensions.Primitives;
using ZenviVia.Services;

namespace ZenviVia.Services;

// Gates the business pages (/Business, /BusinessTaxReady, /Invoices) and the business
// API (/api/business: the report export) on the license's business tier. Other routes pass
// through untouched.
// Unknown gets one bounded recheck before this decides anything.
public sealed class BusinessTierGateMiddleware {
    private const string CorrectionExitItem = "BrimeMex.BusinessTierGate.CorrectionExitOnly";
    public const  string SetAsideCorrectionHandler = "SetAsideCorrection";
    public const string CorrectionFinishedMessage =
        "Your saved business correction is finished, so it no longer stops changes from saving.";
    public static readonly string[] BusinessRoutes = ["/Business", "/BusinessTaxReady", "/Invoices", "/api/business"];
    public const string UpgradePath = "/License?from=business#upgrade";
    // License page section for a business tier that could not be confirmed yet.
    public const string UnconfirmedPath = "/License?from=business#business-check";
    public static readonly TimeSpan UnknownRecheckWait = TimeSpan.FromSeconds(3);
    private readonly RequestDelegate _next;
    public BusinessTierGateMiddleware(RequestDelegate next) => _next = next;

    /// <summary>
    /// StartsWithSegments matches whole segments only, so "/Business" covers "/Business/x" but not
    /// "/BusinessTaxReady", which needs its own entry.
    /// </summary>
    public static bool IsBusinessRoute(PathString path)
        => BusinessRoutes.Any(route => path.StartsWithSegments(route, StringComparison.OrdinalIgnoreCase));

    // The way out of a pending correction on /Business: a plain GET/HEAD of the
    // page with no handler, or a POST to the SetAsideCorrection handler.
    public static bool IsCorrectionExit(HttpRequest request) {
        // Trimming lets "/Business/" count as the page itself, while deeper paths under /Business
        // never qualify as the exit.
        if (!string.Equals(request.Path.Value?.TrimEnd('/'), "/Business", StringComparison.OrdinalIgnoreCase)) return false;
        // A handler can arrive as a route value or as a query value, so both are read and checked.
        string? route = request.RouteValues.TryGetValue("handler", out object? route0) ? Convert.ToString(route0) : null;
        StringValues query = request.Query.TryGetValue("handler", out StringValues qh) ? qh : default;

        if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method))
            return string.IsNullOrEmpty(route) && query.Count == 0;
        if (!HttpMethods.IsPost(request.Method)) return false;
        // Explicit map above, not a wider SetAside* rule: every other handler,
        // including a typo such as SetAsideCorrectionSurprise, stays blocked.
        if (!string.IsNullOrEmpty(route) && !string.Equals(route, SetAsideCorrectionHandler, StringComparison.OrdinalIgnoreCase))
            return false;
        // A POST needs exactly one query handler value equal to SetAsideCorrection. A matching
        // route value with no query handler is still refused.
        return query.Count == 1 && string.Equals(query[0], SetAsideCorrectionHandler, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null unless this request took the correction-exit branch in InvokeAsync.
    /// </summary>
    public static string? CorrectionExitDestination(HttpContext? context) =>
        context is not null && context.Items.TryGetValue(CorrectionExitItem, out object? v)
            ? v as string
            : null;

    // A read error counts as no pending correction.
    private static bool CorrectionPending(DataService data) {
        try {
            return data.DataFileExists("business-record-change.pending.json");
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            return false;
        }
    }

    public async Task InvokeAsync(HttpContext context, IBusinessEntitlement entitlement, DataService data) {
        if (!IsBusinessRoute(context.Request.Path)) {
            await _next(context);
            return;
        }

        BusinessAccess access = entitlement.BusinessAccess;
        // Bound only this request's wait: on timeout the current Unknown remains.
        if (access == BusinessAccess.Unknown) {
            // The recheck runs with CancellationToken.None, so it can finish after this request
            // stops waiting. WhenAny does not throw when the delay is cancelled by an aborted
            // request.
            await Task.WhenAny(
                entitlement.RecheckIfUnknownAsync(CancellationToken.None),
                Task.Delay(UnknownRecheckWait, context.RequestAborted));
            access = entitlement.BusinessAccess;
        }
        // Included: nothing to gate.
        if (access == BusinessAccess.Included) {
            await _next(context);
            return;
        }

        bool notIncluded = access == BusinessAccess.NotIncluded;
        // Unknown that is still unresolved, or any other non-Included value, leads to the
        // unconfirmed page rather than the upgrade page.
        string redirect = notIncluded ? UpgradePath : UnconfirmedPath;

        // Owner escape from a pending correction: let the exit request through
        // and remember where the page should send the owner afterwards.
        if (IsCorrectionExit(context.Request) && CorrectionPending(data)) {
            context.Items[CorrectionExitItem] = redirect;
            await _next(context);
            return;
        }

        // Reads are redirected to the license page. Any other method gets a 403 with text, so an
        // edit is refused without being replayed as a redirect.
        if (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method)) {
            context.Response.Redirect(redirect);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsync(
            notIncluded
                ? "Business is part of Personal + Business. Add it from License, then try again."
                : "We couldn't confirm yet that your license includes Business, so nothing was changed. Connect to the internet, open License, then try again.");
    }
}
