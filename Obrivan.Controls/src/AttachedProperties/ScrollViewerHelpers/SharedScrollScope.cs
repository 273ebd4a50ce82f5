/*
 * Keeps groups of ScrollViewers scrolling together under a shared name. A change of
 * IsSharedScrollScope on an element stores a new SharedScrollScopeInfo in the inherited ScopeInfo
 * property, so every descendant reads that same instance unless a nearer element sets its own.
 * When a ScrollViewer's horizontal or vertical scope name changes, it looks up the inherited info
 * and joins the list for that name. Each later scroll on a registered viewer computes one common
 * offset and applies it to every viewer in its list. The info must be in place above the viewer
 * before the scope name changes, or GetScopeInfo returns null and the viewer never registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ScrollViewerHelpers
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using ScrollViewer = System.Windows.Controls.ScrollViewer;

	internal class SharedScrollScope
	{
		/// <summary>
		/// Inherits lets one info object set on a container reach every ScrollViewer below it.
		/// </summary>
		public static readonly DependencyProperty ScopeInfoProperty =
			DependencyProperty.RegisterAttached("ScopeInfo", typeof(SharedScrollScopeInfo), typeof(SharedScrollScope),
			                                    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
		
		public static void HorizontalSharedScrollScopeChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
		{
			var scopeInfo = GetScopeInfo(o);
			// Elements that are not ScrollViewers, and viewers with no inherited info, are
			// ignored.
			if (scopeInfo != null && o is ScrollViewer)
			{
				scopeInfo.RegisterHorizontalScope((ScrollViewer) o);
			}
		}
		
		public static void VerticalSharedScrollScopeChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
		{
			var scopeInfo = GetScopeInfo(o);
			if (scopeInfo != null && o is ScrollViewer)
			{
				scopeInfo.RegisterVerticalScope((ScrollViewer) o);
			}
		}
		
		public static void IsSharedScrollScopeChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
		{
			// Every change, whatever the new value, replaces the info, so viewers that registered
			// with the old instance are not in the new one.
			SetScopeInfo(o, new SharedScrollScopeInfo());
		}
		
		public static SharedScrollScopeInfo GetScopeInfo(DependencyObject obj)
		{
			return (SharedScrollScopeInfo) obj.CheckedGetValue(ScopeInfoProperty);
		}
		
		public static void SetScopeInfo(DependencyObject obj, SharedScrollScopeInfo value)
		{
			obj.CheckedSetValue(ScopeInfoProperty, value);
		}
		
		public class SharedScrollScopeInfo
		{
			/// <summary>
			/// Scope name to the viewers registered under it, one dictionary per axis, so a name
			/// used for both axes forms two separate groups.
			/// </summary>
			private readonly Dictionary<string,List<ScrollViewer>> verticalScrollScopes = new Dictionary<string, List<ScrollViewer>>();
			private readonly Dictionary<string,List<ScrollViewer>> horizontalScrollScopes = new Dictionary<string, List<ScrollViewer>>();
			
			public void RegisterHorizontalScope(ScrollViewer scrollViewer)
			{
				RegisterScope(scrollViewer, AttachedProperties.ScrollViewer.GetHorizontalSharedScrollScope(scrollViewer), horizontalScrollScopes);
			}

			public void RegisterVerticalScope(ScrollViewer scrollViewer)
			{
				RegisterScope(scrollViewer, AttachedProperties.ScrollViewer.GetVerticalSharedScrollScope(scrollViewer), verticalScrollScopes);
			}
			
			/// <summary>
			/// A null scope name registers nothing. Registering the same viewer again adds it to
			/// the list a second time and subscribes the handler again.
			/// </summary>
			private void RegisterScope(ScrollViewer scrollViewer, string scope, Dictionary<string, List<ScrollViewer>> lookup)
			{
				if (scope == null)
					return;
				
				List<ScrollViewer> scrollScope;
				if (!lookup.TryGetValue(scope, out scrollScope))
				{
					lookup.Add(scope, scrollScope = new List<ScrollViewer>());
				}
				
				scrollScope.Add(scrollViewer);
				scrollViewer.ScrollChanged += new ScrollChangedEventHandler(scrollViewer_ScrollChanged);
			}
			
			void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
			{
				var scrollViewer = (ScrollViewer) sender;
				// Only a nonzero change on an axis is spread to that axis's group. A viewer that
				// belongs to a group on only one axis does nothing for the other.
				if (e.HorizontalChange != 0)
				{
					string scope = AttachedProperties.ScrollViewer.GetHorizontalSharedScrollScope(scrollViewer);
					if (!string.IsNullOrEmpty(scope))
					{
						// With CanContentScroll the range comes from the viewer's extent and
						// viewport (logical units) instead of ScrollableWidth.
						NotifyScope(scrollViewer, scope, horizontalScrollScopes, s => s.CanContentScroll ? s.ExtentWidth - s.ViewportWidth : s.ScrollableWidth, (s, offset) => s.ScrollToHorizontalOffset(offset), s => s.HorizontalOffset);
					}
				}
				
				if (e.VerticalChange != 0)
				{
					string scope = AttachedProperties.ScrollViewer.GetVerticalSharedScrollScope(scrollViewer);
					if (!string.IsNullOrEmpty(scope))
					{
						NotifyScope(scrollViewer, scope, verticalScrollScopes, s => s.CanContentScroll ? s.ExtentHeight - s.ViewportHeight : s.ScrollableHeight, (s, offset) => s.ScrollToVerticalOffset(offset), s => s.VerticalOffset);
					}
				}
			}

			public void NotifyScope(ScrollViewer sender, string scope, Dictionary<string, List<ScrollViewer>> lookup, Func<ScrollViewer,double> getScrollRange, Action<ScrollViewer,double> setter, Func<ScrollViewer,double> getter)
			{
				List<ScrollViewer> scopedScrollers;
				if (!lookup.TryGetValue(scope, out scopedScrollers))
					return;
				
				// Note we need the smallest value of the maximum offsets for each scoped scroller
				double commonScrollOffset = scopedScrollers.Select(getScrollRange).Aggregate(getter(sender), (s,c) => s > c ? c : s);
				
				foreach (var scrollViewer in scopedScrollers)
				{
					// The sender is in its own list, so it is also set to the common offset.
					setter(scrollViewer, commonScrollOffset);
				}
			}
		}
	}
}
