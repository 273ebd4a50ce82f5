/*
 * Registers five attached boolean properties for tree view items, each with a static getter and
 * setter that go through CheckedGetValue and CheckedSetValue. None of them holds logic itself:
 * each property's metadata passes value changes to a static callback on a matching helper class.
 * Setting a property in XAML or code is therefore what attaches or removes the behavior on that
 * item.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers;
using Obrivan.Controls.AttachedProperties.TreeViewItemHelpers;
using Obrivan.Utils;
using JetBrains.Annotations;

namespace Obrivan.Controls.AttachedProperties
{
	public static class TreeViewItem
	{
		/// <summary>
		/// When true, expanding the item scrolls its first child and then the item's whole area
		/// into view; the handler is attached and detached by KeepExpandedInView.OnPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty KeepExpandedInViewProperty =
			DependencyProperty.RegisterAttached("KeepExpandedInView", typeof(bool), typeof(TreeViewItem),
			new UIPropertyMetadata(false, KeepExpandedInView.OnPropertyChanged));

		public static bool GetKeepExpandedInView([NotNull] DependencyObject obj)
		{
			return (bool)obj.CheckedGetValue(KeepExpandedInViewProperty);
		}

		public static void SetKeepExpandedInView([NotNull] DependencyObject obj, bool value)
		{
			obj.CheckedSetValue(KeepExpandedInViewProperty, value);
		}

		/// <summary>
		/// Default false; changes go to EasySelection.OnPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty EasySelectionProperty =
			DependencyProperty.RegisterAttached("EasySelection", typeof(bool), typeof(TreeViewItem),
			new UIPropertyMetadata(false, EasySelection.OnPropertyChanged));

		public static bool GetEasySelection([NotNull] DependencyObject obj)
		{
			return (bool) obj.CheckedGetValue(EasySelectionProperty);
		}

		public static void SetEasySelection([NotNull] DependencyObject obj, bool value)
		{
			obj.CheckedSetValue(EasySelectionProperty, value);
		}

		/// <summary>
		/// Setting true wraps the item in a TreeItemViewModelSelectionHelper; setting false runs
		/// the callback but it returns at once.
		/// </summary>
		public static readonly DependencyProperty ViewModelSelectionProperty =
			DependencyProperty.RegisterAttached("ViewModelSelection", typeof(bool), typeof(TreeViewItem),
			new UIPropertyMetadata(false, ViewModelSelection.PropertyChanged));
		public static bool GetViewModelSelection([NotNull] DependencyObject obj)
		{
			return (bool)obj.CheckedGetValue(ViewModelSelectionProperty);
		}

		public static void SetViewModelSelection([NotNull] DependencyObject obj, bool value)
		{
			obj.CheckedSetValue(ViewModelSelectionProperty, value);
		}

		/// <summary>
		/// No default is passed, so WPF uses the type's default, false; this keeps the callback's
		/// cast of NewValue to bool valid on every change.
		/// </summary>
		public static readonly DependencyProperty KeepSelectedInViewProperty =
			DependencyProperty.RegisterAttached("KeepSelectedInView", typeof(bool), typeof(TreeViewItem),
			new UIPropertyMetadata(KeepSelectedInView.OnPropertyChangedChanged));

		public static bool GetKeepSelectedInView([NotNull] DependencyObject obj)
		{
			return (bool)obj.CheckedGetValue(KeepSelectedInViewProperty);
		}

		public static void SetKeepSelectedInView([NotNull] DependencyObject obj, bool value)
		{
			obj.CheckedSetValue(KeepSelectedInViewProperty, value);
		}

		/// <summary>
		/// Uses plain PropertyMetadata rather than UIPropertyMetadata, with the same false default
		/// and change callback pattern as the other properties.
		/// </summary>
		public static readonly DependencyProperty DisableDoubleClickExpandProperty =
			DependencyProperty.RegisterAttached("DisableDoubleClickExpand", typeof(bool), typeof(TreeViewItem),
					new PropertyMetadata(false, DisableDoubleClickExpand.OnPropertyChanged));

		public static bool GetDisableDoubleClickExpand([NotNull] DependencyObject obj)
		{
			return (bool)obj.CheckedGetValue(DisableDoubleClickExpandProperty);
		}

		public static void SetDisableDoubleClickExpand([NotNull] DependencyObject obj, bool value)
		{
			obj.CheckedSetValue(DisableDoubleClickExpandProperty, value);
		}
	}
}
