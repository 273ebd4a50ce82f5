/*
 * Declares a gesture matcher evaluated per input event against a target, covering event and state
 * matching, a may-match test, reset, match-state extraction, and comparison with other gestures.
 * Three of these calls also receive PreviousMatchInformation, so their evaluation can depend on
 * earlier events.
 */
using System.Windows.Input;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    public interface IUserGesture
    {
        bool MatchesEvent(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation);

        bool MatchesState(object target, InputEventArgs currentArgs);

        bool MayMatchEvent(object target, InputEventArgs inputEventArgs);

        bool ResetEvaluation(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation);

        object GetMatchState(object target, InputEventArgs inputEventArgs, PreviousMatchInformation previousMatchInformation);

        bool MatchesGesture(IUserGesture gesture);
    }
}
