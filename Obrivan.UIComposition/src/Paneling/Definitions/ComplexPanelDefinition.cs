namespace Obrivan.UIComposition.Paneling.Definitions
{
    using System.Collections.Generic;
    using Obrivan.Utils;
    using Unity;

    /// <summary>
    /// Defines a complex panel. A complex panel is composed of multiple <see cref="SubpanelDefinition" />,
    /// one of which is the mandatory <see cref="BaseSubpanelDefinition{TIVm,TIv}">base subpanel</see>.
    /// </summary>
    /// <typeparam name="TIViewModel">The type of the view model interface that identifies the complex panel.</typeparam>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <typeparam name="TIView">The type of the view interface.</typeparam>
    /// <typeparam name="TView">The type of the view.</typeparam>
    public class ComplexPanelDefinition<TIViewModel, TViewModel, TIView, TView> : PanelDefinition<TIViewModel, TViewModel, TIView, TView>, IComplexPanelDefinition
    {
        /// <summary>
        /// The subpanels
        /// </summary>
        private readonly List<SubpanelDefinition> subpanels = new List<SubpanelDefinition>();

        /// <summary>
        /// The base subpanel
        /// </summary>
        private BaseSubpanelDefinition<TIViewModel, TIView> baseSubpanel;
        
        /// <summary>
        /// Gets an enumeration of the subpanels inserted into this panel definition.
        /// </summary>
        public IEnumerable<SubpanelDefinition> Subpanels
        {
            get
            {
                // This returns the backing list itself, so callers can cast it and change it.
                return this.subpanels;
            }
        }

        /// <summary>
        /// Creates the runtime information.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <param name="viewModel">The view model.</param>
        /// <param name="view">The view.</param>
        /// <returns>The runtime information of the complex panel.</returns>
        protected override UIElementRuntimeInfo CreateRuntimeInfo(IUIElementManager manager, object viewModel, object view)
        {
            // we override the runtime information to provide a special kind of runtimeinfo so that we have a subpanel container
            // available for the runtime infos to invoke.
            return new ComplexPanelRuntimeInfo<TIViewModel, TViewModel, TIView, TView>(this.UnityContainer, this, this.baseSubpanel, manager);
        }

        /// <summary>
        /// Registers the subpanel.
        /// </summary>
        /// <param name="subpanel">The subpanel.</param>
        public void RegisterSubpanel(SubpanelDefinition subpanel)
        {
            subpanel = subpanel.AssertParameterNotNull(nameof(subpanel));
            // Subpanels must share the view model interface of the complex panel, because they all
            // switch under the same panel.
            if (this.IViewModel != subpanel.IViewModel)
            {
                throw new PanelConfigurationException("The subpanel must have the same view model interface as the complex panel.");
            }

            // The subpanel is registered with the container assigned to this definition, so that
            // container must already be set before any subpanel is added.
            subpanel.Register(this.UnityContainer);
            this.subpanels.Add(subpanel);
        }

        /// <summary>
        /// Registers the impl.
        /// </summary>
        /// <param name="container">The container.</param>
        public override void Register(IUnityContainer container)
        {
            // automatically register the base subpanel and register it first
            this.baseSubpanel = new BaseSubpanelDefinition<TIViewModel, TIView>();
            // The base subpanel must exist before base.Register runs, because runtime info built
            // later takes this field; if runtime info is created before Register, it receives
            // null.
            this.baseSubpanel.Register(container);

            // then call the base class
            base.Register(container);
        }
    }
}
