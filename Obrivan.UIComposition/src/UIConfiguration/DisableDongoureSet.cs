/*
 * Configuration action holding a DongoureSet; when run, it resolves the UIConfigurator from the
 * container and disables that set by running the set's actions.
 */
using Obrivan.Utils;

using Unity;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class DisableDongoureSet : IUIConfigAction
    {
        public DongoureSet DongoureSet { get; set; }

        #region IUIConfigAction Members

        public void Run(IUnityContainer unityContainer)
        {
            var cfg = unityContainer.AssertParameterNotNull("unityContainer").Resolve<UIConfigurator>();
            cfg.DisableDongoureSet(DongoureSet);
        }

        #endregion IUIConfigAction Members
    }
}
