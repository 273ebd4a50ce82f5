/*
 * Command metadata that holds tooltip text. More than one ToolTip may be attached to a command,
 * and Clone copies the text through its property.
 */
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
	public class ToolTip : CommandMetadata
	{
		public string DisplayText
		{
			get { return displayText; }
			set { displayText = value; }
		}
		string displayText;

		public ToolTip() { }

		public ToolTip(string name)
		{
			DisplayText = name;
		}

		public override bool SupportsMultiple
		{
			get { return true; }
		}

		public override object Clone()
		{
			return this.CloneByProperties();
		}
	}
}
