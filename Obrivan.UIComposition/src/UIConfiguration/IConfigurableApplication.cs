/*
 * Declares an application that initializes and exposes a configurable Unity bootstrapper.
 */
namespace Obrivan.UIComposition.UIConfiguration
{
    public interface IConfigurableApplication
    {
        void InitializeBootstrapper();

        IConfigurableUnityBootstrapper Bootstrapper { get; }
    }
}
