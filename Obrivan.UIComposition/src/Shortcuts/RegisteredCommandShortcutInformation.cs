/*
 * Holds the shortcut definitions registered for one command, together with its name, its
 * definition manager and a default-profile flag. When the flag is set, AddShortcut and
 * RemoveShortcut throw, so the default profile is read-only. The Command setter writes the command
 * into every stored definition to keep them in step. Clone builds a new collection but reuses the
 * same definition objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Obrivan.Metadata.ScmlParser;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts
{
	public class RegisteredCommandShortcutInformation : ICloneable
	{
		ICommand cmd;
		string cmdName;
		ShortcutDefinitionCollection shortcuts;
		bool isDefaultProfile;
		ShortcutDefinitionManager definitionManager;

		public RegisteredCommandShortcutInformation ()
		{
			ShortcutsCollection = new ShortcutDefinitionCollection ();
		}
		internal RegisteredCommandShortcutInformation (ShortcutDefinitionManager defMgr)
		{
			ShortcutsCollection = new ShortcutDefinitionCollection ();
			DefinitionManager = defMgr;
		}
		internal RegisteredCommandShortcutInformation (ICommand cmd, string cmdName,
			ShortcutDefinitionManager defMgr) : this (defMgr)
		{
			Command = cmd;
			CommandName = cmdName;
		}
		public ICommand Command
		{
			get { return cmd; }
			internal set
			{
				ICommand value1 = value;
				cmd = value1;
				// The captured local stores the new command in each definition already in the
				// collection.
				Shortcuts.EmptyIfNull ().ForEach (s => s.Command = value1);
			}
		}

		public IEnumerable<ShortcutDefinition> Shortcuts
		{
			get { return ShortcutsCollection; }
		}

		[ScmlPropertyInfo (SerializePrivate = true)]
		public String CommandName { get { return cmdName; } private set { cmdName = value; } }

		public override string ToString ()
		{
			return CommandName;
		}

		public void RemoveShortcut (ShortcutDefinition shortcutDefinition)
		{
			DefaultProfileCheck ();
			// Removing a definition that is not in the collection leaves it unchanged and does not
			// throw.
			ShortcutsCollection.Remove (shortcutDefinition);
		}

		void DefaultProfileCheck ()
		{
			if (IsDefaultProfile)
			{
				throw new NotSupportedException ("Cannot change the default profile");
			}
		}
		public void AddShortcut (Type context, Type panelViewModel, IShortcutBinding binding)
		{
			DefaultProfileCheck ();
			// Each new definition receives the current Command and DefinitionManager. A later
			// change to Command is copied into it through the Command setter.
			ShortcutsCollection.Add (new ShortcutDefinition
			{
				Command = Command, Context = context, ShortcutBinding = binding, 
				PanelViewModel = panelViewModel, DefinitionManager = DefinitionManager,
			});
		}

		public RegisteredCommandShortcutInformation Clone ()
		{
			// Initializer assignments run in order, so the collection copy is in place before
			// Command is set again and pushed to its entries. IsDefaultProfile is not copied, so a
			// clone starts as editable.
			return new RegisteredCommandShortcutInformation (Command, CommandName, DefinitionManager)
			{
				ShortcutsCollection = new ShortcutDefinitionCollection (Shortcuts.ToList ()),
				Command = Command
			};
		}

		[ScmlPropertyInfoAttribute (SerializePrivate = true)]
		internal ShortcutDefinitionCollection ShortcutsCollection { get { return shortcuts; } set { shortcuts = value; } }

		object ICloneable.Clone ()
		{
			return Clone();
		}

		public bool IsDefaultProfile { get { return isDefaultProfile; } internal set { isDefaultProfile = value; } }
		public ShortcutDefinitionManager DefinitionManager { get { return definitionManager; } private set { definitionManager = value; } }
	}

	/// <summary>
	/// A collection of <see cref="ShortcutDefinition" /> objects. This class is marked as a collection type. This means 
	/// that when it is used as a property to another type marked with <see cref="ScmlTypeInfoAttribute" />, it is treated as 
	/// a collection.
	/// </summary>
	[ScmlTypeInfo(IsCollectionType = true)]
	public class ShortcutDefinitionCollection : Collection<ShortcutDefinition>
	{
		public ShortcutDefinitionCollection () { }
		/// <summary>
		/// Collection&lt;T&gt; wraps the given list instead of copying it.
		/// </summary>
		public ShortcutDefinitionCollection (IList<ShortcutDefinition> list) : base(list) { }
	}
}
