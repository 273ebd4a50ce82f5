namespace Obrivan.UIComposition.Paneling.Definitions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Obrivan.Utils;
    using Unity;

    /// <summary>
    /// This class implements the runtime information for a complex panel definition.
    /// </summary>
    public class ComplexPanelRuntimeInfo<TIViewModel, TViewModel, TIView, TView> : UIElementRuntimeInfo
    {
        /// <summary>
        /// The base subpanel instance
        /// </summary>
        private readonly SubpanelRuntimeInfo basePanelRti;

        /// <summary>
        /// The sub panel runtime info instances
        /// </summary>
        private readonly List<SubpanelRuntimeInfo> subPanelRtis;

        /// <summary>
        /// currently selected subpanel
        /// </summary>
        private SubpanelRuntimeInfo selectedRti;

        /// <summary>
        /// currently selected view
        /// </summary>
        private object selectedView;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComplexPanelRuntimeInfo{TIViewModel, TViewModel, TIView, TView}"/> class.
        /// </summary>
        /// <param name="unityContainer">The unity container.</param>
        /// <param name="complexPanelDefinition">The complex panel definition.</param>
        /// <param name="baseSubpanel">The base subpanel.</param>
        /// <param name="containerManager">The container manager.</param>
        public ComplexPanelRuntimeInfo(
            IUnityContainer unityContainer, 
            ComplexPanelDefinition<TIViewModel, TViewModel, TIView, TView> complexPanelDefinition, 
            SubpanelDefinition baseSubpanel, 
            IUIElementManager containerManager) : base(unityContainer, complexPanelDefinition, containerManager)
        {
            // The subpanel list is captured at construction, so subpanels registered after this
            // runtime info exists are not part of it.
            complexPanelDefinition = complexPanelDefinition.AssertParameterNotNull(nameof(complexPanelDefinition));
            
            // store all sub-panels
            this.subPanelRtis = complexPanelDefinition.Subpanels.Select(d => d.GetRuntimeInfo(this.ContainerManager)).Cast<SubpanelRuntimeInfo>().ToList();

            // and add the base subpanel
            this.subPanelRtis.Add(this.basePanelRti = new SubpanelRuntimeInfo(this.UnityContainer, baseSubpanel, this.ContainerManager));

            // attach all subpanels
            foreach (SubpanelRuntimeInfo subPanel in this.subPanelRtis)
            {
                subPanel.SubpanelMustChange += this.OnSubpanelMustChange;
                subPanel.OnViewCreated += this.OnSubViewCreated;
                subPanel.OnViewReleased += this.OnSubViewReleased;
                subPanel.OnViewModelCreated += this.OnSubViewModelCreated;
                subPanel.OnViewModelReleased += this.OnSubViewModelReleased;
            }
        }

        /// <summary>
        /// Called when [sub view model released].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="UIElementEventArgs" /> instance containing the event data.</param>
        private void OnSubViewModelReleased(object sender, UIElementEventArgs e)
        {
            this.RaiseViewModelReleased(e.EventTarget);
        }

        /// <summary>
        /// Called when [sub view model created].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="UIElementEventArgs" /> instance containing the event data.</param>
        private void OnSubViewModelCreated(object sender, UIElementEventArgs e)
        {
            this.RaiseViewModelCreated(e.EventTarget);
        }

        /// <summary>
        /// Called when [sub view released].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="UIElementEventArgs" /> instance containing the event data.</param>
        private void OnSubViewReleased(object sender, UIElementEventArgs e)
        {
            this.RaiseViewReleased(e.EventTarget);
        }

        /// <summary>
        /// Called when [sub view created].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="UIElementEventArgs" /> instance containing the event data.</param>
        private void OnSubViewCreated(object sender, UIElementEventArgs e)
        {
            this.RaiseViewCreated(e.EventTarget);
        }

        /// <summary>
        /// Gets the view model.
        /// </summary>
        /// <value>
        /// The view model.
        /// </value>
        public override object ViewModel
        {
            get
            {
                if (this.selectedRti == null)
                {
                    // The first read of the view model selects a subpanel lazily; if none is
                    // selected afterwards, the assertion throws.
                    UpdateView(false);
                }

                return this.selectedRti.AssertNotNull(ErrorMessages.MissingSelectedRti).ViewModel;
            }
        }

        /// <summary>
        /// Gets the view of the definition. <c>null</c> if the view has been released.
        /// </summary>
        /// <value>
        /// The view.
        /// </value>
        public override object View
        {
            get
            {
                return this.selectedView;
            }
        }

        /// <summary>
        /// Gets or sets the panel information.
        /// </summary>
        /// <value>
        /// The panel information.
        /// </value>
        public override IPanelInformation PanelInformation
        {
            get
            {
                return base.PanelInformation;
            }

            set
            {
                base.PanelInformation = value;
                // Every subpanel shares the same panel information as the complex panel.
                this.subPanelRtis.ForEach(rti => rti.PanelInformation = this.PanelInformation);
            }
        }

        /// <summary>
        /// Called when [subpanel status has changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnSubpanelMustChange(object sender, EventArgs e)
        {
            this.UpdateView(false);
        }

        /// <summary>
        /// Updates the view based on the currently available subpanels.
        /// </summary>
        /// <param name="forceAttach">if set to <c>true</c> the view is attached even if it has not changed.</param>
        protected virtual void UpdateView(bool forceAttach = false)
        {
            // The first subpanel in list order that can activate wins; null means only the base
            // applies.
            SubpanelRuntimeInfo activeSubpanel = this.subPanelRtis.FirstOrDefault(r => r.CanSubpanelActivate());

            // if the active subpanel is not the previously activated subpanel, then deactivate the previous
            if (activeSubpanel != this.selectedRti || this.selectedRti == null || forceAttach)
            {
                // first deactivate the subpanel currently
                object rawView = this.selectedRti != null ? this.selectedRti.DeactivateSubpanel(this.selectedView) : this.selectedView;

                // if the view is still null, activate the base subpanel
                if(rawView == null)
                {
                    // Without a view, the base subpanel builds the initial view so that a specific
                    // subpanel has one to extend.
                    rawView = this.basePanelRti.ActivateSubpanel(rawView);
                }

                // then activate the subpanel
                if (activeSubpanel != null)
                {
                    rawView = activeSubpanel.ActivateSubpanel(rawView);
                }
                else
                {
                    rawView = this.basePanelRti.ActivateSubpanel(rawView);
                }

                this.selectedRti = activeSubpanel ?? this.basePanelRti;
                // The attacher only fires when the view instance changes, unless attaching is
                // forced.
                if (this.selectedView != rawView || forceAttach)
                {
                    this.selectedView = rawView;
                    if (this.Attacher != null)
                    {
                        this.Attacher(rawView, this);
                    }
                }
            }
        }

        /// <summary>
        /// Attaches this panel to the container view.
        /// </summary>
        public override void AttachToPanel()
        {
            // Forcing makes sure the view exists and is handed to the attacher even when the
            // selection has not changed.
            this.UpdateView(true);
            if (!this.PanelInformation.IsAttached)
            {
                if (this.Attacher != null)
                {
                    this.Attacher(this.View, this);
                }
            }
        }

        /// <summary>
        /// Deactivates the panel.
        /// </summary>
        public override void DetachFromPanel()
        {
            // deactivate the subpanel in any case
            if (this.selectedRti != null)
            {
                this.selectedRti.DeactivateSubpanel(this.selectedView);
            }

            // Clearing the selection makes the next ViewModel read or UpdateView call start over
            // from scratch.
            this.selectedRti = null;
            this.selectedView = null;
            base.DetachFromPanel();
        }

        /// <summary>
        /// Releases the resources.
        /// </summary>
        public override void ReleaseResources()
        {
            // Subpanels are released before the base releases its own resources.
            foreach (SubpanelRuntimeInfo subpanel in this.subPanelRtis)
            {
                subpanel.ReleaseResources();
            }

            base.ReleaseResources();
        }
    }
}
