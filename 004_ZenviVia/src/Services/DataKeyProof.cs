using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>
/// The result of one authenticated proof of a data key: the tiered decision,
/// how many of the data folder's encrypted files authenticated, and how many
/// plaintext <c>.json</c> files were seen.
///
/// <para>
/// This is the value <see cref="DataKeyProofReader.Prove"/> returns. A saver may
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
    /// Authorizing outcomes are <see cref="DataKeyProofOutcome.None"/> (nothing
    /// encrypted at this folder — that is what a first-run / plaintext folder NEEDS a
    /// save to STOP being, so refusing it would strand the folder) and
    /// <see cref="DataKeyProofOutcome.Passed"/> (a file authenticated).
    /// </para>
    ///
    /// Refusing outcomes are everything else: <see cref="DataKeyProofOutcome.Mismatch"/>,
    /// <see cref="DataKeyProofOutcome.Inconclusive"/>, and
    /// <see cref="DataKeyProofOutcome.MidMigration"/>.
    /// </summary>
    public bool AuthorizesWrite => Outcome is DataKeyProofOutcome.None or DataKeyProofOutcome.Passed;
}

/// <summary>
/// One data file for <see cref="DataKeyProofReader.Prove"/>, as the reader sees it.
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
/// the reader sizes the file off an opened <see cref="Open"/> stream.
/// </param>
public readonly record struct DataKeyProofEntry(
    string RelativePath,
    Func<Stream> Open,
    long? DeclaredLength = null);

/// <summary>
/// The size bounds <see cref="DataKeyProofReader.Prove"/> holds a data folder to.
/// Crossing any one yields <see cref="DataKeyProofOutcome.Inconclusive"/>.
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
    /// <summary>
    /// <b>None</b> — nothing in the folder was encrypted: only plaintext files, or
    /// nothing at all, as on a first run.
    /// </summary>
    None = 0,

    /// <summary>A secret authenticated at least one encrypted file. The key is proven.</summary>
    Passed,

    /// <summary>
    /// The folder holds an encrypted file and NO candidate authenticated it.
    /// </summary>
    Mismatch,

    /// <summary>
    /// No authenticated proof was found, but the folder also cannot confirm one was
    /// impossible — for instance because reading it crossed one of the
    /// <see cref="DataKeyProofLimits"/> bounds. An inconclusive proof releases nothing.
    /// </summary>
    Inconclusive,

    /// <summary>
    /// The folder holds a v3 <i>header</i> this loader's store cannot complete — the
    /// saver never proved the secret — alongside other content, the shape an
    /// interrupted migration leaves. Releases nothing.
    /// </summary>
    MidMigration,
}
