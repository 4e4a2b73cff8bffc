/*
 * Declares nested types of the partial class: a delegate over a read-only byte span, and two
 * enums.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    internal delegate T DekAccessor<T>(ReadOnlySpan<byte> dek);

    public enum EncMode
    {
        Off,
        Os,
        Passphrase,
        Error
    }

    public enum K401QuarterSaveOutcome
    {
        Added,
        Replaced
    }
}
