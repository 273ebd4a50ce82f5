/*
 * Lets an object receive events without the event source keeping it alive. Each listener holds its
 * target through a WeakReference, plus a static handler that receives the target as its first
 * argument. The constructor passes the listener to a subscribe callback so the caller can attach
 * the listener's Handler to the event. When Handler fires after the target has been collected, it
 * calls the unsubscribe callback instead. Every listener is also kept in a static list, which a
 * dispatcher timer prunes of dead targets when a WPF application is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Core.Resources;

namespace Obrivan.Utils
{
	/// <summary>
	/// Listeners that are free from circular-reference.
	/// </summary>
	public class WeakEventListener
	{
		#region Static methods
		/// <summary>
		/// Strong references to every listener created. A listener stays here even after its event
		/// detaches it, until CleanUp finds its target dead.
		/// </summary>
		static readonly List<WeakEventListener> weakListeners = new List<WeakEventListener>();

		/// <summary>
		/// Cleans up the event handlers periodically.
		/// </summary>
		private static void CleanUp(object sender, EventArgs e)
		{
			// Locked because constructors add entries from their own threads while this runs on
			// the dispatcher thread.
			lock (weakListeners) {
				// Keeps only listeners whose target is alive. A listener with a dead target stays
				// attached to its event until that event next fires and Handler unsubscribes it.
				var stayAlive = weakListeners.Where(p => p.Target.IsAlive).ToList();
				weakListeners.Clear();
				weakListeners.AddRange(stayAlive);
			}
		}
		#endregion Static methods

		static WeakEventListener()
		{
            // If no WPF Application exists when this type is first used, no timer starts and the
            // list is never pruned.
            if (System.Windows.Application.Current != null)
            {
                // Fires every 15 seconds at ApplicationIdle priority, so pruning waits until the
                // dispatcher has no higher-priority work.
                new System.Windows.Threading.DispatcherTimer(
                                     new TimeSpan(0, 0, 0, 15),
                                     System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                                     CleanUp,
                                     System.Windows.Application.Current.Dispatcher).Start();
            }
		}

		public WeakEventListener()
		{
			// Each new listener is registered here, before the derived constructor runs.
			lock (weakListeners) {
				weakListeners.Add(this);
			}
		}

		/// <summary>
		/// Weak reference to the event target, assigned by each derived constructor.
		/// </summary>
		public WeakReference Target { get; protected set; }

		/// <summary>
		/// These overloads only construct a listener. The static list and the subscribe callback
		/// keep it reachable, so nothing is returned.
		/// </summary>
		public static void Add<TEventTarget, T0, T1, T2>(TEventTarget target, Action<TEventTarget, T0, T1, T2> handler, Action<WeakEventListener<TEventTarget, T0, T1, T2>> subscribe, Action<WeakEventListener<TEventTarget, T0, T1, T2>> unsubscribe)
			where TEventTarget : class
		{
			new WeakEventListener<TEventTarget, T0, T1, T2>(target, handler, subscribe, unsubscribe);
		}

		public static void Add<TEventTarget, T0, T1>(TEventTarget target, Action<TEventTarget, T0, T1> handler, Action<WeakEventListener<TEventTarget, T0, T1>> subscribe, Action<WeakEventListener<TEventTarget, T0, T1>> unsubscribe)
			where TEventTarget : class
		{
			new WeakEventListener<TEventTarget, T0, T1>(target, handler, subscribe, unsubscribe);
		}

		public static void Add<TEventTarget, T0>(TEventTarget target, Action<TEventTarget, T0> handler, Action<WeakEventListener<TEventTarget, T0>> subscribe, Action<WeakEventListener<TEventTarget, T0>> unsubscribe)
			where TEventTarget : class
		{
			new WeakEventListener<TEventTarget, T0>(target, handler, subscribe, unsubscribe);
		}

		public static void Add<TEventTarget>(TEventTarget target, Action<TEventTarget> handler, Action<WeakEventListener<TEventTarget>> subscribe, Action<WeakEventListener<TEventTarget>> unsubscribe)
			where TEventTarget : class
		{
			new WeakEventListener<TEventTarget>(target, handler, subscribe, unsubscribe);
		}
	}

	/// <summary>
	/// Extensible strong typed event listener.
	/// </summary>
	public class WeakEventListener<TEventTarget, T0, T1>: WeakEventListener
		where TEventTarget : class
	{
		public Action<TEventTarget, T0, T1> TargetHandler { get; private set; }

		private Action<WeakEventListener<TEventTarget, T0, T1>> UnsubscribeHandler { get; set; }

		/// <summary>
		/// Validates every argument, stores them, and calls subscribe last, so the listener is
		/// complete before it can receive events.
		/// </summary>
		public WeakEventListener(TEventTarget target, Action<TEventTarget, T0, T1> handler, Action<WeakEventListener<TEventTarget, T0, T1>> subscribe, Action<WeakEventListener<TEventTarget, T0, T1>> unsubscribe)
		{
			target = target.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "target");
			handler = handler.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "handler");
			subscribe = subscribe.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "subscribe");
			unsubscribe = unsubscribe.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "unsubscribe");

			// Only delegates with a null Target, meaning static methods, are accepted. A delegate
			// bound to an instance would hold that instance strongly, and if that instance is the
			// target, the WeakReference could never clear.
			if (handler.Target != null) {
				throw new NotSupportedException();
			}

			TargetHandler = handler;
			Target = new WeakReference(target);
			UnsubscribeHandler = unsubscribe;

			subscribe(this);
		}

		/// <summary>
		/// Attach this to an event whose handler has parameters (T0, T1). For example, for
		/// EventHandler&lt;E&gt;, T0 is object and T1 is E.
		/// </summary>
		public void Handler(T0 arg0, T1 arg1)
		{
			// The target is read once into a local so it cannot be collected between the null
			// check and the call.
			var target = (TEventTarget) Target.Target;
			if (target != null) {
				TargetHandler(target, arg0, arg1);
			}
			else {
				// The target is gone, so the caller's unsubscribe callback detaches this listener
				// and the event is dropped.
				UnsubscribeHandler(this);
			}
		}
	}

	/// <summary>
	/// Works like the two-argument listener, with a third event argument passed through.
	/// </summary>
	public class WeakEventListener<TEventTarget, T0, T1, T2> : WeakEventListener
		where TEventTarget : class
	{
		public Action<TEventTarget, T0, T1, T2> TargetHandler { get; private set; }

		private Action<WeakEventListener<TEventTarget, T0, T1, T2>> UnsubscribeHandler { get; set; }

		public WeakEventListener(TEventTarget target, Action<TEventTarget, T0, T1, T2> handler, Action<WeakEventListener<TEventTarget, T0, T1, T2>> subscribe, Action<WeakEventListener<TEventTarget, T0, T1, T2>> unsubscribe)
		{
			target = target.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "target");
			handler = handler.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "handler");
			subscribe = subscribe.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "subscribe");
			unsubscribe = unsubscribe.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "unsubscribe");

			if (handler.Target != null) {
				throw new NotSupportedException();
			}

			TargetHandler = handler;
			Target = new WeakReference(target);
			UnsubscribeHandler = unsubscribe;

			subscribe(this);
		}

		public void Handler(T0 arg0, T1 arg1, T2  arg2)
		{
			var target = (TEventTarget)Target.Target;
			if (target != null)
			{
				TargetHandler(target, arg0, arg1, arg2);
			}
			else
			{
				UnsubscribeHandler(this);
			}
		}
	}

	/// <summary>
	/// Single-argument variant, whose Handler fits events with one parameter.
	/// </summary>
	public class WeakEventListener<TEventTarget, T0> : WeakEventListener
		where TEventTarget : class
	{
		public Action<TEventTarget, T0> TargetHandler { get; private set; }

		private Action<WeakEventListener<TEventTarget, T0>> UnsubscribeHandler { get; set; }

		public WeakEventListener(TEventTarget target, Action<TEventTarget, T0> handler, Action<WeakEventListener<TEventTarget, T0>> subscribe, Action<WeakEventListener<TEventTarget, T0>> unsubscribe)
		{
			target = target.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "target");
			handler = handler.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "handler");
			subscribe = subscribe.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "subscribe");
			unsubscribe = unsubscribe.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "unsubscribe");

			if (handler.Target != null) {
				throw new NotSupportedException();
			}

			TargetHandler = handler;
			Target = new WeakReference(target);
			UnsubscribeHandler = unsubscribe;

			subscribe(this);
		}

		public void Handler(T0 arg0)
		{
			var target = (TEventTarget)Target.Target;
			if (target != null)
			{
				TargetHandler(target, arg0);
			}
			else
			{
				UnsubscribeHandler(this);
			}
		}
	}

	/// <summary>
	/// Target-only variant. Handler matches the (sender, e) shape of EventHandler, drops both
	/// arguments and passes only the target to TargetHandler.
	/// </summary>
	public class WeakEventListener<TEventTarget> : WeakEventListener
		where TEventTarget : class
	{
		public Action<TEventTarget> TargetHandler { get; private set; }

		private Action<WeakEventListener<TEventTarget>> UnsubscribeHandler { get; set; }

		public WeakEventListener(TEventTarget target, Action<TEventTarget> handler, Action<WeakEventListener<TEventTarget>> subscribe, Action<WeakEventListener<TEventTarget>> unsubscribe)
		{
			target = target.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "target");
			handler = handler.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "handler");
			subscribe = subscribe.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "subscribe");
			unsubscribe = unsubscribe.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "unsubscribe");

			if (handler.Target != null) {
				throw new NotSupportedException();
			}

			TargetHandler = handler;
			Target = new WeakReference(target);
			UnsubscribeHandler = unsubscribe;

			subscribe(this);
		}

		public void Handler(object sender, EventArgs e)
		{
			var target = (TEventTarget) Target.Target;
			if (target != null) {
				TargetHandler(target);
			}
			else {
				UnsubscribeHandler(this);
			}
		}
	}
}
