using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Obrivan.Utils
{
	/// <summary>
	/// Calls the generic method for given type arguments; ObjectTypeResolver builds its dictionary
	/// properties through it.
	/// </summary>
	public partial class GenericMethodInvoker<T>
	{
		/// <summary>
		/// Closes the method over <paramref name="typeArguments" /> and calls it on
		/// <paramref name="target" /> (null for a static method). Closed methods are cached, keyed by
		/// the Action type over the same arguments, e.g. Action&lt;string, int&gt; for (string, int).
		/// </summary>
		public object Invoke(Type[] typeArguments, T target, params object[] args)
		{
			Type key = Expression.GetActionType(typeArguments);
			object closed;

			lock (Cache)
			{
				if (!Cache.TryGetValue(key, out closed))
				{
					Cache[key] = closed = mi.MakeGenericMethod(typeArguments);
				}
			}

			return ((MethodInfo)closed).Invoke(target, args);
		}
	}
}
