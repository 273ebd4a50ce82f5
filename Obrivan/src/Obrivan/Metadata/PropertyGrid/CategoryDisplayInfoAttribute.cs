/*
 * Declares a metadata attribute that a class or interface can carry several times, each instance
 * naming one category and holding display settings for it. The class only stores data: the
 * constructor fixes CategoryName, and every other property is a plain field-backed value that
 * attribute usage sets by name, left null or 0 when omitted.
 */
using System;
using Obrivan.Dependency;

namespace Obrivan.Metadata.PropertyGrid
{
    #region class CategoryDisplayInfoAttribute

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true)]
    public class CategoryDisplayInfoAttribute : Attribute
    {
        /// <summary>
        /// Filled once, when this class is first initialized, from DepProperty.RegisterMetadata for
        /// this attribute type.
        /// </summary>
        public static readonly TypeIdInfo MetadataId = DepProperty.RegisterMetadata<CategoryDisplayInfoAttribute>();

        public CategoryDisplayInfoAttribute(string categoryName)
        {
            CategoryName = categoryName;
        }

        private string m_styleKey;
        public string StyleKey
        {
            get { return m_styleKey; }
            set { m_styleKey = value; }
        }

        private string m_categoryName;
        /// <summary>
        /// The setter is private, so CategoryName can't be given as a named argument in attribute
        /// usage and comes only from the constructor; derived types may override the getter.
        /// </summary>
        public virtual string CategoryName
        {
            get { return m_categoryName; }
            private set { m_categoryName = value; }
        }

        private string m_displayName;
        public virtual string DisplayName
        {
            get { return m_displayName; }
            set { m_displayName = value; }
        }

        private string m_categoryDescription;
        public string CategoryDescription
        {
            get { return m_categoryDescription; }
            set { m_categoryDescription = value; }
        }

        private string m_templateKey;
        public string TemplateKey
        {
            get { return m_templateKey; }
            set { m_templateKey = value; }
        }

        private int m_orderIndex;
        public int OrderIndex
        {
            get { return m_orderIndex; }
            set { m_orderIndex = value; }
        }
    }
    #endregion class CategoryDisplayInfoAttribute
}
