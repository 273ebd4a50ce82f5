namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// An error the loose parser reports, with the node it is about.
    /// </summary>
    public class XmlError
    {
        public string NodeName { get; set; }

        public string NodeValue { get; set; }

        public int StartLine { get; set; }

        public int StartColumn { get; set; }

        public int EndLine { get; set; }

        public int EndColumn { get; set; }

        /// <summary>
        /// Gets or sets the error code, one of <see cref="XmlErrors" />.
        /// </summary>
        public string ErrorCode { get; set; }

        public override string ToString()
        {
            return "(" + StartLine + "," + StartColumn + ") " + ErrorCode + " - " + (NodeName ?? NodeValue);
        }
    }
}
