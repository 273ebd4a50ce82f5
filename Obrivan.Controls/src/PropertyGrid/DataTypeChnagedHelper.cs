/*
 * Keeps a container's style or template in step with the data type of the item it shows. An
 * instance of the helper class is stored on each element through an attached property, and it is
 * subscribed to the item's DataTypeChnaged event. CreateIfNeeded is called from the selectors. It
 * replaces a helper that belongs to a different item and subscribes a new one. When the event
 * fires, OnChanged re-runs the element's style or template selection.
 */
namespace Obrivan.Controls.PropertyGrid
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    using Obrivan.Utils;


    internal class DataTypeChnagedHelper
    {
        /// <summary>
        /// Holds at most one helper per element, with a default of null, so GetHelper returns null
        /// until CreateIfNeeded sets a helper.
        /// </summary>
        public static readonly DependencyProperty HelperProperty = DependencyProperty.RegisterAttached("Helper", typeof(DataTypeChnagedHelper), typeof(DataTypeChnagedHelper), new PropertyMetadata(null));

        public FrameworkElement Element { get; private set; }

        public INotifyDataTypeChanged DataContext { get; private set; }

        public void OnChanged(object sender, EventArgs a)
        {
            // If the container has been given another item since this helper subscribed, the event
            // is for an item it no longer shows, so it is ignored.
            if (DataContext != Element.DataContext)
            {
                return;
            }
            PropertyGridItem pge = Element as PropertyGridItem;
            if (pge != null)
            {
                // Clearing first means the selector's result is applied again even when it returns
                // the same Style instance.
                pge.Style = null;
                pge.Style = pge.PropertyTemplateSelector.SelectControlStyle(DataContext, Element);
            }
            ContentPresenter cp = Element as ContentPresenter;
            if (cp != null && cp.ContentTemplateSelector != null)
            {
                // As with Style, clearing first makes the reselected template take effect even if
                // the same instance comes back.
                cp.ContentTemplate = null;
                cp.ContentTemplate = cp.ContentTemplateSelector.SelectTemplate(DataContext, Element);
            }
        }

        public static void CreateIfNeeded(object item, FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }
            DataTypeChnagedHelper existing = GetHelper(element);
            if (existing != null)
            {
                // Same item means it is already subscribed, so nothing is done and no second
                // handler is added.
                if (existing.DataContext == item)
                {
                    return;
                }
                // Unsubscribing the old item stops it from firing into this element and from
                // keeping the helper alive.
                existing.DataContext.DataTypeChnaged -= new EventHandler(existing.OnChanged);
                SetHelper(element, null);
            }
            INotifyDataTypeChanged dn = item as INotifyDataTypeChanged;
            // Items that do not implement the interface get no helper, and any helper for a
            // previous item has already been removed.
            if (dn == null)
            {
                return;
            }
            DataTypeChnagedHelper helper = new DataTypeChnagedHelper()
            {
                Element = element,
                DataContext = dn
            };
            // The item's event holds the helper and its element until the container is reused
            // for another item.
            helper.DataContext.DataTypeChnaged += new EventHandler(helper.OnChanged);
            SetHelper(element, helper);
        }

        public static DataTypeChnagedHelper GetHelper(DependencyObject obj)
        {
            return (DataTypeChnagedHelper)obj.CheckedGetValue(HelperProperty);
        }

        public static void SetHelper(DependencyObject obj, DataTypeChnagedHelper value)
        {
            obj.CheckedSetValue(HelperProperty, value);
        }
    }
}
