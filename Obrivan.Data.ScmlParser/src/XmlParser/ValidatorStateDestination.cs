namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// A validator transition, taken for a node of <see cref="NodeType" />.
    /// </summary>
    public class ValidatorStateDestination : StateDestination
    {
        /// <param name="nodeType">The node type that selects this transition.</param>
        /// <param name="destinationState">The full name of the next state; null stays in the current one.</param>
        /// <param name="errorCode">The error reported when the transition is taken, or null.</param>
        /// <param name="advanceToken">false re-dispatches the same node in the next state.</param>
        public ValidatorStateDestination(XmlNodeType nodeType, string destinationState = null, string errorCode = null, bool advanceToken = true)
            : base(destinationState)
        {
            NodeType = nodeType;
            ErrorCode = errorCode;
            AdvanceToken = advanceToken;
        }

        public XmlNodeType NodeType { get; private set; }

        public string ErrorCode { get; private set; }

        /// <summary>
        /// Gets whether taking the transition reports an error; <see cref="XmlErrors.NoError" /> does not.
        /// </summary>
        public bool IsError
        {
            get { return ErrorCode != null && ErrorCode != XmlErrors.NoError; }
        }

        public bool AdvanceToken { get; private set; }
    }
}
