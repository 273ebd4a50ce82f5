namespace Obrivan.UIComposition.Paneling.Definitions
{
    /// <summary>
    /// The generic panel definition, basically a shorthand helper for providing typeof() parameters to the <see cref="PanelDefinition"/>.
    /// </summary>
    /// <typeparam name="TIViewModel">The type of the view model inteface.</typeparam>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <typeparam name="TIView">The type of the view interface.</typeparam>
    /// <typeparam name="TView">The type of the view.</typeparam>
    public class PanelDefinition<TIViewModel, TViewModel, TIView, TView> : PanelDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PanelDefinition{TIViewModel, TViewModel, TIView, TView}"/> class.
        /// </summary>
        public PanelDefinition()
            : base(typeof(TIViewModel), typeof(TViewModel), typeof(TIView), typeof(TView))
        {
        }
    }
}
