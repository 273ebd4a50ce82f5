using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrivan.UIComposition.Shortcuts
{
	/// <summary>
	/// Represents a collection of <see cref="Type"/>.
	/// </summary>
	[Obrivan.Metadata.ScmlParser.ScmlTypeInfo(IsCollectionType = true)]
	public class ShortcutTypeCollection : Collection<Type>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ShortcutTypeCollection"/> class.
		/// </summary>
		public ShortcutTypeCollection()
		{

		}


		/// <summary>
		/// Initializes a new instance of the <see cref="ShortcutTypeCollection"/> class.
		/// </summary>
		/// <param name="list">The list.</param>
		public ShortcutTypeCollection(IList<Type> list)
			: base(list)
		{

		}
	}
}
