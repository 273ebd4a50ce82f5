using System.ComponentModel;

namespace Obsidian.Solution
{
	/// <summary>
	/// Property change notice that also carries the value before and after the change.
	/// </summary>
	public class PropertyChangedEventArgsExt : PropertyChangedEventArgs
	{
		public PropertyChangedEventArgsExt(string propertyName, object oldValue, object newValue)
			: base(propertyName)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}

		public object OldValue { get; private set; }

		public object NewValue { get; private set; }
	}
}
