/*
 * Rasterizes an in-memory PDF to one PNG per page through the native PDFium bindings, after
 * refusing documents that carry scripts, document, page or form actions, XFA forms or listed
 * annotation types, or that exceed fixed size and pixel limits. Render initializes the library and
 * pins the input bytes. RenderPinnedDocument then loads the document and runs a second,
 * independent parse with PdfPig, which walks the page tree, checks Flate streams reachable from
 * each page against their Adler-32 checksums, and records each page's declared boxes and rotation.
 * PDFium's page count and geometry must match that record within 0.01 points. Every page is
 * preflighted before any page is rendered and encoded, and rejections surface as WorkerFailure
 * values with a status and a message.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Tokens;

namespace ZenviVia.PdfRenderer;

/// <summary>
/// Holds no mutable state. The constants below bound input size, parser work, raster size and
/// encoded output, and the methods share them.
/// </summary>
internal static class PdfiumDocumentRenderer
{
    /// <summary>
    /// Caps for the AcroForm walk: at most 4,096 field nodes in total. The depth limit bounds both
    /// field nesting and the length of reference chains in ResolveAcroFormToken.
    /// </summary>
    private const int MaxAcroFormFieldCount = 4_096;
    private const int MaxAcroFormFieldDepth = 64;
    /// <summary>
    /// Shared budget for the PdfPig page-tree walk and the render objects reachable from pages. The
    /// same value sizes the inflate buffer in ValidateStrictFlateStream.
    /// </summary>
    private const int MaxSecondaryParserNodeCount = 16_384;
    private const int MaxSecondaryParserDepth = 128;
    /// <summary>
    /// 80 MiB cap on any decoded stage of a stream. It applies both to filter output and to the
    /// bytes inflated while checking a Flate stage.
    /// </summary>
    internal const int MaxSecondaryDecodedStreamBytes = 80 * 1024 * 1024;
    /// <summary>
    /// Largest absolute difference, in points, allowed between a PDFium measurement and the PdfPig
    /// value it is compared with.
    /// </summary>
    private const double NativeGeometryTolerancePoints = 0.01;
    /// <summary>
    /// Points are 1/72 inch, so each point becomes 300 / 72 ≈ 4.17 pixels.
    /// </summary>
    internal const int RasterDpi = 300;
    internal const int MaxPages = 20;
    /// <summary>
    /// At 300 dpi, a 10,000-pixel side corresponds to 2,400 points.
    /// </summary>
    internal const int MaxPixelDimension = 10_000;
    internal const long MaxPixelsPerPage = 20_000_000L;
    /// <summary>
    /// With 20,000,000 pixels per page, this total lets at most eight pages reach the per-page
    /// maximum.
    /// </summary>
    internal const long MaxTotalPixels = 160_000_000L;
    /// <summary>
    /// Passed to the PNG encoder as its per-page cap. The document total is checked after each page
    /// is encoded.
    /// </summary>
    internal const int MaxEncodedBytesPerPage = 32 * 1024 * 1024;
    internal const long MaxTotalEncodedBytes = 128L * 1024 * 1024;
    private const int MaxAnnotationsPerPage = 10_000;
    /// <summary>
    /// Subtype codes, as returned by FPDFAnnot_GetSubtype, that cause a page to be rejected even
    /// when the annotation has no action.
    /// </summary>
    private static ReadOnlySpan<int> RejectedAnnotationSubtypes => [16, 19, 20, 21, 25, 26, 27, 28];
    /// <summary>
    /// Status values from FPDF_RenderPageBitmap_Start and FPDF_RenderPage_Continue. Any other value
    /// left after the loop counts as an incomplete render.
    /// </summary>
    private const int ProgressiveRenderToBeContinued = 1;
    private const int ProgressiveRenderDone = 2;
    private const int MaxProgressiveRenderContinuations = 1_024;
    private const uint WhiteArgb = 0xFF_FF_FF_FF;

    /// <summary>
    /// Held in a static readonly field so the delegate stays rooted while native code holds its
    /// pointer. Returning 0 tells PDFium never to pause.
    /// </summary>
    private static readonly PdfiumNative.NeedToPauseNowDelegate NeverPause = static _ => 0;

    internal static RenderedDocument Render(byte[] pdfBytes)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        // Rejects empty input and input larger than 50 MiB before any native work is done.
        if (pdfBytes.Length is > 50 * 1024 * 1024 or 0)
        {
            throw new WorkerFailure(
                WorkerStatus.ResourceLimitExceeded,
                "The PDF exceeded the local renderer input limit.",
                0);
        }
        // The digest covers the whole input and is returned with the rendered pages.
        var pdfDigest = SHA256.HashData(pdfBytes);

        // Version 2 configuration with no user font paths, no V8 isolate and no platform.
        var config = new PdfiumNative.LibraryConfig
        {
            Version = 2,
            UserFontPaths = IntPtr.Zero,
            Isolate = IntPtr.Zero,
            V8EmbedderSlot = 0,
            Platform = IntPtr.Zero
        };
        // Init is paired with FPDF_DestroyLibrary in the outer finally. The nesting makes the
        // document close first, then the input is unpinned, then the library is destroyed.
        PdfiumNative.FPDF_InitLibraryWithConfig(ref config);
        try
        {
            // PDFium reads from this buffer for as long as the document is open, so the array must
            // not move until RenderPinnedDocument returns.
            var pinned = GCHandle.Alloc(pdfBytes, GCHandleType.Pinned);
            try
            {
                return RenderPinnedDocument(pdfBytes, pdfDigest, pinned.AddrOfPinnedObject());
            }
            finally
            {
                pinned.Free();
            }
        }
        finally
        {
            PdfiumNative.FPDF_DestroyLibrary();
        }
    }

    private static RenderedDocument RenderPinnedDocument(
        byte[] pdfBytes,
        byte[] pdfDigest,
        IntPtr pinnedPdf)
    {
        // The null argument supplies no password; encrypted files fail here and are mapped by
        // MapLoadError.
        var document = PdfiumNative.FPDF_LoadMemDocument64(
            pinnedPdf,
            checked((nuint)pdfBytes.Length),
            null);
        if (document == IntPtr.Zero)
        {
            throw MapLoadError(PdfiumNative.FPDF_GetLastError());
        }
        try
        {
            var formType = PdfiumNative.FPDF_GetFormType(document);
            // Form types 2 and 3 are rejected as interactive content, which the message describes
            // as XFA.
            if (formType is 2 or 3)
            {
                throw new WorkerFailure(
                    WorkerStatus.UnsupportedInteractiveContent,
                    "This PDF contained an XFA form that local OCR cannot safely reproduce.",
                    0);
            }
            // Values outside 0–3 are unrecognized, so they are treated as an uninspectable
            // document rather than accepted.
            if (formType is < 0 or > 3)
            {
                throw new WorkerFailure(
                    WorkerStatus.InvalidPdf,
                    "The PDF form type could not be inspected safely.",
                    0);
            }
            var javaScriptActionCount =
                PdfiumNative.FPDFDoc_GetJavaScriptActionCount(document);
            // A negative count means the inspection itself failed. Any positive count rejects the
            // document.
            if (javaScriptActionCount < 0)
            {
                throw new WorkerFailure(
                    WorkerStatus.InvalidPdf,
                    "The PDF JavaScript actions could not be inspected safely.",
                    0);
            }
            if (javaScriptActionCount != 0)
            {
                throw new WorkerFailure(
                    WorkerStatus.UnsupportedInteractiveContent,
                    "This PDF contained JavaScript that local OCR cannot safely reproduce.",
                    0);
            }
            // The PdfPig pass runs before PDFium's page count is read. It raises its own
            // page-limit failure once it meets a 21st page.
            var declaredPageGeometry = InspectStaticDocument(pdfBytes);

            var pageCount = PdfiumNative.FPDF_GetPageCount(document);
            if (pageCount < 1)
            {
                throw new WorkerFailure(
                    WorkerStatus.InvalidPdf,
                    "The PDF did not contain a readable page.",
                    PdfiumNative.ErrorPage);
            }
            if (pageCount > MaxPages)
            {
                throw new WorkerFailure(
                    WorkerStatus.ResourceLimitExceeded,
                    $"The PDF exceeded the {MaxPages}-page local renderer limit.",
                    0);
            }
            // Equal counts let the PdfPig geometry list be indexed by the same zero-based page
            // index that PDFium uses.
            if (declaredPageGeometry.Count != pageCount)
            {
                throw new WorkerFailure(
                    WorkerStatus.InvalidPdf,
                    "The PDF page tree disagreed across independent parsers.",
                    0);
            }
            // A zero result rejects documents whose cross-reference table PDFium does not report
            // as valid.
            if (PdfiumNative.FPDF_DocumentHasValidCrossReferenceTable(document) == 0)
            {
                throw new WorkerFailure(
                    WorkerStatus.InvalidPdf,
                    "The PDF cross-reference table required repair and could not be inspected safely.",
                    0);
            }

            // Preflight checks every page's annotations, geometry and pixel budget first, so a
            // violation on a late page fails before any bitmap is allocated.
            var pagePlans = PreflightPages(document, declaredPageGeometry);
            var pages = new List<RenderedPage>(pageCount);
            var totalEncodedBytes = 0L;
            foreach (var plan in pagePlans)
            {
                // Pages are loaded again here because preflight closed each one after reading it.
                var page = LoadPage(document, plan.PageNumber - 1);
                try
                {
                    var rendered = RenderPage(page, plan);
                    // Written as a subtraction so the sum cannot overflow. For example, with 120
                    // MiB already used, a 9 MiB PNG exceeds the remaining 8 MiB and is rejected.
                    if (rendered.Png.Length > MaxTotalEncodedBytes - totalEncodedBytes)
                    {
                        throw new WorkerFailure(
                            WorkerStatus.ResourceLimitExceeded,
                            "The PDF exceeded the total encoded-page limit.",
                            0);
                    }
                    totalEncodedBytes += rendered.Png.Length;
                    pages.Add(new RenderedPage(
                        plan.PageNumber,
                        plan.PixelWidth,
                        plan.PixelHeight,
                        plan.DisplayWidthPoints,
                        plan.DisplayHeightPoints,
                        plan.MediaBox,
                        plan.DeclaredCropBox,
                        plan.VisibleBox,
                        plan.RotationQuarterTurns,
                        plan.DeviceToPage,
                        false,
                        rendered.RasterSha256,
                        rendered.PngSha256,
                        rendered.Png));
                }
                finally
                {
                    PdfiumNative.FPDF_ClosePage(page);
                }
            }
            // Returns the input digest, the input length and a read-only list of pages in document
            // order.
            return new RenderedDocument(pdfDigest, pdfBytes.LongLength, pages.AsReadOnly());
        }
        finally
        {
            PdfiumNative.FPDF_CloseDocument(document);
        }
    }

    private static IReadOnlyList<PagePlan> PreflightPages(
        IntPtr document,
        IReadOnlyList<DeclaredPageGeometry> declaredPageGeometry)
    {
        // Uses the PdfPig page count, which the caller has already required to equal PDFium's.
        var pageCount = declaredPageGeometry.Count;
        var plans = new List<PagePlan>(pageCount);
        var totalPixels = 0L;
        for (var pageIndex = 0; pageIndex < pageCount; pageIndex += 1)
        {
            var page = LoadPage(document, pageIndex);
            try
            {
                RejectInteractiveAnnotations(page, pageIndex + 1);
                var plan = ReadPagePlan(page, pageIndex + 1, declaredPageGeometry[pageIndex]);
                // Per-page pixels are counted in 64-bit. Each page must fit in what remains of the
                // 160,000,000-pixel budget before it is added.
                var pagePixels = checked((long)plan.PixelWidth * plan.PixelHeight);
                if (pagePixels > MaxTotalPixels - totalPixels)
                {
                    throw new WorkerFailure(
                        WorkerStatus.ResourceLimitExceeded,
                        "The PDF exceeded the total local renderer pixel limit.",
                        0);
                }
                totalPixels += pagePixels;
                plans.Add(plan);
            }
            finally
            {
                PdfiumNative.FPDF_ClosePage(page);
            }
        }
        return plans.AsReadOnly();
    }

    /// <summary>
    /// Builds a page plan from PDFium values, each cross-checked against the PdfPig declaration.
    /// The boxes stored in the plan are the PdfPig ones.
    /// </summary>
    private static PagePlan ReadPagePlan(
        IntPtr page,
        int pageNumber,
        DeclaredPageGeometry declaredGeometry)
    {
        // PDFium's width and height are compared below with the visible-box size after rotation.
        // They must therefore already describe the page as displayed.
        var widthPoints = PdfiumNative.FPDF_GetPageWidthF(page);
        var heightPoints = PdfiumNative.FPDF_GetPageHeightF(page);
        ValidatePositiveFinite(widthPoints, "The PDF page width was invalid.");
        ValidatePositiveFinite(heightPoints, "The PDF page height was invalid.");

        var mediaBox = GetRequiredMediaBox(page, pageNumber, declaredGeometry.MediaBox);
        var cropBox = GetOptionalCropBox(page, pageNumber, declaredGeometry.CropBox);
        // The expected visible box is computed from the declared boxes. PDFium's own bounding box
        // must then match it.
        var expectedVisibleBox = IntersectVisibleBox(mediaBox, cropBox, pageNumber);
        var visibleBox = GetRequiredVisibleBox(page, pageNumber, expectedVisibleBox);
        var rotation = PdfiumNative.FPDFPage_GetRotation(page);
        // The PDFium rotation must be 0–3 quarter turns and must equal the rotation that PdfPig
        // resolved, including inherited values.
        if (rotation is < 0 or > 3 || rotation != declaredGeometry.RotationQuarterTurns)
        {
            throw new WorkerFailure(
                WorkerStatus.InvalidPdf,
                $"Page {pageNumber} had inconsistent rotation metadata.",
                0);
        }
        // Odd quarter turns swap the axes. A visible box 612 wide and 792 tall with rotation 1
        // displays as 792 by 612.
        var displayWidthPoints = rotation % 2 == 0
            ? visibleBox.Right - visibleBox.Left
            : visibleBox.Top - visibleBox.Bottom;
        var displayHeightPoints = rotation % 2 == 0
            ? visibleBox.Top - visibleBox.Bottom
            : visibleBox.Right - visibleBox.Left;
        RequireClose(
            widthPoints,
            displayWidthPoints,
            pageNumber,
            "display width");
        RequireClose(
            heightPoints,
            displayHeightPoints,
            pageNumber,
            "display height");
        // A letter page of 612 × 792 points becomes 2,550 × 3,300 pixels, which is 8,415,000
        // pixels and under the per-page cap.
        var pixelWidth = ToPixelDimension(displayWidthPoints, pageNumber);
        var pixelHeight = ToPixelDimension(displayHeightPoints, pageNumber);
        if (checked((long)pixelWidth * pixelHeight) > MaxPixelsPerPage)
        {
            throw new WorkerFailure(
                WorkerStatus.ResourceLimitExceeded,
                $"Page {pageNumber} exceeded the local renderer pixel limit.",
                0);
        }

        // The transform is sampled with the same pixel size used for rendering, so plan
        // coordinates match the raster.
        var deviceToPage = GetDeviceToPageTransform(page, pixelWidth, pixelHeight, pageNumber);
        return new PagePlan(
            pageNumber,
            pixelWidth,
            pixelHeight,
            displayWidthPoints,
            displayHeightPoints,
            mediaBox,
            cropBox,
            visibleBox,
            rotation,
            deviceToPage);
    }

    /// <summary>
    /// Renders one page into a BGRX bitmap of the planned size and returns the encoder's result.
    /// The progressive render is closed and the bitmap destroyed on every exit.
    /// </summary>
    private static PngEncodingResult RenderPage(IntPtr page, PagePlan plan)
    {
        var bitmap = PdfiumNative.FPDFBitmap_CreateEx(
            plan.PixelWidth,
            plan.PixelHeight,
            PdfiumNative.BitmapFormat.Bgrx,
            IntPtr.Zero,
            0);
        if (bitmap == IntPtr.Zero)
        {
            throw new WorkerFailure(
                WorkerStatus.RenderFailed,
                $"Page {plan.PageNumber} could not allocate a render surface.",
                0);
        }
        var renderActive = false;
        try
        {
            // Confirms that PDFium honored the requested format and size, then fills the surface
            // with white. A zero return from FillRect counts as a failure.
            if (PdfiumNative.FPDFBitmap_GetFormat(bitmap) != PdfiumNative.BitmapFormat.Bgrx ||
                PdfiumNative.FPDFBitmap_GetWidth(bitmap) != plan.PixelWidth ||
                PdfiumNative.FPDFBitmap_GetHeight(bitmap) != plan.PixelHeight ||
                PdfiumNative.FPDFBitmap_FillRect(
                    bitmap,
                    0,
                    0,
                    plan.PixelWidth,
                    plan.PixelHeight,
                    WhiteArgb) == 0)
            {
                throw new WorkerFailure(
                    WorkerStatus.RenderFailed,
                    $"Page {plan.PageNumber} could not initialize its render surface.",
                    0);
            }
            var pause = new PdfiumNative.Pause
            {
                Version = 1,
                NeedToPauseNow = NeverPause,
                User = IntPtr.Zero
            };
            // Renders into the whole bitmap from offset 0,0 with an extra rotation of 0. The
            // plan's pixel size already reflects the page's own rotation.
            var status = PdfiumNative.FPDF_RenderPageBitmap_Start(
                bitmap,
                page,
                0,
                0,
                plan.PixelWidth,
                plan.PixelHeight,
                0,
                0x201,
                ref pause);
            // Set only after Start, so the finally block calls FPDF_RenderPage_Close exactly when
            // a progressive render was begun.
            renderActive = true;
            // Because NeverPause returns 0, Start normally finishes in one call. The loop still
            // continues at most 1,024 times before giving up.
            for (
                var continuations = 0;
                status == ProgressiveRenderToBeContinued &&
                    continuations < MaxProgressiveRenderContinuations;
                continuations += 1)
            {
                status = PdfiumNative.FPDF_RenderPage_Continue(page, ref pause);
            }
            // Anything but Done is rejected, whether that is a failure code or a render still
            // unfinished after the continuation cap.
            if (status != ProgressiveRenderDone)
            {
                throw new WorkerFailure(
                    WorkerStatus.InvalidPdf,
                    $"Page {plan.PageNumber} content could not be rendered completely.",
                    0);
            }
            var buffer = PdfiumNative.FPDFBitmap_GetBuffer(bitmap);
            var stride = PdfiumNative.FPDFBitmap_GetStride(bitmap);
            // BGRX uses four bytes per pixel, so every row needs at least width × 4 bytes. The
            // encoder reads rows one stride apart.
            var minimumStride = checked(plan.PixelWidth * 4);
            if (buffer == IntPtr.Zero || stride < minimumStride)
            {
                throw new WorkerFailure(
                    WorkerStatus.RenderFailed,
                    $"Page {plan.PageNumber} returned an invalid render surface.",
                    0);
            }

            return StreamingPngEncoder.EncodeBgrx(
                buffer,
                stride,
                plan.PixelWidth,
                plan.PixelHeight,
                MaxEncodedBytesPerPage);
        }
        finally
        {
            // The progressive render is closed before its bitmap is destroyed.
            if (renderActive)
            {
                PdfiumNative.FPDF_RenderPage_Close(page);
            }
            PdfiumNative.FPDFBitmap_Destroy(bitmap);
        }
    }

    /// <summary>
    /// Takes a zero-based index. A failure reports the one-based page number with PDFium's page
    /// error code.
    /// </summary>
    private static IntPtr LoadPage(IntPtr document, int pageIndex)
    {
        var page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
        if (page != IntPtr.Zero)
        {
            return page;
        }
        throw new WorkerFailure(
            WorkerStatus.InvalidPdf,
            $"Page {pageIndex + 1} could not be read.",
            PdfiumNative.ErrorPage);
    }

    /// <summary>
    /// Rejects a page with an Open or Close page action, with a listed annotation subtype, or with
    /// any annotation carrying an A or AA entry.
    /// </summary>
    private static void RejectInteractiveAnnotations(IntPtr page, int pageNumber)
    {
        // Page Open/Close actions are executable behavior, unlike display
        // annotations.
        if (PdfiumNative.FPDF_GetPageAAction(
                page,
                PdfiumNative.PageAdditionalActions.Open) != IntPtr.Zero ||
            PdfiumNative.FPDF_GetPageAAction(
                page,
                PdfiumNative.PageAdditionalActions.Close) != IntPtr.Zero)
        {
            throw new WorkerFailure(
                WorkerStatus.UnsupportedInteractiveContent,
                $"Page {pageNumber} contained actions that local OCR cannot safely reproduce.",
                0);
        }
        // A negative count means inspection failed. Counts above 10,000 are refused before any
        // annotation is opened.
        var annotationCount = PdfiumNative.FPDFPage_GetAnnotCount(page);
        if (annotationCount < 0)
        {
            throw new WorkerFailure(
                WorkerStatus.InvalidPdf,
                $"Page {pageNumber} annotations could not be inspected.",
                0);
        }
        if (annotationCount > MaxAnnotationsPerPage)
        {
            throw new WorkerFailure(
                WorkerStatus.ResourceLimitExceeded,
                $"Page {pageNumber} exceeded the annotation inspection limit.",
                0);
        }

        for (var annotationIndex = 0; annotationIndex < annotationCount; annotationIndex += 1)
        {
            // Each annotation handle is closed in the finally block before the decision is made,
            // so a rejection cannot leak it.
            var annotation = PdfiumNative.FPDFPage_GetAnnot(page, annotationIndex);
            if (annotation == IntPtr.Zero)
            {
                throw new WorkerFailure(
                    WorkerStatus.InvalidPdf,
                    $"Page {pageNumber} annotations could not be inspected.",
                    0);
            }
            int subtype;
            bool hasInteractiveAction;
            try
            {
                subtype = PdfiumNative.FPDFAnnot_GetSubtype(annotation);
                hasInteractiveAction =
                    PdfiumNative.FPDFAnnot_HasKey(annotation, "A") != 0 ||
                    PdfiumNative.FPDFAnnot_HasKey(annotation, "AA") != 0;
            }
            finally
            {
                PdfiumNative.FPDFPage_CloseAnnot(annotation);
            }
            if (RejectedAnnotationSubtypes.Contains(subtype) || hasInteractiveAction)
            {
                throw new WorkerFailure(
                    WorkerStatus.UnsupportedInteractiveContent,
                    $"Page {pageNumber} contained interactive content that local OCR cannot safely reproduce.",
                    0);
            }
        }
    }

    /// <summary>
    /// Opens the bytes with PdfPig and rejects catalog-level OpenAction and AA entries and
    /// form-field actions. It then walks the page tree, collecting per-page geometry in document
    /// order, and finally rejects pages whose images PdfPig reports as inline.
    /// </summary>
    private static IReadOnlyList<DeclaredPageGeometry> InspectStaticDocument(byte[] pdfBytes)
    {
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(pdfBytes);
            var catalog = document.Structure.Catalog.CatalogDictionary;
            if (catalog.ContainsKey(NameToken.Create("OpenAction")) ||
                catalog.ContainsKey(NameToken.Create("AA")))
            {
                throw new WorkerFailure(
                    WorkerStatus.UnsupportedInteractiveContent,
                    "This PDF contained document actions that local OCR cannot safely reproduce.",
                    0);
            }
            RejectAcroFormActions(catalog, document.Structure);
            var declaredPageGeometry = ValidatePageRenderStreams(catalog, document.Structure);
            for (var pageNumber = 1; pageNumber <= declaredPageGeometry.Count; pageNumber += 1)
            {
                if (document.GetPage(pageNumber).GetImages()
                    .Any(static image => image.IsInlineImage))
                {
                    throw InvalidPageContent();
                }
            }
            return declaredPageGeometry;
        }
        catch (WorkerFailure)
        {
            throw;
        }
        catch (OutOfMemoryException)
        {
            throw;
        }
        catch (Exception)
        {
            // Malformed catalog trees must produce the same explicit,
            // fail-closed contract as malformed native documents.
            throw new WorkerFailure(
                WorkerStatus.InvalidPdf,
                "The PDF catalog actions could not be inspected safely.",
                0);
        }
    }

    /// <summary>
    /// Walks the AcroForm field tree depth-first with an explicit stack and rejects any field with
    /// an A or AA entry. A document without AcroForm returns at once, but an AcroForm without
    /// Fields is invalid.
    /// </summary>
    private static void RejectAcroFormActions(
        DictionaryToken catalog,
        UglyToad.PdfPig.Structure structure)
    {
        var acroFormName = NameToken.Create("AcroForm");
        if (!catalog.TryGet(acroFormName, out var acroFormToken))
        {
            return;
        }
        // The reference set is shared across the whole walk. Any indirect object reached twice,
        // through a cycle or a shared kid, therefore fails the walk.
        var resolvedReferences = new HashSet<IndirectReference>();
        var acroForm = ResolveAcroFormToken<DictionaryToken>(
            acroFormToken,
            structure,
            resolvedReferences);
        var fieldsName = NameToken.Create("Fields");
        if (!acroForm.TryGet(fieldsName, out var fieldsToken))
        {
            throw InvalidAcroForm();
        }
        var fields = ResolveAcroFormToken<ArrayToken>(fieldsToken, structure, resolvedReferences);
        if (fields.Length > MaxAcroFormFieldCount)
        {
            throw InvalidAcroForm();
        }
        var pending = new Stack<(IToken Token, int Depth)>();
        PushAcroFormFields(fields, 1, pending, 0);
        var visitedNodeCount = 0;
        var aName = NameToken.Create("A");
        var additionalActionsName = NameToken.Create("AA");
        var kidsName = NameToken.Create("Kids");
        while (pending.TryPop(out var item))
        {
            // The pre-increment counts the node being processed, so the 4,097th node fails even if
            // it was pushed within capacity.
            if (item.Depth > MaxAcroFormFieldDepth ||
                ++visitedNodeCount > MaxAcroFormFieldCount)
            {
                throw InvalidAcroForm();
            }
            var field = ResolveAcroFormToken<DictionaryToken>(
                item.Token,
                structure,
                resolvedReferences);
            if (field.ContainsKey(aName) || field.ContainsKey(additionalActionsName))
            {
                throw new WorkerFailure(
                    WorkerStatus.UnsupportedInteractiveContent,
                    "This PDF contained form-field actions that local OCR cannot safely reproduce.",
                    0);
            }
            // Kids are resolved to an array and pushed one level deeper. PushAcroFormFields
            // rejects them if they would overrun the node budget.
            if (field.TryGet(kidsName, out var kidsToken))
            {
                PushAcroFormFields(
                    ResolveAcroFormToken<ArrayToken>(kidsToken, structure, resolvedReferences),
                    item.Depth + 1,
                    pending,
                    visitedNodeCount);
            }
        }
    }

    /// <summary>
    /// Refuses a push unless processed plus pending plus new entries fit in 4,096. For example,
    /// 4,000 processed, 50 pending and 50 kids leaves room for only 46, so it fails.
    /// </summary>
    private static void PushAcroFormFields(
        ArrayToken fields,
        int depth,
        Stack<(IToken Token, int Depth)> pending,
        int processedCount)
    {
        if (fields.Length > MaxAcroFormFieldCount - processedCount - pending.Count)
        {
            throw InvalidAcroForm();
        }
        // Pushed in reverse so that popping visits fields in array order.
        for (var index = fields.Length - 1; index >= 0; index -= 1)
        {
            pending.Push((fields[index], depth));
        }
    }

    /// <summary>
    /// Follows a chain of indirect references for at most 64 steps, recording each reference in the
    /// caller's set, and requires the final token to be of type T.
    /// </summary>
    private static T ResolveAcroFormToken<T>(
        IToken token,
        UglyToad.PdfPig.Structure structure,
        HashSet<IndirectReference> resolvedReferences)
        where T : class, IToken
    {
        var steps = 0;
        while (token is IndirectReferenceToken reference)
        {
            if (++steps > MaxAcroFormFieldDepth || !resolvedReferences.Add(reference.Data))
            {
                throw InvalidAcroForm();
            }
            token = structure.GetObject(reference.Data).Data;
        }
        return token is T resolved ? resolved : throw InvalidAcroForm();
    }

    private static WorkerFailure InvalidAcroForm() =>
        new(WorkerStatus.InvalidPdf, "The PDF form actions could not be inspected safely.", 0);

    /// <summary>
    /// Walks the page tree from the catalog's Pages entry with an explicit stack. Each node passes
    /// Resources, MediaBox, CropBox and Rotate down to its kids. The walk returns one geometry
    /// record per Page leaf, in document order, after validating what each page reaches through
    /// Contents, Resources and Annots.
    /// </summary>
    private static IReadOnlyList<DeclaredPageGeometry> ValidatePageRenderStreams(
        DictionaryToken catalog,
        UglyToad.PdfPig.Structure structure)
    {
        var pagesName = NameToken.Create("Pages");
        if (!catalog.TryGet(pagesName, out var rootToken))
        {
            throw InvalidPageContent();
        }
        var pending = new Stack<(
            IToken Token,
            IToken? InheritedResources,
            IToken? InheritedMediaBox,
            IToken? InheritedCropBox,
            IToken? InheritedRotation,
            int Depth)>();
        // The root starts at depth 1 with nothing inherited.
        pending.Push((rootToken, null, null, null, null, 1));
        var resolvedReferences = new HashSet<IndirectReference>();
        // Tree nodes use resolvedReferences, which rejects repeats. Render objects use
        // visitedReferences, so an object shared by several pages is validated only once.
        var visitedReferences = new HashSet<IndirectReference>();
        var declaredPageGeometry = new List<DeclaredPageGeometry>();
        // A single counter covers tree nodes and render tokens alike, so both draw on one
        // 16,384-node budget.
        var visitedNodeCount = 0;
        var typeName = NameToken.Create("Type");
        var kidsName = NameToken.Create("Kids");
        var resourcesName = NameToken.Create("Resources");
        var contentsName = NameToken.Create("Contents");
        var annotationsName = NameToken.Create("Annots");
        var mediaBoxName = NameToken.Create("MediaBox");
        var cropBoxName = NameToken.Create("CropBox");
        var rotateName = NameToken.Create("Rotate");
        var userUnitName = NameToken.Create("UserUnit");
        while (pending.TryPop(out var item))
        {
            if (item.Depth > MaxSecondaryParserDepth || ++visitedNodeCount > MaxSecondaryParserNodeCount)
            {
                throw InvalidPageContent();
            }
            // Passing true rejects a page-tree node reached twice, such as a cycle or a kid listed
            // under two parents.
            var dictionary = ResolveSecondaryToken(item.Token, structure, resolvedReferences, true) as DictionaryToken;
            if (dictionary is null ||
                !dictionary.TryGet(typeName, out var typeToken) ||
                ResolveSecondaryValue(typeToken, structure) is not NameToken type)
            {
                throw InvalidPageContent();
            }
            // An entry on the node itself overrides the inherited value. Otherwise the value from
            // the nearest ancestor that set it is carried down.
            var resources = dictionary.TryGet(resourcesName, out var ownResources)
                ? ownResources
                : item.InheritedResources;
            var mediaBox = dictionary.TryGet(mediaBoxName, out var ownMediaBox)
                ? ownMediaBox
                : item.InheritedMediaBox;
            var cropBox = dictionary.TryGet(cropBoxName, out var ownCropBox)
                ? ownCropBox
                : item.InheritedCropBox;
            var rotation = dictionary.TryGet(rotateName, out var ownRotation)
                ? ownRotation
                : item.InheritedRotation;
            // An intermediate node must have a non-empty Kids array. Its kids are pushed in
            // reverse so pages pop in document order, which keeps list index i aligned with PDFium
            // page i.
            if (type.Data == "Pages")
            {
                if (!dictionary.TryGet(kidsName, out var kidsToken) ||
                    ResolveSecondaryValue(kidsToken, structure) is not ArrayToken kids ||
                    kids.Length == 0)
                {
                    throw InvalidPageContent();
                }
                for (var index = kids.Length - 1; index >= 0; index -= 1)
                {
                    pending.Push((kids[index], resources, mediaBox, cropBox, rotation, item.Depth + 1));
                }
                continue;
            }
            // Besides wrong types, this rejects a page with no own or inherited MediaBox; a 21st
            // page is then rejected as over the page limit before its boxes are read.
            if (!string.Equals(type.Data, "Page", StringComparison.Ordinal) ||
                mediaBox is null)
            {
                throw InvalidPageContent();
            }
            if (declaredPageGeometry.Count >= MaxPages)
            {
                throw new WorkerFailure(
                    WorkerStatus.ResourceLimitExceeded,
                    $"The PDF exceeded the {MaxPages}-page local renderer limit.",
                    0);
            }
            // PDFium and PdfPig must describe the same one-to-one page tree;
            // otherwise the native raster could be OCRed with another page's
            // text and metadata.
            if (dictionary.TryGet(userUnitName, out var userUnitToken))
            {
                // A UserUnit entry, if present, must resolve to exactly 1; any other scale is
                // rejected.
                var userUnit = ResolveSecondaryValue(userUnitToken, structure) as NumericToken;
                if (userUnit is null || !double.IsFinite(userUnit.Double) || userUnit.Double != 1)
                {
                    throw InvalidPageContent();
                }
            }
            var pageNumber = declaredPageGeometry.Count + 1;
            var declaredMediaBox = ReadSecondaryBox(mediaBox, structure, pageNumber, "media");
            // A missing crop box stays null. Rotation defaults to 0 when no node on the path sets
            // Rotate.
            var declaredCropBox = cropBox is null ? (PdfBox?)null : ReadSecondaryBox(cropBox, structure, pageNumber, "crop");
            var declaredRotation = ReadSecondaryRotation(rotation, structure);
            declaredPageGeometry.Add(new DeclaredPageGeometry(
                declaredMediaBox,
                declaredCropBox,
                declaredRotation));

            if (dictionary.TryGet(contentsName, out var contents))
            {
                // Validation of reachable objects starts at depth 1 and shares the page walk's
                // node counter.
                ValidateReachableRenderToken(contents, structure, visitedReferences, 1, ref visitedNodeCount);
            }
            if (resources is not null)
            {
                ValidateReachableRenderToken(resources, structure, visitedReferences, 1, ref visitedNodeCount);
            }
            if (dictionary.TryGet(annotationsName, out var annotations))
            {
                ValidateReachableRenderToken(annotations, structure, visitedReferences, 1, ref visitedNodeCount);
            }
        }
        // A tree that yields no Page leaves is rejected.
        if (declaredPageGeometry.Count == 0)
        {
            throw InvalidPageContent();
        }
        return declaredPageGeometry.AsReadOnly();
    }

    private static PdfBox ReadSecondaryBox(
        IToken token,
        UglyToad.PdfPig.Structure structure,
        int pageNumber,
        string boxName)
    {
        if (ResolveSecondaryValue(token, structure) is not ArrayToken points || points.Length != 4)
        {
            throw InvalidPageContent();
        }
        var values = new double[4];
        for (var index = 0; index < values.Length; index += 1)
        {
            if (ResolveSecondaryValue(points[index], structure) is not NumericToken coordinate)
            {
                throw InvalidPageContent();
            }
            values[index] = coordinate.Double;
        }
        // Corners are normalized, so the array [612 792 0 0] becomes left 0, bottom 0, right 612,
        // top 792 before validation.
        return ValidateBox(new PdfBox(
            Math.Min(values[0], values[2]),
            Math.Min(values[1], values[3]),
            Math.Max(values[0], values[2]),
            Math.Max(values[1], values[3])), pageNumber, boxName);
    }

    /// <summary>
    /// Requires an integer multiple of 90 and reduces it to 0–3 quarter turns. For example, 450
    /// gives 5 % 4 = 1, and -90 gives -1, which becomes 3. A value of 45 is rejected.
    /// </summary>
    private static int ReadSecondaryRotation(IToken? token, UglyToad.PdfPig.Structure structure)
    {
        if (token is null)
        {
            return 0;
        }
        if (ResolveSecondaryValue(token, structure) is not NumericToken rotation ||
            rotation.HasDecimalPlaces ||
            rotation.Long % 90 != 0)
        {
            throw InvalidPageContent();
        }
        var quarterTurns = rotation.Long / 90 % 4;
        if (quarterTurns < 0)
        {
            quarterTurns += 4;
        }
        return checked((int)quarterTurns);
    }

    /// <summary>
    /// Uses a fresh set on each call, so it catches a cycle only within one reference chain, and at
    /// most 128 steps.
    /// </summary>
    private static IToken ResolveSecondaryValue(
        IToken token,
        UglyToad.PdfPig.Structure structure)
    {
        var resolvedReferences = new HashSet<IndirectReference>();
        var steps = 0;
        while (token is IndirectReferenceToken reference)
        {
            if (++steps > MaxSecondaryParserDepth || !resolvedReferences.Add(reference.Data))
            {
                throw InvalidPageContent();
            }
            token = structure.GetObject(reference.Data).Data;
        }
        return token;
    }

    /// <summary>
    /// Recursively visits dictionary values, array elements and stream dictionaries, following each
    /// indirect reference once. Reachable streams are decode-checked. Other tokens, such as names
    /// and numbers, end the recursion.
    /// </summary>
    private static void ValidateReachableRenderToken(
        IToken token,
        UglyToad.PdfPig.Structure structure,
        HashSet<IndirectReference> visitedReferences,
        int depth,
        ref int nodeCount)
    {
        if (depth > MaxSecondaryParserDepth || ++nodeCount > MaxSecondaryParserNodeCount)
        {
            throw InvalidPageContent();
        }
        if (token is IndirectReferenceToken reference)
        {
            // A revisited definition was already validated on its first visit.
            if (!visitedReferences.Add(reference.Data))
            {
                return;
            }
            token = structure.GetObject(reference.Data).Data;
        }
        IEnumerable<IToken>? children;
        // The stream's filters are checked before its dictionary entries are visited.
        if (token is StreamToken stream)
        {
            DecodeSecondaryStream(stream);
            children = stream.StreamDictionary.Data.Values;
        }
        else if (token is DictionaryToken dictionary)
        {
            children = dictionary.Data.Values;
        }
        else
        {
            children = (token as ArrayToken)?.Data;
        }
        if (children is null)
        {
            return;
        }
        foreach (var child in children)
        {
            ValidateReachableRenderToken(child, structure, visitedReferences, depth + 1, ref nodeCount);
        }
    }


    /// <summary>
    /// Decodes a stream's filters up to its last Flate stage, checking each Flate input strictly.
    /// For example, with [ASCIIHex, Flate], ASCIIHex is decoded and its output is checked and not
    /// inflated further. With [Flate, DCT], the Flate stage is checked and then rejected because it
    /// is not the last filter. Streams with no Flate filter are left unchecked.
    /// </summary>
    private static void DecodeSecondaryStream(StreamToken stream)
    {
        var provider = DefaultFilterProvider.Instance;
        var filters = provider.GetFilters(stream.StreamDictionary);
        var lastFlateIndex = -1;
        for (var index = 0; index < filters.Count; index += 1)
        {
            if (filters[index] is FlateFilter)
            {
                lastFlateIndex = index;
            }
        }
        if (lastFlateIndex < 0)
        {
            return;
        }
        var decoded = stream.Data;
        for (var index = 0; index <= lastFlateIndex; index += 1)
        {
            var filter = filters[index];
            if (filter is FlateFilter)
            {
                // Revalidate each Flate stage, including its Adler-32
                // checksum, before decoding any further.
                ValidateStrictFlateStream(decoded);
                if (index == lastFlateIndex)
                {
                    if (index != filters.Count - 1)
                    {
                        throw InvalidPageContent();
                    }
                    return;
                }
            }
            // A filter that PdfPig cannot decode, and that lies before the last Flate stage, makes
            // the page content invalid.
            if (!filter.IsSupported)
            {
                throw InvalidPageContent();
            }
            // Each intermediate result is limited to 80 MiB before the next stage runs.
            decoded = filter.Decode(decoded, stream.StreamDictionary, provider, index);
            if (decoded.Length > MaxSecondaryDecodedStreamBytes)
            {
                throw InvalidPageContent();
            }
        }
    }

    /// <summary>
    /// Checks a zlib stream against the header rules of RFC 1950, inflates it with a cap of 80 MiB,
    /// and compares its own Adler-32 of the output with the four-byte trailer.
    /// </summary>
    private static void ValidateStrictFlateStream(Memory<byte> encoded)
    {
        var bytes = encoded.Span;
        // Two header bytes plus a four-byte trailer is the smallest zlib stream this method will
        // accept.
        if (bytes.Length < 6)
        {
            throw InvalidPageContent();
        }
        var cmf = bytes[0];
        var flg = bytes[1];
        // The method must be deflate (8) with a window field of at most 7. The two header bytes,
        // read as a big-endian value, must be divisible by 31, and no preset dictionary flag may
        // be set.
        if ((cmf & 0x0F) != 8 || (cmf >> 4) > 7 || ((cmf << 8) | flg) % 31 != 0 || (flg & 0x20) != 0)
        {
            throw InvalidPageContent();
        }
        // The expected checksum is taken from the last four bytes of the buffer, so those bytes
        // must be the trailer itself.
        var expectedAdler = BinaryPrimitives.ReadUInt32BigEndian(bytes[^4..]);
        using var compressed = new MemoryStream(encoded.ToArray(), writable: false);
        using var inflater = new ZLibStream(compressed, CompressionMode.Decompress, leaveOpen: false);
        Span<byte> buffer = stackalloc byte[MaxSecondaryParserNodeCount];
        var total = 0;
        const uint adlerModulus = 65_521;
        var low = 1u;
        var high = 0u;
        // The output is inflated in 16,384-byte pieces. The running total is checked after each
        // read so the size cap applies before the checksum work.
        for (int read; (read = inflater.Read(buffer)) != 0;)
        {
            total = checked(total + read);
            if (total > MaxSecondaryDecodedStreamBytes)
            {
                throw InvalidPageContent();
            }
            for (var offset = 0; offset < read;)
            {
                // 5552 is the largest run for which Adler-32's delayed modulo
                // cannot overflow the 32-bit accumulators.
                var stop = Math.Min(offset + 5_552, read);
                for (; offset < stop; offset += 1)
                {
                    low += buffer[offset];
                    high += low;
                }
                low %= adlerModulus;
                high %= adlerModulus;
            }
        }
        // For a single output byte of 0x61, low = 98 and high = 98, giving 0x00620062.
        if (((high << 16) | low) != expectedAdler)
        {
            throw InvalidPageContent();
        }
    }

    /// <summary>
    /// Follows a reference chain for at most 128 steps, adding each reference to the given set.
    /// With rejectRepeatedReference, a reference already in the set fails; otherwise that object is
    /// returned without following it further.
    /// </summary>
    private static IToken ResolveSecondaryToken(
        IToken token,
        UglyToad.PdfPig.Structure structure,
        HashSet<IndirectReference> visitedReferences,
        bool rejectRepeatedReference)
    {
        var steps = 0;
        while (token is IndirectReferenceToken reference)
        {
            if (++steps > MaxSecondaryParserDepth)
            {
                throw InvalidPageContent();
            }
            if (!visitedReferences.Add(reference.Data))
            {
                if (rejectRepeatedReference)
                {
                    throw InvalidPageContent();
                }
                return structure.GetObject(reference.Data).Data;
            }
            token = structure.GetObject(reference.Data).Data;
        }
        return token;
    }

    private static WorkerFailure InvalidPageContent() =>
        new(WorkerStatus.InvalidPdf, "The PDF page content could not be inspected safely.", 0);

    /// <summary>
    /// When PDFium reports a media box, it must match the PdfPig box within tolerance. If PDFium
    /// reports none, the declared box is used unchecked. The PdfPig box is returned in either case.
    /// </summary>
    private static PdfBox GetRequiredMediaBox(
        IntPtr page,
        int pageNumber,
        PdfBox declaredMediaBox)
    {
        if (PdfiumNative.FPDFPage_GetMediaBox(
                page,
                out var left,
                out var bottom,
                out var right,
                out var top) == 0)
        {
            return declaredMediaBox;
        }
        var nativeMediaBox = ValidateBox(
            new PdfBox(left, bottom, right, top),
            pageNumber,
            "media");
        RequireBoxesClose(nativeMediaBox, declaredMediaBox, pageNumber, "media box");
        return declaredMediaBox;
    }

    /// <summary>
    /// When PDFium reports no crop box, the declared value is returned as is, whether or not it is
    /// null. When PDFium reports one, PdfPig must have one too and the two must agree.
    /// </summary>
    private static PdfBox? GetOptionalCropBox(
        IntPtr page,
        int pageNumber,
        PdfBox? declaredCropBox)
    {
        if (PdfiumNative.FPDFPage_GetCropBox(
                page,
                out var left,
                out var bottom,
                out var right,
                out var top) == 0)
        {
            return declaredCropBox;
        }
        if (declaredCropBox is null)
        {
            // PDFium reported a crop box that PdfPig did not find; the
            // disagreement is treated as inconsistent metadata.
            throw new WorkerFailure(
                WorkerStatus.InvalidPdf,
                $"Page {pageNumber} had inconsistent crop-box metadata.",
                0);
        }
        var nativeCropBox = ValidateBox(
            new PdfBox(left, bottom, right, top),
            pageNumber,
            "crop");
        RequireBoxesClose(nativeCropBox, declaredCropBox.Value, pageNumber, "crop box");
        return declaredCropBox;
    }

    /// <summary>
    /// PDFium's page bounding box is mandatory and must agree with the expected intersection within
    /// tolerance.
    /// </summary>
    private static PdfBox GetRequiredVisibleBox(
        IntPtr page,
        int pageNumber,
        PdfBox expectedVisibleBox)
    {
        if (PdfiumNative.FPDF_GetPageBoundingBox(page, out var box) == 0)
        {
            throw new WorkerFailure(
                WorkerStatus.InvalidPdf,
                $"Page {pageNumber} did not have a readable visible box.",
                0);
        }
        var nativeVisibleBox = ValidateBox(
            new PdfBox(box.Left, box.Bottom, box.Right, box.Top),
            pageNumber,
            "visible");
        // The visible box must be the media/crop intersection; a native
        // disagreement is rejected rather than substituted.
        RequireBoxesClose(nativeVisibleBox, expectedVisibleBox, pageNumber, "visible box");
        return expectedVisibleBox;
    }

    /// <summary>
    /// With no crop box the media box is visible. For example, media 0 0 612 792 and crop 10 10 700
    /// 700 give 10 10 612 700. Boxes that do not overlap fail ValidateBox.
    /// </summary>
    private static PdfBox IntersectVisibleBox(
        PdfBox mediaBox,
        PdfBox? cropBox,
        int pageNumber)
    {
        if (cropBox is null)
        {
            return mediaBox;
        }
        return ValidateBox(
            new PdfBox(
                Math.Max(mediaBox.Left, cropBox.Value.Left),
                Math.Max(mediaBox.Bottom, cropBox.Value.Bottom),
                Math.Min(mediaBox.Right, cropBox.Value.Right),
                Math.Min(mediaBox.Top, cropBox.Value.Top)),
            pageNumber,
            "visible");
    }

    /// <summary>
    /// Compares all four edges; the first one outside tolerance throws.
    /// </summary>
    private static void RequireBoxesClose(
        PdfBox actual,
        PdfBox expected,
        int pageNumber,
        string description)
    {
        RequireClose(actual.Left, expected.Left, pageNumber, description);
        RequireClose(actual.Bottom, expected.Bottom, pageNumber, description);
        RequireClose(actual.Right, expected.Right, pageNumber, description);
        RequireClose(actual.Top, expected.Top, pageNumber, description);
    }

    private static void RequireClose(
        double actual,
        double expected,
        int pageNumber,
        string description)
    {
        // Against 612, a value of 612.005 passes and 612.02 fails.
        if (Math.Abs(actual - expected) > NativeGeometryTolerancePoints)
        {
            throw new WorkerFailure(
                WorkerStatus.InvalidPdf,
                $"Page {pageNumber} had inconsistent {description} metadata.",
                0);
        }
    }

    /// <summary>
    /// Treats the device-to-page mapping as affine. It samples the origin and one-pixel steps along
    /// x and y to obtain the offset and both column vectors.
    /// </summary>
    private static DeviceToPageTransform GetDeviceToPageTransform(
        IntPtr page,
        int pixelWidth,
        int pixelHeight,
        int pageNumber)
    {
        var origin = DeviceToPage(page, pixelWidth, pixelHeight, 0, 0, pageNumber);
        var xStep = DeviceToPage(page, pixelWidth, pixelHeight, 1, 0, pageNumber);
        var yStep = DeviceToPage(page, pixelWidth, pixelHeight, 0, 1, pageNumber);
        return new DeviceToPageTransform(
            origin.X,
            origin.Y,
            xStep.X - origin.X,
            xStep.Y - origin.Y,
            yStep.X - origin.X,
            yStep.Y - origin.Y);
    }

    private static (double X, double Y) DeviceToPage(
        IntPtr page,
        int pixelWidth,
        int pixelHeight,
        int deviceX,
        int deviceY,
        int pageNumber)
    {
        // Uses the same full-bitmap viewport and rotation 0 as the render call. It rejects a
        // failed call or non-finite output.
        if (PdfiumNative.FPDF_DeviceToPage(
                page,
                0,
                0,
                pixelWidth,
                pixelHeight,
                0,
                deviceX,
                deviceY,
                out var x,
                out var y) == 0 ||
            !double.IsFinite(x) ||
            !double.IsFinite(y))
        {
            throw new WorkerFailure(
                WorkerStatus.InvalidPdf,
                $"Page {pageNumber} did not have a stable coordinate transform.",
                0);
        }
        return (x, y);
    }

    private static PdfBox ValidateBox(PdfBox box, int pageNumber, string boxName)
    {
        // Requires finite edges with positive width and height. The same box is returned so that
        // calls can be chained.
        if (!double.IsFinite(box.Left) ||
            !double.IsFinite(box.Bottom) ||
            !double.IsFinite(box.Right) ||
            !double.IsFinite(box.Top) ||
            box.Right <= box.Left ||
            box.Top <= box.Bottom)
        {
            throw new WorkerFailure(
                WorkerStatus.InvalidPdf,
                $"Page {pageNumber} had an invalid {boxName} box.",
                0);
        }
        return box;
    }

    private static int ToPixelDimension(double points, int pageNumber)
    {
        // Rounds up, so 100.1 points gives 417.08 and becomes 418 pixels. The result must be
        // 1–10,000.
        var pixels = Math.Ceiling(points * RasterDpi / 72.0);
        if (!double.IsFinite(pixels) || pixels < 1 || pixels > MaxPixelDimension)
        {
            throw new WorkerFailure(
                WorkerStatus.ResourceLimitExceeded,
                $"Page {pageNumber} exceeded the local renderer dimension limit.",
                0);
        }
        return checked((int)pixels);
    }

    private static void ValidatePositiveFinite(double value, string message)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new WorkerFailure(WorkerStatus.InvalidPdf, message, 0);
        }
    }

    /// <summary>
    /// Maps PDFium load error codes to worker statuses and keeps the raw code. Unrecognized codes
    /// become RenderFailed.
    /// </summary>
    private static WorkerFailure MapLoadError(uint error) => error switch
    {
        PdfiumNative.ErrorPassword => new WorkerFailure(
            WorkerStatus.PasswordRequired,
            "This PDF requires a password before it can be read locally.",
            error),
        PdfiumNative.ErrorSecurity => new WorkerFailure(
            WorkerStatus.UnsupportedSecurity,
            "This PDF uses a security scheme that the local renderer does not support.",
            error),
        PdfiumNative.ErrorFormat or PdfiumNative.ErrorFile or PdfiumNative.ErrorPage =>
            new WorkerFailure(
                WorkerStatus.InvalidPdf,
                "The uploaded file was not a readable PDF.",
                error),
        _ => new WorkerFailure(
            WorkerStatus.RenderFailed,
            "The local PDF renderer could not open this file.",
            error)
    };
}
