using System.IO;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Represents an Scml element: a tag with attributes and child elements. Its text chain holds
    /// the tag's own tokens, with each attribute and child standing in it as a single token.
    /// </summary>
    public class ScmlElement : ScmlObject
    {
        /// <summary>
        /// Creates a new element with the specified tag name.
        /// </summary>
        /// <param name="tagName">The tag name, e.g. "Button" or, for a property element, "Button.Content".</param>
        public ScmlElement(string tagName)
        {
            TagName = tagName;
            Attributes = new ScmlAttributeCollection(this);
            Children = new ScmlElementCollection(this);
        }

        /// <summary>
        /// Gets the tag name of the element.
        /// </summary>
        public string TagName { get; private set; }

        /// <summary>
        /// Gets the attributes of the element.
        /// </summary>
        public ScmlAttributeCollection Attributes { get; private set; }

        /// <summary>
        /// Gets the child elements of the element.
        /// </summary>
        public ScmlElementCollection Children { get; private set; }

        /// <summary>
        /// Gets or sets the document the element belongs to.
        /// </summary>
        public ScmlDocument Document { get; set; }

        /// <summary>
        /// Gets or sets whether the element is a property element ("Owner.Property").
        /// </summary>
        public bool IsPropertyElement { get; set; }

        /// <summary>
        /// Gets or sets the property name of a property element, the part after the dot.
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        /// Gets the text between the end of the start tag and the end tag, with child elements
        /// written as they stand. An empty element ("/&gt;") gives an empty string.
        /// </summary>
        public string InnerScml
        {
            get
            {
                using (StringWriter writer = new StringWriter())
                {
                    bool inBody = false;

                    foreach (IScmlToken token in TextTokens)
                    {
                        if (!inBody)
                        {
                            // The first end mark in the element's own chain closes the start tag;
                            // attributes stand in the chain as objects.
                            inBody = token.TokenType == ScmlTextTokenType.EndTagMark;
                            continue;
                        }

                        // The end tag starts with "<" (parsed) or "</" (rewritten); child tags
                        // are objects, so a mark here always belongs to this element's end tag.
                        if (token.TokenType == ScmlTextTokenType.OpenTagMark || token.TokenType == ScmlTextTokenType.CloseTagMark)
                        {
                            break;
                        }

                        token.ToXMLString(writer);
                    }

                    return writer.ToString();
                }
            }
        }

        /// <summary>
        /// Puts <paramref name="newToken" /> in the place of <paramref name="originalToken" /> in
        /// this element's chain.
        /// </summary>
        public void ReplaceTextToken(IScmlToken originalToken, IScmlToken newToken)
        {
            newToken.Owner = this;
            newToken.PreviousScmlToken = originalToken.PreviousScmlToken;
            newToken.NextScmlToken = originalToken.NextScmlToken;

            if (newToken.PreviousScmlToken != null)
                newToken.PreviousScmlToken.NextScmlToken = newToken;

            if (newToken.NextScmlToken != null)
                newToken.NextScmlToken.PreviousScmlToken = newToken;

            if (HeadTextToken == originalToken)
                HeadTextToken = newToken;

            if (TailTextToken == originalToken)
                TailTextToken = newToken;
        }

        /// <summary>
        /// Formats through the document's formatter; an element not yet in a document is left as
        /// it is.
        /// </summary>
        protected override void EnsureTextFormatting(IScmlToken startToken, IScmlToken endToken, bool inDepth, bool removeWhiteSpaces)
        {
            if (startToken == null || Document == null || Document.Formatter == null)
                return;

            Document.Formatter.UpdateFormat(startToken, endToken, inDepth, removeWhiteSpaces);
        }
    }
}
