namespace ZenviVia.Services;

/// <summary>One turn of the Glide drawer chat as the page posts it to /api/glide/ask:
/// Role is "user" or "assistant".</summary>
public sealed record GlideChatMessage(string? Role, string? Content);
