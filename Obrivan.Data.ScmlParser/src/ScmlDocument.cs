using System.Collections.Generic;
using Obrivan.Data.ScmlParser.Scml;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// Represents an Scml document.
    /// </summary>
    public class ScmlDocument : ScmlElement
    {
        /// <summary>
        /// Cached line tokens; null means no line information has been built or it was cleared.
        /// </summary>
        internal IList<IScmlToken> _Lines;

        /// <summary>
        /// Creates a new <see cref="ScmlDocument" />.
        /// </summary>
        public ScmlDocument()
            : base(string.Empty)
        {
            this.ProcessingInstructions = new ScmlProcessInstructionCollection(this);
            // The document is its own document so lookups from any element end here.
            this.Document = this;
            this.Formatter = new ScmlFormatter();
        }

        /// <summary>
        /// Gets processing instructions for the document element.
        /// </summary>
        public ScmlProcessInstructionCollection ProcessingInstructions { get; private set;}

        /// <summary>
        /// Clears all cached line information.
        /// </summary>
        public void ClearLineInformation()
        {
            _Lines = null;
        }

        /// <summary>
        /// Returns lines tokens
        /// </summary>
        public IEnumerable<IScmlToken> Lines
        {
            get
            {
                // Returns null rather than an empty sequence while no line information is cached.
                return _Lines;
            }
        }

        /// <summary>
        /// Gets or sets a value that allows the formatting of TextTokens
        /// </summary>
        public IScmlFormatter Formatter { get; set; }

    }
}
