/*
 * Extension helpers that move around a TreeViewModelItem tree using Parent links, each node's
 * Items and the root view model's Children. WalkTree uses GetSiblings to search upward from a node
 * until a caller-supplied picker returns a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Obrivan.Utils;

namespace Obrivan.Core {
    public static class TreeViewModelItemHelpers {

        public static IEnumerable<TreeViewModelItem> GetSiblings(this TreeViewModelItem item,  ITreeViewModel rootTreeVM) {
            item = item.AssertParameterNotNull("item");
            rootTreeVM = rootTreeVM.AssertParameterNotNull("rootTreeVM");
            // A node with no parent is at the top level, so its siblings come from the root view
            // model instead of a parent's Items.
            if (item.Parent == null) {
                return rootTreeVM.Children.OfType<TreeViewModelItem>();
            }
            return item.Parent.Items.OfType<TreeViewModelItem>();

        }

        /// <summary>
        /// Unlike Ancestors, this sequence starts with the item itself and then yields each parent
        /// up to the root.
        /// </summary>
        public static IEnumerable<TreeViewModelItem> GetParents(this TreeViewModelItem item ) {

            while (item != null) {
                yield return item;
                item = item.Parent;
            }
        }
        public static TreeViewModelItem WalkTree(this TreeViewModelItem item, ITreeViewModel rootTVM, Func<IEnumerable<TreeViewModelItem>, TreeViewModelItem> getter ) {
            item = item.AssertParameterNotNull("item");
            rootTVM = rootTVM.AssertParameterNotNull("rootTVM");
            getter = getter.AssertParameterNotNull("getter");

            TreeViewModelItem result = null;
            while (result == null && item != null) {
                IEnumerable<TreeViewModelItem> enumerable;

                //if item is expanded, we want this item's children, otherwise we want this item's siblings
                if (item.IsExpanded) {
                    enumerable = item.Items.OfType<TreeViewModelItem>();
                } else {
                    enumerable = item.GetSiblings(rootTVM);
                }
                // A null from getter means no match at this level, so the loop moves to the parent
                // and tries again. It returns null once it passes the root.
                result = getter(enumerable);
                item = item.Parent;
            }
            return result;
        }

    }
}
