namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// Character class tests over the shared <see cref="XmlCharacterTypesData" /> table.
    /// </summary>
    public static class XmlCharacterTypesExt
    {
        /// <summary>
        /// The table the tokenizer and the tokenizer states read.
        /// </summary>
        public static readonly XmlCharacterTypesData CharData = new XmlCharacterTypesData();

        /// <summary>
        /// Returns whether the character has any of the flags in <paramref name="type" />; e.g.
        /// LetterDigit matches a letter or a digit.
        /// </summary>
        public static bool Is(this char character, XmlCharacterTypes type)
        {
            return (CharData[character] & type) != 0;
        }
    }
}
