/*
 * Presents a property whose value is itself an object with its own properties, expanding it into
 * child rows through a nested ObjectAdapter (SubObjectAdapter) built over that property's values
 * on every parent object. UpdateValue drives everything: UpdateTypeInformation detects a change in
 * the values' runtime types, and if there is one, or no nested adapter yet, CreateObjectAdapter
 * rebuilds the nested adapter and the change notifications are raised; it then reloads the nested
 * adapter's objects. Edits made in the nested adapter come back through
 * OnSubObjectAdapterValueChanging, which either writes cloned values back to the parents or lets
 * the nested adapter edit the values in place, as the type info's CloneOnSet decides.
 */
using System;
using System.Windows.Input;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;
using System.ComponentModel;
using System.Linq.Expressions;


namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public abstract class ObjectComplexPropertyAdapterBase : ObjectPropertyAdapter, IDisposable,INotifyDataTypeChanged
    {
        bool hasValue;
        bool cloneOnSet;
        /// <summary>
        /// Descriptors of the child rows, replaced whenever UpdateTypeInformation sees a type
        /// change; Children maps them onto SubObjectAdapter.
        /// </summary>
        public IEnumerable<IItemDescriptor> itemTypeDescriptors;
        public ObjectAdapter SubObjectAdapter { get; private set; }
        bool isComplex;

        Type valueType;
        bool _IsDisposed;

        protected abstract CustomPropertyFormatInfo GetCustomFormat(Type type);
        protected abstract Func<object, object, object> GetCustomCtor(string key);
        protected abstract object InitObjectProperty(object obj);
        public bool HasValue { get { return hasValue; } }
        public bool CloneOnSet { get { return cloneOnSet; } }
        /// <summary>
        /// The base constructor is passed false, so UpdateValue runs only here, after the
        /// ObjectsReseted subscription, and only when update is true.
        /// </summary>
        protected ObjectComplexPropertyAdapterBase(ObjectAdapter adapter, ObjectPropertyDescriptor desc, bool update)
            : base(adapter, desc, false)
        {
            // When the parent adapter resets its objects, the nested adapter's read-only flag is
            // copied from the parent.
            ObjectAdapter.ObjectsReseted += OnObjectsReseted;
            if (update) UpdateValue();
        }
        protected ObjectComplexPropertyAdapterBase(ObjectAdapter adapter, ObjectPropertyDescriptor desc)
            : this(adapter, desc, true)
        {

        }

        /// <summary>
        /// Gives one value of this property per parent object, nulls included, materialised so the
        /// nested adapter holds a fixed snapshot.
        /// </summary>
        protected virtual IEnumerable<object> GetSubObjectValues(ObjectAdapter adapter)
        {
            adapter.AssertParameterNotNull("adapter");
            return GetAllValues(adapter.Objects).ToArray();

        }

        protected abstract string DisplayMode { get; }
        protected abstract Type DefaultValueType { get; }
        /// <summary>
        /// Unhooks the previous nested adapter first, so a replaced adapter can no longer trigger
        /// sets or refreshes on this one.
        /// </summary>
        protected virtual void CreateObjectAdapter(ObjectAdapter adapter)
        {
            if (SubObjectAdapter != null)
            {
                SubObjectAdapter.AdapterValueChanging -= OnSubObjectAdapterValueChanging;
                SubObjectAdapter.AdapterValueChanged -= OnSubObjectAdapterValueChanged;
                SubObjectAdapter.AdapterRegistered -= OnSubAdapterRegistered;
            }
            var subAdapter = (ObjectAdapter)SubTypeAdapter.GetAdapter((IObjectAdapter)ObjectAdapter, GetSubObjectValues(adapter),true);
            // Child rows can be reset only when the type info reports no HasValue; IsResettable on
            // those rows reads this through CanReset.
            subAdapter.CanReset = !HasValue;
            subAdapter.AdapterValueChanging += OnSubObjectAdapterValueChanging;
            subAdapter.AdapterValueChanged += OnSubObjectAdapterValueChanged;
            subAdapter.AdapterRegistered += OnSubAdapterRegistered;
            SubObjectAdapter = subAdapter;

        }
        /// <summary>
        /// Applies the custom format for a newly registered child property's declared type, if
        /// GetCustomFormat supplies one; rows that are not property adapters are skipped.
        /// </summary>
        protected virtual void OnSubAdapterRegistered(ObjectAdapter objAdapter, IItemAdapter itemAdapter)
        {
            var objectPropertyAdapter = itemAdapter as ObjectPropertyAdapter;
            if (objectPropertyAdapter == null) return;
            var type = ((ObjectPropertyDescriptor)objectPropertyAdapter.Descriptor).Type;
            var customFormat = GetCustomFormat(type);
            if (customFormat != null)
            {
                objectPropertyAdapter.Format = customFormat.Format;
            }
        }

        void OnObjectsReseted(ObjectAdapter obj)
        {
            if (SubObjectAdapter != null)
            {
                SubObjectAdapter.IsReadOnly = ObjectAdapter.IsReadOnly;
            }
        }

        /// <summary>
        /// Builds the new complex value for one parent object and consumes exactly one sub-value
        /// from subValuesEtor. A null value is made by propertyInitor and then filled through the
        /// descriptor's setter. Otherwise a custom constructor registered under the sub-property
        /// name builds a new instance from the old value and the new sub-value. Without one, the
        /// value must implement ICloneable; it is cloned and the clone is modified, so the old
        /// instance is left untouched.
        /// </summary>
        protected virtual object CreateNewValueClone(object complexValue, ObjectPropertyAdapter subPropAdapter, IEnumerator<object> subValuesEtor, Func<object> propertyInitor)
        {
            Func<object, object, object> customInstanceCreator = null;
            var descr = subPropAdapter.AssertParameterNotNull("subPropAdapter").Descriptor.SafeCast<ObjectPropertyDescriptor>("Descriptor must be of type ObjectPropertyDescriptor");
            if (complexValue == null)
            {
                complexValue = propertyInitor.AssertParameterNotNull("propertyInitor")();
            }
            else
            {
                customInstanceCreator = GetCustomCtor(subPropAdapter.PropertyName);
                if (customInstanceCreator == null)
                    complexValue = complexValue.SafeCast<ICloneable>("Type must implement ICloneable").Clone();
            }
            subValuesEtor.MoveNext();

            if (customInstanceCreator != null)
            {
                complexValue = customInstanceCreator(complexValue, subValuesEtor.Current);
            }
            else
            {
                descr.Setter(complexValue, subValuesEtor.Current);
            }
            return complexValue;
        }

        /// <summary>
        /// First re-raises the change on this adapter with itself prepended to the item adapters,
        /// so handlers can cancel it. For parents A and B holding points, with X edited to 5 and
        /// NewValues [5, 5], each point is cloned, its X is set to 5, and the two clones are
        /// written to A and B in that order.
        /// </summary>
        protected virtual void SetValueWithClone(AdapterValueChangingArgs e)
        {
            var newEvnt = RaiseSubPropValueChanging(e);
            e.Cancel = newEvnt.Cancel;
            if (e.Cancel) return;

            var subValuesEtor = newEvnt.NewValues.GetEnumerator();

            var objects = (from o in ObjectAdapter.Objects
                           where o != null
                           select new { o, complexValue = GetValue(o) }).Select(o =>
                                 CreateNewValueClone(o.complexValue, e.ItemAdapters.First() as ObjectPropertyAdapter, subValuesEtor, () => InitObjectProperty(o.o))).ToList();

            SetValueInternal(objects);
            if (UpdateValueAfterSet)
                UpdateValue();
            // Cancelling the nested event stops the nested adapter from also writing into the old
            // complex values, which the parents no longer hold.
            e.Cancel = true;
        }
        protected virtual bool UpdateValueAfterSet
        {
            get { return true; }
        }
        /// <summary>
        /// After the parents receive a new complex value, the nested adapter has to be reloaded
        /// with it.
        /// </summary>
        protected override void SetValue(object value)
        {
            base.SetValue(value);
            UpdateValue();
        }
        /// <summary>
        /// Only forwards the change for cancellation; when it is not cancelled, the nested adapter
        /// writes into the shared complex instances itself.
        /// </summary>
        protected virtual void SetValueNoClone(AdapterValueChangingArgs e)
        {
            var newEvnt = RaiseSubPropValueChanging(e);
            e.Cancel = newEvnt.Cancel;
        }

        protected AdapterValueChangingArgs RaiseSubPropValueChanging(AdapterValueChangingArgs e)
        {
            var newEvnt = new AdapterValueChangingArgs { Cancel = e.Cancel, ItemAdapters = new IItemAdapter[] { this }.Concat(e.ItemAdapters), NewValues = e.NewValues, ObjectAdapter = ObjectAdapter };
            RaiseValueChanging(newEvnt);
            return newEvnt;
        }

        protected virtual void OnSubObjectAdapterValueChanged(object sender, AdapterValueChangedArgs e)
        {
            UpdateValue();
        }
        /// <summary>
        /// CloneOnSet comes from the last OnTypeChanged and decides whether edits replace the
        /// complex value or change it in place.
        /// </summary>
        protected virtual void OnSubObjectAdapterValueChanging(object sender, AdapterValueChangingArgs e)
        {
            if (CloneOnSet)
            {
                SetValueWithClone(e);
            }
            else
            {
                SetValueNoClone(e);
            }
        }

        public bool IsComplex { get { return isComplex; } }

        public override Type ValueType
        {
            get
            {
                return valueType;
            }
        }
        /// <summary>
        /// Stores the flags from the type info; derived classes can override this to react to a new
        /// value type.
        /// </summary>
        protected virtual void OnTypeChanged(ObjectTypeInfo typeInfo, IEnumerable<object> values)
        {
            isComplex = typeInfo.IsComplex;
            hasValue = typeInfo.HasValue;
            cloneOnSet = typeInfo.CloneOnSet;

        }
        public ObjectTypeAdapter SubTypeAdapter { get; set; }

        /// <summary>
        /// Returns true when the value type was switched, which makes UpdateValue rebuild the
        /// nested adapter. Nulls are ignored, both among parent objects and among values. If any
        /// remaining value's runtime type differs from the current valueType, a new type adapter,
        /// child descriptors, common type and format are taken from the values. With no values, it
        /// switches once to DefaultValueType with no child rows, and later calls return false.
        /// </summary>
        public virtual bool UpdateTypeInformation()
        {
            var parent = ObjectAdapter;
            var values = GetAllValues(parent.Objects.Where(o => o != null)).Where(p => p != null);
            if (values.Any())
            {
                if (values.Any(a => a.GetType() != valueType))
                {
                    SubTypeAdapter = (ObjectTypeAdapter)ObjectAdapter.TypeAdapter.ParentMode.GetTypeAdapter(values);
                    itemTypeDescriptors = CreateChildItemDescriptors(values);
                    valueType = SubTypeAdapter.GetCommonType(values);


                    var typeInfo = SubTypeAdapter.GetTypeInfo(valueType);

                    OnTypeChanged(typeInfo, values);


                    Format = typeInfo.Format;
                    return true;
                }
            }
            else
            {
                if (valueType != DefaultValueType)
                {
                    SubTypeAdapter = (ObjectTypeAdapter)ObjectAdapter.TypeAdapter.ParentMode.GetTypeAdapter(values);
                    itemTypeDescriptors = new IItemDescriptor[0];
                    valueType = DefaultValueType;

                    var typeInfo = SubTypeAdapter.GetTypeInfo(valueType);

                    OnTypeChanged(typeInfo, null);
                    return true;
                }
            }
            return false;
        }

        public virtual IEnumerable<IItemDescriptor> CreateChildItemDescriptors(IEnumerable<object> values)
        {
            return
                 SubTypeAdapter.GetTypeDescriptors(values.Select(v => v.GetType()),true , DisplayMode);
        }
        public override IEnumerable<IItemAdapter> Children
        {
            get { return itemTypeDescriptors.Select(d => d.GetItemAdapter(SubObjectAdapter)); }
        }


        /// <summary>
        /// The first call always builds the nested adapter, because SubObjectAdapter is still null
        /// then.
        /// </summary>
        protected override void UpdateValue()
        {
            if (UpdateTypeInformation() || SubObjectAdapter == null)
            {

                CreateObjectAdapter(this.ObjectAdapter);
                if (DataTypeChnaged != null) DataTypeChnaged(this, EventArgs.Empty);
                RaisePropertyChanged(new PropertyChangedEventArgs("Children"));
                RaisePropertyChanged(new PropertyChangedEventArgs("HasChildren"));
                RaiseCommandsChnaged();
                InvalidateAllCommnads();
            }
            base.UpdateValue();
            // Child rows are read-only when the parent adapter or this property is read-only.
            SubObjectAdapter.IsReadOnly = ObjectAdapter.IsReadOnly || IsReadOnly;
            SubObjectAdapter.ResetObjects(GetSubObjectValues(ObjectAdapter));
            RaiseInvalidateValue();
        }

        public bool IsDisposed
        {
            get { return _IsDisposed; }
            set
            {
                if (_IsDisposed != value)
                {
                    _IsDisposed = value;
                    RaisePropertyChanged(IsDisposedEventArgs);
                }
            }
        }

        public static PropertyChangedEventArgs IsDisposedEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<ObjectListItemAdapter, bool>(o => o.IsDisposed);

        /// <summary>
        /// Marks the adapter disposed, which notifies listeners only on the first change, then
        /// disposes the nested adapter.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            SubObjectAdapter.Dispose();
        }


        public virtual ICommand DeletePropertyItemCommand
        {
            get { return EmptyCommand.Instance; }
        }
        protected object MinValueInternal { get; set; }

        public override object MinValue
        {
            get
            {
                // A value set by a derived class in MinValueInternal overrides the descriptor's
                // limit; null falls back to it.
                return MinValueInternal ?? base.MinValue;
            }
        }
        protected object MaxValueInternal { get; set; }

        public override object MaxValue
        {
            get
            {
                return MaxValueInternal ?? base.MaxValue;
            }
        }
        public event EventHandler DataTypeChnaged;

    }
}
