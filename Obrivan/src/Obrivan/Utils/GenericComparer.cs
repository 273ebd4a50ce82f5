/*
 * Orders items by a key taken from each through CompareField, comparing keys with
 * Comparer<TField>.Default; CompareField is settable, so the ordering can change after
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Obrivan.Utils
{
	public class GenericComparer<T, TField> : IComparer<T>
	{
		private readonly Comparer< TField > fieldComparer;

		public Func< T, TField > CompareField { get; set; }

		public GenericComparer(Func<T, TField> compareField)
		{
			CompareField = compareField;
			fieldComparer = Comparer< TField>.Default;
		}

		#region IComparer<T> Members
		public int Compare(T x, T y)
		{
			return fieldComparer.Compare( CompareField( x ), CompareField( y ) ); 
		}
		#endregion
	}
}
