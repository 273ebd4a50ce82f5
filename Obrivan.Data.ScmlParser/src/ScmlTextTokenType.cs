namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Kinds of text token. The formatter's table (Scml/Scml.csv) is indexed by these values, so
    /// its rows follow this order.
    /// </summary>
    public enum ScmlTextTokenType
    {
        /// <summary>
        /// A child object standing in its parent's chain.
        /// </summary>
        Object,

        /// <summary>
        /// The "&lt;" that opens a start or end tag.
        /// </summary>
        OpenTagMark,

        TagName,

        /// <summary>
        /// The "&gt;" or "/&gt;" that ends a tag.
        /// </summary>
        EndTagMark,

        /// <summary>
        /// The "/" (or "&lt;/") of an end tag.
        /// </summary>
        CloseTagMark,

        AttributeName,

        /// <summary>
        /// The "=" between an attribute's name and value.
        /// </summary>
        AttributeValueMark,

        /// <summary>
        /// The quote around an attribute value.
        /// </summary>
        AttributeValueDelimiter,

        AttributeValue,

        Text,

        WhiteSpace,

        Comment,

        /// <summary>
        /// The "&lt;?" of a processing instruction.
        /// </summary>
        OpenProcessInstructionMark,

        ProcessInstructionTarget,

        /// <summary>
        /// The "?&gt;" of a processing instruction.
        /// </summary>
        EndProcessInstructionMark
    }
}
