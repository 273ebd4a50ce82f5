/*
 * Registers an extender with a Unity container, checks requested extender types, creates
 * instances, and exposes context and view-model types.
 */
using System;
using Unity;

namespace Obrivan.UIComposition.Paneling.Definitions
{
    public interface IExtenderDefinition
    {
        void RegisterExtender(IUnityContainer container);

        bool IsExtenderSupported(Type requestedExtenderType);

        object CreateExtender();

        Type Context { get; }
        Type ViewModel { get; }
    }
}
