/*
 * Groups menu definitions so that a shared menu path and perspective list reach each definition
 * and nested collection merged into it. MergeWithSubCollection hands this collection's prefix and
 * perspectives down to a nested collection. MergeWithDefinition then applies the accumulated
 * values to a definition, so nested collections build paths from the outside in. Registration goes
 * to the menu definition manager, and overriding metadata is not supported.
 */
using Obrivan.UIComposition.Common;
using Obrivan.Utils;
using System.Linq;
using System;

using System.Collections.Generic;
namespace Obrivan.UIComposition.Menus
{
    public class MenuDefinitionCollection : DefinitionCollection<MenuDefinitionBase, MenuDefinitionManager>
    {
        private MenuPath menuPath;
        private IEnumerable<Type> perspectives;
        public MenuDefinitionCollection(
            MenuPath MenuPath = null,
            IEnumerable<Type> Perspectives = null, 
            MetadataCollection Metadata = null) : base(Metadata)
        {
            menuPath = MenuPath;
            perspectives = Perspectives;
        }

        public override void MergeWithDefinition(MenuDefinitionBase definition)
        {
            definition.AssertParameterNotNull("definition");
            base.MergeWithDefinition(definition);
            if (menuPath != null)
            {
                // Puts the collection's path in front: a collection path File and a definition
                // path Open give File followed by Open.
                definition.MenuPath = new MenuPath { menuPath, definition.MenuPath };
            }
            // A definition without its own perspectives takes only the collection's, not the
            // catch-all that its getter gives. The array is materialised so later changes to this
            // collection do not alter the result.
            if (perspectives != null)
                definition.Perspectives =
                    new DynamicTypeCollection((definition.perspectives ?? Enumerable.Empty<Type>()).Concat(perspectives).ToArray());
        }
        public override void MergeWithSubCollection(DefinitionCollection<MenuDefinitionBase, MenuDefinitionManager> definition)
        {
            base.MergeWithSubCollection(definition);
            MenuDefinitionCollection castedSubDefinition = definition.SafeCast<MenuDefinitionCollection>(ErrorMessages.UnexpectedDefinitionCollectionType);
            if (menuPath != null)
            {
                // The outer path goes first, so an outer File and an inner Recent give the inner
                // collection File then Recent, which it prefixes onto its definitions in
                // MergeWithDefinition.
                castedSubDefinition.menuPath = new MenuPath { menuPath, castedSubDefinition.menuPath };
            }
            // Outer perspectives come first, and a null list on either side counts as empty.
            castedSubDefinition.perspectives = (perspectives ?? Enumerable.Empty<Type>()).Concat(castedSubDefinition.perspectives ?? Enumerable.Empty<Type>());
        }
        protected override void Register(MenuDefinitionManager service, MenuDefinitionBase definition)
        {
            service.AssertParameterNotNull("service").RegisterMenuDefinition(definition.AssertParameterNotNull("definition"));
        }

        protected override void OverrideMetadata(MenuDefinitionManager service, MenuDefinitionBase definition)
        {
            // Metadata of menu definitions cannot be overridden through this collection, so every
            // call throws.
            throw new NotSupportedException();
        }
    }

}
