/*
 * Keeps a UI element's view and view model, creating each lazily through the Unity container on
 * first access. Each is held strongly while in use and also through a weak reference, so an
 * instance that was released can be reclaimed if it has not yet been collected. ReleaseResources
 * drops disposable instances and restorable view models; restorable state is saved through a
 * state-management container manager and loaded again when a fresh view model is created.
 * AttachToPanel binds the view to its view model and then calls Attacher. DetachFromPanel releases
 * resources first and then calls Detacher. Extenders are created once per instance and cached per
 * requested type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.Paneling.Definitions {

    ///<summary>Runtime information about an ui element</summary>
    public class UIElementRuntimeInfo {

        /// <summary>
        /// A view or view model passed in is held strongly with no weak reference, so once released
        /// it is never reclaimed and a new instance is resolved instead.
        /// </summary>
        public UIElementRuntimeInfo(IUnityContainer unityContainer, UIElementDefinition uiElementDefinition, IUIElementManager containerManager, object viewModel = null, object view = null) {
			Definition = uiElementDefinition;
			UnityContainer = unityContainer;
            ContainerManager = containerManager;
		    ViewInternal = view;
		    ViewModelInternal = viewModel;
		}

        public UIElementDefinition Definition { get; private set; }

        protected IUnityContainer UnityContainer { get; private set; }

        public IUIElementManager ContainerManager { get; private set; }

		public int Identifier { get;set; }

        #region View related Attributes

        protected object ViewInternal { get; set; }
	    protected WeakReference WeakViewInternal { get; set; } 

		public virtual object View {
			get {
				// Worked out before creation so that OnViewCreated fires only when this getter
				// produced or reclaimed the view, not on every read.
				var raise = ViewInternal == null;
				if (WeakViewInternal != null && ViewInternal == null) {
				    // If the old view has been collected, Target is null and CreateView resolves a
				    // fresh view here instead.
				    ViewInternal = CreateView(WeakViewInternal.Target);
				}

				if (ViewInternal == null) {
				    ViewInternal = CreateView(null);
                    WeakViewInternal = new WeakReference(ViewInternal);
				}
                if (raise)
                    RaiseEvent(OnViewCreated, ViewInternal);
			    return ViewInternal;
			}
		}
        
		protected virtual object CreateView(object reclaimedView) {
            // A reclaimed view is returned as it is; only newly resolved views get supported
            // interfaces wired.
            if (reclaimedView == null)
            {
                reclaimedView = UnityContainer.Resolve(Definition.IView);
			    ProcessSupportedInterfaces(reclaimedView);
			}
		    return reclaimedView;
		}
        #endregion

        #region ViewModel related Attributes
        protected object ViewModelInternal { get; set; }
        protected WeakReference WeakViewModel { get; set; }

		public virtual object ViewModel {
			get {
				var raise = ViewModelInternal == null;

				if (WeakViewModel != null && ViewModelInternal == null)
				{
				    ViewModelInternal = CreateViewModel(WeakViewModel.Target);
				}

				if (ViewModelInternal == null)
				{
				    ViewModelInternal = CreateViewModel(null);
                    WeakViewModel = new WeakReference(ViewModelInternal);
				}
                
                if(raise)
                    RaiseEvent(OnViewModelCreated, ViewModelInternal);
                return ViewModelInternal;
			}
		}

		protected virtual object CreateViewModel(object reclaimedViewModel) { 
			// Elements whose definition has no view model type get null from ViewModel.
			if (Definition.IViewModel == null) return null;
            if (reclaimedViewModel == null)
            { 
                reclaimedViewModel = UnityContainer.Resolve(Definition.IViewModel);
                ProcessSupportedInterfaces(reclaimedViewModel);
				// State is loaded only into freshly resolved view models; a reclaimed instance
				// still holds its in-memory state.
				var stateManagementManager = ContainerManager as IUIElementManagerWithStateManagement;
                var restorableViewModel = reclaimedViewModel as IRestorableViewModel;
                if(stateManagementManager != null && restorableViewModel != null) {
					var reader = stateManagementManager.CreateRtiStateReader(this);
					if(reader != null) {
						restorableViewModel.LoadState(reader);
					}
                }
			}
		    return reclaimedViewModel;
		}
        #endregion

        protected virtual void AttachViewToViewModel(object view, object viewModel) {
		    // Only FrameworkElement views get a DataContext; any other view object is left
		    // untouched.
		    view.IfIs<FrameworkElement>(a => a.DataContext = viewModel);
		}

		/// <summary>
		/// Reading View and ViewModel here creates them if needed; Attacher must be set before this
		/// call, since it is invoked directly.
		/// </summary>
		public virtual void AttachToPanel(){
            AttachViewToViewModel(View, ViewModel);
            Attacher.Invoke(View, this);
		}

        public Action<object, UIElementRuntimeInfo> Attacher { get; set; }

	    public Action<object, UIElementRuntimeInfo> Detacher { get; set; }

        public virtual void DetachFromPanel() {
            // Resources are released before Detacher runs; Detacher receives the view that was
            // held before the release.
            var view = ViewInternal;
            ReleaseResources();

            if (Detacher != null) {
		        Detacher(view, this);
		    }
		}

        /// <summary>
        /// A view that is not an IDisposableView keeps its strong reference and is reused. A
        /// disposable view model is dropped without saving. A restorable one is saved and dropped
        /// only when the container manager supports state management; otherwise it is kept.
        /// </summary>
        public virtual void ReleaseResources() {
            if (ViewInternal is IDisposableView)
            {
                RaiseEvent(OnViewReleased, ViewInternal);
                ViewInternal = null;
            }
            if (ViewModelInternal is IDisposableViewModel)
            {
                RaiseEvent(OnViewModelReleased, ViewModelInternal);
                ViewModelInternal = null;
            }
            else if (ViewModelInternal is IRestorableViewModel)
            {
                var stateManagementManager = ContainerManager as IUIElementManagerWithStateManagement;
                if (stateManagementManager != null) { 
                    var writer = stateManagementManager.CreateRtiStateWriter(this);
					((IRestorableViewModel)ViewModelInternal).SaveState(writer);
                    // Flushed before the view model is dropped, so the next CreateRtiStateReader
                    // call for this element can load what was written.
                    writer.Flush();
                    RaiseEvent(OnViewModelReleased, ViewModelInternal);
                    ViewModelInternal = null;
                }
            }
		}

        #region Ext

        /// <summary>
        /// Filled on the first GetGlobalUIExtenders call with one instance per extender definition;
        /// these instances are shared by every requested type.
        /// </summary>
        private List<Tuple<IExtenderDefinition, object>> ExtendersInsatnces { get; set; }
        private Dictionary<Type, System.Collections.IEnumerable> ExtendersByType { get; set; }

        public IEnumerable<T> GetGlobalUIExtenders<T>() where T : IUIExtender
        {
            System.Collections.IEnumerable result;
            if (ExtendersInsatnces == null)
            {
                ExtendersInsatnces = Definition.ExtenderDefinitions.Select(d => Tuple.Create(d, d.CreateExtender())).ToList();
                ExtendersByType = new Dictionary<Type, System.Collections.IEnumerable>();
            }

            // Computed once per T: local extenders that support T come first, then the definition
            // manager's global ones. Later changes to the global set are not seen.
            if (!ExtendersByType.TryGetValue(typeof(T), out result))
            {
                var typeFiltered = ExtendersInsatnces.Where(o => o.Item1.IsExtenderSupported(typeof(T))).Select(o => o.Item2).Cast<T>();

                ExtendersByType[typeof(T)] = result = typeFiltered.Concat(ContainerManager.DefinitionManager.GetGlobalUIExtenders<T>()).ToList();

            }
            return (IEnumerable<T>)result;
        }

        #endregion

        /// <summary>
        /// Runs only on newly created views and view models, so IPanelContainerAware gets the
        /// PanelInformation value current at creation time.
        /// </summary>
        protected virtual void ProcessSupportedInterfaces(object item) {
            item.IfIs<IExpandableObject>(a => a.ExpanderProxy = new ExpanderProxy(this));
            item.IfIs<IPanelContainerAware>(a =>
            {
                a.ContainerManager = ContainerManager;
                a.PanelInformation = PanelInformation;
            });
        }
		
		public virtual IPanelInformation PanelInformation { get; set; }

        #region Events

        public event EventHandler<UIElementEventArgs> OnViewCreated;
        protected void RaiseViewCreated(object eventTarget) { RaiseEvent(OnViewCreated, eventTarget);}

        public event EventHandler<UIElementEventArgs> OnViewReleased;
        protected void RaiseViewReleased(object eventTarget) { RaiseEvent(OnViewReleased, eventTarget); }

        public event EventHandler<UIElementEventArgs> OnViewModelCreated;
        protected void RaiseViewModelCreated(object eventTarget) { RaiseEvent(OnViewModelCreated, eventTarget); }

        public event EventHandler<UIElementEventArgs> OnViewModelReleased;

        protected void RaiseViewModelReleased(object eventTarget) { RaiseEvent(OnViewModelReleased, eventTarget); }

		/// <summary>
		/// Handlers receive this runtime info as the sender, plus event args that carry both this
		/// object and the affected view or view model.
		/// </summary>
		protected void RaiseEvent(EventHandler<UIElementEventArgs> action, object eventTarget) {
			if (action != null) { 
				action(this, new UIElementEventArgs(this, eventTarget));
			}
		}

        #endregion
	}
}
