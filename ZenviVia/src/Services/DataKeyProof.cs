using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>
/// The result of one authenticated proof of a data key: the tiered decision,
/// how many of the data folder's encrypted files authenticated, and how many
/// plaintext <c>.json</c> files were seen.
///
/// <para>
/// This is the value <see cref="DataKeyProver"/> returns. A saver may
/// rotate only on an outcome <see cref="AuthorizesWrite"/> admits — an inconclusive
/// proof or a foreign-key-shaped file is not permission to overwrite.
/// </para>
/// </summary>
/// <param name="Outcome">The tiered decision.</param>
/// <param name="EncryptedFilesOpened">
/// Encrypted <c>.json</c> files opened under the proven key. Do not read this as
/// "files seen": it is files PROVEN under this key. The count of plaintext files
/// encountered is <see cref="PlaintextFilesSeen"/>, a separate, non-authorizing fact.
/// </param>
/// <param name="PlaintextFilesSeen">
/// How many plaintext <c>.json</c> files were encountered. Observational only, and
/// deliberately NOT authorization: see <see cref="AuthorizesWrite"/>. Opening
/// plaintext is not permission to overwrite it.
/// </param>
/// <param name="Detail">Optional free-text detail about the outcome.</param>
public readonly record struct DataKeyProof(
    DataKeyProofOutcome Outcome,
    int EncryptedFilesOpened,
    int PlaintextFilesSeen,
    string? Detail = null)
{
    /// <summary>
    /// <b>The authorization predicate</b> — the ONLY thing the save gate may consult.
    ///
    /// <para>
    /// Authorizing outcomes are <see cref="DataKeyProofOutcome.FolderHasNoData"/> (no data
    /// at this folder yet — that is what a first-run folder NEEDS a save to STOP being, so
    /// refusing it would strand the folder) and <see cref="DataKeyProofOutcome.Proven"/>
    /// (the encrypted files authenticated).
    /// </para>
    ///
    /// Refusing outcomes are everything else.
    /// </summary>
    public bool AuthorizesWrite => Outcome is DataKeyProofOutcome.FolderHasNoData or DataKeyProofOutcome.Proven;
}

/// <summary>
/// One data file for <see cref="DataKeyProver.ProveEverySealed"/>, as the prover sees it.
/// </summary>
/// <param name="RelativePath">
/// The file's name relative to the data folder, in its stored casing.
/// </param>
/// <param name="Open">
/// Opens a fresh stream over the file from byte 0.
/// </param>
/// <param name="DeclaredLength">
/// A size the caller has ALREADY established, for example from a folder inventory
/// taken before the first write. <b>Null</b> means the caller has no snapshot, and
/// the prover sizes the file off an opened <see cref="Open"/> stream.
/// </param>
public readonly record struct DataKeyProofEntry(
    string RelativePath,
    Func<Stream> Open,
    long? DeclaredLength = null);

/// <summary>
/// The size bounds <see cref="DataKeyProver"/> holds a data folder to.
/// Crossing any one yields <see cref="DataKeyProofOutcome.TooLarge"/>.
/// </summary>
/// <param name="MaxFileBytes">
/// The cap on any one file's size. A single encrypted save is a few KB, so this is
/// generous; it exists to bound the work, never to reject real data.
/// </param>
/// <param name="MaxTotalBytes">
/// The cap on the folder's combined size.
/// </param>
/// <param name="MaxFiles">
/// The cap on how many files are examined.
/// </param>
public sealed record DataKeyProofLimits(long MaxFileBytes, long MaxTotalBytes, int MaxFiles)
{
    /// <summary>
    /// <b>The live bounds</b>: 256 MiB per file, 2 GiB per folder, 20,000 files.
    /// </summary>
    public static DataKeyProofLimits Default { get; } = new(
        MaxFileBytes: 256L * 1024 * 1024,
        MaxTotalBytes: 2L * 1024 * 1024 * 1024,
        MaxFiles: 20_000);
}

/// <summary>
/// The outcome of proving a supplied secret against the files in the data folder.
/// </summary>
public enum DataKeyProofOutcome
{
    /// <summary>No key was loaded, so nothing could be proven.</summary>
    Unproven = 0,

    /// <summary>Every encrypted file examined opened under the key, and at least one did.</summary>
    Proven,

    /// <summary>
    /// The folder holds no data at all, so there was nothing encrypted to check the key
    /// against yet, as on a first run.
    /// </summary>
    FolderHasNoData,

    /// <summary>The same state as <see cref="FolderHasNoData"/>, as the restore pages name it.</summary>
    NoDataToProveAgainst = FolderHasNoData,

    /// <summary>The folder holds data but no encrypted file to check the key against.</summary>
    NothingEncrypted,

    /// <summary>An encrypted file didn't open under the key.</summary>
    KeyDoesNotFit,

    /// <summary>A file couldn't be read, or a link or folder stood where a file belongs.</summary>
    Unreadable,

    /// <summary>
    /// Reading the folder crossed one of the <see cref="DataKeyProofLimits"/> bounds.
    /// </summary>
    TooLarge,

    /// <summary>A file that must be encrypted isn't (<see cref="DataKeyProof.Detail"/> names it).</summary>
    BadFile,
}
