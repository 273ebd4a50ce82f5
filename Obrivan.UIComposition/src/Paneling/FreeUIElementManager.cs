/*
 * Creates views for view models outside any panel layout, finding element definitions by a fixed
 * context type in the definition manager. Both CreateUIElement overloads resolve a definition and
 * go through GetUIElementRuntimeInfo. That method builds the runtime information, marks it
 * attached with a do-nothing attacher and raises PanelContainerCreated. That event is the only one
 * kept: handlers given to the other events are discarded and never called.
 */
using System;
using System.Windows;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace Obrivan.UIComposition.Paneling
{
    public class FreeUIElementManager : IUIElementManager
    {
        public FreeUIElementManager(UIDefinitionManager definitionManager,
                Type context)
        {
            DefinitionManager = definitionManager;
            Context = context;
        }

        public object CreateUIElement(object viewModel)
        {
            viewModel = viewModel.AssertParameterNotNull("viewModel");
            UIElementDefinition definition = null;
            // ToDictionary throws when two definitions in the context share the same view-model
            // interface.
            var contextVMs = DefinitionManager.GetDefinitionsByContext(Context).ToDictionary(d => d.IViewModel);
            // The first interface of the view model's type that has a definition wins, and Any
            // stops there, so definition holds that match. Example: a view model implementing IA
            // and IB, with only IB defined, uses IB's definition.
            if (!viewModel.GetType().GetInterfaces().Any(i => contextVMs.TryGetValue(i, out definition)))
            {
                throw new ElementManagerException("View Not Found");
            }

            return GetUIElementRuntimeInfo(definition, viewModel).View;
        }

        public object CreateUIElement<TViewModel>()
        {
            // Looks up by the type argument directly, unlike the other overload, which matches the
            // interfaces of an instance.
            var definition = DefinitionManager.GetElementDefinition(Context, typeof(TViewModel));
            return GetUIElementRuntimeInfo(definition).View;
        }

        public UIElementRuntimeInfo GetUIElementRuntimeInfo(UIElementDefinition definition, object viewModel = null)
        {
            definition = definition.AssertParameterNotNull("definition");
            var runtimeInfo = definition.GetRuntimeInfo(this, viewModel);
            runtimeInfo.PanelInformation 
                            = new PanelInformation 
                                    {
                                        RuntimeInfo = runtimeInfo,
                                        IsAttached = true
                                    };
            // The attacher does nothing, since a free element is not placed into any panel
            // container.
            runtimeInfo.Attacher = (s, o) => { };
            runtimeInfo.AttachToPanel();

            panelContainerCreated.RaiseIfExits(
                            this, 
                            new UIElementManagerEventArgs(this, runtimeInfo.PanelInformation));

            return runtimeInfo;
        }

        public Type Context { get; private set; }

        public UIDefinitionManager DefinitionManager { get; private set; }


        public event EventHandler<UIElementManagerEventArgs> ContainerAttached
        {
            add
            {
                
            }
            remove
            {
                
            }
        }

        EventHandler<UIElementManagerEventArgs> panelContainerCreated;
        public event EventHandler<UIElementManagerEventArgs> PanelContainerCreated
        {
            add 
            {
                // Lock-free add: read the current delegate, combine it with the new handler, and
                // store the result with CompareExchange only if the field still holds what was
                // read. Otherwise another thread changed the field, and the loop retries with the
                // new value, so no handler is lost. Example: threads adding H1 and H2 at once both
                // read null; one stores H1, the other's exchange fails, so it rereads H1 and
                // stores H1 plus H2.
                do
                {
                    var originalContainerCreated = panelContainerCreated;
                    var appendResult = Delegate.Combine(originalContainerCreated, value);

                    var replacedContainerCreated 
                            = (EventHandler<UIElementManagerEventArgs>) 
                            Interlocked.CompareExchange(
                                            ref panelContainerCreated, 
                                            (EventHandler<UIElementManagerEventArgs>)appendResult, 
                                            originalContainerCreated);
                    if (replacedContainerCreated == originalContainerCreated)
                        break;
                } while (true);
            }
            remove 
            {
                // Same retry loop as add, using Delegate.Remove; removing a handler that is not
                // present leaves the list as it was.
                do
                {
                    var originalContainerCreated = panelContainerCreated;
                    var appendResult = Delegate.Remove(originalContainerCreated, value);

                    var replacedContainerCreated
                            = (EventHandler<UIElementManagerEventArgs>)
                                Interlocked.CompareExchange(
                                                ref panelContainerCreated,
                                                (EventHandler<UIElementManagerEventArgs>)appendResult, 
                                                originalContainerCreated);
                    if (replacedContainerCreated == originalContainerCreated)
                        break;
                } while (true);
                
            }
        }

        public event EventHandler<UIElementManagerEventArgs> PerspectiveChanged
        {
            add
            {
                
            }
            remove
            {
                
            }
        }

        public event EventHandler<UIElementManagerEventArgs> PanelRemoved
        {
            add
            {

            }
            remove
            {

            }
        }
    }
}
