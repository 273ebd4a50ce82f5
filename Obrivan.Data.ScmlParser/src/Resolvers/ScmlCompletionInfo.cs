/*
 * Carries a set of completion entries together with an integer offset.
 */
using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser.Resolvers
{
    public class ScmlCompletionInfo
    {
        public IEnumerable<ScmlCompletionData> CompletionList { get; set; }

        public int Offset { get; set; }
    }
}
