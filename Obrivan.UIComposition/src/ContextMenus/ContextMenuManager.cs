/*
 * Builds a WPF context menu for a FrameworkElement from the registered menu definitions. Attach
 * makes sure the element has a ContextMenu and picks a command-adapter owner, taking the attached
 * property first and the element's DataContext second. It then hands the ContextMenu to the base
 * Attach, which builds the items from MenuDefinitions. The MenuDefinitions override keeps each
 * definition that does not implement IContextMenuDefinition, and keeps one that does only when
 * IsCompatible(this) returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.ContextMenus
{
    public partial class ContextMenuManager : MenuManager
    {
        #region Attached Properties

        /// <summary>
        /// Lets markup name the owner explicitly; it defaults to null, so Attach then falls back to
        /// the DataContext.
        /// </summary>
        public static readonly DependencyProperty CommandAdapterOwnerProperty = DependencyProperty.RegisterAttached("CommandAdapterOwner",
                                                                                    typeof(object), typeof(ContextMenuManager), new PropertyMetadata(null));
        
        public static object GetCommandAdapterOwner(DependencyObject obj)
        {
            return obj.CheckedGetValue(CommandAdapterOwnerProperty);
        }

        public static void SetCommandAdapterOwner(DependencyObject obj, object value)
        {
            obj.CheckedSetValue(CommandAdapterOwnerProperty, value);
        }

        #endregion

      
        #region Properties and Constructors 

        public ContextMenuManager(ContextMenuDefinitionManager menuDefinitionManger, System.Type context, params System.Type[] panelViewModel) : base(menuDefinitionManger, context, panelViewModel)
        {
        }

        public ICommandAdapterOwner CommandAdapterOwner { get; set; }
        #endregion
        public void Attach(FrameworkElement element)
        {
            element.AssertParameterNotNull("element");
            // A new ContextMenu is created only when none exists, so an existing one is reused.
            if (element.ContextMenu == null)
                element.ContextMenu = new ContextMenu();
            // If neither value implements ICommandAdapterOwner, CommandAdapterOwner becomes null;
            // it is assigned before base.Attach builds the items.
            CommandAdapterOwner = GetCommandAdapterOwner(element) as ICommandAdapterOwner
                                  ?? element.DataContext as ICommandAdapterOwner ;
            
            // No container manager is passed, so ContainerManager is null and no perspective
            // subscription is made.
            base.Attach(element.ContextMenu);
           
        }

        protected override IEnumerable<MenuDefinitionBase> MenuDefinitions
        {
           
            get
            {
                // The query is deferred, so it filters again each time it is enumerated.
                return from md in base.MenuDefinitions
                                          let cMd = md as IContextMenuDefinition
                                          where cMd == null || cMd.IsCompatible(this)
                       select md;
            }
        }

    }
}
