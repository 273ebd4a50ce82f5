using System.Windows;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    /// <summary>
    /// One gesture sequence being matched within a sequencer's matching session: how far it got
    /// and, once complete, the element it was completed on.
    /// </summary>
    public class MatchingInformation
    {
        internal MatchingInformation(UserGestureSequenceInputGesture gesture, object session)
        {
            Gesture = gesture;
            Session = session;
        }

        public UserGestureSequenceInputGesture Gesture { get; private set; }

        /// <summary>
        /// The number of the sequence's gestures matched so far.
        /// </summary>
        public int MatchedGestures { get; internal set; }

        public IInputElement Target { get; internal set; }

        internal object Session { get; private set; }
    }
}
