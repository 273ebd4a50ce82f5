/*
 * Groups UI element definitions under an optional name, perspective list and container context,
 * and pushes those settings down into the definitions and nested collections it merges.
 * Perspectives are prepended to whatever the target already lists, while a non-null context
 * replaces the target's context outright. Registration sends subpanel definitions and plain UI
 * elements to separate UIDefinitionManager calls. Metadata registration stores each metadata item
 * under the definition's ContainerContext and IViewModel, so it uses the context that merging has
 * already set.
 */
using System.Collections.Generic;
using System.Linq;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.UIComposition.Common;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Paneling
{
    public class UIDefinitionCollection : DefinitionCollection<UIElementDefinition, UIDefinitionManager>
    {
        /// <summary>
        /// Used only by ToString, so a named collection shows its name when displayed or traced.
        /// </summary>
        private readonly string name;

        private IEnumerable<System.Type> perspectives;
        private System.Type context;

        public UIDefinitionCollection(string Name = null, System.Type Context = null, MetadataCollection Metadata = null, IEnumerable<System.Type> Perspectives = null)
            : base(Metadata)
        {
            name = Name;
            perspectives = Perspectives;
            context = Context;
        }

        public override string ToString()
        {
            return name ?? base.ToString();
        }

        public override void MergeWithDefinition(UIElementDefinition definition)
        {
            // Only override (i.e. set if not available) the definition items that can
            // be overridden. Also some definition items may have default values, which
            // are set in the runtime (Perspectives)
            definition = definition.AssertParameterNotNull("definition");

            base.MergeWithDefinition(definition);

            // Collection perspectives come first; for example, collection [A] merged into a
            // definition listing [B] gives [A, B], and a definition with none gives [A].
            if (perspectives != null)
            {
                definition.SupportedPerspectives =
                    perspectives.Concat(definition.SupportedPerspectives ?? Enumerable.Empty<System.Type>()).ToArray();
            }
            if (context != null)
            {
                // This is an override, not a default!
                definition.ContainerContext = context;
            }
        }

        public override void MergeWithSubCollection(DefinitionCollection<UIElementDefinition, UIDefinitionManager> definition)
        {
            // Settings pass down one level at a time: a nested collection takes these perspectives
            // and this context, and then hands them on when its own definitions are merged.
            base.MergeWithSubCollection(definition);

            // Add my stuff
            var def = definition.SafeCast<UIDefinitionCollection>("The expected type was {0}");

            if (perspectives != null)
            {
                def.perspectives =
                    perspectives.Concat(def.perspectives ?? Enumerable.Empty<System.Type>()).ToArray();
            }
            if (context != null)
            {
                // This is an override, not a default!
                def.context = context;
            }
        }

        protected override void Register(UIDefinitionManager service, UIElementDefinition definition)
        {
            service = service.AssertParameterNotNull("service");

            // A SubpanelDefinition takes the subpanel path, and every other definition falls
            // through to RegisterUIElement.
            definition.CaseType((SubpanelDefinition a) => service.RegisterSubpanel(a))
                .Default(a => service.RegisterUIElement(a));
        }

        protected override void OverrideMetadata(UIDefinitionManager service, UIElementDefinition definition)
        {
            service = service.AssertParameterNotNull("service");
            definition = definition.AssertParameterNotNull("definition");

            // Each metadata item is registered separately, keyed by the definition's
            // ContainerContext and IViewModel.
            foreach (var item in definition.Metadata)
                service.AddMetadata(definition.ContainerContext, definition.IViewModel, item);
        }
    }
}
