/*
 * Category node in the property grid for dependency properties. It takes its shown name from the
 * category's display name and falls back to the raw category name, so a category with no display
 * name still gets a label.
 */
using System.Collections.ObjectModel;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
    public class DepPropertyCategoryAdapter : ObjectDynamicPropertyCategoryAdapter<CategoryDisplayInfo>
    {
        #region Constructor

        public DepPropertyCategoryAdapter(ObjectAdapter objAdapter, CategoryDisplayInfo categoryName,
            ObservableCollection<ObjectItemAdapterBase> children, object style = null)
            : base(objAdapter, categoryName, children, style)
        {
            // The check comes after the base constructor has already run with the same argument.
            categoryName.AssertParameterNotNull("categoryName");
            NameInternal = categoryName.DisplayName ?? categoryName.CategoryName;
        }
        #endregion
    }
}
