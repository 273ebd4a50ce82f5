namespace Obrivan.UIComposition.Paneling.Definitions
{
    using System;
    using Obrivan.Utils;
    using Unity;

    /// <summary>
    /// Definition for a panel extender.
    /// </summary>
    /// <typeparam name="TExtender">Type of the extender.</typeparam>
    public class ExtenderDefinition<TExtender> : IExtenderDefinition
    {
        /// <summary>
        /// The container for extenders.
        /// </summary>
        private IUnityContainer extenderContainer;

        /// <summary>
        /// The context of the extender.
        /// </summary>
        private Type extenderContext;

        /// <summary>
        /// Gets the extender container.
        /// </summary>
        /// <value>
        /// The extender container.
        /// </value>
        public IUnityContainer Container
        {
            get { return this.extenderContainer; }
            private set { this.extenderContainer = value; }
        }

        /// <summary>
        /// Registers the extender.
        /// </summary>
        /// <param name="container">The container.</param>
        public void RegisterExtender(IUnityContainer container)
        {
            // CreateExtender throws until this has been called, because the container stays null.
            this.Container = container;
        }

        /// <summary>
        /// Determines whether this extender is appropriate for given extender type.
        /// </summary>
        /// <param name="requestedExtenderType">Type of the requested extender.</param>
        /// <returns>
        ///   <c>true</c> if this instance is extender supported; otherwise, <c>false</c>.
        /// </returns>
        public bool IsExtenderSupported(Type requestedExtenderType)
        {
            requestedExtenderType = requestedExtenderType.AssertParameterNotNull(nameof(requestedExtenderType));
            // The check runs from requested type to extender type, so an extender supports any
            // requested base type or interface it is assignable to.
            return requestedExtenderType.IsAssignableFrom(typeof(TExtender));
        }

        /// <summary>
        /// Creates the extender.
        /// </summary>
        /// <returns>
        /// Extender implementation.
        /// </returns>
        public object CreateExtender()
        {
            // Each call resolves through Unity, so instance lifetime follows the container's
            // registration for TExtender.
            return this.Container.Resolve<TExtender>();
        }

        /// <summary>
        /// Gets or sets the type of the panel definition or panel.
        /// </summary>
        /// <value>
        /// The definition type.
        /// </value>
        public Type Context
        {
            get {
                return this.extenderContext;
            }

            set {
                this.extenderContext = value;
            }
        }

        /// <summary>
        /// Gets the associated view model that extends the view.
        /// </summary>
        /// <value>
        /// The view model.
        /// </value>
        public virtual Type ViewModel
        {
            get
            {
                // The plain extender has no view model; the two-parameter variant overrides this.
                return null;
            }
        }
    }
}
