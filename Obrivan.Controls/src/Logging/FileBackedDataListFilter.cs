/*
 * Presents a filtered, page-cached list view over messages serialized back to back in a stream,
 * with change notifications for WPF binding. AddMessage tests each incoming message, records
 * sparse IndexEntry seek points and appends the ones that pass to a CurrentDataPage of the newest
 * items. GetItem answers from cached pages, or else seeks to the nearest index entry and
 * deserializes a fresh page. Setting Filter, ReevaluateFilter and Clear all rescan the stream from
 * its start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Obrivan.Utils;

namespace Obrivan.Controls.Logging
{
	public class FileBackedDataListFilter<T> : IList, INotifyCollectionChanged, IEnumerable<T>
	{
		private const int MaxPageCount = 10;
		private readonly List<IndexEntry> indexTable = new List<IndexEntry>();
		private readonly BinaryFormatter formatter = new BinaryFormatter();
		/// <summary>
		/// Global index of the last message seen, whether or not it passed the filter; Clear turns
		/// it into the cutoff, and LoadPage reads no further than it.
		/// </summary>
		private int globalIndexCount;
		private readonly Stream traceStream;
		private int itemsCount;

		private List<LoadedDataPage<T>> loadedPages = new List<LoadedDataPage<T>>();
		private Func<T, bool> filter;
		private CurrentDataPage<T> currentPage;
		private readonly object syncRoot = new object();
		private int minGlobalIndex;

		private NotifyCollectionChangedEventHandler collectionChanged;

		public int NumberOfDisplayedMessages { get; set; }
		public int LastGlobalIndexLogged { get; set; }
		public FilebackedDataList<T> FilebackedDataList { get; private set; }

		internal FileBackedDataListFilter(FilebackedDataList<T> filebackedDataList, Stream stream)
		{
			traceStream = stream;
			this.FilebackedDataList = filebackedDataList;
			NumberOfDisplayedMessages = 20;
			loadedPages.Add(currentPage = new CurrentDataPage<T>(NumberOfDisplayedMessages));
		}

		/// <summary>
		/// Called before itemsCount is incremented, so itemsCount is the new item's list index.
		/// With a DataIndexQuota of 100, entries fall at items 0, 100, 200, plus an extra one
		/// whenever more than 100 global messages pass since the last entry.
		/// </summary>
		internal void AddMessageToIndex(object message, int newGlobalIndexCount, long position)
		{
			if (itemsCount == 0 || itemsCount % FilebackedDataList.DataIndexQuota == 0 ||
			    newGlobalIndexCount - LastGlobalIndexLogged > FilebackedDataList.DataIndexQuota)
			{
				indexTable.Add(new IndexEntry(itemsCount, newGlobalIndexCount, position));
				LastGlobalIndexLogged = newGlobalIndexCount;
			}
		}

		public void ReevaluateFilter()
		{
			RebuidIndex();
		}

		/// <summary>
		/// Deserializes every message from the stream start, numbering them from 1, and replays the
		/// filter on each; the new CurrentDataPage takes the present NumberOfDisplayedMessages.
		/// </summary>
		private void RebuidIndex()
		{
			loadedPages = new List<LoadedDataPage<T>>{ (currentPage = new CurrentDataPage<T>(NumberOfDisplayedMessages)) };
			LastGlobalIndexLogged = 0;
			itemsCount = 0;
			
			traceStream.Seek(0, SeekOrigin.Begin);
			var globalPos = 0;
			indexTable.Clear();

			while (traceStream.Position != traceStream.Length)
			{
				var position = traceStream.Position;
				globalPos++;
				var message = (T) formatter.Deserialize(traceStream);
				// Counted for rejected messages too, as AddMessage does, so Clear hides them all.
				globalIndexCount = globalPos;
				if (FilterMessage(globalPos, message))
				{
					AddMessageToIndex(message, globalPos, position);
					itemsCount++;
					currentPage.Add(message);
				}
			}

			RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}


		/// <summary>
		/// Entries are appended in rising list order, so the last one at or below the requested
		/// index is the closest seek point; an empty table or no match throws
		/// NotSupportedException.
		/// </summary>
		private IndexEntry GetClosestIndex(int position)
		{
			for (var i = indexTable.Count - 1; i >= 0; i--)
			{
				if (position >= indexTable[i].LocalReadIndex)
				{
					return indexTable[i];
				}
			}

			throw new NotSupportedException();
		}

		public Func<T, bool> Filter
		{
			get { return filter; }
			set
			{
				filter = value;
				RebuidIndex();
			}
		}

		/// <summary>
		/// Global indices start at 1, so with minGlobalIndex still 0 nothing is cut; a null Filter
		/// passes everything past the cutoff.
		/// </summary>
		public bool FilterMessage(int globalIndex, T message)
		{
			if (globalIndex <= minGlobalIndex)
				return false;

			if (Filter != null)
			{
				return Filter(message);
			}

			return true;
		}

		public void AddMessage(T message, int newGlobalIndexCount, long position)
		{
			globalIndexCount = newGlobalIndexCount;
			if (FilterMessage(newGlobalIndexCount, message))
			{
				AddMessageToIndex(message, newGlobalIndexCount, position);
				itemsCount++;
				currentPage.Add(message);
				RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, message, itemsCount - 1));
			}
		}

		/// <summary>
		/// Cached pages are tried in list order, and TryGetAt stamps LastTouched on each page it
		/// asks, whether it hits or misses; only when all miss is a page read from the stream.
		/// </summary>
		public T GetItem(int index)
		{
			T data;
			foreach (var loadedDataPage in loadedPages)
			{
				if (loadedDataPage.TryGetAt(index, out data))
					return data;
			}

			var page = LoadPage(index);

			page.TryGetAt(index, out data);
			CleanupPages();
			return data;
		}

		/// <summary>
		/// Sorting by LastTouched keeps the CurrentDataPage first, since its LastTouched is always
		/// a day ahead, so it survives every trim to five pages.
		/// </summary>
		private void CleanupPages()
		{
			if (loadedPages.Count > MaxPageCount)
			{
				loadedPages = loadedPages.OrderByDescending(a => a.LastTouched).Take(MaxPageCount - 5).ToList();
			}
		}

		/// <summary>
		/// Messages that pass FilterMessage go into a page starting at the entry's list index,
		/// until more than NumberOfDisplayedMessages are collected or globalIndex passes
		/// globalIndexCount.
		/// </summary>
		private LoadedDataPage<T> LoadPage(int startIndex)
		{
			var closestIndex = GetClosestIndex(startIndex);

			traceStream.Seek(closestIndex.FilePos, SeekOrigin.Begin);
			var i = 0;
			var globalIndex = closestIndex.GlobalReadIndex;
			var page = new LoadedDataPage<T>(closestIndex.LocalReadIndex);
			while (i <= NumberOfDisplayedMessages && globalIndexCount >= globalIndex)
			{
				var data = (T) formatter.Deserialize(traceStream);
				globalIndex++;
				if (FilterMessage(globalIndex, data))
				{
					i++;
					page.Add(data);
				}
			}

			loadedPages.Add(page);
			return page;
		}

		public T this[int index]
		{
			get { return GetItem(index); }
		}

		object IList.this[int index]
		{
			get { return GetItem(index); }
			set { throw new NotSupportedException(); }
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			for (var i = 0; i < Count; i++)
			{
				yield return this[i];
			}
		}

		/// <summary>
		/// Moving the cutoff to the latest global index hides every message seen so far; the rescan
		/// then leaves only later arrivals visible.
		/// </summary>
		public void Clear()
		{
			minGlobalIndex = globalIndexCount;
			RebuidIndex();
		}

		public bool IsFixedSize
		{
			get { return false; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public int Count
		{
			get { return itemsCount; }
		}

		public bool Contains(object value)
		{
			return IndexOf(value) != -1;
		}

		/// <summary>
		/// The result is a position in the whole list, because LoadedDataPage.IndexOf adds its
		/// StartIndex; only cached pages are searched, so an item that is not loaded gives -1.
		/// </summary>
		public int IndexOf(object value)
		{
			var obj = (T) value;
			foreach (var loadedDataPage in loadedPages)
			{
				var indexInPage = loadedDataPage.IndexOf(obj);
				if (indexInPage != -1)
					return indexInPage;
			}

			return -1;
		}

		public bool IsSynchronized
		{
			get { return false; }
		}

		public object SyncRoot
		{
			get { return syncRoot; }
		}

		public int Add(object value)
		{
			throw new NotSupportedException();
		}

		public void Insert(int index, object value)
		{
			throw new NotSupportedException();
		}

		public void Remove(object value)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public void CopyTo(Array array, int index)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// Add and remove swap the delegate without a lock: Interlocked.CompareExchange retries
		/// until no other thread has changed collectionChanged in between.
		/// </summary>
		public event NotifyCollectionChangedEventHandler CollectionChanged
		{
			add
			{
				NotifyCollectionChangedEventHandler handler = collectionChanged;
				NotifyCollectionChangedEventHandler c;
				do
				{
					c = handler;
					NotifyCollectionChangedEventHandler newValue = (NotifyCollectionChangedEventHandler)Delegate.Combine(c, value);
					handler = System.Threading.Interlocked.CompareExchange(ref collectionChanged, newValue, c);
				} while (handler != c);
			}
			remove
			{
				NotifyCollectionChangedEventHandler handler = collectionChanged;
				NotifyCollectionChangedEventHandler c;
				do
				{
					c = handler;
					NotifyCollectionChangedEventHandler newValue = (NotifyCollectionChangedEventHandler)Delegate.Remove(c, value);
					handler = System.Threading.Interlocked.CompareExchange(ref collectionChanged, newValue, c);
				} while (handler != c);
			}
		}

		public void RaiseCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			var notifyCollectionChangedEvent = collectionChanged;

			if (notifyCollectionChangedEvent != null)
			{
				notifyCollectionChangedEvent(this, args);
			}
		}

		/// <summary>
		/// Each element goes through GetItem, so enumerating can read pages from the stream.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			for (var i = 0; i < Count; i++)
			{
				yield return this[i];
			}
		}
	}
}
