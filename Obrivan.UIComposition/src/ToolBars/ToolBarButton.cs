using System;
using System.Collections.Generic;
using Obrivan.UIComposition.Commanding;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.ToolBars
{
    /// <summary>
    /// Command metadata that puts its command on the toolbar TToolBar: when the command is
    /// registered a button definition is registered with the UIDefinitionManager, and removed again
    /// when the metadata is overridden.
    /// </summary>
    public class ToolBarButton<TToolBar> : CommandMetadata
    {
        private ToolBarElementDefinition definition;

        /// <summary>
        /// When set, the button runs the command with the value this returns.
        /// </summary>
        public Func<object> CommandParameter { get; set; }

        public int OrderIndex { get; set; }

        public IEnumerable<Type> SupportedPerspectives { get; set; }

        public override bool SupportsMultiple
        {
            get { return true; }
        }

        protected virtual ToolBarElementDefinition CreateElementDefinition(IManagedCommand cmd)
        {
            return new ToolBarButtonDefinition
            {
                Command = CommandParameter != null ? cmd.CreateCommandWrapper(o => CommandParameter(), null) : cmd,
                Content = cmd.Metadata.GetValue<DisplayName, string>(d => d.Name) ?? cmd.ToString(),
                OrderIndex = OrderIndex,
                SupportedPerspectives = SupportedPerspectives,
                ToolTip = cmd.Metadata.GetValue<ToolTip, string>(t => t.DisplayText),
                ToolBar = typeof(TToolBar)
            };
        }

        public override void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            var cmd = newOwner.SafeCast<IManagedCommand>(ErrorMessages.MetadataSupportedFor);
            var definitionManager = container.AssertParameterNotNull("container").Resolve<UIDefinitionManager>();
            if (definition != null)
                definitionManager.UnregisterUIElement(definition);
            definition = CreateElementDefinition(cmd);
            definitionManager.RegisterUIElement(definition);
        }

        public override void Overridden(IUnityContainer container, object oldOwner)
        {
            if (definition == null) return;
            container.AssertParameterNotNull("container").Resolve<UIDefinitionManager>().UnregisterUIElement(definition);
            definition = null;
        }

        public override object Clone()
        {
            return ReflectionUtils.CloneByProperties(this);
        }
    }
}
