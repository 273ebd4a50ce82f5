/*
 * Keeps a set of selected values of T and publishes a change event to subscribers, preceded by a
 * cancellable preview event. Each mutation of the nested SelectionCollection runs inside a scope
 * that turns notifications off, so the edit only marks the selection dirty. When such a scope
 * ends, the end handler calls NotifySelectionChanged once for the whole batch. When a scope
 * begins, its handler snapshots the old values and creates fresh AddedItems and RemovedItems
 * lists, which the collection fills as it changes. SyncSelection makes this selection mirror
 * another ISelection.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Presentation.Events;
using System.Windows;
using System.Linq;
using Obrivan.CAL.Services;
using System.ComponentModel;
using System.Linq.Expressions;
using Obrivan.Utils;
using ThreadOption = Microsoft.Practices.Composite.Presentation.Events.ThreadOption;
using Expression = System.Linq.Expressions.Expression;

namespace Obrivan.CAL.Selection
{
    public partial class SelectionBase<T> : EventBase,
                                    ISelection<T>, ISelection
    {

        #region Multiple events structure

        /// <summary>
        /// Change record for the current batch. It is built when a notification scope begins with
        /// args.Value true, and NotifySelectionChanged hands it to preview subscribers.
        /// </summary>
        private SelectionChangingEventArgs<T> currentChangeArgs;
        /// <summary>
        /// Set when a change is reported while notifications are off. The scope-end handler
        /// publishes only if it is set.
        /// </summary>
        private bool isDirty;
        #endregion
        #region Events notifications scope

        /// <summary>
        /// Starts true. DisableNotification opens a scope with false, and the begin and end events
        /// of that scope drive the batching handlers wired in the constructor.
        /// </summary>
        private readonly ScopedValue<bool> notifySelectionChanged;

        #endregion
        #region PropertiesNotification

        /// <summary>
        /// Shared by each closed type SelectionBase&lt;T&gt; and built once in the static
        /// constructor.
        /// </summary>
        public static readonly PropertyChangedEventArgs ValueProperty;


        #endregion
        private IDispatcherFacade uiDispatcher;
        /// <summary>
        /// Object-typed view returned by ISelection.Values, created on first request and then
        /// reused.
        /// </summary>
        private SelectionAdapterCollection<T, object> objectValues;

        public partial class SelectionCollection : ICollection<T>
        {
            /// <summary>
            /// Because this is a HashSet, duplicates are ignored and enumeration order is not
            /// defined. Value reads LastValue, not the enumeration order.
            /// </summary>
            private readonly HashSet<T> internalCollection;
            private readonly SelectionBase<T> parent;

            /// <summary>
            /// The item most recently added. It becomes default(T) after Clear, and after Remove it
            /// is whatever item the set enumerates last.
            /// </summary>
            public T LastValue { get; private set; }

            public SelectionCollection(SelectionBase<T> parent)
            {
                internalCollection = new HashSet<T>();
                this.parent = parent;
            }

            /// <summary>
            /// Runs in its own disabled scope, so the NotifySelectionChanged call below only marks
            /// the selection dirty, and publishing happens when that scope closes. In single mode a
            /// non-empty set is cleared first, and this counts as a change even when the new item
            /// is null or already present. With {A}: Add(B) gives RemovedItems [A], AddedItems [B]
            /// and LastValue B; Add(A) puts A in both lists; Add(null) empties the set and sets
            /// LastValue to null.
            /// </summary>
            public void Add(T item)
            {
                using (parent.DisableNotification())
                {
                    bool added = false;
                    if (!parent.AllowMultipleSelection && internalCollection.Count > 0)
                    {
                        ClearInternal();
                        added = true;
                    }
                    // Null is never stored. HashSet.Add returns false for an item already present,
                    // so in multiple mode such an item changes nothing and raises nothing.
                    if (item != null && internalCollection.Add(item))
                    {
                        AddedItems.Add(item);
                        added = true;
                    }

                    if (added)
                    {
                        LastValue = item;
                        parent.NotifySelectionChanged();
                    }
                }
            }

            /// <summary>
            /// With an empty set nothing is recorded or notified. The scope opened here is the same
            /// one DisableNotification opens.
            /// </summary>
            public void Clear()
            {
                using (parent.notifySelectionChanged.BeginValueScope(false))
                {
                    if (internalCollection.Count > 0)
                    {
                        LastValue = default(T);
                        ClearInternal();
                        parent.NotifySelectionChanged();
                    }
                }
            }

            /// <summary>
            /// Both lists are replaced by the scope-begin handler and shared with
            /// currentChangeArgs, so items recorded here show up in the preview event arguments.
            /// </summary>
            public IList<T> RemovedItems { get; internal set; }
            public IList<T> AddedItems { get; internal set; }

            // Assume we are within a non closed scope
            private void ClearInternal()
            {
                this.internalCollection.ForEach(RemovedItems.Add);
                internalCollection.Clear();
            }

            public bool Contains(T item)
            {
                return internalCollection.Contains(item);
            }

            public void CopyTo(T[] array, int arrayIndex)
            {
                internalCollection.CopyTo(array, arrayIndex);
            }

            public int Count
            {
                get { return internalCollection.Count; }
            }

            public bool IsReadOnly
            {
                get { return false; }
            }

            /// <summary>
            /// A missing item returns false, with no record and no notification. After a removal,
            /// LastValue falls back to whatever the set enumerates last rather than to the
            /// previously added item.
            /// </summary>
            public bool Remove(T item)
            {
                using (parent.DisableNotification())
                {
                    if (internalCollection.Remove(item))
                    {
                        RemovedItems.Add(item);
                        LastValue = internalCollection.LastOrDefault();
                        parent.NotifySelectionChanged();
                        return true;
                    }
                    else return false;
                }
            }

            public IEnumerator<T> GetEnumerator()
            {
                return internalCollection.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return internalCollection.GetEnumerator();
            }

            /// <summary>
            /// Toggles membership: it returns false when the value was present and is removed, and
            /// true after Add. The outer disabled scope covers both steps, so they end in one
            /// notification. In single mode toggling B on {A} yields {B}. AddOrRemove(null) returns
            /// true even though Add never stores null.
            /// </summary>
            internal bool AddOrRemove(T value)
            {
                using (parent.DisableNotification())
                {
                    if (Remove(value)) return false;
                   
                    Add(value);
                    return true;
                }
            }
        }


        /// <summary>
        /// False unless a derived class sets it. In single mode Add replaces the current item, and
        /// the Value setter uses Add instead of Reset.
        /// </summary>
        protected bool AllowMultipleSelection { get; set; }

        /// <summary>
        /// The begin and end handlers are attached here, before any mutation can happen, because
        /// Add, Remove and Clear depend on the lists those handlers create and on the publish they
        /// trigger.
        /// </summary>
        public SelectionBase()
        {
            internalValues = new SelectionCollection(this);
            Values = internalValues;
            notifySelectionChanged = new ScopedValue<bool>(true);
            notifySelectionChanged.OnScopeEnd += notifySelectionChanged_ValueScopeEnded;
            notifySelectionChanged.OnScopeBegin += notifySelectionChanged_ValueScopeBegin;




        }

        public bool HasSelection
        {
            get
            {
                return internalValues.Count != 0;
            }
        }



        #region Event publishers
        public bool IsMultipleSelection
        {
            get
            {
                // True only when more than one item is currently selected, whatever
                // AllowMultipleSelection says.
                return internalValues.Count > 1;
            }
        }
        /// <summary>
        /// When called while notifications are off, it only sets isDirty. When called with
        /// notifications on, which the shown code does only from the scope-end handler, it
        /// publishes the preview event and then the change event.
        /// </summary>
        private void NotifySelectionChanged()
        {
            if (!notifySelectionChanged.Value)
            {
                isDirty = true;
                return;
            }
            isDirty = false; // reset isDirty for future changes.
            bool newDirtyness;
            var previewArgs = currentChangeArgs;
            // Notifications stay off while preview subscribers run. Any edit they make, including
            // the cancel replay, therefore only sets isDirty instead of re-entering this method.
            using (DisableNotification())
            {
                OnSelectionChanging(previewArgs);
                if (previewArgs.Cancel)
                {
                    // Cancelling replays OldSelection through the normal add path; the restore is
                    // not a new change, so the dirty mark it leaves is cleared.
                    Values.Clear();
                    // Restores the snapshot taken when the scope began. NewSelection is the live
                    // collection, so after this it shows the old items again.
                    previewArgs.OldSelection.ForEach(internalValues.Add);
                    isDirty = false;
                }
                newDirtyness = isDirty;
            }
            // If the dirty state has changed, it means we still have changes to notify.
            // let the next scope end notification handle it.
            if (!newDirtyness)
            {
                OnSelectionChanged();
                InternalPublish(this);
            }

        }

        /// <summary>
        /// Set by derived constructors from the event aggregator. When it is null,
        /// OnSelectionChanging does nothing and Cancel stays false.
        /// </summary>
        protected SelectionChangingEvent<T>
                    SelectionChangingEvent { get; set; }

        protected virtual void OnSelectionChanging(SelectionChangingEventArgs<T> args)
        {
            if (SelectionChangingEvent != null)
                SelectionChangingEvent.Publish(args);
        }
        /// <summary>
        /// Hook for derived classes, called just before InternalPublish. Like the publish, it is
        /// skipped when preview subscribers left the selection dirty.
        /// </summary>
        protected virtual void OnSelectionChanged()
        {
        }
        #endregion
        #region Single/Multiple event notifiers support


        /// <summary>
        /// Only when args.Value is true does it start a new record. OldSelection is an array copy,
        /// while NewSelection refers to Values itself and so reads the state at publish time.
        /// Replacing RemovedItems and AddedItems here discards whatever the previous batch
        /// recorded.
        /// </summary>
        void notifySelectionChanged_ValueScopeBegin(object sender, ScopeChangedEventArgs<bool> args)
        {
            if (args.Value)
            {
                currentChangeArgs = new SelectionChangingEventArgs<T>()
                {
                    Cancel = false,
                    Selection = this,
                    RemovedItems = internalValues.RemovedItems = new List<T>(),
                    AddedItems = (internalValues.AddedItems = new List<T>()),
                    OldSelection = Values.ToArray(),
                    NewSelection = Values
                    
                };
            }

        }
        /// <summary>
        /// Publishes only when args.Value is false, args.Scope.Value is true and a change was
        /// marked dirty. Ending a scope in which nothing changed raises no event.
        /// </summary>
        void notifySelectionChanged_ValueScopeEnded(object sender, ScopeChangedEventArgs<bool> args)
        {
            if (!args.Value && args.Scope.Value)
            {
                if (isDirty)
                {
                    NotifySelectionChanged();
                }
            }
        }

        /// <summary>
        /// Disposing the result turns notifications back on, and changes made in between are
        /// published together when the scope ends.
        /// </summary>
        public IDisposable DisableNotification()
        {
            return notifySelectionChanged.BeginValueScope(false);
        }
        #endregion
        /// <summary>
        /// The same object as Values, kept with its concrete type so that LastValue, Reset and
        /// AddOrRemove are reachable.
        /// </summary>
        private readonly SelectionCollection internalValues;
        public T Value
        {
            get
            {
                return internalValues.LastValue;
            }
            set
            {
                // In multiple mode the setter delegates to Reset, while in single mode Add already
                // replaces the current item. The wrapping scope makes the assignment publish once
                // when it closes.
                using (DisableNotification())
                {
                    if (AllowMultipleSelection)
                        internalValues.Reset(value);
                    else
                        internalValues.Add(value);
                }
            }
        }
        public void Add(T value)
        {
            internalValues.Add(value);
        }

        public bool AddOrRemove(T value)
        {
            return internalValues.AddOrRemove(value);
        }

        public void Reset(T value)
        {
            internalValues.Reset(value);
        }

        /// <summary>
        /// Exposes internalValues as ICollection&lt;T&gt;, so adding or removing through it takes
        /// the same notifying paths.
        /// </summary>
        public ICollection<T> Values { get; private set; }
        /// <summary>
        /// The selection this one mirrors and the token for its subscription. They are kept so
        /// SyncSelection can unsubscribe when the source changes.
        /// </summary>
        ISelection previousSelection;
        SubscriptionToken subscriptionToken;
        /// <summary>
        /// Created lazily as a DefaultDispatcher the first time a UI-thread subscription needs it.
        /// </summary>
        private IDispatcherFacade UIDispatcher
        {
            get
            {
                if (uiDispatcher == null)
                {
                    uiDispatcher = new DefaultDispatcher();
                }
                return uiDispatcher;
            }
        }
        /// <summary>
        /// The shorter overloads default to the UI thread and a weak subscriber reference, with
        /// keepSubscriberReferenceAlive false.
        /// </summary>
        public virtual SubscriptionToken Subscribe(Action<SelectionBase<T>> action)
        {
            return Subscribe(action, ThreadOption.UIThread);
        }
        public virtual SubscriptionToken Subscribe(Action<SelectionBase<T>> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false);
        }
        public virtual SubscriptionToken Subscribe(Action<SelectionBase<T>> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            var reference = new DelegateReference(action, keepSubscriberReferenceAlive);
            return Subscribe(reference, threadOption, keepSubscriberReferenceAlive);
        }
        public virtual SubscriptionToken Subscribe(IDelegateReference actionReference, ThreadOption threadOption)
        {
            return Subscribe(actionReference, threadOption, false);
        }

        /// <summary>
        /// Subscribes a delegate to an event that will be published on the thread specified.
        /// </summary>
        /// <param name="actionReference">Reference to action delegate that will execute the registration</param>
        /// <param name="threadOption">The thread in which the delegate should be executed.</param>
        /// <param name="keepSubscriberReferenceAlive">Since the internal event aggregator handles 
        /// weak references in order to avoid issues of memory management, this parameter allows
        /// you to ask for executing the actions in a strong reference. Use this value carefully to 
        /// avoid memory leaks.</param>
        /// <returns>A <see cref="SubscriptionToken"/> used to unsubscribe from the event.</returns>
        public virtual SubscriptionToken Subscribe(IDelegateReference actionReference, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            // Lets every publish through. It is held strongly because nothing else references this
            // lambda.
            var alwaysTrueFilter = new DelegateReference(new Predicate<SelectionBase<T>>(_ => true), true);
            EventSubscription<SelectionBase<T>> subscription;

            switch (threadOption)
            {
                case ThreadOption.PublisherThread:
                    subscription = new EventSubscription<SelectionBase<T>>(actionReference, alwaysTrueFilter);
                    break;
                case ThreadOption.BackgroundThread:
                    subscription = new BackgroundEventSubscription<SelectionBase<T>>(actionReference, alwaysTrueFilter);
                    break;
                case ThreadOption.UIThread:
                    subscription = new DispatcherEventSubscription<SelectionBase<T>>(actionReference, alwaysTrueFilter, this.UIDispatcher);
                    break;
                // Any other ThreadOption value is handled like PublisherThread.
                default:
                    subscription = new EventSubscription<SelectionBase<T>>(actionReference, alwaysTrueFilter);
                    break;
            }

            return base.InternalSubscribe(subscription);
        }
        #region sync Selections
        /// <summary>
        /// Passing the current source again only recopies its values. A new source first
        /// unsubscribes the old one, then subscribes on the UI thread and copies the new values at
        /// once. Passing null detaches without clearing this selection.
        /// </summary>
        public void SyncSelection(ISelection syncedSelection)
        {
            if (this.previousSelection == syncedSelection)
            {
                SyncedSelectionChanged(syncedSelection);
                return;
            }
            if (this.subscriptionToken != null)
            {
                previousSelection.Unsubscribe(subscriptionToken);
                this.subscriptionToken = null;
            }
            if (syncedSelection != null)
            {
                subscriptionToken = syncedSelection.Subscribe(SyncedSelectionChanged, ThreadOption.UIThread, false);
                previousSelection = syncedSelection;
                SyncedSelectionChanged(syncedSelection);
            }
            else
            {
                subscriptionToken = null;
                previousSelection = null;
            }
        }
        /// <summary>
        /// Copies s inside one disabled scope, so the clear and all the adds publish a single
        /// change. Values of s are cast to T, so an item of another type throws
        /// InvalidCastException. In single mode each Add replaces the previous item, so only the
        /// last copied value stays.
        /// </summary>
        private void SyncedSelectionChanged(ISelection s)
        {
            if (s == null)
                return;
            using (DisableNotification())
            {
                internalValues.Clear();
                foreach (T value in s.Values)
                {
                    Values.Add(value);
                }
            }
        }
        #endregion

        #region ISelection
        /// <summary>
        /// Publishes the change event without a preview event and whether or not anything changed.
        /// </summary>
        public void ForcePublish()
        {
            InternalPublish(this);
        }

        object ISelection.Value
        {
            get
            {
                return Value;
            }
            set
            {
                // The cast throws InvalidCastException when value is not a T.
                Value = (T)value;
            }
        }

        ICollection<object> ISelection.Values
        {
            get
            {
                // Created on first access and reused; writes through it go straight to
                // internalValues.
                return objectValues ?? (objectValues = new SelectionAdapterCollection<T, object>(internalValues));
            }
        }

        SubscriptionToken ISelection.Subscribe(Action<ISelection> act, ThreadOption threadOpt, bool keepSubscriberReferenceAlive)
        {
            var proxy = new HandlerProxy(new DelegateReference(act, keepSubscriberReferenceAlive));
            // The proxy adapts this typed event to an untyped listener; keepSubscriberReferenceAlive
            // decides how both the proxy and the listener are held.
            return Subscribe(new Action<SelectionBase<T>>(proxy.HandlerWithConversion<SelectionBase<T>, ISelection>), threadOpt, keepSubscriberReferenceAlive);
        }

        void ISelection.Unsubscribe(SubscriptionToken token)
        {
            Unsubscribe(token);
        }

        Type ISelection.SelectionType
        {
            get
            {
                return typeof(T);
            }
        }

        /// <summary>
        /// Same adaptation as the untyped overload, except that the listener receives an
        /// ISelection&lt;T&gt;.
        /// </summary>
        SubscriptionToken ISelection<T>.Subscribe(Action<ISelection<T>> act, ThreadOption threadOpt, bool keepSubscriberReferenceAlive)
        {
            var proxy = new HandlerProxy(new DelegateReference(act, keepSubscriberReferenceAlive));
            return Subscribe(new Action<SelectionBase<T>>(proxy.HandlerWithConversion<SelectionBase<T>, ISelection<T>>), threadOpt, keepSubscriberReferenceAlive);
        }
        #endregion

        #region Static ctor
        /// <summary>
        /// Builds the expression s =&gt; s.Value from the getter of the public Value property. It
        /// then passes that expression to ReflectionUtils.GetPropertyChangedEventArgs to produce
        /// ValueProperty. The explicit ISelection.Value getter is private, so the lookup by name
        /// can only find the public getter.
        /// </summary>
        static SelectionBase()
        {
            var parameter = Expression.Parameter(typeof(SelectionBase<T>), "s");
            ValueProperty = ReflectionUtils.GetPropertyChangedEventArgs<SelectionBase<T>, T>(
                Expression.Lambda<Func<SelectionBase<T>, T>>(
                Expression.Property(parameter, typeof(SelectionBase<T>).GetMethod("get_Value", new Type[] { })), parameter)
                );
        }
        #endregion
    }
}
