using System.Linq;

namespace Obrivan.Data.ScmlParser.XmlParser
{
    /// <summary>
    /// A state of the loose parser's validator; its destinations are chosen by node type.
    /// </summary>
    public class ValidatorState : State<ValidatorStateDestination>
    {
        private ValidatorStateDestination[] byNodeType;

        public ValidatorState(string name)
            : base(name)
        {
        }

        internal override void FreezeState()
        {
            base.FreezeState();

            // The first destination listed for a node type wins.
            byNodeType = new ValidatorStateDestination[System.Enum.GetValues(typeof(XmlNodeType)).Length];
            foreach (ValidatorStateDestination destination in destinationsArray.Reverse())
            {
                byNodeType[(int)destination.NodeType] = destination;
            }
        }

        /// <summary>
        /// Gets the destination for a node type, or null when the state lists none.
        /// </summary>
        public ValidatorStateDestination this[XmlNodeType nodeType]
        {
            get
            {
                if (byNodeType != null)
                    return byNodeType[(int)nodeType];

                return Destinations.FirstOrDefault(d => d.NodeType == nodeType);
            }
        }
    }

    /// <summary>
    /// A named group of validator states.
    /// </summary>
    public class ValidatorStateGroup : StateGroup<ValidatorState, ValidatorStateDestination>
    {
        public ValidatorStateGroup(string name = null)
            : base(name)
        {
        }
    }
}
