/*
 * Holds one piece of SCML text with its kind, linked to neighbouring tokens and an owning object,
 * and writes it as XML, escaping only attribute values.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser
{
    [DebuggerDisplay("{ToString()}")]
    public class ScmlTextToken : IScmlToken
    {
        public ScmlTextToken(ScmlTextTokenType tokenType, [Localizable(false)]string text)
        {
            this.tokenType = tokenType;
            this.Text = text;
        }

        private ScmlTextTokenType tokenType;
        public string Text { get; private set; }
        public void ToXMLString(TextWriter writer)
        {
            writer = writer.AssertParameterNotNull("writer");
            // The null check keeps a null Text away from EscapeCharacters; null then goes straight
            // to Write, which writes nothing.
            if (tokenType == ScmlTextTokenType.AttributeValue && Text != null)
                writer.Write(XmlParser.XmlCharacterTypesData.EscapeCharacters(Text));
            else
                writer.Write(Text);
        }
        public ScmlTextTokenType TokenType { get { return tokenType; } }


        #region Implementation of IScmlToken

        public ScmlObject Owner { get; set; }

        /// <summary>
        /// The constructor leaves these links null; whoever builds the token chain sets them.
        /// </summary>
        public IScmlToken NextScmlToken { get; set; }

        public IScmlToken PreviousScmlToken { get; set; }

        #endregion

        /// <summary>
        /// Returns the raw, unescaped text, which DebuggerDisplay also shows.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }
}
