namespace Obrivan.UIComposition.ContextMenus
{
    /// <summary>
    /// A menu definition that when instatiated create a toggle menu item
    /// </summary>
    /// <remarks>
    /// The specificed <see cref="ContextMenuDefinition.Command"/> on this object must implement <see cref="IStatefulManagedCommand"/>
    /// </remarks>
    public class StatefulContextMenuDefinition : ContextMenuDefinition
    {
        /// <inheritdoc />
        protected override Menus.IMenuItemManager CreateMenuItemManger(Menus.MenuManager menuManger)
        {
            // The menu manager argument is not used; a toggle item manager is built in place of a
            // plain context item manager.
            return  new StatefulContextMenuItemManager(this , UnityContainer);
        }
    }

}
