#region Using Directives

using System.ComponentModel;

using System.Linq.Expressions;

using Obrivan.Core;
using Obrivan.Utils;

#endregion

namespace Obrivan.UIComposition
{
	/// <summary>
	/// Expresses the UI state of the panel in the interface.
	/// </summary>
	public class DefaultPanelUIInformation : ObservableObject, IPanelUIInformation
	{
		#region Fields

		/// <summary>
		/// Each event-args field below is built once for the type and reused on every notification.
		/// </summary>
		private bool isActive;

		/// <summary>
		/// Gets the <see cref="PropertyChangedEventArgs"/> for 
		/// the <see cref="IsActive"/> property of 
		/// the <see cref="DefaultPanelUIInformation"/> class.
		/// </summary>
		public static readonly PropertyChangedEventArgs IsVisibleEventArgs =
			ReflectionUtils.GetPropertyChangedEventArgs<DefaultPanelUIInformation, bool>(o => o.IsActive);

		private bool isEnabled;

		/// <summary>
		/// Gets the <see cref="PropertyChangedEventArgs"/> for 
		/// the <see cref="IsEnabled"/> property of 
		/// the <see cref="DefaultPanelUIInformation"/> class.
		/// </summary>
		public static readonly PropertyChangedEventArgs IsEnabledEventArgs =
			ReflectionUtils.GetPropertyChangedEventArgs<DefaultPanelUIInformation, bool>(o => o.IsEnabled);

		private string name;

		/// <summary>
		/// Gets the <see cref="PropertyChangedEventArgs"/> for 
		/// the <see cref="Name"/> property of 
		/// the <see cref="DefaultPanelUIInformation"/> class.
		/// </summary>
		public static readonly PropertyChangedEventArgs NameEventArgs =
			ReflectionUtils.GetPropertyChangedEventArgs<DefaultPanelUIInformation, string>(o => o.Name);

		private bool isTransientlyActive;

		/// <summary>
		/// Gets the <see cref="PropertyChangedEventArgs"/> for 
		/// the <see cref="IsTransientlyActive"/> property of 
		/// the <see cref="DefaultPanelUIInformation"/> class.
		/// </summary>
		public static readonly PropertyChangedEventArgs PropertyEventArgs =
			ReflectionUtils.GetPropertyChangedEventArgs<DefaultPanelUIInformation, bool>(o => o.IsTransientlyActive);

		private IPanelInformation defaultPanelInformation;

		private System.Type perspective;

		private int identifier;

		#endregion

		public bool IsActive
		{
			get { return this.isActive; }

			set
			{
				// Notification is raised only on an actual change, so assigning the current value
				// again causes no UI update.
				if (!this.isActive.Equals(value))
				{
					// The field is set before the event is raised so handlers reading IsActive see
					// the new value. IsVisibleEventArgs carries the IsActive property name.
					this.isActive = value;
					RaisePropertyChanged(IsVisibleEventArgs);
				}
			}
		}

		public bool IsEnabled
		{
			get { return this.isEnabled; }

			set
			{
				if (!this.isEnabled.Equals(value))
				{
					this.isEnabled = value;
					RaisePropertyChanged(IsEnabledEventArgs);
				}
			}
		}

		public string Name
		{
			get { return this.name; }

			set
			{
				// String != compares by value, so an equal text or null replacing null raises
				// nothing.
				if (this.name != value)
				{
					this.name = value;
					RaisePropertyChanged(NameEventArgs);
				}
			}
		}

		/// <summary>
		/// PanelInformation, Perspective and Identifier raise no change notification, so bindings
		/// to them will not see later assignments.
		/// </summary>
		public IPanelInformation PanelInformation
		{
			get { return this.defaultPanelInformation; }
			set { this.defaultPanelInformation = value; }
		}

		public System.Type Perspective
		{
		    get { return this.perspective; }
		    set { this.perspective = value; }
		}

		public int Identifier
		{
		    get { return this.identifier; }
		    set { this.identifier = value; }
		}

		public bool IsTransientlyActive
		{
			get { return this.isTransientlyActive; }

			set
			{
				if (!this.isTransientlyActive.Equals(value))
				{
					this.isTransientlyActive = value;
					RaisePropertyChanged(PropertyEventArgs);
				}
			}
		}
	}
}
