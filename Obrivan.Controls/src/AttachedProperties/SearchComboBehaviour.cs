/*
 * Adds a search text box and a result list to a ComboBox's drop-down. Initalize hooks the owner's
 * events. On Loaded, the PART_SearchText and PART_SearchResults template parts are found and wired
 * for keyboard and mouse moves between them. Opening the drop-down shows the text box and seeds
 * SearchText from the current selection. Later edits make the results visible and call the
 * abstract UpdateSearchResults. Closing copies the chosen result to the owner and resets all three
 * view properties. Dispose unhooks everything and reads Owner unchecked, so it relies on Initalize
 * having run.
 */
using System;
using System.Windows;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Input;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
	public abstract class SearchComboBehaviour : DependencyObject, ICloneable, IDisposable
	{	
		#region Main View Model Properties
		public static readonly DependencyProperty ShowTextBoxProperty =
			DependencyProperty.Register("ShowTextBox", typeof(Visibility), typeof(SearchComboBehaviour), new UIPropertyMetadata(Visibility.Collapsed));
		public Visibility ShowTextBox
		{
			get { return (Visibility)GetValue(ShowTextBoxProperty); }
			set { SetValue(ShowTextBoxProperty, value); }
		}

		public static readonly DependencyProperty ShowSearchResultsProperty =
			DependencyProperty.Register("ShowSearchResults", typeof(Visibility), typeof(SearchComboBehaviour), new UIPropertyMetadata(Visibility.Collapsed));
		public Visibility ShowSearchResults
		{
			get { return (Visibility)GetValue(ShowSearchResultsProperty); }
			set { SetValue(ShowSearchResultsProperty, value); }
		}
		
		public static readonly DependencyProperty SearchTextProperty =
			DependencyProperty.Register("SearchText", typeof(string), typeof(SearchComboBehaviour), 
			                            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((SearchComboBehaviour)d).OnSearchTextChanged()));
		public string SearchText
		{
			get { return (string)GetValue(SearchTextProperty); }
			set { SetValue(SearchTextProperty, value); }
		}

		protected virtual void OnSearchTextChanged()
		{
			// The flag is raised while the drop-down opens, so seeding the initial text does not
			// show results or start a search.
			if (UpdatingResultSet.Value) return;

			ShowSearchResults = Visibility.Visible;
			UpdateSearchResults();
		}

		protected virtual void OnDropDownClosed(object sender, EventArgs e)
		{
			// Only do this if we have searched
			if (ShowSearchResults != Visibility.Collapsed)
			{
				if (ListBox == null) return;

				object selectedValue;

				// With results but no selection, the first result wins. For example, typing that
				// leaves three items and none highlighted picks Items[0].
				if ((ListBox.SelectedValue == null) && (ListBox.Items.Count >= 1))
				{
					selectedValue = ListBox.Items[0];
				}
				else
				{
					selectedValue = ListBox.SelectedValue;
				}

				// Some reason Can't seem to set it on the combo from QGrid, so copy it across...
				if (selectedValue != null)
				{
					Owner.SelectedValue = selectedValue;
					ComboBox.SetSelectedValue(Owner, selectedValue);
				}
			}

			// Reset everything
			ShowTextBox = Visibility.Collapsed;
			// Clearing SearchText fires OnSearchTextChanged, which makes the results visible and
			// runs UpdateSearchResults again. The collapse on the next line must therefore come
			// after it.
			SearchText = "";
			ShowSearchResults = Visibility.Collapsed;
		}

		protected virtual void OnDropDownOpened(object sender, EventArgs e)
		{			
			// Raises the same flag that OnSearchTextChanged and OnSelectionChanged test, for the
			// duration of the seeding and focus steps.
			using (UpdatingResultSet.BeginValueScope(true))
			{
				ShowTextBox = Visibility.Visible;
				SetInitialSearchText();
				
				if (TextBox != null) TextBox.Focus();
			}
		}
		
		protected virtual void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Closes the drop-down only when a mouse press on the result list preceded the change.
			// A key press on the owner clears that mark, so keyboard navigation leaves the list
			// open.
			if (!UpdatingResultSet.Value && _userInitiatedAction)
			{
				Owner.IsDropDownOpen = false;
			}
		}

		protected virtual void OnLoaded(object sender, RoutedEventArgs e)
		{
			TextBox = Owner.Template.FindName("PART_SearchText", Owner) as System.Windows.Controls.TextBox;
			ListBox = Owner.Template.FindName("PART_SearchResults", Owner) as System.Windows.Controls.Primitives.Selector;
			
			if (TextBox != null)
			{
				TextBox.PreviewKeyDown += new KeyEventHandler(TextBox_KeyDown);
			}
			
			if (ListBox != null)
			{
				ListBox.PreviewKeyDown += new KeyEventHandler(ListBox_PreviewKeyDown);
				ListBox.PreviewMouseDown += new MouseButtonEventHandler(ListBox_MouseDown);
				ListBox.MouseUp += new MouseButtonEventHandler(ListBox_MouseUp);
			}
		}

		private void ListBox_MouseUp(object sender, MouseButtonEventArgs e)
		{
			_userInitiatedAction = false;
		}

		private void ListBox_MouseDown(object sender, MouseButtonEventArgs e)
		{
			_userInitiatedAction = true;
		}
		
		void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			bool isUp = e.Key == Key.Up || e.Key == Key.Prior;
			// An empty list counts as being at the first item, so Up always sends focus back to
			// the text box.
			bool isFirstListItemHighlighted = (ListBox.Items.Count == 0) || (ListBox.SelectedItem == ListBox.Items[0]);
			// With Control held, Up or Page Up returns to the text box from any item.
			bool isPageUpKey = (e.KeyboardDevice.Modifiers == ModifierKeys.Control);
			
			if (isUp && (isFirstListItemHighlighted || isPageUpKey))
			{
				if (TextBox != null) TextBox.Focus();
			}
		}

		void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Down or Page Down moves focus from the text box into the result list.
			if (e.Key == Key.Down || e.Key == Key.Next)
			{
				if (ListBox!=null) ListBox.Focus();
			}
		}
		#endregion

		#region Fields
		private readonly ScopedValue<Boolean> UpdatingResultSet = new ScopedValue<bool>();
		
		/// <summary>
		/// Set by a mouse press on the result list and cleared by mouse up or by any key on the
		/// owner.
		/// </summary>
		private bool _userInitiatedAction;
		#endregion

		#region Delegates
		/// <summary>
		/// Called on each SearchText change made outside the drop-down seeding. Derived classes
		/// supply the search itself.
		/// </summary>
		protected abstract void UpdateSearchResults();

		/// <summary>
		/// SearchableCombo uses this to give each ComboBox its own copy of a behaviour set as
		/// BehaviourTemplate.
		/// </summary>
		public abstract object Clone();
		#endregion

		#region Properties
		public System.Windows.Controls.ComboBox Owner { get; set; }
		public System.Windows.Controls.TextBox TextBox { get; set; }
		public System.Collections.IEnumerable SearchResultItems
		{
			get { return (IEnumerable)GetValue(SearchResultItemsProperty); }
			set { SetValue(SearchResultItemsProperty, value); }
		}

		public static readonly DependencyProperty SearchResultItemsProperty = 
			DependencyProperty.Register("SearchResultItems", typeof(System.Collections.IEnumerable), typeof(SearchComboBehaviour), new UIPropertyMetadata(null));
		
		protected virtual void SetInitialSearchText()
		{
			// Falls back to ComboBox.GetSelectedValue when the owner has no SelectedValue. Only a
			// TreeViewModelItem seeds the text, from its Header. Any other value leaves SearchText
			// as it was.
			var item = (Owner.SelectedValue ?? ComboBox.GetSelectedValue(Owner)) as TreeViewModelItem;
			
			//Check if exists an acctual value
			if (item != null)
			{
				SearchText = item.Header;
			}
		}
		
		public System.Windows.Controls.Primitives.Selector ListBox { get; set; }
		#endregion

		#region IDisposable Members
		public void Dispose()
		{
			Owner.Loaded -= OnLoaded;
			Owner.SelectionChanged -= OnSelectionChanged;
			Owner.DropDownOpened -= OnDropDownOpened;
			Owner.DropDownClosed -= OnDropDownClosed;
			Owner.KeyDown -= OnKeyDown;

			if (TextBox != null)
			{
				TextBox.PreviewKeyDown -= TextBox_KeyDown;
			}

			if (ListBox != null)
			{
				ListBox.PreviewKeyDown -= ListBox_PreviewKeyDown;
				ListBox.PreviewMouseDown -= ListBox_MouseDown;
				ListBox.MouseUp -= ListBox_MouseUp;
			}
		}
		#endregion

		/// <summary>
		/// Must be called before the owner loads, because the template parts are found in the
		/// Loaded handler.
		/// </summary>
		public void Initalize(System.Windows.Controls.ComboBox owner)
		{
			owner.AssertParameterNotNull("owner");
			Owner = owner;
			
			owner.Loaded += new RoutedEventHandler(OnLoaded);
			owner.SelectionChanged += new SelectionChangedEventHandler(OnSelectionChanged);
			owner.DropDownOpened += new EventHandler(OnDropDownOpened);
			owner.DropDownClosed += new EventHandler(OnDropDownClosed);
			owner.KeyDown += new KeyEventHandler(OnKeyDown);
		}

		/// <summary>
		/// Any key on the combo opens the drop-down.
		/// </summary>
		protected virtual void OnKeyDown(object sender, KeyEventArgs e)
		{
			Owner.IsDropDownOpen = true;
			_userInitiatedAction = false;
		}
	}
}
