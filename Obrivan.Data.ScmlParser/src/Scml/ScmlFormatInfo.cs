/*
 * Holds output formatting settings: a newline before the first tag, a newline after end tags, and
 * a depth. The shared Default turns on only the newline after end tags, at depth zero.
 */
namespace Obrivan.Data.ScmlParser.Scml
{
  public class ScmlFormatInfo
  {
    private static readonly ScmlFormatInfo _default = new ScmlFormatInfo
    {
      InsertNewLineAfterEndTag = true,
      InsertNewLineBeforeFirstTag = false,
      Depth = 0
    };

    public bool InsertNewLineBeforeFirstTag { get; set; }
    public bool InsertNewLineAfterEndTag { get; set; }
    public int Depth { get; set; }

    public static ScmlFormatInfo Default
    {
      get { return _default; }
    }
  }
}
