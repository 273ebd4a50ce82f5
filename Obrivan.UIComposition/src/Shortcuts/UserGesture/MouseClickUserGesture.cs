using System.Windows.Input;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    /// <summary>
    /// Pressing Button with exactly Modifiers held. A click that follows another click of the same
    /// button in a sequence may have to come at least MinDelayTicks and at most MaxDelayTicks
    /// milliseconds after it (-1: no bound).
    /// </summary>
    public class MouseClickUserGesture : IUserGesture
    {
        public MouseClickUserGesture()
        {
            Button = MouseButton.Left;
            MinDelayTicks = -1;
            MaxDelayTicks = -1;
        }

        public MouseButton Button { get; set; }

        public ModifierKeys Modifiers { get; set; }

        public int MinDelayTicks { get; set; }

        public int MaxDelayTicks { get; set; }

        /// <summary>
        /// The second click of a double click: within the system double-click time.
        /// </summary>
        public static MouseClickUserGesture SecondDoubleClickClick(MouseButton button, ModifierKeys modifiers)
        {
            return new MouseClickUserGesture
            {
                Button = button,
                Modifiers = modifiers,
                MinDelayTicks = 0,
                MaxDelayTicks = System.Windows.Forms.SystemInformation.DoubleClickTime
            };
        }

        /// <summary>
        /// The second click of a slow double click: later than one and a half double-click times,
        /// but within 1.25 seconds.
        /// </summary>
        public static MouseClickUserGesture SecondSlowDoubleClickClick(MouseButton button, ModifierKeys modifiers)
        {
            return new MouseClickUserGesture
            {
                Button = button,
                Modifiers = modifiers,
                MinDelayTicks = System.Windows.Forms.SystemInformation.DoubleClickTime * 3 / 2,
                MaxDelayTicks = 1250
            };
        }

        private bool HasDelay
        {
            get { return MinDelayTicks != -1 || MaxDelayTicks != -1; }
        }

        public bool MatchesEvent(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation)
        {
            var e = inputEventArgs as MouseButtonEventArgs;
            if (e == null || e.ChangedButton != Button || e.ButtonState != MouseButtonState.Pressed) return false;
            if (Keyboard.Modifiers != Modifiers) return false;
            if (!HasDelay) return true;

            // Timed clicks follow a click of the same button on the same target.
            if (previousMatchInformation == null || previousMatchInformation.Time == -1
                || !Equals(previousMatchInformation.EventState, Button)
                || !Equals(previousMatchInformation.Target, target))
                return false;
            var delay = e.Timestamp - previousMatchInformation.Time;
            return (MinDelayTicks == -1 || delay >= MinDelayTicks) && (MaxDelayTicks == -1 || delay <= MaxDelayTicks);
        }

        public bool MatchesState(object target, InputEventArgs currentArgs)
        {
            MouseButtonState state;
            switch (Button)
            {
                case MouseButton.Left: state = Mouse.LeftButton; break;
                case MouseButton.Right: state = Mouse.RightButton; break;
                case MouseButton.Middle: state = Mouse.MiddleButton; break;
                case MouseButton.XButton1: state = Mouse.XButton1; break;
                default: state = Mouse.XButton2; break;
            }
            return state == MouseButtonState.Pressed && Keyboard.Modifiers == Modifiers;
        }

        public bool MayMatchEvent(object target, InputEventArgs inputEventArgs)
        {
            var e = inputEventArgs as MouseButtonEventArgs;
            return e != null && (e.ChangedButton == Button || e.ButtonState == MouseButtonState.Released);
        }

        /// <summary>
        /// Another button pressed, or a wait longer than MaxDelayTicks, breaks the sequence.
        /// </summary>
        public bool ResetEvaluation(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation)
        {
            var e = inputEventArgs as MouseButtonEventArgs;
            if (e == null) return false;
            if (!MayMatchEvent(target, inputEventArgs)) return true;
            return MaxDelayTicks != -1 && previousMatchInformation != null && previousMatchInformation.Time != -1
                   && e.Timestamp - previousMatchInformation.Time > MaxDelayTicks;
        }

        public object GetMatchState(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation)
        {
            var e = inputEventArgs as MouseButtonEventArgs;
            return e == null ? (object)null : e.ChangedButton;
        }

        public bool MatchesGesture(IUserGesture gesture)
        {
            var other = gesture as MouseClickUserGesture;
            return other != null && other.Button == Button && other.Modifiers == Modifiers
                   && other.MinDelayTicks == MinDelayTicks && other.MaxDelayTicks == MaxDelayTicks;
        }
    }
}
