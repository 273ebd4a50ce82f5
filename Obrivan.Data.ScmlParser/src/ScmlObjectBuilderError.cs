namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// An error or warning found while building objects from an Scml document.
    /// </summary>
    public class ScmlObjectBuilderError
    {
        /// <summary>
        /// Gets or sets the element or attribute the error is about.
        /// </summary>
        public ScmlObject ErrorTarget { get; set; }

        /// <summary>
        /// Gets or sets the error code (one of <see cref="ScmlObjectBuilderErrorCodes" /> or a resolver error).
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets whether this is only a warning, which does not stop the build.
        /// </summary>
        public bool IsWarning { get; set; }
    }
}
