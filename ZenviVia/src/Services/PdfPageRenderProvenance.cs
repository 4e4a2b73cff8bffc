/*
 * Builds an immutable, checked record of how one PDF page was rasterized. It holds digests and
 * byte lengths of the source PDF and renderer files, renderer identity strings, raster settings,
 * page boxes, rotation and a device-to-page transform. Callers go through Create, or
 * CreateForTesting with fixed identity values, and both forward to the private constructor. The
 * constructor checks every field, then cross-checks boxes, rotation, display size, pixel size and
 * transform in ValidateRenderGeometry before storing anything. Its last step hashes the stored
 * properties in a fixed order into SnapshotSha256, using length-prefixed strings and big-endian
 * fixed-width numbers so that different field values give different byte streams.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Services;

/// <summary>
/// Affine mapping from raster device pixels to PDF page coordinates:
/// the page position of the raster origin and the page-space step of one
/// device pixel along each raster axis.
/// </summary>
public sealed record PdfDeviceToPageTransform(
        double OriginX,
        double OriginY,
        double DeviceXAxisX,
        double DeviceXAxisY,
        double DeviceYAxisX,
        double DeviceYAxisY
    )
{
    /// <summary>
    /// Only finiteness is checked here: NaN or either infinity in any of the six components throws.
    /// Whether the transform actually fits the page is tested later against the page geometry by
    /// the provenance constructor.
    /// </summary>
    internal void Validate(string parameterName)
    {
        if (!double.IsFinite(OriginX)
            || !double.IsFinite(OriginY)
            || !double.IsFinite(DeviceXAxisX)
            || !double.IsFinite(DeviceXAxisY)
            || !double.IsFinite(DeviceYAxisX)
            || !double.IsFinite(DeviceYAxisY))
        {
            throw new ArgumentException(
                "A finite device-to-page transform is required.",
                parameterName);
        }
    }
}

/// <summary>
/// Authoritative, content-free metadata for one server-rendered PDF page.
/// Native MediaBox, declared CropBox, and the visible box are preserved separately.
/// </summary>
public sealed class PdfPageRenderProvenance
{
    /// <summary>
    /// Fed to the snapshot hash as its first field through CoordinateSpace, so changing this text
    /// changes every SnapshotSha256.
    /// </summary>
    public const string NormalizedDisplayCoordinateSpace = "normalized-display-v1";

    /// <summary>
    /// Checks run before any assignment, so a throw leaves no partly filled instance. Hex digests
    /// are accepted in either case but stored lowercased, so an uppercase and a lowercase spelling
    /// of the same digest give the same stored value and the same snapshot.
    /// </summary>
    private PdfPageRenderProvenance(
            string pdfSha256,
            long pdfLength,
            int pageNumber,
            int pageCount,
            string rendererId,
            string rendererVersion,
            string rendererDistributionCommit,
            string rendererUpstreamCommit,
            string runtimeIdentifier,
            string launchSha256,
            long launchLength,
            string workerSha256,
            long workerLength,
            string dependencyManifestSha256,
            long dependencyManifestLength,
            string runtimeConfigSha256,
            long runtimeConfigLength,
            string nativeLibrarySha256,
            long nativeLibraryLength,
            string rendererConfiguration,
            int rasterDpi,
            int renderFlags,
            string pixelFormat,
            string encoderRevision,
            int pixelWidth,
            int pixelHeight,
            double displayWidth,
            double displayHeight,
            PdfNativeBox mediaBox,
            PdfNativeBox? declaredCropBox,
            PdfNativeBox visibleBox,
            int rotationQuarterTurns,
            PdfDeviceToPageTransform deviceToPage,
            bool crossReferenceTableWasRepaired,
            string rasterSha256,
            string encodedPngSha256)
    {
        ValidateSha256(pdfSha256, nameof(pdfSha256));
        ValidateSha256(launchSha256, nameof(launchSha256));
        ValidateSha256(workerSha256, nameof(workerSha256));
        ValidateSha256(dependencyManifestSha256, nameof(dependencyManifestSha256));
        ValidateSha256(runtimeConfigSha256, nameof(runtimeConfigSha256));
        ValidateSha256(nativeLibrarySha256, nameof(nativeLibrarySha256));
        ValidateSha256(rasterSha256, nameof(rasterSha256));
        ValidateSha256(encodedPngSha256, nameof(encodedPngSha256));
        if (pdfLength < 1) throw new ArgumentOutOfRangeException(nameof(pdfLength));
        if (launchLength < 1) throw new ArgumentOutOfRangeException(nameof(launchLength));
        if (workerLength < 1) throw new ArgumentOutOfRangeException(nameof(workerLength));
        if (dependencyManifestLength < 1)
            throw new ArgumentOutOfRangeException(nameof(dependencyManifestLength));
        if (runtimeConfigLength < 1)
            throw new ArgumentOutOfRangeException(nameof(runtimeConfigLength));
        if (pageNumber < 1) throw new ArgumentOutOfRangeException(nameof(pageNumber));
        // Page numbers are 1-based and may not exceed the count: page 2 of 2 passes, page 3 of 2
        // throws.
        if (pageCount < pageNumber) throw new ArgumentOutOfRangeException(nameof(pageCount));
        if (nativeLibraryLength < 1) throw new ArgumentOutOfRangeException(nameof(nativeLibraryLength));
        // Both bounds are inclusive: 72 and 600 pass, 71 and 601 throw.
        if (rasterDpi is < 72 or > 600) throw new ArgumentOutOfRangeException(nameof(rasterDpi));
        if (pixelWidth < 1) throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        if (pixelHeight < 1) throw new ArgumentOutOfRangeException(nameof(pixelHeight));
        if (!double.IsFinite(displayWidth) || displayWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(displayWidth));
        if (!double.IsFinite(displayHeight) || displayHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(displayHeight));
        // Only 0 to 3 are accepted, so a rotation of 270 degrees has to arrive as 3.
        if (rotationQuarterTurns is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(rotationQuarterTurns));
        // Null, empty and whitespace-only strings are rejected; accepted values are stored
        // untrimmed.
        ValidateRequired(rendererId, nameof(rendererId));
        ValidateRequired(rendererVersion, nameof(rendererVersion));
        ValidateRequired(rendererDistributionCommit, nameof(rendererDistributionCommit));
        ValidateRequired(rendererUpstreamCommit, nameof(rendererUpstreamCommit));
        ValidateRequired(runtimeIdentifier, nameof(runtimeIdentifier));
        ValidateRequired(rendererConfiguration, nameof(rendererConfiguration));
        ValidateRequired(pixelFormat, nameof(pixelFormat));
        ValidateRequired(encoderRevision, nameof(encoderRevision));

        // Each box and the transform are checked on their own first, so the geometry cross-check
        // only sees individually valid inputs; a null crop box is skipped.
        mediaBox.Validate(nameof(mediaBox));
        declaredCropBox?.Validate(nameof(declaredCropBox));
        visibleBox.Validate(nameof(visibleBox));
        deviceToPage.Validate(nameof(deviceToPage));
        ValidateRenderGeometry(
            mediaBox,
            declaredCropBox,
            visibleBox,
            rotationQuarterTurns,
            displayWidth,
            displayHeight,
            pixelWidth,
            pixelHeight,
            deviceToPage);

        PdfSha256 = pdfSha256.ToLowerInvariant();
        PdfLength = pdfLength;
        PageNumber = pageNumber;
        PageCount = pageCount;
        RendererId = rendererId;
        RendererVersion = rendererVersion;
        RendererDistributionCommit = rendererDistributionCommit;
        RendererUpstreamCommit = rendererUpstreamCommit;
        RuntimeIdentifier = runtimeIdentifier;
        LaunchSha256 = launchSha256.ToLowerInvariant();
        LaunchLength = launchLength;
        WorkerSha256 = workerSha256.ToLowerInvariant();
        WorkerLength = workerLength;
        DependencyManifestSha256 = dependencyManifestSha256.ToLowerInvariant();
        DependencyManifestLength = dependencyManifestLength;
        RuntimeConfigSha256 = runtimeConfigSha256.ToLowerInvariant();
        RuntimeConfigLength = runtimeConfigLength;
        NativeLibrarySha256 = nativeLibrarySha256.ToLowerInvariant();
        NativeLibraryLength = nativeLibraryLength;
        RendererConfiguration = rendererConfiguration;
        RasterDpi = rasterDpi;
        // RenderFlags has no range check; any int is stored and hashed as given.
        RenderFlags = renderFlags;
        PixelFormat = pixelFormat;
        EncoderRevision = encoderRevision;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        DisplayWidth = displayWidth;
        DisplayHeight = displayHeight;
        MediaBox = mediaBox;
        DeclaredCropBox = declaredCropBox;
        VisibleBox = visibleBox;
        RotationQuarterTurns = rotationQuarterTurns;
        DeviceToPage = deviceToPage;
        CrossReferenceTableWasRepaired = crossReferenceTableWasRepaired;
        RasterSha256 = rasterSha256.ToLowerInvariant();
        EncodedPngSha256 = encodedPngSha256.ToLowerInvariant();
        // This reads the stored properties back through this, so it must stay after every
        // assignment. Moved earlier, it would hash unset fields, and UTF-8 encoding of a
        // still-null string throws.
        SnapshotSha256 = ComputeSnapshotSha256(this);
    }

    /// <summary>
    /// Computed rather than stored, so every instance reports the same constant.
    /// </summary>
    public string CoordinateSpace => NormalizedDisplayCoordinateSpace;
    public string PdfSha256 { get; }
    public long PdfLength { get; }
    public int PageNumber { get; }
    public int PageCount { get; }
    public string RendererId { get; }
    public string RendererVersion { get; }
    /// <summary>The source revision of the renderer distribution.</summary>
    public string RendererDistributionCommit { get; }
    /// <summary>The transitive upstream renderer revision, distinguished from the distributor.</summary>
    public string RendererUpstreamCommit { get; }
    public string RuntimeIdentifier { get; }
    public string LaunchSha256 { get; }
    public long LaunchLength { get; }
    public string WorkerSha256 { get; }
    public long WorkerLength { get; }
    public string DependencyManifestSha256 { get; }
    public long DependencyManifestLength { get; }
    public string RuntimeConfigSha256 { get; }
    public long RuntimeConfigLength { get; }
    public string NativeLibrarySha256 { get; }
    public long NativeLibraryLength { get; }
    public string RendererConfiguration { get; }
    public int RasterDpi { get; }
    public int RenderFlags { get; }
    public string PixelFormat { get; }
    public string EncoderRevision { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public double DisplayWidth { get; }
    public double DisplayHeight { get; }
    public PdfNativeBox MediaBox { get; }
    public PdfNativeBox? DeclaredCropBox { get; }
    public PdfNativeBox VisibleBox { get; }
    public int RotationQuarterTurns { get; }
    public PdfDeviceToPageTransform DeviceToPage { get; }
    public bool CrossReferenceTableWasRepaired { get; }
    /// <summary>SHA-256 of the raster bytes.</summary>
    public string RasterSha256 { get; }
    /// <summary>SHA-256 of the encoded PNG bytes, sealed separately from the raster.</summary>
    public string EncodedPngSha256 { get; }
    /// <summary>
    /// Lowercase hex SHA-256 over every other property, fixed at construction; two instances with
    /// identical field values get identical snapshots.
    /// </summary>
    public string SnapshotSha256 { get; }

    /// <summary>
    /// Forwards every argument unchanged, so all checks and normalization come from the private
    /// constructor.
    /// </summary>
    internal static PdfPageRenderProvenance Create(
        string pdfSha256,
        long pdfLength,
        int pageNumber,
        int pageCount,
        string rendererId,
        string rendererVersion,
        string rendererDistributionCommit,
        string rendererUpstreamCommit,
        string runtimeIdentifier,
        string launchSha256,
        long launchLength,
        string workerSha256,
        long workerLength,
        string dependencyManifestSha256,
        long dependencyManifestLength,
        string runtimeConfigSha256,
        long runtimeConfigLength,
        string nativeLibrarySha256,
        long nativeLibraryLength,
        string rendererConfiguration,
        int rasterDpi,
        int renderFlags,
        string pixelFormat,
        string encoderRevision,
        int pixelWidth,
        int pixelHeight,
        double displayWidth,
        double displayHeight,
        PdfNativeBox mediaBox,
        PdfNativeBox? declaredCropBox,
        PdfNativeBox visibleBox,
        int rotationQuarterTurns,
        PdfDeviceToPageTransform deviceToPage,
        bool crossReferenceTableWasRepaired,
        string rasterSha256,
        string encodedPngSha256) =>
        new(
            pdfSha256,
            pdfLength,
            pageNumber,
            pageCount,
            rendererId,
            rendererVersion,
            rendererDistributionCommit,
            rendererUpstreamCommit,
            runtimeIdentifier,
            launchSha256,
            launchLength,
            workerSha256,
            workerLength,
            dependencyManifestSha256,
            dependencyManifestLength,
            runtimeConfigSha256,
            runtimeConfigLength,
            nativeLibrarySha256,
            nativeLibraryLength,
            rendererConfiguration,
            rasterDpi,
            renderFlags,
            pixelFormat,
            encoderRevision,
            pixelWidth,
            pixelHeight,
            displayWidth,
            displayHeight,
            mediaBox,
            declaredCropBox,
            visibleBox,
            rotationQuarterTurns,
            deviceToPage,
            crossReferenceTableWasRepaired,
            rasterSha256,
            encodedPngSha256);

    /// <summary>
    /// Test-only fixture with fixed placeholder identity fields.
    /// </summary>
    internal static PdfPageRenderProvenance CreateForTesting(
        int pageNumber,
        int pageCount,
        int pixelWidth,
        int pixelHeight,
        double displayWidth,
        double displayHeight,
        string encodedPngSha256)
    {
        // Yields 64 lowercase hex characters, the shape ValidateSha256 requires, for each fixed
        // identity digest.
        static string Hash(string value) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        // One box spanning zero to displayWidth and displayHeight serves as media, crop and
        // visible box, so the intersection check sees the visible box equal to media-crop overlap.
        var media = new PdfNativeBox(0, 0, displayWidth, displayHeight);
        // Lengths of 1 meet the at-least-one checks, and 300 DPI is in range. The transform puts
        // device (0,0) at (0, displayHeight) and steps right and down. With a 612 by 792 display
        // and 1275 by 1650 pixels, both steps are 0.48, so device (1275,0) lands on (612,792) and
        // (0,1650) on (0,0), the corners rotation 0 expects. encodedPngSha256 fills both digest
        // fields, so it must be a valid digest.
        return Create(
            Hash("test-pdf-render-source-v1"),
            1,
            pageNumber,
            pageCount,
            "test-composited-renderer",
            "1",
            "test",
            "test",
            "test-rid",
            Hash("test-render-launch-v1"),
            1,
            Hash("test-render-worker-v1"),
            1,
            Hash("test-render-deps-v1"),
            1,
            Hash("test-render-runtimeconfig-v1"),
            1,
            Hash("test-render-native-v1"),
            1,
            "test-only",
            300,
            0,
            "rgb24",
            "test-png-v1",
            pixelWidth,
            pixelHeight,
            displayWidth,
            displayHeight,
            media,
            media,
            media,
            0,
            new PdfDeviceToPageTransform(
                0,
                displayHeight,
                displayWidth / pixelWidth,
                0,
                0,
                -displayHeight / pixelHeight),
            false,
            encodedPngSha256,
            encodedPngSha256);
    }

    /// <summary>
    /// The sequence of Append calls is the serialization: reordering, adding or removing one
    /// changes every snapshot, even for unchanged data.
    /// </summary>
    private static string ComputeSnapshotSha256(PdfPageRenderProvenance value)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Append(hash, value.CoordinateSpace);
        Append(hash, value.PdfSha256);
        Append(hash, value.PdfLength);
        Append(hash, value.PageNumber);
        Append(hash, value.PageCount);
        Append(hash, value.RendererId);
        Append(hash, value.RendererVersion);
        Append(hash, value.RendererDistributionCommit);
        Append(hash, value.RendererUpstreamCommit);
        Append(hash, value.RuntimeIdentifier);
        Append(hash, value.LaunchSha256);
        Append(hash, value.LaunchLength);
        Append(hash, value.WorkerSha256);
        Append(hash, value.WorkerLength);
        Append(hash, value.DependencyManifestSha256);
        Append(hash, value.DependencyManifestLength);
        Append(hash, value.RuntimeConfigSha256);
        Append(hash, value.RuntimeConfigLength);
        Append(hash, value.NativeLibrarySha256);
        Append(hash, value.NativeLibraryLength);
        Append(hash, value.RendererConfiguration);
        Append(hash, value.RasterDpi);
        Append(hash, value.RenderFlags);
        Append(hash, value.PixelFormat);
        Append(hash, value.EncoderRevision);
        Append(hash, value.PixelWidth);
        Append(hash, value.PixelHeight);
        Append(hash, value.DisplayWidth);
        Append(hash, value.DisplayHeight);
        Append(hash, value.MediaBox);
        Append(hash, value.DeclaredCropBox);
        Append(hash, value.VisibleBox);
        Append(hash, value.RotationQuarterTurns);
        Append(hash, value.DeviceToPage);
        Append(hash, value.CrossReferenceTableWasRepaired);
        Append(hash, value.RasterSha256);
        Append(hash, value.EncodedPngSha256);

        // Lowercase hex matches the form the constructor stores for the other digests.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// The 4-byte length prefix keeps field boundaries apart. "ab","c" and "a","bc" both
    /// concatenate to "abc", but they encode as 00000002 ab 00000001 c versus 00000001 a 00000002
    /// bc. The length counts UTF-8 bytes, so "é" contributes 2.
    /// </summary>
    private static void Append(IncrementalHash hash, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        Append(hash, bytes.Length);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Fixed width and big-endian regardless of machine byte order: 300 becomes 00 00 01 2C.
    /// </summary>
    private static void Append(IncrementalHash hash, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// The long fields (the byte lengths) take 8 bytes, so the same number hashed as int or long
    /// yields different bytes.
    /// </summary>
    private static void Append(IncrementalHash hash, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Raw IEEE bits make this exact. Values ApproximatelyEqual accepts, such as 612 and 612.2,
    /// still give different snapshots, and 0.0 differs from -0.0.
    /// </summary>
    private static void Append(IncrementalHash hash, double value) =>
        Append(hash, BitConverter.DoubleToInt64Bits(value));

    /// <summary>
    /// One byte, 1 for true and 0 for false.
    /// </summary>
    private static void Append(IncrementalHash hash, bool value) =>
        hash.AppendData(value ? new byte[] { 1 } : new byte[] { 0 });

    /// <summary>
    /// The marker byte separates an absent crop box from a present one. Without it, a null box
    /// would add no bytes, and the following fields would slide into its place.
    /// </summary>
    private static void Append(IncrementalHash hash, PdfNativeBox? value)
    {
        if (value is null)
        {
            hash.AppendData([0]);
            return;
        }

        hash.AppendData([1]);
        Append(hash, value.Left);
        Append(hash, value.Bottom);
        Append(hash, value.Right);
        Append(hash, value.Top);
    }

    /// <summary>
    /// The six components go in declaration order with no marker, because the transform is never
    /// null here.
    /// </summary>
    private static void Append(IncrementalHash hash, PdfDeviceToPageTransform value)
    {
        Append(hash, value.OriginX);
        Append(hash, value.OriginY);
        Append(hash, value.DeviceXAxisX);
        Append(hash, value.DeviceXAxisY);
        Append(hash, value.DeviceYAxisX);
        Append(hash, value.DeviceYAxisY);
    }

    /// <summary>
    /// Exactly 64 characters, each 0-9, a-f or A-F. Uppercase passes here and is lowered by the
    /// constructor.
    /// </summary>
    private static void ValidateSha256(string value, string parameterName)
    {
        if (value.Length != 64 || value.Any(static character => !Uri.IsHexDigit(character)))
            throw new ArgumentException("A SHA-256 digest is required.", parameterName);
    }

    /// <summary>
    /// Covers null as well as empty or blank text.
    /// </summary>
    private static void ValidateRequired(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("A non-empty value is required.", parameterName);
    }

    /// <summary>
    /// Proves that the displayed dimensions and linear matrix describe the
    /// visible box under the rotation. Because the matrix is affine, matching
    /// all four corners determines the whole mapping.
    /// </summary>
    private static void ValidateRenderGeometry(
        PdfNativeBox mediaBox,
        PdfNativeBox? declaredCropBox,
        PdfNativeBox visibleBox,
        int rotationQuarterTurns,
        double displayWidth,
        double displayHeight,
        int pixelWidth,
        int pixelHeight,
        PdfDeviceToPageTransform transform)
    {
        // The visible box must equal the media box clipped by the crop box, or by the media box
        // itself when no crop box is declared. Media (0,0,612,792) with crop (10,20,600,780)
        // expects visible (10,20,600,780).
        var clip = declaredCropBox ?? mediaBox;
        var expectedVisible = new PdfNativeBox(
            Math.Max(mediaBox.Left, clip.Left),
            Math.Max(mediaBox.Bottom, clip.Bottom),
            Math.Min(mediaBox.Right, clip.Right),
            Math.Min(mediaBox.Top, clip.Top));
        // A crop box beside the media box gives an inverted result: crop starting at left 700 over
        // media right 612 yields Left 700 and Right 612. This runs it through the same Validate as
        // the other boxes, reported under visibleBox.
        expectedVisible.Validate(nameof(visibleBox));
        // Tolerant comparison, so renderer rounding within ApproximatelyEqual still passes.
        if (!BoxesEqual(visibleBox, expectedVisible))
        {
            throw new ArgumentException(
                "The visible box is not the media/crop intersection.",
                nameof(visibleBox));
        }

        // Quarter turns 1 and 3 swap the axes: a 612 by 792 visible box at rotation 1 must display
        // as 792 wide and 612 high.
        var rotatedWidth = (rotationQuarterTurns is 1 or 3)
            ? visibleBox.Height
            : visibleBox.Width;
        var rotatedHeight = (rotationQuarterTurns is 1 or 3)
            ? visibleBox.Width
            : visibleBox.Height;
        if (!ApproximatelyEqual(displayWidth, rotatedWidth)
            || !ApproximatelyEqual(displayHeight, rotatedHeight))
        {
            throw new ArgumentException(
                "The displayed dimensions contradict the visible box and rotation.",
                nameof(displayWidth));
        }

        // Maps the raster corners (0,0), (pixelWidth,0), (0,pixelHeight) and
        // (pixelWidth,pixelHeight) through the transform into page space, in that order.
        var actual = new (double X, double Y)[]
        {
            (
                transform.OriginX,
                transform.OriginY
            ),
            (
                transform.OriginX + transform.DeviceXAxisX * pixelWidth,
                transform.OriginY + transform.DeviceXAxisY * pixelWidth
            ),
            (
                transform.OriginX + transform.DeviceYAxisX * pixelHeight,
                transform.OriginY + transform.DeviceYAxisY * pixelHeight
            ),
            (
                transform.OriginX
                    + transform.DeviceXAxisX * pixelWidth
                    + transform.DeviceYAxisX * pixelHeight,
                transform.OriginY
                    + transform.DeviceXAxisY * pixelWidth
                    + transform.DeviceYAxisY * pixelHeight
            )
        };

        // Page corners each raster corner must land on, in the same order. At rotation 0 the
        // raster origin is page Left,Top, device x runs toward Right and device y toward Bottom.
        // At rotation 1 the origin is Left,Bottom, device x runs up to Top and device y toward
        // Right. Rotations 2 and 3 place the origin at Right,Bottom and Right,Top.
        var expected = rotationQuarterTurns switch
        {
            0 => new[]
            {
                (X: visibleBox.Left, Y: visibleBox.Top),
                (X: visibleBox.Right, Y: visibleBox.Top),
                (X: visibleBox.Left, Y: visibleBox.Bottom),
                (X: visibleBox.Right, Y: visibleBox.Bottom)
            },
            1 => new[]
            {
                (X: visibleBox.Left, Y: visibleBox.Bottom),
                (X: visibleBox.Left, Y: visibleBox.Top),
                (X: visibleBox.Right, Y: visibleBox.Bottom),
                (X: visibleBox.Right, Y: visibleBox.Top)
            },
            2 => new[]
            {
                (X: visibleBox.Right, Y: visibleBox.Bottom),
                (X: visibleBox.Left, Y: visibleBox.Bottom),
                (X: visibleBox.Right, Y: visibleBox.Top),
                (X: visibleBox.Left, Y: visibleBox.Top)
            },
            3 => new[]
            {
                (X: visibleBox.Right, Y: visibleBox.Top),
                (X: visibleBox.Right, Y: visibleBox.Bottom),
                (X: visibleBox.Left, Y: visibleBox.Top),
                (X: visibleBox.Left, Y: visibleBox.Bottom)
            },
            _ => throw new ArgumentOutOfRangeException(nameof(rotationQuarterTurns))
        };

        // All four corners must match on both coordinates. The message carries the raw transform,
        // pixel size and visible box, so a mismatch can be traced from the exception alone.
        for (var i = 0; i < actual.Length; i++)
        {
            if (!ApproximatelyEqual(actual[i].X, expected[i].X)
                || !ApproximatelyEqual(actual[i].Y, expected[i].Y))
            {
                throw new ArgumentException(
                    "The device-to-page transform contradicts the visible page geometry: "
                    + $"origin=({transform.OriginX},{transform.OriginY}), "
                    + $"x=({transform.DeviceXAxisX},{transform.DeviceXAxisY}), "
                    + $"y=({transform.DeviceYAxisX},{transform.DeviceYAxisY}), "
                    + $"pixels=({pixelWidth},{pixelHeight}), "
                    + $"visible=({visibleBox.Left},{visibleBox.Bottom},{visibleBox.Right},{visibleBox.Top}).",
                    nameof(transform));
            }
        }
    }

    /// <summary>
    /// Each of the four edges is compared on its own with the same tolerance.
    /// </summary>
    private static bool BoxesEqual(PdfNativeBox first, PdfNativeBox second) =>
        ApproximatelyEqual(first.Left, second.Left)
        && ApproximatelyEqual(first.Bottom, second.Bottom)
        && ApproximatelyEqual(first.Right, second.Right)
        && ApproximatelyEqual(first.Top, second.Top);

    /// <summary>
    /// The tolerance is 0.25 or 0.001 percent of the larger magnitude, whichever is bigger. The
    /// relative term wins only above 25000: 612 against 612.2 differs by 0.2 and passes, while
    /// 100000 against 100000.9 has a tolerance near 1.0 and passes too.
    /// </summary>
    private static bool ApproximatelyEqual(double first, double second)
    {
        var scale = Math.Max(
            1,
            Math.Max(Math.Abs(first), Math.Abs(second)));
        return Math.Abs(first - second) <= Math.Max(0.25, scale * 0.00001);
    }
}
