using System;

namespace Obrivan.UIComposition.Config
{
    /// <summary>
    /// Thrown when a configuration file cannot be loaded on request.
    /// </summary>
    [Serializable]
    public class ConfigException : Exception
    {
        public ConfigException(string message) : base(message) { }
    }
}
