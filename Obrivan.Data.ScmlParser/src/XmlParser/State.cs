/*
 * Builds a named state whose destinations are gathered through Add; having Add and IEnumerable
 * lets collection initializer syntax fill it. FreezeState then copies them into an array, and from
 * then on Destinations reads that array instead of the list.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser.XmlParser {
  public class State<TStateDestination> : IEnumerable<object> where TStateDestination : StateDestination {
    protected internal TStateDestination[] destinationsArray;
    private List<TStateDestination> destinations = new List<TStateDestination>();

    public State(string name) {
      Name = name;
    }

    public string FullName { get; internal set; }

    public string Name { get; private set; }

    public IEnumerable<TStateDestination> Destinations {
      // The cast gives both operands one type, so ?? returns the frozen array when present and the
      // growing list before that.
      get { return (IEnumerable<TStateDestination>)destinationsArray ?? destinations; }
    }

    public virtual void Add(TStateDestination destination) {
      destinations.Add(destination);
    }

    internal virtual void FreezeState() {
      // The list is nulled after copying, so Add must not be called once the state is frozen.
      destinationsArray = destinations.ToArray();
      destinations = null;
    }

    public IEnumerator GetEnumerator() {
      return destinations.GetEnumerator();
    }

    IEnumerator<object> IEnumerable<object>.GetEnumerator() {
      return destinations.GetEnumerator();
    }

    public override string ToString() {
      return FullName;
    }
  }
}
