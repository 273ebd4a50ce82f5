/*
 * Describes a property whose value is a complex object. The constructor copies cloning, has-value,
 * format and custom-constructor settings from the property info. CreateItemAdapter pairs the
 * descriptor with an ObjectComplexPropertyAdapter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
	public class ObjectComplexPropertyDesciptor : ObjectPropertyDescriptor
	{
		#region Properties

		public Dictionary<Type, CustomPropertyFormatInfo> CustomPropertyFormats { get; set; }
		/// <summary>
		/// TypeAdapter, ProperyInitializor and IsExpanded are not set by the constructor and keep
		/// their defaults until assigned.
		/// </summary>
		public ObjectTypeAdapter TypeAdapter { get; set; }
		public Func<object, object> ProperyInitializor { get; set; }
		public bool CloneOnSet { get; set; }
		public bool HasValue { get; set; }
		public bool IsExpanded { get; set; }

		#endregion

		public ObjectComplexPropertyDesciptor(IPropertyInfo info, string displayMode)
			: base(info, displayMode)
		{
			// The base constructor has already run with info by the time this check is reached.
			ObjectExtensions.AssertParameterNotNull(info, "info");

			this.CloneOnSet = info.CloneObjectOnSet;
			this.HasValue = info.ComplexTypeHasValue;
			this.CustomPropertyFormats = info.CustomPropertyFormats;
			this.CustomContsructors = info.CustomContsructors;
		}

		protected override ObjectItemAdapterBase CreateItemAdapter(ObjectAdapter objectAdapter)
		{
			return new ObjectComplexPropertyAdapter(objectAdapter, this);
		}

		public Dictionary<string, Func<object, object, object>> CustomContsructors { get; set; }
	}
}
