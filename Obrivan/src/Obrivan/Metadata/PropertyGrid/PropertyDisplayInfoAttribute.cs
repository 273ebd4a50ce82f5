/*
 * Declares a single-use property attribute holding the display settings for one property: string
 * keys and texts, an order index and two flags. The constructor switches both flags on, so they
 * are true unless attribute usage sets them false by name, while the strings stay null and
 * OrderIndex stays 0 when omitted.
 */
using System;
using Obrivan.Dependency;

namespace Obrivan.Metadata.PropertyGrid
{
    #region class PropertyDisplayInfoAttribute

    /// <summary>
    /// AllowMultiple is false, so a property can carry at most one of these attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PropertyDisplayInfoAttribute : Attribute
    {
        public static readonly TypeIdInfo MetadataId = DepProperty.RegisterMetadata<PropertyDisplayInfoAttribute>();

        public PropertyDisplayInfoAttribute()
        {
            // Both flags start on because bool fields would otherwise be false;
            // [PropertyDisplayInfo(CanBeComplex = false)] keeps IsResettable true and clears only
            // CanBeComplex.
            IsResettable = true;
            CanBeComplex = true;
        }

        private string m_templateKey;
        public string TemplateKey
        {
            get { return m_templateKey; }
            set { m_templateKey = value; }
        }

        private string m_styleKey;
        public string StyleKey
        {
            get { return m_styleKey; }
            set { m_styleKey = value; }
        }

        private int m_orderIndex;
        public int OrderIndex
        {
            get { return m_orderIndex; }
            set { m_orderIndex = value; }
        }

        private string m_format;
        /// <summary>
        /// The only virtual property in this class, so a derived attribute can compute Format
        /// instead of storing it.
        /// </summary>
        public virtual string Format
        {
            get { return m_format; }
            set { m_format = value; }
        }

        private bool m_isResettable;
        public bool IsResettable
        {
            get { return m_isResettable; }
            set { m_isResettable = value; }
        }

        private string m_category;
        /// <summary>
        /// Stored as a plain string; nothing in this class ties it to a
        /// CategoryDisplayInfoAttribute.
        /// </summary>
        public string Category
        {
            get { return m_category; }
            set { m_category = value; }
        }

        private string m_displayName;
        public string DisplayName
        {
            get { return m_displayName; }
            set { m_displayName = value; }
        }

        private string m_description;
        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        private bool m_canBeComplex;
        public bool CanBeComplex
        {
            get { return m_canBeComplex; }
            set { m_canBeComplex = value; }
        }
    }
    #endregion class PropertyDisplayInfoAttribute
}
