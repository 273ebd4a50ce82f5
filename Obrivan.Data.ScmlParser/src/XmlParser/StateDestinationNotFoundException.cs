using System;

namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// Thrown by StateGroup.Build when a destination names a state that does not exist.
    /// </summary>
    public class StateDestinationNotFoundException : Exception
    {
        public StateDestinationNotFoundException(string message)
            : base(message)
        {
        }
    }
}
