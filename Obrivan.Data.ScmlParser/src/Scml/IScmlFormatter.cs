using System.Collections.Generic;
using System.Linq;


namespace Obrivan.Data.ScmlParser.Scml
{
    /// <summary>
    /// Formatting works on a span from a start token to an end token, so the caller picks the range
    /// to tidy.
    /// </summary>
    public interface IScmlFormatter
    {
        ///<summary>
        /// Update the formating info of the scml token
        ///</summary>
        void UpdateFormat(IScmlToken startToken, IScmlToken endToken, bool recursive = false, bool removeSpaces = false);

        ///<summary>
        /// Update the formating info of the entire element
        ///</summary>
        void UpdateElementFormat(ScmlElement element, bool recursive, bool removeSpaces = false);

        ///<summary>
        /// Update the formating info of the attribute
        ///</summary>
        void UpdateAttributeFormat(ScmlAttribute attribute);

        ///<summary>
        /// Retrieves text tokens from element
        ///</summary>
        IEnumerable<ScmlTextToken> GetTextTokens(IScmlToken headToken, IScmlToken endToken, bool recursive);
    }
}
