using System;

namespace Obrivan.UIComposition.ToolBars
{
    /// <summary>
    /// A toolbar the ToolBarManager shows; its elements are the ToolBarElementDefinitions whose
    /// ToolBar is the same type.
    /// </summary>
    public interface IToolBarDefinition : IMetadataOwner
    {
        Type ToolBar { get; }
    }
}
