/*
 * Opens a Popup when keyboard focus enters its placement target and closes it once focus leaves
 * both, carrying Tab focus from the target into the popup's child and back out. The internal class
 * keeps one handler per popup in a private attached property, creating it on the first change and
 * passing each new bool to SetActive. The handler follows Popup.PlacementTarget and subscribes to
 * the target's focus events. While the popup is open, it also listens for key presses on the child
 * and the target, and for mouse presses on the focus scope. A static scoped flag mutes the focus
 * handlers while the code itself moves focus, so its own focus moves do not reopen or close the
 * popup.
 */
using System;
using Obrivan.Core;
using Obrivan.Utils;
using System.Linq.Expressions;

namespace Obrivan.Controls.AttachedProperties.PopupHelpers {
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;

	internal class OpenOnFocusToPlacementTarget {
		/// <summary>
		/// Stores the handler per popup, so later changes reuse one instance instead of subscribing
		/// again.
		/// </summary>
		private static readonly DependencyProperty PlacementTargetHandlerProperty =
			DependencyProperty.RegisterAttached("PlacementTargetHandler",
			typeof(OpenOnFocusToPlacementTargetHandler), typeof(OpenOnFocusToPlacementTarget),
			new UIPropertyMetadata(null));

		/// <summary>
		/// The new value must be a bool. The handler is created lazily on the first change, and
		/// every change after that only toggles it.
		/// </summary>
		public static void OnPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
			var placementTargetHandler = GetPlacementTargetHandler(o);
			if(placementTargetHandler == null) {
				SetPlacementTargetHandler(o, placementTargetHandler = new OpenOnFocusToPlacementTargetHandler(o as Popup));
			}
			placementTargetHandler.SetActive((bool)e.NewValue);
		}
		static OpenOnFocusToPlacementTargetHandler GetPlacementTargetHandler(DependencyObject obj) {
			return (OpenOnFocusToPlacementTargetHandler)obj.CheckedGetValue(PlacementTargetHandlerProperty);
		}
		static void SetPlacementTargetHandler(DependencyObject obj, OpenOnFocusToPlacementTargetHandler value) {
			obj.CheckedSetValue(PlacementTargetHandlerProperty, value);
		}
	}

	public class OpenOnFocusToPlacementTargetHandler {
		/// <summary>
		/// Static, so all handlers share one flag: while any handler is inside
		/// BeginValueScope(true), every focus handler returns early.
		/// </summary>
		static readonly ScopedValue<bool> updatingFocus = new ScopedValue<bool>(false);

		protected Popup Popup { get; set; }

		/// <summary>
		/// The constructor does not read the current target; SetActive(true) picks it up. Unloaded
		/// unwires the target's focus handlers and the change handler, then closes the popup.
		/// </summary>
		public OpenOnFocusToPlacementTargetHandler(Popup popup) {
			this.Popup = popup;
			popup.Unloaded += (s, e) => {
				if(PlacementTarget != null) {
					PlacementTarget.LostKeyboardFocus -= placementTarget_LostKeyboardFocus;
					PlacementTarget.GotKeyboardFocus -= placementTarget_GotKeyboardFocus;
				}
				popup.RemoveDependencyPropertyChangeHandler(p => p.PlacementTarget, new EventHandler(OnPlacementTargetChanged));
				ClosePopup();
			};
			popup.AddDependencyPropertyChangeHandler(p => p.PlacementTarget, new EventHandler(OnPlacementTargetChanged));
		}

		/// <summary>
		/// Removing a handler that was never added has no effect, so this can run when the popup is
		/// already closed.
		/// </summary>
		void ClosePopup() {
			if(Popup != null && Popup.Child != null) {
				Popup.Child.KeyDown -= FocusScope_KeyDown;
				Popup.Child.LostKeyboardFocus -= Child_LostKeyboardFocus;
			}
			if(PlacementTarget != null) {
				PlacementTarget.KeyDown -= FocusScope_KeyDown;
			}
			FocusScope.MouseDown -= FocusScope_MouseDown;
			Popup.IsOpen = false;
		}

		/// <summary>
		/// A disabled popup is never opened. The handlers added here are removed by ClosePopup.
		/// </summary>
		void OpenPopup() {
			if(!Popup.IsEnabled) return;
			Popup.IsOpen = true;
			Popup.Child.KeyDown += FocusScope_KeyDown;
			PlacementTarget.KeyDown += FocusScope_KeyDown;
			Popup.Child.LostKeyboardFocus += Child_LostKeyboardFocus;
			FocusScope.MouseDown += FocusScope_MouseDown;
		}
		/// <summary>
		/// Any mouse press that reaches the focus scope closes the popup.
		/// </summary>
		void FocusScope_MouseDown(object sender, MouseButtonEventArgs e) {
			ClosePopup();
		}
		/// <summary>
		/// Closes when focus moves to an element outside this popup, unless IsChildOf relates that
		/// element to the placement target.
		/// </summary>
		void Child_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
			if(updatingFocus.Value) return;
			var newElement = e.NewFocus as FrameworkElement;
			var popup = newElement.GetLogicalParent(null, typeof(Popup)) as Popup;
			if(popup != Popup && !PlacementTarget.IsChildOf(newElement)) {
				ClosePopup();
				return;
			}
			var tabPressed = e.KeyboardDevice.IsKeyDown(Key.Tab);
			var withShiftPressed = (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift));
			var tabForward = tabPressed && !withShiftPressed;
			var tabBackward = tabPressed && withShiftPressed;
			// A forward Tab that lands back on FirstFocusedElement means focus wrapped around the
			// child. Focus is then set to the target and moved Next past it, and the popup closes.
			if(popup == Popup && tabPressed) {
				if(tabForward && e.NewFocus == FirstFocusedElement)
					using(updatingFocus.BeginValueScope(true)) {
						FocusManager.SetFocusedElement(FocusScope, PlacementTarget);
						PlacementTarget.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
						// When focus first entered through an element other than the target
						// itself, one more Next move is made from the newly focused element.
						if(PlacementTargetFocusedElement != PlacementTarget) {
							(FocusManager.GetFocusedElement(FocusScope) as FrameworkElement).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
						}
						ClosePopup();
					}
				else if(tabBackward && e.OldFocus == FirstFocusedElement)
					using(updatingFocus.BeginValueScope(true)) {
						// A Shift+Tab leaving FirstFocusedElement returns focus to the target and
						// moves Previous. This branch does not close the popup.
						FocusManager.SetFocusedElement(FocusScope, PlacementTarget);
						PlacementTarget.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
						if(PlacementTargetFocusedElement != PlacementTarget) {
							(FocusManager.GetFocusedElement(FocusScope) as FrameworkElement).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
						}
					}
			}
		}

		/// <summary>
		/// Escape sends focus to the element after the target, closes the popup and marks the key
		/// handled. It is ignored while code is moving focus.
		/// </summary>
		void FocusScope_KeyDown(object sender, KeyEventArgs e) {
			if(e.Key == Key.Escape) {
				if(updatingFocus.Value) return;
				using(updatingFocus.BeginValueScope(true)) {
					FocusManager.SetFocusedElement(FocusScope, PlacementTarget);
					PlacementTarget.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
					ClosePopup();
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Looked up from the popup on every access, not cached.
		/// </summary>
		UIElement FocusScope {
			get {
				return FocusManager.GetFocusScope(Popup) as UIElement;
			}
		}
		/// <summary>
		/// Deactivating clears PlacementTarget, so a later activation is not skipped by the
		/// same-target check in OnPlacementTargetChanged.
		/// </summary>
		public void SetActive(bool active) {
			if(!active) {
				if(PlacementTarget != null) {
					PlacementTarget.LostKeyboardFocus -= placementTarget_LostKeyboardFocus;
					PlacementTarget.GotKeyboardFocus -= placementTarget_GotKeyboardFocus;
					PlacementTarget = null;
				}
				ClosePopup();
			}
			else OnPlacementTargetChanged(null, EventArgs.Empty);
		}
		protected FrameworkElement PlacementTarget { get; set; }
		protected FrameworkElement FirstFocusedElement { get; set; }
		protected FrameworkElement PlacementTargetFocusedElement { get; set; }
		/// <summary>
		/// Returns early when the target is unchanged. Otherwise it moves both focus handlers from
		/// the old target to the new one.
		/// </summary>
		public void OnPlacementTargetChanged(object sender, EventArgs args) {
			UIElement target = Popup.PlacementTarget;
			if(target == this.PlacementTarget) return;
			if(PlacementTarget != null) {
				PlacementTarget.LostKeyboardFocus -= placementTarget_LostKeyboardFocus;
				PlacementTarget.GotKeyboardFocus -= placementTarget_GotKeyboardFocus;
			}
			if(target != null) {
				this.PlacementTarget = target as FrameworkElement;
				target.LostKeyboardFocus += placementTarget_LostKeyboardFocus;
				target.GotKeyboardFocus += placementTarget_GotKeyboardFocus;
			}
		}

		/// <summary>
		/// Records which element got focus. If GetParent finds a Button between the focus source
		/// and the target, the popup stays closed.
		/// </summary>
		void placementTarget_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
			if(updatingFocus.Value) return;
			PlacementTargetFocusedElement = (e.NewFocus as FrameworkElement);
			if((e.OriginalSource as DependencyObject).GetParent(PlacementTarget, typeof(Button)) != null) return;
			OpenPopup();
		}

		/// <summary>
		/// Focus moving into this popup keeps it open. A plain Tab puts focus on the child's first
		/// focusable element and records it as FirstFocusedElement, which Child_LostKeyboardFocus
		/// uses to detect a wrap. Any other focus loss closes the popup.
		/// </summary>
		void placementTarget_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
			if(updatingFocus.Value) return;
			var newElement = e.NewFocus as FrameworkElement;
			var popup = newElement.GetLogicalParent(null, typeof(Popup)) as Popup;
			if(popup == Popup) return;
			if(e.KeyboardDevice.IsKeyDown(Key.Tab) && (!e.KeyboardDevice.IsKeyDown(Key.LeftShift) && !e.KeyboardDevice.IsKeyDown(Key.RightShift)))
				using(updatingFocus.BeginValueScope(true)) {
					FocusManager.SetFocusedElement(FocusScope, Popup.Child);
					Popup.Child.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
					FirstFocusedElement = FocusManager.GetFocusedElement(FocusScope) as FrameworkElement;
				}
			else
				ClosePopup();
		}
	}
}
