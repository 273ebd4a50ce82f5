/*
 * Holds log entries in a file-backed list and a set of filter tabs built over that list. Messages
 * and numbered markers go into the same list. Each FilterItem wraps a filter from the list's
 * CreateFilter. Filters can be saved as XML elements under LoggingFilters and loaded back. Filters
 * removed from the collection are disposed, and Dispose releases the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.IO;
using System.Xml.Linq;
using Obrivan.Utils;
using Obrivan.Core;

namespace Obrivan.Controls.Logging
{
	public class LoggingViewerData : ObservableObject, IDisposable
	{
		#region private fields

		private ObservableCollection<FilterItem> filters;
    private FilebackedDataList<Object> dataList;

    /// <summary>
    /// Counts markers added so far; AddMarker increments it before use, so the first marker is
    /// named "Marker 1".
    /// </summary>
    int markerNo = 0;

    #endregion

    #region Constructors

    public LoggingViewerData(string loggingFileName)
		{
      dataList = new FilebackedDataList<Object>(loggingFileName);
			Filters = new ObservableCollection<FilterItem>();
		}
    #endregion

    public int MarkerNo
    {
      get { return markerNo; }
      set { markerNo = value; }
    }
    
    /// <summary>
    /// The marker is stamped with the current time and appended after existing entries, in the same
    /// list as messages.
    /// </summary>
    public void AddMarker(int index) {

      MarkerNo++;

      MarkerItem mi = new MarkerItem()
      {
        Name = "Marker " + MarkerNo,
        Timestamp = DateTime.Now, 
        MarkerText = "Marker " + MarkerNo
      };
      
      dataList.Add(mi);
	  }


		#region public properties

		public ObservableCollection<FilterItem> Filters
		{
			get { return this.filters; }
			// The handler moves to the new collection, so later removals from the old collection
			// no longer dispose anything; assigning a new collection does not dispose the old
			// filters.
			set
			{
				if (this.filters != null)
				{
					filters.CollectionChanged -= OnFiltersCollectionChanged;
				}

				this.filters = value;

				if (this.filters != null)
				{
					filters.CollectionChanged += OnFiltersCollectionChanged;
				}
				this.RaisePropertyChanged(() => Filters);
			}
		}
		
    #endregion

		#region CollectionChanged

		private void OnFiltersCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only Remove disposes; Replace, and Reset as raised by Clear, dispose nothing.
			if (e.Action == NotifyCollectionChangedAction.Remove
				&& e.OldItems != null)
			{
				e.OldItems.Cast<FilterItem>().ForEach(a => a.Dispose());
			}
		}

		#endregion

		#region Save & Load

		public void LoadFilters(Stream stream)
		{
			var xdoc = XDocument.Load(stream);
			// Exceptions from setting FilterText are swallowed, so a filter with rejected text is
			// still loaded.
			Func<FilterItem, string, FilterItem> safeSetFilter = (f, t) => {
				try
				{
					f.FilterText = t;
				}
				catch
				{ }
				return f;
			};

			// Name and FilterText must be present, or .Value throws. A missing AllowDelete gives
			// Visible and "false" gives Collapsed. A missing CanFilter gives true. The query runs
			// when the collection is built below.
			var filterList = from u in xdoc.Root.Descendants("LoggingFilter")
												 let newFilter = new FilterItem(this.dataList.CreateFilter())
												 {
												 	Header = u.Attribute("Name").Value,
													AllowDelete = u.Attribute("AllowDelete") != null ? (bool.Parse(u.Attribute("AllowDelete").Value) ? Visibility.Visible : Visibility.Collapsed ) : Visibility.Visible,
													CanFilter = u.Attribute("CanFilter") == null || bool.Parse(u.Attribute("CanFilter").Value)
												 }
												 select safeSetFilter(newFilter, u.Attribute("FilterText").Value);

			this.Filters = new ObservableCollection<FilterItem>(filterList);
		}

		public void SaveFilters(Stream stream)
		{
			var xdoc = new XDocument();
			var filtersNode = new XElement("LoggingFilters");
			xdoc.Add(filtersNode);

			// An empty set is saved as one "Raw" filter; loading it back gives a single tab with
			// AllowDelete Collapsed and CanFilter false.
			if (Filters.Count() == 0)
			{
				filtersNode.Add(
				new XElement(
					"LoggingFilter",
					new XAttribute("Name", "Raw"),
					new XAttribute("FilterText", ""),
					new XAttribute("AllowDelete", "false"),
					new XAttribute("CanFilter", "false")));
			}
			else
			{
				foreach (var f in Filters)
				{
					var t = f as FilterItem;

					filtersNode.Add(
						new XElement(
							"LoggingFilter",
							new XAttribute("Name", t.Header),
							new XAttribute("FilterText", t.FilterText ?? ""),
							new XAttribute("AllowDelete", t.AllowDelete == Visibility.Collapsed ? "false" : "true"),
							new XAttribute("CanFilter", t.CanFilter)));
				}
			}

			xdoc.Save(stream);

		}

		#endregion

		#region public functions

		/// <summary>
		/// Deferred iterator: the index is checked only when enumeration starts, and ElementAt
		/// throws if it is out of range.
		/// </summary>
		public IEnumerable<Object> ExportLoggingMessages(int selectedFilterItemIndex)
		{
			foreach (var loggtingMessage in this.Filters.ElementAt(selectedFilterItemIndex).Items)
			{
				yield return loggtingMessage;
			}
		}

		/// <summary>
		/// The new item is not added to Filters; the caller must add it.
		/// </summary>
		public FilterItem CreateFilterItem()
		{
			return new FilterItem(this.dataList.CreateFilter());
		}

		#endregion

		#region IDisposable stuff

		/// <summary>
		/// Only the list is disposed here; filters are disposed only when removed from Filters.
		/// </summary>
		public void Dispose()
		{
			this.dataList.Dispose();
		}

		#endregion

    public void AddMessage(object message)
    {
      this.dataList.Add(message);
    }
	}
}
