/*
 * IOException subtype that passes a caller's message and optional inner exception straight to its
 * base.
 */
namespace ZenviVia.Services;

public sealed class MigrationSetAsideBackupTopologyException : IOException
{
    public MigrationSetAsideBackupTopologyException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
