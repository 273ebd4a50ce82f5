/*
 * Keeps a tree of view-model items indexed as they are built and torn down, and uses those indexes
 * to select, search, navigate and invalidate items. Items enter ViewModelItemLookup (by value),
 * DependencyLookup (weak references by dependency) and CustomDpenedencies only through
 * OnViewModelItemCreated, and leave through OnViewModelItemReleased, so every lookup sees only
 * items already built. When the value setters find no built item for a value, they walk
 * AllChildren, expand the item's ancestors and look the value up again. InvalidateByValue and
 * CancelChildrenUpdate share invalidatedObjects while IsInSingleInvalidationScope is true, so an
 * object is handled once per scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Threading;
using Obrivan.Core.Utils;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Obrivan.Core
{
    /// <summary>
    /// T is the type of the values that items wrap. Selection, Children and the command plumbing
    /// come from ListViewModel; this class adds the hierarchy on top.
    /// </summary>
    public abstract class TreeViewModel<T> : ListViewModel<T>, ITreeViewModel<T>, ISingleUpdateChildViewModel where T : class
    {
        /// <summary>
        /// oldFilter and searchEtor keep the search position between ExecuteSearch calls, so
        /// repeating the same text steps to the next match.
        /// </summary>
        private string oldFilter;
        private IEnumerator<ViewModelItem> searchEtor;
        /// <summary>
        /// The command fields stay null until their property is first read, then hold that single
        /// instance.
        /// </summary>
        private DelegateCommand<object> selectChildren;
        private DelegateCommand<object> selectNext;
        private DelegateCommand<object> selectPrev;
        private DelegateCommand<object> selectAndExpand;
        private DelegateCommand<object> selectAndCollapse;

        IEnumerable<object> globalDependsOn;
        /// <summary>
        /// Values whose change affects the whole tree: InvalidateByValue then invalidates all
        /// children, and DeepInvalidate resets them.
        /// </summary>
        public IEnumerable<object> GlobalDependsOn
        {
            get { return this.globalDependsOn; }
            set { this.globalDependsOn = value; }
        }

        protected TreeViewModel()
        {
            ViewModelItemLookup = new Dictionary<object, List<TreeViewModelItem>>();
            DependencyLookup = new WeakReferenceDictionary<object, List<WeakReference>>();
            CustomDpenedencies = new HashSet<TreeViewModelItem>();
            StatePersister = new ViewModelStatePersister<T>(this);
            // Clears the de-duplication set only when the ending scope carried true and the scoped
            // value now reads false, so the set is emptied when the outer scope closes rather than
            // when a nested one does.
            IsInSingleInvalidationScope.OnScopeEnd += (s, e) =>
            {
                if (!e.Scope.Value && e.Value)
                    this.invalidatedObjects.Clear();
            };
        }

        /// <summary>
        /// While true, InvalidateByValue and CancelChildrenUpdate record each object in
        /// invalidatedObjects and refuse repeats.
        /// </summary>
        protected readonly ScopedValue<bool> IsInSingleInvalidationScope = new ScopedValue<bool>();
        HashSet<object> invalidatedObjects = new HashSet<object>();

        /// <summary>
        /// Expands every ancestor of each selected tree item so the selection is visible; the
        /// selected item itself keeps its own expansion state.
        /// </summary>
        protected override void OnSelectedItemChanged()
        {
            base.OnSelectedItemChanged();

            foreach (var vmi in SelectedItems.OfType<TreeViewModelItem>())
            {
                var parent = vmi;
                while (true)
                {
                    parent = parent.Parent;
                    if (parent == null)
                        break;
                    parent.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Flattens the new items together with any already-built descendants and registers every
        /// tree item among them in the lookups. Subtrees built before registration are therefore
        /// indexed too. One value may appear at several places in the tree, so each value maps to a
        /// list of items.
        /// </summary>
        protected override void OnViewModelItemCreated(IEnumerable<ViewModelItem> items)
        {
            // The selector yields null for items whose children are not yet created, so only
            // subtrees that already exist are walked.
            var removed = items.Descendants<ViewModelItem, TreeViewModelItem>(tvi => tvi.AreChildrenCreated ? tvi.Items : null);
            base.OnViewModelItemCreated(removed);

            foreach (TreeViewModelItem tvi in removed.OfType<TreeViewModelItem>())
            {
                // A method group is subscribed here so OnViewModelItemReleased can unsubscribe the
                // same handler.
                tvi.ChildrenUpdated += this.ItemChildrenCreated;
                tvi.AreChildrenValid = this.CanRetrieveChildren;

                List<TreeViewModelItem> list;
                if (!this.ViewModelItemLookup.TryGetValue(tvi.Value, out list))
                {
                    list = new List<TreeViewModelItem>();
                    this.ViewModelItemLookup.Add(tvi.Value, list);
                }
                list.Add(tvi);

                // Items with a CustomDependency predicate are kept apart, because they cannot be
                // keyed and must be tested against each dependency.
                if (tvi.CustomDependency != null)
                {
                    this.CustomDpenedencies.Add(tvi);
                }

                if (tvi.DependsOn != null)
                {
                    foreach (var dependency in tvi.DependsOn)
                    {
                        // A null entry is skipped, because a null key would make the dictionary
                        // throw.
                        if (dependency == null)
                            continue;

                        List<WeakReference> dep;
                        if (!this.DependencyLookup.TryGetValue(dependency, out dep))
                        {
                            this.DependencyLookup.Add(dependency, dep = new List<WeakReference>());
                        }

                        // A weak reference keeps the dependency index from holding the item alive;
                        // GetViewModelItemByDependency drops dead targets.
                        dep.Add(new WeakReference(tvi));
                    }
                }
            }
        }

        /// <summary>
        /// Yields only registered items; a value-list holds more than one item when the value
        /// appears in several places.
        /// </summary>
        protected IEnumerable<ViewModelItem> AllCreatedViewModelItems
        {
            get { return ViewModelItemLookup.Values.SelectMany(a => a); }
        }

        /// <summary>
        /// Resolves the property name once and raises the change on every registered item of type
        /// TValue; items whose children were never built are not reached.
        /// </summary>
        protected override void InvalidateForAll<TValue, TResult>(Expression<Func<TValue, TResult>> propNameExpression)
        {
            var args = new PropertyChangedEventArgs(ReflectionUtils.GetPropertyName(propNameExpression));

            foreach (var pair in ViewModelItemLookup.Values)
            {
                foreach (var vmi in pair.OfType<TValue>())
                {
                    vmi.RaisePropertyChanged(args);
                }
            }
        }

        /// <summary>
        /// Yields tree items in display order for range selection. Given two sibling items, it
        /// starts with their parent (when there is one), then the siblings from whichever of the
        /// two comes first up to the other, then the other. Example: siblings A,B,C,D with
        /// firstItem C and secondItem A: meeting A sets realLastItem to C, TakeWhile yields A,B,
        /// and the lazy tail appends C, giving parent,A,B,C. Without arguments it starts from the
        /// root children. Each start item is then followed by its visible descendants.
        /// </summary>
        private IEnumerable<TreeViewModelItem> GetItemsBetween(TreeViewModelItem firstItem = null, TreeViewModelItem secondItem = null)
        {
            IEnumerable<TreeViewModelItem> startItems;

            if (firstItem != null)
            {
                var parent = firstItem.Parent;
                var siblings = parent != null
                                   ? parent.Items.OfType<TreeViewModelItem>()
                                   : this.Children.OfType<TreeViewModelItem>();

                TreeViewModelItem realLastItem = null;
                // realLastItem is assigned inside SkipWhile, so the tail reads it through a
                // delegate and only after the sequence ahead of it has been enumerated.
                startItems = (parent == null ? Enumerable.Empty<TreeViewModelItem>() : new[] { parent })
                    .Concat(siblings.SkipWhile(o =>
                        {
                            if (o == firstItem)
                            {
                                realLastItem = secondItem;
                                return false;
                            }
                            if (o == secondItem)
                            {
                                realLastItem = firstItem;
                                return false;
                            }
                            return true;
                        })
                        .TakeWhile(o => o != realLastItem))
                    .Concat(EnumerableExt.ToEnumerable<TreeViewModelItem>(() => realLastItem));
            }
            else
            {
                startItems = this.Children.OfType<TreeViewModelItem>();
            }

            // Despite its name this is a stack of enumerators: a level's enumerator stays on it
            // while a subtree is walked, and after the subtree ends the walk resumes with the next
            // sibling. Each item is yielded right after its children are pushed, so a parent comes
            // before its descendants.
            var queue = new Stack<IEnumerator<TreeViewModelItem>>();

            queue.Push(startItems.GetEnumerator());

            while (queue.Any())
            {
                var siblings = queue.Peek();
                if (siblings.MoveNext())
                {
                    var current = siblings.Current;

                    if (current.IsExpanded || (current.AreChildrenCreated && !current.Items.Any()))
                    {
                        queue.Push(current.Items.OfType<TreeViewModelItem>().GetEnumerator());
                    }

                    yield return siblings.Current;
                }
                else
                {
                    queue.Pop();
                }
            }
        }

        /// <summary>
        /// Extends the selection from the anchor, the first selected item, to the clicked item. It
        /// returns false without touching the selection when the item is not a tree item or nothing
        /// is selected.
        /// </summary>
        protected override bool RangeMultiSelect(ViewModelItem addedViewModelItem)
        {
            TreeViewModelItem tvi;

            if ((tvi = addedViewModelItem as TreeViewModelItem) == null || !SelectedItems.Any())
                return false;

            var anchorItem = (TreeViewModelItem)SelectedItems.First();

            // Get all ancestors of the two items
            var anchorAncestors = anchorItem.ToEnumerable().Concat(anchorItem.Ancestors);
            var currentAncestors = tvi.ToEnumerable().Concat(tvi.Ancestors);

            // Find the difference between the ancestors, where the ancestor above is in common, then select all items between
            var difference = anchorAncestors.Join(currentAncestors, anchorAnc => anchorAnc.Parent ?? anchorAnc, cAnc => cAnc.Parent ?? cAnc, (anchorAnc, cAnc) => new { CurrentAncestor = cAnc, AnchorAncestor = anchorAnc })
                    .FirstOrDefault();

            // SkipWhile stops at whichever of anchor or clicked item comes first and remembers the
            // other as the end. TakeWhile stops before that end, and Skip(1) drops the start,
            // because both endpoints are added explicitly below.
            TreeViewModelItem realLastItem = null;
            var itemsToSelect = (difference == null
                                     // No common parent, select all root items between and in front of anchor
                                     ? this.GetItemsBetween(null, null)
                                     // Parent is common between anchor and clicked item, select all sub items between those two items
                                     : this.GetItemsBetween(difference.CurrentAncestor, difference.AnchorAncestor))
                .SkipWhile(o =>
                    {
                        realLastItem = o == anchorItem ? tvi :
                                       o == tvi ? anchorItem :
                                       null;
                        return realLastItem == null;
                    })
                .TakeWhile(o => o != realLastItem)
                .Skip(1);

            // The anchor is added first so it stays at the front of the internal selection for the
            // next range selection.
            SelectedItemsInternal.Clear();
            SelectedItemsInternal.Add(anchorItem);
            foreach (var viewModelItem in itemsToSelect)
            {
                SelectedItemsInternal.Add(viewModelItem);
            }
            SelectedItemsInternal.Add(tvi);

            return true;
        }

        /// <summary>
        /// Undoes OnViewModelItemCreated for the released items and the built subtrees beneath
        /// them. Lists that become empty are removed, so later lookups for the value or dependency
        /// find nothing. An item whose value is missing from ViewModelItemLookup is skipped
        /// entirely, including its dependency cleanup.
        /// </summary>
        protected override void OnViewModelItemReleased(IEnumerable<ViewModelItem> items)
        {
            var removed = items.Descendants<ViewModelItem, TreeViewModelItem>(tvi => tvi.AreChildrenCreated ? tvi.Items : null);
            base.OnViewModelItemReleased(removed);

            foreach (var item in removed.OfType<TreeViewModelItem>())
            {
                item.ChildrenUpdated -= this.ItemChildrenCreated;

                List<TreeViewModelItem> items2;
                if (!this.ViewModelItemLookup.TryGetValue(item.Value, out items2))
                {
                    continue;
                }

                items2.Remove(item);

                if (items2.Count == 0)
                {
                    this.ViewModelItemLookup.Remove(item.Value);
                }

                if (item.CustomDependency != null)
                {
                    this.CustomDpenedencies.Remove(item);
                }

                if (item.DependsOn != null)
                {
                    foreach (var dependency in item.DependsOn)
                    {
                        if (dependency == null)
                            continue;

                        List<WeakReference> dep;
                        if (!this.DependencyLookup.TryGetValue(dependency, out dep))
                            continue;

                        // Compares targets by reference, so only references to this exact item are
                        // removed; references to other items under the same dependency stay.
                        dep.RemoveAll(a => a.Target == item);
                        if (dep.Count == 0)
                        {
                            this.DependencyLookup.Remove(dependency);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards child updates from every registered item to ChildrenCreated.
        /// </summary>
        private void ItemChildrenCreated(object sender, ChildrenUpdatedEventArgs e)
        {
            this.ChildrenCreated(sender, e);
        }

        #region ViewModelItemLookup
        /// <summary>
        /// Maps each wrapped value to every built item showing it.
        /// </summary>
        Dictionary<object, List<TreeViewModelItem>> ViewModelItemLookup;

        /// <summary>
        /// A null value returns empty at once, because Dictionary rejects null keys; unbuilt items
        /// are never found here.
        /// </summary>
        public override IEnumerable<ViewModelItem> GetViewModelItemsByValue(object value)
        {
            List<TreeViewModelItem> vmis;
            return value == null || !ViewModelItemLookup.TryGetValue(value, out vmis)
                ? Enumerable.Empty<ViewModelItem>()
                : vmis;
        }
        #endregion ViewModelItemLookup
        #region DependencyLookup
        /// <summary>
        /// Items with a CustomDependency predicate are tested by calling the predicate with the
        /// dependency.
        /// </summary>
        WeakReferenceDictionary<object, List<WeakReference>> DependencyLookup;
        HashSet<TreeViewModelItem> CustomDpenedencies;

        /// <summary>
        /// Joins weakly referenced items that are still alive and attached to the view model with
        /// custom-predicate items. The predicate filter is lazy and runs only when the result is
        /// enumerated.
        /// </summary>
        protected IEnumerable<ViewModelItem> GetViewModelItemByDependency(object dependency)
        {
            var customDepenencies = this.CustomDpenedencies.Where(tvi => tvi.CustomDependency(dependency));

            List<WeakReference> weakReferences;
            return dependency == null || !DependencyLookup.TryGetValue(dependency, out weakReferences)
                ? customDepenencies
                : weakReferences.Select(a => a.Target as ViewModelItem).Where(a => a != null && a.IsAttachedToViewModel)
                    .Concat(customDepenencies);
        }
        #endregion DependencyLookup
        #region Commands
        #region SearchCommand
        /// <summary>
        /// Steps through matches of filterText in AllChildren order. A new enumerator is built on
        /// the first call, when the text changes, or when the old one is exhausted, so the search
        /// wraps. Example: with matches A and B, successive calls select A, B, then A again.
        /// </summary>
        public override void ExecuteSearch(string filterText)
        {
            if (searchEtor == null || !searchEtor.MoveNext() || oldFilter != filterText)
            {
                searchEtor = AllChildren.Where(vmi => vmi.Value is T).Where(vmi => ItemFilter((T)vmi.Value, filterText)).GetEnumerator();

                oldFilter = filterText;

                searchEtor.MoveNext();
            }

            // Guards against an empty match set before selecting.
            if (searchEtor.Current != null)
            {
                SelectedItem = searchEtor.Current;
                // Expands the match's ancestors so the selected match is visible.
                foreach (var item in ((TreeViewModelItem)searchEtor.Current).Ancestors)
                {
                    item.IsExpanded = true;
                }
            }
        }
        #endregion SearchCommand

        /// <summary>
        /// Finds the first item whose value is the same reference, expands it and every ancestor,
        /// then selects the value.
        /// </summary>
        public void SelectAndExpandTo(T selectedValue)
        {
            var tvItem = AllChildren.FirstOrDefault(vmi => vmi.Value == selectedValue) as TreeViewModelItem;

            while (tvItem != null)
            {
                tvItem.IsExpanded = true;
                tvItem = tvItem.Parent;
            }
            SelectedValue = selectedValue;
        }

        /// <summary>
        /// Selecting a value selects every built item that shows it.
        /// </summary>
        public override T SelectedValue
        {
            get
            {
                return base.SelectedValue;
            }
            set
            {
                using (this.UpdatingSelection.BeginValueScope(true))
                {
                    // Check if current item is correct, then nothing needs to happen
                    if (SelectedValue != value || SelectedItems.Count > 1 && this.SelectedValues.Count() > 1)
                    {
                        var toSelect = GetViewModelItemsByValue(value);
                        if (!toSelect.Any())
                        {
                            // see if item can be created by expanding
                            TreeViewModelItem vmi = AllChildren.FirstOrDefault(v => v.Value == value) as TreeViewModelItem;
                            while (vmi != null)
                            {
                                vmi.IsExpanded = true;
                                vmi = vmi.Parent;
                            }

                            // The second lookup picks up items registered while the expansion
                            // above ran; if it still finds none, the selection is cleared.
                            toSelect = GetViewModelItemsByValue(value);
                        }

                        SelectedItemsInternal.Reset(toSelect);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SelectedValue, Take(1) selects only one item per value even when the value
        /// appears in several places.
        /// </summary>
        public override IEnumerable<T> SelectedValues
        {
            get
            {
                return base.SelectedValues;
            }
            set
            {
                using (this.UpdatingSelection.BeginValueScope(true))
                {
                    SelectedItemsInternal.Reset(value.SelectMany(v =>
                        {
                            var toSelect = GetViewModelItemsByValue(v);
                            if (!toSelect.Any())
                            {
                                // see if item can be created by expanding
                                TreeViewModelItem vmi = AllChildren.FirstOrDefault(vmi2 => vmi2.Value == v) as TreeViewModelItem;
                                while (vmi != null)
                                {
                                    vmi.IsExpanded = true;
                                    vmi = vmi.Parent;
                                }

                                toSelect = GetViewModelItemsByValue(v);
                            }

                            return toSelect.Take(1);
                        }));
                }
            }
        }
        #endregion Commands

        #region ViewModelItems
        /// <summary>
        /// Walks every tree item, expanded or not. A node's direct children are all yielded before
        /// any grandchildren. Example: roots A,B, where A has a1,a2, a1 has x, and B has b1, yields
        /// A,B,a1,a2,x,b1.
        /// </summary>
        public IEnumerable<ViewModelItem> AllChildren
        {
            get
            {
                var stack = new Stack<Func<IEnumerator<ViewModelItem>>>();

                stack.Push(() => Children.GetEnumerator());

                while (stack.Count > 0)
                {
                    var tmpEtor = stack.Pop();
                    // Factories defer reading Items until a group is popped.
                    var etor = tmpEtor();

                    var stacked = new List<Func<IEnumerator<ViewModelItem>>>();
                    while (etor.MoveNext())
                    {
                        yield return etor.Current;

                        // item is declared inside the loop, so each lambda captures its own item
                        // rather than the last one.
                        var item = etor.Current as TreeViewModelItem;
                        if (item != null)
                        {
                            stacked.Add(() => item.Items.GetEnumerator());
                        }
                    }

                    // The stack pops last-in first, so the groups are reversed to be visited in
                    // sibling order.
                    stacked.Reverse();

                    foreach (var stackee in stacked)
                        stack.Push(stackee);
                }
                yield break;
            }
        }
        #endregion ViewModelItems

        #region Invalidation
        /// <summary>
        /// A global dependency resets all children and returns at once. Otherwise it fully
        /// invalidates each item matching by value or dependency, and their subtrees. It returns
        /// whether any item matched.
        /// </summary>
        protected virtual bool DeepInvalidate(object value)
        {
            if (GlobalDependsOn != null && GlobalDependsOn.Contains(value))
            {
                ResetChildren();
                return true;
            }

            // Union removes items found both ways; ToList takes a snapshot, because invalidating
            // may change the lookups during the loop.
            var objects = GetViewModelItemsByValue(value).Union(GetViewModelItemByDependency(value)).ToList();

            var retBool = false;
            foreach (var viewModel in objects)
            {
                retBool = true;

                viewModel.InvalidateAll();

                var tvi = viewModel as TreeViewModelItem;
                if (tvi != null)
                {
                    tvi.DeepInvalidateChildren();
                }
            }
            return retBool;
        }

        /// <summary>
        /// Like DeepInvalidate, but a global dependency only invalidates children and then matching
        /// continues, and children are invalidated rather than deep-invalidated. Returns false for
        /// a repeat within a single-invalidation scope, otherwise whether any item matched.
        /// </summary>
        public virtual bool InvalidateByValue(object value)
        {
            // If inside an invalidation scope prevent invalidations of the same object
            if (IsInSingleInvalidationScope.Value && !invalidatedObjects.Add(value))
                return false;

            if (GlobalDependsOn != null && GlobalDependsOn.Contains(value))
            {
                InvalidateChildren();
            }

            var objects = GetViewModelItemsByValue(value).Union(GetViewModelItemByDependency(value)).ToList();

            var retBool = false;
            foreach (var viewModel in objects)
            {
                // A selected item changing may alter what the commands allow, so their state is
                // re-evaluated.
                if (SelectedItems.Contains(viewModel))
                    InvalidateCommands();

                retBool = true;

                viewModel.InvalidateAll();

                var tvi = viewModel as TreeViewModelItem;
                if (tvi != null)
                {
                    tvi.InvalidateChildren();
                }
            }
            return retBool;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Expands the target, which is the parameter or the current selection, and selects its
        /// direct children. It is enabled only when no more than one value is selected and the
        /// children exist and are not empty.
        /// </summary>
        public DelegateCommand<object> SelectChildren
        {
            get
            {
                return this.selectChildren ?? (this.selectChildren = new DelegateCommand<object>(o =>
                {
                    TreeViewModelItem tvi = o as TreeViewModelItem ?? this.SelectedItem as TreeViewModelItem;
                    if (tvi != null)
                    {
                        using (this.UpdatingSelection.BeginValueScope(true))
                        {
                            tvi.IsExpanded = true;
                            SelectedItemsInternal.Clear();
                            SelectedItemsInternal.AddRange(tvi.Items);
                        }
                    }
                },
                o =>
                {
                    TreeViewModelItem tvi = o as TreeViewModelItem ?? this.SelectedItem as TreeViewModelItem;
                    return tvi != null && this.SelectedValues.Count() <= 1 && tvi.AreChildrenCreated && tvi.Items.Any();
                }));
            }
        }

        /// <summary>
        /// Moves like Down in a tree view: to the first child when expanded, otherwise to the next
        /// sibling, climbing to ancestors until one has a next sibling. Example: from a2, last
        /// child of expanded A, it climbs to A and selects A's next sibling B. At the last item the
        /// climb reaches null and the selection stays.
        /// </summary>
        public DelegateCommand<object> SelectNext
        {
            get
            {
                return this.selectNext ?? (this.selectNext = new DelegateCommand<object>(o =>
                    {
                        TreeViewModelItem item = o as TreeViewModelItem ?? this.SelectedItem as TreeViewModelItem;
                        if (item != null)
                        {
                            using (this.UpdatingSelection.BeginValueScope(true))
                            {
                                TreeViewModelItem nextSibling = item.IsExpanded
                                                                    ? item.Items.OfType<TreeViewModelItem>().FirstOrDefault()
                                                                    : null;
                                while (nextSibling == null)
                                {
                                    var siblings = TreeViewModelItemHelpers.GetSiblings(item, this).SkipWhile(i => i != item).Skip(1);
                                    nextSibling = siblings.FirstOrDefault();

                                    item = item.Parent;
                                    if (item == null) // root didnt find item
                                        break;
                                }

                                if (nextSibling != null)
                                {
                                    this.SelectedItemsInternal.Clear();
                                    this.SelectedItemsInternal.Add(nextSibling);

                                    // Runs again from the new selection, so unselectable items are
                                    // passed over.
                                    if (!nextSibling.IsSelectable)
                                        SelectNext.Execute(null);
                                }
                            }
                        }
                    },
                    o => true));
            }
        }
        
        /// <summary>
        /// Moves like Up in a tree view. A first child selects its parent; otherwise it takes the
        /// previous sibling and descends to its last visible descendant. Example: siblings A,B with
        /// A expanded over a1,a2 and a2 collapsed: from B it selects a2. The first root has no
        /// predecessor, so the selection stays.
        /// </summary>
        public DelegateCommand<object> SelectPrev
        {
            get
            {
                return this.selectPrev ?? (this.selectPrev = new DelegateCommand<object>(o =>
                    {
                        TreeViewModelItem item = o as TreeViewModelItem ?? this.SelectedItem as TreeViewModelItem;
                        if (item != null)
                        {
                            using (this.UpdatingSelection.BeginValueScope(true))
                            {
                                TreeViewModelItem previousSibling = item.Parent != null && item.Parent.Items.OfType<TreeViewModelItem>().FirstOrDefault().Equals(item) ? item.Parent : null;
                                while (previousSibling == null)
                                {
                                    var siblings = TreeViewModelItemHelpers.GetSiblings(item, this).TakeWhile(i => i != item);
                                    previousSibling = siblings.LastOrDefault();

                                    while (previousSibling != null && previousSibling.IsExpanded &&
                                            previousSibling.Items != null && previousSibling.Items.Count() > 0)
                                    {
                                        previousSibling = previousSibling.Items.LastOrDefault() as TreeViewModelItem;
                                    }

                                    item = item.Parent;
                                    if (item == null) // root didnt find item
                                        break;
                                }

                                if (previousSibling != null)
                                {
                                    this.SelectedItemsInternal.Clear();
                                    this.SelectedItemsInternal.Add(previousSibling);

                                    // Repeats from the new selection so unselectable items are
                                    // passed over.
                                    if (!previousSibling.IsSelectable)
                                        SelectPrev.Execute(null);
                                }
                            }
                        }
                    },
                    o => true));
            }
        }

        /// <summary>
        /// Acts like Right: it expands a collapsed item that has children, or moves to the next
        /// item, the first child, when already expanded. A collapsed item without children is left
        /// as it is.
        /// </summary>
        public DelegateCommand<object> SelectAndExpand
        {
            get
            {
                return this.selectAndExpand ?? (this.selectAndExpand = new DelegateCommand<object>(
                    o =>
                    {
                        TreeViewModelItem tvi = o as TreeViewModelItem ?? this.SelectedItem as TreeViewModelItem;
                        if (tvi != null)
                        {
                            using (this.UpdatingSelection.BeginValueScope(true))
                            {
                                if (!tvi.IsExpanded)
                                {
                                    if (tvi.Items.Any())
                                    {
                                        tvi.IsExpanded = true;
                                    }
                                }
                                else
                                {
                                    SelectNext.Execute(null);
                                }
                            }
                        }
                    },
                    o => true));
            }
        }

        /// <summary>
        /// Acts like Left: it collapses an expanded item that has children, or selects the parent
        /// of a collapsed one. An expanded item with no children is left as it is.
        /// </summary>
        public DelegateCommand<object> SelectAndCollapse
        {
            get
            {
                return this.selectAndCollapse ?? (this.selectAndCollapse = new DelegateCommand<object>(
                    o =>
                    {
                        TreeViewModelItem tvi = o as TreeViewModelItem ?? this.SelectedItem as TreeViewModelItem;
                        if (tvi != null)
                        {
                            using (this.UpdatingSelection.BeginValueScope(true))
                            {
                                if (tvi.IsExpanded)
                                {
                                    if (tvi.Items.Any())
                                    {
                                        tvi.IsExpanded = false;
                                    }
                                }
                                else
                                {
                                    if (tvi.Parent != null)
                                    {
                                        SelectedItemsInternal.Clear();
                                        SelectedItemsInternal.Add(tvi.Parent);
                                    }
                                }
                            }
                        }
                    },
                    o => true));
            }
        }
        #endregion

        /// <summary>
        /// True when a single-invalidation scope is active and this item was already recorded. The
        /// first call records it and returns false. Values and items share one set with
        /// InvalidateByValue.
        /// </summary>
        public bool CancelChildrenUpdate(TreeViewModelItem vmi)
        {
            return this.IsInSingleInvalidationScope.Value && !invalidatedObjects.Add(vmi);
        }

        /// <summary>
        /// Created in the constructor around this instance, and only this class sets it.
        /// </summary>
        public ViewModelStatePersister<T> StatePersister
        {
            get;
            private set;
        }
    }
}
