/*
 * Metadata that ties a definition owner to a predefined DongoureSet. When the owner is registered,
 * a removal action is built for that owner and added to the set keyed by DongoureSetCode in the
 * UIConfigurator, so disabling the set later runs those removals. Overrides are ignored, and
 * several instances may sit on one owner.
 */
using System;

using Obrivan.Utils;

using Unity;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition.ContextMenus;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.UIComposition.Commanding;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class PredefinedDongoureAction : IDefinitionMetadata
    {
        public PredefinedDongoureAction()
        {
        }

        public PredefinedDongoureAction(object featureSetCode)
        {
            DongoureSetCode = featureSetCode;
        }

        public object DongoureSetCode { get; set; }

        #region IDefinitionMetadata Members

        public bool SupportsMultiple
        {
            get { return true; }
        }

        /// <summary>
        /// AddActionToDongoureSet creates the set on first use, so a code needs no prior
        /// declaration; a null from CreateAction is stored and then skipped when the set is
        /// disabled.
        /// </summary>
        public void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            container.AssertParameterNotNull("container").Resolve<UIConfigurator>().AddActionToDongoureSet(DongoureSetCode, CreateAction(newOwner));
        }

        public void Overridden(IUnityContainer container, object oldOwner)
        {
        }

        public virtual IUIConfigAction CreateAction(object owner)
        {
            // Owner kinds are tried in the order command, UI element definition, context menu
            // definition, menu definition; the first non-null result wins, and an owner of none of
            // these kinds yields null.
            return owner.IfIs<IManagedCommand, IUIConfigAction>(a => CreateActionForCommand(a), null)
                ?? owner.IfIs<UIElementDefinition, IUIConfigAction>(a => CreateActionForUIDefinition(a), null)
                ?? owner.IfIs<IContextMenuDefinition, IUIConfigAction>(a => CreateActionForContextMenuDefinition(a), null)
                ?? owner.IfIs<MenuDefinitionBase, IUIConfigAction>(a => CreateActionForMenuDefinition(a), null);
        }

        /// <summary>
        /// The cast means a context menu definition that does not derive from MenuDefinitionBase
        /// throws InvalidCastException here.
        /// </summary>
        static private IUIConfigAction CreateActionForContextMenuDefinition(IContextMenuDefinition a)
        {
            return RemoveContextMenuDefinitionAction.FromDefinition((MenuDefinitionBase)a);
        }

        private static IUIConfigAction CreateActionForMenuDefinition(MenuDefinitionBase a)
        {
            return RemoveMenuDefinitionAction.FromDefinition(a);
        }

        private static IUIConfigAction CreateActionForUIDefinition(UIElementDefinition a)
        {
            return RemoveUIElementAction.FromDefinition(a);
        }

        public static IUIConfigAction CreateActionForCommand(IManagedCommand cmd)
        {
            return RemoveCommandAction.FromCommand(cmd);
        }

        /// <summary>
        /// A context menu definition passes this check only through MenuDefinitionBase.
        /// </summary>
        public bool IsContainerSupported(object container)
        {
            return container is IManagedCommand
                || container is UIElementDefinition
                || container is MenuDefinitionBase;
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            return this.CloneByProperties<PredefinedDongoureAction>();
        }

        #endregion ICloneable Members
    }
}
