using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    /// <summary>
    /// Decides which completed gesture sequence runs when several are made in one burst of input:
    /// the longest one, and among those the one with the lowest GesturePriority. A completed
    /// sequence waits while a longer one is still partly matched (the first click of a double
    /// click), at most as long as that one's next gesture may take; the session ends when a command
    /// runs or the wait is over.
    /// </summary>
    public class UserGestureSequencer : IUserGestureSequencer
    {
        private class Session
        {
            public readonly List<MatchingInformation> Matches = new List<MatchingInformation>();
            public readonly List<MatchingInformation> Completed = new List<MatchingInformation>();
        }

        private Session current;
        private DispatcherTimer timer;
        private bool decisionPending;

        public MatchingInformation BeginMatch(UserGestureSequenceInputGesture gesture)
        {
            if (current == null)
                current = new Session();
            var matchInfo = new MatchingInformation(gesture, current);
            current.Matches.Add(matchInfo);
            ScheduleDecision();
            return matchInfo;
        }

        public void Matching(MatchingInformation matchInfo)
        {
            if (IsMatchValid(matchInfo))
                ScheduleDecision();
        }

        public void ExecuteCommand(MatchingInformation matchInfo)
        {
            if (!IsMatchValid(matchInfo)) return;
            current.Completed.Add(matchInfo);
            ScheduleDecision();
        }

        public bool IsMatchValid(MatchingInformation matchInfo)
        {
            return matchInfo != null && current != null && matchInfo.Session == current;
        }

        /// <summary>
        /// Decides once every binding has seen the current input event.
        /// </summary>
        private void ScheduleDecision()
        {
            StopTimer();
            if (decisionPending) return;
            decisionPending = true;
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Decide));
        }

        private void Decide()
        {
            decisionPending = false;
            if (current == null) return;

            var best = Best(current.Completed);
            var longerPartial = current.Matches
                .Where(m => !current.Completed.Contains(m) && m.Gesture.IsMatching(m))
                .Where(m => best == null || m.Gesture.Gestures.Count > best.Gesture.Gestures.Count)
                .ToList();
            if (!longerPartial.Any())
            {
                EndSession(best);
                return;
            }

            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(longerPartial.Max(m => m.Gesture.NextGestureTimeout)) };
            timer.Tick += (s, e) =>
            {
                StopTimer();
                if (current != null)
                    EndSession(Best(current.Completed));
            };
            timer.Start();
        }

        private static MatchingInformation Best(IEnumerable<MatchingInformation> completed)
        {
            return completed
                .OrderByDescending(m => m.Gesture.Gestures.Count)
                .ThenBy(m => m.Gesture.GesturePriority)
                .FirstOrDefault();
        }

        private void EndSession(MatchingInformation toExecute)
        {
            current = null;
            if (toExecute != null)
                toExecute.Gesture.Execute(toExecute.Target);
        }

        private void StopTimer()
        {
            if (timer == null) return;
            timer.Stop();
            timer = null;
        }
    }
}
