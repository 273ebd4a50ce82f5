/*
 * Command metadata that holds a description text. Several Description entries may sit on one
 * command, and Clone copies the text through its property.
 */
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
	public class Description : CommandMetadata
	{
		public string DisplayText
		{
			get { return displayText; }
			set { displayText = value; }
		}
		string displayText;

		public Description() { }

		public Description(string name)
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
