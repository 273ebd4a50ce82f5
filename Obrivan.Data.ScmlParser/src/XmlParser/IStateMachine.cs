/*
 * Gives read-only access to states of type TState by integer index.
 */
namespace Obrivan.Data.ScmlParser.XmlParser
{
    public interface IStateMachine<TState>
    {
        TState this[int index] { get; }
    }
}
