/*
 * Event arguments for the registration lifecycle of a metadata owner. The base class carries the
 * owner, the container and the action. The four subclasses each stand for one step: before and
 * after registering, and before and after unregistering.
 */
using System;
using System.ComponentModel;
using Unity;

namespace Obrivan.UIComposition.Common
{
    // RegistrationAction is declared in IRegistrationService.cs; each subclass below fixes one of
    // its values in its constructor.

    /// <summary>
    /// Cancellable: a Registering/Unregistering handler sets Cancel to stop the (un)registration.
    /// </summary>
    public class RegistrationEventArgs : CancelEventArgs
    {
        public RegistrationEventArgs(IMetadataOwner owner)
        {            
            // The owner is fixed at construction.
            Owner = owner;
        }

        public IMetadataOwner Owner { get; private set; }
        /// <summary>
        /// The container has a public setter, so whoever raises the event fills it in after
        /// construction.
        /// </summary>
        public IUnityContainer Container { get; set; }
        /// <summary>
        /// The protected setter lets only subclasses choose the action. A plain
        /// RegistrationEventArgs keeps the enum's default value.
        /// </summary>
        public RegistrationAction Action { get; protected set; }
    }

    public class RegisteringEventArgs : RegistrationEventArgs
    {
        public RegisteringEventArgs(IMetadataOwner owner)
            : base(owner)
        {
            Action = RegistrationAction.Registering;
        }
    }

    public class UnregisteringEventArgs : RegistrationEventArgs
    {
        public UnregisteringEventArgs(IMetadataOwner owner)
            : base(owner)
        {
            Action = RegistrationAction.Unregistering;
        }
    }
    /// <summary>
    /// The after-unregistering step; it still inherits Cancel from CancelEventArgs.
    /// </summary>
    public class UnregisteredEventArgs : RegistrationEventArgs
    {
        public UnregisteredEventArgs(IMetadataOwner owner)
            : base(owner)
        {
            Action = RegistrationAction.Unregistered;
        }
    }

    /// <summary>
    /// The after-registering step, the counterpart of RegisteringEventArgs.
    /// </summary>
    public class RegisteredEventArgs : RegistrationEventArgs
    {
        public RegisteredEventArgs(IMetadataOwner owner)
            : base(owner)
        {
            Action = RegistrationAction.Registered;
        }
    }

}
