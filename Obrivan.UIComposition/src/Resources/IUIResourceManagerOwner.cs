/*
 * Declares an owner that exposes one read-only UIResourceManager instance.
 */
namespace Obrivan.UIComposition.Resources
{
    public interface IUIResourceManagerOwner
    {
        UIResourceManager UIResourceManager { get; }
    }
}
