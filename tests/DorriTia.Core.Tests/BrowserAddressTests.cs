/*
 * Checks how BrowserAddress.FromAddressBar builds a page address from address-bar text, using a
 * callback that reads the page's own address. Text showing a scheme is trimmed and returned
 * without consulting the page. Text with its scheme hidden borrows the scheme from the page when
 * the two match, and otherwise defaults to http. Text that is no web address gives an empty
 * string.
 */
namespace DorriTia.Core.Tests;

public class BrowserAddressTests
{
    [Fact]
    public void HiddenSchemeIsTakenFromThePageDocument()
    {
        // The %26 in the query must survive, so the page address is used as given rather than
        // decoded.
        var url = BrowserAddress.FromAddressBar("127.0.0.1:8080/page?capture=chrome%26test#section", () => "http://127.0.0.1:8080/page?capture=chrome%26test#section");

        Assert.Equal("http://127.0.0.1:8080/page?capture=chrome%26test#section", url);
    }

    [Fact]
    public void ShownSchemeKeepsTheTextUndecodedWithoutAskingThePage()
    {
        // The callback throws, proving that a shown scheme never reaches the page.
        var url = BrowserAddress.FromAddressBar(" https://example.com/a?b=%26c#part ", () => throw new InvalidOperationException("page was asked"));

        Assert.Equal("https://example.com/a?b=%26c#part", url);
    }

    [Fact]
    public void PageMatchesDespiteDroppedWwwAndTrailingSlash()
    {
        // The bar dropped www and the trailing slash, yet the page address still counts as a
        // match.
        Assert.Equal("https://www.example.com/", BrowserAddress.FromAddressBar("example.com", () => "https://www.example.com/"));
    }

    [Fact]
    public void HiddenSchemeWithoutMatchingPageIsHttp()
    {
        // The page is on another host, so the bar text is completed with http.
        Assert.Equal("http://example.com/x", BrowserAddress.FromAddressBar("example.com/x", () => "https://other.org/"));
    }

    [Fact]
    public void EmptyBarGivesThePageAddress()
    {
        Assert.Equal("https://example.com/a", BrowserAddress.FromAddressBar("", () => "https://example.com/a"));
    }

    [Theory]
    [InlineData("cats and dogs")]
    [InlineData("hello")]
    [InlineData("chrome://settings")]
    [InlineData("about:blank")]
    public void TextThatIsNoPageAddressGivesNothing(string text)
    {
        // Search text, single words and browser-internal or about: pages give an empty string.
        Assert.Equal("", BrowserAddress.FromAddressBar(text, () => ""));
    }
}
