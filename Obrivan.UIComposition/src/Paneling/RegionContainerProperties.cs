/*
 * Attached properties that let a content control declare which panel view-model type it hosts, and
 * register itself with the nearest enclosing element marked IsContainerRoot. Each root keeps a
 * dictionary from view-model type to control in the internal Regions property, created on first
 * use and updated by the PanelViewModel change callback. Setting PanelViewModel before the control
 * sits under a root records nothing, since the callback walks the Parent chain only when the value
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;

using Obrivan.Utils;

namespace Obrivan.UIComposition.Paneling
{
    public static class RegionContainerProperties
    {
        public static readonly DependencyProperty PanelViewModelProperty =
            DependencyProperty.RegisterAttached("PanelViewModel",
                typeof(Type),typeof(RegionContainerProperties),
                new UIPropertyMetadata(null, (d, e) =>
                    {

                        // The walk starts at the control itself, so a control that is itself a
                        // root registers in its own dictionary.
                        FrameworkElement current = d as FrameworkElement;
                        // If no ancestor is a root, current ends as null and nothing is recorded.
                        while (current != null &&
                                ((current as FrameworkElement).GetValue(IsContainerRootProperty) as Boolean?) != true)
                        {
                            // Follows the logical parent, and an element whose Parent is not a
                            // FrameworkElement ends the walk.
                            current = current.Parent as FrameworkElement;
                        }
                        if (current == null)
                            return;
                        // The dictionary is shared by every region under this root and is changed
                        // in place, so no property change is raised for Regions.
                        Dictionary<Type, ContentControl> regions = (Dictionary<Type, ContentControl>)current.GetValue(RegionsProperty);
                        if (regions == null)
                            current.SetValue(RegionsProperty, regions = new Dictionary<Type, ContentControl>());
                        // A changed value drops this control's old entry; a later control for the
                        // same type under the same root replaces the earlier one.
                        ContentControl oldControl;
                        // Removal happens only if the entry still points at this control. Example:
                        // if controls A and then B claimed IFoo, B holds the entry, and A changing
                        // to another type leaves B's entry in place.
                        if (e.OldValue != null && regions.TryGetValue((Type)e.OldValue, out oldControl) && oldControl == d)
                            regions.Remove((Type)e.OldValue);
                        if (e.NewValue != null)
                            regions[(Type)e.NewValue] = d as ContentControl;
                    }));

        public static Type GetPanelViewModel(
                                    DependencyObject obj)
        {
            return (Type) obj.CheckedGetValue(PanelViewModelProperty) ;
        }

        public static void SetPanelViewModel(
            DependencyObject obj, Type value)
        {
            obj.CheckedSetValue(PanelViewModelProperty,  value);
        }

        public static readonly DependencyProperty IsContainerRootProperty =
            DependencyProperty.RegisterAttached("IsContainerRoot",
                typeof(bool), typeof(RegionContainerProperties),
                new UIPropertyMetadata(false));

        public static bool GetIsContainerRoot(
            DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue( IsContainerRootProperty);
        }

        public static void SetIsContainerRoot(
            DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(IsContainerRootProperty, value);
        }

        internal static readonly DependencyProperty RegionsProperty =
            DependencyProperty.RegisterAttached("Regions",
                typeof(Dictionary<Type, ContentControl>),
                typeof(RegionContainerProperties), new UIPropertyMetadata((PropertyChangedCallback)null));

        internal static Dictionary<Type, ContentControl> GetRegions(
            DependencyObject obj)
        {
            return (Dictionary<Type, ContentControl>)obj.GetValue(RegionsProperty);
        }

        internal static void SetRegions(DependencyObject obj,
            Dictionary<Type, ContentControl> value)
        {
            obj.SetValue(RegionsProperty, value);
        }
    }


}
