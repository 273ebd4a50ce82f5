/*
 * Maps a control's exact runtime type to a compiled delegate that wraps the control in a drag-drop
 * adapter. The static constructor registers ListBox and TreeView. Register builds an expression
 * tree that calls the adapter constructor taking the origin type. GetAdapter looks the delegate up
 * by origin.GetType(), so a subclass of a registered control has no entry of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Obrivan.Utils;

namespace Obrivan.Core.DragDropUtil
{
    public static class DragSourceAdapterFactory
    {
        private static readonly Dictionary<Type, Func<object, IDragSourceAdapter>> adapters = new Dictionary<Type, Func<object, IDragSourceAdapter>>();

        static DragSourceAdapterFactory()
        {
            Register(typeof(System.Windows.Controls.ListBox), typeof(ListBoxDragDropAdapter));
            Register(typeof(System.Windows.Controls.TreeView), typeof(TreeViewDragDropAdapter));
        }

        public static void Register(Type origin, Type adapter)
        {
            origin = origin.AssertParameterNotNull("origin");
            adapter = adapter.AssertParameterNotNull("adapter");
            lock (adapters)
            {
                var p = Expression.Parameter(typeof(object), "o");
                // If the adapter has no public constructor taking exactly the origin type, ctor is
                // null and Expression.New throws.
                var ctor = adapter.GetConstructor(new[] { origin });
                var create = Expression.New(ctor, Expression.Convert(p, origin));
                var lambda = Expression.Lambda<Func<object, IDragSourceAdapter>>(create, p);

                // A later registration for the same origin type replaces the earlier delegate.
                adapters[origin] = lambda.Compile();
            }
        }

        public static IDragSourceAdapter GetAdapter(object origin)
        {
            origin = origin.AssertParameterNotNull("origin");
            // The dictionary indexer throws KeyNotFoundException when the exact runtime type was
            // never registered.
            return adapters[origin.GetType()](origin);
        }
    }
}
