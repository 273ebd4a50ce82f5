using System;

namespace Obrivan.Metadata.ScmlParser
{
    /// <summary>
    /// How the SCML serializer treats a type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class ScmlTypeInfoAttribute : Attribute
    {
        /// <summary>
        /// Marks the type as a collection: as a property of another type it is written as a list
        /// of items.
        /// </summary>
        public bool IsCollectionType { get; set; }
    }

    /// <summary>
    /// How the SCML serializer treats a property or field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ScmlPropertyInfoAttribute : Attribute
    {
        /// <summary>
        /// Serialize the member even when its setter is not public.
        /// </summary>
        public bool SerializePrivate { get; set; }

        /// <summary>
        /// The type created when the member is read back, in place of its declared type.
        /// </summary>
        public Type ConcreteType { get; set; }
    }
}
