/*
 * Holds a method of T, found by name, and a per-type object cache for the rest of this partial
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;


namespace Obrivan.Utils
{
	public partial class GenericMethodInvoker<T>
	{
		private readonly MethodInfo mi;
	    private readonly Dictionary<Type, object> Cache = new Dictionary<Type, object>();

	    public GenericMethodInvoker(string methodName)
		{
			// GetMethod yields null when no such method exists, and throws AmbiguousMatchException
			// when the name is overloaded.
			mi = typeof(T).GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
		}

	}
}
