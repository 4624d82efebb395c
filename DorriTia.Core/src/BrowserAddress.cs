namespace DorriTia.Core;

/// <summary>
/// Turns the text a browser shows in its address bar into the page URL recorded with a capture.
/// The text is kept as shown (never decoded), so query escapes and fragments survive.
/// </summary>
public static class BrowserAddress
{
    /// <summary>
    /// <paramref name="page"/> gives the address the page's own document reports; it is asked only
    /// when the bar is empty or hides the scheme. Search words, browser pages (chrome://, about:)
    /// and anything else that is not a web or file address give an empty string.
    /// </summary>
    public static string FromAddressBar(string text, Func<string> page)
    {
        text = text.Trim();
        // With no bar text (or no bar at all) the page's own address is all there is.
        if (text.Length == 0) return PageAddress(page());
        if (text.Any(char.IsWhiteSpace)) return "";
        if (text.Contains("://", StringComparison.Ordinal)) return PageAddress(text);
        // Browsers drop the scheme (and a leading "www." or a lone trailing slash) from the shown
        // address; the page's document restores it when both name the same address.
        string reported = PageAddress(page());
        if (reported.Length > 0 && Bare(reported) == Bare(text)) return reported;
        // Otherwise the hidden scheme is taken to be http, the one every browser drops; the text
        // must name a host (a dotted name, an IPv6 literal or localhost) to count as an address.
        return Uri.TryCreate("http://" + text, UriKind.Absolute, out var uri)
            && (uri.Host.Contains('.') || uri.HostNameType == UriHostNameType.IPv6 || uri.IsLoopback)
            ? "http://" + text : "";
    }

    /// <summary>
    /// The address itself when it is an absolute web (http, https) or file address, else "".
    /// </summary>
    public static string PageAddress(string address)
    {
        address = address.Trim();
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "file" ? address : "";
    }

    private static string Bare(string address)
    {
        int scheme = address.IndexOf("://", StringComparison.Ordinal);
        string rest = scheme >= 0 ? address[(scheme + 3)..] : address;
        if (rest.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) rest = rest[4..];
        return rest.EndsWith('/') ? rest[..^1] : rest;
    }
}
