using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// The <see cref="XmlCharacterTypes" /> of every char value, and the escaping of attribute
    /// values. Names follow XML: letters, '_' and ':' are Letter; digits, '.' and '-' are Digit.
    /// Every character has at least one flag, so <see cref="XmlCharacterTypes.Any" /> matches all.
    /// </summary>
    public unsafe class XmlCharacterTypesData
    {
        private readonly byte[] flags = new byte[char.MaxValue + 1];

        public XmlCharacterTypesData()
        {
            for (int i = 0; i <= char.MaxValue; i++)
            {
                flags[i] = (byte)GetCharacterTypes((char)i);
            }

            // Pinned for the life of the process: the tokenizer reads the table through a pointer.
            GCHandle handle = GCHandle.Alloc(flags, GCHandleType.Pinned);
            CharacterFlags = (byte*)handle.AddrOfPinnedObject();
        }

        /// <summary>
        /// Gets the table: one byte of flags for each of the 65536 char values.
        /// </summary>
        public byte* CharacterFlags { get; private set; }

        public XmlCharacterTypes this[char character]
        {
            get { return (XmlCharacterTypes)flags[character]; }
        }

        private static XmlCharacterTypes GetCharacterTypes(char c)
        {
            XmlCharacterTypes result = XmlCharacterTypes.None;

            if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                result |= XmlCharacterTypes.WhiteSpace;

            if (char.IsLetter(c) || c == '_' || c == ':')
                result |= XmlCharacterTypes.Letter;

            if (char.IsDigit(c) || c == '.' || c == '-')
                result |= XmlCharacterTypes.Digit;

            // Text runs until the next tag.
            if (c != '<')
                result |= XmlCharacterTypes.TextBlockChars;

            // A value runs until its closing quote; a tag cannot start inside it.
            if (c != '"' && c != '<')
                result |= XmlCharacterTypes.AttributeValue;

            if (c == '<' || c == '>' || c == '&' || c == '"' || c == '\'')
                result |= XmlCharacterTypes.SpecialXmlChars;

            if (c == '<' || c == '>' || c == '&' || c == '"')
                result |= XmlCharacterTypes.MustEscape;

            return result;
        }

        /// <summary>
        /// Replaces the characters that must be escaped in an attribute value by their entities,
        /// e.g. a&lt;b becomes a&amp;lt;b.
        /// </summary>
        public static string EscapeCharacters(string text)
        {
            StringBuilder builder = null;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                string entity = null;

                if (c.Is(XmlCharacterTypes.MustEscape))
                {
                    switch (c)
                    {
                        case '<': entity = "&lt;"; break;
                        case '>': entity = "&gt;"; break;
                        case '&': entity = "&amp;"; break;
                        case '"': entity = "&quot;"; break;
                    }
                }

                if (entity != null && builder == null)
                    builder = new StringBuilder(text, 0, i, text.Length + 16);

                if (builder != null)
                {
                    if (entity != null)
                        builder.Append(entity);
                    else
                        builder.Append(c);
                }
            }

            return builder == null ? text : builder.ToString();
        }

        /// <summary>
        /// Replaces the predefined entities and character references (&amp;#65; &amp;#x41;) by
        /// their characters. An unknown or unterminated entity is kept as it stands.
        /// </summary>
        public static string UnescapeCharacters(string text)
        {
            if (text == null || text.IndexOf('&') < 0)
                return text;

            StringBuilder builder = new StringBuilder(text.Length);

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int end;

                if (c == '&' && (end = text.IndexOf(';', i + 1)) > i + 1)
                {
                    string name = text.Substring(i + 1, end - i - 1);
                    string replacement = null;
                    int code;

                    switch (name)
                    {
                        case "lt": replacement = "<"; break;
                        case "gt": replacement = ">"; break;
                        case "amp": replacement = "&"; break;
                        case "quot": replacement = "\""; break;
                        case "apos": replacement = "'"; break;
                        default:
                            if (name.Length > 2 && (name[1] == 'x' || name[1] == 'X') && name[0] == '#'
                                && int.TryParse(name.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)
                                && IsCharacterCode(code))
                            {
                                replacement = char.ConvertFromUtf32(code);
                            }
                            else if (name.Length > 1 && name[0] == '#'
                                && int.TryParse(name.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out code)
                                && IsCharacterCode(code))
                            {
                                replacement = char.ConvertFromUtf32(code);
                            }
                            break;
                    }

                    if (replacement != null)
                    {
                        builder.Append(replacement);
                        i = end;
                        continue;
                    }
                }

                builder.Append(c);
            }

            return builder.ToString();
        }

        private static bool IsCharacterCode(int code)
        {
            return code >= 0 && code <= 0x10FFFF && (code < 0xD800 || code > 0xDFFF);
        }
    }
}
