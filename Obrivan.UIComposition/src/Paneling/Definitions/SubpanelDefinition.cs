/*
 * Defines subpanels, which swap a panel's view and/or view model for alternate ones, together with
 * the runtime info that performs the swap. SubpanelRuntimeInfo resolves the alternate objects
 * through the Unity container, forwards their SubpanelMustChange events as its own, and asks them
 * through CanSubpanelActivate whether the swap may happen. ActivateSubpanel saves the original
 * view and its DataContext and binds the alternate pair; DeactivateSubpanel rebinds the saved
 * originals and clears them, so each activation pairs with one deactivation.
 */
using System;
using Unity;

namespace Obrivan.UIComposition.Paneling.Definitions
{
	public class SubpanelRuntimeInfo : UIElementRuntimeInfo
	{
		protected SubpanelDefinition Definition { get; private set; }
		
		protected object OriginalView { get; set; }
		protected object OriginalViewModel { get; set; }

		public SubpanelRuntimeInfo(IUnityContainer unityContainer, SubpanelDefinition definition, IUIElementManager containerManager)
			: base(unityContainer, definition, containerManager, null, null)
		{
			Obrivan.Utils.ObjectExtensions.AssertParameterNotNull(definition, "definition");
			Definition = definition;

			// Only a type implementing INotifySubpanelChanged is created here in the constructor,
			// so its event is subscribed from the start.
			if (typeof(INotifySubpanelChanged).IsAssignableFrom(definition.View))
			{
				CreateView(null);
			}

			if (typeof(INotifySubpanelChanged).IsAssignableFrom(definition.ViewModel))
			{
				CreateViewModel(null);
			}
		}

		public event EventHandler SubpanelMustChange;

		/// <summary>
		/// Re-raises an alternate object's notification with this runtime info as the sender and
		/// empty arguments, discarding the incoming ones.
		/// </summary>
		protected void RaiseSubpanelMustChange(object sender, EventArgs e)
		{
			if (SubpanelMustChange != null)
			{
				SubpanelMustChange(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Only an object whose type implements INotifySubpanelChanged is consulted. If neither
		/// object qualifies, activation is allowed; otherwise one consenting object is enough.
		/// </summary>
		public virtual bool CanSubpanelActivate()
		{
			INotifySubpanelChanged viewNotify = HasView && typeof(INotifySubpanelChanged).IsAssignableFrom(Definition.View) ?
				this.View as INotifySubpanelChanged : null;
			INotifySubpanelChanged viewModelNotify = HasViewModel && typeof(INotifySubpanelChanged).IsAssignableFrom(Definition.ViewModel) ?
				this.ViewModel as INotifySubpanelChanged : null;

			//If none is a valid notify, then this should always come true.
			if(viewModelNotify == null && viewNotify == null)
				return true;

			return (viewNotify != null && viewNotify.CanSubpanelActivate()) || (viewModelNotify != null && viewModelNotify.CanSubpanelActivate());
		}

		public override void ReleaseResources()
		{
			// Removes the handler that CreateView added before the base release runs.
			INotifySubpanelChanged viewNotify = ViewInternal as INotifySubpanelChanged;

			if (viewNotify != null)
			{
				viewNotify.SubpanelMustChange -= RaiseSubpanelMustChange;
			}

			base.ReleaseResources();
		}

		protected override object CreateView(object reclaimedView)
		{
			// A reclaimed view is reused instead of resolving a new one; either way its interfaces
			// are processed and its event is hooked.
			object view = reclaimedView ?? UnityContainer.Resolve(Definition.View);

			ProcessSupportedInterfaces(view);

			INotifySubpanelChanged viewNotify = view as INotifySubpanelChanged;

			if (viewNotify != null)
			{
				viewNotify.SubpanelMustChange += RaiseSubpanelMustChange;
			}

			return view;
		}
		protected override object CreateViewModel(object reclaimedViewModel)
		{
			object viewModel = reclaimedViewModel ?? UnityContainer.Resolve(Definition.ViewModel);
			INotifySubpanelChanged viewModelNotify = viewModel as INotifySubpanelChanged;

			ProcessSupportedInterfaces(viewModel);

			if (viewModelNotify != null)
			{
				//Notify that the subpanel must change whose viewmodel implements INotifySubpanelChanged
				viewModelNotify.SubpanelMustChange += RaiseSubpanelMustChange;
			}

			return viewModel;
		}
		protected virtual bool HasView
		{
			get
			{
				return Definition.View != null;
			}
		}

		protected virtual bool HasViewModel
		{
			get
			{
				return Definition.ViewModel != null;
			}
		}

		/// <summary>
		/// Example: with only an alternate view model, the original view is kept, its DataContext
		/// is saved, and the view is bound to the alternate view model. A non-null originalView
		/// must be a FrameworkElement, or the cast throws.
		/// </summary>
		public virtual object ActivateSubpanel(object originalView)
		{
			object view, viewModel;

			if (originalView == null)
			{
				view = viewModel = null;
				OriginalView = OriginalViewModel = null;
			}
			else
			{
				view = OriginalView = originalView;
				viewModel = OriginalViewModel = ((System.Windows.FrameworkElement)OriginalView).DataContext;
			}

			if (HasView)
			{
				view = View;
			}

			if (HasViewModel)
			{
				viewModel = ViewModel;
			}

			AttachViewToViewModel(view, viewModel);

			return view;
		}

		public virtual object DeactivateSubpanel(object originalView)
		{
			// Returns the view saved by ActivateSubpanel after rebinding it to its saved view
			// model, or null if none was saved.
			object oldSubpanelView = OriginalView;

			if (OriginalView != null)
			{
				AttachViewToViewModel(OriginalView, OriginalViewModel);
			}

			OriginalView = OriginalViewModel = null;
			return oldSubpanelView;
		}
	}

	public abstract class SubpanelDefinition : UIElementDefinition
	{
		/// <summary>
		/// The supplied view and view model are ignored; the subpanel runtime info builds its own
		/// from the container recorded in Register.
		/// </summary>
		protected override UIElementRuntimeInfo CreateRuntimeInfo(IUIElementManager manager, object viewModel, object view)
		{
			return new SubpanelRuntimeInfo(UnityContainer, this, manager);
		}

		protected SubpanelDefinition(Type viewModelInterface, Type viewModel = null, Type view = null)
			: base(viewModelInterface, viewModel, null, view)
		{
			// At least one alternate type is required, and at most one of the two may implement
			// INotifySubpanelChanged; otherwise a PanelConfigurationException is thrown.
			if (viewModel == null && view == null)
			{
				throw new PanelConfigurationException("Both view model and view types are not set. At least one must be set");
			}

			if (viewModel != null && view != null)
			{
				if (typeof(INotifySubpanelChanged).IsAssignableFrom(viewModel) &&
					typeof(INotifySubpanelChanged).IsAssignableFrom(view))
				{
					throw new PanelConfigurationException(ErrorMessages.NotifySubpanelChangedCanOnlyBeImplementedByOne);
				}
			}
		}

		/// <summary>
		/// Only records the container that SubpanelRuntimeInfo later resolves the alternate types
		/// from; nothing is registered in it.
		/// </summary>
		public override void Register(IUnityContainer container)
		{
			UnityContainer = container;
		}
	}

	/// <summary>
	/// Supplies only an alternate view, so activation binds it to the panel's original view model
	/// taken from the DataContext.
	/// </summary>
	public class SubpanelDefinitionAlternateView<TIViewModel, TView> : SubpanelDefinition
	{
		public SubpanelDefinitionAlternateView()
			: base(typeof(TIViewModel), null, typeof(TView))
		{
		}
	}

	/// <summary>
	/// Supplies only an alternate view model, so the panel's original view stays and is bound to
	/// it.
	/// </summary>
	public class SubpanelDefinitionAlternateViewModel<TIViewModel, TViewModel> : SubpanelDefinition
	{
		public SubpanelDefinitionAlternateViewModel()
			: base(typeof(TIViewModel), typeof(TViewModel), null)
		{
		}
	}

	public class SubpanelDefinition<TIViewModel, TViewModel, TView> : SubpanelDefinition
	{
		public SubpanelDefinition()
			: base(typeof(TIViewModel), typeof(TViewModel), typeof(TView))
		{
		}
	}

	/// <summary>
	/// Passes IViewModel as both the view model interface and the view model type.
	/// </summary>
	internal class BaseSubpanelDefinition<IViewModel, IView> : SubpanelDefinition
	{
		public BaseSubpanelDefinition() : base(typeof(IViewModel), typeof(IViewModel), typeof(IView))
		{ }
	}
}
