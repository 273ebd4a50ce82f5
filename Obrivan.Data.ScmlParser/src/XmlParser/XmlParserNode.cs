namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// A token produced by the tokenizer. Lines count from 1; columns hold the buffer offset where
    /// the line starts (see Tokenizer).
    /// </summary>
    public class XmlParserNode
    {
        public XmlParserNode(XmlNodeType nodeType)
        {
            NodeType = nodeType;
        }

        public XmlNodeType NodeType { get; set; }

        /// <summary>
        /// Gets or sets the tag, attribute or processing instruction name.
        /// </summary>
        public string NodeName { get; set; }

        /// <summary>
        /// Gets or sets the token text (attribute values without their quotes).
        /// </summary>
        public string Value { get; set; }

        public int StartLine { get; set; }

        public int StartColumn { get; set; }

        public int EndLine { get; set; }

        public int EndColumn { get; set; }

        /// <summary>
        /// Gets or sets whether an attribute value began with a quote.
        /// </summary>
        public bool HasOpenQuote { get; set; }

        /// <summary>
        /// Gets or sets whether an attribute value ended with a quote.
        /// </summary>
        public bool HasCloseQuote { get; set; }

        /// <summary>
        /// Gets or sets whether an end-tag token is the self-closing "/&gt;".
        /// </summary>
        public bool IsEmptyTag { get; set; }

        public override string ToString()
        {
            return NodeType + ": " + (NodeName ?? Value);
        }
    }
}
