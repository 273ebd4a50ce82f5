namespace Obrivan.Core
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows;
	using System.Windows.Input;
	using Obrivan.Utils;
	using Microsoft.Practices.Composite.Presentation.Commands;
	using System.Collections.Specialized;
	using Obrivan.Core.DragDropUtil;
	using System.Windows.Controls;
	using System.Collections;
	using Unity;

	/// <summary>
	/// Base for list screens whose children are built lazily by CreateContentItems. The selection
	/// lives in SelectedItemsInternal, and its first entry is SelectedItem.
	/// </summary>
	public abstract class ListViewModel<T> : ObservableObject, IListViewModel<T>
	{
		/// <summary>
		/// Selection captured when the outermost UpdatingSelection scope begins; compared against
		/// the selection when that scope ends to decide whether to notify.
		/// </summary>
		IEnumerable<ViewModelItem> UpdateingSelectionStartSelection;
		string filter;
		string oldFilter;
		IEnumerator<ViewModelItem> searchEtor;
		readonly ViewModelItemLazyCollection children;
		event EventHandler<ViewModelItemEventArgs> viewModelItemsReleased;
		event EventHandler<ViewModelItemEventArgs> viewModelItemsCreated;
		/// <summary>
		/// Occurs when the selected item is changed
		/// </summary>
		event EventHandler<EventArgs> selectedItemChanged;
		ICommand rename;
		ICommand search;
		ICommand delete;
		ICommand takeItem;
		ICommand acceptItem;
		bool allowMultipleSelection;
		ExtObservableCollection<ViewModelItem> selectedItemsInternal;
		ScopedValue<bool> updatingSelection;

		/// <summary>
		/// Creates the items that should appear as children under this view model.
		/// </summary>
		/// <remarks>Called by the default implementation of the <see cref="Children"/> property accessor when the retrieved of the children is required.</remarks>
		protected abstract System.Collections.Generic.IEnumerable<ViewModelItem> CreateContentItems();

		protected ListViewModel()
		{
			// While UpdatingSelection is true, IsSelected changes coming from items are ignored
			// and selection notifications wait for the outermost scope to end.
			UpdatingSelection = new ScopedValue<bool>();
			UpdatingSelection.OnScopeBegin += UpdateingSelection_OnScopeBegin;
			UpdatingSelection.OnScopeEnd += UpdateingSelection_OnScopeEnd;

			SelectedItemsInternal = new ExtObservableCollection<ViewModelItem>();
			SelectedItemsInternal.CollectionChanged += SelectedItems_CollectionChanged;
			Rename = new DelegateCommand<T>(ExecuteRename, CanExecuteRename);
			Delete = new DelegateCommand<T>(ExecuteDelete, CanExecuteDelete);
			Search = new DelegateCommand<string>(ExecuteSearch, CanExecuteSearch);
			TakeItem = new DelegateCommand<DragDropInfo>(ExecuteTakeItem, CanExecuteTakeItem);
			AcceptItem = new DelegateCommand<DragDropInfo>(ExecuteAcceptItem, CanExecuteAcceptItem);
			// When CanRetrieveChildren is false the collection yields no children instead of
			// calling CreateContentItems.
			this.children = new ViewModelItemLazyCollection(() => CanRetrieveChildren() ? this.CreateContentItems() : Enumerable.Empty<ViewModelItem>());
			// Creating children hooks their PropertyChanged, which is how item IsSelected changes
			// reach the selection.
			this.children.ChildrenUpdated += this.ChildrenCreated;
		}

		void UpdateingSelection_OnScopeBegin(object obj, ScopeChangedEventArgs<bool> args)
		{
			// Snapshots only when args.Value is false and the value is now true, so nested scopes
			// keep the outermost snapshot.
			if (!args.Value && UpdatingSelection.Value)
			{
				UpdateingSelectionStartSelection = SelectedItems.ToArray();
			}
		}

		void UpdateingSelection_OnScopeEnd(object obj, ScopeChangedEventArgs<bool> args)
		{
			// SequenceEqual is order-sensitive: going from [A, B] to [B, A] counts as a change and
			// raises.
			if (args.Value && !UpdatingSelection.Value && !UpdateingSelectionStartSelection.SequenceEqual(SelectedItems))
			{
				RaiseSelectionChanged();
				UpdateingSelectionStartSelection = null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance can retrieve its children.
		/// </summary>
		/// <remarks>
		/// Ensures that the property accessor returns <code>true</code> if all preconditions for retrieving children (CreateContentItems()) are in place.
		/// </remarks>
		/// <returns>
		/// 	<c>true</c> if this instance can retrieve children; otherwise, <c>false</c>.
		/// </returns>
		protected virtual bool CanRetrieveChildren()
		{
			return true;
		}

		/// <summary>
		/// Invalidates the specified property in all child items.
		/// </summary>
		/// <typeparam name="TValue">The type of the values.</typeparam>
		/// <typeparam name="TResult">The type of the result.</typeparam>
		/// <param name="propNameExpression">The prop name expression.</param>
		protected virtual void InvalidateForAll<TValue, TResult>(
			System.Linq.Expressions.Expression<Func<TValue, TResult>> propNameExpression)
			where TValue : ViewModelItem
		{
			// One event-args instance is shared by every matching child.
			var e = new PropertyChangedEventArgs(ReflectionUtils.GetPropertyName(propNameExpression));
			foreach (var item in Children.OfType<TValue>())
			{
				item.RaisePropertyChanged(e);
			}
		}

		/// <summary>
		/// Called when a item should be renamed
		/// </summary>
		/// <param name="obj">Item beeing renamed</param>
		public virtual void ExecuteRename(T obj)
		{
		}

		/// <summary>
		/// Checks if the Rename command can be executed for the passed in item.
		/// </summary>
		/// <param name="obj">Item to check Rename execution status for</param>
		/// <returns>True if Rename can be executed; otherwise false</returns>
		public virtual bool CanExecuteRename(T obj)
		{
			return false;
		}

		/// <summary>
		/// Called when a item should be removed
		/// </summary>
		/// <param name="obj">Item beeing removed</param>
		public virtual void ExecuteDelete(T obj)
		{
		}

		/// <summary>
		/// Checks if the Delete command can be executed for the passed in item.
		/// </summary>
		/// <param name="obj">Item to check Delete execution status for</param>
		/// <returns>True if Delete can be executed; otherwise false</returns>
		public virtual bool CanExecuteDelete(T obj)
		{
			return false;
		}

		public virtual void ExecuteTakeItem(DragDropInfo obj)
		{
		}

		public virtual bool CanExecuteTakeItem(DragDropInfo obj)
		{
			return false;
		}

		public virtual void ExecuteAcceptItem(DragDropInfo obj)
		{
		}

		public virtual bool CanExecuteAcceptItem(DragDropInfo obj)
		{
			return false;
		}

		/// <summary>
		/// The default matches every item, so repeated searches step through all children.
		/// </summary>
		public virtual bool ItemFilter(T item, string filterText)
		{
			return true;
		}

		public string Filter
		{
			get
			{
				return this.filter;
			}
			set
			{
				// ExecuteSearch takes its text from the command parameter, not from this property.
				if (this.filter != value)
				{
					this.filter = value;
					RaisePropertyChanged(() => Filter);
				}
			}
		}

		public virtual void ExecuteSearch(string filterText)
		{
			// Repeating the last text continues the existing enumeration, selecting the next match
			// each call. New text restarts from the first child. Every child's Value must be a T,
			// or the cast throws.
			if (this.oldFilter != filterText)
			{
				this.searchEtor = Children
					.Where(vmi => ItemFilter((T)vmi.Value, filterText))
					.GetEnumerator();

				this.oldFilter = filterText;
			}

			if (!this.searchEtor.MoveNext())
			{
				this.searchEtor = Children
					.Where(vmi => ItemFilter((T)vmi.Value, filterText))
					.GetEnumerator();
				if (!this.searchEtor.MoveNext())
				{
					return;
				}
			}
			this.SelectedItem = this.searchEtor.Current;
		}

		public virtual bool CanExecuteSearch(string filterText)
		{
			return true;
		}

		public ICommand Rename
		{
			get { return rename; }
			protected set { rename = value; }
		}

		public ICommand Search
		{
			get { return search; }
			protected set { search = value; }
		}

		public ICommand Delete
		{
			get { return delete; }
			protected set { delete = value; }
		}

		public ICommand TakeItem
		{
			get { return takeItem; }
			protected set { takeItem = value; }
		}

		public ICommand AcceptItem
		{
			get { return acceptItem; }
			protected set { acceptItem = value; }
		}

		protected virtual void ResetChildren()
		{
			children.ResetItems();
		}

		public IEnumerable<ViewModelItem> Children
		{
			get
			{
				return this.children;
			}
		}

		public ViewModelItem this[int index]
		{
			get
			{
				return this.children[index];
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance can create new items.
		/// </summary>
		/// <remarks>
		/// Ensures that the property accessor returns true if all parts are in place that are needed to create new items in the CreateContentItems() method.
		/// </remarks>
		/// <returns>
		/// 	<c>true</c> if this instance can create items; otherwise, <c>false</c>.
		/// </returns>
		protected virtual bool CanCreateItems()
		{
			return true;
		}


		/// <summary>
		/// Called when children are created.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The added and removed children.</param>
		protected virtual void ChildrenCreated(object sender, ChildrenUpdatedEventArgs e)
		{
			e = e.AssertParameterNotNull("e");
			// Removed can be null; Added is required.
			if (e.Removed != null)
			{
				this.OnViewModelItemReleased(e.Removed);
			}
			this.OnViewModelItemCreated(e.Added);
		}

		/// <summary>
		/// Occurs when items are released.
		/// </summary>
		public event EventHandler<ViewModelItemEventArgs> ViewModelItemsReleased
		{
			add { this.viewModelItemsReleased += value; }
			remove { this.viewModelItemsReleased -= value; }
		}

		protected virtual void OnViewModelItemReleased(IEnumerable<ViewModelItem> items)
		{
			items.AssertParameterNotNull("items");
			foreach (var item in items)
			{
				// Unhooked before OnRemovedFromViewModel so the released item no longer drives the
				// selection.
				item.PropertyChanged -= this.OnViewModelItemChangedInternal;
				item.OnRemovedFromViewModel(this);
			}
			viewModelItemsReleased.RaiseIfExits(this, new ViewModelItemEventArgs(items));
		}

		/// <summary>
		/// Occurs when items are created.
		/// </summary>
		public event EventHandler<ViewModelItemEventArgs> ViewModelItemsCreated
		{
			add { this.viewModelItemsCreated += value; }
			remove { this.viewModelItemsCreated -= value; }
		}

		protected virtual void OnViewModelItemCreated(IEnumerable<ViewModelItem> items)
		{
			items.AssertParameterNotNull("items");
			foreach (var item in items)
			{
				item.PropertyChanged += this.OnViewModelItemChangedInternal;
				item.OnAddedToViewModel(this);
			}
			viewModelItemsCreated.RaiseIfExits(this, new ViewModelItemEventArgs(items));
		}

		/// <summary>
		/// Only consulted when an item's IsSelected changes. SelectedValue and SelectedValues can
		/// still put several items in the selection.
		/// </summary>
		public bool AllowMultipleSelection
		{
			get { return this.allowMultipleSelection; }
			set { this.allowMultipleSelection = value; }
		}

		private void OnViewModelItemChangedInternal(object sender, PropertyChangedEventArgs e)
		{
			// Changes made by the selection code itself are skipped here to avoid re-entering it;
			// other property changes are still forwarded.
			if ("IsSelected".Equals(e.PropertyName) && !UpdatingSelection.Value)
			{
				ItemSelectionChanged(sender, e);
			}
			OnViewModelItemPropertyChanged(sender, e);
		}

		protected virtual void OnViewModelItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		protected virtual void AddItemToMultiSelection(ViewModelItem viewModelItem)
		{
			viewModelItem = viewModelItem.AssertParameterNotNull("viewModelItem");

			// Shift takes precedence over Ctrl. With nothing selected yet it falls through to the
			// plain click handling.
			if (AllowMultipleSelection && IsUserRangeMultiSelecting)
			{
				if(RangeMultiSelect(viewModelItem))
					return;
			}

			// With Ctrl the item is added or removed alone. Without Ctrl, selecting replaces the
			// selection and deselecting clears it entirely.
			if (viewModelItem.IsSelected)
			{
				if (IsUserMultiSelecting)
				{
					if (!SelectedItemsInternal.Contains(viewModelItem))
					{
						SelectedItemsInternal.Add(viewModelItem);
					}
				}
				else
				{
					SelectedItem = viewModelItem;
				}
			}
			else 
			{
				if (!IsUserMultiSelecting)
				{
					this.SelectedItemsInternal.Clear();
				}else{
					SelectedItemsInternal.Remove(viewModelItem);
				}
			}
		}

		/// <summary>
		/// The anchor is the first selected item. The items between it and the clicked item in
		/// Children follow it, and the clicked item is appended afterwards so it is always
		/// included.
		/// </summary>
		protected virtual bool RangeMultiSelect(ViewModelItem addedViewModelItem){
			if(!SelectedItems.Any()) return false;
			// 기준이 되는 Item, 이 item과 연속으로 선택하기
			var anchorItem = SelectedItems.First();

			// 기준 Item과 방금 선택한 Item 사이의 모든 Item을 선택하고
			ViewModelItem lastItem = null;
			this.SelectedItemsInternal.Clear();
			// Re-added first so the anchor stays SelectedItem and anchors the next Shift-click.
			SelectedItemsInternal.Add(anchorItem);
			children
				.SkipWhile(o => { lastItem = o == anchorItem ? addedViewModelItem : o == addedViewModelItem ? anchorItem : null; return lastItem == null;})
				.TakeWhile(o => o != lastItem)
				.Where(o => o != anchorItem && o != addedViewModelItem)
				.ForEach(SelectedItemsInternal.Add);
			// 마지막에 가서 추가 선택한 아이템을 넣을 것
			SelectedItemsInternal.Add(addedViewModelItem);
			return true;
		}

		/// <summary>
		/// Reads the live keyboard state when the item's IsSelected changes, not when the click
		/// began.
		/// </summary>
		public virtual bool IsUserRangeMultiSelecting
		{
			get
			{
				return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
			}
		}

		private void ItemSelectionChanged(object sender, PropertyChangedEventArgs e)
		{
			// The scope keeps the IsSelected writes made by the selection handler from re-entering
			// here and collapses all changes into one notification.
			using (UpdatingSelection.BeginValueScope(true))
			{
				var viewModelItem = (ViewModelItem)sender;
				if (AllowMultipleSelection)
				{
					AddItemToMultiSelection(viewModelItem);
				}
				else
				{
					// In single selection, deselecting an item leaves the selection untouched.
					if (viewModelItem.IsSelected)
					{
						SelectedItem = viewModelItem;
					}
				}
			}
		}
		
		public virtual bool IsUserMultiSelecting
		{
			get
			{
				return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
			}
		}

		/// <summary>
		/// Occurs when the selected item has changed.
		/// </summary>
		public event EventHandler<EventArgs> SelectedItemChanged
		{
			add { this.selectedItemChanged += value; }
			remove { this.selectedItemChanged -= value; }
		}

		protected virtual void OnSelectedItemChanged()
		{
		}




		/// <summary>
		/// Gets or sets the selected item.
		/// </summary>
		/// <value>The selected item.</value>
		public ViewModelItem SelectedItem
		{
			get
			{
				// Null when the selection is empty.
				return this.SelectedItemsInternal.FirstOrDefault();
			}
			set
			{
				if (SelectedItem != value)
				{
					using (UpdatingSelection.BeginValueScope(true))
					{
						// Setting null stores a one-element array holding null rather than
						// emptying the list. Readers skip null entries.
						this.SelectedItemsInternal.Reset(new ViewModelItem[] { value });
					}
				}
			}
		}

		protected ExtObservableCollection<ViewModelItem> SelectedItemsInternal
		{
			get { return this.selectedItemsInternal; }
			private set { this.selectedItemsInternal = value; }
		}

		public ScopedValue<bool> UpdatingSelection
		{
			get { return this.updatingSelection; }
			private set { this.updatingSelection = value; }
		}

		/// <summary>
		/// Occurs when the collection of selected items changed.
		/// </summary>
		private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Old items are deselected first, then every current item is marked selected again. A
			// Reset carries no OldItems, so only the re-marking happens. ToArray keeps the
			// IsSelected setters from disturbing the iteration.
			using (UpdatingSelection.BeginValueScope(true))
			{
				if (e.OldItems != null)
				{
                    foreach (var item in e.OldItems.OfType<ViewModelItem>())
					{
						item.IsSelected = false;         
					}   
				}

                foreach (var item in SelectedItems.ToArray())
				{
					if (item != null)
					{
						item.IsSelected = true;
					}
				}
			}

			// Raises only for changes made outside any selection scope, such as direct edits to
			// SelectedItems. Inside a scope, the outermost scope end decides.
			if(!UpdatingSelection.Value && ((e.NewItems != null && e.NewItems.Count > 0) || (e.OldItems != null && e.OldItems.Count > 0) || e.Action == NotifyCollectionChangedAction.Reset))
				RaiseSelectionChanged();
		}

		private void RaiseSelectionChanged()
		{
			OnSelectedItemChanged();
			if (selectedItemChanged != null)
			{
                selectedItemChanged(this, EventArgs.Empty);
			}
			RaisePropertyChanged(() => SelectedItem);
			RaisePropertyChanged(() => SelectedValue);
			RaisePropertyChanged(() => SelectedValues);
			RaisePropertyChanged(() => SelectedItems);
			InvalidateCommands();
		}

		/// <summary>
		/// Gets the selected items.
		/// </summary>
		/// <remarks>
		/// The accessor only gets the selected items. To change current selection, manipulate the collection returned.
		/// </remarks>
		/// <value>The selected items.</value>
		public System.Collections.Generic.IList<ViewModelItem> SelectedItems
		{
			get
			{
				return this.SelectedItemsInternal;
			}
		}

		public virtual T SelectedValue
		{
			get
			{
                // Returns default when nothing is selected or the first item's value is not a T.
                if (SelectedItem == null) return default(T);
                if (!(SelectedItem.Value is T)) return default(T);
                return (T)SelectedItem.Value;
			}
			set
			{
				// Compares against the first selected value only. Every child holding an equal
				// value becomes selected.
				if (!ValueEquals(SelectedValue, value))
				{
					using (UpdatingSelection.BeginValueScope(true))
					{
						var viewModelItems = GetViewModelItemsByValue(value);
						this.SelectedItemsInternal.Reset(viewModelItems);
					}
				}
			}
		}

        protected virtual bool SelectedValuesFilter(ViewModelItem vmi)
        {
            return true;
        }


		public virtual IEnumerable<T> SelectedValues
		{
			get
			{
				// Skips null, non-selectable and filtered entries and values that are not T, and
				// drops duplicates.
				return this.SelectedItemsInternal
					.Where(v => v != null && v.IsSelectable && SelectedValuesFilter(v))
					.Select(v => v.Value)
					.OfType<T>()
					.Distinct();
			}
			set
			{
				// One value can select several children. The query is lazy and evaluated by Reset.
				var viewModelItems = value.SelectMany(v => GetViewModelItemsByValue(v));
				this.SelectedItemsInternal.Reset(viewModelItems);
			}
		}

		/// <summary>
		/// Gets the view model items by value.
		/// </summary>
		/// <param name="value">The value.</param>
		public virtual IEnumerable<ViewModelItem> GetViewModelItemsByValue(object value)
		{
			// Lazy; enumerating it forces the children to be created.
			return Children.Where(vmi => ValueEquals(vmi.Value, value));
		}

		/// <summary>
		/// Determines if two values are equal.
		/// </summary>
		/// <param name="value1">The value1 to compare.</param>
		/// <param name="value2">The value2 to compare.</param>
		/// <returns>
		/// 	<c>true</c> if the values are equal; otherwise, <c>false</c>.
		/// </returns>
		protected bool ValueEquals(object value1, object value2)
		{
			var value1IsNotNull = value1 == null;
			var value2IsNotNull = value2 == null;
			// Both null are equal. Otherwise Equals is called on the non-null side, so a null
			// value never has a method invoked on it.
			if (value1IsNotNull && value2IsNotNull)
			{
				return true;
			}

			return value1IsNotNull ? value2.Equals(value1) : value1.Equals(value2);
		}

		public virtual void InvalidateChildren()
		{
			using (UpdatingSelection.BeginValueScope(true))
			{
				// Captured before the rebuild and restored by value, since rebuilt children can be
				// new item objects.
				var values = this.SelectedValues.ToArray();
				this.children.InvalidateChildren();
				RaisePropertyChanged(() => Children);
				this.SelectedValues = values;
			}
		}

		/// <summary>
		/// Search is left out because CanExecuteSearch is always true.
		/// </summary>
		protected virtual void InvalidateCommands()
		{
			DelegateCommandUtil.RaiseCanExecuteChanged(Delete);
			DelegateCommandUtil.RaiseCanExecuteChanged(Rename);
			DelegateCommandUtil.RaiseCanExecuteChanged(TakeItem);
			DelegateCommandUtil.RaiseCanExecuteChanged(AcceptItem);
		}
	}

	public class ViewModelItemEventArgs : EventArgs
	{
		private IEnumerable<ViewModelItem> items;

		public ViewModelItemEventArgs(IEnumerable<ViewModelItem> items)
		{
			this.Items = items;
		}

		public IEnumerable<ViewModelItem> Items
		{
			get { return this.items; }
			private set { this.items = value; }
		}
	}
}
