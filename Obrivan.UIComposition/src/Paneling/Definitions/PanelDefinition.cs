using System;

namespace Obrivan.UIComposition.Paneling.Definitions
{
    /// <summary>
    /// Defines a panel within the DockingLibrary.
    /// </summary>
    public class PanelDefinition : UIElementDefinition
    {
        /// <summary>
        /// Whether multiple instances are supported.
        /// </summary>
        private bool supportsMultipleInstances;

        /// <summary>
        /// Whether default instances exist.
        /// </summary>
        private bool hasDefaultInstances;

        /// <summary>
        /// Initializes a new instance of the <see cref="PanelDefinition"/> class.
        /// </summary>
        /// <param name="viewModelInterface">The view model interface.</param>
        /// <param name="viewModel">The view model.</param>
        /// <param name="viewInterface">The view interface.</param>
        /// <param name="view">The view.</param>
        public PanelDefinition(Type viewModelInterface, Type viewModel, Type viewInterface, Type view)
            : base(viewModelInterface, viewModel, viewInterface, view)
        {
        }

        /// <summary>
        /// Determines whether this instance supports multiple instances.
        /// </summary>
        /// <value>
        /// <c>true</c> if it supports multiple instances; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsMultipleInstances
        {
            get
            {
                return this.supportsMultipleInstances;
            }

            // This setting is only stored here; this class does not enforce the single-instance
            // case itself.
            set
            {
                this.supportsMultipleInstances = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance has default instances.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has default instances; otherwise, <c>false</c>.
        /// </value>
        public bool HasDefaultInstances
        {
            get
            {
                return this.hasDefaultInstances;
            }

            // Stored only; whether default instances are created is decided by the code that reads
            // this flag.
            set
            {
                this.hasDefaultInstances = value;
            }
        }
    }
}
