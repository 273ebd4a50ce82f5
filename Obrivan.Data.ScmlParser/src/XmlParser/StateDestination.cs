/*
 * Pairs a target state's name, fixed at construction, with an index that only code in this
 * assembly can assign.
 */
namespace Obrivan.Data.ScmlParser.XmlParser {
  public class StateDestination {
    public StateDestination(string destinationState) {
      DestinationName = destinationState;
    }

    public string DestinationName { get; private set; }

    public int DestinationIndex { get; internal set; }
  }
}
