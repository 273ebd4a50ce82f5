/*
 * Runs a callback once on a target after a quiet period, on a dispatcher's thread. Reset with a
 * new target restarts the countdown, so only the last target set before the interval passes
 * reaches onTimeout. A timeout, Stop, or Reset with null clears the target. The constructor hooks
 * the dispatcher's ShutdownStarted event so that shutdown stops the timer.
 */
using System.Windows.Threading;
using System;

namespace Obrivan.Core
{
    public class DelayedExecutor<T> where T : class
    {
        private T target;
        private readonly DispatcherTimer timer;
        private readonly Dispatcher dispatcher;
        private readonly Action<T> onTimeout;

        public DelayedExecutor(Dispatcher dispatcher, Action<T> onTimeout,
            DispatcherPriority priority = DispatcherPriority.Normal, TimeSpan interval = default(TimeSpan))
        {
            // Both the default and an explicit zero interval become one second.
            interval = interval == TimeSpan.Zero ? TimeSpan.FromSeconds(1) : interval;

            this.dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;

            // This DispatcherTimer constructor starts the timer, so it is stopped at once and only
            // runs after a Reset.
            timer = new DispatcherTimer(interval, priority, (s, e) => OnTimeout(), this.dispatcher);
            timer.Stop();

            this.dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            this.onTimeout = onTimeout;
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            Stop();
        }

        public void Reset(T newTarget)
        {
            // Passing the current target again does not restart the countdown. With a 1 s
            // interval, Reset(a) at 0 s and again at 0.5 s fires at 1 s, but Reset(b) at 0.5 s
            // fires at 1.5 s with b.
            if (ReferenceEquals(newTarget, target)) return;

            timer.Stop();
            target = newTarget;

            if (newTarget != null)
            {
                timer.Start();
            }
            else
            {
                dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
            }
        }

        public void Stop()
        {
            timer.Stop();
            dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
            target = null;
        }

        private void OnTimeout()
        {
            if (target != null)
            {
                onTimeout(target);
            }
            // Stopping after each tick makes the callback run at most once per Reset.
            timer.Stop();
            target = null;
        }
    }
}
