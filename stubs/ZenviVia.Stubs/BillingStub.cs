// Stands in for the billing server BillingService calls (ApiBaseUrl): POST /checkout-session.
// It answers unpaid (402, {error:"unpaid", message}) and opens no checkout. Only a test's own call
// to the test-only route POST /_test/checkout-answer {status, url?, message?} sets another answer;
// DELETE on that route puts "unpaid" back.
namespace ZenviVia.Stubs;

public static class BillingStub
{
    public sealed record Answer(int Status, string? Url, string? Message);

    private static readonly Answer Unpaid = new(StatusCodes.Status402PaymentRequired, null,
        "Unpaid: this billing stand-in takes no payment and opens no checkout.");

    public static void Map(WebApplication app)
    {
        var answer = Unpaid;
        app.MapPost("/checkout-session", () => answer.Url is not null
            ? Results.Json(new { url = answer.Url }, statusCode: answer.Status)
            : Results.Json(new { error = "unpaid", message = answer.Message }, statusCode: answer.Status));
        app.MapPost("/_test/checkout-answer", (Answer next) => { answer = next; return Results.NoContent(); });
        app.MapDelete("/_test/checkout-answer", () => { answer = Unpaid; return Results.NoContent(); });
    }
}
