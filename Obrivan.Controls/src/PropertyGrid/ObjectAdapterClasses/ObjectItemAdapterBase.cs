/*
 * Forms the common base for property grid item adapters: each adapter keeps the object adapter it
 * belongs to, copies that adapter's command manager, and reads its name, template key and style
 * key from a descriptor that a subclass assigns. Three value events (error, changing, changed) use
 * lock-free subscription, while property changes go through INotifyPropertyChanged. Visibility
 * joins a locally stored flag with a per-item check on the object adapter. The command list is
 * built on first read and kept until RaiseCommandsChnaged drops it, so callers must invoke that
 * after anything that changes the available commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// Subclasses must assign Descriptor and supply Children. Reading Name or calling ToString
    /// before Descriptor is set throws, but TemplateKey and StyleKey return null instead.
    /// </summary>
    public abstract class ObjectItemAdapterBase : IItemAdapter, INotifyPropertyChanged
    {
        /// <summary>
        /// The flag starts false, so a new adapter reports IsVisible as false until something sets
        /// it to true.
        /// </summary>
        private bool isVisible;
        private ObjectPropertyCommandManager commandManager;

        /// <summary>
        /// The command manager is copied from the object adapter at construction, so objAdapter
        /// must not be null.
        /// </summary>
        protected ObjectItemAdapterBase(ObjectAdapter objAdapter)
        {
            ObjectAdapter = objAdapter;
            CommandManager = objAdapter.CommandManager;
        }

        #region Events

        /// <summary>
        /// Stays null while no handler is subscribed, which is what the raise methods test for.
        /// </summary>
        private EventHandler<AdapterValueErrorArgs> valueError;
        public event EventHandler<AdapterValueErrorArgs> ValueError
        {
            // Lock-free subscribe: retry the combine until no other thread changed the field in
            // between.
            add
            {
                EventHandler<AdapterValueErrorArgs> handler = valueError;
                EventHandler<AdapterValueErrorArgs> assumed;
                do
                {
                    assumed = handler;
                    var desired = (EventHandler<AdapterValueErrorArgs>)Delegate.Combine(assumed, value);
                    // CompareExchange returns the value it found in the field. If that differs
                    // from assumed, another thread changed the list in between, and the loop
                    // retries using that newer value.
                    handler = System.Threading.Interlocked.CompareExchange(ref valueError, desired, assumed);
                } while (handler != assumed);
            }

            remove
            {
                EventHandler<AdapterValueErrorArgs> handler = valueError;
                EventHandler<AdapterValueErrorArgs> assumed;
                do
                {
                    assumed = handler;
                    // Removing the last handler makes Delegate.Remove return null, so the field
                    // goes back to null and raising becomes a no-op. Removing a handler that was
                    // never added leaves the list unchanged.
                    var desired = (EventHandler<AdapterValueErrorArgs>)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref valueError, desired, assumed);
                } while (handler != assumed);
            }
        }

        /// <summary>
        /// Unlike the other two raise methods this one is public, so code outside the adapter can
        /// report a value error through it.
        /// </summary>
        public void RaiseValueError(AdapterValueErrorArgs args)
        {
            // The field is read twice, so a concurrent removal between the check and the call can
            // leave it null.
            if (valueError != null)
                valueError(this, args);
        }

        private EventHandler<AdapterValueChangingArgs> valueChanging;
        public event EventHandler<AdapterValueChangingArgs> ValueChanging
        {
            // Uses the same compare-and-swap retry loop as ValueError.
            add
            {
                EventHandler<AdapterValueChangingArgs> handler = valueChanging;
                EventHandler<AdapterValueChangingArgs> assumed;
                do
                {
                    assumed = handler;
                    var desired = (EventHandler<AdapterValueChangingArgs>)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref valueChanging, desired, assumed);
                } while (handler != assumed);
            }

            remove
            {
                EventHandler<AdapterValueChangingArgs> handler = valueChanging;
                EventHandler<AdapterValueChangingArgs> assumed;
                do
                {
                    assumed = handler;
                    var desired = (EventHandler<AdapterValueChangingArgs>)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref valueChanging, desired, assumed);
                } while (handler != assumed);
            }
        }

        /// <summary>
        /// The args are returned so the caller can inspect what handlers set on them.
        /// </summary>
        protected AdapterValueChangingArgs RaiseValueChanging(AdapterValueChangingArgs args)
        {
            // Handlers run in subscription order on the same args object, so a later handler sees
            // whatever an earlier one set.
            if (valueChanging != null)
                valueChanging(this, args);
            return args;
        }

        private EventHandler<AdapterValueChangedArgs> valueChanged;
        public event EventHandler<AdapterValueChangedArgs> ValueChanged
        {
            add
            {
                EventHandler<AdapterValueChangedArgs> handler = valueChanged;
                EventHandler<AdapterValueChangedArgs> assumed;
                do
                {
                    assumed = handler;
                    var desired = (EventHandler<AdapterValueChangedArgs>)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref valueChanged, desired, assumed);
                } while (handler != assumed);
            }

            remove
            {
                EventHandler<AdapterValueChangedArgs> handler = valueChanged;
                EventHandler<AdapterValueChangedArgs> assumed;
                do
                {
                    assumed = handler;
                    var desired = (EventHandler<AdapterValueChangedArgs>)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref valueChanged, desired, assumed);
                } while (handler != assumed);
            }
        }

        protected void RaiseValueChanged(AdapterValueChangedArgs args)
        {
            if (valueChanged != null)
                valueChanged(this, args);
        }

        #endregion
        
        /// <summary>
        /// Setting a new manager does not clear the cached commands. Call RaiseCommandsChnaged
        /// afterwards, or Commands keeps returning the list built from the old manager.
        /// </summary>
        public ObjectPropertyCommandManager CommandManager
        {
            get { return commandManager; }
            set { commandManager = value; }
        }

        #region Implementation of IItemAdapter

        public IItemDescriptor Descriptor { get; protected set; }

        public bool IsVisible
        {
            // The stored flag is combined with the object adapter's dynamic check. Only the stored
            // flag raises a change notification.
            get { return isVisible && ObjectAdapter.GetDynamicVisibility(this); }
            set
            {
                // Assigning the same value raises no notification.
                if (isVisible == value) return;
                isVisible = value;
                RaisePropertyChanged(new PropertyChangedEventArgs("IsVisible"));
            }
        }

        public abstract IEnumerable<IItemAdapter> Children { get; }

        #endregion

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(PropertyChangedEventArgs args)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }

        #endregion
        
        public ObjectAdapter ObjectAdapter { get; private set; }

        public override string ToString()
        {
            // For example, an adapter whose descriptor is named Width gives "Adapter: Width ("
            // followed by the adapter's full type name and ")".
            return String.Format("Adapter: {0} ({1})", Name, GetType().FullName);
        }

        public virtual string Name
        {
            get
            {
                // Throws if Descriptor has not been set yet, and ToString relies on this too.
                return Descriptor.Name;
            }
        }

        public void RaiseCommandsChnaged()
        {
            // The commands cache is cleared whenever it has been computed, including an empty list.
            if (commands != null)
            {
                commands = null;
                // Commands is only announced when a cached list existed, because if nothing had
                // read it yet there is nothing stale to refresh.
                RaisePropertyChanged(new PropertyChangedEventArgs("Commands"));
            }

            // HasCommands is always announced, and the next read of it rebuilds Commands from the
            // command manager.
            RaisePropertyChanged(new PropertyChangedEventArgs("HasCommands"));
        }

        #region Commands

        /// <summary>
        /// Null means the list has not been built yet. An empty sequence means it was built and
        /// holds no commands.
        /// </summary>
        private IEnumerable<ICommand> commands;

        public IEnumerable<ICommand> Commands
        {
            get
            {
                if (commands == null)
                {
                    // Computed once and cached until the next commands-changed call. With no
                    // command manager the list is empty.
                    commands = CommandManager == null ? Enumerable.Empty<ICommand>() : CommandManager.GetCommands(this);
                }

                return commands;
            }
        }

        public bool HasCommands
        {
            // Reading HasCommands builds the command list if needed. If GetCommands returns null,
            // the cache stays null, so each read asks the manager again and the result is false.
            get { return Commands != null && Commands.Any(); }
        }

        #endregion

        #region Implementation of IItemAdapter

        public virtual object TemplateKey
        {
            // Returns null while no descriptor is assigned rather than throwing.
            get { return Descriptor == null ? null : Descriptor.TemplateKey; }
        }

        public virtual object StyleKey
        {
            get { return Descriptor == null ? null : Descriptor.StyleKey; }
        }

        #endregion

        /// <summary>
        /// Does nothing here, and unlike RaiseCommandsChnaged it does not clear the command cache
        /// unless a subclass overrides it to do so.
        /// </summary>
        public virtual void InvalidateAllCommnads()
        {
        }
    }
}
