/*
 * Command metadata that records one shortcut type a command supports. The type is set through the
 * constructor or the property, and each instance clones itself property by property.
 */
using System;
using Obrivan.UIComposition.Commanding;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts
{
	/// <summary>
	/// Command metadata naming a shortcut type that the command supports.
	/// </summary>
	public class SupportedShortcutType : CommandMetadata
	{
		Type type;

		public SupportedShortcutType() { }
		public SupportedShortcutType(Type type) { ShortcutType = type; }

		public Type ShortcutType { get { return type; } set { type = value; } }

		#region Overrides of CommandMetadata
		/// <summary>
		/// True, because a command can carry one instance for each shortcut type it accepts.
		/// </summary>
		public override bool SupportsMultiple
		{
			get { return true; }
		}

		public override object Clone ()
		{
			return this.CloneByProperties();
		}
		#endregion
	}
}
