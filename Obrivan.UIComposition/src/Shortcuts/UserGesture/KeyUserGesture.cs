using System.Windows.Input;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    /// <summary>
    /// Pressing Key with exactly Modifiers held. Presses of the modifier keys themselves and key
    /// releases do not break a sequence this gesture is waiting in.
    /// </summary>
    public class KeyUserGesture : IUserGesture
    {
        public Key Key { get; set; }

        public ModifierKeys Modifiers { get; set; }

        /// <summary>
        /// Whether the key's auto-repeat presses match too.
        /// </summary>
        public bool AllowRepeatKeys { get; set; }

        private static Key RealKey(KeyEventArgs e)
        {
            // With Alt held WPF reports Key.System and the pressed key in SystemKey.
            return e.Key == Key.System ? e.SystemKey : e.Key;
        }

        public bool MatchesEvent(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation)
        {
            var e = inputEventArgs as KeyEventArgs;
            if (e == null || !e.IsDown) return false;
            if (e.IsRepeat && !AllowRepeatKeys) return false;
            return RealKey(e) == Key && e.KeyboardDevice.Modifiers == Modifiers;
        }

        public bool MatchesState(object target, InputEventArgs currentArgs)
        {
            return Keyboard.IsKeyDown(Key) && Keyboard.Modifiers == Modifiers;
        }

        public bool MayMatchEvent(object target, InputEventArgs inputEventArgs)
        {
            var e = inputEventArgs as KeyEventArgs;
            if (e == null) return false;
            var key = RealKey(e);
            return key == Key || e.IsUp || IsModifierKey(key);
        }

        /// <summary>
        /// Another key pressed (not a modifier key, not this gesture's key) breaks the sequence.
        /// </summary>
        public bool ResetEvaluation(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation)
        {
            return inputEventArgs is KeyEventArgs && !MayMatchEvent(target, inputEventArgs);
        }

        public object GetMatchState(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation)
        {
            var e = inputEventArgs as KeyEventArgs;
            return e == null ? (object)null : RealKey(e);
        }

        public bool MatchesGesture(IUserGesture gesture)
        {
            var other = gesture as KeyUserGesture;
            return other != null && other.Key == Key && other.Modifiers == Modifiers;
        }

        private static bool IsModifierKey(Key key)
        {
            switch (key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.LeftShift:
                case Key.RightShift:
                case Key.LWin:
                case Key.RWin:
                    return true;
                default:
                    return false;
            }
        }
    }
}
