/*
 * Reads a property declared on a generic type definition from objects whose types derive from a
 * closed form of it. GetValue takes the target's runtime type, builds a getter for it once through
 * BuildGetter, and reuses it from the cache afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

namespace Obrivan.Utils
{
	public class GenericPropertyGetter
	{
		public PropertyInfo PropertyInfo { get; set; }

		private readonly Dictionary<Type, Func<object, object>> cachedGetters = new Dictionary<Type, Func<object, object>>();
		
		public GenericPropertyGetter(PropertyInfo pi)
		{
			PropertyInfo = pi;
		}

		public Func<object, object> BuildGetter(Type type)
		{
            // Picks the first closed constructed base whose generic definition is the property's
            // reflected type. For example, for a target deriving from Box<int> and a property
            // taken from Box<>, this is Box<int>. First throws if no base type matches.
            var baseType = type.GetBaseTypes(true).First(t =>
                                                         t.IsGenericType && !t.IsGenericTypeDefinition &&
                                                         t.GetGenericArguments().All(ta => !ta.IsGenericParameter) &&
                                                         t.GetGenericTypeDefinition() == PropertyInfo.ReflectedType);

            var pi = baseType.GetProperty(PropertyInfo.Name);

			return pi.BuildGetter();
		}

		public object GetValue(object target)
		{
			target.AssertParameterNotNull("target");

			var type = target.GetType();

			Func<object, object> getter;

			if (!cachedGetters.TryGetValue(type, out getter)) {
				getter = BuildGetter(type);
				cachedGetters.Add(type, getter);
			}

			return getter(target);
		}
	}
}
