/*
 * Pairs a shortcut binding with the command it triggers, plus optional panel view model and
 * context types. Display text comes from the owning ShortcutDefinitionManager, attached through
 * Register. Creating a WPF InputBinding is passed on to the binding together with this command.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Obrivan.Metadata.ScmlParser;
using Unity;
using Obrivan.UIComposition.ContextMenus;
using Obrivan.UIComposition.Shortcuts.ShortcutBindings;

namespace Obrivan.UIComposition.Shortcuts {
    //Intentionally not a [ContainerConfigurationMember], as the 
    //   ShortcutDefinition always gets instanciated by the ShortcutDefinitionManager
    //   and is only allowed to be instanciated from there.
    public class ShortcutDefinition {

        private IShortcutBinding shortcutBinding;
        private ICommand commmand;
        private Type panelViewModel;
        private Type context;
        private ShortcutDefinitionManager definitionManager;

        internal ShortcutDefinition() {
        }
        [ScmlPropertyInfo(SerializePrivate = true)]
        public IShortcutBinding ShortcutBinding { get { return shortcutBinding; } internal set { shortcutBinding = value; } }
        /// <summary>
        /// Returns null until Register has supplied a manager.
        /// </summary>
        public string DisplayName {
            get {
                if (DefinitionManager != null) {
                    return DefinitionManager.GetBindingDisplayName(ShortcutBinding);
                }
                return null;
            }
        }
        public ICommand Command { get { return commmand; } internal set { commmand = value; } }
        public Type PanelViewModel { get { return panelViewModel; } set{panelViewModel = value;} }
        public Type Context { 
            get { 
                return context;
            } 
            set {
                context = value;
            }
        }

		/// <summary>
		/// ShortcutBinding must be set first; the binding builds the InputBinding from Command and
		/// the adapter owner.
		/// </summary>
		public InputBinding CreateBinding(ICommandAdapterOwner cmdAdapterOwner) {
			return ShortcutBinding.CreateBinding(Command,cmdAdapterOwner);
		}
		public bool CanCreateBinding(ICommandAdapterOwner cmdAdapterOwner) {
			return ShortcutBinding.CanCreateBinding(Command,cmdAdapterOwner);
		}
        public ShortcutDefinitionManager DefinitionManager {
            get {
                return definitionManager;
            }
            internal set {
                definitionManager = value;
            }
        }
        /// <summary>
        /// Outside this assembly this is the only way to set DefinitionManager, since its setter is
        /// internal.
        /// </summary>
        public void Register(ShortcutDefinitionManager definitionManager) {
            DefinitionManager = definitionManager;
        }

        /// <summary>
        /// Needs ShortcutBinding to be set, because it reads the binding's own DisplayName rather
        /// than the manager's text.
        /// </summary>
        public override string ToString() {
            return Command + " " + ShortcutBinding.DisplayName;
        }
    }
}
