namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Represents a Scml Procesing Instruction.
    /// </summary>
    public class ScmlProcessInstruction : ScmlElement
    {
        /// <summary>
        /// Creates a new Scml ProcessingInstruction.
        /// </summary>
        /// <param name="tagName">The tag name of the instruction.</param>
        public ScmlProcessInstruction(string tagName)
            : base(tagName)
        {
        }
    }
}
