using System;

namespace Obrivan.UIComposition.Config
{
    /// <summary>
    /// Raised by a config loader when one property of its configuration changed; carries the
    /// configuration, the property name and the value it had before.
    /// </summary>
    public class ConfigPropertyChangedEventArgs<T> : EventArgs
    {
        public ConfigPropertyChangedEventArgs(T instance, string propertyName, object oldValue)
        {
            Instance = instance;
            PropertyName = propertyName;
            OldValue = oldValue;
        }

        public T Instance { get; private set; }

        public string PropertyName { get; private set; }

        public object OldValue { get; private set; }
    }
}
