namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Represents an Scml attribute. Its chain holds the name, "=", the delimiters and the value.
    /// </summary>
    public class ScmlAttribute : ScmlObject
    {
        /// <summary>
        /// Gets or sets the attribute name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the unescaped attribute value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Formats through the formatter of the owning element's document.
        /// </summary>
        protected override void EnsureTextFormatting(IScmlToken startToken, IScmlToken endToken, bool inDepth, bool removeWhiteSpaces)
        {
            if (startToken == null || ParentElement == null || ParentElement.Document == null || ParentElement.Document.Formatter == null)
                return;

            ParentElement.Document.Formatter.UpdateFormat(startToken, endToken, inDepth, removeWhiteSpaces);
        }
    }
}
