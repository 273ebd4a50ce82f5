using Obrivan.Data.ScmlParser;
using Obrivan.Data.ScmlParser.XmlParser;
using Xunit;

namespace Tests.Scml;

public class ScmlParserTests
{
    /// <summary>
    /// The second argument is passed as false for every test in this file.
    /// </summary>
    private static ScmlParserResult Parse(string text) => new ScmlParser().Parse(new StringReader(text), false);

    [Fact]
    public void Parse_BuildsTheTree_AndWritesTheTextBackUnchanged()
    {
        // The double space between attributes, the &amp; entity, the tabs and both comments are
        // there so the final round trip shows that raw text survives even where parsed values
        // differ.
        const string text =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
            "<!-- saved -->\n" +
            "<Root a=\"1\"  b=\"x &amp; y\">\n" +
            "\t<Child name=\"c1\"/>\n" +
            "\t<Root.Items><Item /></Root.Items>\n" +
            "\t<!-- note -->\n" +
            "\t<Leaf>some text</Leaf>\n" +
            "</Root>\n";

        var result = Parse(text);

        Assert.Empty(result.Errors);
        var doc = result.RootElement;
        var pi = Assert.Single(doc.ProcessingInstructions);
        Assert.Equal("xml", pi.TagName);
        Assert.Equal(new[] { "version=1.0", "encoding=utf-8" }, pi.Attributes.Select(a => a.Name + "=" + a.Value));

        var root = Assert.Single(doc.Children);
        Assert.Equal("Root", root.TagName);
        // The value is read decoded ("x & y"), while ToString must still write "&amp;" back.
        Assert.Equal(new[] { "a=1", "b=x & y" }, root.Attributes.Select(a => a.Name + "=" + a.Value));
        // Children holds elements only: the comment between Items and Leaf is absent here and
        // shows up in AllTextTokens instead.
        Assert.Equal(new[] { "Child", "Root.Items", "Leaf" }, root.Children.Select(c => c.TagName));

        // A dotted tag such as "Root.Items" is a property element, and PropertyName is the part
        // after the dot.
        var items = root.Children.Single(c => c.IsPropertyElement);
        Assert.Equal("Items", items.PropertyName);
        Assert.Equal("Item", Assert.Single(items.Children).TagName);
        Assert.Equal("c1", root.Children.First().Attributes.Single().Value);
        Assert.Equal("some text", root.Children.Last().InnerScml);
        Assert.Contains(doc.AllTextTokens, t => t.TokenType == ScmlTextTokenType.Comment && t.Text == "<!-- note -->");

        // The whole input, down to the trailing newline, must come back unchanged.
        Assert.Equal(text, doc.ToString());
    }

    /// <summary>
    /// Contains, not Equal: other errors may be reported alongside the expected one, and a tree
    /// must be built anyway.
    /// </summary>
    [Theory]
    [InlineData("<Root><Child></Root>", nameof(XmlErrors.ElementNotClosed))]
    [InlineData("<Root></Child></Root>", nameof(XmlErrors.UnexpectedClosingTag))]
    [InlineData("<Root a=></Root>", nameof(XmlErrors.FoundEndTagInsteadOfValue))]
    [InlineData("<Root a></Root>", nameof(XmlErrors.FoundEndTagInsteadOfValue))]
    [InlineData("<Root a=\"1></Root>", nameof(ScmlErrorCodes.AttributeValueNotTerminatedProperly))]
    [InlineData("<Root><Child/>", nameof(XmlErrors.UnexpectedEndOfFileFound))]
    [InlineData("text<Root/>", nameof(XmlErrors.InvalidTextInDocumentRoot))]
    [InlineData("<Root><Other.Prop/></Root>", nameof(ScmlErrorCodes.PropertyElementDoesNotMatchParent))]
    [InlineData("<!-- only a comment -->", nameof(ScmlErrorCodes.DocumentMustHaveRootNode))]
    public void Parse_ReportsBrokenInput_AndStillBuildsATree(string text, string expectedError)
    {
        var result = Parse(text);

        Assert.Contains(expectedError, result.Errors.Select(e => e.ErrorCode));
        Assert.NotNull(result.RootElement);
    }

    [Fact]
    public void Parse_CountsLinesOfLineFeedText()
    {
        // Single: the unclosed Child yields one error, not a second one for its parent.
        var error = Assert.Single(Parse("<Root>\n<Child>\n</Root>").Errors);

        Assert.Equal(nameof(XmlErrors.ElementNotClosed), error.ErrorCode);
        // Child opens on the second line, so lines count from 1 and a bare "\n" ends a line.
        Assert.Equal(2, error.StartLine);
    }

    /// <summary>
    /// Parses a self-closing element and takes it out of its throwaway document.
    /// </summary>
    private static ScmlElement Element(string tagName) => Parse("<" + tagName + "/>").RootElement.Children.Single();

    // Inserting, clearing and appending keep the collection and the element's text in the same
    // order, also in an element whose closing tag was just written for a self-closing one.
    [Fact]
    public void Collections_EditedInPlace_KeepItemsAndTextInStep()
    {
        var doc = Parse("<r><a/><b/><c/></r>").RootElement;
        var r = doc.Children.Single();

        // The new item goes after the anchor: a, x, b, c.
        r.Children.Insert(r.Children.First(), Element("x"));
        Assert.Equal(new[] { "a", "x", "b", "c" }, r.Children.Select(e => e.TagName));

        r.Children.Clear();
        Assert.Empty(r.Children);
        // Clearing leaves no whitespace between the tags.
        Assert.Equal("<r></r>", doc.ToString());

        r.Children.Append(Element("y"));
        var y = r.Children.Single();
        y.Children.Append(Element("z"));
        // With a null anchor, w lands after z, at the end.
        y.Children.Insert(null, Element("w"));
        r.Children.Append(Element("v"));

        Assert.Equal(new[] { "z", "w" }, y.Children.Select(e => e.TagName));
        // Only the gap before each new item gets a newline and tabs, so closing tags follow the
        // last item on its line; Replace evens out the platform newline.
        Assert.Equal("<r>\n\t<y>\n\t\t<z/>\n\t\t<w/></y>\n\t<v/></r>", doc.ToString().Replace("\r\n", "\n"));
    }

    // A document built by code, as the serializer builds one, has no token after its root.
    [Fact]
    public void Formatter_LaysOutDocumentLevelComment_AndTheWholeLastRoot()
    {
        var doc = Parse("<?xml version=\"1.0\"?><!-- c --><a><b/></a>").RootElement;
        doc.Formatter.UpdateFormat(doc, null, true);
        // The document-level comment and the root each get their own line after the processing
        // instruction.
        Assert.Equal("<?xml version=\"1.0\"?>\n<!-- c -->\n<a>\n\t<b/>\n</a>", doc.ToString().Replace("\r\n", "\n"));

        var built = new ScmlDocument();
        var root = Parse("<a><b><c/></b></a>").RootElement.Children.Single();
        built.Children.Add(root);
        // The closing tag of the last root is laid out too, on its own line.
        built.Formatter.UpdateElementFormat(root, true);
        Assert.Equal("<a>\n\t<b>\n\t\t<c/>\n\t</b>\n</a>", built.ToString().Replace("\r\n", "\n"));
    }

    // Edits through the collections reformat only the gap they leave; a formatter pass lays out
    // tokens that have no whitespace yet and leaves existing whitespace and comments as they are.
    [Fact]
    public void Formatter_LaysOutEditedDocument_AndKeepsItsText()
    {
        var doc = Parse("<a>\n  <!-- c --><b/><c   x=\"1\" y=\"2\"/><d><e/></d></a>").RootElement;
        var a = doc.Children.Single();
        var c = a.Children.Single(e => e.TagName == "c");

        // Removes b; the comment before it is not in Children.
        a.Children.Remove(a.Children.First());
        // The run of spaces before x goes with it, leaving a single space before y.
        c.Attributes.Remove(c.Attributes.First());
        doc.Formatter.UpdateFormat(doc, null, true);

        // The comment keeps its two-space indent, and tokens without whitespace get tabs.
        Assert.Equal("<a>\n  <!-- c -->\n\t<c y=\"2\"/>\n\t<d>\n\t\t<e/>\n\t</d>\n</a>", doc.ToString().Replace("\r\n", "\n"));
        Assert.Equal(new[] { "c", "d" }, a.Children.Select(e => e.TagName));
    }
}
