namespace ZenviVia.Services;

/// <summary>The lifecycle statuses a reviewed account source binding may carry (stored lowercase).</summary>
public static class AccountSourceBindingStatuses
{
    public const string Active = "active";
    public const string Degraded = "degraded";
    public const string Revoked = "revoked";
    public const string Replaced = "replaced";
    public const string Closed = "closed";
    public const string Reopened = "reopened";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Active, Degraded, Revoked, Replaced, Closed, Reopened };
}
