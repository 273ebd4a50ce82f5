using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    /// <summary>
    /// Matches the gestures of a sequence one input event after the other. With a sequencer, a
    /// completed sequence is handed to it, which runs the command of the best sequence completed
    /// in the same burst of input (a double click rather than the single click it began with);
    /// without one, the binding's command runs at once. A toggle sequence runs its command again
    /// when its last gesture is released.
    /// </summary>
    public class UserGestureSequenceInputGesture : InputGesture
    {
        private readonly PreviousMatchInformation previous = new PreviousMatchInformation();
        private int index;
        private MatchingInformation match;
        private IUserGesture heldGesture;
        private object heldTarget;

        public UserGestureSequenceInputGesture(InputBinding binding, IList<IUserGesture> gestures, int gesturePriority, IUserGestureSequencer sequencer)
        {
            Binding = binding;
            Gestures = gestures == null ? new List<IUserGesture>() : gestures.ToList();
            GesturePriority = gesturePriority;
            Sequencer = sequencer;
            previous.Reset();
        }

        public InputBinding Binding { get; private set; }

        public IList<IUserGesture> Gestures { get; private set; }

        /// <summary>
        /// Among sequences of the same length completed together, the lowest value runs.
        /// </summary>
        public int GesturePriority { get; private set; }

        public IUserGestureSequencer Sequencer { get; private set; }

        public bool IsToggle { get; set; }

        /// <summary>
        /// How long, in milliseconds, the next gesture of a partly matched sequence may take.
        /// </summary>
        public int NextGestureTimeout
        {
            get
            {
                var next = index < Gestures.Count ? Gestures[index] as MouseClickUserGesture : null;
                return next != null && next.MaxDelayTicks != -1 ? next.MaxDelayTicks : 1000;
            }
        }

        /// <summary>
        /// Whether matchInfo is the sequence this gesture is matching at the moment.
        /// </summary>
        public bool IsMatching(MatchingInformation matchInfo)
        {
            return matchInfo != null && matchInfo == match;
        }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            if (Gestures.Count == 0 || inputEventArgs == null) return false;

            if (index > 0 && ((match != null && Sequencer != null && !Sequencer.IsMatchValid(match))
                              || Gestures[index].ResetEvaluation(targetElement, inputEventArgs, previous)))
                Reset();

            if (!Gestures[index].MatchesEvent(targetElement, inputEventArgs, previous))
            {
                if (index == 0 || Gestures[index].MayMatchEvent(targetElement, inputEventArgs))
                    return false;
                // The event breaks the sequence, but it may begin it again.
                Reset();
                if (!Gestures[0].MatchesEvent(targetElement, inputEventArgs, previous))
                    return false;
            }

            var matchedGesture = Gestures[index];
            previous.EventState = matchedGesture.GetMatchState(targetElement, inputEventArgs, previous);
            previous.Time = inputEventArgs.Timestamp;
            previous.Target = targetElement;
            index++;

            if (Sequencer != null)
            {
                if (match == null)
                    match = Sequencer.BeginMatch(this);
                else
                    Sequencer.Matching(match);
                if (match != null)
                {
                    match.MatchedGestures = index;
                    match.Target = targetElement as IInputElement;
                }
            }

            if (index < Gestures.Count) return false;

            var completed = match;
            Reset();
            if (!CanExecute()) return false;
            if (IsToggle) WatchRelease(matchedGesture, targetElement);
            if (completed == null) return true;

            Sequencer.ExecuteCommand(completed);
            inputEventArgs.Handled = true;
            return false;
        }

        /// <summary>
        /// Runs the binding's command, on the element the sequence completed on for a routed
        /// command.
        /// </summary>
        public void Execute(IInputElement target)
        {
            if (!CanExecute()) return;
            var routedCommand = Binding.Command as RoutedCommand;
            if (routedCommand != null)
                routedCommand.Execute(Binding.CommandParameter, target);
            else
                Binding.Command.Execute(Binding.CommandParameter);
        }

        private bool CanExecute()
        {
            return Binding.Command != null && Binding.Command.CanExecute(Binding.CommandParameter);
        }

        private void Reset()
        {
            index = 0;
            match = null;
            previous.Reset();
        }

        private void WatchRelease(IUserGesture gesture, object target)
        {
            if (heldGesture != null) return;
            heldGesture = gesture;
            heldTarget = target;
            InputManager.Current.PostProcessInput += OnPostProcessInput;
        }

        private void OnPostProcessInput(object sender, ProcessInputEventArgs e)
        {
            var input = e.StagingItem.Input;
            if (!(input is KeyboardEventArgs || input is MouseButtonEventArgs)) return;
            if (heldGesture.MatchesState(heldTarget, input)) return;

            InputManager.Current.PostProcessInput -= OnPostProcessInput;
            heldGesture = null;
            Execute(heldTarget as IInputElement);
            heldTarget = null;
        }
    }
}
