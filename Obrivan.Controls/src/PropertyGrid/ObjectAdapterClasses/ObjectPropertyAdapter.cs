/*
 * Binds one property, through its ObjectPropertyDescriptor, across every object of an
 * ObjectAdapter, so a grid row can show and edit the property for several objects at once.
 * UpdateValue reads the property from each object and collapses the results to one shared value,
 * or marks the row undefined when they differ. Writes travel Value setter, SetValue, a cancelable
 * changing event, SetValueInternal, a changed event, and finally InvalidateProperty on the owning
 * adapter. Commands are obtained lazily from a command manager and cached until
 * InvalidateAllCommnads clears them. Bindings learn of changes through property-changed
 * notifications.
 */
using System;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;
using System.Diagnostics;
using System.Collections;
using System.Windows;
using System.Linq.Expressions;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class ObjectPropertyAdapter : ObjectItemAdapterBase, IDataErrorInfo,IValueDependantAdapter
    {
        ObjectPropertyDescriptor propertyDescriptor;
        bool isReadOnly;
        ICommand editCommand;
        ICommand resetCommand;

       
        IEnumerable<ICommand> changeFavouriteCommands;
        protected object ValueInternal;
        string format;

        public ObjectPropertyAdapter(ObjectAdapter adapter, ObjectPropertyDescriptor propDesc)
            : this(adapter, propDesc, true)
        {
        }
        /// <summary>
        /// While this scoped flag is true, writes to Value are ignored; it blocks re-entrant sets.
        /// </summary>
        readonly ScopedValue<bool> disableValueSet = new ScopedValue<bool>();
        protected ObjectPropertyAdapter(ObjectAdapter adapter, ObjectPropertyDescriptor propDesc, bool updateValue)
            : base(adapter)
        {

            // The default comparer is used only when no descriptor is given; otherwise the
            // descriptor's comparer replaces it.
            ValueEqualityComparer = EqualityComparer<object>.Default;
            if (propDesc != null)
            {
                SetDescriptor(propDesc);
                IsSingleElementProperty = propDesc.IsSingleElementProperty;
                ValueEqualityComparer = propDesc.ValueEqualityComparer;
            }
            if (updateValue)
            {
                UpdateValue();
            }


        }
        /// <summary>
        /// Subscribes to value changes of sibling properties only when the descriptor declares list
        /// source dependencies.
        /// </summary>
        protected void SetDescriptor(ObjectPropertyDescriptor propDesc)
        {
            propertyDescriptor = propDesc;
            Descriptor = propDesc;
            if (propDesc.ListSourceDependencies != null)
                ObjectAdapter.AdapterValueChanged += adapter_AdapterValueChanged;
        }

        /// <summary>
        /// Re-raises AvailableValues when any changed property is named in the dependency list, so
        /// a value list built from other properties is refreshed.
        /// </summary>
        void adapter_AdapterValueChanged(object sender, AdapterValueChangedArgs e)
        {
            var listDep = propertyDescriptor.ListSourceDependencies;
            if (e.ItemAdapters.OfType<ObjectPropertyAdapter>().Any(a => listDep.Contains(a.PropertyName)))
                RaisePropertyChanged(new PropertyChangedEventArgs("AvailableValues"));
        }

        public void InvalidateValue()
        {
            UpdateValue();
            RaiseInvalidateValue();
        }
        protected virtual void RaiseInvalidateValue()
        {
            // Writes that reach Value while AvailableValues is being re-read are dropped, so a
            // refreshed list cannot push a value back into the objects.
            using (disableValueSet.BeginValueScope(true))
            {
                RaisePropertyChanged(new PropertyChangedEventArgs("AvailableValues"));
            }
            RaisePropertyChanged(new PropertyChangedEventArgs("Value"));
            RaisePropertyChanged(new PropertyChangedEventArgs("IsReadOnly"));
            RaisePropertyChanged(new PropertyChangedEventArgs("IsUndefined"));
            RaisePropertyChanged(new PropertyChangedEventArgs("IsEnabled"));
            RaisePropertyChanged(new PropertyChangedEventArgs("IsVisible"));
            RaisePropertyChanged(new PropertyChangedEventArgs("IsResettable"));

            // Only PropertyCommand instances can re-raise CanExecuteChanged; EmptyCommand is left
            // as it is.
            ResetCommand.IfIs<PropertyCommand>(a => a.RaiseCanExecuteChanged());
            EditCommand.IfIs<PropertyCommand>(a => a.RaiseCanExecuteChanged());
            changeFavouriteCommands.EmptyIfNull().ForEach(c => DelegateCommandUtil.RaiseCanExecuteChanged(c));

            RaiseCommandsChnaged();
        }

        /// <summary>
        /// Returns null for a null object. A getter that throws is traced and also gives null, so a
        /// failing read looks like a null value.
        /// </summary>
        public virtual object GetValue(object o)
        {
            try
            {
                if (o == null) return null;
                return propertyDescriptor.Getter(o);

            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Could not get value for property {0}".FormatStr(PropertyName));
                return null;
            }
        }
        protected virtual IEnumerable<object> GetAllValues(IEnumerable<object> objs)
        {
            return objs.Select(GetValue);
        }

        /// <summary>
        /// Example: values 3, 3, 3 give a defined value of 3, while values 3 and 4 give IsUndefined
        /// with ValueInternal null. With no objects, every remaining value trivially matches, so
        /// the row is defined and null. This comparison uses Equals, not ValueEqualityComparer.
        /// </summary>
        protected virtual void UpdateValue()
        {
            var values = GetAllValues(ObjectAdapter.Objects);
            var value = values.FirstOrDefault();
            var valueEqualsTo = value == null ? new Func<object, bool>(v => v == null) : v => value.Equals(v);
            // A single-element property is shown only when there is at most one object.
            IsVisible = propertyDescriptor == null || (ObjectAdapter.Objects.All(propertyDescriptor.IsVisible)&& (!IsSingleElementProperty||ObjectAdapter.Objects.IsEmptyOrSingleElement()));
            if (values.Skip(1).All(valueEqualsTo))
            {
                IsUndefined = false;
                ValueInternal = value;

            }
            else
            {
                IsUndefined = true;
                ValueInternal = null;
            }

        }
        public IEqualityComparer ValueEqualityComparer { get; private set; }
        /// <summary>
        /// Values are paired with objects in the order of ObjectAdapter.Objects, one per object.
        /// </summary>
        protected virtual void SetValueInternal(IEnumerable<object> values)
        {
            var setter = propertyDescriptor.Setter;
            var ietor = values.GetEnumerator();
            foreach (var obj in ObjectAdapter.Objects)
            {
                ietor.MoveNext();
                setter(obj, ietor.Current);
            }
        }
        protected virtual bool CanSetValue()
        {
            return !IsReadOnly;
        }
        /// <summary>
        /// One copy of the value is made for each object. When a handler cancels the change, its
        /// message becomes Error and the property is invalidated, so the displayed value is reread
        /// from the objects.
        /// </summary>
        protected virtual void SetValue(object value)
        {
            if (ObjectAdapter.IsDisposed) return;
            if (!CanSetValue()) return;
            var values = Enumerable.Repeat(value, ObjectAdapter.Objects.Count()).ToList();
            var e = new AdapterValueChangingArgs { ItemAdapters = new[] { this }, ObjectAdapter = ObjectAdapter, NewValues = values };
            RaiseValueChanging(e);
            if (e.Cancel)
            {
                Error = e.CancelMessage;
                if (Descriptor != null) ObjectAdapter.InvalidateProperty(this);
                return;
            }
            Error = null;

            try
            {
                SetValueInternal(values);
            }
            catch (Exception error)
            {
                var errorArgs = new AdapterValueErrorArgs
                {
                    Exception = error,
                    ItemAdapters = new[] { this },
                    ObjectAdapter = ObjectAdapter,
                    RethrowException = true,
                    Message = error.Message
                };
                // Handlers may clear RethrowException to keep the exception from propagating; the
                // message then becomes Error, and the changed event is still raised afterwards.
                RaiseValueError(errorArgs);
                if (errorArgs.RethrowException)
                    throw;
                Error = errorArgs.Message;
            }

            var valueChanged = new AdapterValueChangedArgs
            {
                ItemAdapters = new[] { this },
                NewValues = values,
                ObjectAdapter = ObjectAdapter
            };
            RaiseValueChanged(valueChanged);

            ObjectAdapter.InvalidateProperty(this);
        }

        public virtual string PropertyName { get { return Descriptor.IfIs<ObjectPropertyDescriptor, string>(a => a.PropertyName, null); } }

        public virtual bool IsReadOnly
        {
            get
            {
                // Read-only when any of these holds: the local flag, the adapter's flag, the
                // adapter's dynamic rule, or a single object reported read-only by the descriptor.
                return isReadOnly || ObjectAdapter.IsReadOnly || ObjectAdapter.GetDynamicIsReadOnly(this) ||
                       (propertyDescriptor != null && ObjectAdapter.Objects.Any(propertyDescriptor.IsReadOnly));
            }
            set
            {
                isReadOnly = value;
            }
        }


        public virtual bool IsResettable
        {
            get
            {
                // Every object must be resettable, and a row inside a nested adapter also needs
                // that adapter's CanReset.
                return (propertyDescriptor == null || ObjectAdapter.Objects.All(propertyDescriptor.IsResettable)) &&
                      (!ObjectAdapter.IsChildAdapter || ObjectAdapter.CanReset);
            }
        }
        public bool IsEnabled { get { return !IsReadOnly; } }

        public bool IsUndefined { get; set; }
        public bool IsError { get; set; }




        public virtual bool AllowBrowse { get { return propertyDescriptor.IfNotNull(a => a.AllowBrowse, true); } }

        public virtual ICommand EditCommand
        {
            get
            {
                // Cached after the first read; without a command manager, or when browsing is not
                // allowed, EmptyCommand is returned.
                return editCommand ??
                       (editCommand = CommandManager != null && AllowBrowse
                                          ? CommandManager.GetEditCommand(this)
                                          : EmptyCommand.Instance );
            }
        }
        public virtual ICommand ResetCommand
        {
            get
            {
                return resetCommand ??
                       (resetCommand = CommandManager == null ? EmptyCommand.Instance : CommandManager.GetResetCommand(this));
            }
        }
        public virtual IEnumerable<ICommand> ChangeFavouriteCommands
        {
            get
            {
                return changeFavouriteCommands ??
                       (changeFavouriteCommands = ObjectAdapter.CommandManager == null
                                                      ? Enumerable.Empty<ICommand>()
                                                      : ObjectAdapter.CommandManager.GetChangeFavouriteCommand(this));
            }
        }
        /// <summary>
        /// Dropping the cached commands makes the next read ask the command manager again; the
        /// notifications make bindings do that read.
        /// </summary>
        public override void InvalidateAllCommnads()
        {
            resetCommand = null;
            RaisePropertyChanged(new PropertyChangedEventArgs("ResetCommand"));

            editCommand = null;
            RaisePropertyChanged(new PropertyChangedEventArgs("EditCommand"));

            changeFavouriteCommands = null;
            RaisePropertyChanged(new PropertyChangedEventArgs("ChangeFavouriteCommands"));

            base.InvalidateAllCommnads();
        }
        public object Value
        {
            get { return ValueInternal; }


            set
            {
                // Set while a write is already under way, or while AvailableValues is being
                // refreshed.
                if (disableValueSet.Value) return;
                // Setting an equal value does nothing, unless the objects differ (then ValueInternal
                // is only a null placeholder). ValueInternal is stored before SetValue so bindings
                // read back during notifications see the new value.
                if (!IsUndefined && ValueEqualityComparer.Equals(ValueInternal, value)) return;
                // The scope stays open for the whole of SetValue, so bindings updated during its
                // events cannot start a nested set.
                using (disableValueSet.BeginValueScope(true))
                {
                    ValueInternal = value;
                    SetValue(value);
                }
            }
        }
        public virtual object MinValue
        {
            // Without a descriptor the range is unbounded, from negative to positive infinity.
            get { return propertyDescriptor == null ? Double.NegativeInfinity : propertyDescriptor.MinValue; }
        }
        public virtual object MaxValue
        {
            get { return propertyDescriptor == null ? Double.PositiveInfinity : propertyDescriptor.MaxValue; }
        }
        
        public virtual IEnumerable AvailableValues
        {
            get { return propertyDescriptor == null ? Enumerable.Empty<object>() : propertyDescriptor.AvailableValues((IObjectAdapter)ObjectAdapter); }
        }


        public override IEnumerable<IItemAdapter> Children
        {
            get
            {
                return null;
            }
        }


        public virtual bool HasChildren
        {
            get { return false; }
        }



        public string Error { get; set; }
        /// <summary>
        /// Every column reports the same message: the cancel or exception message from the last
        /// SetValue, or null after a successful one.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                return Error;
            }
        }
        public virtual string Description
        {
            get { return propertyDescriptor == null ? null : propertyDescriptor.Description; }
        }
        /// <summary>
        /// A format assigned here takes precedence; setting it to null falls back to the
        /// descriptor's format.
        /// </summary>
        public virtual string Format
        {
            get
            {
                return format ?? (propertyDescriptor == null ? null : propertyDescriptor.Format);
            }
            set
            {
                format = value;
                RaisePropertyChanged(new PropertyChangedEventArgs("Format"));
            }
        }
        public virtual Type ValueType
        {
            get { return propertyDescriptor.Type; }
        }
        public bool IsSingleElementProperty { get; set; }
    }
}
