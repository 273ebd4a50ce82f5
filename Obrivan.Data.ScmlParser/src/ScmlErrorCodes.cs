/*
 * Holds SCML-level error code strings that the parser worker stores in ScmlParserError.ErrorCode.
 * The static constructor hands this type to XmlErrors.InitConstants before any property is first
 * read. No property is assigned anywhere in this class, so whatever value one holds comes from
 * that call or, for those with public setters, from other code.
 */
using Obrivan.Data.ScmlParser.XmlParser;

namespace Obrivan.Data.ScmlParser
{
  public static class ScmlErrorCodes
  {
    static ScmlErrorCodes()
    {
      XmlErrors.InitConstants(typeof (ScmlErrorCodes));
    }

    public static string AttributeValueNotTerminatedProperly { get; private set; }

    public static string PropertyElementDoesNotMatchParent { get; private set; }

    public static string UnexpectedPropertyElement { get; private set; }

    public static string MalformedPropertyElementNode { get; set; }

    public static string PropertyElementPropertyNameMissing { get; set; }

    public static string DocumentMustHaveRootNode { get; set; }

    public static string DocumentMustHaveAtLeastOneNode { get; set; }

    public static string UnexpectedProcessingInstructions { get; set; }

    public static string ProcessingInstructionsMustBeFirstInDocument { get; set; }
  }
}
