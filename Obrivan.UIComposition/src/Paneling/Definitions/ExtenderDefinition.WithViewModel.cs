namespace Obrivan.UIComposition.Paneling.Definitions
{
    using System;

    /// <summary>
    /// Definition for a panel extender.
    /// </summary>
    /// <typeparam name="TIViewModel">Type of the view model to use.</typeparam>
    /// <typeparam name="TExtender">Type of the extender.</typeparam>
    public class ExtenderDefinition<TIViewModel, TExtender> : ExtenderDefinition<TExtender>
    {
        /// <summary>
        /// Gets the associated view model that extends the view.
        /// </summary>
        /// <value>
        /// The view model.
        /// </value>
        public override Type ViewModel
        {
            get
            {
                // This returns the view model interface type, which is how the extender is matched
                // to a view model.
                return typeof(TIViewModel);
            }
        }
    }
}
