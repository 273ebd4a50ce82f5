/*
 * Shows a menu entry whose check mark is bound to a Boolean property of some object. The
 * definition holds the property expression and the way to get the object, and CreateMenuItemManger
 * hands it to CheckableMenuItem. CheckableMenuItem builds the MenuItem with that object as
 * DataContext and binds IsChecked to the property's name. Invalidate later re-reads the bound
 * value into the item.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Windows.Data;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.Menus
{
    public class CheckableMenuItemDefinition<TObject> : MenuDefinitionBase
    {
        private Func<TObject> objectGetter;

        #region Properties
        /// <summary>
        /// The binding path is built from this expression's property name and is read against the
        /// object that ObjectGetter returns.
        /// </summary>
        public Expression<Func<TObject, Boolean>> Property { get; set; }

        public Func<TObject> ObjectGetter
        {
            get
            {
                // Without an explicit getter the bound object is resolved from the container each
                // time a menu item is created.
                return objectGetter
                       ?? (() => UnityContainer.Resolve<TObject>());
            }
            set
            {
                objectGetter = value;
            }
        }
        #endregion Properties

        protected override IMenuItemManager CreateMenuItemManger(MenuManager menuManger)
        {
            return new CheckableMenuItem<TObject>(this);
        }

        public override string UniqueName
        {
            get
            {
                // The expression's text is part of the name, so two definitions at the same path
                // with different properties get different names.
                return GetType().GetSimpleAssemblyQualifiedName() + " at " + MenuPath + " prop: " + Property;
            }
        }
    }

    public class CheckableMenuItem<TObject> : BaseMenuItemManager
    {
        private readonly CheckableMenuItemDefinition<TObject> MenuDefinition;

        public CheckableMenuItem(CheckableMenuItemDefinition<TObject> menuDefinition)
            : base(menuDefinition)
        {
            MenuDefinition = menuDefinition;
        }

        public override ItemsControl CreateMenuItem()
        {
            // ObjectGetter runs once per created item, so a getter set later does not affect items
            // already built.
            var item = new MenuItem
                       {
                           Header = Header,
                           IsCheckable = true,
                           DataContext = MenuDefinition.ObjectGetter.Invoke(),
                       };
            item.SetBinding(MenuItem.IsCheckedProperty,
                            new Binding(MenuDefinition.Property.GetPropertyName()));
            return item;
        }

        public override void Invalidate()
        {
            var mi = MenuControl as MenuItem;
            // Does nothing while the control has not been created or is not a MenuItem.
            if (mi == null) return;

            // Refreshes the check mark from the bound property, for changes the binding was not
            // notified about.
            mi.GetBindingExpression(MenuItem.IsCheckedProperty).IfNotNull(a => a.UpdateTarget());
        }

        public override Boolean DefaultItemVisibility
        {
            get { return true; }
        }
    }
}
