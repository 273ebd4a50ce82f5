/*
 * Declares a resource client that refreshes, provides its value, and reports whether it is alive.
 */
namespace Obrivan.UIComposition.Resources
{
    public interface IResClient
    {
        void UpdateValue();

        object ProvideValue();

        bool IsAlive { get; }
    }
}
