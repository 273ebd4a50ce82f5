using System.Collections.Specialized;
using System.ComponentModel;

namespace Obsidian.Solution
{
	/// <summary>
	/// Property and collection change notices that a NotifiableObject relays through its Notificator.
	/// </summary>
	public interface INotificator : INotifyPropertyChanged, INotifyCollectionChanged
	{
	}
}
