/*
 * Applies shortcut definitions to a WPF element as input bindings and keeps them in step with the
 * ShortcutDefinitionManager. Attach stores the element, records this manager on it through an
 * attached property and builds the bindings; each ShortcutsChanged event then removes the bindings
 * recorded last time and builds them again. Definitions are chosen by Context and by the
 * interfaces of the configured panel view model types. Each binding goes either into the element's
 * InputBindings or into a preview collection kept on the element by Command.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace Obrivan.UIComposition.Shortcuts
{
    using System.Collections.Generic;
    using Controls.AttachedProperties;
    using FrameworkElement = System.Windows.FrameworkElement;
    using ContextMenus;
    using Obrivan.Utils;

    public class ShortcutManager
    {
        public static readonly DependencyProperty ShortcutManagerProperty =
            DependencyProperty.RegisterAttached("ShortcutManager", typeof(ShortcutManager), typeof(ShortcutManager), new PropertyMetadata(null));

        public ShortcutManager(ShortcutDefinitionManager definitionManager, Type context, params Type[] panelViewModels)
        {
            Context = context;
            PanelViewModels = panelViewModels;
            DefinitionManager = definitionManager;
            WeakEventListener.Add(this, a => a.DefinitionManager_ShortcutsChanged(), a => definitionManager.ShortcutsChanged += a.Handler, a => definitionManager.ShortcutsChanged -= a.Handler);
        }

        public Type Context
        {
            get;
            private set;
        }
        public IEnumerable<Type> PanelViewModels { get; private set; }
        public ShortcutDefinitionManager DefinitionManager { get; private set; } 
        protected FrameworkElement Panel { get; set; }

        protected IEnumerable<InputBinding> InputBindings { get; set; }

        /// <summary>
        /// Attach has to have run before this handler does, because removal reads Panel and the
        /// bindings recorded by the last registration.
        /// </summary>
        private void DefinitionManager_ShortcutsChanged()
        {
            UnRegisterShorcuts();
            RegisterShortcutsInControl();
        }

        public static ShortcutManager GetShortcutManager(DependencyObject obj)
        {
            return (ShortcutManager) obj.CheckedGetValue(ShortcutManagerProperty);
        }

        public static void SetShortcutManager(DependencyObject obj, ShortcutManager value)
        {
            obj.CheckedSetValue(ShortcutManagerProperty, value);
        }

        public void Attach(FrameworkElement element)
        {
            Panel = element;
            SetShortcutManager(element, this);
            RegisterShortcutsInControl();
        }

        private void UnRegisterShorcuts()
        {
            // Each recorded binding is removed from both collections, since the recorded list
            // holds normal and preview bindings together.
            InputBindings.ForEach(Panel.InputBindings.Remove);
            var previewBindings = Command.GetPreviewInputBindings(Panel);
            if (previewBindings == null)
                return;
            InputBindings.ForEach(previewBindings.Remove);
        }

        public IEnumerable<ShortcutDefinition> GetShortcutsByPanel(IEnumerable<Type> panelViewModels)
        {
            // With no types, or types with no interfaces, DefaultIfEmpty supplies one null, so the
            // manager is still queried once with a null interface. The first Distinct queries an
            // interface shared by several view models only once; the second drops a definition
            // returned for more than one interface.
            return panelViewModels.EmptyIfNull()
                .SelectMany(ReflectionUtils.GetAllInterfaces)
                .Distinct().DefaultIfEmpty(null)
                .SelectMany(@interface => DefinitionManager.GetShortcutsByPanel(Context, @interface)).Distinct();
        }

        private void RegisterShortcutsInControl()
        {
            var shortcuts = GetShortcutsByPanel(PanelViewModels); 
            // The owner attached through ContextMenuManager wins, the panel's DataContext is the
            // fallback, and the result is null when neither is an ICommandAdapterOwner.
            var adapterOwner = ContextMenuManager.GetCommandAdapterOwner(Panel) as ICommandAdapterOwner ?? Panel.DataContext as ICommandAdapterOwner;
            // ToList runs CreateBinding once per definition, so both queries below and the
            // recorded list share the same binding instances.
            var inputBindings =
                shortcuts.Where(a => a.CanCreateBinding(adapterOwner)).Select(
                    a => new { InputBinding = a.CreateBinding(adapterOwner), 
                        a.ShortcutBinding }).ToList();
            (from b in inputBindings
             let kBinding = b.ShortcutBinding as ShortcutBindingBase
             where kBinding == null || !kBinding.UsePreviewEvents
             select b.InputBinding).ForEach(a => Panel.InputBindings.Add(a));

            // A preview collection is created and stored on the panel only when none exists yet;
            // otherwise the existing one is added to.
            var previewBindings = Command.GetPreviewInputBindings(Panel) ;
            if (previewBindings == null)
                Command.SetPreviewInputBindings(Panel,
                    previewBindings = new InputBindingCollection());
            (from b in inputBindings
             let kBinding = b.ShortcutBinding as ShortcutBindingBase
             where kBinding != null && kBinding.UsePreviewEvents
             select b.InputBinding).ForEach(a => previewBindings.Add(a)); 

            InputBindings = inputBindings.Select(a => a.InputBinding).ToList();
        }
    }
}
