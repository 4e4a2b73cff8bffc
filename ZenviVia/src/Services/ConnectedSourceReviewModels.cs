namespace ZenviVia.Services;

/// <summary>
/// One reviewed account from a Connected authorization: the binding to save, the match request
/// it was reviewed against, the binding it replaces (if any) and whether the user confirmed the
/// destination explicitly.
/// </summary>
public sealed record ReviewedConnectedAccountSourceBinding(
    AccountSourceBindingInfo Binding,
    AccountSourceMatchRequest MatchRequest,
    string? ReplacedBindingId,
    bool ExplicitlyConfirmed);

/// <summary>
/// How a reviewed Connected batch was observed: the first authorization of a connection, or an
/// update of an existing one (the only way to reactivate a non-active binding).
/// </summary>
public static class ConnectedSourceObservationKinds
{
    public const string InitialAuthorization = "initial-authorization";
    public const string UpdateAuthorization = "update-authorization";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { InitialAuthorization, UpdateAuthorization };
}
