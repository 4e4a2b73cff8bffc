using System.IO;

namespace ZenviVia.Services;

/// <summary>Thrown when a record can't leave the phone (set aside or removed) because something still depends on it;
/// the message says what.</summary>
public sealed class PhoneExitRefusedException(string message) : InvalidOperationException(message);

/// <summary>Thrown before a possibly sealed file is opened when it is larger than can be opened safely.</summary>
public sealed class SealedClutterOpeningLimitException : IOException
{
    public SealedClutterOpeningLimitException(string relativePath, long length, long limit)
        : base($"{relativePath} is {length:N0} bytes, over the {limit:N0}-byte limit for opening a possibly sealed file.")
    {
        RelativePath = relativePath;
        Length = length;
        Limit = limit;
    }

    public string RelativePath { get; }
    public long Length { get; }
    public long Limit { get; }
}

/// <summary>An import-review commit receipt that can't be read, named by its package id so recovery can find it.</summary>
public sealed class ImportReviewCommitReceiptUnreadable : IOException
{
    private ImportReviewCommitReceiptUnreadable(string packageId, Exception inner)
        : base($"The import review receipt {packageId} can't be read.", inner)
    {
        PackageId = packageId;
    }

    public string PackageId { get; }

    public static ImportReviewCommitReceiptUnreadable Create(string packageId, Exception inner) => new(packageId, inner);

    /// <summary>The package id when the failure (or one it wraps) is an unreadable receipt; else null.</summary>
    public static string? PackageIdOf(Exception? failure)
    {
        for (var e = failure; e != null; e = e.InnerException)
            if (e is ImportReviewCommitReceiptUnreadable unreadable) return unreadable.PackageId;
        return null;
    }
}
