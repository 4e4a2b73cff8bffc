/*
 * Wraps the underlying failure when the set-aside folder can't be created.
 */
namespace ZenviVia.Services;

public sealed class SetAsideDestinationUnavailableException : IOException
{
    public SetAsideDestinationUnavailableException(Exception inner) : base("The folder for the set-aside files can't be created.", inner)
    {
    }
}
