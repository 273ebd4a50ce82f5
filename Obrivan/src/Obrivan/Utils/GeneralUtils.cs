using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace Obrivan.Utils {
	public static class GeneralUtils {

		/// <summary>
		/// Gets a value with the specified key from dictionary. If it does'nt not exist, the defaultValue is returned
		/// </summary>
		/// <param name="key">The key for which to look for</param>
		/// <param name="defaultValue">The default value to return when the item does not exist</param>
		/// <returns>The found value, or the default value if not found</returns>
		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> @this, TKey key, TValue defaultValue = default(TValue)) {
			TValue result;
			if (@this.AssertParameterNotNull("@this").TryGetValue(key, out result)) {
				return result;
			}
			return defaultValue;
		}

		/// <summary>
		/// Gets the value mapped by the selector or returns the default value.
		/// The selector allows one to skip casting, for example.
		/// </summary>
		public static TResult GetValueOrDefault<TKey, TResult, TValue>(this IDictionary<TKey, TValue> @this, TKey key, Func<TValue, TResult> selector, TResult defaultValue = default(TResult)) {
			@this = @this.AssertParameterNotNull("@this");
			selector = selector.AssertParameterNotNull("selector");
			TValue result;
			if (@this.TryGetValue(key, out result)) {
				return selector(result);
			}
			return defaultValue;
		}

		/// <summary>
		/// Adds creator(key) under the key on the first lookup and returns the stored value on
		/// later ones. Lookup and insert are two steps, so concurrent callers can both run the
		/// creator.
		/// </summary>
		public static TValue GetValueOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> @this, TKey key, Func<TKey, TValue> creator) {
			@this = @this.AssertParameterNotNull("@this");
			creator = creator.AssertParameterNotNull("creator");
			TValue result;
			if (@this.TryGetValue(key, out result)) {
				return result;
			} else {
				return @this[key] = creator(key);
			}
		}

		/// <summary>
		/// Creates a delegate of the specified type for this dynamic method. 
		/// The delegate type TDelegate must be cast-compatible with the return type of the dynamic method.
		/// </summary>
		public static TDelegate CreateDelegate<TDelegate>(this DynamicMethod dynamicMethod) {
			dynamicMethod = dynamicMethod.AssertParameterNotNull("dynamicMethod");
			// The cast through object allows any TDelegate, with no generic constraint. A type
			// that does not match the method signature makes the framework's CreateDelegate throw.
			return (TDelegate)(object)dynamicMethod.CreateDelegate(typeof(TDelegate));
		}
	}
}
