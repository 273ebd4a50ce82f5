/*
 * Declares a metadata attribute, repeatable on classes, that names a category, optionally with an
 * alternate name, and carries browsability, style and ordering values for it. Both names are fixed
 * by the constructors, and the remaining properties are set by name in attribute usage.
 */
using System;
using Obrivan.Dependency;

namespace Obrivan.Metadata.PropertyGrid
{
    #region class ComplexTypeCategoryInfoAttribute

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ComplexTypeCategoryInfoAttribute : Attribute
    {
        public static readonly TypeIdInfo MetadataId = DepProperty.RegisterMetadata<ComplexTypeCategoryInfoAttribute>();

        /// <summary>
        /// Passes a null alternate name to the two-argument constructor, so IsBrowsable still
        /// starts true on this path.
        /// </summary>
        public ComplexTypeCategoryInfoAttribute(string categoryName)
            : this(categoryName, null)
        {
        }

        public ComplexTypeCategoryInfoAttribute(string categoryName, string alternateName)
        {
            CategoryName = categoryName;
            AlternateName = alternateName;
            // Set here because a bool field would otherwise start false; usage must write
            // IsBrowsable = false to turn it off.
            IsBrowsable = true;
        }

        private string m_categoryName;
        public virtual string CategoryName
        {
            get { return m_categoryName; }
            private set { m_categoryName = value; }
        }

        private string m_alternateName;
        public virtual string AlternateName
        {
            get { return m_alternateName; }
            private set { m_alternateName = value; }
        }

        private string m_styleKey;
        public string StyleKey
        {
            get { return m_styleKey; }
            set { m_styleKey = value; }
        }

        private bool m_isBrowsable;
        public bool IsBrowsable
        {
            get { return m_isBrowsable; }
            set { m_isBrowsable = value; }
        }

        private int m_orderIndex;
        /// <summary>
        /// Stays 0 when omitted, so attributes that don't set it all share index 0.
        /// </summary>
        public int OrderIndex
        {
            get { return m_orderIndex; }
            set { m_orderIndex = value; }
        }
    }
    #endregion class ComplexTypeCategoryInfoAttribute
}
