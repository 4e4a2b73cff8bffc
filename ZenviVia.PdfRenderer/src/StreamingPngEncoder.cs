/*
 * Converts a native raster of four bytes per pixel into an 8-bit RGB PNG. It reads the raster row
 * by row from unmanaged memory, builds the file in memory and fails once the output would pass a
 * byte cap. EncodeBgrx writes the signature, IHDR and pHYs chunks into a BoundedPngBuffer. It then
 * streams each reordered row through a ZLibStream into IdatChunkStream, which cuts the compressed
 * bytes into IDAT chunks of up to 64 KiB. Rows are also hashed, so the result carries a SHA-256 of
 * the raw RGB pixels and one of the finished file. The IDAT stream must be completed before IEND
 * is written, or its last partial chunk would land after IEND.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZenviVia.PdfRenderer;

internal static class StreamingPngEncoder
{
    private const int BytesPerBgrxPixel = 4;
    private const int BytesPerRgbPixel = 3;
    /// <summary>
    /// 300 dots per inch divided by 0.0254 metres per inch is about 11,811.02, kept as the whole
    /// number that pHYs stores.
    /// </summary>
    private const uint PixelsPerMeterAt300Dpi = 11_811;
    /// <summary>
    /// Prefixed to the raster hash ahead of the shape and pixels; the trailing zero byte ends the
    /// label before the width bytes begin.
    /// </summary>
    private static ReadOnlySpan<byte> RasterDigestDomain => "gpm-rgb8-raster-v1\0"u8;

    private static ReadOnlySpan<byte> PngSignature =>
        [137, 80, 78, 71, 13, 10, 26, 10];

    internal static PngEncodingResult EncodeBgrx(
        nint source,
        int sourceStride,
        int width,
        int height,
        int maxEncodedBytes
    )
    {
        if (source == nint.Zero)
            throw new ArgumentException(
                "A native raster buffer is required.",
                nameof(source)
            );
        if (width < 1 || height < 1)
            throw new ArgumentOutOfRangeException(nameof(width));

        // Checked, so a width above 536,870,911 throws OverflowException instead of wrapping to a
        // wrong row size.
        var sourceRowBytes = checked(width * BytesPerBgrxPixel);
        var outputRowBytes = checked(width * BytesPerRgbPixel);
        // A stride larger than the row allows padding between rows, but a smaller one would make
        // rows overlap.
        if (sourceStride < sourceRowBytes)
            throw new ArgumentOutOfRangeException(nameof(sourceStride));

        // Every byte, including the signature, chunk headers and CRCs, passes through this buffer,
        // so the cap covers the whole file and can abort encoding midway with WorkerFailure.
        var output = new BoundedPngBuffer(maxEncodedBytes);
        output.Write(PngSignature);
        WriteHeader(output, width, height);
        WritePhysicalPixelDimensions(output);
        var sourceRow = GC.AllocateUninitializedArray<byte>(sourceRowBytes);
        // The extra leading byte is the PNG filter type, 0 (None), for every row; it is set once
        // because the loop only writes from index 1.
        var filteredRow = GC.AllocateUninitializedArray<byte>(outputRowBytes + 1);
        filteredRow[0] = 0;

        using var rasterHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        rasterHash.AppendData(RasterDigestDomain);
        // Width and height are hashed so that rasters with the same pixel bytes but different
        // shapes, such as 2×3 and 3×2, give different digests.
        Span<byte> rasterShape = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(rasterShape[..4], checked((uint)width));
        BinaryPrimitives.WriteUInt32BigEndian(rasterShape[4..], checked((uint)height));
        rasterHash.AppendData(rasterShape);

        using var idat = new IdatChunkStream(output);
        // leaveOpen lets disposing the deflater flush its final block and zlib trailer into idat
        // without completing idat; that disposal happens when this block ends, before
        // idat.Complete.
        using (var deflate = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (var row = 0; row < height; row++)
            {
                // Byte offset of the row in native memory; for example, stride 4096 at row 10
                // gives 40,960, and overflow throws rather than reading elsewhere.
                var offset = checked(row * sourceStride);
                Marshal.Copy(
                    nint.Add(source, offset),
                    sourceRow,
                    0,
                    sourceRowBytes
                );

                var destination = 1;
                for (var pixel = 0; pixel < sourceRow.Length; pixel += BytesPerBgrxPixel)
                {
                    sourceRow[pixel + 3] = 255;
                    // Source bytes per pixel are B, G, R and a fourth byte; taking them in reverse
                    // gives RGB, so 10, 20, 30, x becomes 30, 20, 10.
                    filteredRow[destination++] = sourceRow[pixel + 2];
                    filteredRow[destination++] = sourceRow[pixel + 1];
                    filteredRow[destination++] = sourceRow[pixel];
                }

                // The filter byte is left out, so the raster digest covers only the pixel values.
                rasterHash.AppendData(filteredRow.AsSpan(1));
                deflate.Write(filteredRow);
            }
        }

        // Emits the last partial IDAT; the later Dispose of idat then does nothing because
        // Complete returns early.
        idat.Complete();
        WriteChunk(output, "IEND"u8, ReadOnlySpan<byte>.Empty);

        var encoded = output.ToArray();
        var rasterDigest = rasterHash.GetHashAndReset();
        var encodedDigest = SHA256.HashData(encoded);
        return new PngEncodingResult(rasterDigest, encodedDigest, encoded);
    }

    private static void WriteHeader(BoundedPngBuffer output, int width, int height)
    {
        // IHDR data is always 13 bytes: the width and height as big-endian words, then five
        // one-byte fields.
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header[..4], checked((uint)width));
        BinaryPrimitives.WriteUInt32BigEndian(header[4..8], checked((uint)height));
        header[8] = 8; // bit depth
        header[9] = 2; // truecolor RGB
        header[10] = 0; // deflate
        header[11] = 0; // adaptive row filter method
        header[12] = 0; // no interlace
        WriteChunk(output, "IHDR"u8, header);
    }

    private static void WritePhysicalPixelDimensions(BoundedPngBuffer output)
    {
        // pHYs holds pixels per unit on the x and y axes, then a unit byte.
        Span<byte> dimensions = stackalloc byte[9];
        BinaryPrimitives.WriteUInt32BigEndian(dimensions[..4], PixelsPerMeterAt300Dpi);
        BinaryPrimitives.WriteUInt32BigEndian(dimensions[4..8], PixelsPerMeterAt300Dpi);
        dimensions[8] = 1; // meter unit
        WriteChunk(output, "pHYs"u8, dimensions);
    }

    /// <summary>
    /// Chunk layout is length, type, data, CRC. The length counts only the data, and the CRC covers
    /// the type and data but not the length.
    /// </summary>
    internal static void WriteChunk(
        BoundedPngBuffer output,
        ReadOnlySpan<byte> chunkType,
        ReadOnlySpan<byte> data
    )
    {
        if (chunkType.Length != 4)
            throw new ArgumentException(
                "A PNG chunk type is four bytes.",
                nameof(chunkType)
            );

        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(
            length,
            checked((uint)data.Length)
        );
        output.Write(length);
        output.Write(chunkType);
        output.Write(data);

        var crc = Crc32.Compute(chunkType, data);
        Span<byte> checksum = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(checksum, crc);
        output.Write(checksum);
    }

    internal sealed class BoundedPngBuffer
    {
        private readonly int _maxBytes;
        private readonly MemoryStream _stream = new();

        internal BoundedPngBuffer(int maxBytes)
        {
            if (maxBytes < 1)
                throw new ArgumentOutOfRangeException(nameof(maxBytes));
            _maxBytes = maxBytes;
        }

        internal void Write(ReadOnlySpan<byte> bytes)
        {
            // Compares against the room left, so a write ending exactly at the cap is accepted;
            // with a cap of 100 and 96 bytes written, 4 bytes pass and 5 throw, and nothing is
            // written on failure.
            if (bytes.Length > _maxBytes - _stream.Length)
                throw new WorkerFailure(
                    WorkerStatus.ResourceLimitExceeded,
                    "A rendered page exceeded the encoded-image limit."
                );
            _stream.Write(bytes);
        }

        internal byte[] ToArray() => _stream.ToArray();
    }

    /// <summary>
    /// Collects compressed bytes and turns them into IDAT chunks; all chunks but the last are
    /// exactly ChunkCapacity bytes.
    /// </summary>
    private sealed class IdatChunkStream(BoundedPngBuffer output) : Stream
    {
        private const int ChunkCapacity = 64 * 1024;
        private readonly byte[] _buffer = new byte[ChunkCapacity];
        private int _count;
        private bool _completed;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => !_completed;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() { }
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            ObjectDisposedException.ThrowIf(_completed, this);
            while (!buffer.IsEmpty)
            {
                // A buffer larger than the free space is split across chunks; for example, 150,000
                // bytes on an empty buffer give two full 65,536-byte chunks and leave 18,928 bytes
                // for Complete.
                var copied = Math.Min(buffer.Length, _buffer.Length - _count);
                buffer[..copied].CopyTo(_buffer.AsSpan(_count));
                _count += copied;
                buffer = buffer[copied..];
                if (_count == _buffer.Length) EmitChunk();
            }
        }

        /// <summary>
        /// Completing more than once is harmless, and an empty buffer emits no zero-length IDAT;
        /// after this, writes throw ObjectDisposedException.
        /// </summary>
        internal void Complete()
        {
            if (_completed) return;
            if (_count != 0)
                EmitChunk();
            _completed = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Complete();
            base.Dispose(disposing);
        }

        private void EmitChunk()
        {
            StreamingPngEncoder.WriteChunk(
                output,
                "IDAT"u8,
                _buffer.AsSpan(0, _count)
            );
            // Resetting after each chunk lets the same 64 KiB array be reused, so memory stays
            // fixed whatever the image size.
            _count = 0;
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// The CRC-32 used by PNG: reflected polynomial 0xedb88320, register started at all ones and
    /// inverted at the end.
    /// </summary>
    private static class Crc32
    {
        private static readonly uint[] Table = CreateTable();

        /// <summary>
        /// Runs the two spans as one continuous input, so the chunk type and data need not be
        /// joined into one buffer.
        /// </summary>
        internal static uint Compute(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second) =>
            Update(Update(uint.MaxValue, first), second) ^ uint.MaxValue;

        private static uint Update(uint crc, ReadOnlySpan<byte> bytes)
        {
            foreach (var value in bytes)
                crc = Table[(int)((crc ^ value) & 0xff)] ^ (crc >> 8);
            return crc;
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint value = 0; value < table.Length; value++)
            {
                // Each entry is the result of eight shift-and-xor steps applied to a single byte
                // value, so Update can process a byte in one lookup.
                var crc = value;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) == 0 ? crc >> 1 : 0xedb88320 ^ (crc >> 1);
                table[value] = crc;
            }

            return table;
        }
    }
}

/// <summary>
/// Carries a WorkerStatus with the message, which also becomes Exception.Message; NativeError is 0
/// unless a caller supplies one.
/// </summary>
internal sealed class WorkerFailure(
    WorkerStatus status,
    string publicMessage,
    uint nativeError = 0
) : Exception(publicMessage)
{
    internal WorkerStatus Status { get; } = status;
    internal string PublicMessage { get; } = publicMessage;
    internal uint NativeError { get; } = nativeError;
}
