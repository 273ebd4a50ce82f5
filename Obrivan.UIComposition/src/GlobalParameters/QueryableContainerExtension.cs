/*
 * Container extension that records the types passed to Unity registrations so they can be
 * enumerated later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Extension;

namespace Obrivan.UIComposition.GlobalParameters
{
    public class QueryableContainerExtension : UnityContainerExtension
    {
        Dictionary<Type, Type> registrations;

        protected override void Initialize()
        {
            registrations = new Dictionary<Type, Type>();
            // A later registration for the same from-type replaces the earlier mapping.
            Context.Registering += (s, e) => registrations[e.TypeFrom ?? e.TypeTo] = e.TypeTo;
            Context.RegisteringInstance += (s, e) => registrations[e.RegisteredType] = e.RegisteredType;
        }

        public IEnumerable<Type> RegisteredTypes
        {
            // Both sides of each mapping are returned and nulls are dropped, so a type can appear
            // more than once.
            get { return registrations.Keys.Concat(registrations.Values).Where(a => a != null); }
        }
    }
}
