using System;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Shortcuts.ShortcutBindings;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts
{
	/// <summary>
	/// Allows shortcuts for the current command without a concrete binding.
	/// </summary>
	/// <typeparam name="TShortcutType">
	/// Type that is reported as the shortcut type of the command.
	/// </typeparam>
	public class AllowShortcuts<TShortcutType> : Shortcut, IInheritableDefinitionMetadata
	{
		/// <summary>
		/// No concrete binding is produced; the command only reports TShortcutType as its shortcut
		/// type.
		/// </summary>
		public override IShortcutBinding CreateShortcutBinding (IManagedCommand cmd)
		{
			return new EmptyShortcutBinding ();
		}
		protected override Type GetShortcutType (IManagedCommand cmd, IShortcutBinding binding)
		{
			// The binding argument is ignored; the type argument alone decides the reported type.
			return typeof(TShortcutType);
		}

		/// <summary>
		/// This method clones this instance of <see cref="CommandMetadata" />
		/// </summary>
		/// <returns>Object that is a clone of this instance.</returns>
		public override object Clone ()
		{
			return this.CloneByProperties();
		}
	}
}
