using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Represents a ScmlObjectBuilder result which contains the built object and its errors.
    /// </summary>
    public class ScmlObjectBuilderResult
    {
        /// <summary>
        /// Gets or sets the results <see cref="ScmlObjectBuilderError" />s.
        /// </summary>
        public IEnumerable<ScmlObjectBuilderError> Errors { get; set; }
        
        /// <summary>
        /// Gets or sets the resulting object.
        /// </summary>
        public object Object { get; set; }
    }
}
