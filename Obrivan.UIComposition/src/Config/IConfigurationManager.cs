/*
 * Registers configuration interfaces to get typed loaders, fetches configurations by interface
 * type, and saves them all.
 */
using Unity;

namespace Obrivan.UIComposition.Config
{
    public interface IConfigurationManager
    {
        void SaveAllConfigurations();

        IConfigLoader<TInterface> RegisterConfigurationInterface<TInterface>() where TInterface : class, IConfiguration;

        TInterface GetConfiguration<TInterface>() where TInterface : class, IConfiguration;
    }
}
