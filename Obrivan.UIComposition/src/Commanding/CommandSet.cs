/*
 * Command metadata that lists the command set types a command belongs to; the Exclude inhibitors
 * read it. Only one entry is allowed per command.
 */
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
	public class CommandSet : CommandMetadata, IInheritableDefinitionMetadata
	{
		public CommandSet() { }
		public CommandSet(TypeCollection cmdSet)
		{
			CommandSets = cmdSet;
		}

		public override bool SupportsMultiple
		{
			get { return false; }
		}

		public TypeCollection CommandSets
		{
			get { return commandSets; }
			set { commandSets = value; }
		}
		TypeCollection commandSets;

		public override object Clone()
		{
			return this.CloneByProperties();
		}
	}
}
