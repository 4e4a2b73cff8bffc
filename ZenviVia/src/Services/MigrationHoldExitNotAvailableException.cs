/*
 * Exception for a hold exit that no longer applies; its message says nothing was moved.
 */
namespace ZenviVia.Services;

public sealed class MigrationHoldExitNotAvailableException : InvalidOperationException
{
    public MigrationHoldExitNotAvailableException()
        : base("That option no longer applies to this data folder, so nothing was moved.")
    {
    }
}
