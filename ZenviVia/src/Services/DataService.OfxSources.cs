/*
 * Pairs an OFX binding id with an account and institution key; registry failures surface as an
 * IOException subtype carrying only a message.
 */
namespace ZenviVia.Services;

public sealed record OfxSourceBindingInfo(string BindingId, int AccountId, string InstitutionKey);

public sealed class OfxSourceBindingRegistryException : IOException
{
    public OfxSourceBindingRegistryException(string message) : base(message) { }
}
