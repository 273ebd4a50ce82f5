/*
 * Extension methods that call an Action or EventHandler delegate only when it is non-null, so
 * callers need no null check of their own. The cancel and selector variants also read a result
 * back from the event args after any handlers run.
 */
namespace Obrivan.Utils
{
    using System;
    using System.ComponentModel;

    public static class EventInvokers
    {
        public static void RaiseIfExits(this Action @this)
        {
            if(@this != null)
                @this();
        }

        public static void RaiseIfExits<T>(this Action<T> @this, T t)
        {
            if(@this != null)
                @this(t);
        }

        public static void RaiseIfExits<T0, T1>(this Action<T0, T1> @this, T0 t0, T1 t1)
        {
            if(@this != null)
                @this(t0, t1);
        }

        public static void RaiseIfExits<TEventArgs>(this EventHandler<TEventArgs> @this, object sender, TEventArgs args)
            where TEventArgs : EventArgs
        {
            if(@this != null)
                @this(sender, args);
        }

        public static bool RaiseCancelIfExits<TEventArgs>(this EventHandler<TEventArgs> @this, object sender, TEventArgs args)
            where TEventArgs : CancelEventArgs
        {
            if(@this != null)
                @this(sender, args);
            // This is read after all handlers have run, so it holds the last value any handler
            // wrote; with no handlers it is whatever Cancel the caller put in args.
            return args.Cancel;
        }

        public static TResult RaiseIfExits<TEventArgs, TResult>(
            this EventHandler<TEventArgs> @this, object sender, TEventArgs args, Func<TEventArgs, TResult> valueSelector)
            where TEventArgs : EventArgs
        {
            valueSelector = valueSelector.AssertParameterNotNull("valueSelector");
            if(@this != null)
                @this(sender, args);
            // The selector runs even when there are no handlers, so the value then comes from args
            // as the caller built it.
            return valueSelector(args);
        }

        public static void RaiseIfExits(this EventHandler @this, object sender, EventArgs args)
        {
            if(@this != null)
                @this(sender, args);
        }
    }
}
