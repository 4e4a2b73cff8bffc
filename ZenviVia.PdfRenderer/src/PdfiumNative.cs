/*
 * Declares the P/Invoke surface for the PDFium native library and binds it to one exact file. The
 * static constructor installs a resolver for this assembly. The first pdfium import, or an
 * explicit PreloadExactNativeLibrary, then loads the library from the fully qualified path in
 * GPM_PDFIUM_NATIVE_LIBRARY_PATH and caches the handle and normalized path in shared static
 * fields. Later resolutions reuse that handle only while the configured path still matches.
 * GetLoadedNativeLibraryPath asks the operating system which file the live handle belongs to and
 * checks it against the cached path.
 */
using System.Runtime.InteropServices;

namespace ZenviVia.PdfRenderer;

internal static class PdfiumNative
{
    /// <summary>
    /// Value written into LibraryConfig.Version; it tells FPDF_InitLibraryWithConfig which config
    /// layout it receives, here the one with all five fields below.
    /// </summary>
    internal const int LibraryConfigVersion = 2;
    /// <summary>
    /// Re-exported by PdfRendererWorkerMarker, so the published settings and the values passed to
    /// PDFium come from one source.
    /// </summary>
    internal const int BitmapFormatBgrx = 3;
    internal const int RenderFlags = 513;
    internal const int RenderRotation = 0;
    // FPDF_GetLastError codes (fpdfview.h FPDF_ERR_*).
    internal const uint ErrorFile = 2;
    internal const uint ErrorFormat = 3;
    internal const uint ErrorPassword = 4;
    internal const uint ErrorSecurity = 5;
    internal const uint ErrorPage = 6;

    /// <summary>FPDFBitmap_* pixel formats (fpdfview.h).</summary>
    internal static class BitmapFormat
    {
        internal const int Bgrx = BitmapFormatBgrx;
    }

    /// <summary>FPDF_GetPageAAction types (fpdf_formfill.h FPDFPAGE_AACTION_*).</summary>
    internal static class PageAdditionalActions
    {
        internal const int Open = 0;
        internal const int Close = 1;
    }
    /// <summary>
    /// Library name used by every pdfium DllImport below; the resolver intercepts requests for
    /// exactly this name and no other.
    /// </summary>
    private const string Library = "pdfium";
    /// <summary>
    /// Set together with the handle by the first successful load, and read with Volatile so every
    /// thread sees the published value.
    /// </summary>
    private static string? _loadedNativeLibraryPath;
    private static nint _loadedNativeLibraryHandle;

    /// <summary>
    /// Mirrors PDFium's FPDF_LIBRARY_CONFIG field order; Sequential layout keeps the native
    /// offsets, so the fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LibraryConfig
    {
        internal int Version;
        internal nint UserFontPaths;
        internal nint Isolate;
        internal uint V8EmbedderSlot;
        internal nint Platform;
    }

    /// <summary>
    /// Runs before any member of this class is used, so the resolver is in place before the first
    /// pdfium import is bound. SetDllImportResolver allows one resolver per assembly and throws if
    /// one is already set.
    /// </summary>
    static PdfiumNative()
    {
        NativeLibrary.SetDllImportResolver(
            typeof(PdfiumNative).Assembly,
            ResolveExactNativeLibrary);
    }

    /// <summary>
    /// Every DllImport in this assembly passes through here, including the kernel32 and libdl ones;
    /// those get Zero, which makes the runtime fall back to its default probing.
    /// </summary>
    private static nint ResolveExactNativeLibrary(
        string libraryName,
        System.Reflection.Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        if (!string.Equals(libraryName, Library, StringComparison.Ordinal))
            return nint.Zero;

        var configuredPath = Environment.GetEnvironmentVariable(
            "GPM_PDFIUM_NATIVE_LIBRARY_PATH");
        // Rejects empty, whitespace and relative values such as a bare file name, so the library
        // is never located by search-path probing.
        if (string.IsNullOrWhiteSpace(configuredPath) ||
            !Path.IsPathFullyQualified(configuredPath))
        {
            throw new DllNotFoundException(
                "The exact PDFium native library path was not provided by the renderer host.");
        }

        var normalizedPath = RuntimeExecutionIdentity.NormalizeRealPath(
            configuredPath);
        // Once a handle is cached, a request for the same normalized path returns it without
        // loading again. A request for any other path, or a cached handle without a path, throws
        // instead of quietly using the first library.
        var preloaded = Volatile.Read(in _loadedNativeLibraryHandle);
        if (preloaded != nint.Zero)
        {
            var loadedPath = Volatile.Read(in _loadedNativeLibraryPath);
            if (string.IsNullOrWhiteSpace(loadedPath) ||
                !RuntimeExecutionIdentity.PathsEqual(loadedPath, normalizedPath))
            {
                throw new DllNotFoundException(
                    "PDFium was requested from a different path after preload.");
            }

            return preloaded;
        }

        // NativeLibrary.Load throws on failure, so nothing is cached for a missing or unloadable
        // file and the next resolution tries again.
        var handle = NativeLibrary.Load(normalizedPath);
        // The path is published before the handle. A reader that sees a non-zero handle through
        // Volatile.Read therefore also sees the path, which the checks above and
        // GetLoadedNativeLibraryPath depend on.
        Volatile.Write(ref _loadedNativeLibraryPath, normalizedPath);
        Volatile.Write(ref _loadedNativeLibraryHandle, handle);
        return handle;
    }

    /// <summary>
    /// Forces the load through the same resolver ahead of the first native call, so a bad path
    /// fails here and later imports get the cached handle; the resolver ignores the null search
    /// path.
    /// </summary>
    internal static void PreloadExactNativeLibrary()
    {
        ResolveExactNativeLibrary(
            Library,
            typeof(PdfiumNative).Assembly,
            null);
    }

    /// <summary>
    /// Throws if nothing has been loaded yet. Otherwise it confirms that the cached handle still
    /// maps to the cached path, using FPDF_GetLastError as the export looked up on Unix.
    /// </summary>
    internal static string GetLoadedNativeLibraryPath()
    {
        var loadedPath = Volatile.Read(in _loadedNativeLibraryPath);
        var handle = Volatile.Read(in _loadedNativeLibraryHandle);
        if (string.IsNullOrWhiteSpace(loadedPath) || handle == nint.Zero)
            throw new DllNotFoundException(
                "PDFium was not loaded by the exact-path resolver.");

        return ValidateLoadedNativeLibraryPath(
            handle,
            loadedPath,
            nameof(FPDF_GetLastError));
    }

    /// <summary>
    /// Returns the normalized path the OS reports for the handle, and throws DllNotFoundException
    /// when that path differs from configuredPath.
    /// </summary>
    internal static string ValidateLoadedNativeLibraryPath(
        nint handle,
        string configuredPath,
        string exportName)
    {
        var loadedPath = GetModulePathFromHandle(handle, exportName);
        if (!RuntimeExecutionIdentity.PathsEqual(loadedPath, configuredPath))
            throw new DllNotFoundException(
                "The live PDFium handle does not resolve to the configured library path.");

        return loadedPath;
    }

    /// <summary>
    /// On Windows the handle is a module handle and GetModuleFileNameW names its file. On Unix the
    /// dlopen handle is opaque, so the address of a named export is resolved and dladdr reports the
    /// file containing it; exportName must therefore name a real export.
    /// </summary>
    internal static string GetModulePathFromHandle(
        nint handle,
        string exportName)
    {
        if (handle == nint.Zero)
            throw new ArgumentException(
                "A live native-library handle is required.",
                nameof(handle));
        if (string.IsNullOrWhiteSpace(exportName))
            throw new ArgumentException(
                "A native export name is required.",
                nameof(exportName));

        var modulePath = OperatingSystem.IsWindows()
            ? GetWindowsModulePath(handle)
            : GetUnixModulePath(handle, exportName);
        return RuntimeExecutionIdentity.NormalizeRealPath(modulePath);
    }

    [DllImport("kernel32", EntryPoint = "GetModuleFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetModuleFileName(
        nint module,
        System.Text.StringBuilder fileName,
        int size);

    private static string GetWindowsModulePath(nint handle)
    {
        // A return of 0 means the call failed. A return equal to the capacity means the name was
        // truncated, so it is treated as a failure too.
        var buffer = new System.Text.StringBuilder(32_768);
        var length = GetModuleFileName(handle, buffer, buffer.Capacity);
        if (length == 0 || length >= buffer.Capacity)
            throw new DllNotFoundException(
                "The live PDFium module path is unavailable.");

        return buffer.ToString();
    }

    /// <summary>
    /// Mirrors the C Dl_info struct that dladdr fills: the file name, its base address, and the
    /// nearest symbol's name and address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DlInfo
    {
        internal nint FileName;
        internal nint BaseAddress;
        internal nint SymbolName;
        internal nint SymbolAddress;
    }

    /// <summary>
    /// Two imports exist because dladdr lives in libdl.so.2 on Linux and libSystem on macOS; only
    /// the one for the current OS is called, so the other library is not loaded.
    /// </summary>
    [DllImport("libdl.so.2", EntryPoint = "dladdr")]
    private static extern int DlAddrLinux(nint address, out DlInfo info);

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "dladdr")]
    private static extern int DlAddrMac(nint address, out DlInfo info);

    private static string GetUnixModulePath(
        nint handle,
        string exportName)
    {
        var exportAddress = NativeLibrary.GetExport(
            handle,
            exportName);
        var status = OperatingSystem.IsMacOS()
            ? DlAddrMac(exportAddress, out var info)
            : DlAddrLinux(exportAddress, out info);
        // dladdr returns 0 when the address lies in no loaded object.
        if (status == 0 || info.FileName == nint.Zero)
            throw new DllNotFoundException(
                "The live PDFium module path is unavailable.");

        // The UTF-8 file name is read into a managed string; the native pointer itself is not
        // freed here.
        return Marshal.PtrToStringUTF8(info.FileName)
            ?? throw new DllNotFoundException(
                "The live PDFium module path is invalid.");
    }

    /// <summary>
    /// Initializes library-wide PDFium state from the config passed by reference;
    /// FPDF_DestroyLibrary is its counterpart.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern void FPDF_InitLibraryWithConfig(
        ref LibraryConfig config);

    /// <summary>
    /// Releases the state set up by FPDF_InitLibraryWithConfig; no other PDFium call is valid after
    /// it.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern void FPDF_DestroyLibrary();

    /// <summary>
    /// PDFium reads from the unmanaged buffer while the document is open, so the buffer must stay
    /// allocated until FPDF_CloseDocument. Returns Zero on failure, with the reason in
    /// FPDF_GetLastError. The password is marshaled as an ANSI C string, or null for none.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern nint FPDF_LoadMemDocument64(
        nint dataBuffer,
        nuint size,
        [MarshalAs(UnmanagedType.LPStr)] string? password);

    /// <summary>
    /// Reports why the last load failed, using the error codes declared above.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern uint FPDF_GetLastError();

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDF_DocumentHasValidCrossReferenceTable(
        nint document);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDF_GetPageCount(
        nint document);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDF_GetFormType(
        nint document);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFDoc_GetJavaScriptActionCount(
        nint document);

    /// <summary>
    /// Returns Zero on failure; each page handle it returns must be released with FPDF_ClosePage.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern nint FPDF_LoadPage(
        nint document,
        int pageIndex);

    /// <summary>
    /// aaType takes PageAdditionalActions values; a Zero result means the page has no action of
    /// that type.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern nint FPDF_GetPageAAction(
        nint page,
        int aaType);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern void FPDF_ClosePage(
        nint page);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern void FPDF_CloseDocument(
        nint document);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern float FPDF_GetPageWidthF(
        nint page);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern float FPDF_GetPageHeightF(
        nint page);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFPage_GetRotation(
        nint page);

    /// <summary>
    /// The out order here is left, bottom, right, top, unlike RectangleF; a nonzero return means
    /// the page defines the box.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFPage_GetMediaBox(
        nint page,
        out float left,
        out float bottom,
        out float right,
        out float top);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFPage_GetCropBox(
        nint page,
        out float left,
        out float bottom,
        out float right,
        out float top);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDF_GetPageBoundingBox(
        nint page,
        out RectangleF rectangle);

    /// <summary>
    /// Mirrors FS_RECTF, whose field order is left, top, right, bottom; it is filled by
    /// FPDF_GetPageBoundingBox.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RectangleF
    {
        internal float Left;
        internal float Top;
        internal float Right;
        internal float Bottom;
    }

    /// <summary>
    /// Maps a device pixel back to page coordinates for a render area of sizeX by sizeY at startX,
    /// startY with the given rotation. Passing the area and rotation used for rendering makes the
    /// mapping match the raster.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDF_DeviceToPage(
        nint page,
        int startX,
        int startY,
        int sizeX,
        int sizeY,
        int rotate,
        int deviceX,
        int deviceY,
        out double pageX,
        out double pageY);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFPage_GetAnnotCount(
        nint page);

    /// <summary>
    /// Each annotation handle returned here is released with FPDFPage_CloseAnnot.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern nint FPDFPage_GetAnnot(
        nint page,
        int index);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFAnnot_GetSubtype(
        nint annotation);

    /// <summary>
    /// key is marshaled as an ANSI C string; a nonzero result means the annotation dictionary
    /// contains that key.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFAnnot_HasKey(
        nint annotation,
        [MarshalAs(UnmanagedType.LPStr)] string key);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern void FPDFPage_CloseAnnot(
        nint annotation);

    /// <summary>
    /// With firstScan set to Zero, PDFium allocates the pixel memory; FPDFBitmap_GetBuffer and
    /// FPDFBitmap_GetStride report where the rows start and how far apart they are. A Zero result
    /// means failure, and the bitmap is freed with FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern nint FPDFBitmap_CreateEx(
        int width,
        int height,
        int format,
        nint firstScan,
        int stride);

    /// <summary>
    /// color is 32-bit ARGB; for example, opaque white is 0xFFFFFFFF.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFBitmap_FillRect(
        nint bitmap,
        int left,
        int top,
        int width,
        int height,
        uint color);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFBitmap_GetFormat(
        nint bitmap);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern nint FPDFBitmap_GetBuffer(
        nint bitmap);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFBitmap_GetWidth(
        nint bitmap);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFBitmap_GetHeight(
        nint bitmap);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDFBitmap_GetStride(
        nint bitmap);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern void FPDFBitmap_Destroy(
        nint bitmap);

    /// <summary>
    /// Marshaled as a native function pointer that PDFium calls during progressive rendering; a
    /// nonzero return asks it to pause. The delegate instance must stay reachable for as long as
    /// rendering can call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int NeedToPauseNowDelegate(
        nint pause);

    /// <summary>
    /// Mirrors IFSDK_PAUSE: a struct version, the callback PDFium polls, and an opaque User value
    /// left for the callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Pause
    {
        internal int Version;
        internal NeedToPauseNowDelegate NeedToPauseNow;
        internal nint User;
    }

    /// <summary>
    /// Starts progressive rendering and returns a status. FPDF_RenderPage_Continue is then called
    /// with the same page and pause until the status shows completion or failure.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDF_RenderPageBitmap_Start(
        nint bitmap,
        nint page,
        int startX,
        int startY,
        int sizeX,
        int sizeY,
        int rotate,
        int flags,
        ref Pause pause);

    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern int FPDF_RenderPage_Continue(
        nint page,
        ref Pause pause);

    /// <summary>
    /// Releases the progressive render state held for the page once rendering has finished or
    /// failed, before the page itself is closed.
    /// </summary>
    [DllImport(
        Library,
        CallingConvention = CallingConvention.Cdecl,
        ExactSpelling = true)]
    internal static extern void FPDF_RenderPage_Close(
        nint page);
}
