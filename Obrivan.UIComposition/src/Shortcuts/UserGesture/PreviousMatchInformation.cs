namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
	/// <summary>
	/// Represents a class that holds previous shortcut match information.
	/// </summary>
	public class PreviousMatchInformation
	{
		/// <summary>
		/// Gets or sets the time stamp of the input.
		/// </summary>
		/// <value>The time.</value>
		public int Time
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the target of the last input.
		/// </summary>
		/// <value>The target.</value>
		public object Target
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the event state of the last input.
		/// </summary>
		/// <value>The last event target.</value>
		public object EventState
		{
			get;
			set;
		}

		/// <summary>
		/// Resets this instance.
		/// </summary>
		public void Reset()
		{
			// -1 marks that no earlier match has been recorded.
			this.Time = -1;
			this.Target = null;
			this.EventState = null;
		}
	}
}
