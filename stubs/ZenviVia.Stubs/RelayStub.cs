// Stands in for the mobile sync relay RelayClient calls (an HTTPS origin; serve it from the HTTPS
// port). Routes under /api/sync/v1/household/{hh}/, keyed as the routes say, held in memory:
//   desktop (licence bearer): PUT snapshot, PUT head, PUT device/{id}/wrap, POST device/{id}/register
//     (mints the device token), POST device/{id}/activate, POST device/{id}/revoke,
//     GET pairing/{pid}/reveal (404 until the phone put one), PUT pairing/{pid}/opening;
//   phone (device bearer): GET snapshot/latest, GET head, GET device/{id}/wrap,
//     PUT pairing/{pid}/reveal, GET pairing/{pid}/opening.
// Every call needs a bearer; bodies are stored as sent and returned as stored.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ZenviVia.Stubs;

public static class RelayStub
{
    public static void Map(WebApplication app)
    {
        var store = new ConcurrentDictionary<string, JsonObject>();
        var routes = app.MapGroup("/api/sync/v1/household/{hh}").AddEndpointFilter(async (context, next) =>
        {
            string auth = context.HttpContext.Request.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ", StringComparison.Ordinal) && auth.Length > 7
                ? await next(context)
                : Results.Json(new { error = "missing_bearer" }, statusCode: StatusCodes.Status401Unauthorized);
        });

        IResult Put(string key, JsonObject body) { store[key] = body; return Results.NoContent(); }
        IResult Get(string key) => store.TryGetValue(key, out var body) ? Results.Json(body) : Results.NotFound();

        routes.MapPut("/snapshot", (string hh, JsonObject body) =>
        {
            body["created_at_utc"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            return Put($"{hh}/snapshot", body);
        });
        routes.MapGet("/snapshot/latest", (string hh) => Get($"{hh}/snapshot"));
        routes.MapPut("/head", (string hh, JsonObject body) => Put($"{hh}/head", body));
        routes.MapGet("/head", (string hh) => Get($"{hh}/head"));
        routes.MapPut("/device/{id}/wrap", (string hh, string id, JsonObject body) => Put($"{hh}/device/{id}/wrap", body));
        routes.MapGet("/device/{id}/wrap", (string hh, string id) =>
        {
            if (!store.TryGetValue($"{hh}/device/{id}/wrap", out var wrap)) return Results.NotFound();
            var read = (JsonObject)wrap.DeepClone();
            read.Remove("device_token_hash");
            return Results.Json(read);
        });
        routes.MapPost("/device/{id}/register", (string hh, string id, JsonObject body) =>
        {
            if ((string?)body["device_id"] != id) return Results.BadRequest(new { error = "device_id_mismatch" });
            var registration = new JsonObject
            {
                ["household_id"] = hh,
                ["device_id"] = id,
                ["device_token"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            };
            store[$"{hh}/device/{id}/registration"] = registration;
            return Results.Json(registration);
        });
        routes.MapPost("/device/{id}/activate", (string hh, string id, JsonObject body) =>
            store.ContainsKey($"{hh}/device/{id}/registration") && (string?)body["device_id"] == id
                ? Put($"{hh}/device/{id}/activation", body)
                : Results.NotFound());
        routes.MapPost("/device/{id}/revoke", (string hh, string id, JsonObject body) =>
        {
            store.TryRemove($"{hh}/device/{id}/wrap", out _);
            store.TryRemove($"{hh}/device/{id}/activation", out _);
            return Put($"{hh}/device/{id}/revocation", body);
        });
        routes.MapPut("/pairing/{pid}/reveal", (string hh, string pid, JsonObject body) => Put($"{hh}/pairing/{pid}/reveal", body));
        routes.MapGet("/pairing/{pid}/reveal", (string hh, string pid) => Get($"{hh}/pairing/{pid}/reveal"));
        routes.MapPut("/pairing/{pid}/opening", (string hh, string pid, JsonObject body) => Put($"{hh}/pairing/{pid}/opening", body));
        routes.MapGet("/pairing/{pid}/opening", (string hh, string pid) => Get($"{hh}/pairing/{pid}/opening"));
    }
}
