using System;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition.ToolBars
{
    /// <summary>
    /// An element of the toolbar ToolBar. Its definitions are kept in the context of that toolbar
    /// type, so each toolbar finds its own elements by perspective.
    /// </summary>
    public abstract class ToolBarElementDefinition : UIElementDefinition
    {
        private Type toolBar;

        protected ToolBarElementDefinition(Type viewModelInterface, Type viewModel, Type viewInterface, Type view)
            : base(viewModelInterface, viewModel, viewInterface, view)
        {
        }

        public Type ToolBar
        {
            get { return toolBar; }
            set
            {
                toolBar = value;
                ContainerContext = value;
            }
        }

        /// <summary>
        /// Position among the toolbar's elements, lowest first.
        /// </summary>
        public int OrderIndex { get; set; }

        /// <summary>
        /// Creates the item put in the toolbar; an element shown through a runtime info returns it,
        /// so the toolbar can detach it again.
        /// </summary>
        public abstract object CreateToolBarItem(IUIElementManager manager, out UIElementRuntimeInfo runtimeInfo);
    }

    /// <summary>
    /// A toolbar element shown as the view of a view model, like a panel.
    /// </summary>
    public class ToolBarControlDefinition<TIViewModel, TViewModel, TIView, TView> : ToolBarElementDefinition
    {
        public ToolBarControlDefinition()
            : base(typeof(TIViewModel), typeof(TViewModel), typeof(TIView), typeof(TView))
        {
        }

        public override object CreateToolBarItem(IUIElementManager manager, out UIElementRuntimeInfo runtimeInfo)
        {
            runtimeInfo = GetRuntimeInfo(manager);
            runtimeInfo.Attacher = (v, rti) => { };
            runtimeInfo.AttachToPanel();
            return runtimeInfo.View;
        }
    }
}
