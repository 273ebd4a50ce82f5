/*
 * Menu definitions register their metadata with a Unity container and act as factories for menu
 * item managers. Each GetMenuItemManger call asks the subclass's CreateMenuItemManger for a
 * manager and keeps only a weak reference to it. Invalidate passes invalidation on to the managers
 * that are still alive and prunes the ones that have been collected. MenuDefinition supplies a
 * SimpleMenuItemManager built from its container, and a UniqueName made of its type, path and
 * command.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Windows.Input;
using Obrivan.UIComposition.Common;
using Obrivan.UIComposition.Shortcuts;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.Menus
{
    /// <summary>
    /// A factory definition of context menu item
    /// </summary>
    public abstract class MenuDefinitionBase : IDefinition, IMetadataOwner, IInvalidateableObject
    {

        /// <summary>
        /// Weak references let managers be garbage collected while the definition lives on; entries
        /// for dead managers stay in the list until the next Invalidate.
        /// </summary>
        private readonly List<WeakReference> managers = new List<WeakReference>();

        /// <summary>
        /// Header can be null and a code will be generated from path.
        /// </summary>
        public string Header { get; set; }

        public string InputGesture { get; set; }

        public string ToolTip { get; set; }

        public MenuPath MenuPath { get; set; }

        public Type Context { get; set; }

        /// <summary>
        /// When no perspectives are set, the item applies to the single base type IPerspective.
        /// </summary>
        public IEnumerable<Type> Perspectives
        {
            get { return perspectives ?? new[] { typeof(IPerspective) }; }
            set { perspectives = value; }
        }
        internal IEnumerable<Type> perspectives;

        public Type PanelViewModel { get; set; }

        public IUnityContainer UnityContainer { get; private set; }

        public abstract string UniqueName { get; }

        /// <summary>
        /// Run this before GetMenuItemManger, because MenuDefinition's factory passes the
        /// UnityContainer stored here to the new manager.
        /// </summary>
        public virtual void RegisterDefinition(IUnityContainer unityContainer)
        {
            UnityContainer = unityContainer;
            Metadata.Owner = this;
            Metadata.Register(unityContainer);
        }

        public override string ToString()
        {
            return MenuPath.ToString();
        }

        public MetadataCollection Metadata
        {
            get
            {
                return metadata ?? (metadata = MetadataCollection.Empty);
            }
            set { metadata = value; }
        }
        private MetadataCollection metadata;

        public void Invalidate()
        {
            // Compacts the list in place while invalidating. For [A alive, B dead, C alive], A
            // keeps slot 0 and realIndex becomes 1; B is skipped; C moves to slot 1 and realIndex
            // becomes 2; RemoveRange(2, 1) then drops the stale tail.
            var realIndex = 0;
            for (var index = 0; index < managers.Count; index++)
            {
                var weakman = managers[index];
                var man = weakman.Target as IInvalidateableObject;
                // Copying before the liveness check is safe, because a dead entry's slot is reused
                // by the next live one or removed by the final RemoveRange.
                if(realIndex != index)
                    managers[realIndex] = weakman; //removing dead objects with shift
                if(man!=null)
                {
                    man.Invalidate();
                    realIndex++;
                }
            }
            managers.RemoveRange(realIndex, managers.Count - realIndex);
        }

        internal protected IEnumerable<WeakReference> Managers
        {
            get
            {
                return managers;
            }
        }

        public IMenuItemManager GetMenuItemManger(MenuManager menuManger)
        {
            var manager = CreateMenuItemManger(menuManger);
            // Tracked so later Invalidate calls reach this manager for as long as something else
            // keeps it alive.
            managers.Add(new WeakReference(manager));
            return manager;
        }

        protected abstract IMenuItemManager CreateMenuItemManger(MenuManager menuManger);

        public bool MetadataOnly { get; set; }
    }

    /// <summary>
    /// A factory definition of context menu item
    /// </summary>
    public class MenuDefinition : MenuDefinitionBase
    {

        /// <summary>
        /// If given shortcut will be used to represent the menu otherwise will be rendered as normal section
        /// </summary>
        public ShortcutDefinition ShortcutDefinition { get; set; }

        /// <summary>
        /// Command to execute
        /// </summary>
        public virtual ICommand Command { get; set; }

        protected override IMenuItemManager CreateMenuItemManger(MenuManager menuManger)
        {
            return new SimpleMenuItemManager(this, UnityContainer);
        }

        public override string UniqueName
        {
            // Built from the type, the MenuPath text and the command's ToString; a null Command
            // adds nothing after "cmd".
            get { return ReflectionUtils.GetSimpleAssemblyQualifiedName(GetType()) + " at " + this.MenuPath + " cmd " + Command; }
        }
    }
}
