using System;

namespace Obrivan.Metadata.PropertyGrid
{
    /// <summary>
    /// The smallest and largest value the property grid lets a property take.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyRangeInfoAttribute : Attribute
    {
        public object Min { get; set; }

        public object Max { get; set; }
    }
}
