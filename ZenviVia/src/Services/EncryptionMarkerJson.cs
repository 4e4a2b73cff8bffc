using System.IO;

namespace ZenviVia.Services;

/// <summary>Reads the raw bytes of the encryption marker (data-encryption.json) without trusting its size.</summary>
public static class EncryptionMarkerJson
{
    /// <summary>A marker is a few hundred bytes of JSON; anything larger is not one.</summary>
    public const int MaxBytes = 1024 * 1024;

    /// <summary>False when the file is larger than MaxBytes, so no oversized file is read whole. A missing file
    /// throws as File.OpenRead does.</summary>
    public static bool TryReadBounded(string path, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxBytes) return false;
        var buffer = new MemoryStream((int)stream.Length);
        stream.CopyTo(buffer);
        // The file may grow between the length check and the read.
        if (buffer.Length > MaxBytes) return false;
        bytes = buffer.ToArray();
        return true;
    }
}
