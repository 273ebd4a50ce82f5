using System.IO;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// A link in an object's doubly linked chain of text: either a plain <see cref="ScmlTextToken" />
    /// or a child <see cref="ScmlObject" /> standing in its parent's chain as a single token.
    /// </summary>
    public interface IScmlToken
    {
        /// <summary>
        /// Gets or sets the next token of the owner's chain; null ends the chain.
        /// </summary>
        IScmlToken NextScmlToken { get; set; }

        /// <summary>
        /// Gets or sets the previous token of the owner's chain; null starts the chain.
        /// </summary>
        IScmlToken PreviousScmlToken { get; set; }

        /// <summary>
        /// Gets or sets the object whose chain holds this token.
        /// </summary>
        ScmlObject Owner { get; set; }

        /// <summary>
        /// Gets the kind of the token.
        /// </summary>
        ScmlTextTokenType TokenType { get; }

        /// <summary>
        /// Writes the token's text to the writer.
        /// </summary>
        void ToXMLString(TextWriter writer);
    }
}
