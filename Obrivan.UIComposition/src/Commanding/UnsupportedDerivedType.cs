/*
 * Subcommand that takes the TDerived parameters its selector matches, reports them as not
 * executable, and throws NotSupportedException if executed anyway.
 */
using System;

namespace Obrivan.UIComposition.Commanding
{
	public class UnsupportedDerivedType<TParam, TDerived> : Subcommand<TParam, TDerived>
		where TDerived : TParam
	{
		/// <summary>
		/// By default it matches any non-null parameter.
		/// </summary>
		public UnsupportedDerivedType() : this(a => a != null) { }
		public UnsupportedDerivedType(Func<TDerived, bool> selector)
		{
			Selector = selector;
			CanExecuteHandler = _ => false;
			ExecuteHandler = _ => { throw new NotSupportedException(); };
		}
	}

	public class UnsupportedFor<TParam> : UnsupportedDerivedType<TParam, TParam>
	{
		/// <summary>
		/// Passes a null selector, so this form does not get the non-null selector of the base's
		/// parameterless constructor.
		/// </summary>
		public UnsupportedFor() : this(null) { }
		public UnsupportedFor(Func<TParam, bool> selector) : base(selector) { }
	}
}
