using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using Obrivan.Utils;


namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
	/// <summary>
	/// Responsible for converting <see cref="IUserGesture"/>'s to human readable representation.
	/// </summary>
	public class GestureSequenceFormatter
	{
		private static GestureSequenceFormatter _default;
		/// <summary>
		/// Gets or sets the instance of the default formatter.
		/// </summary>
		/// <value>The default.</value>
		public static GestureSequenceFormatter Default
		{
			get { return _default; }
			set { _default = value; }
		}

		static GestureSequenceFormatter()
		{
			Default = new GestureSequenceFormatter();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="GestureSequenceFormatter"/> class.
		/// </summary>
		public GestureSequenceFormatter()
		{
			Slow = "Slow ";
			VerySlow = "Very Slow ";
			Control = "Ctrl";
			Alt = "Alt";
			Shift = "Shift";
			None = "";
			System = "Sys";
			GestureSeparator = ",";
			ModifierSeparator = "+";
			// Distinct is needed because several Key names share one value, and ToDictionary
			// throws on duplicate keys.
			KeyStrings = Enum.GetValues(typeof(Key)).Cast<Key>().Distinct().ToDictionary(a => a, a => a.ToString());
			MouseButtonStrings = Enum.GetValues(typeof(MouseButton)).Cast<MouseButton>().ToDictionary(a => a, a => a.ToString() + " ");
			// The left button gets no label, so a plain click reads as just "Click".
			MouseButtonStrings[MouseButton.Left] = "";
			MouseClickCount = new[] { "Click", "Double Click", "Triple Click" };
			GenericMultipleClicks = "{0}xClicks";
			ClickFormat = "{0}{1}{3}{2}";
		}


		/// <summary>
		/// Gets or sets the mouse click count.
		/// </summary>
		/// <value>The mouse click count.</value>
		public string[] MouseClickCount
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the generic multiple clicks.
		/// </summary>
		/// <value>The generic multiple clicks.</value>
		public string GenericMultipleClicks
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the click format.
		/// </summary>
		/// <value>The click format.</value>
		public string ClickFormat
		{
			get;
			set;
		}


		/// <summary>
		/// Gets or sets the slow.
		/// </summary>
		/// <value>The slow.</value>
		public string Slow
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the very slow.
		/// </summary>
		/// <value>The very slow.</value>
		public string VerySlow
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the control.
		/// </summary>
		/// <value>The control.</value>
		public string Control
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the alt.
		/// </summary>
		/// <value>The alt.</value>
		public string Alt
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the none.
		/// </summary>
		/// <value>The none.</value>
		public string None
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the shift.
		/// </summary>
		/// <value>The shift.</value>
		public string Shift
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the system.
		/// </summary>
		/// <value>The system.</value>
		public string System
		{
			get;
			set;
		}

		

		/// <summary>
		/// Gets or sets the gesture separator.
		/// </summary>
		/// <value>The gesture separator.</value>
		public string GestureSeparator
		{
			get;
			set;
		}


		/// <summary>
		/// Gets or sets the modifier separator.
		/// </summary>
		/// <value>The modifier separator.</value>
		public string ModifierSeparator
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the key strings.
		/// </summary>
		/// <value>The key strings.</value>
		public Dictionary<Key, string> KeyStrings { get; private set; }

		/// <summary>
		/// Gets the mouse button strings.
		/// </summary>
		/// <value>The mouse button strings.</value>
		public Dictionary<MouseButton, string> MouseButtonStrings { get; private set; }

		/// <summary>
		/// Converts a user gesture's into a human readable representation.
		/// </summary>
		/// <param name="gestures">The gestures to convert.</param>
		/// <returns>A human readable string representation of <see cref="IUserGesture"/>'s gestures.</returns>
		public string ToString(IEnumerable<IUserGesture> gestures)
		{
			gestures.AssertParameterNotNull("gestures");
			var strTokens = new List<string>();
			var prevGestures = new List<IUserGesture>();
			foreach (IUserGesture gesture in gestures)
			{
				string str;
				switch (gesture)
				{
					case KeyUserGesture k:
						str = this.ProcessKeyGesture(k, strTokens, prevGestures);
						break;
					case MouseClickUserGesture m:
						str = this.ProcessMouseClickUserGesture(m, strTokens, prevGestures);
						break;
					default:
						str = null;
						break;
				}
				strTokens.Add(str);
				prevGestures.Add(gesture);
			}
			// The joined text is the tokens in order with GestureSeparator between them, for
			// example "Ctrl+K,Double Click"; a null token from an unrecognised gesture still takes
			// a slot.
			return strTokens.Aggregate(this.GestureSeparator);
		}

		private string ProcessMouseClickUserGesture(MouseClickUserGesture userGesture, List<string> strTokens, List<IUserGesture> prevGestures)
		{
			var isSameButton = prevGestures.LastOrDefault().IfNotNull(a => a is MouseClickUserGesture m && m.Button == userGesture.Button && (m.MinDelayTicks == -1 || m.MinDelayTicks == userGesture.MinDelayTicks), false);
			// The count covers the run of matching clicks just before this one, so a third left
			// click in a row gives 2 and selects "Triple Click".
			int clicks = isSameButton ? Enumerable.Reverse(prevGestures).TakeWhile(a => a is MouseClickUserGesture m && m.Button == userGesture.Button && (m.MinDelayTicks == -1 || m.MinDelayTicks == userGesture.MinDelayTicks)).Count() : -1;
			if (clicks > 0)
			{
				// A repeated click replaces the previous click's token, so three clicks form one
				// "Triple Click" token instead of three.
				strTokens.RemoveAt(strTokens.Count - 1);
			}
			if (clicks == -1)
			{
				clicks = 0;
			}
			// Counts beyond the MouseClickCount array fall back to GenericMultipleClicks with the
			// total click count, for example "4xClicks".
			string clickStr = MouseClickCount.ElementAtOrDefault(clicks) ?? this.GenericMultipleClicks.FormatStr(clicks + 1);

			string delayDesc;

			// MaxDelayTicks is compared against SystemInformation.DoubleClickTime, which is in
			// milliseconds; up to three times that value reads as slow and anything longer as very
			// slow.
			if (userGesture.MaxDelayTicks <= SystemInformation.DoubleClickTime)
			{
				delayDesc = "";
			}
			else if (userGesture.MaxDelayTicks <= 3 * SystemInformation.DoubleClickTime)
			{
				delayDesc = Slow;
			}
			else
			{
				delayDesc = VerySlow;
			}

			string modifiers = this.GetModifiers(userGesture.Modifiers);
			this.MouseButtonStrings.TryGetValue(userGesture.Button, out string button);

			// With the default ClickFormat "{0}{1}{3}{2}", the order is modifiers, delay, button,
			// click text; the left button's empty label gives "Ctrl+Click" and the right button
			// gives "Right Click".
			return this.ClickFormat.FormatStr(modifiers, delayDesc, clickStr, button);
		}

		/// <summary>
		/// Gets the modifiers.
		/// </summary>
		/// <param name="modifiers">The modifiers.</param>
		/// <returns>Modifiers.</returns>
		protected virtual string GetModifiers(ModifierKeys modifiers)
		{
			Func<ModifierKeys, ModifierKeys, string, string> modifierFilter =
				(target, tokenModifier, s) => target.HasFlag(tokenModifier) ? s + this.ModifierSeparator : "";

			// Modifiers are always written in the order Alt, Ctrl, Shift, Sys, each followed by
			// ModifierSeparator, whatever order they were pressed in.
			return modifierFilter(modifiers, ModifierKeys.Alt, this.Alt) +
					modifierFilter(modifiers, ModifierKeys.Control, this.Control) +
					modifierFilter(modifiers, ModifierKeys.Shift, this.Shift) +
					modifierFilter(modifiers, ModifierKeys.Windows, this.System);
		}

		/// <summary>
		/// Processes the key gesture.
		/// </summary>
		/// <param name="gesture">The gesture.</param>
		/// <param name="tokens">The tokens.</param>
		/// <param name="previousGestures">The previous gestures.</param>
		/// <returns>Processed key gesture.</returns>
		protected virtual string ProcessKeyGesture(KeyUserGesture gesture, IList<string> tokens, IList<IUserGesture> previousGestures)
		{
			previousGestures.AssertParameterNotNull("previousGestures");
			gesture.AssertParameterNotNull("gesture");

			// Clearing the history stops a key press from being counted into a run of mouse clicks
			// that comes after it.
			previousGestures.Clear();

			// KeyStrings holds every Key value, so this lookup only throws if an entry has been
			// removed.
			string keyStr = this.KeyStrings[gesture.Key];
			return this.GetModifiers(gesture.Modifiers) + keyStr;
		}
	}

}
