/*
 * Builds a minimal one-page PDF as ASCII text, numbering objects 1 to 4 (5 with the font). It
 * records each object's offset as it is appended, so the cross-reference table points at the right
 * bytes.
 */
using System.Text;

namespace ZenviVia.Tests;

/// <summary>
/// Writes a one-page PDF by hand, with a correct cross-reference table, so both PDFium and
/// PdfPig read it without repair.
/// </summary>
internal static class TestPdf
{
    internal static byte[] OnePage(int width, int height, int rotate, string content, bool withFont = false)
    {
        var resources = withFont
            ? "<< /Font << /F1 5 0 R >> >>"
            : "<< >>";
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Rotate {rotate} /Resources {resources} /Contents 4 0 R >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}\nendstream",
        };
        if (withFont)
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The StringBuilder's length equals the byte offset only because everything appended
            // is ASCII.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free-list head with generation 65535, and each entry is exactly 20 bytes,
        // including the space before the newline.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
