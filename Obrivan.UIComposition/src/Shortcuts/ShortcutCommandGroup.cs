using System;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts
{
	/// <summary>
	/// Command metadata that places a command's shortcut in a menu group.
	/// </summary>
	public class ShortcutCommandGroup : CommandMetadata
	{
		MenuPath group;

		#region Overrides of CommandMetadata

		/// <summary>
		/// True if this instance of <see cref="ShortcutCommandGroup" /> can appear more than once on a command.
		/// </summary>
		public override bool SupportsMultiple
		{
			// Only one menu group may be attached to a command.
			get { return false; }
		}

		/// <summary>
		/// This method clones this instance of the attribute.
		/// </summary>
		/// <returns>Object that is a clone of this instance.</returns>
		public override object Clone ()
		{
			// The clone copies property values, so Group refers to the same MenuPath as the
			// source.
			return this.CloneByProperties ();
		}
		#endregion

		/// <summary>
		/// A string converts implicitly to MenuPath, so the group can be given as slash-separated
		/// text.
		/// </summary>
		public MenuPath Group { get { return group; } set { group = value; } }

	}
}
