/*
 * Extension helpers over sequences: set and range creation, null-to-empty fallbacks, indexed
 * iteration and search, string joining, key-based distinct, path grouping, tree flattening and
 * element-count checks. Some defer their work through iterators or LINQ, while ForEach,
 * ForEachIndexed, IndexOf, Aggregate and the single-element checks enumerate at once.
 * AggregateDisposables wraps a sequence in a private class that copies it into an array, then
 * enumerates and disposes that copy.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Text;

using Obrivan.Core.Resources;


namespace Obrivan.Utils
{
	public static class EnumerableExt
	{
		public static HashSet<T> ToHashSet<T>( this IEnumerable<T> @this )
		{
			return new HashSet< T >( @this );
		}

		public static IEnumerable< int > Between( int start, int end)
		{
			// The end bound is exclusive: Between(2, 5) calls Range(2, 3) and yields 2, 3, 4,
			// while an end below start gives a negative count, which Enumerable.Range rejects.
			return Enumerable.Range( start, end - start) ;
		}

		public static IDisposableEnumerable<T> AggregateDisposables<T>(this IEnumerable<T> disposables)
			where T : IDisposable
		{
			return disposables.AggregateDisposables(a => a);
		}

		public static IDisposableEnumerable<T> AggregateDisposables<T>(this IEnumerable<T> disposables, Func<T, IDisposable> disposableGetter)
		{
			return new AggregateDisposable<T>(disposables, disposableGetter);
		}

		public static IEnumerable<T> DefaultIfNull<T>(this IEnumerable<T> items)
		{
			return items ?? Enumerable.Empty<T>();
		}

		public static IEnumerable<T> ToEnumerable<T>( this T item )
		{
			yield return item ;
		}

		public static IEnumerable<T> ToEnumerable<T>( Func<T> getItem ) 
		{
			// getItem runs only when the result is enumerated, and again on each new enumeration.
			yield return getItem() ;
		}

		public static void ForEach<T>( this IEnumerable<T> @this, Action<T> action )
		{
			action = action.AssertParameterNotNull( "action" );
			foreach ( T a in @this.AssertNotNull( ErrorMessages.ArgumentCannotBeNull, "@this" ) )
			{
				action( a );
			}
		}

		public static void ForEachIndexed<T>(this IEnumerable<T> @this, Action<int, T> action)
		{
			int index = 0 ;
			action = action.AssertParameterNotNull("action");
			foreach (T a in @this.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "@this"))
			{
				action(index++, a);
			}
		}

		public static int IndexOf<T>( this IEnumerable<T> @this, T obj )
		{
			int index = 0 ;
			foreach ( T a in @this.AssertNotNull( ErrorMessages.ArgumentCannotBeNull, "@this" ) )
			{
				// Two nulls count as a match, and a non-null element is compared with its own
				// Equals.
				if ( ( ( a != null ) && a.Equals( obj ) ) || ( ( a == null ) && ( obj == null ) ) )
				{
					return index;
				}
				index++ ;
			}
			return -1;
		}

		public static int IndexOf<T>(this IEnumerable<T> @this, Func<T, bool> selector)
		{
			int index = 0;
			selector = selector.AssertParameterNotNull("selector" );
			foreach (T a in @this.AssertNotNull( ErrorMessages.ArgumentCannotBeNull, "@this" ) )
			{
				if (selector(a))
				{
					return index;
				}
				index++;
			}
			return -1;
		}

		public static string Aggregate( this IEnumerable< string > strings, string separator )
		{
			// Each string is followed by the separator, and the last separator is cut off:
			// ["a","b"] with "," builds "a,b," and returns "a,b", and an empty input gives an
			// empty string.
			return strings.Aggregate(
				new StringBuilder(),
				( s, ext ) => s.Append(ext).Append(separator),
				s => s.ToString(0, (s.Length > 0) ? (s.Length - separator.Length) : 0));
		}

		public static IEnumerable<T> Distinct<T, TField>(this IEnumerable<T> container, Func<T, TField> equalityField)
		{
			return container.Distinct(new GenericEqualityComparer<T, TField>(equalityField));
		}

		public static PathGroup<T> GroupByPath<T>( this IEnumerable<T> container, Func<T, string> pathSelector, char separator = '/')
		{
			IEnumerable<PathGroupItemWrapper<T>> items = 
				from a in container 
				select new PathGroupItemWrapper<T>
				{
					Item = a, 
					Path = pathSelector(a).IfNotNull(p=>p.Split(new char[] {separator}, StringSplitOptions.RemoveEmptyEntries), new string[0])
				};

			return new PathGroup<T>(0 , items, separator.ToString() ) ;

		}


		public static IEnumerable<T> Descendants<T, TContainer>(this IEnumerable<T> container, Func<TContainer, IEnumerable<T>> childrenSelector)
			where TContainer : T
		{
			// Depth-first pre-order walk: each element is yielded before its children, whose
			// enumerator is pushed on top, and an exhausted enumerator is popped to resume its
			// parent's remaining siblings. Only elements of type TContainer whose children are
			// non-null are descended into.
			Stack<IEnumerator<T>> stack = new Stack<IEnumerator<T>>();
			stack.Push(container.GetEnumerator());

			IEnumerator<T> en;

			while (stack.Count > 0)
			{
				en = stack.Peek();

				if (en.MoveNext())
				{
					yield return en.Current;
					if (en.Current is TContainer)
					{
						IEnumerable<T> children = childrenSelector((TContainer)en.Current);
						if (children != null)
						{
							stack.Push(children.GetEnumerator());
						}
					}
				}
				else
				{
					stack.Pop();
				}
			}
		}

		public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> @this)
		{
			return @this ?? Enumerable.Empty<T>();
		}

		public static IEnumerable<object> EmptyIfNull(this IEnumerable @this)
		{
			IEnumerable items = @this;
			if (@this == null)
			{
				items = Enumerable.Empty<object>();
			}
			// Every element is cast to object, giving a typed sequence from a non-generic source.
			return items.Cast<object>();
		}

		public static bool IsSingleElement<T>( this IEnumerable< T > @this )
		{
			var enumerator = @this.AssertParameterNotNull( "@this" ).GetEnumerator() ;
			// At most two elements are pulled, so a long or endless sequence is never fully read.
			if ( !enumerator.MoveNext() ) return false ;
			if ( enumerator.MoveNext() ) return false ;
			return true ;

		}

		public static bool IsEmptyOrSingleElement<T>(this IEnumerable<T> @this)
		{
			var enumerator = @this.AssertParameterNotNull("@this").GetEnumerator();
			if (!enumerator.MoveNext()) return true;
			if (enumerator.MoveNext()) return false;
			return true;

		}

		private class AggregateDisposable<T> : IDisposableEnumerable<T>
		{
			private readonly T[ ] Disposables ;
			private readonly Func<T,IDisposable> disposableGetter; 

			public AggregateDisposable(IEnumerable< T > disposables, Func<T,IDisposable> disposableGetter)
			{
				// The source is enumerated once here, so later changes to it reach neither
				// enumeration nor Dispose.
				Disposables = disposables.ToArray() ;
				this.disposableGetter = disposableGetter ;
			}

			#region IDisposable Members

			public void Dispose()
			{
				// Items are disposed in array order through the getter, and an exception from one
				// stops the rest.
				Disposables.ForEach( a => disposableGetter.Invoke(a).Dispose() ) ;
			}

			#endregion

			public IEnumerator<T> GetEnumerator()
			{
				foreach ( T d in Disposables )
				{
					yield return d ;
				}
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator() ;
			}
		}
	}
}
