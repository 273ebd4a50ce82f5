/*
 * Defines a named set that carries its own collection of UI configuration actions and a creation
 * token; the constructor creates the collection, so a new set starts with it non-null.
 */
using Obrivan.Metadata.ScmlParser;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class DongoureSet
    {
        public DongoureSet()
        {
            DisableDongoureActions = new UIConfigActionCollection();
        }

        public string Name { get;  set; }

        [ScmlPropertyInfo(SerializePrivate = true)]
        public UIConfigActionCollection DisableDongoureActions { get; private set; }

        public string CreationToken { get; set; }
    }
}
