/*
 * Declares runtime information that can be attached to a WPF ToolBar.
 */
using System.Windows.Controls;
using Unity;

namespace Obrivan.UIComposition.ToolBars
{
    public interface IToolBarRuntimeInfo
    {
        void AttachToolBar(ToolBar toolBar);
    }
}
