/*
 * Property-grid node for a complex property backed by a complex-property descriptor. The
 * descriptor supplies custom formats, constructors, the initializer, the display mode and the
 * default type. The descriptor also holds the expanded state, so every adapter built from the same
 * descriptor shares it. Create-value commands go through the object adapter's command manager, or
 * fall back to an inert command when there is none.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Input;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
    public class ObjectComplexPropertyAdapter : ObjectComplexPropertyAdapterBase
    {
        #region Properties

        protected ObjectComplexPropertyDesciptor Descriptor
        {
            get => (ObjectComplexPropertyDesciptor) base.Descriptor;
        }

        #endregion

        #region Constructor

        public ObjectComplexPropertyAdapter(ObjectAdapter adapter, ObjectComplexPropertyDesciptor desc)
            : this(adapter, desc, true)
        {
        }

        /// <summary>
        /// The base is passed false so that it does not refresh itself. The refresh runs here,
        /// after construction, only when `update` is true.
        /// </summary>
        public ObjectComplexPropertyAdapter(ObjectAdapter adapter, ObjectComplexPropertyDesciptor desc, bool update)
            : base(adapter, desc, false)
        {
            if (update)
            {
                UpdateValue();
            }
        }

        #endregion

        #region Methods

        #region Overrides of ObjectComplexPropertyAdapterBase

        /// <summary>
        /// TryGetValue leaves `format` null when the type has no entry, so null means that no
        /// custom format exists.
        /// </summary>
        protected override CustomPropertyFormatInfo GetCustomFormat(Type type)
        {
            CustomPropertyFormatInfo format;
            Descriptor.CustomPropertyFormats.TryGetValue(type, out format);
            return format;
        }

        protected override Func<object, object, object> GetCustomCtor(string key)
        {
            Func<object, object, object> ctor;
            Descriptor.CustomContsructors.TryGetValue(key, out ctor);
            return ctor;
        }

        protected override object InitObjectProperty(object obj)
        {
            return Descriptor.ProperyInitializor.Invoke(obj);
        }

        protected override string DisplayMode => Descriptor.DisplayMode;

        protected override Type DefaultValueType => Descriptor.Type;

        #endregion

        public ICommand CreateValueCommand
        {
            // EmptyCommand stands in when no command manager is attached, so bindings always get a
            // command.
            get { return ObjectAdapter.CommandManager == null ? EmptyCommand.Instance : ObjectAdapter.CommandManager.GetCreateValueCommand(this); }
        }

        public ICommand CreateValueAdvancedCommand
        {
            get { return ObjectAdapter.CommandManager == null ? EmptyCommand.Instance : ObjectAdapter.CommandManager.GetCreateValueAdvancedCommand(this); }
        }

        /// <summary>
        /// Stored on the descriptor, not on this adapter.
        /// </summary>
        public bool IsExpanded
        {
            get => Descriptor.IsExpanded;
            set => Descriptor.IsExpanded = value;
        }

        #endregion
    }
}
