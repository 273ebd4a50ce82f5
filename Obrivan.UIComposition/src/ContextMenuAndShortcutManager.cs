/*
 * Binds a framework element to a context-menu manager and a shortcut manager that share one
 * context type and one set of panel view-model types. Both managers are built from definition
 * managers resolved from the Unity container. They are attached to the element either at once or
 * later through Attach. CreateAndAttach defers attachment and instead re-attaches both managers
 * each time the element's data context changes.
 */
using System;
using System.Windows;

using Obrivan.UIComposition.ContextMenus;
using Obrivan.UIComposition.Shortcuts;
using Obrivan.Utils;

using Unity;

namespace Obrivan.UIComposition
{
    public class ContextMenuAndShortcutManager
    {
        public ContextMenuAndShortcutManager(FrameworkElement element, IUnityContainer unity, Type context, params Type[] panelViewModel)
            : this(element, unity, context, true, panelViewModel)
        {
        }

        public ContextMenuAndShortcutManager(FrameworkElement element, IUnityContainer unity, Type context, bool autoAttach, params Type[] panelViewModel)
        {
            element.AssertParameterNotNull("element");
            unity.AssertParameterNotNull("unity");
            // context is not checked and is handed unchanged to both managers.
            panelViewModel.AssertParameterNotNull("panelViewModel");

            Element = element;

            ContextMenuManager = new ContextMenuManager(unity.Resolve<ContextMenuDefinitionManager>(), context, panelViewModel);
            ShortcutManager = new ShortcutManager(unity.Resolve<ShortcutDefinitionManager>(), context, panelViewModel);

            if (autoAttach)
            {
                Attach();
            }
        }

        public void Attach()
        {
            ContextMenuManager.Attach(Element);
            ShortcutManager.Attach(Element);
        }

        public ContextMenuManager ContextMenuManager { get; private set; }

        public ShortcutManager ShortcutManager { get; private set; }

        public static ContextMenuAndShortcutManager CreateAndAttach(FrameworkElement element, IUnityContainer unity, Type context, params Type[] panelViewModel)
        {
            var mgr = new ContextMenuAndShortcutManager(element, unity, context, false, panelViewModel);
            // The handler is never removed, so the element's event keeps the manager reachable,
            // and nothing is attached until the first DataContextChanged is raised.
            element.DataContextChanged += (s, e) => mgr.Attach();
            return mgr;
        }

        public FrameworkElement Element { get; private set; }



    }
}
