namespace ZenviVia.Services;

// Endpoint filter that rejects callers failing the local API guard with 403.
public static class LocalApiGuardEndpointExtensions
{
    /// <summary>
    /// The guard runs before the handler. A rejected caller gets a bare 403 and the handler never
    /// runs.
    /// </summary>
    public static RouteHandlerBuilder RequireFirstPartyOrigin(this RouteHandlerBuilder builder)
        => builder.AddEndpointFilter(async (ctx, next) =>
            LocalApiGuard.IsAllowedApiCaller(ctx.HttpContext.Request)
                ? await next(ctx)
                : Results.StatusCode(StatusCodes.Status403Forbidden));

}
