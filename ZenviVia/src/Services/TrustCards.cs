namespace ZenviVia.Services;

/// <summary>One card of the operational trust review: what it checks, how it stands, the evidence and the way to act.</summary>
public sealed record OperationalTrustCard(
    string Key,
    string Label,
    string Status,
    string Detail,
    string Evidence,
    string Href,
    string ActionLabel,
    string Tone);

/// <summary>One card of the trust posture: a data-protection fact, how it stands and where to change it.</summary>
public sealed record TrustPostureCard(
    string Key,
    string Title,
    string Status,
    string Detail,
    string Href,
    string ActionLabel,
    string Tone,
    string Scope);

/// <summary>A posture card that needs the user, lifted to the top of the Trust Center.</summary>
public sealed record TrustAttentionItem(
    string Key,
    string Title,
    string Detail,
    string Href,
    string ActionLabel,
    string Tone);
