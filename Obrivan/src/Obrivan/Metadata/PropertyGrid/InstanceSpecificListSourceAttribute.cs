/*
 * Builds a list source from values computed for each edited instance, and keeps only the values
 * that all instances share.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Metadata.PropertyGrid
{
    public abstract class InstanceSpecificListSourceAttribute : ListSourceAttribute
    {
        protected InstanceSpecificListSourceAttribute() { }

        protected abstract IEnumerable<object> GetValuesForInstance(object value, object adapter);

        public override System.Collections.IEnumerable GetValues(object owner)
        {
            var multiObjectProxy = owner as IObjectInstanceProxy;

            // A multi-object proxy supplies its objects. Any other owner is passed through
            // ToEnumerable and used as the instance sequence.
            var instances = multiObjectProxy != null ? multiObjectProxy.Objects : owner.ToEnumerable();
            IEnumerable<object> intersectingValues = null;

            foreach (var instance in instances)
            {
                // Intersections chain lazily, so {A,B,C} and {B,C,D} give {B,C}. Intersect also
                // drops duplicates. With no instances the result stays null, and the wrapped list
                // holds only the empty item, if any.
                intersectingValues =
                    intersectingValues == null
                        ? GetValuesForInstance(instance, owner)
                        : intersectingValues.Intersect(GetValuesForInstance(instance, owner));
            }
            return WrapValues(intersectingValues);
        }
    }
}
