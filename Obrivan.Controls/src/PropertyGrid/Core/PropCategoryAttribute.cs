/*
 * Category attribute for property grid members that passes its name to CategoryAttribute and holds
 * a metadata id registered through DepProperty.
 */
using System.ComponentModel;
using Obrivan.Core;
using Obrivan.Dependency;

namespace Obrivan.Controls.PropertyGrid.Core
{
    public class PropCategoryAttribute : CategoryAttribute
    {
        public PropCategoryAttribute(string name)
            : base(name)
        { }

        public static readonly TypeIdInfo MetadataId = DepProperty.RegisterMetadata<PropCategoryAttribute>();
    }
}
