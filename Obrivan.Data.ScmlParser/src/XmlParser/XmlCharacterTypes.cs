/*
 * Bit flags that sort characters into types for the XML parser, stored in one byte so that types
 * can be combined.
 */
using System;


namespace Obrivan.Data.ScmlParser.XmlParser
{
    [Flags]
    public enum XmlCharacterTypes : byte
    {
        None = 0,

        Letter = 1,

        Unused = 2,

        Digit = 4,

        /// <summary>
        /// Equals 5, so it matches a character flagged as a letter or a digit.
        /// </summary>
        LetterDigit = Letter | Digit,

        WhiteSpace = 8,

        TextBlockChars = 16,

        AttributeValue = 32,

        SpecialXmlChars = 64,

        MustEscape = 128,

        /// <summary>
        /// Sets all eight bits, including Unused.
        /// </summary>
        Any = 255,
    }
}
