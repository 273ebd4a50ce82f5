/*
 * Subcommand for parameter sequences that marks the command unsupported when any item of type
 * TDerived matches the selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.UIComposition.Commanding
{
	public class UnsupportedForItemType<TParam, TDerived> : UnsupportedFor<IEnumerable<TParam>>
	{
		/// <summary>
		/// The default matches any sequence that holds at least one TDerived item.
		/// </summary>
		public UnsupportedForItemType() : this(_ => true) { }
		/// <summary>
		/// The base's parameterless constructor runs first; these assignments then replace its
		/// selector and handlers.
		/// </summary>
		public UnsupportedForItemType(Func<TDerived, bool> selector)
		{

			// Items of other types are skipped, so an empty sequence, or one with no TDerived
			// items, is never matched.
			Func<IEnumerable<TParam>, bool> _selector = a => a.OfType<TDerived>().Any(selector);
			Selector = _selector;
			CanExecuteHandler = _ => false;
			ExecuteHandler = _ => { throw new NotSupportedException(); };
		}
	}
}
