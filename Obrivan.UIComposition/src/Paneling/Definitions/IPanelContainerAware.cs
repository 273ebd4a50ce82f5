/*
 * Declares a panel that holds its container manager and its panel information.
 */
namespace Obrivan.UIComposition.Paneling.Definitions
{
    public interface IPanelContainerAware
    {
        IUIElementManager ContainerManager { get; set; }

        IPanelInformation PanelInformation { get; set; }
    }
}
