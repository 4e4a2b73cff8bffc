using System.Globalization;
using System.IO;
using System.Text;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The file-system boundary beneath <see cref="ReceiptCheckService"/>.
/// </summary>
public interface IReceiptCheckFileSystem
{
    bool DirectoryExists(string path);

    /// <summary>
    /// Recursive. Yields the path of each file and nothing else — never a directory entry.
    /// </summary>
    IEnumerable<string> EnumerateFiles(string rootFolder);

    long GetFileLength(string path);

    /// <summary>
    /// The first line of the file, decoded as UTF-8 with a leading BOM tolerated, reading at most
    /// <paramref name="maxBytes"/>.
    /// </summary>
    string? ReadFirstLine(string path, int maxBytes);
}

/// <summary>
/// Real reads. <see cref="EnumerateFiles"/> disables the skip options of the enumeration, so an entry it
/// cannot open throws instead of vanishing.
/// </summary>
public sealed class ReceiptCheckFileSystem : IReceiptCheckFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IEnumerable<string> EnumerateFiles(string rootFolder) => Directory.EnumerateFiles(
        rootFolder, "*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.None,
        });

    public long GetFileLength(string path) => new FileInfo(path).Length;

    public string? ReadFirstLine(string path, int maxBytes)
    {
        if (maxBytes <= 0) return null;
        // A one-byte buffer with byte-at-a-time reads stops exactly at the first newline or at
        // maxBytes. The share flags let the read go ahead while another program holds the file
        // open for writing or deletion.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 1, options: FileOptions.SequentialScan);
        var bytes = new List<byte>(Math.Min(maxBytes, 256));
        // The cap bounds how much is read even when the file has no newline. A cap that cuts
        // through a multi-byte character leaves it to the decoder's replacement handling.
        while (bytes.Count < maxBytes)
        {
            int b = stream.ReadByte();
            if (b is < 0 or '\n') break;
            bytes.Add((byte)b);
        }
        // An empty file, or one that starts with a newline, gives null rather than an empty
        // string.
        if (bytes.Count == 0) return null;
        // A CRLF line ends at the '\n', so the trailing '\r' is removed here.
        return DataService.StripBom(Encoding.UTF8.GetString(bytes.ToArray())).TrimEnd('\r');
    }
}

/// <summary>
/// The receipts we <em>predict</em> should exist, checked against the receipts that actually do.
///
/// <para>
/// From the expenses of a period, list the receipts that should be in the configured receipts folder and
/// see which ones are there, which are declared missing by a placeholder file, and which are absent.
/// </para>
///
/// <para>
/// Writes nothing and changes nothing. It reads the folder, compares it to the expenses, and reports; the
/// answer is not stored.
/// </para>
/// </summary>
public sealed class ReceiptCheckService
{
    // The placeholder convention: an expense whose receipt has not arrived yet gets a
    // YYYY-MM-DD-missing.<ext> file where its receipt will go. For these extensions the first line of the
    // file is read and shown as a note.
    private static readonly HashSet<string> PlaceholderNoteExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".yml",
    };

    // Well past an ordinary receipts folder: a guard against huge directories, not a limit on filing practice.
    public const int MaxFilesToScan = 20000;
    // Placeholder files larger than this get no note.
    public const int MaxPlaceholderNoteBytes = 4096;

    readonly DataService _data;
    readonly IReceiptCheckFileSystem _fileSystem;

    public ReceiptCheckService(DataService data, IReceiptCheckFileSystem fileSystem)
    {
        _data = data;
        _fileSystem = fileSystem;
    }

    public ReceiptCheckResult Check(BusinessReportPeriod period)
    {
        var settings = _data.LoadReceiptCheckSettings();
        if (string.IsNullOrWhiteSpace(settings.ReceiptsFolder))
            return ReceiptCheckResult.ForStatus(ReceiptCheckStatus.NotConfigured, "");

        var folder = settings.ReceiptsFolder;
        bool scanTruncated;
        List<ReceiptCheckDocument> documents;
        try
        {
            // The existence check sits inside the try because a malformed path can throw here too,
            // and that should come back as NotReadable rather than escape.
            if (!_fileSystem.DirectoryExists(folder))
                return ReceiptCheckResult.ForStatus(ReceiptCheckStatus.FolderMissing, folder);
            documents = new List<ReceiptCheckDocument>(Math.Min(MaxFilesToScan, 256));
            using var enumerator = _fileSystem.EnumerateFiles(folder).GetEnumerator();
            // The count check comes before MoveNext, so a full list never advances the enumerator
            // past the cap. The extra MoveNext below then tells an exactly-full folder apart from
            // a truncated one. For example, exactly 20000 files gives false, and 20001 gives true.
            while (documents.Count < MaxFilesToScan && enumerator.MoveNext())
                documents.Add(BuildDocument(folder, enumerator.Current));
            scanTruncated = documents.Count == MaxFilesToScan && enumerator.MoveNext();
        }
        catch (Exception ex) when (IsReadableFolderFailure(ex))
        {
            return ReceiptCheckResult.ForStatus(ReceiptCheckStatus.Unreadable, folder);
        }

        // Expenses are loaded only after the folder reads successfully, so a missing or unreadable
        // folder never touches the database.
        var (expenses, categoryNames) = LoadExpenses(period);

        var result = Match(expenses, documents, categoryNames, settings.ExemptCategoryIds,
            scanTruncated: scanTruncated);
        result.FolderPath = folder;
        // Notes are read after matching, so only placeholders that were actually matched to an
        // expense cause a file read.
        LoadPlaceholderNotes(result);
        return result;
    }

    /// <summary>
    /// Pure over already-loaded data so the rules are testable without a database or a disk. <c>documents</c>
    /// are every file under the folder; <c>documents[i].ImmediateParentName</c> is what the folder is named,
    /// which is the only place a receipt says which category it belongs to.
    /// </summary>
    public static ReceiptCheckResult Match(
        IReadOnlyList<ReceiptCheckExpense> expenses,
        IReadOnlyList<ReceiptCheckDocument> documents,
        IReadOnlyDictionary<int, string> categoryNames,
        IReadOnlySet<int> exemptCategoryIds,
        bool scanTruncated = false)
    {
        ArgumentNullException.ThrowIfNull(expenses);
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(categoryNames);
        ArgumentNullException.ThrowIfNull(exemptCategoryIds);

        // Stable order for a stable page, and chronological, which is how a person reads their own folder.
        var ordered = expenses.OrderBy(e => e.Date).ThenBy(e => e.TransactionId).ToList();
        // Keys are date-only, which matches the midnight DateTime returned by TryParseDatePrefix.
        // Without .Date, an expense carrying a time of day would never match.
        var byDay = ordered.GroupBy(e => e.Date.Date).ToDictionary(g => g.Key, g => g.ToList());

        // Two categories can share a name. A folder name maps to a category only when the name is unique
        // to one id, so the folder never picks the wrong one.
        var idsByName = categoryNames
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                Name = group.Key,
                Ids = group.Select(pair => pair.Key).Distinct().ToArray(),
            })
            .Where(group => group.Ids.Length == 1)
            .ToDictionary(group => group.Name, group => group.Ids[0], StringComparer.OrdinalIgnoreCase);

        // Per expense, the receipts placed for it and the `-missing` placeholders placed for it. Files
        // without a date prefix are undated; dated files with no expense on that day are ignored; dated
        // files that match several expenses of one day without a category folder need a category.
        var hasFolder = new Dictionary<int, List<ReceiptCheckDocument>>();
        var hasDeclaredMissing = new Dictionary<int, List<ReceiptCheckDocument>>();
        var undated = new List<ReceiptCheckDocument>();
        var needsCategory = new List<ReceiptCheckDocument>();
        // The ordinal tie-break after the case-insensitive sort gives a fixed order even for paths
        // that differ only in case. Because of it, placed[0] below picks the same file on every
        // run.
        foreach (var doc in documents.OrderBy(d => d.RelativePath, StringComparer.OrdinalIgnoreCase)
                                     .ThenBy(d => d.RelativePath, StringComparer.Ordinal))
        {
            if (!TryParseDatePrefix(doc.FileName, out var date)) { undated.Add(doc); continue; }
            // A dated file with no expense on that day is dropped: it is neither undated nor
            // needing a category, and it appears in no list.
            if (!byDay.TryGetValue(date, out var sameDay) || sameDay.Count == 0) continue;

            List<ReceiptCheckExpense> matchPool;
            // A recognised category folder narrows the pool even when only one expense falls on
            // that day, so a receipt filed under another category covers nothing.
            if (!string.IsNullOrEmpty(doc.ImmediateParentName)
                && idsByName.TryGetValue(doc.ImmediateParentName, out var folderCategory))
                matchPool = sameDay.Where(e => e.IsInCategory(folderCategory)).ToList();
            else if (sameDay.Count == 1)
                matchPool = sameDay;
            else
            {
                // Right date, two or more expenses, and the file does not say which one it belongs to: the
                // folder's own name is the only thing that can disambiguate, and here it could not.
                needsCategory.Add(doc);
                continue;
            }
            var placementMap = IsDeclaredMissingPlaceholder(doc.FileName)
                ? hasDeclaredMissing : hasFolder;
            foreach (var expense in matchPool)
            {
                // Exempt expenses collect no placements, so the loop below reports them only as
                // exempt.
                if (expense.IsExempt(exemptCategoryIds)) continue;
                if (!placementMap.TryGetValue(expense.TransactionId, out var placedDocuments))
                {
                    placedDocuments = [];
                    placementMap[expense.TransactionId] = placedDocuments;
                }
                placedDocuments.Add(doc);
            }
        }

        var covered = new List<ReceiptCheckMatch>();
        var declaredMissing = new List<ReceiptCheckMatch>();
        var missing = new List<ReceiptCheckExpense>();
        var exempt = new List<ReceiptCheckExpense>();

        foreach (var expense in ordered)
        {
            if (expense.IsExempt(exemptCategoryIds)) { exempt.Add(expense); continue; }
            // A real receipt outranks a -missing placeholder for the same expense, so dropping a
            // receipt next to an old placeholder moves the expense to covered.
            if (hasFolder.TryGetValue(expense.TransactionId, out var placed) && placed.Count > 0)
                covered.Add(new ReceiptCheckMatch(expense, placed[0]));
            else if (hasDeclaredMissing.TryGetValue(expense.TransactionId, out var declared) && declared.Count > 0)
                declaredMissing.Add(new ReceiptCheckMatch(expense, declared[0]));
            else
                missing.Add(expense);
        }

        return new ReceiptCheckResult
        {
            Status = ReceiptCheckStatus.Ready,
            ExpenseCount = ordered.Count,
            NonExemptExpenseCount = ordered.Count - exempt.Count,
            ScannedFileCount = documents.Count,
            ScanTruncated = scanTruncated,
            Covered = covered,
            DeclaredMissing = declaredMissing,
            Missing = missing,
            Exempt = exempt,
            UndatedFiles = undated,
            NeedsCategoryFiles = needsCategory,
        };
    }

    /// <summary>
    /// A receipt's file name starts with the date it was paid, as <c>yyyy-MM-dd</c>. A file name that does
    /// not start with one is reported as undated.
    /// </summary>
    public static bool TryParseDatePrefix(string? fileName, out DateTime date)
    {
        date = default;
        // Fewer than ten characters cannot hold yyyy-MM-dd. An impossible date, such as
        // 2023-02-30, fails the exact parse and is treated as undated.
        if (string.IsNullOrEmpty(fileName) || fileName.Length < 10) return false;
        if (!DateOnly.TryParseExact(fileName.AsSpan(0, 10), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) return false;
        date = day.ToDateTime(TimeOnly.MinValue);
        return true;
    }

    /// <summary>
    /// The suffix is matched case-insensitively, so <c>-MISSING.txt</c> is a placeholder too.
    /// </summary>
    public static bool IsDeclaredMissingPlaceholder(string? fileName)
    {
        if (!TryParseDatePrefix(fileName, out _)) return false;
        // There must be something after the date and an extension. "2024-01-05-missing" with no
        // extension is not a placeholder, and so counts as a receipt.
        if (fileName!.Length <= 10
            || !Path.HasExtension(fileName)) return false;
        return fileName.AsSpan(10).StartsWith("-missing", StringComparison.OrdinalIgnoreCase);
    }

    (IReadOnlyList<ReceiptCheckExpense> Expenses, IReadOnlyDictionary<int, string> CategoryNames)
        LoadExpenses(BusinessReportPeriod period) =>
        _data.LoadReceiptCheckExpenses(period);

    void LoadPlaceholderNotes(ReceiptCheckResult result)
    {
        // One placeholder file can stand for several expenses of the same day. Grouping by path
        // reads it once and gives every match the same note or the same failure flag.
        foreach (var group in result.DeclaredMissing.GroupBy(
            match => match.Document.FullPath, StringComparer.OrdinalIgnoreCase))
        {
            var match = group.First();
            var extension = Path.GetExtension(match.Document.FileName);
            if (!PlaceholderNoteExtensions.Contains(extension)) continue;
            try
            {
                var length = _fileSystem.GetFileLength(match.Document.FullPath);
                // Oversized files are skipped before any read, and those matches keep no note and
                // no failure flag.
                if (length is < 0 or > MaxPlaceholderNoteBytes) continue;
                var note = _fileSystem.ReadFirstLine(match.Document.FullPath, MaxPlaceholderNoteBytes);
                foreach (var declared in group) declared.Note = string.IsNullOrWhiteSpace(note)
                    ? null : note.Trim();
            }
            catch (Exception failure) when (IsPlaceholderReadFailure(failure))
            {
                foreach (var declared in group) declared.NoteReadFailed = true;
            }
        }
    }

    static ReceiptCheckDocument BuildDocument(string rootFolder, string fullPath)
    {
        var relativePath = Path.GetRelativePath(rootFolder, fullPath);
        var directory = Path.GetDirectoryName(relativePath);
        // A file directly in the root has no parent name, and so never selects a category.
        var immediateParentName = string.IsNullOrEmpty(directory) || directory == "."
            ? "" : Path.GetFileName(directory);
        return new ReceiptCheckDocument(fullPath, relativePath, Path.GetFileName(fullPath), immediateParentName);
    }

    // Failures of reading the folder come back as a status rather than an exception. ArgumentException
    // and NotSupportedException are included because a malformed folder path makes the enumeration throw.
    static bool IsReadableFolderFailure(Exception ex) =>
        ex is UnauthorizedAccessException or IOException or System.Security.SecurityException
            or ArgumentException or NotSupportedException;

    static bool IsPlaceholderReadFailure(Exception ex) =>
        IsReadableFolderFailure(ex) || ex is System.Text.DecoderFallbackException;
}
