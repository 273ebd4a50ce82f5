/*
 * Describes a UI element by its view model and view types and their interfaces, and turns that
 * description into runtime info. Activate checks the supplied objects against the interfaces,
 * builds runtime info through the overridable CreateRuntimeInfo, then initializes and activates
 * the registered extenders before calling Activated. Desactivate deactivates extenders, releases
 * resources, calls Desactivated and then ends extender lifetime. The RegisterExtender overloads
 * collect extender definitions in registration order.
 */
using System;
using System.Collections.Generic;
using Unity;
using Obrivan.Utils;
using System.Windows;
using Obrivan.UIComposition.Extenders;

namespace Obrivan.UIComposition.Paneling.Definitions
{
	public abstract class UIElementDefinition
	{
		public Type IViewModel { get; private set; }
		public Type ViewModel { get; private set; }
		public Type IView { get; private set; }
		public Type View { get; private set; }

		public bool Singleton { get; private set; }
		public IEnumerable<UIElementExtenderDefinition> ExtenderDefinitions { get { return extenderDefinitions; } }
		public IEnumerable<Type> SupportedPerspectives { get; private set; }

		public IUnityContainer UnityContainer { get; protected set; }

		protected UIElementDefinition(Type viewModelInterface, Type viewModel, Type iView, Type view)
		{
			// Every definition starts as Singleton, and nothing in this class changes it.
			Singleton = true;

			IViewModel = viewModelInterface;
			ViewModel = viewModel;
			IView = iView;
			View = view;

			// Passes when at least one concrete type implements its interface; for example, a view
			// model type that implements IViewModel passes even when view is null.
			if ((viewModel == null || !IViewModel.IsAssignableFrom(viewModel)) &&
					(view == null || !IView.IsAssignableFrom(view)))
				throw new PanelConfigurationException("View/ViewModel and interface are not conform. " +
					"You must either specify valid types or, when the UIElement uses both view and viewmodel, instead of creating a new instance, " +
					"call the ... methods with constructors. Refer to Modules.doc for more information");
		}

		public virtual IPanelInformation Activate(IUIElementManager manager, object viewModel, object view)
		{
			// Null arguments are accepted; only objects actually supplied are checked against the
			// registered interfaces.
			if (viewModel != null && !IViewModel.IsAssignableFrom(viewModel.GetType()))
				throw new PanelConfigurationException(String.Format("Can't create runtime panel. " +
					"Supplied ViewModel ({0}) is not assignable to {1} which is the registered ViewModel", viewModel.GetType(), IViewModel));

			if (view != null && !IView.IsAssignableFrom(view.GetType()))
				throw new PanelConfigurationException(String.Format("Can't create runtime panel. " +
					"Supplied View ({0}) is not assignable to {1} which is the registered View", view.GetType(), IView));

			UIElementRuntimeInfo retval = CreateRuntimeInfo(manager, viewModel, view);
			// Extenders are initialized from this definition's list and then activated, both
			// before the Activated hook sees the runtime info.
			retval.InitializeExtenders(extenderDefinitions);
			retval.ActivateExtenders();
			Activated(retval);
			return retval;
		}
		
		public virtual void Desactivate(UIElementRuntimeInfo info) 
		{
			// The view is read before anything is released, so it can still be passed to
			// EndExtenderLivelyness at the end.
			object view = info.View;

			info.DeactivateExtenders();
			
			// Runtime info with no OriginalRuntimeInfo releases all of its resources; otherwise
			// only its extender resources are released.
			if (info.OriginalRuntimeInfo == null)
			{
				info.ReleaseResources();
			}
			else
			{
				info.ReleaseExtenderResources();
			}

			Desactivated(info);
			info.EndExtenderLivelyness(view);
		}

		public abstract void Register(IUnityContainer container);

		/// <summary>
		/// Subclasses override this to return a specialized runtime info, as SubpanelDefinition
		/// does.
		/// </summary>
		protected virtual UIElementRuntimeInfo CreateRuntimeInfo(
			IUIElementManager manager,
			object viewModel, 
			object view)
		{
			return new UIElementRuntimeInfo(UnityContainer, this, manager, viewModel, view);
		}
		
		#region Virtuals
		protected virtual void Activated(UIElementRuntimeInfo info)
		{
		}

		protected virtual void Desactivated(UIElementRuntimeInfo info)
		{
		}
		#endregion
		#region Extender stuff
		/// <summary>
		/// Filled by the RegisterExtender overloads and read by Activate; duplicate registrations
		/// are kept.
		/// </summary>
		private List<UIElementExtenderDefinition> extenderDefinitions = new List<UIElementExtenderDefinition>();

		
		public UIElementExtenderDefinition<TExtender> RegisterExtender<TExtender>()
			where TExtender : IUIExtender
		{
			var definition = new UIElementExtenderDefinition<TExtender>();
			RegisterExtender(definition);
			return definition;
		}

		public UIElementExtenderDefinition<TExtender> RegisterExtender<TExtender>(UIElementExtenderDefinition<TExtender> definition)
			where TExtender : IUIExtender
		{
			// Routes through the non-generic overload so every registration lands in one list; the
			// cast back always succeeds because the same object is returned.
			return (UIElementExtenderDefinition<TExtender>) RegisterExtender((UIElementExtenderDefinition)definition);
		}

		public UIElementExtenderDefinition RegisterExtender(UIElementExtenderDefinition definition)
		{
			extenderDefinitions.Add(definition);
			return definition;
		}

		/// <summary>
		/// Wraps a factory that receives a UIElementProxy into a new extender definition and
		/// registers it.
		/// </summary>
		public UIElementExtenderDefinition<TExtender> RegisterExtender<TExtender>(Func<UIElementProxy, TExtender> extenderCreator)
			where TExtender : IUIExtender
		{
			UIElementExtenderDefinition<TExtender> retval = new UIElementExtenderDefinition<TExtender>(
				extenderCreator
			);

			return RegisterExtender(retval);
		}
		#endregion
	}
}
