using System;
using System.Windows;
using System.Windows.Media;
using Obrivan.Core.Resources;
using Obrivan.Utils;

namespace Obrivan.Core
{
    /// <summary>
    /// Static helpers that climb from an element towards its ancestors, stopping at a given top
    /// element.
    /// </summary>
    public static class UIUtils
    {
        public static bool IsChildOf(this FrameworkElement parent, FrameworkElement child)
        {
            if (parent == null)
                return false;

            // Each step climbs from the logical parent and stops at the first instance of the
            // parent's type, so ancestors of another type are skipped; any matching ancestor that
            // is not the parent itself still continues the walk.
            for (var element = child; element != null; element = GetLogicalParent(element.Parent as FrameworkElement, parent, parent.GetType()) as FrameworkElement)
            {
                if (element == parent)
                    return true;
            }

            return false;
        }

        /// <summary>
        ///     Находит элемент среди родителей заданного контрола
        /// </summary>
        public static T GetParent<T>(this DependencyObject @this, DependencyObject top)
            where T : DependencyObject
        {
            return GetParent(@this, top, typeof(T)) as T;
        }

        /// <summary>
        /// The first element the filter accepts, climbing from this element up to top, as a T
        /// (null when it is no T).
        /// </summary>
        public static T GetParent<T>(this DependencyObject @this, DependencyObject top, Func<DependencyObject, bool> filter)
            where T : DependencyObject
        {
            return GetParent(@this, top, filter) as T;
        }

        /// <summary>
        /// The nearest element of type T among this element and its ancestors, up to the root.
        /// </summary>
        public static T FindParent<T>(this DependencyObject @this)
            where T : DependencyObject
        {
            return GetParent<T>(@this, null);
        }

        /// <summary>
        ///     Находит элемент среди родителей заданного контрола
        /// </summary>
        public static DependencyObject GetLogicalParent(this FrameworkElement element, FrameworkElement top, Type type)
        {
            type = type.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "type");

            // Stops at null, at top, or at the first element of the requested type; top itself is
            // returned only if it is of that type.
            while (element != null && element != top && !type.IsInstanceOfType(element))
            {
                // Elements without a logical parent, such as template parts, continue through the
                // visual tree instead.
                if (element.Parent == null)
                {
                    element = VisualTreeHelper.GetParent(element) as FrameworkElement;
                }
                else
                {
                    element = element.Parent as FrameworkElement;
                }
            }

            // Null when the walk ran off the tree or reached top without a match.
            return type.IsInstanceOfType(element) ? element : null;
        }

        /// <summary>
        ///     Находит элемент среди родителей заданного контрола
        /// </summary>
        public static DependencyObject GetParent(this DependencyObject @this, DependencyObject top, Type type)
        {
            type = type.AssertNotNull(ErrorMessages.ArgumentCannotBeNull, "type");

            while (@this != null && @this != top && !type.IsInstanceOfType(@this))
            {
                // Visual elements climb the visual tree and content elements climb the logical
                // tree; any other DependencyObject throws NotSupportedException.
                @this = @this
                    .CaseType<DependencyObject, Visual, DependencyObject>(a => VisualTreeHelper.GetParent(a))
                    .CaseType<FrameworkContentElement>(a => a.Parent)
                    .Default(_ => { throw new NotSupportedException(); })
                    .Result;
            }

            return type.IsInstanceOfType(@this) ? @this : null;
        }

        /// <summary>
        ///     Находит элемент среди родителей заданного контрола
        /// </summary>
        public static DependencyObject GetParent(DependencyObject @this, DependencyObject top, Func<DependencyObject, bool> filter)
        {
            // A null filter accepts everything, so the start element itself is returned.
            filter = filter ?? (_ => true);

            while (@this != null && @this != top && !filter(@this))
            {
                @this = @this
                    .CaseType<DependencyObject, Visual, DependencyObject>(a => VisualTreeHelper.GetParent(a))
                    .CaseType<FrameworkContentElement>(a => a.Parent)
                    .Default(_ => { throw new NotSupportedException(); })
                    .Result;
            }

            // The filter is called with null when the walk ran off the tree, so a supplied filter
            // must accept a null argument.
            return filter(@this) ? @this : null;
        }
    }
}
