using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System;
using Obrivan.Metadata.PropertyGrid;
using Obrivan.Utils;
using System.Diagnostics;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// Defines an adapter of the object instances for use with <see cref="ObjectPropertyGrid"/> and its object editor adapters.
    /// The object adapter represents the instances and contains a list of adapters for each property or sub-object.
    /// </summary>
    [ DebuggerStepThrough ]
    public class ObjectAdapter : IObjectAdapter, IDisposable, IObjectInstanceProxy
    {
        /// <summary>
        /// Handlers are never stored, so subscribing has no effect and this event is never raised;
        /// the property list of this adapter is treated as fixed.
        /// </summary>
        public event EventHandler PropertyListChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Gets or sets the list of objects represented by this adapter.
        /// </summary>
        public IEnumerable<object> Objects { get; private set; }

        /// <summary>
        /// Gets or sets the common type of all the represented objects.
        /// </summary>
        public Type CommonType { get; private set; }

        /// <summary>
        /// Gets or sets the <see cref="ObjectTypeAdapter"/> that is the parent of this adapter.
        /// </summary>
        public ObjectTypeAdapter TypeAdapter { get; private set; }

        /// <summary>
        /// Gets or sets the <see cref="IObjectAdapter"/> that is the parent of this adapter. This value may be null.
        /// </summary>
        public IObjectAdapter ParentAdapter { get; private set; }

        /// <summary>
        /// Defines the list of adapters, that are generated for each property path.
        /// </summary>
        private readonly Dictionary<ObjectDescriptorBase, IItemAdapter> propertyAdapters = new Dictionary<ObjectDescriptorBase, IItemAdapter>();

        /// <summary>
        /// Defines the list of property descriptions associated with each property name.
        /// </summary>
        private readonly Dictionary<string, List<ObjectDescriptorBase>> propDescriptors = new Dictionary<string, List<ObjectDescriptorBase>>();

        /// <summary>
        /// Creates an instance of the <see cref="ObjectAdapter"/> based on the value, specified by the <paramref name="parentAdapter"/>. This value may also be null, if
        /// this adapter is a root adapter and has no parent adapter or value.
        /// </summary>
        /// <param name="parentAdapter"></param>
        /// <param name="objects"></param>
        /// <param name="typeAdapter"></param>
        /// <param name="isChildAdapter"></param>
        public ObjectAdapter( IObjectAdapter parentAdapter, IEnumerable<object> objects, ObjectTypeAdapter typeAdapter, bool isChildAdapter, 
            ObjectPropertyCommandManager cmdManager, Type commonType, ObjectFavouritePropertiesManager favManager = null )
        {
            ParentAdapter = parentAdapter;
            TypeAdapter = typeAdapter;
            IsChildAdapter = isChildAdapter;
            CommandManager = cmdManager;
            CommonType = commonType;
            FavouritesManager = favManager;

            // Runs after all properties are set because it invalidates existing adapters and
            // raises ObjectsReseted, whose handlers may read TypeAdapter, CommandManager or
            // FavouritesManager.
            ResetObjects( objects );
        }

        /// <summary>If this event is raised, the whole object hirarchy has to be refreshed.</summary>
        public event Action<ObjectAdapter> ObjectsReseted;

        /// <summary>Reset this adapter with a new value (e.g. when the ValueRerpsentation project changes).</summary>
        /// <param name="objects">New value.</param>
        public virtual void ResetObjects( IEnumerable<object> objects )
        {
            // unregister from source property changes
            if ( Objects != null )
                foreach ( var inpc in Objects.OfType<INotifyPropertyChanged>() )
                    inpc.PropertyChanged -= OnSourcePropertyChanged;

            // Unsubscribing from the old objects must happen before this assignment; otherwise the
            // old sources would keep this adapter alive and keep invalidating it.
            Objects = objects;

            // register to source property changes
            if ( Objects != null )
            {
                // Objects that do not implement INotifyPropertyChanged are still represented but
                // never trigger automatic refreshes. A null list skips both subscribing and
                // invalidation, yet ObjectsReseted is still raised.
                foreach ( var inpc in Objects.OfType<INotifyPropertyChanged>() )
                    inpc.PropertyChanged += OnSourcePropertyChanged;
                InvalidateAllValues();
            }

            // Raised on every reset, including from Dispose, so listeners also see the switch to
            // the empty list.
            if ( ObjectsReseted != null )
                ObjectsReseted( this );
        }

        /// <summary>All property adapters of this sub-view.</summary>
        public IEnumerable<IItemAdapter> AllAdapters
        {
            get
            {
                return propertyAdapters.Values;
            }
        }

        /// <summary>Finds the IItemAdapter for a given property descriptor.</summary>
        /// <param name="propDesc">The property descriptor.</param>
        /// <returns>Found adapter instance.</returns>
        public IItemAdapter GetPropertyAdapter( ObjectDescriptorBase propDesc )
        {
            IItemAdapter foundAdapter;
            if ( !propertyAdapters.TryGetValue( propDesc, out foundAdapter ) )
                return null; // return null if no adapter found
            return foundAdapter;
        }

        /// <summary>If raised, a new adapter was registered in this adapter.</summary>
        public event Action<ObjectAdapter, IItemAdapter> AdapterRegistered;

        /// <summary>
        /// Registeres a property adapter.
        /// </summary>
        /// <param name="propAdapter">Property adapter to give registered state to.</param>
        public void RegisterPropertyAdapter( ObjectItemAdapterBase propAdapter )
        {
            // The descriptor is the dictionary key, so registering a second adapter with an equal
            // descriptor throws from Dictionary.Add before any events are hooked up.
            var descriptor = (ObjectDescriptorBase)propAdapter.Descriptor;
            // we need this for distinguishing to which object the user wants to apply his changes
            propertyAdapters.Add( descriptor, propAdapter );

            // send events
            propAdapter.ValueChanging += propAdapter_ValueChanging;
            propAdapter.ValueChanged += propAdapter_ValueChanged;
            propAdapter.ValueError += propAdapter_ValueError;

            // Several descriptors can share one name (e.g. the same property on different
            // sub-paths), so a name maps to a list and one source change invalidates all of them.
            var propName = descriptor.Name;
            List<ObjectDescriptorBase> descrList;
            if (!propDescriptors.TryGetValue(propName, out descrList))
                propDescriptors.Add(propName, descrList = new List<ObjectDescriptorBase>());
            descrList.Add(descriptor);

            if (AdapterRegistered != null)
                AdapterRegistered(this, propAdapter);
        }

        /// <summary>If raised, a new error occured.</summary>
        public event EventHandler<AdapterValueErrorArgs> AdapterValueError;

        private void propAdapter_ValueError(object sender, AdapterValueErrorArgs e)
        {
            if ( AdapterValueError != null )
                AdapterValueError( this, e );
        }

        /// <summary>If raised, a value of a property is in changing mode.</summary>
        public event EventHandler<AdapterValueChangingArgs> AdapterValueChanging;

        /// <summary>If raised, a value of a property has changed.</summary>
        public event EventHandler<AdapterValueChangedArgs> AdapterValueChanged;

        private void propAdapter_ValueChanged(object sender, AdapterValueChangedArgs e)
        {
            if ( AdapterValueChanged != null )
                AdapterValueChanged( this, e );
        }

        private void propAdapter_ValueChanging(object sender, AdapterValueChangingArgs e)
        {
            if ( AdapterValueChanging != null )
                AdapterValueChanging( this, e );
        }

        private bool isReadOnly;
        public virtual bool IsReadOnly
        {
            get { return isReadOnly; }
            set
            {
                // Only an actual change of the flag re-evaluates every value, so setting the same
                // value repeatedly costs nothing.
                if ( isReadOnly != value )
                {
                    isReadOnly = value;
                    InvalidateAllValues();
                }
            }
        }

        /// <summary>
        /// Invalidates the property represented by the specified property adapter, that means its value
        /// gets re-evaluated.
        /// </summary>
        public void InvalidateProperty( ObjectPropertyAdapter propertyAdapter )
        {
            propertyAdapter.AssertParameterNotNull( "propertyAdapter" );
            this.InvalidateProperty( propertyAdapter.PropertyName );
        }

        /// <summary>
        /// Forces all values to be invalidated, that means e.g. at the <see cref="ObjectPropertyAdapter"/> the value
        /// gets re-evaluated.
        /// </summary>
        public void InvalidateAllValues()
        {
            // After Dispose the child adapters are already disposed and must not be asked to
            // re-read values.
            if ( IsDisposed )
                return;

            // Iterate all IValueDependentAdapter instances and invalidate the value
            foreach ( var adapter in propertyAdapters.Values.OfType< IValueDependantAdapter >().ToList() )
            {
                // The adapter list is copied with ToList first, so invalidating a value may
                // register new adapters without breaking the enumeration.
                adapter.InvalidateValue();
            }
        }

        /// <summary>
        /// Invalidates the property with a specified property name, that means e.g. reading the values of the
        /// properties.
        /// </summary>
        /// <param name="property">Name of the property to invalidate</param>
        public void InvalidateProperty( string property )
        {
            // Source objects can still raise PropertyChanged during disposal; this guard keeps
            // disposed adapters from being touched.
            if ( IsDisposed )
                return;

            // Find all ObjectDescriptorBase instance for the current property
            List<ObjectDescriptorBase> descrList;
            // Unknown names, such as properties without a registered adapter, are ignored.
            if ( propDescriptors.TryGetValue( property, out descrList ) )
            {
                foreach (var desc in descrList)
                {
                    IItemAdapter itemAdapter;
                    // Find the fit for the ObjectDescriptorBase instance
                    if (propertyAdapters.TryGetValue(desc, out itemAdapter))
                    {
                        var propAdapter = itemAdapter as ObjectPropertyAdapter;
                        if (propAdapter != null)
                            propAdapter.InvalidateValue();
                        // else: no invalidation neccessary for categories or other adapters
                    }
                }
            }
        }

        protected virtual void OnSourcePropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            e.AssertParameterNotNull( "e" );

            // A null or empty PropertyName, which by INotifyPropertyChanged convention means all
            // properties changed, refreshes every value.
            if ( string.IsNullOrEmpty( e.PropertyName ) )
                this.InvalidateAllValues();
            else
                this.InvalidateProperty( e.PropertyName );
        }

        public bool IsDisposed { get; set; }

        public virtual void Dispose()
        {
            // The flag is set before ResetObjects so that its InvalidateAllValues call returns at
            // once instead of touching the adapters just disposed.
            IsDisposed = true;
            foreach ( var disposable in propertyAdapters.Values.OfType< IDisposable >() )
                disposable.Dispose();

            // Resetting to an empty array rather than null unsubscribes from every source while
            // keeping Objects non-null for later readers.
            ResetObjects( new object[ 0 ] );
        }

        #region Security options
        public bool GetDynamicVisibility( ObjectItemAdapterBase adapter )
        {
            return TypeAdapter.GetDynamicVisibility( adapter );
        }

        public bool GetDynamicIsReadOnly( ObjectItemAdapterBase adapter )
        {
            return TypeAdapter.GetDynamicIsReadOnly( adapter );
        }
        #endregion

        #region Favourites & sorting
        /// <summary>Returns true, if the child is a complex property, which is currently not initialized.</summary>
        /// <param name="child">Property adapter to potentially inspect.</param>
        /// <returns>True, if it is a non-initialized complex property.</returns>
        protected virtual bool IsMandatoryFavourite(ObjectItemAdapterBase child)
        {
            // Checked before the null assertion, so a null child still reaches
            // AssertParameterNotNull on the next line rather than failing here.
            if (child is ObjectComplexPropertyAdapterBase && !((ObjectComplexPropertyAdapterBase)child).HasValue)
                return true;

            child.AssertParameterNotNull("child");
            var childType = child.GetType();
            // Categories and generic adapters of the ObjectDynamicPropertyListAdapter<,> kind
            // always show among the favourites, so the favourites view keeps its structure
            // whatever the user marks.
            return child is ObjectCategoryAdapter || 
                childType.IsGenericType && childType.GetGenericTypeDefinition().IsAssignableFrom(typeof(ObjectDynamicPropertyListAdapter<,>));
        }

        /// <summary>
        /// Gets a value indicating, if the specified child adapter is or should be added to the list of favourite properties.
        /// </summary>
        /// <param name="adapter">Child adapter to give a verdict of its favourisation</param>
        /// <returns>True, if the specified adapter should be a favourite.</returns>
        public virtual bool IsFavouriteAdapter( ObjectItemAdapterBase adapter )
        {
            // If the current adapter should be a mandatory favourite item, test it as first
            if ( IsMandatoryFavourite( adapter ) )
                return true;

            // Without a favourites manager only mandatory favourites qualify.
            if ( FavouritesManager != null )
            {
                // An adapter without a name is never a favourite, since the manager would have
                // nothing to match it by.
                var desc = adapter.AssertParameterNotNull( "adapter" ).Name;

                return desc != null && FavouritesManager.IsFavourite( adapter );
            }

            return false;
        }
        #endregion

        /// <summary>If set to true, this adapter is a child adapter, if false this is the root adapter.</summary>
        public bool IsChildAdapter { get; private set; }

        /// <summary>If true, the user can reset the values.</summary>
        public bool CanReset { get; set; }

        /// <summary>Gets or sets the command manager.</summary>
        public ObjectPropertyCommandManager CommandManager { get; set; }

        /// <summary>Gets or sets the manager for the favourite properties.</summary>
        public ObjectFavouritePropertiesManager FavouritesManager { get; set; }
    }
}
