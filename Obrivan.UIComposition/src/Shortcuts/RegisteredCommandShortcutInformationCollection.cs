using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrivan.UIComposition.Shortcuts
{
	/// <summary>
	/// Represents a collection of <see cref="RegisteredCommandShortcutInformation"/>.
	/// </summary>
	[Obrivan.Metadata.ScmlParser.ScmlTypeInfo(IsCollectionType = true)]
	public class RegisteredCommandShortcutInformationCollection : Collection<RegisteredCommandShortcutInformation>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RegisteredCommandShortcutInformationCollection"/> class.
		/// </summary>
		public RegisteredCommandShortcutInformationCollection()
		{

		}


		/// <summary>
		/// Initializes a new instance of the <see cref="RegisteredCommandShortcutInformationCollection"/> class.
		/// </summary>
		/// <param name="list">The list.</param>
		public RegisteredCommandShortcutInformationCollection(IList<RegisteredCommandShortcutInformation> list)
			: base(list)
		{

		}
	}
}
