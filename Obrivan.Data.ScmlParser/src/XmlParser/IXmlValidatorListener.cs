/*
 * Receives XML parser events through one method for each XmlNodeType member, named On plus that
 * member, and one more method, OnError.
 */
namespace Obrivan.Data.ScmlParser.XmlParser
{
    public interface IXmlValidatorListener
    {
        void OnStartElement(XmlParserNode node);

        void OnEndElement(XmlParserNode node);

        void OnEndTagToken(XmlParserNode node);

        void OnAttributeName(XmlParserNode node);

        void OnAttributeValue(XmlParserNode node);

        void OnAttributeEqualsToken(XmlParserNode node);

        void OnText(XmlParserNode node);

        void OnWhiteSpaces(XmlParserNode node);

        void OnComment(XmlParserNode node);

        /// <summary>
        /// Unlike the other callbacks, this one receives an XmlError rather than an XmlParserNode.
        /// </summary>
        void OnError(XmlError node);

        void OnProcessingInstructionStart(XmlParserNode node);

        void OnProcessingInstructionEnd(XmlParserNode node);
    }
}
