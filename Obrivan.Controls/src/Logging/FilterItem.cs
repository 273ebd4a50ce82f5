/*
 * Backs one filter tab over a shared file-backed message list: its FilterText is compiled with
 * NCalc into a string predicate, and FilterMessage applies that predicate to lowercased message
 * text for the list filter it wraps. Commands let a view reapply the filter, clear the shown
 * messages or start renaming the header.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using Obrivan.Core;
using Obrivan.Utils;
using NCalc.Domain;

namespace Obrivan.Controls.Logging
{
	public class FilterItem : ObservableObject, IFilterItem, IDisposable, IDataErrorInfo
	{
		/// <summary>
		/// Builds the IsEditing change args once, so the setter reuses one instance instead of
		/// building an expression on every change.
		/// </summary>
		static FilterItem()
		{
			var param = System.Linq.Expressions.Expression.Parameter(typeof (FilterItem), "o");
			IsEditingEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<FilterItem, bool>(
				System.Linq.Expressions.Expression.Lambda<Func<FilterItem, bool>>(System.Linq.Expressions.Expression.Property(param, typeof (FilterItem).GetMethod("get_IsEditing")), param));
		}

		private readonly FileBackedDataListFilter<object> listFilter;
		private string header;
		private bool isEditing;
		public static PropertyChangedEventArgs IsEditingEventArgs;
		private string filterText;

		public Func<object, string> FilterTextGetter { get; set; }

		private bool autoScroll = true;
		
		public FilterItem(FileBackedDataListFilter<object> listFilter)
		{
			listFilter.AssertParameterNotNull("listFilter");
			this.listFilter = listFilter;
			// Every message passes until a filter text compiles, also when the first one fails.
			Filter = _ => true;
			// Assigning the list filter's Filter triggers a full rescan of the stream right away.
			this.listFilter.Filter = FilterMessage;
			FilterTextGetter = o => o.ToString();
			ApplyFilterCommand = new DelegateCommand(ExecuteApplyFilter, CanExecuteApplyFilter);
			ClearLoggingCommand = new DelegateCommand(ExecuteClearLogging, () => true);
			RenameCommand = new DelegateCommand(ExecuteRename, () => true);
		}

		public IEnumerable<object> Items
		{
			get { return listFilter; }
		}

		public Func<string, bool> Filter { get; set; }

		/// <summary>
		/// Both the message and the filter text are lowercased, so matching ignores case;
		/// FilterTextGetter receives the lowercased string, not the message object.
		/// </summary>
		public bool FilterMessage(object message)
		{
			var result = true;
			// Markers are always shown.
			if (!(message is MarkerItem) && !FilterText.IsNullOrEmpty())
			{
				result = Filter(FilterTextGetter(message.ToString().ToLower()));
			}
			return result;
		}

		public string Header
		{
			get { return header; }
			set
			{
				header = value;
				RaisePropertyChanged(() => Header);
			}
		}

		/// <summary>
		/// Alias of Header; its setter raises a change notification only for Header.
		/// </summary>
		public string EditableHeader
		{
			get { return Header;}
			set { Header = value;}
		}

		public bool IsEditing
		{
			get { return isEditing; }
			set
			{
				if (isEditing != value)
				{
					isEditing = value;
					RaisePropertyChanged(IsEditingEventArgs);
				}
			}
		}

		public string Description
		{
			get { return Header; }
		}

		/// <summary>
		/// If compiling throws, finally still stores and announces the text, but the exception
		/// skips ExecuteApplyFilter and the previous Filter stays in place.
		/// </summary>
		public string FilterText
		{
			get { return filterText; } 
			set
			{
				try
				{
					var creatingVisitor = new DynamicMethodCreatingVisitor();
					if (!value.IsNullOrEmpty())
					{
						var logicalExpression = NCalc.Expression.Compile(value.ToLower(), true);
						logicalExpression.Accept(creatingVisitor);
						Filter = creatingVisitor.CreateDelegate();
					}
					else
					{
						Filter = _ => true;
					}
				}
				finally
				{
					filterText = value;
					RaisePropertyChanged(() => FilterText);
				}
				ExecuteApplyFilter();
			} 
		}

		public Visibility AllowDelete { get; set; }

		public bool CanFilter { get; set; }

		public bool AutoScroll
		{
			get { return autoScroll; }
			set
			{
				if (autoScroll != value)
				{
					autoScroll = value;
					RaisePropertyChanged(() => AutoScroll);
				}
			}
		}

		public ICommand ApplyFilterCommand { get; protected set; }

		/// <summary>
		/// Rescans the whole stream with the current filter.
		/// </summary>
		public void ExecuteApplyFilter()
		{
			listFilter.ReevaluateFilter();
		}

		public bool CanExecuteApplyFilter()
		{
			return true;
		}

		public ICommand RenameCommand { get; protected set; }

		public void ExecuteRename()
		{
			IsEditing = true;
		}

		public ICommand ClearLoggingCommand { get; protected set; }

		/// <summary>
		/// Hides every message received so far; only later ones appear.
		/// </summary>
		public void ExecuteClearLogging()
		{
			listFilter.Clear();
		}

		public string Error { get; set; }

		/// <summary>
		/// Every column reports the same Error value.
		/// </summary>
		public string this[string columnName]
		{
			get { return Error; }
		}

		public void Dispose()
		{
			listFilter.FilebackedDataList.RemoveFilter(listFilter);
		}
	}
}
