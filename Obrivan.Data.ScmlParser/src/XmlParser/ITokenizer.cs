/*
 * Turns text read from a TextReader into XmlParserNode values passed to onNode.
 */
using System;
using System.IO;


namespace Obrivan.Data.ScmlParser.XmlParser
{
    public interface ITokenizer
    {
        void Tokenize(TextReader reader, Action<XmlParserNode> onNode);
    }
}
