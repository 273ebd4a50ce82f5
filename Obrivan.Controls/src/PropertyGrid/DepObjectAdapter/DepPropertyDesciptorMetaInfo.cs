/*
 * Per-type metadata that maps string keys to object descriptors. The dictionary is created empty
 * in the constructor, so it is never null. Callers fill it through the property's reference,
 * because the setter is private.
 */
using System.Collections.Generic;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;
using Obrivan.Dependency;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
    public class DepPropertyDesciptorMetaInfo
    {
        #region Fields

        private Dictionary<string, ObjectDescriptorBase> propertyDescriptor;

        #endregion

        #region Constructor

        public DepPropertyDesciptorMetaInfo()
        {
            PropertyDescriptor = new Dictionary<string, ObjectDescriptorBase>();
        }

        #endregion

        #region Properties

        public Dictionary<string, ObjectDescriptorBase> PropertyDescriptor
        {
            get => propertyDescriptor;
            private set => propertyDescriptor = value;
        }

        #endregion

        #region Static

        /// <summary>
        /// Registered once, when the type is first initialised. The returned id is the key for this
        /// metadata in the dependency system.
        /// </summary>
        public static readonly TypeIdInfo MetadataId = DepProperty.RegisterMetadata<DepPropertyDesciptorMetaInfo>();

        #endregion
    }
}
