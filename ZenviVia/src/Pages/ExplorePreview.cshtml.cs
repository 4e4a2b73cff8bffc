/*
 * Lets a user in explore mode upload a bank or card export of up to 25 MiB and see a preview built
 * by ExploreImportPreview. Outside explore mode, both handlers redirect to /Import if the app is
 * activated, or to /Activate otherwise. The upload is read fully into memory, and the byte array
 * is cleared once the preview is built.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Http.Features;

namespace ZenviVia.Pages;

/// <summary>
/// The 110 MiB framework limit is above the 25 MiB upload limit, so files in between get the
/// handler's own refusal text.
/// </summary>
[RequestSizeLimit(110L * 1024 * 1024)]
[RequestFormLimits(
    MultipartBodyLengthLimit = 110L * 1024 * 1024,
    MemoryBufferThreshold = int.MaxValue,
    BufferBodyLengthLimit = 110L * 1024 * 1024)]
public sealed class ExplorePreviewModel(
    ExploreModeService explore,
    ActivationService activation,
    DataService data) : PageModel
{
    private const long UploadLimitBytes = 25L * 1024 * 1024;

    public ExploreImportPreviewResult Result { get; private set; }

    /// <summary>
    /// 26,214,400 / 1,048,576 = 25.
    /// </summary>
    public long MaxUploadMegabytes => UploadLimitBytes / (1024 * 1024);

    public IActionResult OnGet() => NotExploringRedirect() ?? Page();

    public async Task<IActionResult> OnPostPreviewAsync(IFormFile file)
    {
        if (NotExploringRedirect() is { } redirect) return redirect;

        if (file is null || file.Length == 0)
        {
            Result = ExploreImportPreviewResult.Refused("", "Choose a bank or card export to preview.");
            return Page();
        }
        if (file.Length > UploadLimitBytes)
        {
            Result = ExploreImportPreviewResult.Refused(
                Path.GetFileName(file.FileName ?? ""),
                $"That file is {file.Length / 1_048_576.0:0.#} MB — over the {MaxUploadMegabytes} MB import limit.");
            return Page();
        }

        byte[] bytes;
        await using (var input = file.OpenReadStream())
        using (var buffer = new MemoryStream(checked((int)file.Length)))
        {
            await input.CopyToAsync(buffer, HttpContext.RequestAborted);
            bytes = buffer.ToArray();
        }
        try
        {
            Result = ExploreImportPreview.Build(bytes, file.FileName ?? "", data);
        }
        finally
        {
            // Runs in finally, so the bytes are cleared even if Build throws.
            Array.Clear(bytes);
        }
        return Page();
    }

    /// <summary>
    /// Returns null while exploring, which lets the caller continue.
    /// </summary>
    private IActionResult NotExploringRedirect()
    {
        if (explore.IsExploring) return null;
        return activation.IsActivated ? Redirect("/Import") : Redirect("/Activate");
    }
}
