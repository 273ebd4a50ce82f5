using System;

namespace Obrivan.UIComposition.UIConfiguration
{
    /// <summary>
    /// Thrown when a feature (dongoure) file given to the UI configurator is not valid.
    /// </summary>
    [Serializable]
    public class UIConfiguratorException : Exception
    {
        public UIConfiguratorException(string message) : base(message) { }
    }
}
