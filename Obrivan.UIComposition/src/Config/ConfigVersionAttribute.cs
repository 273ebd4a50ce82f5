using System;

namespace Obrivan.UIComposition.Config
{
    /// <summary>
    /// The current version of a configuration interface; written into its ConfigurationVersion and
    /// handed to the updaters. Without it the version is "1.0.0.0".
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, Inherited = true)]
    public sealed class ConfigVersionAttribute : Attribute
    {
        public ConfigVersionAttribute(string version)
        {
            Version = version;
        }

        public string Version { get; private set; }
    }
}
