namespace ZenviVia.PdfRenderer;

/// <summary>
/// Axis-aligned PDF user-space coordinates.
/// </summary>
internal readonly record struct PdfBox(
    double Left,
    double Bottom,
    double Right,
    double Top);

/// <summary>
/// Affine transform from top-left rendered PDF device pixels into user space.
/// </summary>
internal readonly record struct DeviceToPageTransform(
    double OriginX,
    double OriginY,
    double DeviceXAxisX,
    double DeviceXAxisY,
    double DeviceYAxisX,
    double DeviceYAxisY);

/// <summary>
/// Page boxes selected by the worker before delegating rendering details to PdfPig.
/// </summary>
internal sealed record DeclaredPageGeometry(
    PdfBox MediaBox,
    PdfBox? CropBox,
    int RotationQuarterTurns);

/// <summary>
/// Fully defined rendering instructions for one PDF page.
/// </summary>
internal sealed record PagePlan(
    int PageNumber,
    int PixelWidth,
    int PixelHeight,
    double DisplayWidthPoints,
    double DisplayHeightPoints,
    PdfBox MediaBox,
    PdfBox? DeclaredCropBox,
    PdfBox VisibleBox,
    int RotationQuarterTurns,
    DeviceToPageTransform DeviceToPage);
