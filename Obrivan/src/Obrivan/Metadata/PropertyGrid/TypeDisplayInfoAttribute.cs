/*
 * Declares two display-metadata attributes: one placed on a class or interface to describe how
 * values of that type are shown and handled, and one, repeatable on classes and properties, that
 * pairs a Type with format, style and template values. Both only store values; each property is
 * field-backed with no validation, so omitted settings stay false or null. Neither declares a
 * constructor, so every value is supplied by name in attribute usage.
 */
using System;
using Obrivan.Dependency;

namespace Obrivan.Metadata.PropertyGrid
{
    #region class TypeDisplayInfoAttribute

    /// <summary>
    /// No AllowMultiple is given, so the default of false applies and a type carries at most one of
    /// these.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class TypeDisplayInfoAttribute : Attribute
    {
        /// <summary>
        /// Filled once at type initialization through DepProperty.RegisterMetadata, as the other
        /// attributes in this namespace do.
        /// </summary>
        public static readonly TypeIdInfo MetadataId = DepProperty.RegisterMetadata<TypeDisplayInfoAttribute>();

        private bool m_hasValue;
        public bool HasValue
        {
            get { return m_hasValue; }
            set { m_hasValue = value; }
        }

        private bool m_cloneOnSet;
        public bool CloneOnSet
        {
            get { return m_cloneOnSet; }
            set { m_cloneOnSet = value; }
        }

        private string m_constructorProperties;
        /// <summary>
        /// Kept as one raw string; this class doesn't split or check it.
        /// </summary>
        public string ConstructorProperties
        {
            get { return m_constructorProperties; }
            set { m_constructorProperties = value; }
        }

        private bool m_isComplex;
        public bool IsComplex
        {
            get { return m_isComplex; }
            set { m_isComplex = value; }
        }

        private string m_styleKey;
        public string StyleKey
        {
            get { return m_styleKey; }
            set { m_styleKey = value; }
        }

        private string m_templateKey;
        public string TemplateKey
        {
            get { return m_templateKey; }
            set { m_templateKey = value; }
        }

        private string m_format;
        public virtual string Format
        {
            get { return m_format; }
            set { m_format = value; }
        }

        private string m_displayName;
        public string DisplayName
        {
            get { return m_displayName; }
            set { m_displayName = value; }
        }

        private bool m_displayRootCollection;
        public bool DisplayRootCollection
        {
            get { return m_displayRootCollection; }
            set { m_displayRootCollection = value; }
        }

        private bool m_emptyType;
        public bool EmptyType
        {
            get { return m_emptyType; }
            set { m_emptyType = value; }
        }

        private Type m_equalityComparer;
        /// <summary>
        /// Holds a Type rather than an instance, since attribute arguments can't be arbitrary
        /// objects; nothing here creates or checks the comparer.
        /// </summary>
        public Type EqualityComparer
        {
            get { return m_equalityComparer; }
            set { m_equalityComparer = value; }
        }
    }
    #endregion class TypeDisplayInfoAttribute

    #region class PropertyTypeDisplayInfoAttribute

    /// <summary>
    /// AllowMultiple is true, so one class or property may carry several of these, each with its
    /// own Type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public class PropertyTypeDisplayInfoAttribute : Attribute
    {
        public static readonly TypeIdInfo MetadataId = DepProperty.RegisterMetadata<PropertyTypeDisplayInfoAttribute>();

        private Type m_type;
        /// <summary>
        /// Nothing requires Type to be set; an attribute that omits it keeps null.
        /// </summary>
        public Type Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        private string m_format;
        public virtual string Format
        {
            get { return m_format; }
            set { m_format = value; }
        }

        private string m_styleKey;
        public string StyleKey
        {
            get { return m_styleKey; }
            set { m_styleKey = value; }
        }

        private string m_templateKey;
        public string TemplateKey
        {
            get { return m_templateKey; }
            set { m_templateKey = value; }
        }
    }
    #endregion class PropertyTypeDisplayInfoAttribute
}
