/*
 * Offers every value of an enum type as a property-grid list, wrapped by the base class.
 */
using System;
using System.Collections;

namespace Obrivan.Metadata.PropertyGrid
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EnumListSourceAttribute : ListSourceAttribute
    {
        public EnumListSourceAttribute(Type enumType)
        {
            EnumType = enumType;
        }

        public override System.Collections.IEnumerable GetValues(object owner)
        {
            // Values are read once per attribute instance and then reused, and Enum.GetValues
            // throws if EnumType is not an enum.
            if (values == null)
                values = Enum.GetValues(EnumType);
            return WrapValues(values);
        }

        public Type EnumType { get; private set; }

        IEnumerable values;
    }
}
