/*
 * Attached properties that connect a SearchComboBehaviour to a ComboBox. Setting Behaviour on a
 * ComboBox initialises that behaviour against it. Setting BehaviourTemplate disposes the current
 * Behaviour and installs a clone of the template, so one template instance shared by many combos
 * gives each its own behaviour and its own handlers. SearchItemTemplate and SearchableSource only
 * store values for other code to read.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
	/// <summary>
	/// Usage:
	/// <combo:ComboBox your:SearchableCombo.Behaviour="{your:SearchComboBehaviour}" .../>
	/// </summary>
	public static class SearchableCombo
	{
		#region Attached properties
		/// <summary>
		/// Null values and targets that are not ComboBoxes are skipped. Replacing or clearing
		/// Behaviour directly does not dispose the previous one; only the BehaviourTemplate path
		/// does.
		/// </summary>
		public static readonly DependencyProperty BehaviourProperty =
			DependencyProperty.RegisterAttached("Behaviour", typeof(SearchComboBehaviour), typeof(SearchableCombo), new UIPropertyMetadata(null, (d, e) =>
			{
				var behaviour = e.NewValue as SearchComboBehaviour;
				var owner = d as System.Windows.Controls.ComboBox;
				if (behaviour == null || owner == null)
					return;
				behaviour.Initalize(owner);
			}));

		public static SearchComboBehaviour GetBehaviour(DependencyObject obj)
		{
			return (SearchComboBehaviour)obj.CheckedGetValue(BehaviourProperty);
		}
		
		public static void SetBehaviour(DependencyObject obj, SearchComboBehaviour value)
		{
			obj.CheckedSetValue(BehaviourProperty, value);
		}

		public static readonly DependencyProperty SearchItemTemplateProperty =
			DependencyProperty.RegisterAttached("SearchItemTemplate", typeof(DataTemplate), typeof(SearchableCombo), new UIPropertyMetadata(null));
		
		public static DataTemplate GetSearchItemTemplate(DependencyObject obj)
		{
			return (DataTemplate)obj.CheckedGetValue(SearchItemTemplateProperty);
		}
		
		public static void SetSearchItemTemplate(DependencyObject obj, DataTemplate value)
		{
			obj.CheckedSetValue(SearchItemTemplateProperty, value);
		}
		
		public static readonly DependencyProperty BehaviourTemplateProperty =
			DependencyProperty.RegisterAttached("BehaviourTemplate", typeof(SearchComboBehaviour), typeof(SearchableCombo), new UIPropertyMetadata(null, (s, e) => 
			                                                                                                                        {
				// The old behaviour's handlers come off the combo before the clone's handlers go
				// on.
				var oldValue = GetBehaviour(s);
				if (oldValue != null)
				{
					oldValue.Dispose();
				}
			
				var newValue = e.NewValue as SearchComboBehaviour;
				// Clearing the template stops after the disposal, and the old Behaviour value
				// stays set.
				if (newValue == null) return;
				// SetBehaviour triggers BehaviourProperty's callback, which initialises the clone
				// against this combo.
				SetBehaviour(s, (SearchComboBehaviour) newValue.Clone());
			}));
		
		public static SearchComboBehaviour GetBehaviourTemplate(DependencyObject obj)
		{
			return (SearchComboBehaviour)obj.CheckedGetValue(BehaviourTemplateProperty);
		}
		
		public static void SetBehaviourTemplate(DependencyObject obj, SearchComboBehaviour value)
		{
			obj.CheckedSetValue(BehaviourTemplateProperty, value);
		}
		
		public static readonly DependencyProperty SearchableSourceProperty =
			DependencyProperty.RegisterAttached("SearchableSource", typeof(object), typeof(SearchableCombo), new UIPropertyMetadata(null));
		
		public static object GetSearchableSource(DependencyObject obj)
		{
			return obj.CheckedGetValue(SearchableSourceProperty);
		}
		
		public static void SetSearchableSource(DependencyObject obj, object value)
		{
			obj.CheckedSetValue(SearchableSourceProperty, value);
		}
		#endregion
	}
}
