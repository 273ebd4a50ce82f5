/*
 * Declares four events around definition registration and unregistration, each carrying
 * RegistrationEventArgs, and an enum naming the same stages.
 */
using System;

namespace Obrivan.UIComposition.Common
{
    public interface IObservableDefinitionService
    {
        event EventHandler<RegistrationEventArgs> DefinitionRegistering;
        event EventHandler<RegistrationEventArgs> DefinitionRegistered;
        event EventHandler<RegistrationEventArgs> DefinitionUnregistering;
        event EventHandler<RegistrationEventArgs> DefinitionUnregistered;
    }

    /// <summary>
    /// Its members mirror the four events in the same order.
    /// </summary>
    public enum RegistrationAction
    
    {
        Registering,
        Registered,
        Unregistering,
        Unregistered,
    }
}
