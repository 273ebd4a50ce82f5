/*
 * Runs a function on each global UI extender of a given type that the wrapped runtime info
 * returns, and combines the results. Call with an aggregator does the core work, and Or, And,
 * Concat, Sum, Min and Max each just pass it one combining lambda. The proxy keeps only the
 * runtime info given to its internal constructor and asks it for extenders again on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Paneling.Definitions
{
	public class ExpanderProxy
	{
		/// <summary>
		/// Returns the runtime info's sequence directly, without copying it.
		/// </summary>
		public IEnumerable<TExtender> GetExtenders<TExtender>() where TExtender : IUIExtender
		{
			return runtimeInfo.GetGlobalUIExtenders<TExtender>();
		}

		public void Call<TExtender>(System.Action<TExtender> action) where TExtender : IUIExtender
		{
			action.AssertParameterNotNull("action");
			// Runs the action on each extender in the order the runtime info yields them; when
			// there are no extenders, nothing runs.
			IEnumerable<TExtender> extenders = runtimeInfo.GetGlobalUIExtenders<TExtender>();

			foreach (var extender in extenders)
			{
				action(extender);
			}
		}

		public IEnumerable<TResult> GetAllValues<TExtender,TResult>(Func<TExtender,TResult> action)  where TExtender : IUIExtender
		{
			action.AssertParameterNotNull("action");

			// Select is lazy, so the action runs only when the result is enumerated, and it runs
			// again on each enumeration.
			return runtimeInfo.GetGlobalUIExtenders<TExtender>().Select(action);
		}

		/// <summary>
		/// Folds left: the first extender's value seeds the result, and each later value is merged
		/// as valueAggregator(result, current). Example: Sum over values 3, 5, 2 goes 3, then 8,
		/// then 10. With no extenders the method returns default(TResult), which is false, 0 or
		/// null.
		/// </summary>
		public TResult Call<TExtender,TResult>(Func<TExtender,TResult> action, Func<TResult,TResult,TResult> valueAggregator)  where TExtender : IUIExtender
		{
			action.AssertParameterNotNull("action");
			valueAggregator.AssertParameterNotNull("valueAggregator");
			IEnumerator<TExtender> extenders = runtimeInfo.GetGlobalUIExtenders<TExtender>().GetEnumerator();

			// An empty sequence returns here, before the action is ever called.
			if (!extenders.MoveNext())
				return default(TResult);
			
			TResult result = action(extenders.Current);

			while (extenders.MoveNext())
			{
				TResult current = action(extenders.Current);
				result = valueAggregator(result, current);
			}
			return result;
		}

		/// <summary>
		/// The fold has no early exit, so every extender is still evaluated; with no extenders the
		/// result is false.
		/// </summary>
		public bool Or<TExtender>(Func<TExtender, bool> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s || c);
		}

		/// <summary>
		/// With no extenders this returns false rather than true, because the empty case yields
		/// default(bool).
		/// </summary>
		public bool And<TExtender>(Func<TExtender, bool> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s && c);
		}

		/// <summary>
		/// With no extenders this returns null rather than an empty string.
		/// </summary>
		public string Concat<TExtender>(Func<TExtender, string> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s + c);
		}

		/// <summary>
		/// Integer sums follow the project's overflow setting; under C#'s default unchecked
		/// arithmetic, int overflow wraps around.
		/// </summary>
		public int Sum<TExtender>(Func<TExtender, int> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s + c);
		}
		public long Sum<TExtender>(Func<TExtender, long> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s + c);
		}
		public decimal Sum<TExtender>(Func<TExtender, decimal> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s + c);
		}
		public float Sum<TExtender>(Func<TExtender, float> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s + c);
		}
		public double Sum<TExtender>(Func<TExtender, double> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s + c);
		}

		/// <summary>
		/// With no extenders Min and Max return 0, the same value a real minimum or maximum of 0
		/// would give.
		/// </summary>
		public int Min<TExtender>(Func<TExtender, int> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s < c ? s : c);
		}
		public long Min<TExtender>(Func<TExtender, long> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s < c ? s : c);
		}
		public decimal Min<TExtender>(Func<TExtender, decimal> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s < c ? s : c);
		}
		public float Min<TExtender>(Func<TExtender, float> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s < c ? s : c);
		}
		public double Min<TExtender>(Func<TExtender, double> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s < c ? s : c);
		}

		public int Max<TExtender>(Func<TExtender, int> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s > c ? s : c);
		}
		public long Max<TExtender>(Func<TExtender, long> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s > c ? s : c);
		}
		public decimal Max<TExtender>(Func<TExtender, decimal> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s > c ? s : c);
		}
		public float Max<TExtender>(Func<TExtender, float> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s > c ? s : c);
		}
		public double Max<TExtender>(Func<TExtender, double> func) where TExtender : IUIExtender
		{
			return Call(func, (s, c) => s > c ? s : c);
		}


		/// <summary>
		/// Set once in the constructor; every extender sequence is drawn from it.
		/// </summary>
		private readonly UIElementRuntimeInfo runtimeInfo;

		internal ExpanderProxy(UIElementRuntimeInfo runtimeInfo)
		{
			this.runtimeInfo = runtimeInfo;
		}
	}
}
