namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// A tokenizer transition, taken when the input character has <see cref="CharType" /> or is one
    /// of <see cref="Chars" />.
    /// </summary>
    public class TokenizerStateDestination : StateDestination
    {
        /// <param name="destinationState">The full name of the next state; null stays in the current one.</param>
        /// <param name="charType">The character class that selects this transition, or null.</param>
        /// <param name="chars">The characters that select this transition, or null.</param>
        /// <param name="advanceBy">How many characters to consume; null means one (unless the state gives a default).</param>
        /// <param name="produceNode">The node type emitted when the transition is taken, or null for none.</param>
        public TokenizerStateDestination(string destinationState, XmlCharacterTypes? charType, char[] chars, int? advanceBy, XmlNodeType? produceNode)
            : base(destinationState)
        {
            CharType = charType;
            Chars = chars;
            HasAdvanceBy = advanceBy.HasValue;
            AdvanceBy = advanceBy ?? 1;
            MustProduceNode = produceNode.HasValue;
            ProduceNode = produceNode ?? XmlNodeType.Text;
        }

        public XmlCharacterTypes? CharType { get; private set; }

        public char[] Chars { get; private set; }

        /// <summary>
        /// Gets whether the advance was given explicitly.
        /// </summary>
        public bool HasAdvanceBy { get; private set; }

        /// <summary>
        /// Gets or sets how many characters the transition consumes; 0 re-reads the character in
        /// the next state.
        /// </summary>
        public int AdvanceBy { get; set; }

        /// <summary>
        /// Gets or sets whether taking the transition emits a node of <see cref="ProduceNode" />.
        /// </summary>
        public bool MustProduceNode { get; set; }

        public XmlNodeType ProduceNode { get; set; }
    }
}
