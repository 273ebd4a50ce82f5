/*
 * Distinguishes menu path tokens that name a menu item from those that name a group.
 */
namespace Obrivan.UIComposition.Menus
{
    public enum MenuPathTokenType
    {
        MenuItem,
        MenuGroup,
    }
}
