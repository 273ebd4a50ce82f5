/*
 * Holds a flag, true by default, that marks a property as a single-element property.
 */
namespace Obrivan.Metadata.PropertyGrid
{
    public class SingleElementProperty
    {
        public SingleElementProperty()
        {
            IsSingleElementProperty = true;
        }

        public bool IsSingleElementProperty { get; set; }
    }
}
