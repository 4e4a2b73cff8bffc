using System.Text.Json;

namespace ZenviVia.Services;

/// <summary>
/// Delivers one OS notification through the desktop shell's line channel.
/// </summary>
/// <remarks>
/// The server writes a line to its standard output, which is the pipe the shell reads. The
/// server asks, the shell performs - so a notification needs no open port, no browser behind
/// it, and nothing that outlives the window.
///
/// The line is recognisable by <see cref="LinePrefix"/>, which ordinary status lines never
/// carry.
///
/// Only a server started by the shell is a host. A hand-run server in a normal browser
/// never notifies.
/// </remarks>
public class DesktopNotifier
{
    /// <summary>The marker that starts every notification line.</summary>
    public const string LinePrefix = "BRIMEMEX_SHELL_NOTIFY=";

    /// <summary>The OS truncates titles around here; clipping first keeps both platforms identical.</summary>
    public const int MaxTitleLength = 80;

    /// <summary>Notification bodies are a sentence or two, not a receipt; clip rather than wrap.</summary>
    public const int MaxBodyLength = 240;

    /// <summary>
    /// Serialises the single newline write.
    /// </summary>
    private static readonly object WriteLock = new();

    private readonly TextWriter? _out;

    /// <summary>
    /// Any non-blank value of ZENVIVIA_SHELL marks a shell-started server.
    /// </summary>
    public DesktopNotifier()
        : this(!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZENVIVIA_SHELL")), null)
    {
    }

    /// <param name="output">Where the line goes. Null means the process's standard output, which is the pipe.</param>
    internal DesktopNotifier(bool available, TextWriter? output)
    {
        IsAvailable = available;
        _out = output;
    }

    /// <summary>True only under the desktop shell. A browser-started server never notifies.</summary>
    public virtual bool IsAvailable { get; }

    /// <summary>
    /// Asks the shell to show a notification. Best effort and fire-and-forget by design.
    /// </summary>
    /// <returns>False when there is no host or the pipe is gone.</returns>
    /// <remarks>
    /// <para>
    /// A notification must never be a reason its caller fails. So the write swallows what a
    /// dead pipe can reasonably raise - a disposed writer or a closed handle - and reports it
    /// through the return value instead.
    /// </para>
    /// <para>
    /// The line is flushed as part of the same locked write, so it does not sit in this
    /// process's buffer and arrive late or not at all.
    /// </para>
    /// </remarks>
    public virtual bool Show(string title, string body)
    {
        if (!IsAvailable) return false;

        var line = FormatLine(title, body);
        try
        {
            // The lock is static, so every instance writing in the process is serialised and two
            // lines cannot interleave on the one pipe.
            lock (WriteLock)
            {
                // Console.Out is read at write time, not stored, so the writer in use at that
                // moment gets the line.
                var writer = _out ?? Console.Out;
                writer.WriteLine(line);
                writer.Flush();
            }
            // True means only that the line was written and flushed, not that the shell showed it.
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the single line that travels over the pipe, for both ends to agree on.
    /// </summary>
    /// <remarks>
    /// JSON behind the marker: a sentence may itself hold a colon or other punctuation, and
    /// JSON carries the title and body with all escaping done on this side.
    /// </remarks>
    public static string FormatLine(string title, string body)
        => LinePrefix + JsonSerializer.Serialize(new Notice(Clip(title, MaxTitleLength), Clip(body, MaxBodyLength)));

    private static string Clip(string? text, int max)
    {
        // A null title or body becomes empty, and surrounding whitespace is trimmed before
        // counting, so the limit applies to visible text only.
        var value = (text ?? "").Trim();
        // Clipping is by UTF-16 char count, so a cut can fall inside a surrogate pair.
        return value.Length <= max ? value : value[..max];
    }

    private sealed record Notice(
        [property: System.Text.Json.Serialization.JsonPropertyName("title")] string Title,
        [property: System.Text.Json.Serialization.JsonPropertyName("body")] string Body);
}
