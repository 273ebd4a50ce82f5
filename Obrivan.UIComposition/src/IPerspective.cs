namespace Obrivan.UIComposition
{
    /// <summary>
    /// Base of every perspective type; elements and menus that name no perspective belong to it.
    /// </summary>
    public interface IPerspective
    {
    }
}
