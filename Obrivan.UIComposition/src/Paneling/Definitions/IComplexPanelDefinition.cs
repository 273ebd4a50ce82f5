/*
 * Declares a panel definition that accepts subpanel definitions by registration.
 */
namespace Obrivan.UIComposition.Paneling.Definitions
{
    public interface IComplexPanelDefinition
    {
        void RegisterSubpanel(SubpanelDefinition subpanel);
    }
}
