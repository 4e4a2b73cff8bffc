using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Services;

/// <summary>
/// File writes that land whole or not at all (temp file flushed to disk, then moved over the target),
/// and reads that share the file with other writers.
/// </summary>
public static class DurableFile
{
    public static void WriteAllBytesAtomic(string path, byte[] bytes) => WriteAllBytesAtomic(path, bytes, null);

    /// <summary><paramref name="beforeReplace"/> runs once the new bytes are flushed and before they move
    /// over the target; when it throws, the existing file is kept.</summary>
    public static void WriteAllBytesAtomic(string path, byte[] bytes, Action? beforeReplace)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes, 0, bytes.Length);
                file.Flush(flushToDisk: true);
            }
            beforeReplace?.Invoke();
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    public static void WriteAllTextAtomic(string path, string text)
        => WriteAllBytesAtomic(path, new UTF8Encoding(false).GetBytes(text));

    public static byte[] ReadAllBytesShared(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        file.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>SHA-256 of the file's bytes as upper-case hex.</summary>
    public static string ComputeSha256HexShared(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(file));
    }
}
