/*
 * Treats two items as equal when the keys EqualityField extracts from them are equal under
 * EqualityComparer<TField>.Default, and hashes an item by its key, so Equals and GetHashCode agree
 * as Distinct, sets and dictionaries require.
 */
using System;
using System.Collections.Generic;

using Obrivan.Core.Resources ;

namespace Obrivan.Utils
{
	public class GenericEqualityComparer<T, TField> : IEqualityComparer<T>
	{
		private readonly EqualityComparer< TField > fieldComparer;

		public GenericEqualityComparer(Func<T, TField> equalityField)
		{
			EqualityField = equalityField.AssertParameterNotNull("equalityField");
			fieldComparer = EqualityComparer< TField>.Default;
		}

		#region IEqualityComparer<T> Members
		
		public bool Equals( T x, T y )
		{
			return fieldComparer.Equals( EqualityField(x ), EqualityField(y ) ); 
		}

		public int GetHashCode( T obj )
		{
			return fieldComparer.GetHashCode( EqualityField(obj ) ); 
		}

		#endregion

		public Func<T, TField> EqualityField { get; set;  }

	}
}
