/*
 * Adds the typed configuration Instance plus events for full loads and for property changes.
 */
using System;

namespace Obrivan.UIComposition.Config
{
    public interface IConfigLoader<T> : IConfigLoader
    {
        T Instance { get; }

        event EventHandler<ConfigLoadedEventArgs<T>> ConfigLoaded;

        event EventHandler<ConfigPropertyChangedEventArgs<T>> ConfigPropertyChanged;
    }
}
