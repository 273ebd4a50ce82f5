/*
 * Declares a configuration that carries a readable and writable version string.
 */
namespace Obrivan.UIComposition.Config
{
    public interface IConfiguration
    {
        string ConfigurationVersion { get; set; }
    }
}
