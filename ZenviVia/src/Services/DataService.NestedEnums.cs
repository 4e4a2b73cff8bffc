/*
 * Declares the nested enums, string-constant groups and one generic delegate type of the partial
 * DataService class; each enum member has an explicit number, so reordering members does not
 * change their stored or compared values.
 */
using System;
namespace ZenviVia.Services;

public partial class DataService
{
    private enum AsItIsMark
    {
        None = 0,
        Filling = 1,
        Stray = 2,
        CannotTell = 3,
    }

    private static class ConnectedDispositionKinds
    {
        public const string Add = "add";
        public const string Refresh = "refresh";
        public const string Migrate = "migrate";
    }

    /// <summary>
    /// The argument is a ReadOnlySpan, so an implementation can read the bytes but cannot keep the
    /// span in a field or capture it in a lambda.
    /// </summary>
    internal delegate T DekAccessor<T>(ReadOnlySpan<byte> dek);

    /// <summary>
    /// Off is zero, so a default or uninitialized EncMode value reads as Off.
    /// </summary>
    public enum EncMode
    {
        Off = 0,
        Os = 1,
        Passphrase = 2,
        Error = 3,
    }

    private enum FileProbe
    {
        Healthy = 0,
        Enveloped = 1,
        Unreadable = 2,
        Failing = 3,
    }

    private static class ImportReviewLedgerEvidenceStates
    {
        public const string None = "none";
        public const string All = "all";
        public const string Inconsistent = "inconsistent";
    }

    public enum K401QuarterSaveOutcome
    {
        Added = 0,
        Replaced = 1,
    }

    internal enum KeyringAdoption
    {
        Adopted = 0,
        NotAdopted = 1,
        MarkerNotRestored = 2,
    }

    private enum SavingsPaceCap
    {
        NotEngaged = 0,
        NotBinding = 1,
        Limited = 2,
        GrowthDropped = 3,
    }

    private enum StoreProbe
    {
        Absent = 0,
        Plain = 1,
        Sealed = 2,
        Unreadable = 3,
    }

    private enum UnreadableReceiptPackageState
    {
        Absent = 0,
        Damaged = 1,
        Unavailable = 2,
        Readable = 3,
    }
}
