/*
 * Ordered collection of configuration actions that can take whole sequences at once.
 */
using Obrivan.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class UIConfigActionCollection : Collection<IUIConfigAction>
    {
        public UIConfigActionCollection()
        {

        }

        public UIConfigActionCollection(IEnumerable<IUIConfigAction> source)
        {
            // Appends in the source's order through Collection's own Add.
            source.ForEach(Add);
        }

        public void Add(IEnumerable<IUIConfigAction> source)
        {
            source.ForEach(Add);
        }
    }
}
