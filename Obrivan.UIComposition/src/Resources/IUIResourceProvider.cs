/*
 * Declares a named resource provider with watchers, parameterized lookup, overrides, a listing of
 * names, and a settable base provider for chaining.
 */
using System.Collections.Generic;

namespace Obrivan.UIComposition.Resources
{
    public interface IUIResourceProvider
    {
        void AddWatcher(string name, IUIResourceWatcher watcher);

        object GetResource(string name, string parameter);

        IEnumerable<string> AllResources { get; }

        void OverrideResource(string name, object value);

        IUIResourceProvider BaseResourceProvider { get; set; }
    }
}
