/*
 * Kinds of XML parser node; each name matches one IXmlValidatorListener callback, named On plus
 * that kind.
 */
namespace Obrivan.Data.ScmlParser.XmlParser
{
    public enum XmlNodeType
    {
        StartElement,

        EndElement,

        EndTagToken,

        AttributeName,

        AttributeValue,

        AttributeEqualsToken,

        Text,

        WhiteSpaces,

        Comment,

        ProcessingInstructionStart,

        ProcessingInstructionEnd,
    }
}
