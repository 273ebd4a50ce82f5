/*
 * Abstract command metadata that, once attached to a managed command, turns a binding built by a
 * subclass into a ShortcutDefinition and registers it with the ShortcutDefinitionManager resolved
 * from the Unity container. On registration it also adds SupportedShortcutType and SupportedPanel
 * metadata to the command. Overridden unregisters the definition and removes exactly those two
 * metadata objects again, which is why all three are kept in fields. Context and PanelViewModel
 * are copied into the definition at registration, so they have to be set before the owner is
 * registered.
 */
namespace Obrivan.UIComposition.Shortcuts
{
    using Commanding;
    using Obrivan.Utils;
    using System;
    using Unity;

    public abstract class Shortcut : CommandMetadata
    {
        ShortcutDefinition definedShortCut;
        SupportedShortcutType supportedShortcutMetadata;
        SupportedPanel supportedPanelMetadata;

        /// <summary>
        /// Supplies the binding for the command; its result goes into the definition and, by
        /// default, decides the shortcut type metadata.
        /// </summary>
        public abstract IShortcutBinding CreateShortcutBinding(IManagedCommand usePreviewBindings);

        /// <summary>
        /// Defaults to the runtime type of the binding, so a null binding fails the assertion here.
        /// </summary>
        protected virtual Type GetShortcutType(IManagedCommand cmd, IShortcutBinding binding)
        {
            return binding.AssertParameterNotNull("binding").GetType();
        }

        /// <summary>
        /// Defaults to the PanelViewModel property; overrides can choose a panel per command.
        /// </summary>
        protected virtual Type GetSupportedPanel(IManagedCommand cmd)
        {
            return this.PanelViewModel;
        }

        public override void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            UnityContainer = container;
            IManagedCommand managedCommand = newOwner.SafeCast<IManagedCommand>(ErrorMessages.MetadataSupportedFor);
            // A definition left from an earlier registration is unregistered first, so the manager
            // loses it before the field is replaced by the new one below.
            if (this.definedShortCut != null)
            {
                container.AssertParameterNotNull("container").Resolve<ShortcutDefinitionManager>().UnregisterShortcut(definedShortCut);
            }
            var shortcutBinding = CreateShortcutBinding(managedCommand);
            this.supportedShortcutMetadata = new SupportedShortcutType(GetShortcutType(managedCommand, shortcutBinding));
            this.supportedPanelMetadata = new SupportedPanel(GetSupportedPanel(managedCommand));
            // A new definition is built on every registration, so the current binding, Context
            // and PanelViewModel reach it.
            this.definedShortCut = new ShortcutDefinition()
            {
                Command = managedCommand,
                Context = Context,
                ShortcutBinding = shortcutBinding,
                PanelViewModel= PanelViewModel
            };
            managedCommand.Metadata.Add(this.supportedPanelMetadata);
            managedCommand.Metadata.Add(this.supportedShortcutMetadata);
            container.AssertParameterNotNull("container").Resolve<ShortcutDefinitionManager>().RegisterShortcut(definedShortCut);
        }

        public override void Overridden(IUnityContainer container, object oldOwner)
        {
            container.AssertParameterNotNull("container").Resolve<ShortcutDefinitionManager>().UnregisterShortcut(this.definedShortCut);
            IManagedCommand @managedCommand = oldOwner.SafeCast<IManagedCommand>(ErrorMessages.MetadataSupportedFor);
            managedCommand.Metadata.Remove(this.supportedPanelMetadata);
            managedCommand.Metadata.Remove(this.supportedShortcutMetadata);
        }
       
        public override bool SupportsMultiple
        {
            get
            {
                return true;
            }
        }
        public Type Context { get; set; }
        public Type PanelViewModel { get; set; }
        public IUnityContainer UnityContainer { get; set; }
    }
}
