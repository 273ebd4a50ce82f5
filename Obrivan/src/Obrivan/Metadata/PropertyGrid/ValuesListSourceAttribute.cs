/*
 * Offers a fixed set of values, given in the attribute's arguments, as a property-grid list.
 */
using System;
using System.Collections;

namespace Obrivan.Metadata.PropertyGrid
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValuesListSourceAttribute : ListSourceAttribute
    {
        /// <summary>
        /// Leaves DiscreteValues null. GetValues then yields only the empty item, and only when
        /// AllowEmpty is set.
        /// </summary>
        public ValuesListSourceAttribute()
        {
        }

        public ValuesListSourceAttribute(params object[] discreteValues)
        {
            DiscreteValues = discreteValues;
        }

        public override System.Collections.IEnumerable GetValues(object owner)
        {
            return WrapValues(DiscreteValues);
        }

        public System.Collections.IEnumerable DiscreteValues { get; private set; }
    }
}
