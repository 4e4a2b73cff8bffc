using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ZenviVia.Services;

/// <summary>
/// The one way the app's PDF services hand a built QuestPDF document to the engine. Renders run one at
/// a time; a render that can't get its turn within a bounded wait is refused rather than parking a
/// request thread behind another print.
/// </summary>
public static class PdfRenderGate
{
    internal static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(15);
    private static readonly SemaphoreSlim Engine = new(1, 1);

    public static byte[] Generate(IDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!Engine.Wait(MaxWait))
            throw new TimeoutException("Another PDF is being made right now. Try again in a moment.");
        try
        {
            return document.GeneratePdf();
        }
        finally
        {
            Engine.Release();
        }
    }
}
