/*
 * Encodes and decodes the binary messages that the PDF renderer worker exchanges over streams.
 * Every message opens with an eight-byte tag and the protocol version, followed by big-endian
 * integers, raw IEEE doubles, unprefixed hash bytes and length-prefixed UTF-8 strings. The
 * handshake methods carry one 32-byte nonce: ReadChallenge returns it, WriteHello and
 * WriteClosureCheckpoint echo it, and ReadAcceptanceAcknowledgement checks that the peer sent it
 * back with nothing after it. A request carries one length-prefixed PDF, and the answer is either
 * a failure frame with a short message or a success frame describing each rendered page and its
 * PNG. Truncated or malformed input raises WorkerFailure, while invalid values on the writing side
 * raise InvalidOperationException or OverflowException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.PdfRenderer;

internal static class WorkerProtocol
{
    internal const int ProtocolVersion = 5;
    /// <summary>
    /// 52,428,800 is 50 × 1024 × 1024 bytes, the 50 MiB named in the error message below.
    /// </summary>
    internal const long MaxPdfBytes = 52_428_800;
    /// <summary>
    /// Limits count UTF-8 bytes, not characters.
    /// </summary>
    private const int MaxMessageBytes = 512;
    private const int MaxIdentityBytes = 512;
    private const int MaxPathBytes = 4_096;
    /// <summary>
    /// Each message kind has its own tag, and readers compare all eight bytes.
    /// </summary>
    private static ReadOnlySpan<byte> ChallengeMagic => "GPMRND5C"u8;
    private static ReadOnlySpan<byte> HelloMagic => "GPMRND5H"u8;
    private static ReadOnlySpan<byte> RequestMagic => "GPMRND5Q"u8;
    private static ReadOnlySpan<byte> ResponseMagic => "GPMRND5S"u8;
    private static ReadOnlySpan<byte> CheckpointMagic => "GPMRND5K"u8;
    private static ReadOnlySpan<byte> AcknowledgementMagic => "GPMRND5A"u8;

    /// <summary>
    /// Expects the tag, a u32 version and a u64 length, then exactly that many PDF bytes; bytes
    /// after the PDF are left unread.
    /// </summary>
    internal static byte[] ReadRequest(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Span<byte> magic = stackalloc byte[8];
        ReadExactly(input, magic, "The PDF renderer request header was incomplete.");
        if (!magic.SequenceEqual(RequestMagic))
        {
            throw new WorkerFailure(WorkerStatus.ProtocolError, "The PDF renderer request header was invalid.");
        }

        if (ReadUInt32(input) != ProtocolVersion)
        {
            throw new WorkerFailure(WorkerStatus.ProtocolError, "The PDF renderer protocol version was not supported.");
        }

        var declaredLength = ReadUInt64(input);
        // An empty upload is reported as an invalid PDF rather than a protocol error.
        if (declaredLength == 0)
        {
            throw new WorkerFailure(WorkerStatus.InvalidPdf, "The uploaded PDF was empty.");
        }

        // The limit is checked before allocating, so a declared length such as 2^40 is rejected
        // without creating an array, and the int cast below cannot overflow.
        if (declaredLength > (ulong)MaxPdfBytes)
        {
            throw new WorkerFailure(
                WorkerStatus.ResourceLimitExceeded,
                "The PDF exceeded the 50 MiB local renderer limit.");
        }

        var pdf = new byte[checked((int)declaredLength)];
        // A stream that ends early becomes a ProtocolError, not a short array.
        ReadExactly(input, pdf, "The PDF renderer request ended before all PDF bytes arrived.");
        return pdf;
    }

    /// <summary>
    /// Failure frame: tag, version, status, native error code, then a u32 byte count and the
    /// message bytes.
    /// </summary>
    internal static void WriteFailure(Stream output, WorkerStatus status, uint nativeError, string message)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Success frames have a different layout, so this writer refuses the Success status.
        if (status == WorkerStatus.Success)
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        var bytes = Encoding.UTF8.GetBytes(message);
        if (bytes.Length > MaxMessageBytes)
        {
            // Truncation counts bytes, so a 600-byte message is sent as its first 512 bytes and
            // the length field never exceeds the limit.
            bytes = bytes[..MaxMessageBytes];
        }

        output.Write(ResponseMagic);
        WriteUInt32(output, ProtocolVersion);
        WriteUInt32(output, (uint)status);
        WriteUInt32(output, nativeError);
        WriteUInt32(output, (uint)bytes.Length);
        output.Write(bytes);
        output.Flush();
    }

    /// <summary>
    /// Success frame: tag, version, status, five identity strings, two u32 values, the PDF hash and
    /// length, the page count, and then one record per page in the order the list enumerates them.
    /// </summary>
    internal static void WriteSuccess(Stream output, RenderedDocument document)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(document);
        output.Write(ResponseMagic);
        WriteUInt32(output, ProtocolVersion);
        WriteUInt32(output, (uint)WorkerStatus.Success);
        WriteIdentityString(output, "pdfium-worker");
        WriteIdentityString(output, "152.0.7961");
        WriteIdentityString(output, PdfRendererWorkerMarker.RendererConfiguration);
        WriteIdentityString(output, "pdfium-bgrx-white-to-png-rgb8");
        WriteIdentityString(output, "gpm-rgb8-png-v1");
        WriteUInt32(output, 300);
        WriteUInt32(output, 513);
        output.Write(document.PdfSha256);
        WriteUInt64(output, checked((ulong)document.PdfLength));
        // Checked casts raise OverflowException for negative counts or sizes instead of writing
        // wrapped values.
        WriteUInt32(output, checked((uint)document.Pages.Count));
        foreach (var page in document.Pages)
        {
            WriteUInt32(output, checked((uint)page.PageNumber));
            WriteUInt32(output, checked((uint)page.PixelWidth));
            WriteUInt32(output, checked((uint)page.PixelHeight));
            WriteDouble(output, page.DisplayWidthPoints);
            WriteDouble(output, page.DisplayHeightPoints);
            WriteBox(output, page.MediaBox);
            // A presence byte (0 or 1) precedes the optional crop box, so the reader knows whether
            // four more doubles follow.
            output.WriteByte((byte)(page.DeclaredCropBox is null ? 0 : 1));
            if (page.DeclaredCropBox is { } cropBox)
            {
                WriteBox(output, cropBox);
            }

            WriteBox(output, page.VisibleBox);
            WriteUInt32(output, checked((uint)page.RotationQuarterTurns));
            // The device-to-page transform goes out as origin X and Y, then the device X axis,
            // then the device Y axis.
            WriteDouble(output, page.DeviceToPage.OriginX);
            WriteDouble(output, page.DeviceToPage.OriginY);
            WriteDouble(output, page.DeviceToPage.DeviceXAxisX);
            WriteDouble(output, page.DeviceToPage.DeviceXAxisY);
            WriteDouble(output, page.DeviceToPage.DeviceYAxisX);
            WriteDouble(output, page.DeviceToPage.DeviceYAxisY);
            output.WriteByte((byte)(page.CrossReferenceTableWasRepaired ? 1 : 0));
            // Both hashes are written raw with no length prefix; only the PNG itself carries a u32
            // length.
            output.Write(page.RasterSha256);
            output.Write(page.PngSha256);
            WriteUInt32(output, (uint)page.Png.Length);
            output.Write(page.Png);
        }

        output.Flush();
    }

    /// <summary>
    /// A file identity is a length-prefixed absolute path, a u64 length of at least 1, and exactly
    /// 32 hash bytes.
    /// </summary>
    private static void WriteRuntimeFileIdentity(Stream output, RuntimeFileIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (identity.Length < 1 || identity.Sha256.Length != 32)
        {
            throw new InvalidOperationException("A renderer runtime file identity is invalid.");
        }

        WritePathString(output, identity.Path);
        WriteUInt64(output, checked((ulong)identity.Length));
        output.Write(identity.Sha256);
    }

    /// <summary>
    /// An empty string or one over 512 UTF-8 bytes is rejected; for example, 200 three-byte
    /// characters make 600 bytes and fail.
    /// </summary>
    private static void WriteIdentityString(Stream output, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length is 0 or > MaxIdentityBytes)
        {
            throw new InvalidOperationException("Renderer identity is invalid.");
        }

        WriteUInt32(output, checked((uint)bytes.Length));
        output.Write(bytes);
    }

    private static void WritePathString(Stream output, string value)
    {
        // A relative path such as "bin/worker" fails here before any bytes are encoded or written.
        if (!Path.IsPathFullyQualified(value))
        {
            throw new InvalidOperationException("A renderer runtime path is not fully qualified.");
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length is 0 or > MaxPathBytes)
        {
            throw new InvalidOperationException("A renderer runtime path is invalid.");
        }

        WriteUInt32(output, checked((uint)bytes.Length));
        output.Write(bytes);
    }

    /// <summary>
    /// Corners are written in the order Left, Bottom, Right, Top.
    /// </summary>
    private static void WriteBox(Stream output, PdfBox box)
    {
        WriteDouble(output, box.Left);
        WriteDouble(output, box.Bottom);
        WriteDouble(output, box.Right);
        WriteDouble(output, box.Top);
    }

    /// <summary>
    /// Every caller shares this header message, so a short read of any u32 reports an incomplete
    /// header.
    /// </summary>
    private static uint ReadUInt32(Stream input)
    {
        Span<byte> bytes = stackalloc byte[4];
        ReadExactly(input, bytes, "The PDF renderer request header was incomplete.");
        return BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }

    private static ulong ReadUInt64(Stream input)
    {
        Span<byte> bytes = stackalloc byte[8];
        ReadExactly(input, bytes, "The PDF renderer request header was incomplete.");
        return BinaryPrimitives.ReadUInt64BigEndian(bytes);
    }

    private static void WriteUInt32(Stream output, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        output.Write(bytes);
    }

    private static void WriteUInt64(Stream output, ulong value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        output.Write(bytes);
    }

    /// <summary>
    /// The raw bit pattern is written as a big-endian 64-bit integer, so NaN payloads and negative
    /// zero round-trip exactly.
    /// </summary>
    private static void WriteDouble(Stream output, double value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, BitConverter.DoubleToInt64Bits(value));
        output.Write(bytes);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the span is full; a
    /// return of 0 means end of stream and becomes a ProtocolError.
    /// </summary>
    private static void ReadExactly(Stream input, Span<byte> destination, string message)
    {
        var totalRead = 0;
        while (totalRead < destination.Length)
        {
            var read = input.Read(destination[totalRead..]);
            if (read == 0)
            {
                throw new WorkerFailure(WorkerStatus.ProtocolError, message);
            }

            totalRead += read;
        }
    }

    /// <summary>
    /// Challenge layout: tag, version, then exactly 32 nonce bytes, returned as a new array.
    /// </summary>
    internal static byte[] ReadChallenge(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Span<byte> magic = stackalloc byte[8];
        ReadExactly(input, magic, "The PDF renderer challenge header was incomplete.");
        if (!magic.SequenceEqual(ChallengeMagic))
        {
            throw new WorkerFailure(WorkerStatus.ProtocolError, "The PDF renderer challenge header was invalid.");
        }

        if (ReadUInt32(input) != ProtocolVersion)
        {
            throw new WorkerFailure(WorkerStatus.ProtocolError, "The PDF renderer challenge version was not supported.");
        }

        var nonce = new byte[32];
        ReadExactly(input, nonce, "The PDF renderer challenge was incomplete.");
        return nonce;
    }

    /// <summary>
    /// The hello echoes the challenge nonce, then sends the runtime identifier and five file
    /// identities in a fixed order that the reader must match.
    /// </summary>
    internal static void WriteHello(
        Stream output,
        byte[] nonce,
        RuntimeExecutionIdentity executionIdentity)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(nonce);
        ArgumentNullException.ThrowIfNull(executionIdentity);
        // Performs the same 32-byte check as ValidateNonce, raised before anything is written.
        if (nonce.Length != 32)
        {
            throw new InvalidOperationException("The renderer challenge nonce is invalid.");
        }

        output.Write(HelloMagic);
        WriteUInt32(output, ProtocolVersion);
        output.Write(nonce);
        WriteIdentityString(output, executionIdentity.RuntimeIdentifier);
        WriteRuntimeFileIdentity(output, executionIdentity.LaunchExecutable);
        WriteRuntimeFileIdentity(output, executionIdentity.WorkerAssembly);
        WriteRuntimeFileIdentity(output, executionIdentity.DependencyManifest);
        WriteRuntimeFileIdentity(output, executionIdentity.RuntimeConfig);
        WriteRuntimeFileIdentity(output, executionIdentity.NativeLibrary);
        output.Flush();
    }

    /// <summary>
    /// The checkpoint carries only the tag, version and nonce.
    /// </summary>
    internal static void WriteClosureCheckpoint(Stream output, byte[] nonce)
    {
        ArgumentNullException.ThrowIfNull(output);
        ValidateNonce(nonce);
        output.Write(CheckpointMagic);
        WriteUInt32(output, ProtocolVersion);
        output.Write(nonce);
        output.Flush();
    }

    internal static void ReadAcceptanceAcknowledgement(Stream input, byte[] expectedNonce)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateNonce(expectedNonce);
        Span<byte> magic = stackalloc byte[8];
        ReadExactly(input, magic, "The PDF renderer acceptance acknowledgement was incomplete.");
        // Because of short-circuit evaluation, the version is read only when the tag matched.
        if (!magic.SequenceEqual(AcknowledgementMagic)
            || ReadUInt32(input) != ProtocolVersion)
        {
            throw new WorkerFailure(
                WorkerStatus.ProtocolError,
                "The PDF renderer acceptance acknowledgement was invalid.");
        }

        Span<byte> nonce = stackalloc byte[32];
        ReadExactly(input, nonce, "The PDF renderer acceptance acknowledgement was incomplete.");
        // FixedTimeEquals takes the same time wherever the bytes differ, so the comparison does
        // not reveal how much of the nonce matched.
        if (!CryptographicOperations.FixedTimeEquals(nonce, expectedNonce))
        {
            throw new WorkerFailure(
                WorkerStatus.ProtocolError,
                "The PDF renderer acceptance acknowledgement did not match this launch.");
        }

        // The acknowledgement must be the final content of the stream; any further byte is
        // rejected.
        if (input.ReadByte() != -1)
        {
            throw new WorkerFailure(WorkerStatus.ProtocolError, "The PDF renderer request contained trailing bytes.");
        }
    }

    private static void ValidateNonce(byte[] nonce)
    {
        ArgumentNullException.ThrowIfNull(nonce);
        if (nonce.Length != 32)
        {
            throw new InvalidOperationException("The renderer challenge nonce is invalid.");
        }
    }
}
