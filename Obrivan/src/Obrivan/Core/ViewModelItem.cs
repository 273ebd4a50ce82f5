/*
 * Wraps a value object for a list view model and keeps WPF bindings current by raising
 * PropertyChanged for every public property not marked AutoInvalidate(false). Setting Value
 * subscribes to the value's own change notifications, so any change there refreshes all
 * properties. On removal from a view model the strong value reference becomes a weak one, and
 * re-adding restores it if the object is still alive. IsSelected and IsExternalSelected set each
 * other, and a static scoped flag stops the loop.
 */
namespace Obrivan.Core {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Windows;
	using Obrivan.Utils;
	using System.ComponentModel;
	using Microsoft.Practices.Composite.Presentation.Commands;

	public abstract class ViewModelItem : ObservableObject {
		#region members
		private object _value;

		private bool isSelected;
		public static readonly PropertyChangedEventArgs IsSelectedProperty = ReflectionUtils.GetPropertyChangedEventArgs<ViewModelItem, bool>(vmi => vmi.IsSelected);
		public static readonly PropertyChangedEventArgs IsExternalSelectedProperty = ReflectionUtils.GetPropertyChangedEventArgs<ViewModelItem, bool>(vmi => vmi.IsExternalSelected);
		private bool isExternalSelected;
		/// <summary>
		/// Shared by all instances: while true, every IsExternalSelected setter returns at once.
		/// </summary>
		private static readonly ScopedValue<bool> disableExternalSelecting = new ScopedValue<bool>();

		/// <summary>
		/// Property names to refresh, computed once per runtime type and shared across instances.
		/// </summary>
		private static readonly Dictionary<Type, string[]> _PropCache = new Dictionary<Type, string[]>();

		private IListViewModel viewModelOwner;

		private WeakReference WeakValueReference;

		#endregion

		#region ctors
		protected ViewModelItem() {
			IsSelectable = true;
			IsNotificationEnabled = new ScopedValue<bool>(true);
		}
		#endregion

		#region props

		public object Tag { get; set; }

		public bool IsSelectable { get; set; }

		[AutoInvalidate(false)]
		public object Value {
			get { 
				// After removal _value is null, so the weak target is returned until it is
				// collected.
				return _value ?? (WeakValueReference == null ? null : WeakValueReference.Target); 
			}
			protected set {
				// Unsubscribing the old value first stops its later changes from refreshing this
				// item.
				if(_value is INotifyPropertyChanged) {
					((INotifyPropertyChanged)_value).PropertyChanged -= this.OnValueChanged;
				}
				if(value is INotifyPropertyChanged) {
					((INotifyPropertyChanged)value).PropertyChanged += this.OnValueChanged;
				}
				_value = value;
				this.InvalidateAll();
			}
		}

				
		[AutoInvalidate(false)]
		public bool IsSelected {
			get {
				return isSelected;
			}
			set {
				// Writes to non-selectable items are ignored, including those forwarded from
				// IsExternalSelected.
				if(!this.IsSelectable) return;
				// Inside this scope the IsExternalSelected setter would be ignored, so its field
				// and event are set directly here, even when unchanged.
				using(disableExternalSelecting.BeginValueScope(true)) {
					if(this.isSelected != value) {
						this.isSelected = value;
						this.RaisePropertyChanged(IsSelectedProperty);	
					}
					this.isExternalSelected = value;
					this.RaisePropertyChanged(IsExternalSelectedProperty);
				}
			}
		}

		public bool IsExternalSelected {
			get {
				return isExternalSelected;
			}
			set {
				// For a non-selectable item IsSelected does nothing, but the next lines still set
				// isExternalSelected, so the two flags can differ.
				if(disableExternalSelecting.Value) return;
				if(this.isExternalSelected != value) {
					this.IsSelected = value;
					this.isExternalSelected = value;
					this.RaisePropertyChanged(IsExternalSelectedProperty);
				}
			}
		}
		#endregion

		#region methods

		protected internal virtual void OnValueChanged(object sender, PropertyChangedEventArgs e) {
			// Value includes the weak target, so events from a detached but still living value
			// still count.
			if(this.Value == sender) {
				this.InvalidateAll();
			}
		}

		protected ScopedValue<bool> IsNotificationEnabled { get; private set; }

		/// <summary>
		/// Updates the graphical binding for all exposed, public properties 
		/// </summary>
		public virtual void InvalidateAll() {
			if(!this.IsNotificationEnabled.Value) return;
			string[] propsToInvalidate;
			Type type = this.GetType();
			if(!_PropCache.TryGetValue(type, out propsToInvalidate)) {
				// Value and IsSelected are excluded. Tag, IsSelectable, IsExternalSelected and
				// IsAttachedToViewModel carry no attribute and are included.
				propsToInvalidate =
					(from pi in type.GetProperties()
					 let aiAttr = pi.GetCustomAttributes(typeof(AutoInvalidateAttribute), true).FirstOrDefault() as AutoInvalidateAttribute
					 where aiAttr == null || aiAttr.Invalidate
					 select pi.Name).ToArray();
				_PropCache[type] = propsToInvalidate;
			}

			foreach(string prop in propsToInvalidate) {
				this.RaisePropertyChanged(prop);
			}
		}
		#endregion


		public IListViewModel ViewModelOwner { get { return this.viewModelOwner; } }

		protected internal virtual void OnRemovedFromViewModel(object viewModel) {
			this.viewModelOwner = null;
			// A weak reference lets the value be collected while the item is detached.
			this.WeakValueReference = new WeakReference(this._value);
			this._value = null;
			this.IsAttachedToViewModel = false;
		}
		protected internal virtual void OnAddedToViewModel(object viewModel) {
			this.IsAttachedToViewModel = true;
			// The cast throws when viewModel is not an IListViewModel.
			this.viewModelOwner = (IListViewModel)viewModel;
			if(WeakValueReference != null) {
				// If the value was collected, Target is null and Value stays null.
				_value = WeakValueReference.Target;
			}
		}

		private bool isAttachedToViewModel;
		public static PropertyChangedEventArgs IsAttachedToViewModelEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<ViewModelItem, bool>(_ => _.IsAttachedToViewModel);
		public bool IsAttachedToViewModel {
			get { return isAttachedToViewModel; }
			set { this.SetProperty(ref this.isAttachedToViewModel, value, IsAttachedToViewModelEventArgs); }
		}
	}
}
