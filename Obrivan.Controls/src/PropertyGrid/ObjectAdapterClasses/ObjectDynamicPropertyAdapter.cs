/*
 * Base for property-grid nodes whose property is identified by a dynamic name object, not by a
 * fixed descriptor. The base is given a null descriptor, so the display mode comes from the list
 * descriptor instead. The node's name starts as the name object's ToString. Custom formats, custom
 * constructors and delete are all turned off. The expanded state is kept on each instance and
 * starts as true.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public abstract class ObjectDynamicPropertyAdapter<TPropName, TCat> : ObjectComplexPropertyAdapterBase
        where TPropName : class
    {
        #region Fields

        private ObjectDynamicPropertyListDescriptor listDescriptor;
        private TPropName dynamicName;
        private bool isExpanded;
        private string nameInternal;

        #endregion

        #region Properties

        public ObjectDynamicPropertyListDescriptor ListDescriptor
        {
            get => listDescriptor;
            protected set => listDescriptor = value;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// ListDescriptor is set before UpdateValue, because DisplayMode reads it during the
        /// refresh. A null name throws at ToString.
        /// </summary>
        protected ObjectDynamicPropertyAdapter(ObjectAdapter adapter, TPropName dynamicPropertyName,
            ObjectDynamicPropertyListDescriptor listDesc, bool updateValue = true)
            : base(adapter, null, false)
        {
            IsExpanded = true;
            ListDescriptor = listDesc;
            DynamicPropertyName = dynamicPropertyName;
            NameInternal = dynamicPropertyName.ToString();
            if (updateValue)
            {
                UpdateValue();
            }
        }
        #endregion

        #region Methods

        protected override CustomPropertyFormatInfo GetCustomFormat(Type type)
        {
            return null;
        }

        protected override Func<object, object, object> GetCustomCtor(string key)
        {
            return null;
        }

        #endregion

        #region Overrides of ObjectComplexPropertyAdapter

        protected override string DisplayMode => ListDescriptor.DisplayMode;

        #endregion

        #region Overrides of ObjectAdapter

        /// <summary>
        /// Subclasses can change the shown Name here, while PropertyName keeps the raw ToString of
        /// the name object.
        /// </summary>
        protected string NameInternal
        {
            get => nameInternal;
            set => nameInternal = value;
        }
        public override string Name
        {
            get { return NameInternal; }
        }

        public override string PropertyName
        {
            get
            {
                return DynamicPropertyName.ToString();
            }
        }

        #region Overrides of ObjectComplexPropertyAdapter

        public TPropName DynamicPropertyName
        {
            get => dynamicName;
            private set => dynamicName = value;
        }

        #endregion

        #endregion

        #region Overrides of ObjectComplexPropertyAdapter

        /// <summary>
        /// Without a descriptor, the default value type is just object.
        /// </summary>
        protected override Type DefaultValueType
        {
            get { return typeof (object); }
        }

        public override ICommand DeletePropertyItemCommand
        {
            get { return EmptyCommand.Instance; }
        }

        public bool IsExpanded
        {
            get => isExpanded;
            set => isExpanded = value;
        }

        #endregion
    }
}
