/*
 * Category descriptor that wraps a root category: it takes the root's item adapter for the same
 * object adapter, wraps it in a FavouriteCategoryWrapperAdapter bound to this descriptor, and
 * registers the wrapper with the object adapter.
 */
namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class FavouriteCategoryWrapperDescriptor : ObjectCategoryDescriptor
    {
        public ObjectDescriptorBase RootCategory;

        public FavouriteCategoryWrapperDescriptor(ObjectDescriptorBase rootCategory)
        {
            RootCategory = rootCategory;
        }

        public override IItemAdapter GetItemAdapter(IObjectAdapter objectAdapter)
        {
            // The casts require an ObjectAdapter and a root adapter deriving from
            // ObjectItemAdapterBase.
            var ria = (ObjectItemAdapterBase)RootCategory.GetItemAdapter(objectAdapter);
            var a = new FavouriteCategoryWrapperAdapter((ObjectAdapter)objectAdapter, ria, this);
            ((ObjectAdapter)objectAdapter).RegisterPropertyAdapter(a);
            return a;
        }
    }
}
