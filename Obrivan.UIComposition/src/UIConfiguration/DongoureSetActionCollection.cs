/*
 * Collects pairs of an id and a UI configuration action, then registers each pair with the
 * UIConfigurator resolved from a Unity container. A collection may carry a default DongoureId,
 * which is used whenever an action is added without an id. Pairs keep insertion order, and
 * RegisterAll forwards them in that order.
 */
using Unity;
using Obrivan.Utils;
using System;
using System.Collections.Generic;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class DongoureSetActionCollection : IEnumerable<Tuple<object, IUIConfigAction>>
    {
        private readonly List<Tuple<object, IUIConfigAction>> featureActions = new List<Tuple<object, IUIConfigAction>>();

        public DongoureSetActionCollection(object featureId = null)
        {
            DongoureId = featureId;
        }

        /// <summary>
        /// Stores the given id, or DongoureId when the given one is null; with both null it throws
        /// ArgumentException. Example: with default "X", Add(null, a) stores ("X", a) and Add("Y",
        /// b) stores ("Y", b).
        /// </summary>
        public void Add(object featureId, IUIConfigAction action)
        {
            if (featureId == null && DongoureId == null)
            {
                throw new System.ArgumentException("If the default feature id is null then you must specify the feature id when adding an action to the collection");
            }

            featureActions.Add(Tuple.Create(featureId ?? DongoureId, action));
        }

        /// <summary>
        /// Copies the child's pairs with their ids already resolved, so the child's default id wins
        /// over this one's; the child is not changed.
        /// </summary>
        public void Add(DongoureSetActionCollection childCollection)
        {
            childCollection = childCollection.AssertParameterNotNull("childCollection");
            foreach (var childTuple in childCollection.featureActions)
            {
                featureActions.Add(childTuple);
            }
        }

        /// <summary>
        /// Throws ArgumentException when this collection has no default id.
        /// </summary>
        public void Add(IUIConfigAction action)
        {
            Add(DongoureId, action);
        }

        public object DongoureId { get; private set; }

        #region IEnumerable<Tuple<object,IUIConfigAction>> Members

        public System.Collections.Generic.IEnumerator<Tuple<object, IUIConfigAction>> GetEnumerator()
        {
            return featureActions.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return featureActions.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Resolves one UIConfigurator and passes every pair in insertion order; duplicates are
        /// passed as often as they were added.
        /// </summary>
        public void RegisterAll(Unity.IUnityContainer unity)
        {
            unity = unity.AssertParameterNotNull("unity");

            var configurator = unity.Resolve<UIConfigurator>();
            foreach (var cfg in this)
            {
                configurator.AddActionToDongoureSet(cfg.Item1, cfg.Item2);
            }
        }
    }
}
