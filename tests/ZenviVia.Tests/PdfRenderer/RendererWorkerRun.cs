/*
 * Starts the renderer worker assembly under the dotnet host and drives its binary protocol over
 * stdin and stdout. The exchange runs: a client greeting with a fresh nonce, a skipped handshake,
 * the PDF request, then a reply parsed just far enough to yield the status, the first page's pixel
 * size and its PNG. Integers on the wire are big-endian, and variable fields carry a uint32 length
 * prefix. Blocks the tests do not inspect are discarded by byte count, so any change to the
 * worker's layout shifts every later read.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Tests;

/// <summary>
/// Runs the built ZenviVia.PdfRenderer (copied beside the tests) under the dotnet host and speaks
/// GPM-PDF-RENDER/5 with it, far enough to read the status and the first page's PNG.
/// </summary>
internal static class RendererWorkerRun
{
    internal static string NativeLibraryPath =>
        Path.Combine(AppContext.BaseDirectory, "runtimes", System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier, "native", "libpdfium.so");

    internal sealed record Outcome(uint Status, string Message, int PageWidth, int PageHeight, byte[]? Png);

    internal static Outcome Render(byte[]? pdf, params string[] args)
    {
        // When the test runner sets DOTNET_HOST_PATH, it names the exact host running the tests;
        // otherwise dotnet is looked up on PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZenviVia.PdfRenderer.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Points the worker at the libpdfium.so built for the current runtime identifier.
        start.Environment["GPM_PDFIUM_NATIVE_LIBRARY_PATH"] = NativeLibraryPath;
        using var process = Process.Start(start)!;
        // Draining stderr in the background keeps the worker from stalling on a full pipe; the
        // text itself is discarded.
        _ = process.StandardError.ReadToEndAsync();
        var input = process.StandardInput.BaseStream;
        var output = process.StandardOutput.BaseStream;
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(32);
            if (pdf is not null)
            {
                // Client greeting: the tag, protocol version 5, then the 32-byte nonce that the
                // final acknowledgement repeats.
                input.Write("GPMRND5C"u8); U32(input, 5); input.Write(nonce); input.Flush();
                if (Encoding.ASCII.GetString(Read(output, 8)) == "GPMRND5H")
                {
                    // Skips a fixed 36-byte block and one length-prefixed field, then five
                    // entries, each a length-prefixed field followed by a 40-byte block.
                    Read(output, 4 + 32); Read(output, (int)ReadU32(output));
                    for (var i = 0; i < 5; i++) { Read(output, (int)ReadU32(output)); Read(output, 8 + 32); }
                    input.Write("GPMRND5Q"u8); U32(input, 5);
                    var length = new byte[8];
                    BinaryPrimitives.WriteUInt64BigEndian(length, (ulong)pdf.Length);
                    input.Write(length); input.Write(pdf); input.Flush();
                    Read(output, 8);
                }
            }
            else
            {
                // With command-line arguments no greeting is sent, and the worker's reply tag is
                // read straight away.
                Read(output, 8);
            }
            Read(output, 4);
            var status = ReadU32(output);
            // A non-zero status is followed by 4 bytes and a length-prefixed UTF-8 message, and
            // nothing further is parsed.
            if (status != 0)
            {
                Read(output, 4);
                return new Outcome(status, Encoding.UTF8.GetString(Read(output, (int)ReadU32(output))), 0, 0, null);
            }
            for (var i = 0; i < 5; i++) Read(output, (int)ReadU32(output));
            Read(output, 4 + 4 + 32 + 8 + 4 + 4);
            var width = (int)ReadU32(output);
            var height = (int)ReadU32(output);
            Read(output, 16 + 32);
            // A flag byte of 1 announces an extra 32-byte field; any other value means the field
            // is absent.
            if (Read(output, 1)[0] == 1) Read(output, 32);
            Read(output, 32 + 4 + 48 + 1 + 32 + 32);
            var png = Read(output, (int)ReadU32(output));
            // After the PNG the worker must send this tag; any other tag fails the test here.
            Assert.Equal("GPMRND5K", Encoding.ASCII.GetString(Read(output, 8)));
            Read(output, 4 + 32);
            // Acknowledges with the same nonce, then closes stdin so the worker sees the end of
            // input and can exit.
            input.Write("GPMRND5A"u8); U32(input, 5); input.Write(nonce);
            input.Close();
            return new Outcome(0, "", width, height, png);
        }
        finally
        {
            // Runs on every path, including a failed read: waits up to 30 seconds for exit, then
            // kills the whole process tree.
            if (!process.WaitForExit(30_000)) process.Kill(true);
        }
    }

    private static void U32(Stream s, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        s.Write(bytes);
    }

    private static uint ReadU32(Stream s) => BinaryPrimitives.ReadUInt32BigEndian(Read(s, 4));

    private static byte[] Read(Stream s, int count)
    {
        var bytes = new byte[count];
        // ReadExactly throws EndOfStreamException if the worker closes its output early, so a
        // short reply fails the test rather than returning partial bytes.
        s.ReadExactly(bytes);
        return bytes;
    }
}
