/*
 * Keeps per-item view state, such as expansion, across the owner tree's item lifetimes. When items
 * are released, their GetState result is stored. When items with the same key are created again,
 * that state is applied back. State is indexed first by the item's value key and then by its Tag.
 */
using System.Collections.Generic;
using Obrivan.Core.Utils;
using Obrivan.Utils;
using System.Runtime.CompilerServices;

namespace Obrivan.Core {
    public class ViewModelStatePersister<T> where T:class{
        private TreeViewModel<T> _owner;
        private readonly WeakReferenceDictionary<object,WeakReferenceDictionary<object,object>> expandStates = new WeakReferenceDictionary<object,WeakReferenceDictionary<object,object>>();

        /// <summary>
        /// Stands in for a null Tag, so items without a Tag still share one slot per value key.
        /// </summary>
        private readonly object @null = new object();
        public ViewModelStatePersister(TreeViewModel<T> owner) {
            Owner = owner;
            Owner.ViewModelItemsCreated += OnViewModelItemsCreated;
            Owner.ViewModelItemsReleased += OnViewModelItemsReleased;
        }

        void OnViewModelItemsReleased(object sender, ViewModelItemEventArgs e) {
            
            foreach (var item in e.Items) {

                var statefulVMI = item as IStatefulViewModelItem;

                if ( statefulVMI == null)
                {
                    continue;
                }

                // Items that implement IUpdateableVMI supply their own ValueKey, and all others
                // are keyed by their wrapped Value. Creation uses the same rule so that the
                // lookups match.
                var valueKey = item.IfIs<IUpdateableVMI, object>(a => a.ValueKey,item.Value);
                //If there is no key, we have no state to set
                if (valueKey == null) {
                    continue;
                }

                var dict = expandStates.GetValueOrCreate(valueKey, _ => new WeakReferenceDictionary<object, object>());
                dict[item.Tag ?? @null] = statefulVMI.GetState();
            }
        }

        void OnViewModelItemsCreated(object sender, ViewModelItemEventArgs e) {
            foreach (var item in e.Items) {

                var statefulVMI = item as IStatefulViewModelItem;

                if ( statefulVMI == null)
                {
                    continue;
                }

                var valueKey = item.IfIs<IUpdateableVMI, object>(a => a.ValueKey, item.Value);
                //If there is no key, we have no state to set
                if (valueKey == null) {
                    continue;
                }


                var statesPerValue = expandStates.GetValueOrCreate(valueKey, _ => new WeakReferenceDictionary<object, object>());
                var state = statesPerValue.GetValueOrDefault(item.Tag??@null, null);

                // A null state means nothing was stored for this value and Tag, so the item keeps
                // its defaults.
                if (state != null) {
                    statefulVMI.ApplyState(state);
                }

            }
        }

        public TreeViewModel<T> Owner {
            get {
                return _owner;
            }
            // Only the field changes here. The event handlers attached in the constructor stay on
            // the first owner.
            set {
                _owner = value;
            }
        }
    }
}
