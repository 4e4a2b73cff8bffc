using System.Net;
using System.Text.RegularExpressions;

namespace ZenviVia.Tests;

/// <summary>What a browser posts from a rendered page's form: the tests' one reader of rendered forms.</summary>
public static class RenderedForm
{
    /// <summary>The fields of the first form whose markup holds <paramref name="marker"/> (its action, a field, a label):
    /// each input's value (ticked boxes and radios only; no buttons or files), each text area's text and each
    /// select's chosen (else first) option's value (else its text). A name posted twice keeps its first value, as the model binder does.</summary>
    public static Dictionary<string, string> Fields(string page, string marker)
    {
        var fields = new Dictionary<string, string>();
        foreach (var (name, value) in Pairs(page, marker)) fields.TryAdd(name, value);
        return fields;
    }

    /// <summary>The same fields in order, a name written more than once posted each time, as a browser posts them
    /// (a list parameter binds them all).</summary>
    public static List<KeyValuePair<string, string>> Pairs(string page, string marker)
    {
        string form = Regex.Matches(page, "<form.*?</form>", RegexOptions.Singleline).First(f => f.Value.Contains(marker)).Value;
        string Attr(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, $" {name}=\"([^\"]*)\"").Groups[1].Value);
        // An option without a value posts its text.
        string Option(string option) => option[..(option.IndexOf('>') + 1)].Contains(" value=\"") ? Attr(option, "value") : WebUtility.HtmlDecode(option[(option.IndexOf('>') + 1)..]).Trim();
        var fields = new List<KeyValuePair<string, string>>();
        foreach (var tag in Regex.Matches(form, "<input [^>]*>|<textarea [^>]*>[^<]*|<select [^>]*>.*?</select>", RegexOptions.Singleline).Select(m => m.Value))
        {
            string type = Attr(tag, "type");
            if (Attr(tag, "name") is not { Length: > 0 } name || type is "submit" or "button" or "file"
                || (type is "checkbox" or "radio" && !tag.Contains(" checked"))) continue;
            fields.Add(new(name, tag.StartsWith("<textarea") ? WebUtility.HtmlDecode(tag[(tag.IndexOf('>') + 1)..])
                : tag.StartsWith("<select") ? Option(Regex.Match(tag, "<option[^>]*selected[^>]*>[^<]*").Value is { Length: > 0 } chosen ? chosen : Regex.Match(tag, "<option[^>]*>[^<]*").Value)
                : Attr(tag, "value")));
        }
        return fields;
    }
}
