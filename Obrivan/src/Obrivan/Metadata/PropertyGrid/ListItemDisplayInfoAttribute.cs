/*
 * Attribute metadata that tells a property grid how to show list items: template and style keys, a
 * delegate that names an item, and list handling flags. The naming delegate can be set directly,
 * or built from a class through ItemDisplayNameClass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obrivan.Core.Resources;
using Obrivan.Dependency;
using Obrivan.Utils;

namespace Obrivan.Metadata.PropertyGrid
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Interface, AllowMultiple = true)]
    public class ListItemDisplayInfoAttribute : Attribute
    {
        /// <summary>
        /// Registered once per type load, giving this attribute a metadata id for dependency
        /// properties.
        /// </summary>
        public static readonly TypeIdInfo MetadataId = DepProperty.RegisterMetadata<ListItemDisplayInfoAttribute>();
        private Type itemDisplayNameClass;
        private object _templateKey;
        private object _styleKey;
        /// <summary>
        /// Receives the list and an item index and returns the text to show for that item.
        /// </summary>
        private Func<IEnumerable<object>, int, string> _itemDisplayName;
        private bool _cloneListOnItemSet;
        private Type _listType;

        public object TemplateKey
        {
            get { return _templateKey; }
            set { _templateKey = value; }
        }

        public object StyleKey
        {
            get { return _styleKey; }
            set { _styleKey = value; }
        }

        public Func<IEnumerable<object>, int, string> ItemDisplayName
        {
            get { return _itemDisplayName; }
            set { _itemDisplayName = value; }
        }

        public Type ItemDisplayNameClass
        {
            get { return itemDisplayNameClass; }
            set 
            {
                // A null type is rejected before anything is stored.
                value = value.AssertParameterNotNull("value");
                itemDisplayNameClass = value;
                // The type needs a public parameterless constructor and must implement
                // IItemDisplayNameClass. It is created as soon as the property is set, and its
                // GetItemDisplayName then replaces any earlier ItemDisplayName delegate.
                var calcItemDisplayNameClass = value.GetConstructor(new Type[0]).AssertNotNull(ErrorMessages.TypeMustHaveDefaultConstructor, value.FullName).Invoke(new object[0]).SafeCast<IItemDisplayNameClass>(ErrorMessages.TypeMustImplementDerivedType);
                ItemDisplayName = calcItemDisplayNameClass.GetItemDisplayName;
            }
        }
        
        public bool CloneListOnItemSet
        {
            get { return _cloneListOnItemSet; }
            set { _cloneListOnItemSet = value; }
        }

        public Type ListType
        {
            get { return _listType; }
            set { _listType = value; }
        }
    }
}
