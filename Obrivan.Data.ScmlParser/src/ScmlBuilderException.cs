using System;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Thrown while a built object is being put together; <see cref="ScmlObjectBuilder" /> turns it
    /// into an error on <see cref="Element" />.
    /// </summary>
    public class ScmlBuilderException : Exception
    {
        public ScmlBuilderException(string message, ScmlElement element = null)
            : base(message)
        {
            Element = element;
        }

        /// <summary>
        /// Gets the element that failed; null when unknown.
        /// </summary>
        public ScmlElement Element { get; private set; }
    }
}
