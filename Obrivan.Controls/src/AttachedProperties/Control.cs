/*
 * Declares WPF attached properties on a static Control class for two features. Attached content: a
 * templated ItemsControl marked IsAttachedContentHost records itself as AttachedContentHost on its
 * templated parent. Any element given an AttachedContent template then walks up its visual
 * ancestors to that host and adds the template's loaded content to the host's Items. Custom parts:
 * setting IsPartOwner on an element gives it a private dictionary from part name to elements.
 * Descendants that set CustomPartName register themselves in that dictionary, and GetCustomPart
 * reads it back. IsPartOwner must already be true when a descendant's CustomPartName changes;
 * otherwise the lookup finds no owner and nothing is recorded.
 */
using Obrivan.Controls.AttachedProperties.ControlHelpers;
using Obrivan.Core;
using Obrivan.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Obrivan.Controls.AttachedProperties
{
    public static class Control
    {
        #region IsAttachedContentHost

        // Attached content

        public static readonly DependencyProperty IsAttachedContentHostProperty = DependencyProperty.RegisterAttached(
            "IsAttachedContentHost", typeof(bool), typeof(Control), new UIPropertyMetadata(
                false, AttachedContentHostHelpers.OnIsAttachedContentHostChanged
                )
            );

        public static bool GetIsAttachedContentHost(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(IsAttachedContentHostProperty);
        }

        public static void SetIsAttachedContentHost(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(IsAttachedContentHostProperty, value);
        }

        #endregion IsAttachedContentHost

        #region AttachedContent

        /// <summary>
        /// Holds the template whose loaded content is added to the host. Its callback runs only
        /// when the effective value changes, so setting the same template again adds nothing, while
        /// each different template adds another item.
        /// </summary>
        public static readonly DependencyProperty AttachedContentProperty = DependencyProperty.RegisterAttached(
            "AttachedContent", typeof(DataTemplate), typeof(Control), new UIPropertyMetadata(
                null, AttachedContentHelpers.OnAttachedContentChanged
                )
            );

        public static DataTemplate GetAttachedContent(DependencyObject obj)
        {
            return (DataTemplate)obj.CheckedGetValue(AttachedContentProperty);
        }

        public static void SetAttachedContent(DependencyObject obj, DataTemplate value)
        {
            obj.CheckedSetValue(AttachedContentProperty, value);
        }

        #endregion AttachedContent

        #region AttachedContentHost

        /// <summary>
        /// Written by AttachedContentHostHelpers on a host's templated parent and read on each
        /// visual ancestor when AttachedContent changes; the default null means no host is
        /// registered on that element.
        /// </summary>
        public static readonly DependencyProperty AttachedContentHostProperty = DependencyProperty.RegisterAttached(
            "AttachedContentHost", typeof(System.Windows.Controls.ItemsControl), typeof(Control), new UIPropertyMetadata()
            );

        public static System.Windows.Controls.ItemsControl GetAttachedContentHost(DependencyObject obj)
        {
            return (System.Windows.Controls.ItemsControl)obj.CheckedGetValue(AttachedContentHostProperty);
        }

        public static void SetAttachedContentHost(DependencyObject obj, System.Windows.Controls.ItemsControl value)
        {
            obj.CheckedSetValue(AttachedContentHostProperty, value);
        }

        #endregion AttachedContentHost

        #region CustomPart

        /// <summary>
        /// Names a part under the nearest part owner; several elements may share a name, and all of
        /// them are kept in that name's list.
        /// </summary>
        public static readonly DependencyProperty CustomPartNameProperty = DependencyProperty.RegisterAttached(
            "CustomPartName", typeof(string), typeof(Control), new PropertyMetadata(null, OnCustomPartNameChanged)
            );

        public static string GetCustomPartName(DependencyObject obj)
        {
            return (string)obj.CheckedGetValue(CustomPartNameProperty);
        }

        public static void SetCustomPartName(DependencyObject obj, string value)
        {
            obj.CheckedSetValue(CustomPartNameProperty, value);
        }

        /// <summary>
        /// Moves s from the list under the old name to the list under the new name, so renaming A
        /// to B leaves s only under B. A null new value only removes it.
        /// </summary>
        private static void OnCustomPartNameChanged(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            // The owner is looked up once, at the time of the change, as an element returned by
            // UIUtils.GetParent that has IsPartOwner true; a later move in the tree doesn't update
            // the registration.
            DependencyObject owner = UIUtils.GetParent(s, null, p => p != null && GetIsPartOwner(p));
            if (owner == null) return;

            var curDic = GetPartNames(owner);

            if (e.OldValue != null)
            {
                var key = (string)e.OldValue;
                // createIfMissing is false here, so removing a name that was never registered
                // doesn't leave an empty entry behind.
                List<System.Windows.FrameworkElement> oldList = GetPartsList(curDic, key, false);
                if (oldList != null) oldList.Remove(s as System.Windows.FrameworkElement);
            }

            if (e.NewValue != null)
            {
                string key = (string)e.NewValue;
                List<System.Windows.FrameworkElement> newList = GetPartsList(curDic, key, true);
                newList.Add(s as System.Windows.FrameworkElement);
            }
        }

        /// <summary>
        /// Returns the stored list for name, creating and storing an empty one only when
        /// createIfMissing is true. With a null dictionary it returns a new, unstored list or null.
        /// </summary>
        static List<System.Windows.FrameworkElement> GetPartsList(IDictionary<string, List<System.Windows.FrameworkElement>> partDic, string name, bool createIfMissing)
        {
            if (partDic == null) return createIfMissing ? new List<System.Windows.FrameworkElement>() : null;
            List<System.Windows.FrameworkElement> list;
            // On a miss TryGetValue leaves list null, and that null is what the caller gets when
            // createIfMissing is false.
            if (!partDic.TryGetValue(name, out list) && createIfMissing)
            {
                partDic[name] = list = new List<System.Windows.FrameworkElement>();
            }
            return list;
        }

        public static bool GetIsPartOwner(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(IsPartOwnerProperty);
        }

        public static void SetIsPartOwner(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(IsPartOwnerProperty, value);
        }

        /// <summary>
        /// Marks an element as the scope that collects CustomPartName registrations from the
        /// elements below it.
        /// </summary>
        public static readonly DependencyProperty IsPartOwnerProperty = DependencyProperty.RegisterAttached(
            "IsPartOwner", typeof(bool), typeof(Control), new PropertyMetadata(false, OnIsPartOwnerChanged)
            );

        private static void OnIsPartOwnerChanged(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            // Each switch to true installs a fresh empty dictionary, dropping earlier
            // registrations. Switching to false sets it to null, so GetCustomPart then yields
            // nothing.
            if (true.Equals(e.NewValue))
            {
                SetPartNames(s, new Dictionary<string, List<System.Windows.FrameworkElement>>());
            }
            else
            {
                SetPartNames(s, null);
            }
        }

        /// <summary>
        /// Private per-owner storage. The same dictionary instance is shared by the change handler
        /// that writes it and GetCustomPart that reads it.
        /// </summary>
        private static readonly DependencyProperty PartNamesProperty = DependencyProperty.RegisterAttached(
            "PartNames", typeof(Dictionary<string, List<System.Windows.FrameworkElement>>), typeof(Control), new PropertyMetadata(null)
            );

        private static Dictionary<string, List<System.Windows.FrameworkElement>> GetPartNames(DependencyObject obj)
        {
            return (Dictionary<string, List<System.Windows.FrameworkElement>>)obj.CheckedGetValue(PartNamesProperty);
        }

        private static void SetPartNames(DependencyObject obj, Dictionary<string, List<System.Windows.FrameworkElement>> value)
        {
            obj.CheckedSetValue(PartNamesProperty, value);
        }

        /// <summary>
        /// Expects target to be the owner itself. A missing name or a target that isn't an owner
        /// yields an empty sequence. Otherwise the stored list is returned as it is, so later
        /// registrations show up through it.
        /// </summary>
        public static IEnumerable<System.Windows.FrameworkElement> GetCustomPart(DependencyObject target, string name)
        {
            var result = GetPartsList(GetPartNames(target), name, false);
            if (result == null)
            {
                return Enumerable.Empty<System.Windows.FrameworkElement>();
            }
            return result;
        }

        #endregion CustomPart
    }
}
